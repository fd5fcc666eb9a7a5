/*
 * Holds the fixed catalog of income and expense categories and the limits used by the profit
 * calculation. Each category maps a key to a label, booking type, statement position, hint,
 * deductible percentage, depreciation mode and a standard-taxation-only flag. Fuer filters the
 * catalog for a booking type and tax status, and Finde resolves a key or throws
 * GeschaeftsregelException. Several categories share a position string, so the calculation still
 * keeps them apart by label.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Eine Kategorie der Einnahmenüberschussrechnung mit Zuordnung zur EÜR-Anlage, Hinweis zur
/// Abzugsfähigkeit und Abschreibungsart.
/// </summary>
public sealed record EuerKategorie(
    string Schluessel,
    string Bezeichnung,
    BuchungsArt Art,
    string EuerPosition,
    string Hinweis = "",
    decimal AbziehbarProzent = 100m,
    Abschreibungsart Abschreibung = Abschreibungsart.Keine,
    bool NurRegelbesteuerung = false)
{
    /// <summary>
    /// String conversion yields the label rather than the record's member listing.
    /// </summary>
    public override string ToString() => Bezeichnung;
}

/// <summary>Die EÜR-Kategorien (Einnahmen- und Betriebsausgaben).</summary>
public static class EuerKategorien
{
    /// <summary>
    /// Berechne compares keys against the literal "einnahme", which must keep matching this value.
    /// </summary>
    public const string Einnahme = "einnahme";
    public const string EinnahmeAnlage = "einnahme-anlage";
    /// <summary>
    /// Berechne groups rows by these exact texts, so any change to a position string changes the
    /// grouping and the sort order.
    /// </summary>
    public const string PositionKleinunternehmer = "Betriebseinnahmen als umsatzsteuerlicher Kleinunternehmer";
    public const string PositionSteuerpflichtig = "Umsatzsteuerpflichtige Betriebseinnahmen (netto)";
    public const string PositionVereinnahmteUst = "Vereinnahmte Umsatzsteuer";
    public const string PositionVorsteuer = "Gezahlte Vorsteuerbeträge";
    /// <summary>
    /// Shared by "kontofuehrung" and "sonstige", which therefore appear under one position with
    /// separate labels.
    /// </summary>
    private const string Uebrige = "Übrige unbeschränkt abziehbare Betriebsausgaben";

    /// <summary>Geringwertige-Wirtschaftsgüter-Grenze (§ 6 Abs. 2 EStG): bis 800 €.</summary>
    public const decimal GwgGrenzeNetto = 800m;

    /// <summary>Höchstbetrag der Homeoffice-Pauschale (§ 4 Abs. 5 Nr. 6c EStG): 1.260 €.</summary>
    public const decimal HomeofficeHoechstbetrag = 1260m;

    /// <summary>
    /// Keys must be unique because Finde returns the first match. The order here is the order Fuer
    /// returns. The "einnahme" entry's position is overridden in Berechne depending on the tax
    /// setting.
    /// </summary>
    public static IReadOnlyList<EuerKategorie> Alle { get; } =
    [
        // ---------------------------------------------------------- Einnahmen
        new(Einnahme, "Betriebseinnahme ohne Rechnung (z. B. Barverkauf, Provision)", BuchungsArt.Einnahme, PositionKleinunternehmer,
            "Einnahmen aus Rechnungen werden automatisch über die erfassten Zahlungen berücksichtigt."),
        new(EinnahmeAnlage, "Verkauf eines Anlageguts", BuchungsArt.Einnahme, "Veräußerung oder Entnahme von Anlagevermögen"),

        // -------------------------------------------------------- Betriebsausgaben
        new("waren", "Waren, Material und Wareneinkauf", BuchungsArt.Ausgabe, "Waren, Rohstoffe und Hilfsstoffe einschl. Nebenkosten"),
        new("fremdleistung", "Fremdleistungen und Subunternehmer", BuchungsArt.Ausgabe, "Bezogene Fremdleistungen"),
        new("personal", "Personal (Löhne, Minijobs)", BuchungsArt.Ausgabe, "Ausgaben für eigenes Personal"),
        new("gwg", "Anschaffung bis 800 € netto (GWG)", BuchungsArt.Ausgabe,
            "Aufwendungen für geringwertige Wirtschaftsgüter",
            "Geräte, Möbel usw. bis 800 € netto (ohne USt) werden im Jahr der Anschaffung voll abgesetzt (§ 6 Abs. 2 EStG).",
            Abschreibung: Abschreibungsart.Sofort),
        new("computer", "Computer-Hardware und Software", BuchungsArt.Ausgabe, "AfA auf bewegliche Wirtschaftsgüter",
            "Nutzungsdauer 1 Jahr laut BMF-Schreiben – voller Abzug im Jahr der Anschaffung (Wahlrecht, ggf. mit Steuerberatung abstimmen).",
            Abschreibung: Abschreibungsart.Sofort),
        new("anlagegut", "Anschaffung über 800 € netto (Abschreibung)", BuchungsArt.Ausgabe, "AfA auf bewegliche Wirtschaftsgüter",
            "Wird über die Nutzungsdauer abgeschrieben (z. B. Büromöbel 13 Jahre, Pkw 6 Jahre laut amtlicher AfA-Tabelle).",
            Abschreibung: Abschreibungsart.Linear),
        new("miete", "Miete für Geschäftsräume", BuchungsArt.Ausgabe, "Miete/Pacht für Geschäftsräume und betrieblich genutzte Grundstücke"),
        new("homeoffice", "Homeoffice-Pauschale", BuchungsArt.Ausgabe, "Tagespauschale für die Tätigkeit in der häuslichen Wohnung",
            "6 € je Arbeitstag zu Hause, höchstens 1.260 € im Jahr (§ 4 Abs. 5 Nr. 6c EStG). Als Eigenbeleg ohne Rechnung erfassen."),
        new("telekom", "Telefon und Internet", BuchungsArt.Ausgabe, "Aufwendungen für Telekommunikation",
            "Bei privater Mitnutzung nur den betrieblichen Anteil erfassen."),
        new("edv", "Software-Abos, Cloud, Hosting, IT-Wartung", BuchungsArt.Ausgabe, "Laufende EDV-Kosten"),
        new("arbeitsmittel", "Büromaterial, Porto, Fachliteratur", BuchungsArt.Ausgabe, "Arbeitsmittel"),
        new("werbung", "Werbung und Marketing", BuchungsArt.Ausgabe, "Werbekosten"),
        new("fortbildung", "Fortbildung und Seminare", BuchungsArt.Ausgabe, "Fortbildungskosten"),
        new("beratung", "Steuerberatung, Rechtsberatung, Buchhaltung", BuchungsArt.Ausgabe, "Kosten für Rechts- und Steuerberatung, Buchführung"),
        new("versicherung", "Versicherungen, Beiträge, Gebühren (z. B. IHK)", BuchungsArt.Ausgabe, "Beiträge, Gebühren, Abgaben und Versicherungen",
            "Nur betriebliche Versicherungen (z. B. Berufshaftpflicht), keine Kfz- oder Gebäudeversicherung."),
        new("reise", "Reisekosten (Übernachtung, Tickets)", BuchungsArt.Ausgabe, "Übernachtungs- und Reisenebenkosten bei Geschäftsreisen"),
        new("fahrtkosten", "Fahrten mit dem Privatfahrzeug", BuchungsArt.Ausgabe, "Fahrtkosten für nicht zum Betriebsvermögen gehörende Fahrzeuge",
            "Pauschal 0,30 € je gefahrenem Kilometer für betriebliche Fahrten (Eigenbeleg mit Datum, Ziel und Anlass)."),
        new("kfz", "Kosten für ein betriebliches Fahrzeug", BuchungsArt.Ausgabe, "Kfz-Kosten für betriebliche Fahrzeuge"),
        new("bewirtung", "Bewirtung von Geschäftspartnern", BuchungsArt.Ausgabe, "Bewirtungsaufwendungen",
            "Nur 70 % sind abziehbar. Auf dem Beleg Anlass und Teilnehmer vermerken (§ 4 Abs. 5 Nr. 2 EStG).",
            AbziehbarProzent: 70m),
        new("geschenke", "Geschenke an Geschäftspartner", BuchungsArt.Ausgabe, "Geschenke",
            "Abziehbar nur bis 50 € je Empfänger und Jahr; Empfänger notieren (§ 4 Abs. 5 Nr. 1 EStG)."),
        new("kontofuehrung", "Kontoführung und Zahlungsgebühren", BuchungsArt.Ausgabe, Uebrige),
        new("ust-zahlung", "An das Finanzamt gezahlte Umsatzsteuer", BuchungsArt.Ausgabe, "An das Finanzamt gezahlte und verrechnete Umsatzsteuer",
            "Nur bei Regelbesteuerung (USt-Vorauszahlungen).", NurRegelbesteuerung: true),
        new("sonstige", "Sonstige Betriebsausgaben", BuchungsArt.Ausgabe, Uebrige)
    ];

    /// <summary>
    /// With kleinunternehmer true, entries flagged NurRegelbesteuerung are left out; in this
    /// catalog that is only "ust-zahlung".
    /// </summary>
    public static IEnumerable<EuerKategorie> Fuer(BuchungsArt art, bool kleinunternehmer) =>
        Alle.Where(k => k.Art == art && (!kleinunternehmer || !k.NurRegelbesteuerung));

    /// <summary>
    /// The key comparison is exact and case-sensitive, so "GWG" does not find "gwg" and throws.
    /// </summary>
    public static EuerKategorie Finde(string schluessel) =>
        Alle.FirstOrDefault(k => k.Schluessel == schluessel)
        ?? throw new GeschaeftsregelException($"Unbekannte Kategorie „{schluessel}“.");
}
