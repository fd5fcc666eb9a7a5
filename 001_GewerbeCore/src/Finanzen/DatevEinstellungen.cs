namespace Gewerbe.Core.Finanzen;

using Gewerbe.Core.Allgemein;

/// <summary>
/// Einstellungen für den DATEV-Export: Beraternummer, Mandantennummer und Kontenrahmen.
/// </summary>
public sealed record DatevEinstellungen(
    string Beraternummer,
    string Mandantennummer,
    Kontenrahmen Kontenrahmen);
