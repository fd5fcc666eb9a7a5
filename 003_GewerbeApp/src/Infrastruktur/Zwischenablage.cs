/*
 * Puts a secret string on the clipboard with extra formats that ask Windows to keep it out of
 * clipboard history and cloud sync, and arms one shared timer to clear it later. Geheim remembers
 * the text and restarts the timer. Leeren runs from that timer or is called directly, and it
 * clears the clipboard only while it still holds exactly that text.
 */
using System.Windows;
using System.Windows.Threading;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Serielle Schlüssel darf niemand unbegrenzt im Zwischenablage-Verlauf haben.
/// </summary>
public static class Zwischenablage
{
    private static DispatcherTimer? _timer;
    private static string? _geheimnis;
    private static System.TimeSpan _dauer;

    private static void Nachholen()
    {
        _timer = new DispatcherTimer(_dauer, DispatcherPriority.Background,
            (_, _) => Leeren(), Application.Current.Dispatcher);
        _timer.Start();
    }

    public static void Geheim(string text, System.TimeSpan dauer)
    {
        var inhalt = new DataObject();
        inhalt.SetText(text);

        // Windows nimmt sie sonst in den Verlauf und synchronisiert sie auf
        // andere Geräte.  Ohne den Haken schreibt Text auch in den Verlauf.
        var verbot = new System.IO.MemoryStream(System.BitConverter.GetBytes(0));
        inhalt.SetData("CanIncludeInClipboardHistory", verbot);
        inhalt.SetData("CanUploadToCloudClipboard", new System.IO.MemoryStream(System.BitConverter.GetBytes(0)));
        inhalt.SetData("ExcludeClipboardContentFromMonitorProcessing", new System.IO.MemoryStream(System.BitConverter.GetBytes(0)));

        try
        {
            Clipboard.SetDataObject(inhalt, copy: true);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // If the full data object can't be placed, the plain text alone is set instead, so the
            // copy itself still succeeds.
            Clipboard.SetText(text);
        }

        _geheimnis = text;
        _dauer = dauer;

        // Stopping the previous timer first leaves only one clear pending, and a second call
        // restarts the delay for the new text.
        _timer?.Stop();
        _timer = new DispatcherTimer(dauer, DispatcherPriority.Background,
            (_, _) => Leeren(), Application.Current.Dispatcher);
        _timer.Start();
    }

    /// <summary>Nur löschen, wenn der Schlüssel noch drinliegt.</summary>
    public static void Leeren()
    {
        _timer?.Stop();
        _timer = null;
        if (_geheimnis is null) return;

        try
        {
            // Text the user copied in the meantime differs from the remembered secret and is left
            // in place.
            if (Clipboard.ContainsText() && Clipboard.GetText() == _geheimnis)
                Clipboard.Clear();
        }
        catch (System.Runtime.InteropServices.COMException) { Nachholen(); return; }
        catch (System.Runtime.InteropServices.ExternalException) { Nachholen(); return; }
        _geheimnis = null;
    }
}
