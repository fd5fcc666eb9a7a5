namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Die echte Uhr: nimmt <c>DateTime.Now</c> fuer das Buero-Datum und
/// <c>DateTime.UtcNow</c> fuer die koordinierte Zeit alles MASCHINELLEN.
/// </summary>
public sealed class SystemUhr : IUhr
{
    /// <summary>
    /// Das Buero-Datum (<c>DateTime.Now</c>), nicht UTC: Fristen und Mahnstufen
    /// rechnen in Buero-Tagen, also nach der Ortszeit des Rechners.
    /// </summary>
    public DateOnly Heute => DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Die koordinierte Zeit (<see cref="DateTime.UtcNow"/>) für alles MASCHINELLE,
    /// etwa Zeitstempel, die unabhängig von der Ortszeit verglichen werden.
    /// </summary>
    public DateTime JetztUtc => DateTime.UtcNow;
}
