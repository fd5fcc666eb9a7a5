/*
 * Holds PDF pages already rendered to bitmaps, together with the document's full page count, so
 * callers can tell when only some pages were rendered.
 */
using System.Windows.Media.Imaging;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Eine gerenderte PDF-Seite mit ihrer Grösse in geräteunabhängigen Pixeln.
/// </summary>
public sealed record PdfSeite(BitmapSource Bild, double BreiteDip, double HoeheDip);

/// <summary>
/// Die fertig gerenderten Seiten eines PDFs und ob nur ein Teil davon genommen wurde.
/// </summary>
public sealed class GerenderteSeiten : System.Collections.ObjectModel.ReadOnlyCollection<PdfSeite>
{
	/// <summary>
	/// Example: 5 rendered pages with gesamt 12 give Count 5, so Gekuerzt is true.
	/// </summary>
	public GerenderteSeiten(System.Collections.Generic.IList<PdfSeite> seiten, int gesamt) : base(seiten)
	{
		Gesamt = gesamt;
	}

	/// <summary>Die Anzahl aller Seiten, auch der nicht genommenen.</summary>
	public int Gesamt { get; }

	/// <summary>Ob nur ein Teil der Seiten genommen wurde.</summary>
	public bool Gekuerzt => Count < Gesamt;
}
