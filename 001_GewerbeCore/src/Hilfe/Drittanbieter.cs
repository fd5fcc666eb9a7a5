/*
 * Reads the list of bundled third-party components from JSON and derives display labels for their
 * licence text files; the constants name the folder, list file and text subfolder involved.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gewerbe.Core.Hilfe;

/// <summary>
/// Eine Drittkomponente, wie sie im Programm angezeigt wird
/// </summary>
public sealed record Drittanbieterkomponente(
    string Name, string Zweck, string? Lizenz, string? Copyright, string? Url,
    IReadOnlyList<string> Texte, IReadOnlyList<string> Pakete)
{
    /// <summary>
    /// The serializer ignores this property, so it is neither read from nor written to the JSON; it
    /// is empty when no packages are listed.
    /// </summary>
    [JsonIgnore]
    public string PaketText => Pakete.Count == 0 ? "" : string.Join(", ", Pakete);
}

/// <summary>Das Verzeichnis der Drittanbieter</summary>
public static class Drittanbieter
{
    /// <summary>Der Ordner im Programmordner</summary>
    public const string Ordner = "Lizenzen";

    /// <summary>Die Datei mit der Liste der Komponenten darin</summary>
    public const string Datei = "Drittanbieter.json";

    /// <summary>Ein Unterordner mit den Texten der Komponente</summary>
    public const string TexteOrdner = "Texte";

    /// <summary>Liest die Liste der Komponenten aus dem JSON-Text</summary>
    public static IReadOnlyList<Drittanbieterkomponente> Lese(string json)
        => JsonSerializer.Deserialize<List<Drittanbieterkomponente>>(json) ?? new List<Drittanbieterkomponente>();

    /// <summary>Der Name, unter dem eine Datei in Programm angezeigt wird.</summary>
    /// <param name="datei">Der Dateiname</param>
    /// <param name="index">Die Stelle der Datei in der Komponente, 0 ist der erste Text</param>
    public static string Bezeichnung(string datei, int index)
    {
        // The third-party markers are checked against the whole name, path and extension included,
        // and they come first, so "THIRD-PARTY-NOTICES.txt" is not labelled NOTICE; only the
        // NOTICE test looks at the stem. "LICENSE.txt" gives Lizenztext at index 0 and Weiterer
        // Lizenztext at any other index.
        var stamm = Path.GetFileNameWithoutExtension(datei);
        if (datei.Contains("THIRD-PARTY", StringComparison.OrdinalIgnoreCase)
            || datei.Contains("ThirdParty", StringComparison.OrdinalIgnoreCase)
            || datei.Contains("Drittkomponenten", StringComparison.OrdinalIgnoreCase))
            return "Enthaltene Fremdkomponenten";
        if (stamm.EndsWith("NOTICE", StringComparison.OrdinalIgnoreCase))
            return "NOTICE";
        return index == 0 ? "Lizenztext" : "Weiterer Lizenztext";
    }
}
