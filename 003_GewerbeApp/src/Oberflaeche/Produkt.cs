/*
 * Facts about the program itself: its three-part version from the assembly and the licence
 * server's public keys, none of which is set here. App start, DienstKonfiguration, help, the
 * diagnostic report and the changes window read them.
 */
namespace Gewerbe.App.Oberflaeche;

/// <summary>Angaben zum Programm selbst: Version und die Schlüssel des Lizenzservers.</summary>
public static class Produkt
{
    /// <summary>Die Programmversion mit drei Stellen, z. B. 1.4.2.</summary>
    public static string Version { get; } = typeof(Produkt).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>Öffentliche Schlüssel des Lizenzservers – hier ist keiner hinterlegt.</summary>
    public static IReadOnlyList<string> ServerSchluessel { get; } = [];
}
