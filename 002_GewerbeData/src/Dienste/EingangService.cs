/*
 * Manages the receipt inbox folder under the documents path: it lists waiting receipt files oldest
 * first, imports files from a scan folder, and deletes or reads single inbox files. An import runs
 * under a one-slot lock. It loads the hashes stored for archived files, adds the hashes of files
 * already waiting, and copies only unseen content into the inbox, encrypting it when a vault
 * (`tresor`) is set. Every processed scan file, new or duplicate, is then moved into an
 * "Übernommen" subfolder. Listing, importing and counting all use the same IstBeleg filter, and
 * the vault and write check are optional.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Protokoll;
using Gewerbe.Data.Infrastruktur;

using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Datei im Ordner „Eingang“, noch nicht verbucht.
/// </summary>
/// <param name="Pfad">Absoluter Dateipfad.</param>
/// <param name="Dateiname">Nur der Dateiname.</param>
/// <param name="Groesse">Dateigröße in Byte.</param>
/// <param name="Eingegangen">Zeitpunkt der Anlage der Datei.</param>
public sealed record EingangDatei(string Pfad, string Dateiname, long Groesse, DateTime Eingegangen)
{
    /// <summary>Dateiart nach der Endung.</summary>
    public string Art => Path.GetExtension(Dateiname).ToLowerInvariant() switch
    {
        ".pdf" => "PDF",
        ".xml" => "E-Rechnung (XML)",
        _ => "Foto/Scan",
    };
}

/// <summary>
/// Ergebnis der Abholung aus einem Scan-Ordner.
/// </summary>
public sealed record AbholErgebnis(int Neu, int Doppelt);

/// <summary>
/// Der Belegeingang: der Ordner <c>Eingang</c> im Dokumente-Ordner ist die Posteingangstür des
/// Betriebs. Scanner und Mail legen dort ab, die Buchhaltung verbucht von dort.
/// </summary>
public sealed class EingangService
{
    /// <summary>Unterordner, in dem abgeholte Dateien nach dem Import stehen.</summary>
    public const string UebernommenOrdner = "Übernommen";

    /// <summary>
    /// Wie lange eine Datei unverändert sein muss, bevor sie abgeholt wird. Schützt davor, eine
    /// noch geschriebene PDF zu kopieren.
    /// </summary>
    public static readonly TimeSpan Ruhezeit = TimeSpan.FromSeconds(4);

    /// <summary>
    /// One-slot semaphore that makes concurrent imports wait for each other, so two runs never
    /// process the same scan folder at once.
    /// </summary>
    private readonly SemaphoreSlim _abholen = new(1, 1);
    private IDatenpfade pfade;
    private IDbContextFactory<GewerbeDbContext> fabrik;
    private Tresor tresor;
    private Schreibschutz schutz;

    /// <summary>Initialisiert den Dienst.</summary>
    public EingangService(IDatenpfade pfade, IDbContextFactory<GewerbeDbContext> fabrik, Tresor tresor = null, Schreibschutz schutz = null)
    {
        this.pfade = pfade;
        this.fabrik = fabrik;
        // tresor and schutz may be null; then inbox files are written and read as plain bytes and
        // no write check is made.
        this.tresor = tresor;
        this.schutz = schutz;
    }

    /// <summary>Ordner des Eingangs; wird angelegt.</summary>
    public string Ordner
    {
        get
        {
            // Each read of this property creates the folder if it is missing (CreateDirectory does
            // nothing when it exists), so callers never hit a missing inbox.
            var p = Path.Combine(pfade.Dokumente, "Eingang");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>Dateien im Eingangsordner, älteste zuerst.</summary>
    public IReadOnlyList<EingangDatei> Liste()
    {
        // Files failing IstBeleg are not listed; ordering by creation time puts the oldest arrival
        // first.
        return Directory.EnumerateFiles(Ordner)
            .Where(IstBeleg)
            .Select(p => new FileInfo(p))
            .OrderBy(f => f.CreationTime)
            .Select(f => new EingangDatei(f.FullName, f.Name, f.Length, f.CreationTime))
            .ToList();
    }

    /// <summary>
    /// Holt Dateien aus einem Scan-Ordner in den Belegeingang. Doppelte, also denselben
    /// Dateiinhalt wie ein schon verbuchter oder schon hier liegender Beleg, werden weggeräumt,
    /// ohne im Eingang anzukommen.
    /// </summary>
    public async Task<AbholErgebnis> AbholenAsync(string scanOrdner, CancellationToken ct = default)
    {
        // The write check runs before the lock is awaited, so a refused call never queues behind a
        // running import.
        schutz?.Pruefe();
        await _abholen.WaitAsync(ct);
        try
        {
            return await AbholenGesperrtAsync(scanOrdner, ct);
        }
        finally
        {
            // Releasing in finally keeps an exception or cancellation inside the import from
            // leaving the lock taken for good.
            _abholen.Release();
        }
    }

    private async Task<AbholErgebnis> AbholenGesperrtAsync(string scanOrdner, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(scanOrdner) || !Directory.Exists(scanOrdner))
        {
            throw new GeschaeftsregelException($"Der Scan-Ordner „{scanOrdner}“ wurde nicht gefunden.");
        }

        // Rejects a scan folder inside the base data folder, so the import never reads from or
        // moves files out of the application's own data.
        if (Ordnerpfade.LiegtIn(scanOrdner, pfade.Basis))
        {
            throw new GeschaeftsregelException("Der Scan-Ordner darf nicht im Datenordner von Josta liegen.");
        }

        // Candidates must be non-empty, not hidden and unchanged for at least Ruhezeit (4 s); a
        // PDF last written 2 s ago is skipped now and picked up by a later call. Sorting by
        // creation time, then name, fixes the processing order.
        var kandidaten = Directory.EnumerateFiles(scanOrdner)
            .Where(IstBeleg)
            .Select(p => new FileInfo(p))
            .Where(f => f.Length > 0 && DateTime.UtcNow - f.LastWriteTimeUtc >= Ruhezeit && (f.Attributes & FileAttributes.Hidden) == 0)
            .OrderBy(f => f.CreationTimeUtc)
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (kandidaten.Count == 0)
        {
            return new AbholErgebnis(0, 0);
        }

        // The database is opened only when there is at least one candidate.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // All stored archive hashes are loaded once into a set, so each candidate check is a
        // single lookup.
        var bekannt = (await ctx.Archivdateien.AsNoTracking().Select(a => a.Sha256).ToListAsync(ct)).ToHashSet();

        // Was schon im Eingang liegt, gilt ebenfalls als bekannt.
        foreach (var datei in Liste())
        {
            // Waiting inbox files are hashed from the bytes Lese returns; an inbox file over 50 MB
            // makes Lese throw and aborts the whole import.
            bekannt.Add(ArchivService.Hash(Lese(datei.Pfad)));
        }

        var uebernommen = Path.Combine(scanOrdner, UebernommenOrdner);
        var neu = 0;
        var doppelt = 0;
        foreach (var datei in kandidaten)
        {
            byte[] inhalt;
            try
            {
                // FileShare.None makes the open fail with an IOException while another process
                // still holds the file; that candidate stays in the scan folder for a later run.
                await using var d = new FileStream(datei.FullName, FileMode.Open, FileAccess.Read, FileShare.None);
                inhalt = new byte[d.Length];
                await d.ReadExactlyAsync(inhalt, ct);
            }
            catch (IOException)
            {
                // Gerade noch gesperrt oder nicht mehr da.
                continue;
            }

            // Add returns false for a known hash. Because a new hash is added here, a second
            // identical file later in the same run counts as a duplicate.
            if (bekannt.Add(ArchivService.Hash(inhalt)))
            {
                // The target name is the cleaned base name plus the lowercased extension, made
                // unique inside the inbox.
                var ziel = Eindeutig(Path.Combine(Ordner,
                    Gewerbe.Core.Belege.Druck.Dateinamen.Bereinige(Path.GetFileNameWithoutExtension(datei.Name))
                    + datei.Extension.ToLowerInvariant()));
                // The bytes go to a .tmp file first and are then moved, so the final name appears
                // only once the content is complete; the vault receives the target path along with
                // the content.
                await File.WriteAllBytesAsync(ziel + ".tmp", tresor?.Verschluesseln(inhalt, ziel) ?? inhalt, ct);
                File.Move(ziel + ".tmp", ziel);
                neu++;
            }
            else
            {
                doppelt++;
            }

            // New and duplicate files alike leave the scan folder, so they are not offered again;
            // Eindeutig keeps an earlier moved file with the same name from being overwritten.
            Directory.CreateDirectory(uebernommen);
            File.Move(datei.FullName, Eindeutig(Path.Combine(uebernommen, datei.Name)));
            inhalt = null;
        }

        return new AbholErgebnis(neu, doppelt);
    }

    /// <summary>Entfernt eine Datei aus dem Eingang.</summary>
    public void Entfernen(string pfad)
    {
        schutz?.Pruefe();
        // Nur aus dem Eingang, nie aus dem Archiv.
        var vollerPfad = Path.GetFullPath(pfad);
        // Only the direct parent folder is compared, case-insensitively, after resolving the full
        // path, so files in inbox subfolders or elsewhere are rejected.
        if (!string.Equals(Path.GetDirectoryName(vollerPfad), Path.GetFullPath(Ordner), StringComparison.OrdinalIgnoreCase))
        {
            throw new GeschaeftsregelException("Die Datei liegt nicht im Belegeingang.");
        }

        // A file that is already gone is ignored without error.
        if (File.Exists(vollerPfad))
        {
            File.Delete(vollerPfad);
        }
    }

    /// <summary>
    /// Liest die Bytes einer Datei aus dem Eingang. Dateien über 50 MB werden abgewiesen.
    /// </summary>
    public byte[] Lese(string pfad)
    {
        var info = new FileInfo(pfad);
        // 52428800 bytes is 50 × 1024 × 1024; a file that does not exist passes this check.
        if (info is { Exists: true, Length: > 52428800L })
        {
            throw new GeschaeftsregelException(
                $"Die Datei „{Path.GetFileName(pfad)}“ ist zu groß (über 50 MB).");
        }

        // With a vault its LeseDatei result is used; raw bytes are read only when there is no
        // vault or it returns null.
        return tresor?.LeseDatei(pfad) ?? File.ReadAllBytes(pfad);
    }

    /// <summary>Klartext eines Eingangsbelegs – verschlüsselt unlesbar, muss entschlüsselt werden.</summary>
    public string Klartextpfad(string pfad) => tresor?.Klartextpfad(pfad, null) ?? pfad;

    /// <summary>True, wenn die Datei im Eingangsordner liegt.</summary>
    public bool IstImEingang(string pfad)
    {
        // Applies the same direct-parent rule as Entfernen.
        return string.Equals(Path.GetDirectoryName(Path.GetFullPath(pfad)), Path.GetFullPath(Ordner), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Anzahl der Belege in einem Ordner.</summary>
    public static int ZaehleBelege(string ordner)
    {
        if (!Directory.Exists(ordner))
        {
            // A missing folder counts as zero instead of throwing.
            return 0;
        }

        return Directory.EnumerateFiles(ordner).Count(IstBeleg);
    }

    private static bool IstBeleg(string pfad)
    {
        var name = Path.GetFileName(pfad);
        // The extension is lowercased before matching BuchungService.Endungen; names starting with
        // '~' or '.' never count as receipts.
        return BuchungService.Endungen.Contains(Path.GetExtension(pfad).ToLowerInvariant())
            && !name.StartsWith('~') && !name.StartsWith('.');
    }

    private static string Eindeutig(string pfad)
    {
        if (!File.Exists(pfad))
        {
            return pfad;
        }

        var ordner = Path.GetDirectoryName(pfad);
        var name = Path.GetFileNameWithoutExtension(pfad);
        var endung = Path.GetExtension(pfad);
        // Tries name_2, name_3 and so on without an upper bound; with scan.pdf and scan_2.pdf
        // taken, the result is scan_3.pdf.
        for (var nr = 2; ; nr++)
        {
            var kandidat = Path.Combine(ordner, $"{name}_{nr}{endung}");
            if (!File.Exists(kandidat))
            {
                return kandidat;
            }
        }
    }
}
