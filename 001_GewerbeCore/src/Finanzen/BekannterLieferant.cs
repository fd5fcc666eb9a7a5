namespace Gewerbe.Core.Finanzen;

/// <summary>Ein in der Eingangsrechnungsliste bekannter Lieferant.</summary>
/// <param name="Name">Lieferantenname.</param>
/// <param name="Belegnummern">Die bekannten Belegnummern des Lieferanten.</param>
/// <param name="Kategorie">Die Kategorie des Lieferanten; null = keine Kategorie.</param>
/// <param name="Kategorien">Alle Kategorien der Lieferanten-Zeilen.</param>
public sealed record BekannterLieferant(
    string Name,
    IReadOnlyList<string> Belegnummern,
    string? Kategorie,
    IReadOnlyList<string>? Kategorien = null
)
{
    /// <summary>Ob die Kategorie verlässlich ist: mindestens zwei Einträge in
    /// <see cref="Kategorien"/> UND Einstimmigkeit (alle gleich <see cref="Kategorie"/>).</summary>
    public bool KategorieVerlaesslich =>
        Kategorie is { } k
        && Kategorien is { Count: >= 2 } k2
        && k2.All(x => x == k);
}
