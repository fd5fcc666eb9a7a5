namespace Gewerbe.Core.Belege;

/// <summary>
/// Einstellungen des Mahnwesens.
/// </summary>
public sealed record MahnEinstellungen(
    int TageNachFaelligkeit, int AbstandTage, int FristTage, decimal GebuehrStufe1, decimal GebuehrStufe2);
