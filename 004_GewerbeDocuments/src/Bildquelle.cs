/*
 * Turns raw image bytes into QuestPDF images for printed documents. Empty, unrecognised or
 * undecodable data yields null, so rendering goes on without the picture. Bild then draws either
 * the scaled image or an optional small grey caption.
 */
using Gewerbe.Core.Allgemein;

using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace Gewerbe.Documents;

/// <summary>
/// Lädt Bilddaten für die Darstellung der Belege.
/// Ungültige Bilddaten dürfen keinen Beleg verhindern – das Dokument wird dann ohne das Bild erzeugt.
/// </summary>
internal static class Bildquelle
{
	public static Image? Lade(byte[]? daten)
	{
		// Bytes that Bilddatei.Erkenne does not recognise are rejected before the decoder is even
		// tried.
		if (daten is not {Length: > 0} || Bilddatei.Erkenne(daten) is null)
		{
			return null;
		}
		try
		{
			return Image.FromBinaryData(daten);
		}
		catch (Exception)
		{
			return null;
		}
	}

	public static void Bild(this IContainer c, byte[]? daten, string? ersatztext = null)
	{
		var bild = Lade(daten);
		if (bild is not null)
		{
			c.Image(bild).FitArea();
		}
		else if (ersatztext is not null)
		{
			c.AlignMiddle().AlignCenter().Text(ersatztext).FontSize(8).FontColor("#777777");
		}
	}
}
