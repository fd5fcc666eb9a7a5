/*
 * AbsenderDaten holds the sender's details as plain strings and a list of legal-statement lines.
 * Aus builds them from a Firmenprofil by trimming the values, normalising case, applying fallbacks
 * and collecting the legal lines through PflichtangabenFuer according to the legal-form rules.
 * AlsJson and AusJson round-trip the record through System.Text.Json, and AusJson rebuilds from
 * the profile when there is nothing usable to read. Ruecksendezeile joins the non-blank name and
 * address parts for the envelope window.
 */
using System.Text.Json;
using Gewerbe.Core.Profil;

namespace Gewerbe.Core.Belege.Druck;

/// <summary>
/// Die Absender-Angaben, wie sie auf dem Papier eines Belegs erscheinen. Beim ersten
/// Speichern werden sie aus dem Firmenprofil übernommen, danach gilt das Gespeicherte.
///
/// Das JSON ist die Form, in der der Absender am Beleg gespeichert wird:
/// <code>
/// {
///   "Firmenname": "…", "Strasse": "…", "Plz": "…", "Ort": "…",
///   "Land": "DE", "Telefon": "…", "Email": "…", "Website": "…", ...,
///   "Rechtsform": "…", "Inhaber": "…",
///   "Pflichtangaben": ["…", "…"], "Unterzeichner": "…"
/// }
/// </code>
///
/// Die Pflichtangaben sind je eine Zeile (<see cref="Pflichtangaben"/>).
/// </summary>
public sealed record AbsenderDaten
{
    /// <summary>Sichtbarer Firmenname (Anzeigename).</summary>
    public string Firmenname { get; init; } = "";

    /// <summary>Straße und Hausnummer.</summary>
    public string Strasse { get; init; } = "";

    /// <summary>Postleitzahl.</summary>
    public string Plz { get; init; } = "";

    /// <summary>Ort.</summary>
    public string Ort { get; init; } = "";

    /// <summary>Landescode, ISO 3166 alpha-2 — „DE".</summary>
    public string Land { get; init; } = "DE";

    /// <summary>Telefon.</summary>
    public string Telefon { get; init; } = "";

    /// <summary>E-Mail.</summary>
    public string Email { get; init; } = "";

    /// <summary>Internet-Auftritt.</summary>
    public string Website { get; init; } = "";

    /// <summary>Steuernummer.</summary>
    public string Steuernummer { get; init; } = "";

    /// <summary>USt-IdNr.</summary>
    public string UstIdNr { get; init; } = "";

    /// <summary>Kontoinhaber.</summary>
    public string Kontoinhaber { get; init; } = "";

    /// <summary>IBAN, vierergruppiert.</summary>
    public string Iban { get; init; } = "";

    /// <summary>BIC.</summary>
    public string Bic { get; init; } = "";

    /// <summary>Kreditinstitut.</summary>
    public string Bankname { get; init; } = "";

    /// <summary>Rechtsform des Unternehmens.</summary>
    public string Rechtsform { get; init; } = "";

    /// <summary>Natürliche Person; leer, wenn die Rechtsform keinen Inhaber hat.</summary>
    public string Inhaber { get; init; } = "";

    /// <summary>Gesetzliche Zusatzangaben, eine Zeile je Angabe.</summary>
    public IReadOnlyList<string> Pflichtangaben { get; init; } = Array.Empty<string>();

    /// <summary>Zeichnende Person.</summary>
    public string Unterzeichner { get; init; } = "";

    /// <summary>
    /// Übernimmt die Absender-Angaben aus dem Firmenprofil.
    /// </summary>
    public static AbsenderDaten Aus(Firmenprofil p)
    {
        // Several fallbacks apply here. A blank Land becomes "DE", and otherwise it is trimmed and
        // uppercased, so " at " becomes "AT". A blank Telefon uses the trimmed Mobil instead. A
        // blank Kontoinhaber uses Anzeigename. The IBAN grouping comes entirely from
        // Iban.Formatiere.
        return new AbsenderDaten
        {
            Firmenname = p.Anzeigename,
            Rechtsform = p.Rechtsform.ToString(),
            Inhaber = RechtsformRegeln.HatInhaber(p.Rechtsform) ? p.InhaberName : "",
            Pflichtangaben = PflichtangabenFuer(p),
            Unterzeichner = p.Unterzeichner,
            Strasse = p.Strasse.Trim(),
            Plz = p.Plz.Trim(),
            Ort = p.Ort.Trim(),
            Land = string.IsNullOrWhiteSpace(p.Land) ? "DE" : p.Land.Trim().ToUpperInvariant(),
            Telefon = string.IsNullOrWhiteSpace(p.Telefon) ? p.Mobil.Trim() : p.Telefon.Trim(),
            Email = p.Email.Trim(),
            Website = p.Website.Trim(),
            Steuernummer = p.Steuernummer.Trim(),
            UstIdNr = p.UstIdNr.Trim(),
            Kontoinhaber = string.IsNullOrWhiteSpace(p.Kontoinhaber)
                ? p.Anzeigename
                : p.Kontoinhaber.Trim(),
            Iban = Gewerbe.Core.Finanzen.Iban.Formatiere(p.Iban),
            Bic = p.Bic.Trim().ToUpperInvariant(),
            Bankname = p.Bankname.Trim(),
        };
    }

