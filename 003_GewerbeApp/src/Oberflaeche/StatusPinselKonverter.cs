/*
 * Gives the brush for a StatusArt: the strong colour for text, or a light tone of the same colour
 * for a background. PruefberichtFenster colours its symbol and its report rows with it.
 */
using System.Windows.Media;
using Gewerbe.App.Infrastruktur;

namespace Gewerbe.App.Oberflaeche;

/// <summary>Farben einer Statusart: Schrift kräftig, Hintergrund als heller Ton derselben Farbe.</summary>
public static class StatusPinselKonverter
{
    public static Brush Pinsel(StatusArt art, bool hintergrund)
    {
        var farbe = art switch
        {
            StatusArt.Info => Color.FromRgb(0x3b, 0x82, 0xf6),
            StatusArt.Warnung => Color.FromRgb(0xd9, 0x77, 0x06),
            StatusArt.Fehler => Color.FromRgb(0xdc, 0x26, 0x26),
            StatusArt.Erfolg => Color.FromRgb(0x22, 0xc5, 0x5e),
            _ => Color.FromRgb(0x6b, 0x72, 0x80),
        };
        if (hintergrund) farbe.A = 0x33;
        var pinsel = new SolidColorBrush(farbe);
        pinsel.Freeze();
        return pinsel;
    }
}
