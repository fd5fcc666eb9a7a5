namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Abstraktion der Systemzeit für deterministische Tests.
/// </summary>
public interface IUhr
{
    /// <summary>Das heutige Kalenderdatum in Ortszeit ohne Uhrzeit.</summary>
    DateOnly Heute { get; }

    /// <summary>Der aktuelle Zeitstempel in UTC.</summary>
    DateTime JetztUtc { get; }
}
