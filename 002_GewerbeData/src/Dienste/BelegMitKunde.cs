using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Kombifeld aus Beleg und verknüpftem Kunde, dazu Quell- und Storno-Beleg sowie die Listen der
/// Folgebelege und Abschläge.
/// </summary>
/// <param name="Beleg">Der Belegkopf.</param>
/// <param name="Kunde">Der verknüpfte Kunde.</param>
/// <param name="QuellBeleg">Der Quellbeleg; sonst <c>null</c>.</param>
/// <param name="StornoBeleg">Der Storno-Beleg; sonst <c>null</c>.</param>
public sealed record BelegMitKunde(Beleg Beleg, Kunde Kunde, Beleg? QuellBeleg, Beleg? StornoBeleg)
{
    /// <summary>Die Folgebelege; standardmäßig leer.</summary>
    public IReadOnlyList<Beleg> Folgebelege { get; init; } = Array.Empty<Beleg>();

    /// <summary>Die Abschläge; standardmäßig leer.</summary>
    public IReadOnlyList<Beleg> Abschlaege { get; init; } = Array.Empty<Beleg>();
}
