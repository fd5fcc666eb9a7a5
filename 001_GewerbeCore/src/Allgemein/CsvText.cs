/*
 * Makes text fields safe for CSV files opened in spreadsheet programs: a leading =, +, -, @, tab
 * or carriage return gets an apostrophe so it is not read as a formula; Feld also quotes the
 * value. DatevExport and the EÜR CSV export in EuerService call it.
 */
namespace Gewerbe.Core.Allgemein;

/// <summary>Textfelder für CSV-Dateien, die in Tabellenprogrammen geöffnet werden.</summary>
public static class CsvText
{
    /// <summary>
    /// Entschärft einen Text gegen Formeln: Beginnt er mit =, +, -, @, Tab oder Wagenrücklauf,
    /// wird ein Apostroph vorangestellt, sodass das Tabellenprogramm ihn als Text liest.
    /// </summary>
    public static string Entschaerfe(string? text)
    {
        var t = text ?? "";
        return t.Length > 0 && "=+-@\t\r".Contains(t[0]) ? "'" + t : t;
    }

    /// <summary>Ein entschärftes Feld in Anführungszeichen, innere Anführungszeichen verdoppelt.</summary>
    public static string Feld(string? text) => "\"" + Entschaerfe(text).Replace("\"", "\"\"") + "\"";
}
