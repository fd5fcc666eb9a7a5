namespace Gewerbe.Documents.Pruefung;

/// <param name="Ort">Schema-Element, in dem der Fehler steht.</param>
internal sealed record SchematronBefund(
    string Id,
    string Flag,
    string Text,
    string Ort);
