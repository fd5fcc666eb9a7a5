namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Die Uhr, die das Programm befragt, wenn es „heute“ oder „jetzt” braucht.
/// Stünde überall ein eigenes <c>DateTime.Now</c> im Code, könnte ein Test
/// kein anderes Datum vorgeben. Darum: nirgends sonst.
/// </summary>
public interface IUhr
{
    /// <summary>Das Buero-Datum von heute. Es ist ein REINES Datum (DateOnly): das, worueber Leute sprechen.</summary>
    DateOnly Heute { get; }

    /// <summary>Der Zeitpunkt, koordiniert – fuer das, was maschinell festgehalten wird und kein Datum ist.</summary>
    DateTime JetztUtc { get; }
}
