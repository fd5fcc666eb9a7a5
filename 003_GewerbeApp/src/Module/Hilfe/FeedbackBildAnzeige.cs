/*
 * Pairs a feedback screenshot with its display thumbnail, and exposes the file name and a readable
 * size for the dialog.
 */
using System.Windows.Media.Imaging;
using Gewerbe.Core.Hilfe;

namespace Gewerbe.App.Module.Hilfe;

/// <summary>
/// Anzeige-Wrapper für einen Feedback-Screenshot. Das Core-Feedback bleibt
/// bytegenau; die gecachte Miniatur lebt nur in der UI.
/// </summary>
public sealed record FeedbackBildAnzeige(FeedbackBild Bild, BitmapSource Vorschau)
{
    public string Name => Bild.Dateiname;

    /// <summary>
    /// Measures the stored image bytes, not the thumbnail.
    /// </summary>
    public string Groesse => Feedback.Groesse(Bild.Inhalt.Length);
}
