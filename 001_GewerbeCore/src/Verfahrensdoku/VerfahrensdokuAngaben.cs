/*
 * Holds the user-entered answers for the procedure documentation and round-trips them as JSON
 * text. All text fields start empty except Zugriff, which defaults to a sole-owner statement.
 */
namespace Gewerbe.Core.Verfahrensdoku;

using System.Text.Json;

/// <summary>
/// Die Angaben zur Verfahrensdokumentation, die das Programm nicht selbst aus den Daten
/// ermitteln kann.
/// </summary>
public sealed record VerfahrensdokuAngaben
{
    /// <summary>Wer an den Systemen arbeitet.</summary>
    public string Verantwortlich { get; init; } = "";

    /// <summary>Zugriffsschutz.</summary>
    public string Zugriff { get; init; } = "Ausschließlich die Inhaberin bzw. der Inhaber. Es gibt keine weiteren Benutzer.";

    /// <summary>Eingesetzte Hardware.</summary>
    public string Geraet { get; init; } = "";

    /// <summary>Umgang mit Papier: Aufbewahrung und Ordnung.</summary>
    public string Papierablage { get; init; } = "";

    /// <summary>Werden physische Belege ersetzend eingescannt?</summary>
    public bool ErsetzendesScannen { get; init; }

    /// <summary>Wo sonst Belege entstehen oder liegen: E-Mail-Anhänge, Cloud, Drucker.</summary>
    public string WeitereSysteme { get; init; } = "";

    /// <summary>Steuerberatung.</summary>
    public string Steuerberatung { get; init; } = "";

    /// <summary>Datensicherung.</summary>
    public string Datensicherung { get; init; } = "";

    /// <summary>Weiteres, was den Ablauf ausmacht.</summary>
    public string Sonstiges { get; init; } = "";

    /// <summary>
    /// Uses default serializer options, so the JSON keys are the property names exactly as
    /// declared.
    /// </summary>
    public string AlsJson() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Null, blank input or the JSON literal null gives a fresh record with defaults, and
    /// properties missing from the JSON keep their initial values. Malformed JSON makes the
    /// deserializer throw.
    /// </summary>
    public static VerfahrensdokuAngaben AusJson(string? json)
        => string.IsNullOrWhiteSpace(json) ? new() : JsonSerializer.Deserialize<VerfahrensdokuAngaben>(json) ?? new();
}
