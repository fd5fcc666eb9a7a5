/*
 * Test mode only: saves a PNG image of every open window into a folder. The Testfoto button of the
 * main window, shown when the program starts with --test, calls AlleSpeichern with the Logs
 * folder.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Testmodus: speichert von jedem offenen Fenster ein Bild als PNG.</summary>
public static class Testfoto
{
    public static void AlleSpeichern(string ordner)
    {
        var zeit = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var nummer = 0;
        foreach (Window fenster in Application.Current.Windows)
        {
            if (fenster.Content is not Visual inhalt || fenster.ActualWidth <= 0) continue;
            var bild = new RenderTargetBitmap((int)fenster.ActualWidth, (int)fenster.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bild.Render(inhalt);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bild));
            using var datei = File.Create(Path.Combine(ordner, $"testfoto-{zeit}-{++nummer}.png"));
            png.Save(datei);
        }
    }
}
