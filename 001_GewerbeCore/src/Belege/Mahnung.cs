/*
 * Holds the payment-reminder records for overdue invoices. A precomputed MahnBerechnung goes into
 * the Mahnung constructor. The constructor rejects anything but an open invoice with a positive
 * open amount, copies the figures into stored properties and raises a customer event for the
 * creation. VermerkeVersand raises a further event when the reminder is sent. MahnVorschlag is a
 * separate flat record for the overdue list, carrying the previous and next level and whether the
 * next step is due.
 */
namespace Gewerbe.Core.Belege;

/// <summary>Das Ergebnis einer Mahngebühren-Berechnung — rein daraus, ohne Seiteneffekte.</summary>
public sealed record MahnBerechnung(
    int Stufe, DateOnly Datum, DateOnly NeueFrist,
    decimal OffenerBetrag, decimal Gebuehren, decimal Zinsen, decimal Zinssatz, int Zinstage,
    DateOnly? Verzugsbeginn, decimal Pauschale, IReadOnlyList<string> Hinweise)
{
    /// <summary>Die Forderung insgesamt — offener Betrag plus Mahngebühren, Verzugszinsen und Pauschale.</summary>
    public decimal Gesamt => OffenerBetrag + Gebuehren + Zinsen + Pauschale;
}

/// <summary>
/// Eine Mahnung zu einer offenen Rechnung. Sie kennt die
/// Rechnung (<see cref="RechnungId"/>) und den Kunden.
/// </summary>
public sealed class Mahnung : Allgemein.Entitaet
{
    public string Nummer { get; private set; } = "";

    public Guid RechnungId { get; private set; }

    public Guid KundeId { get; private set; }

    /// <summary>Die Empfängeranschrift aus der Rechnung.</summary>
    public Anschrift Empfaenger { get; private set; } = Anschrift.Leer;

    /// <summary>Stufe 1, 2 oder 3.</summary>
    public int Stufe { get; private set; }

    public DateOnly Datum { get; private set; }

    /// <summary>Die mit der Mahnung gesetzte Zahlungsfrist.</summary>
    public DateOnly NeueFrist { get; private set; }

    public decimal OffenerBetrag { get; private set; }

    public decimal Gebuehren { get; private set; }

    public decimal Zinsen { get; private set; }

    public decimal Zinssatz { get; private set; }

    public int Zinstage { get; private set; }

    public decimal Pauschale { get; private set; }

    /// <summary>
    /// Set once from the calculation's sum and not recomputed here, e.g. 100 open + 5 fees + 1.20
    /// interest + 40 flat fee = 146.20.
    /// </summary>
    public decimal Gesamt { get; private set; }

    public string Text { get; private set; } = "";

    /// <summary>Der Absender-Snapshot zur Mahnung als JSON.</summary>
    public string AbsenderJson { get; private set; } = "";

    /// <summary>Die Stufe als ganzes Wort — "Zahlungserinnerung", "Mahnung", "letzte Mahnung".</summary>
    public string Bezeichnung => Mahnwesen.Bezeichnung(Stufe);

    /// <summary>
    /// Leaves every property at its default and raises no event; it cannot be called from outside
    /// the class.
    /// </summary>
    private Mahnung() { }

    public Mahnung(string nummer, Beleg rechnung, MahnBerechnung b, string text, string absenderJson)
    {
        // Both checks must pass, so an invoice that is not of type Rechnung, or is no longer open,
        // throws before any property is set or event raised.
        if (rechnung.Typ != BelegTyp.Rechnung || rechnung.Status != BelegStatus.Offen)
            throw new Allgemein.GeschaeftsregelException(
                "Gemahnt werden können nur gestellte, noch offene Rechnungen.");
        // The open amount checked here comes from the calculation, not from the invoice; zero or
        // negative amounts are refused.
        if (b.OffenerBetrag <= 0)
            throw new Allgemein.GeschaeftsregelException("Die Rechnung hat keinen offenen Betrag.");

        Nummer = nummer;
        RechnungId = rechnung.Id;
        KundeId = rechnung.KundeId;
        // Der Archiv-Snapshot der Rechnung — nicht die Kundenadresse von heute.
        Empfaenger = rechnung.Empfaenger;
        Stufe = b.Stufe;
        Datum = b.Datum;
        NeueFrist = b.NeueFrist;
        OffenerBetrag = b.OffenerBetrag;
        Gebuehren = b.Gebuehren;
        Zinsen = b.Zinsen;
        Zinssatz = b.Zinssatz;
        Zinstage = b.Zinstage;
        Pauschale = b.Pauschale;
        Gesamt = b.Gesamt;
        Text = text.Trim();
        AbsenderJson = absenderJson;
        // Raised only after all properties are assigned, so the summary uses the final Nummer and
        // Gesamt, and the event carries this reminder's Id as its reference.
        Melde(new Kunden.KundenEreignis(KundeId, Kunden.EreignisTyp.MahnungErstellt,
            $"{Mahnwesen.Bezeichnung(Stufe)} {Nummer} zu {rechnung.Nummer} " +
            $"({Allgemein.Geld.Format(Gesamt)})", "Neue Zahlungsfrist " +
            Allgemein.Geld.FormatDatum(NeueFrist), "Mahnung", Id));
    }

    /// <summary>
    /// Changes no property and only records an event, so each call adds another send entry.
    /// </summary>
    public void VermerkeVersand(string empfaenger, string weg) =>
        Melde(new Kunden.KundenEreignis(KundeId, Kunden.EreignisTyp.BelegVersendet,
            $"{Bezeichnung} {Nummer} per E-Mail an {empfaenger} ({weg})", null, "Mahnung", Id));
}

/// <summary>
/// Eine überfällige Rechnung mit dem vorgeschlagenen Mahnschritt — die Mahnwesen-Liste.
/// <see cref="Faellig"/> sagt, ob der nächste Mahnschritt fällig ist.
/// </summary>
public sealed record MahnVorschlag(
    Guid RechnungId, string Nummer, Guid KundeId, string Kunde, DateOnly FaelligAm,
    decimal Offen, int TageUeberfaellig, int BisherigeStufe, int NaechsteStufe,
    DateOnly? LetzteMahnung, DateOnly? LetzteFrist, bool Faellig, string Hinweis);
