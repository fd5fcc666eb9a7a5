/*
 * Kunde keeps the master data of one invoiced customer and derives from it the display name, the
 * letter greeting and the printed address block. The constructor insists on a customer number and
 * then hands a creation event to Melde; VermerkeErgaenzung and VermerkeDatenauskunft hand further
 * KundenEreignis records the same way. Pruefe runs each field through Eingabepruefung and uses
 * MerkeFehler to collect only the failures. Sperren clears contact details and marks the customer
 * archived, while ErzeugeAnschrift still builds the address from the retained fields.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Kunden;

/// <summary>
/// Ein Kunde des Gewerbebetriebs – natürliche oder juristische Person,
/// für die Ausgangsbelege erstellt werden (Rechnungen, Gutschriften,
/// Angebote). Trägt die fortgeschriebene Anschrift, die auf die Belege
/// übernommen wird.
///
/// <see cref="Kundennummer"/> wird bei der Anlage vergeben und bleibt
/// danach unveränderlich. Dokumentensprache ist Deutsch.
/// </summary>
public sealed class Kunde : Entitaet
{
    /// <summary>
    /// Kundennummer, bei der Anlage vergeben.
    /// </summary>
    public string Kundennummer { get; private set; } = "";

    /// <summary>
    /// Firmenname, bei juristischen Personen Bestandteil der Adresse.
    /// </summary>
    public string Firmenname { get; set; } = "";

    /// <summary>
    /// Anrede bei natürlichen Personen, als eigenes Feld gehalten und
    /// nicht aus dem Vornamen abgeleitet.
    /// </summary>
    public string Anrede { get; set; } = "";

    /// <summary>
    /// Vorname bei natürlichen Personen.
    /// </summary>
    public string Vorname { get; set; } = "";

    /// <summary>
    /// Nachname bei natürlichen Personen.
    /// </summary>
    public string Nachname { get; set; } = "";

    /// <summary>
    /// Adresszusatz, z. B. Abteilung oder c/o.
    /// </summary>
    public string Zusatz { get; set; } = "";

    /// <summary>
    /// Straße und Hausnummer, fortgeschrieben.
    /// </summary>
    public string Strasse { get; set; } = "";

    /// <summary>
    /// Postleitzahl, fortgeschrieben.
    /// </summary>
    public string Plz { get; set; } = "";

    /// <summary>
    /// Ort, fortgeschrieben.
    /// </summary>
    public string Ort { get; set; } = "";

    /// <summary>
    /// Landescode nach ISO 3166-1 alpha-2, vorbelegt mit Deutschland.
    /// </summary>
    public string Land { get; set; } = "DE";

    /// <summary>
    /// E-Mail-Adresse des Kunden.
    /// </summary>
    public string Email { get; set; } = "";

    /// <summary>
    /// Telefonnummer des Kunden.
    /// </summary>
    public string Telefon { get; set; } = "";

    /// <summary>
    /// Website des Kunden.
    /// </summary>
    public string Website { get; set; } = "";

    /// <summary>
    /// USt-IdNr. des Kunden.
    /// </summary>
    public string UstIdNr { get; set; } = "";

    /// <summary>
    /// Leitweg-ID für Rechnungen an öffentliche Auftraggeber.
    /// </summary>
    public string LeitwegId { get; set; } = "";

    /// <summary>
    /// Interner Hinweis, nie auf Belegen verwendet.
    /// </summary>
    public string Notiz { get; set; } = "";

    /// <summary>
    /// Kundennummer aus dem Vorsystem bei Übernahme – die Herkunft steht
    /// damit im Datensatz und ist per Suche wiederzufinden.
    /// </summary>
    public string BisherigeKundennummer { get; set; } = "";

    /// <summary>
    /// Konstruktor für EF Core.
    /// </summary>
    private Kunde()
    {
    }

    /// <summary>
    /// Erfasst einen neuen Kunden mit seiner Kundennummer.
    /// </summary>
    /// <param name="kundennummer">Vergebene Kundennummer.</param>
    /// <param name="herkunft">
    /// Herkunft bei Übernahme aus Bestandsdaten, die im Ereignis
    /// festgehalten wird.
    /// </param>
    public Kunde(string kundennummer, string? herkunft = null)
    {
        // The number is checked before anything is assigned or reported, so a null, empty or blank
        // number throws without raising an event.
        if (string.IsNullOrWhiteSpace(kundennummer))
            throw new ArgumentException("Kundennummer fehlt.",
                nameof(kundennummer));

        Kundennummer = kundennummer;

        // Only a herkunft with at least one character yields the detail text; null or "" gives a
        // null detail, while " " still counts because only the length is checked.
        Melde(new KundenEreignis(Id,
            EreignisTyp.KundeAngelegt,
            $"Kunde {kundennummer} angelegt",
            herkunft is { Length: > 0 }
                ? $"Aus Bestandsdaten übernommen: {herkunft}"
                : null,
            "Kunde", Id));
    }

    /// <summary>
    /// Kundentyp, entscheidet über die sichtbaren Stammdatenfelder.
    /// </summary>
    public Kundentyp Typ { get; set; }

    /// <summary>
    /// Format für elektronische Rechnungen an diesen Kunden.
    /// </summary>
    public ERechnungFormat ERechnung { get; set; }

    /// <summary>
    /// Zahlungsziel in Tagen, Vorbelegung für Rechnungen dieses Kunden.
    /// Leer, solange nichts Abweichendes vereinbart ist.
    /// </summary>
    public int? ZahlungszielTage { get; set; }

    /// <summary>
    /// Kennzeichnet den Kunden als archiviert, etwa nach einer
    /// Löschanforderung (siehe <see cref="Sperren"/>).
    /// </summary>
    public bool Archiviert { get; set; }

    /// <summary>
    /// Tag der Sperre wegen einer Löschanforderung, <c>null</c> bei einem
    /// aktiven Kunden – siehe <see cref="Sperren"/>.
    /// </summary>
    public DateTime? GesperrtAm { get; private set; }

    /// <summary>
    /// Ende der Aufbewahrungsfrist des Kunden (einschließlich);
    /// <c>null</c> bei einem aktiven Kunden.
    /// </summary>
    public DateOnly? GesperrtBis { get; private set; }

    /// <summary>Nach einem Löschantrag gesperrt (Art. 18 DSGVO)?</summary>
    public bool IstGesperrt => GesperrtAm is not null;

    /// <summary>
    /// Sperrt den Kunden wegen einer Löschanforderung (DSGVO Art. 17 und
    /// AO § 147 / HGB § 257): die Aufbewahrungspflicht wiegt schwerer als
    /// das Recht auf Löschung. Kontaktdaten, Notiz und Zahlungsziel werden
    /// geleert, die Anschrift bleibt bis zum Ende der Frist erhalten.
    /// </summary>
    /// <param name="jetztUtc">Zeitpunkt der Sperre.</param>
    /// <param name="bis">Ende der Aufbewahrungsfrist – bis einschließlich
    /// diesem Tag greift die Sperre. Spätere Sperren ersetzen das Datum,
    /// der ursprüngliche Zeitpunkt bleibt erhalten.</param>
    public void Sperren(DateTime jetztUtc, DateOnly bis)
    {
        // ??= keeps the time of the first lock; a second call leaves GesperrtAm alone but
        // overwrites GesperrtBis with whatever date it gets, even an earlier one.
        GesperrtAm ??= jetztUtc;
        GesperrtBis   = bis;
        // Only contact data, note and payment term are cleared; name, address, VAT ID, Leitweg-ID
        // and previous number remain as they were.
        Email         = "";
        Telefon       = "";
        Website       = "";
        Notiz         = "";
        ZahlungszielTage = null;
        // Archiviert has a public setter, so it can later be reset without touching GesperrtAm or
        // GesperrtBis.
        Archiviert       = true;
    }

    /// <summary>
    /// Vorname und Nachname zusammengesetzt.
    /// </summary>
    public string Personenname => $"{Vorname} {Nachname}".Trim();

    /// <summary>
    /// Anzeigename für Listen – der Firmenname bei Firmenkunden, sonst der
    /// bekannte Name oder ersatzweise die Kundennummer.
    /// </summary>
    public string Anzeigename =>
        string.IsNullOrWhiteSpace(Firmenname)
            ? (string.IsNullOrWhiteSpace(Personenname) ? Kundennummer : Personenname)
            : Firmenname.Trim();

    /// <summary>
    /// Briefanrede, abgeleitet aus Anrede und Nachname; ohne passende
    /// Angaben "Sehr geehrte Damen und Herren".
    /// </summary>
    public string Briefanrede
    {
        get
        {
            // Both values are trimmed, but the comparison is exact and case-sensitive, so "frau"
            // skips the first two cases. For example, Anrede " Herr " with Nachname "Beispiel"
            // gives "Sehr geehrter Herr Beispiel,".
            var anrede = Anrede.Trim();
            var nachname = Nachname.Trim();
            if (anrede == "Frau" && nachname.Length > 0)
                return $"Sehr geehrte Frau {nachname},";
            if (anrede == "Herr" && nachname.Length > 0)
                return $"Sehr geehrter Herr {nachname},";
            // A private customer with a surname but no matching Anrede is greeted with the full
            // Personenname. A business customer in the same situation falls through to the generic
            // greeting.
            if (nachname.Length > 0 && Typ == Kundentyp.Privat)
                return $"Guten Tag {Personenname},";
            return "Sehr geehrte Damen und Herren,";
        }
    }

    /// <summary>
    /// Regelbasierte Prüfung der Stammdaten – Ergebnis pro Feld, leeres
    /// Wörterbuch bedeutet, dass alles plausibel ist.
    /// </summary>
    public IReadOnlyDictionary<string, string> Pruefe()
    {
        // Each Eingabepruefung call returns null when the value passes and a message when it
        // fails. An empty dictionary therefore means every check passed.
        var fehler = new Dictionary<string, string>();
        MerkeFehler(fehler, "Email", Eingabepruefung.Email(Email));
        MerkeFehler(fehler, "Website", Eingabepruefung.Website(Website));
        MerkeFehler(fehler, "Telefon", Eingabepruefung.Telefon(Telefon));
        MerkeFehler(fehler, "Land", Eingabepruefung.Land(Land));
        // The postcode is judged against the stored country code, so the same Plz can pass for one
        // Land and fail for another.
        MerkeFehler(fehler, "Plz", Eingabepruefung.Plz(Plz, Land));
        MerkeFehler(fehler, "UstIdNr", Eingabepruefung.UstIdNr(UstIdNr));
        // A null payment term is not checked at all, and both bounds are allowed: 0 and 365 pass,
        // while -1 and 366 add a message.
        if (ZahlungszielTage is < 0 or > 365)
            fehler["ZahlungszielTage"] =
                "Bitte einen Wert zwischen 0 und 365 Tagen angeben.";
        return fehler;
    }

    /// <summary>
    /// Vermerkt eine Stammdatenergänzung aus Bestandsdaten im Journal.
    /// </summary>
    public void VermerkeErgaenzung(IReadOnlyCollection<string> felder,
        string quelle)
        => Melde(new KundenEreignis(Id, EreignisTyp.StammdatenErgaenzt,
            $"Stammdaten aus Bestandsdaten ergänzt ({string.Join(", ", felder)})",
            $"Quelle: {quelle}", "Kunde", Id));

    /// <summary>
    /// Vermerkt die Erstellung einer Datenauskunft nach Art. 15 DSGVO im
    /// Journal.
    /// </summary>
    public void VermerkeDatenauskunft()
        => Melde(new KundenEreignis(Id, EreignisTyp.DatenauskunftErstellt,
            "Datenauskunft nach Art. 15 DSGVO erstellt", null,
            "Kunde", Id));

    private static void MerkeFehler(Dictionary<string, string> fehler, string feld,
        string? ergebnis)
    {
        // The indexer overwrites any existing entry, but Pruefe passes each field name only once,
        // so nothing is lost.
        if (ergebnis is not null) fehler[feld] = ergebnis;
    }

    /// <summary>
    /// Die Anschrift des Kunden, wie sie auf Rechnung, Angebot und
    /// Gutschrift gedruckt wird.
    /// </summary>
    /// <remarks>
    /// Bei einer juristischen Person führt der Firmenname den Block, darunter
    /// kommt der Zusatz oder ersatzweise die Ansprechperson. Bei einer
    /// natürlichen Person ist die Person der Block.
    /// </remarks>
    public Anschrift ErzeugeAnschrift()
    {
        string zeile1, zeile2;
        // Whether a company name is present, not Typ, decides the layout of the block.
        if (!string.IsNullOrWhiteSpace(Firmenname))
        {
            zeile1 = Firmenname.Trim();
            // Blank parts are dropped before joining, so Anrede "Frau", an empty Vorname and
            // Nachname "Beispiel" give "Frau Beispiel" without a double space. The parts
            // themselves are not trimmed, only the joined result.
            var ansprechperson = string.Join(' ',
                new[] { Anrede, Vorname, Nachname }
                    .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
            // If a Zusatz is set, it takes the second line and the contact person is not printed
            // at all.
            zeile2 = !string.IsNullOrWhiteSpace(Zusatz)
                ? Zusatz.Trim()
                : ansprechperson;
        }
        else
        {
            zeile1 = string.Join(' ', new[] { Anrede, Vorname, Nachname }
                .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
            // For a person without a Zusatz, Zeile2 becomes an empty string rather than null.
            zeile2 = Zusatz.Trim();
        }

        // A blank Land falls back to "DE", and any other value is trimmed and upper-cased, so " at
        // " becomes "AT". The code is not validated at this point.
        return new Anschrift
        {
            Zeile1 = zeile1,
            Zeile2 = zeile2,
            Strasse = Strasse.Trim(),
            Plz = Plz.Trim(),
            Ort = Ort.Trim(),
            Land = string.IsNullOrWhiteSpace(Land) ? "DE" : Land.Trim().ToUpperInvariant(),
        };
    }
}