    /// <summary>Die Pflichtangaben-<b>Zeilen</b> (eine Zeile je Angabe).</summary>
    private static List<string> PflichtangabenFuer(Firmenprofil p)
    {
        // Lines are added in a fixed order: owner, partners, management, seat, register. The
        // printed order follows this sequence.
        var zeilen = new List<string>();
        // The owner line is left out when the name is empty or identical to the display name, so a
        // sole trader trading under their own name is not printed twice.
        if (RechtsformRegeln.HatInhaber(p.Rechtsform)
            && p.InhaberName.Length > 0
            && p.InhaberName != p.Anzeigename)
        {
            zeilen.Add("Inhaber/in: " + p.InhaberName);
        }
        // A legal form can satisfy more than one of these rule checks, so one profile can produce
        // lines from several blocks.
        if (RechtsformRegeln.HatGesellschafter(p.Rechtsform))
        {
            // Liste may return null. Both null and an empty list produce no partners line, and the
            // names are joined with ", ".
            IReadOnlyList<string>? gs = Firmenprofil.Liste(p.Gesellschafter);
            if (gs != null && gs.Count > 0)
                zeilen.Add("Gesellschafter: " + string.Join(", ", gs));
        }
        if (RechtsformRegeln.IstKapitalgesellschaft(p.Rechtsform))
        {
            // Management names are gathered the same way as the partners. Null or empty yields no
            // line.
            IReadOnlyList<string>? gf = Firmenprofil.Liste(p.Geschaeftsfuehrer);
            if (gf != null && gf.Count > 0)
                zeilen.Add("Geschäftsführung: " + string.Join(", ", gf));
        }
        // The seat and register lines are only considered for legal forms that can have a register
        // entry.
        if (RechtsformRegeln.KannRegisterHaben(p.Rechtsform))
        {
            if (!string.IsNullOrWhiteSpace(p.Sitz)) zeilen.Add("Sitz: " + p.Sitz.Trim());
            // Each part is trimmed and joined with a space, then the whole is trimmed again so
            // that one missing part leaves no stray space. For example, court "" and number "HRB
            // 123" give "HRB 123", and both empty give "", which adds no line.
            string registerZeile = (p.Registergericht.Trim() + " " + p.Registernummer.Trim()).Trim();
            if (registerZeile.Length > 0) zeilen.Add("Registergericht: " + registerZeile);
        }
        return zeilen;
    }

    /// <summary>Die Angaben als JSON.</summary>
    public string AlsJson() => JsonSerializer.Serialize(this);

    /// <summary>Aus dem gespeicherten JSON lesen; fehlt es, werden die Angaben aus dem Profil abgeleitet.</summary>
    public static AbsenderDaten AusJson(string? json, Firmenprofil profil)
    {
        // Without stored JSON, the details are derived freshly from the current profile.
        if (json == null) return Aus(profil);
        // The JSON text "null" deserialises to null and also falls back to the profile. Properties
        // absent from the JSON keep their initialiser defaults, such as Land "DE". Malformed JSON
        // throws a JsonException rather than falling back.
        return JsonSerializer.Deserialize<AbsenderDaten>(json) ?? Aus(profil);
    }

    /// <summary>
    /// Die Rücksendezeile „Firma · Straße · PLZ Ort" für das Empfängerfenster;
    /// leere Teile entfallen.
    /// </summary>
    public string Ruecksendezeile => string.Join(" · ",
        new[] { Firmenname, Strasse, (Plz + " " + Ort).Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
}
