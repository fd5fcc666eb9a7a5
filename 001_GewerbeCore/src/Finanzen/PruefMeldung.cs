using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Eine Meldung der Formatprüfung einer E-Rechnung.
/// Die Meldungscodes eines Regelwerks (zum Beispiel „BR-CO-17") werden übernommen.
/// </summary>
/// <param name="Code">Meldungscode des Regelwerks.</param>
/// <param name="Stufe">Art der Meldung.</param>
/// <param name="Text">Meldungstext des Regelwerks (samt Präfix durch die Auswertung).</param>
/// <param name="Ort">Betroffener Pfad in der Datei, zum Beispiel „/ubl:Invoice/cbc:Note".</param>
/// <param name="Regeltext">Wortlaut der zugehörigen Regel, sofern bekannt.</param>
public sealed record PruefMeldung(string Code, PruefStufe Stufe, string Text, string Ort = "",
    string? Regeltext = null)
{
    /// <summary>Meldungscode, der eine unvollständige Auswertung kennzeichnet.</summary>
    public const string Auswertung = "AUSWERTUNG";

    /// <summary>Meldungscode, der eine unvollständige Prüfung kennzeichnet.</summary>
    public const string Pruefung = "PRUEFUNG";

    /// <summary>Meldungstext ohne vorangestelltes Präfix in eckigen Klammern.</summary>
    public string Klartext => Regex.Replace(Text, @"^\[[^\]]+\]\s*-?\s*", "", RegexOptions.None,
        Grenzen.Regexzeit);
}
