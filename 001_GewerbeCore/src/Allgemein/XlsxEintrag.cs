namespace Gewerbe.Core.Allgemein;

/// <summary>
/// Eine Spalte in einer XLSX-Datei.
/// </summary>
/// <param name="Titel">Die Überschrift der Spalte.</param>
/// <param name="Breite">Die Breite der Spalte.</param>
/// <param name="Auswahl">Die zulässigen Werte, falls die Spalte nur eine feste Auswahl erlaubt.</param>
public sealed record XlsxSpalte(string Titel, double Breite, IReadOnlyList<string>? Auswahl = null);

/// <summary>
/// Ein Blatt zum Schreiben als XLSX: Name, Spalten und Zeilen.
/// </summary>
public sealed record XlsxBlatt(string Name, IReadOnlyList<XlsxSpalte> Spalten, IReadOnlyList<IReadOnlyList<string>> Zeilen, bool Umbrechen = false);
