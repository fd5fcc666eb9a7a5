namespace Gewerbe.Core.Versand;

/// <summary>
/// Eine mit einem Entwurf zu versendende Datei.
/// </summary>
/// <param name="Dateiname">Der Dateiname des Anhangs.</param>
/// <param name="Inhalt">Die auszuliefernden Nutzdaten.</param>
public sealed record EmailAnhang(string Dateiname, byte[] Inhalt);
