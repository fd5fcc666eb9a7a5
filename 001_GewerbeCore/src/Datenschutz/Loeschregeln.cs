/*
 * Decides whether a customer may be finally deleted, using data the caller has already loaded, and
 * returns the status, the latest retention end and a text for the interface. Pruefe checks open
 * invoices, then a running timer, then retention, and returns at the first rule that applies. So a
 * customer with open invoices and a running timer gets only the invoice message. IstLoeschbar is
 * true for the Loeschbar status alone, so a blocked or retention-bound customer both read as not
 * deletable.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Datenschutz;

/// <summary>Ergebnis der Löschprüfung eines Kunden.</summary>
/// <param name="Status">Grobe Einordnung des Ergebnisses.</param>
/// <param name="AufbewahrenBis">Ende der zu leistenden Aufbewahrungsfrist, falls eine besteht.</param>
/// <param name="Text">Erklärung für die Oberfläche.</param>
public sealed record LoeschPruefung(
    LoeschStatus Status,
    DateOnly? AufbewahrenBis,
    string Text)
{
    /// <summary>Nur wenn der Status <see cref="LoeschStatus.Loeschbar"/> ist.</summary>
    public bool IstLoeschbar => Status == LoeschStatus.Loeschbar;
}

/// <summary>
/// Ist ein Kunde ohne Gesetzesverstoß endgültig löschbar?
/// Reine Entscheidungslogik: Der Aufrufer lädt die Daten.
/// </summary>
public static class Loeschregeln
{
    /// <summary>
    /// Prüft in dieser Reihenfolge – die erste erfüllte Regel gewinnt:
    /// <list type="number">
    /// <item><description>offene Rechnungen: nie löschen</description></item>
    /// <item><description>laufende Stoppuhr: nie löschen</description></item>
    /// <item><description>eine Aufbewahrungsfrist läuft noch: sperren</description></item>
    /// <item><description>sonst: endgültig löschbar</description></item>
    /// </list>
    /// </summary>
    /// <param name="aufbewahrenBis">Die Aufbewahrungsfristen der einzelnen Belege; maßgeblich
    /// ist die späteste.</param>
    /// <param name="offeneRechnungen">Versendete, noch nicht bezahlte, nicht stornierte
    /// Ausgangsrechnungen.</param>
    /// <param name="laufendeStoppuhr">Für den Kunden läuft gerade eine Stoppuhr.</param>
    /// <param name="heute">Vergleichsdatum.</param>
    public static LoeschPruefung Pruefe(
        IReadOnlyCollection<DateOnly> aufbewahrenBis,
        int offeneRechnungen,
        bool laufendeStoppuhr,
        DateOnly heute)
    {
        // Only a positive count blocks; zero or a negative count falls through to the timer and
        // retention checks.
        if (offeneRechnungen > 0)
        {
            // Aktiv carries no date. Exactly one invoice picks the singular sentence; any other
            // count is inserted, e.g. 3 gives "Es gibt noch 3 offene Rechnungen".
            return new LoeschPruefung(
                LoeschStatus.Aktiv,
                null,
                offeneRechnungen == 1
                    ? "Es gibt noch eine offene Rechnung. Erst nach Zahlung oder Storno kann gelöscht werden."
                    : $"Es gibt noch {offeneRechnungen} offene Rechnungen. Erst nach Zahlung oder Storno kann gelöscht werden.");
        }

        // Reached only when no invoice is open, so the timer text never hides an invoice message.
        if (laufendeStoppuhr)
        {
            return new LoeschPruefung(
                LoeschStatus.Aktiv,
                null,
                "Für diesen Kunden läuft gerade eine Stoppuhr.");
        }

        // The latest of all per-document ends decides. The count check keeps Max away from an
        // empty collection, where it would throw; empty means there are no retention-bound
        // documents.
        DateOnly? endet = aufbewahrenBis.Count == 0 ? null : aufbewahrenBis.Max();
        // The comparison is inclusive: a period ending on the same day as heute still blocks
        // deletion, and only from the following day does the customer become deletable.
        if (endet is { } bis && bis >= heute)
        {
            return new LoeschPruefung(
                LoeschStatus.Aufbewahrungspflicht,
                bis,
                "Belege dieses Kunden unterliegen der Aufbewahrungspflicht bis "
                    + Geld.FormatDatum(bis) + " (§ 147 AO). Bis dahin dürfen die Daten nur aufbewahrt, aber nicht gelöscht werden.");
        }

        // Even when deletable, an expired end date is returned so the text can name when retention
        // ran out; a null date selects the text for customers without retention-bound documents.
        return new LoeschPruefung(
            LoeschStatus.Loeschbar,
            endet,
            endet is null
                ? "Für diesen Kunden gibt es keine aufbewahrungspflichtigen Belege. Er kann endgültig gelöscht werden."
                : "Die Aufbewahrungsfrist ist am " + Geld.FormatDatum(endet.Value) + " abgelaufen. Der Kunde kann endgültig gelöscht werden.");
    }
}
