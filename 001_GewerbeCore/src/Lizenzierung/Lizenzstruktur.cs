/*
 * Lizenzart is stored as a byte with explicit values 1 and 2, so 0, its default, matches no kind.
 * Lizenzzustand counts from Test at 0 to Abgelaufen at 4.
 */
namespace Gewerbe.Core.Lizenzierung;

/// <summary>
/// Art einer Lizenz.
/// </summary>
public enum Lizenzart : byte
{
    Jahreslizenz = 1,
    Freilizenz = 2,
}

/// <summary>
/// Zustand des Freischaltstatus. Diese Werte werden gespeichert und bleiben unverändert.
/// </summary>
public enum Lizenzzustand
{
    /// <summary>Noch im Testbetrieb.</summary>
    Test,

    /// <summary>Der Testzeitraum ist um, noch keine Lizenz da.</summary>
    TestAbgelaufen,

    /// <summary>Schlüssel eingegeben und wirksam.</summary>
    Lizenziert,

    /// <summary>Abgelaufen, aber noch in der Kulanzfrist.</summary>
    Kulanz,

    /// <summary>Abgelaufen — bedienen gesperrt.</summary>
    Abgelaufen,
}
