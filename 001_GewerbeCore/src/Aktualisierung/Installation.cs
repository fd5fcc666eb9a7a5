namespace Gewerbe.Core.Aktualisierung;

/// <summary>Die Ordner einer Installation und die Regeln für Versionsnummern.</summary>
public sealed class Installation
{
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
