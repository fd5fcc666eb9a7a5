/*
 * Locates one word by its character range in the page text and its page rectangle.
 */
namespace Gewerbe.Core.Finanzen;

/// <summary>Die Stelle eines schwärzbaren Wortes im Text einer PDF-Seite.</summary>
/// <param name="Start">erstes Zeichen im Seitentext</param>
/// <param name="Laenge">Anzahl Zeichen</param>
public readonly record struct Wortstelle(int Start, int Laenge, int Seite,
    double Links, double Oben, double Rechts, double Unten)
{
    /// <summary>
    /// The end is exclusive: for example, Start 5 with Laenge 3 gives 8.
    /// </summary>
    public int Ende => Start + Laenge;
}
