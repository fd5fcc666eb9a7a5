namespace Gewerbe.Core.Hilfe;

/// <summary>Art eines Blocks im Hilfetext.</summary>
public enum HilfeBlockArt
{
    /// <summary>Normaler Fließtext.</summary>
    Absatz,

    /// <summary>Zwischenüberschrift.</summary>
    Ueberschrift,

    /// <summary>Nummerierter Schritt.</summary>
    Schritt,

    /// <summary>Aufzählungspunkt.</summary>
    Punkt,

    /// <summary>Zeile in fester Breite.</summary>
    Zeile,

    /// <summary>Hinweisfeld.</summary>
    Hinweis,

    /// <summary>Ordnername.</summary>
    Ordner,
}
