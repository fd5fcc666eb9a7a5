namespace Gewerbe.Core.Belege.Druck;

/// <summary>Farben der gedruckten Belege.</summary>
public static class BelegPalette
{
    /// <summary>Der voreingestellte Akzent (wie <see cref="Profil.Firmenprofil.Akzentfarbe"/>).</summary>
    public const string AkzentBlau = "#2563EB";
}
