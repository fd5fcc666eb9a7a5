/*
 * Bundles four nullable values of differing types into one record.
 */
namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Record equality compares all four components by value.
/// </summary>
public sealed record Stellenwerte(
    string? Text,
    string? Nummer,
    decimal? Betrag,
    DateOnly? Datum);
