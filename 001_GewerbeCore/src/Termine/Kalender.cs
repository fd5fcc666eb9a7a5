/*
 * Computes a six-week month grid range, ISO week numbers, and a fixed entry order.
 */
namespace Gewerbe.Core.Termine;

public static class Kalender
{
    // --- Wochenraster (Mo–So) ------------------------------------------------

    public static (DateOnly Start, DateOnly Ende) Monatsraster(int jahr, int monat)
    {
        DateOnly ersterTag = new(jahr, monat, 1);
        DateOnly start = ersterTag.AddDays(-Wiederholung.Montagsindex(ersterTag.DayOfWeek));
        // End is 41 days after start: 42 days, six full weeks.
        return (start, start.AddDays(41));
    }

    public static int Kalenderwoche(DateOnly tag) =>
        System.Globalization.ISOWeek.GetWeekOfYear(tag.ToDateTime(TimeOnly.MinValue));

    /// <summary>
    /// OrderBy is stable, so entries tied on all four keys keep their input order.
    /// </summary>
    public static IEnumerable<KalenderEintrag> Sortiert(IEnumerable<KalenderEintrag> eintraege) =>
        eintraege.OrderBy(e => e.Tag).ThenBy(e => e.Von).ThenBy(e => e.Art).ThenBy(e => e.Titel);
}
