/*
 * Records of the signed catalogue of update packages as the update server delivers it: the
 * catalogue, each package, and the offer chosen for the installed version. Updates reads, checks
 * and extends them; UpdateDienst and the App's Aktualisierung pass the offer on to the download.
 */
using Gewerbe.Core.Hilfe;
using Gewerbe.Core.Lizenzierung;

namespace Gewerbe.Core.Aktualisierung;

/// <summary>Das signierte Verzeichnis der Update-Pakete, wie es der Update-Server liefert.</summary>
public sealed record UpdateVerzeichnis(
    int Format,
    string Produkt,
    IReadOnlyList<UpdatePaket> Pakete,
    IReadOnlyList<Versionshinweis> Hinweise,
    DateTimeOffset? Erstellt,
    IReadOnlyList<Lizenzsperre>? Sperren);

/// <summary>Ein Update-Paket: Version, ZIP-Datei, Prüfsumme, Größe und die Version, ab der es passt.</summary>
public sealed record UpdatePaket(string Version, string Datei, string Sha256, long Groesse,
    string? Mindestversion = null, DateOnly? Datum = null);

/// <summary>Das Paket, das angeboten wird, die neueste Version überhaupt und die Hinweise bis dahin.</summary>
public sealed record UpdateAngebot(UpdatePaket Paket, string Neueste, IReadOnlyList<Versionshinweis> Hinweise)
{
    /// <summary>Das Paket ist nur ein Zwischenschritt auf dem Weg zur neuesten Version.</summary>
    public bool Zwischenschritt => Paket.Version != Neueste;
}
