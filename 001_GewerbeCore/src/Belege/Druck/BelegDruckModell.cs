/*
 * Immutable record that carries everything a renderer needs for one printed business document,
 * with almost all content already formatted as text and only the logo, the flags and the document
 * type left unformatted. BelegDruckModellFabrik.Erzeuge fills it in a single object initializer,
 * and the required members must be set there for the object to compile.
 */
namespace Gewerbe.Core.Belege.Druck;

public sealed record BelegDruckModell
{
    public required BelegTyp Typ
    {
        get;
        init;
    }
    public required string Titel
    {
        get;
        init;
    }
    public required bool IstEntwurf
    {
        get;
        init;
    }
    public required AbsenderDaten Absender
    {
        get;
        init;
    }
    public byte[]? Logo
    {
        get;
        init;
    }
    /// <summary>
    /// This default applies only when an initializer omits the member; the factory always sets it
    /// and falls back to the same value when the profile colour is blank.
    /// </summary>
    public string Akzentfarbe
    {
        get;
        init;
    } = "#2563EB";

    public required IReadOnlyList<string> Empfaenger
    {
        get;
        init;
    }
    /// <summary>
    /// Label and value pairs, kept in the order they are added.
    /// </summary>
    public required IReadOnlyList<(string Bezeichnung, string Wert)> Infozeilen
    {
        get;
        init;
    }
    public string? Betreff
    {
        get;
        init;
    }
    public required string Anrede
    {
        get;
        init;
    }
    public required string Einleitung
    {
        get;
        init;
    }
    public required IReadOnlyList<DruckPosition> Positionen
    {
        get;
        init;
    }
    /// <summary>
    /// False when the document is flagged IstKleinunternehmer; the tax-rate column of every
    /// position is then null.
    /// </summary>
    public required bool ZeigeUst
    {
        get;
        init;
    }
    public required IReadOnlyList<DruckSummenzeile> Summen
    {
        get;
        init;
    }
    public required IReadOnlyList<string> Hinweise
    {
        get;
        init;
    }
    public required string Schlusstext
    {
        get;
        init;
    }
    public string? Unterschrift
    {
        get;
        init;
    }
    /// <summary>
    /// The factory sets this only for a Rechnung whose gross total is above zero.
    /// </summary>
    public string? GiroCode
    {
        get;
        init;
    }
    public required string Dateiname
    {
        get;
        init;
    }
    /// <summary>
    /// The factory in this document never sets this, so it stays false in the models it builds.
    /// </summary>
    public bool EinfacheTabelle
    {
        get;
        init;
    }
    /// <summary>PDF/A nur bei festgeschriebenen Belegen.</summary>
    public bool PdfA
    {
        get;
        init;
    }
}
