/*
 * Represents a vehicle of the trip log with a name, an optional plate, a kind and an archive flag.
 * The public constructor and Setze run the same validation and normalisation. Archivieren only
 * toggles the flag.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Fahrten;

/// <summary>
/// Ein gepflegtes Fahrzeug für das Fahrtenbuch.
/// </summary>
public sealed class Fahrzeug : Entitaet
{
    /// <summary>Wie das Fahrzeug in den Auswahllisten steht – z. B. „VW Golf“ oder „Dienstwagen Toyota“.</summary>
    public string Bezeichnung { get; private set; } = "";

    /// <summary>Amtliches Kennzeichen – optional, für die Unterscheidung im Fahrtenbuch.</summary>
    public string? Kennzeichen { get; private set; }

    public FahrzeugArt Art { get; private set; }

    public bool Archiviert { get; private set; }

    private Fahrzeug()
    {
    }

    public Fahrzeug(string bezeichnung, string? kennzeichen, FahrzeugArt art) => Setze(bezeichnung, kennzeichen, art);

    /// <summary>
    /// Example: "VW Golf" with plate "B-AB 123" shows as "VW Golf (B-AB 123)".
    /// </summary>
    public string Anzeigename =>
        Kennzeichen is { Length: > 0 } kz ? $"{Bezeichnung} ({kz})" : Bezeichnung;

    public override string ToString() => Anzeigename;

    public void Setze(string bezeichnung, string? kennzeichen, FahrzeugArt art)
    {
        // The check runs before any assignment, so a rejected call leaves the previous values
        // unchanged.
        if (string.IsNullOrWhiteSpace(bezeichnung))
            throw new GeschaeftsregelException("Bitte das Fahrzeug benennen, z. B. „VW Golf“.");
        Bezeichnung = bezeichnung.Trim();
        // A blank plate is stored as null; otherwise it is trimmed and uppercased.
        Kennzeichen = string.IsNullOrWhiteSpace(kennzeichen) ? null : kennzeichen.Trim().ToUpperInvariant();
        Art = art;
    }

    public void Archivieren(bool archiviert) => Archiviert = archiviert;
}
