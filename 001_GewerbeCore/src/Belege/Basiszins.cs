/*
 * Stores one statutory base rate with its start date as an entity. The public constructor rejects
 * rates outside −10 to 20 percent, while the private one is left for object mapping.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Ein gültiger Basiszinssatz nach § 247 BGB (mit Geltungsbeginn). Gilt ein Satz bis zum
/// nächsten Geltungsbeginn. 
/// </summary>
public sealed class Basiszins : Entitaet
{
    private Basiszins() { }   // ORM

    public Basiszins(DateOnly gueltigAb, decimal satz)
    {
        // Both bounds are allowed. For example, 3.12 and −10 pass, while 20.01 throws.
        if (satz is < -10m or > 20m)
            throw new GeschaeftsregelException("Der Basiszinssatz muss zwischen −10 und 20 % liegen.");

        GueltigAb = gueltigAb;
        Satz = satz;
    }

    public DateOnly GueltigAb { get; private set; }
    /// <summary>Zahl in Prozent, z. B. 3,12 (nicht 0,0312).</summary>
    public decimal Satz { get; private set; }

    /// <summary>
    /// Erstmalig einzuspielende Werte (ab 1.7.2023).
    /// </summary>
    public static IReadOnlyList<(DateOnly GueltigAb, decimal Satz)> Startwerte { get; } = new[]
    {
        (new DateOnly(2023, 7, 1), 3.12m),
        (new DateOnly(2024, 1, 1), 3.62m),
        (new DateOnly(2024, 7, 1), 3.37m),
        (new DateOnly(2025, 1, 1), 2.27m),
        (new DateOnly(2025, 7, 1), 1.27m),
    };
}
