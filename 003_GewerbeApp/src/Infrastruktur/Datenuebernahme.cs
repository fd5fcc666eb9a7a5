/*
 * Finds the data of an earlier installation (a folder, or its Daten subfolder, holding a database)
 * and copies all its files into the new data folder. App start and DatenuebernahmeFenster call
 * Pruefe; the window runs Uebernehmen for the folder the user picks.
 */
using System.IO;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Ein Ordner mit Daten einer früheren Installation.</summary>
public sealed record AlteDaten(string Ordner, string Datenbank, DateTime Stand)
{
    public override string ToString() => $"{Ordner} (Stand {Stand:dd.MM.yyyy HH:mm})";
}

/// <summary>Findet die Daten einer früheren Installation und kopiert sie in den neuen Datenordner.</summary>
public static class Datenuebernahme
{
    /// <summary>Der Ordner selbst oder sein Unterordner „Daten“, sofern dort eine Datenbank liegt – sonst null.</summary>
    public static AlteDaten? Pruefe(string ordner) =>
        new[] { ordner, Path.Combine(ordner, "Daten") }
            .Select(o => Datenpfade.DatenbankIn(o) is { } db ? new AlteDaten(Path.GetFullPath(o), db, File.GetLastWriteTime(db)) : null)
            .FirstOrDefault(f => f != null);

    /// <summary>Kopiert alle Dateien des alten Ordners in den Zielordner und liefert den alten Ordner.</summary>
    public static string Uebernehmen(AlteDaten alt, Datenpfade ziel)
    {
        foreach (var datei in Directory.EnumerateFiles(alt.Ordner, "*", SearchOption.AllDirectories))
        {
            var relativ = Path.GetRelativePath(alt.Ordner, datei);
            // Ein Ziel innerhalb des alten Ordners wird nicht in sich selbst kopiert.
            if (Path.GetFullPath(datei).StartsWith(ziel.Basis + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                continue;
            var nach = Path.Combine(ziel.Basis, relativ);
            Directory.CreateDirectory(Path.GetDirectoryName(nach)!);
            File.Copy(datei, nach, overwrite: true);
        }
        ziel.DatenbankNeuBestimmen();
        return alt.Ordner;
    }
}
