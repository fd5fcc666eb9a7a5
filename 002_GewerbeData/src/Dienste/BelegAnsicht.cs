using Gewerbe.Core.Finanzen;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Für die Anzeige im Viewer aufbereiteter Beleg: PDFs und Bilder liegen als Roh-Bytes in
/// <see cref="Inhalt"/> vor, andere Dateien werden über <see cref="Text"/> als Text-Vorschau angezeigt.
/// </summary>
public sealed record BelegAnsicht(
	byte[] Inhalt,
	string Dateiname,
	bool IstPdf,
	bool IstBild,
	Belegtext Text,
	string ArchivPfad = null)
{
	/// <summary>Ob der Beleg im Seiten-Viewer angezeigt wird (PDF oder Bild) statt als Text-Vorschau.</summary>
	public bool HatSeiten => IstPdf || IstBild;
}
