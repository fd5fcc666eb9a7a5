/*
 * Holds an installation's folder layout (starter in the root, one folder per version under
 * Programm) and Programmstand, the state file the starter and UpdateDienst share. App start finds
 * it through Ermittle; Updates and UpdateDienst compare versions with IstVersion and Vergleiche.
 */
using System.Text.Json;

namespace Gewerbe.Core.Aktualisierung;

/// <summary>
/// Die Ordner einer Installation und die Regeln für Versionsnummern. Im Hauptordner
/// (<see cref="Wurzel"/>) liegt der Starter, unter „Programm“ je Version ein Ordner mit der Programmdatei.
/// </summary>
public sealed class Installation(string wurzel, string programmdatei)
{
    /// <summary>Der frühere Name des Starters im Hauptordner.</summary>
    public const string FruehererStarter = "Gewerbe.exe";

    /// <summary>
    /// Die Installation, aus der <paramref name="exePfad"/> läuft (…\Programm\&lt;Version&gt;\Programmdatei),
    /// sonst null – etwa beim Start aus dem Build-Ordner.
    /// </summary>
    public static Installation? Ermittle(string? exePfad)
    {
        var versionsordner = Path.GetDirectoryName(exePfad);
        var programme = Path.GetDirectoryName(versionsordner);
        if (exePfad is null || programme is null || !IstVersion(Path.GetFileName(versionsordner))
            || !string.Equals(Path.GetFileName(programme), "Programm", StringComparison.OrdinalIgnoreCase))
            return null;
        return new Installation(Path.GetDirectoryName(programme)!, Path.GetFileName(exePfad));
    }

    /// <summary>Der Hauptordner.</summary>
    public string Wurzel { get; } = wurzel;

    /// <summary>Der Ordner mit den Versionsordnern.</summary>
    public string Programme => Path.Combine(Wurzel, "Programm");

    /// <summary>Hierhin werden Update-Pakete geladen.</summary>
    public string Downloads => Path.Combine(Programme, "Download");

    /// <summary>Der Programmstand (aktuelle, vorherige Version, Probe).</summary>
    public string StandPfad => Path.Combine(Programme, "stand.json");

    /// <summary>Der Zeitpunkt des neuesten gelesenen Update-Verzeichnisses.</summary>
    public string VerzeichnisStandPfad => Path.Combine(Programme, "verzeichnis.stand");

    /// <summary>Der Testbeginn dieser Installation, unabhängig vom Datenordner.</summary>
    public string TestbeginnPfad => Path.Combine(Programme, "testbeginn");

    /// <summary>Der Starter im Hauptordner; er trägt den Namen der Programmdatei.</summary>
    public string Starter => Path.Combine(Wurzel, programmdatei);

    /// <summary>Der Starter unter dem früheren Namen.</summary>
    public string StarterFrueher => Path.Combine(Wurzel, FruehererStarter);

    /// <summary>Der Ordner einer Version.</summary>
    public string Ordner(string version) => Path.Combine(Programme, version);

    /// <summary>Die Programmdatei einer Version.</summary>
    public string Exe(string version) => Path.Combine(Ordner(version), programmdatei);

    /// <summary>Liegt die Version vollständig vor?</summary>
    public bool IstVorhanden(string version) => File.Exists(Exe(version));

    /// <summary>
    /// Entfernt die Versionsordner, die der Stand weder als aktuell noch als vorherige nennt;
    /// liefert deren Namen. Gesperrte Ordner bleiben für den nächsten Start liegen.
    /// </summary>
    public IReadOnlyList<string> Aufraeumen(Programmstand stand)
    {
        var entfernt = new List<string>();
        if (!Directory.Exists(Programme)) return entfernt;
        foreach (var ordner in Directory.GetDirectories(Programme))
        {
            var name = Path.GetFileName(ordner);
            if (!IstVersion(name) || name == stand.Aktuell || name == stand.Vorher) continue;
            try
            {
                Directory.Delete(ordner, true);
                entfernt.Add(name);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
        return entfernt;
    }

    /// <summary>Eine Versionsnummer aus zwei bis vier Zahlen, etwa „1.4.2“.</summary>
    public static bool IstVersion(string? version) =>
        version is { Length: > 0 } && version.Split('.') is { Length: >= 2 and <= 4 } teile
        && teile.All(t => t.Length is > 0 and <= 9 && t.All(char.IsAsciiDigit))
        && Version.TryParse(version, out _);

    /// <summary>Vergleicht zwei Versionen: negativ, wenn a älter ist, 0 bei gleich, positiv, wenn a neuer ist.</summary>
    public static int Vergleiche(string a, string b) => Normal(a).CompareTo(Normal(b));

    // "1.2" and "1.2.0" are the same version.
    private static Version Normal(string v)
    {
        var x = Version.Parse(v);
        return new Version(x.Major, x.Minor, Math.Max(0, x.Build), Math.Max(0, x.Revision));
    }
}

/// <summary>Welche Version aktuell ist und ob sie zur Probe läuft – gelesen vom Starter und vom Programm.</summary>
public sealed class Programmstand
{
    public string Aktuell { get; set; } = "";
    public string? Vorher { get; set; }
    public bool Probe { get; set; }
    public string? Sicherung { get; set; }
    public string? Daten { get; set; }
    public bool Fortsetzen { get; set; }

    /// <summary>Die Version, die der Starter nach einer gescheiterten Probe zurückgenommen hat.</summary>
    public string? Zurueckgenommen { get; set; }

    /// <summary>Der Stand aus der Datei; null, wenn sie fehlt oder nicht lesbar ist.</summary>
    public static Programmstand? Lesen(string pfad)
    {
        try
        {
            return File.Exists(pfad) ? JsonSerializer.Deserialize<Programmstand>(File.ReadAllText(pfad)) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Schreibt den Stand über eine Zwischendatei, sodass nie eine halbe Datei liegt.</summary>
    public void Schreiben(string pfad)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        File.WriteAllText(pfad + ".tmp", JsonSerializer.Serialize(this));
        File.Move(pfad + ".tmp", pfad, true);
    }
}
