/*
 * Reads and writes the procedure documentation details, which are kept as JSON in the single
 * company profile row. It renders them into a PDF together with program, storage and backup facts.
 * Version numbers are never stored. They come from counting archive files with BezugTyp
 * "Verfahrensdoku" in order of ArchiviertAm, so the preview, creation and listing all agree on the
 * next number. Each public method opens its own context and disposes it in finally. DruckAsync
 * instead borrows the caller's context, so during creation it reads inside the open transaction.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Core.Bank;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Profil;
using Gewerbe.Core.Protokoll;
using Gewerbe.Core.Verfahrensdoku;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Eine Fassung der Verfahrensdokumentation im Archiv -- wie ein
/// <c>Jahresabschluss</c>, eine <c>Wiedervorlage</c> oder ein
/// <c>Belegvorgang</c> ein eigenstaendiges Ding, das man zitieren, oeffnen
/// und nachweisen kann.
/// </summary>
/// <param name="ArchivId">Die Archivdatei ist der Beleg</param>
/// <param name="Version">1.0, 2.0, 3.0 ...</param>
/// <param name="Erstellt">wann die Fassung entstanden ist</param>
/// <param name="Dateiname">der Dateiname im Archiv</param>
public sealed record DokuVersion(Guid ArchivId, string Version, DateTime Erstellt, string Dateiname);

/// <summary>
/// Erstellt, archiviert und öffnet die Verfahrensdokumentation.
///
/// <para>
/// Das ist das Seitenstück zu <see cref="JahresabschlussService"/>: die
/// Erzeugung und das Archivieren sind als einzelne Schritte nutzbar, damit
/// die Oberfläche Bearbeiten kann, bevor die Fassung entsteht.
/// </para>
/// </summary>
public sealed class VerfahrensdokuService
{
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    private readonly IBerichtPdfErzeuger _berichte;
    private readonly ArchivService _archiv;
    private readonly Gewerbe.Core.Allgemein.IDatenpfade _pfade;
    private readonly AppEinstellungen _einstellungen;
    private readonly Gewerbe.Core.Allgemein.IUhr _uhr;
    /// <summary>
    /// Optional; when no Tresor is passed, the document reports TresorAktiv as false.
    /// </summary>
    private readonly Tresor? _tresor;

    /// <summary>Die Bezeichnung im Archiv -- so finden wir die Versionen wieder.</summary>
    public const string BezugTyp = "Verfahrensdoku";

    public VerfahrensdokuService(IDbContextFactory<GewerbeDbContext> fabrik,
        IBerichtPdfErzeuger berichte, ArchivService archiv,
        Gewerbe.Core.Allgemein.IDatenpfade pfade, AppEinstellungen einstellungen,
        Gewerbe.Core.Allgemein.IUhr uhr, Tresor? tresor = null)
    {
        _fabrik = fabrik;
        _berichte = berichte;
        _archiv = archiv;
        _pfade = pfade;
        _einstellungen = einstellungen;
        _uhr = uhr;
        _tresor = tresor;
    }

    /// <summary>Die eingetragenen Angaben.</summary>
    public async Task<VerfahrensdokuAngaben> AngabenAsync(CancellationToken ct = default)
    {
        var ctx = await _fabrik.CreateDbContextAsync(ct);
        try
        {
            // SingleAsync throws unless exactly one company profile row exists; every method here
            // depends on that.
            var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
            var a = VerfahrensdokuAngaben.AusJson(profil.VerfahrensdokuJson);

            // Wer verantwortlich ist, wenn nichts Besonderes genannt wird,
            // steht schon im Firmenprofil.
            return a with
            {
                Verantwortlich = string.IsNullOrWhiteSpace(a.Verantwortlich)
                    ? profil.Unterzeichner : a.Verantwortlich,
            };
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Speichert die Angaben im Firmenprofil.</summary>
    public async Task AngabenSpeichernAsync(VerfahrensdokuAngaben angaben,
        CancellationToken ct = default)
    {
        var ctx = await _fabrik.CreateDbContextAsync(ct);
        try
        {
            var profil = await ctx.Firmenprofile.SingleAsync(ct);
            // The stored JSON is replaced as a whole by the serialized angaben. The Unterzeichner
            // fallback that AngabenAsync adds is saved too if the caller sends it back unchanged.
            profil.VerfahrensdokuJson = angaben.AlsJson();
            await ctx.SaveChangesAsync(ct);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Die schon gesicherten Fassungen, neueste zuerst.</summary>
    public async Task<IReadOnlyList<DokuVersion>> VersionenAsync(CancellationToken ct = default)
    {
        var ctx = await _fabrik.CreateDbContextAsync(ct);
        try
        {
            // Sorting by ArchiviertAm ascending makes the list index the version: the oldest file
            // becomes 1.0.
            var alle = await ctx.Archivdateien.AsNoTracking()
                .Where(a => a.BezugTyp == BezugTyp)
                .OrderBy(a => a.ArchiviertAm)
                .ToListAsync(ct);

            // Numbering happens before Reverse, so three files come out as 3.0, 2.0, 1.0, and each
            // file keeps the number it got by age.
            return alle
                .Select((a, i) => new DokuVersion(a.Id, $"{i + 1}.0", a.ArchiviertAm, a.Dateiname))
                .Reverse()
                .ToList();
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Die Fassung, wie sie sich jetzt erzeugt -- zum Betrachten.</summary>
    public async Task<byte[]> VorschauAsync(CancellationToken ct = default)
    {
        var ctx = await _fabrik.CreateDbContextAsync(ct);
        try
        {
            // This is the same count that ErstellenAsync uses. With two archived versions the
            // preview is labelled "3.0 (Entwurf)", which matches the next real version as long as
            // nothing is archived in between.
            var bisher = await ctx.Archivdateien.CountAsync(a => a.BezugTyp == BezugTyp, ct);

            // So dargestellt, wie sie als naechste Version waere. Das hilft,
            // die Zahl einzuschaetzen, ohne etwas zu archivieren.
            return _berichte.Verfahrensdokumentation(await DruckAsync(ctx, $"{bisher + 1}.0 (Entwurf)", ct));
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>
    /// Schreibt die Fassung und archiviert sie.
    ///
    /// <para>
    /// Archivierte Belege werden <b>nie</b> geaendert oder geloescht
    /// (GoBD 4.1(1)). Darum erzeugt jedes Mal, wenn etwas geaendert wurde,
    /// wieder eine Fassung -- mit einer neuen Versionsnummer, deren Datum
    /// belegt, wann diese Fassung galt.
    /// </para>
    /// </summary>
    public async Task<(byte[] Pdf, string Dateiname, string Pfad)> ErstellenAsync(CancellationToken ct = default)
    {
        var ctx = await _fabrik.CreateDbContextAsync(ct);
        try
        {
            // The version count, the new archive record and the save commit together. If the
            // method leaves before CommitAsync, disposing tx rolls the transaction back.
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);

            // The profile's Id becomes the reference stored on the archive record.
            var profilId = await ctx.Firmenprofile.Select(p => p.Id).SingleAsync(ct);

            var bisher = await ctx.Archivdateien.CountAsync(a => a.BezugTyp == BezugTyp, ct);
            // Example: with bisher = 2 the new version is "3.0", the same number VersionenAsync
            // will later give this file.
            var version = $"{bisher + 1}.0";

            var pdf = _berichte.Verfahrensdokumentation(await DruckAsync(ctx, version, ct));
            // The same _uhr.Heute supplies both the date in the file name and the archive year
            // passed below.
            var name = $"Verfahrensdokumentation_v{version}_{_uhr.Heute:yyyy-MM-dd}.pdf";

            // The record added here only reaches the database at SaveChangesAsync, while the
            // returned pfad already names the stored file.
            var (datei, pfad) = _archiv.Speichere(ctx, pdf, _uhr.Heute.Year,
                "Verfahrensdokumentation", name, "application/pdf", BezugTyp, profilId);

            try
            {
                await ctx.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch
            {
                // Die Datei liegt dann im Archiv, ohne dass sie ein
                // Verzeichnis hat. Weg damit -- sonst meldet die
                // Vollstaendigkeitspruefung es zu Recht als Fehler.
                _archiv.Verwerfe(pfad);
                // Rethrowing keeps the original error for the caller, and the uncommitted
                // transaction is rolled back on dispose.
                throw;
            }

            // The returned bytes are the ones just generated; they are not read back from the
            // archive.
            return (pdf, name, pfad);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Eine schon gesicherte Fassung wieder in die Hand nehmen.</summary>
    public async Task<(byte[] Pdf, string Dateiname, string Pfad)> LadenAsync(
        Guid archivId, CancellationToken ct = default)
    {
        var ctx = await _fabrik.CreateDbContextAsync(ct);
        try
        {
            // Matching BezugTyp as well means an Id of some other archive file throws instead of
            // being opened as a documentation version.
            var datei = await ctx.Archivdateien.AsNoTracking()
                .SingleAsync(a => a.Id == archivId && a.BezugTyp == BezugTyp, ct);
            return (_archiv.Lese(datei), datei.Dateiname, _archiv.AbsoluterPfad(datei));
        }
        finally { await ctx.DisposeAsync(); }
    }

    private async Task<VerfahrensdokuDruck> DruckAsync(GewerbeDbContext ctx, string version,
        CancellationToken ct)
    {
        var p = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // Unlike AngabenAsync, this applies no fallback to Unterzeichner for Verantwortlich; the
        // stored values go to Erzeuge alongside the profile itself.
        var angaben = VerfahrensdokuAngaben.AusJson(p.VerfahrensdokuJson);

        // All number ranges are loaded and then sorted by Bezeichnung in memory, giving the
        // document a stable order.
        var nummernkreise = (await ctx.Nummernkreise.AsNoTracking().ToListAsync(ct))
            .OrderBy(k => k.Bezeichnung)
            .Select(k => (k.Bezeichnung, k.Muster))
            .ToList();

        // Three version parts such as "1.4.2"; "?" when there is no entry assembly or it carries
        // no version.
        var programmversion = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?";
        // Portable mode is recognised only by a marker file next to the program.
        var portable = File.Exists(Path.Combine(AppContext.BaseDirectory, "portable.flag"));

        var systeme = new SystemAngaben(
            AppVersion: programmversion,
            Datenordner: _pfade.Basis,
            Portabel: portable,
            Nummernkreise: nummernkreise,
            ZusatzBackupOrdner: string.IsNullOrEmpty(_einstellungen.ZusatzBackupOrdner) || _einstellungen.Bestandskennung is null
                ? _einstellungen.ZusatzBackupOrdner
                : Data.Infrastruktur.BackupService.Bestandsordner(_einstellungen.ZusatzBackupOrdner, _einstellungen.Bestandskennung),
            BackupBeimBeenden: _einstellungen.BackupBeimBeenden,
            ScanOrdner: _einstellungen.ScanOrdner,
            Verschluesselt: _tresor?.Aktiv ?? false,
            Bankimport: await ctx.Bankumsaetze.AnyAsync(ct),
            AnzahlArchivdateien: await ctx.Archivdateien.CountAsync(ct));

        // Today's date from _uhr and the given version label are the only values passed in that do
        // not come from the database or the settings.
        return Verfahrensdokumentation.Erzeuge(
            p, angaben, systeme, _uhr.Heute, version);
    }
}
