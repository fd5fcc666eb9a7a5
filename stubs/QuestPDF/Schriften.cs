// Stand-in for QuestPDF (not served by this machine's package registry): PDFsharp needs a font
// resolver on Linux; this one loads a TrueType font found on the machine.
using PdfSharp.Fonts;

namespace QuestPDF.Elemente;

/// <summary>Liefert PDFsharp die Schriftdateien (normal und fett) einer auf dem Rechner vorhandenen Schrift.</summary>
internal sealed class Schriften : IFontResolver
{
    public const string Familie = "Gewerbe Sans";

    private static readonly object Sperre = new();

    /// <summary>Schriftpaare (normal, fett) in der Reihenfolge, in der sie gesucht werden.</summary>
    private static readonly (string Normal, string Fett)[] Kandidaten =
    [
        ("DejaVuSans.ttf", "DejaVuSans-Bold.ttf"),
        ("LiberationSans-Regular.ttf", "LiberationSans-Bold.ttf"),
        ("arial.ttf", "arialbd.ttf"),
        ("segoeui.ttf", "segoeuib.ttf"),
    ];

    private readonly byte[] _normal;
    private readonly byte[] _fett;

    private Schriften(byte[] normal, byte[] fett)
    {
        _normal = normal;
        _fett = fett;
    }

    /// <summary>Setzt den Resolver einmal, sofern noch keiner gesetzt ist.</summary>
    public static void Einrichten()
    {
        lock (Sperre)
        {
            if (GlobalFontSettings.FontResolver is Schriften) return;
            var ordner = new[] { "/usr/share/fonts", "/usr/local/share/fonts", Environment.GetFolderPath(Environment.SpecialFolder.Fonts) }
                .Where(o => !string.IsNullOrEmpty(o) && Directory.Exists(o)).ToList();
            foreach (var (normal, fett) in Kandidaten)
            {
                var n = Suche(ordner, normal);
                if (n is null) continue;
                var f = Suche(ordner, fett) ?? n;
                GlobalFontSettings.FontResolver = new Schriften(File.ReadAllBytes(n), File.ReadAllBytes(f));
                return;
            }
            // Sonst irgendeine TrueType-Schrift des Rechners.
            var irgendeine = ordner.SelectMany(o => Directory.EnumerateFiles(o, "*.ttf", SearchOption.AllDirectories)).FirstOrDefault()
                ?? throw new InvalidOperationException("Keine TrueType-Schrift auf diesem Rechner gefunden.");
            var daten = File.ReadAllBytes(irgendeine);
            GlobalFontSettings.FontResolver = new Schriften(daten, daten);
        }
    }

    private static string? Suche(List<string> ordner, string datei)
        => ordner.SelectMany(o => Directory.EnumerateFiles(o, datei, new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive }))
            .FirstOrDefault();

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
        => new(bold ? "fett" : "normal");

    public byte[]? GetFont(string faceName) => faceName == "fett" ? _fett : _normal;
}
