using Gewerbe.Core.Belege.Druck;

namespace Gewerbe.Core.Datenschutz;

/// <summary>
/// Ein Abschnitt der Datenauskunft: Titel, erläuternder Text sowie optional
/// Spalten und Zeilen als fertig formatierter Text.
/// </summary>
public sealed record AuskunftAbschnitt(
    string Titel,
    string Text,
    IReadOnlyList<string> Spalten,
    IReadOnlyList<IReadOnlyList<string>> Zeilen);

/// <summary>
/// Inhalt der Datenauskunft (Art. 15 DSGVO) – reines Text-Modell, noch ohne
/// Seiten.
/// </summary>
public sealed record DatenauskunftDruck(
    AbsenderDaten Verantwortlicher,
    IReadOnlyList<string> Betroffener,
    DateOnly Datum,
    IReadOnlyList<AuskunftAbschnitt> Abschnitte);

/// <summary>Feste Texte der Datenauskunft.</summary>
public static class Auskunftstexte
{
    /// <summary>
    /// Pflichtangaben zur DSGVO-Auskunft: Was über den Betroffenen gespeichert ist,
    /// wozu, wie lange und welche Rechte er hat.
    /// </summary>
    public static IReadOnlyList<AuskunftAbschnitt> Pflichtangaben(bool mitSteuerberatung) =>
    [
        new("Zwecke der Verarbeitung",
            "Anbahnung, Durchführung und Abrechnung von Aufträgen (Art. 6 Abs. 1 lit. b DSGVO) sowie Erfüllung gesetzlicher Aufbewahrungs- und Aufzeichnungspflichten (Art. 6 Abs. 1 lit. c DSGVO, § 147 AO, § 14b UStG).",
            [], []),

        new("Kategorien personenbezogener Daten",
            "Name, Anschrift, Kontaktdaten (E-Mail, Telefon), ggf. USt-IdNr., "
            + "Angebote, Rechnungen, Zahlungen, Mahnungen, Kundenanliegen, "
            + "Arbeitsnachweise, Termine und die Kundenhistorie – im Einzelnen "
            + "unten aufgeführt.",
            [], []),

        new("Empfänger",
            mitSteuerberatung
                ? "Steuerberatung (Buchhaltung, Jahresabschluss) und Finanzbehörden im Rahmen gesetzlicher Pflichten. Keine Weitergabe an sonstige Dritte."
                : "Finanzbehörden im Rahmen gesetzlicher Pflichten. Keine Weitergabe an sonstige Dritte.",
            [], []),

        new("Speicherdauer",
            "Für die Dauer der Geschäftsbeziehung; Rechnungen und andere "
            + "Buchungsbelege werden nach den gesetzlichen Fristen aufbewahrt (in "
            + "der Regel 8–10 Jahre ab Ende des Kalenderjahres) und danach gelöscht.",
            [], []),

        new("Ihre Rechte",
            "Sie haben das Recht auf Berichtigung (Art. 16), Löschung (Art. 17), "
            + "Einschränkung der Verarbeitung (Art. 18), Datenübertragbarkeit "
            + "(Art. 20) und Widerspruch (Art. 21) sowie das Recht auf Beschwerde "
            + "bei einer Datenschutz-Aufsichtsbehörde (Art. 77 DSGVO).",
            [], []),

        new("Herkunft der Daten",
            "Die Daten stammen von Ihnen selbst bzw. aus der gemeinsamen "
            + "Geschäftsbeziehung. Es findet keine automatisierte "
            + "Entscheidungsfindung einschließlich Profiling statt.",
            [], []),
    ];
}
