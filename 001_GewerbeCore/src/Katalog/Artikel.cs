/*
 * Holds a reusable quote item with freely settable number, name, description, unit, unit price,
 * VAT rate and archive flag, plus a fixed list of common units offered for selection.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Katalog;

/// <summary>Eine wiederkehrende Position für den Katalog eines Angebots.</summary>
public sealed class Artikel : Entitaet
{
    public string Nummer { get; set; } = "";
    public string Bezeichnung { get; set; } = "";

    /// <summary>Ausführliche Beschreibung für den Angebotskatalog.</summary>
    public string Beschreibung { get; set; } = "";

    public string Einheit { get; set; } = "Std.";
    public decimal Einzelpreis { get; set; }
    /// <summary>
    /// A new item starts at 19, and nothing checks the range.
    /// </summary>
    public decimal UstSatz { get; set; } = 19;
    public bool Archiviert { get; set; }

    public override string ToString() => Bezeichnung;

    /// <summary>Übliche Einheiten für die Auswahl; eine freie Eingabe steht ebenfalls zur Verfügung.</summary>
    public static readonly IReadOnlyList<string> UeblicheEinheiten =
        ["Std.", "Tag", "Stk.", "Pauschal", "Monat", "Jahr", "km", "m", "m²", "kg", "Lizenz", "Seite"];
}
