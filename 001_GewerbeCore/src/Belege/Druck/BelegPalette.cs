/*
 * Holds the colours of printed documents, so far the default accent blue. LeistungsnachweisFabrik,
 * MahnungDruckModellFabrik and the service-record print data fall back on it when no accent is
 * set.
 */
namespace Gewerbe.Core.Belege.Druck;

/// <summary>Farben der gedruckten Belege.</summary>
public static class BelegPalette
{
    /// <summary>Der voreingestellte Akzent (wie <see cref="Profil.Firmenprofil.Akzentfarbe"/>).</summary>
    public const string AkzentBlau = "#2563EB";
}
