/*
 * Writes Excel workbooks from XlsxBlatt sheets (bold header row, column widths, optional pick
 * lists) and reads one sheet back as rows of text, using ClosedXML. KundenUebernahme writes the
 * customer import template with it, and UebernahmeService reads uploaded .xlsx files.
 */
using ClosedXML.Excel;

namespace Gewerbe.Core.Allgemein;

/// <summary>Schreiben und Lesen von Excel-Arbeitsmappen (.xlsx).</summary>
public static class Xlsx
{
    /// <summary>Eine Mappe aus den Blättern: Zeile 1 trägt die Überschriften, darunter die Zeilen.</summary>
    public static byte[] Schreibe(IReadOnlyList<XlsxBlatt> blaetter)
    {
        using var mappe = new XLWorkbook();
        foreach (var b in blaetter)
        {
            var blatt = mappe.Worksheets.Add(b.Name);
            for (var s = 0; s < b.Spalten.Count; s++)
            {
                var spalte = b.Spalten[s];
                blatt.Cell(1, s + 1).Value = spalte.Titel;
                blatt.Cell(1, s + 1).Style.Font.Bold = true;
                blatt.Column(s + 1).Width = spalte.Breite;
                blatt.Column(s + 1).Style.Alignment.WrapText = b.Umbrechen;
                // Eine feste Auswahl wird als Liste für die Datenzeilen hinterlegt.
                if (spalte.Auswahl is { Count: > 0 } auswahl)
                    blatt.Range(2, s + 1, 1000, s + 1).CreateDataValidation().List("\"" + string.Join(",", auswahl) + "\"");
            }
            for (var z = 0; z < b.Zeilen.Count; z++)
                for (var s = 0; s < b.Zeilen[z].Count; s++)
                    blatt.Cell(z + 2, s + 1).Value = b.Zeilen[z][s];
        }
        using var ziel = new MemoryStream();
        mappe.SaveAs(ziel);
        return ziel.ToArray();
    }

    /// <summary>Alle Zeilen des Blatts <paramref name="blattname"/> (sonst des ersten Blatts) als Text, ab Zeile 1.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Lese(byte[] inhalt, string blattname)
    {
        using var mappe = new XLWorkbook(new MemoryStream(inhalt));
        var blatt = mappe.Worksheets.TryGetWorksheet(blattname, out var gefunden) ? gefunden : mappe.Worksheet(1);
        var zeilen = blatt.LastRowUsed()?.RowNumber() ?? 0;
        var spalten = blatt.LastColumnUsed()?.ColumnNumber() ?? 0;
        return Enumerable.Range(1, zeilen)
            .Select(z => Enumerable.Range(1, spalten).Select(s => blatt.Cell(z, s).GetFormattedString()).ToList())
            .ToList();
    }
}
