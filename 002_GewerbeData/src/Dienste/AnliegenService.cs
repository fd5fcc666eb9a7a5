/*
 * Serves customer requests from the database and their attachment folders. Each database method
 * opens its own short-lived context from the factory, so calls share no tracked state. Reads use
 * no-tracking queries and are joined in memory. New requests take their number from a sequence row
 * inside a transaction. Attachments live in one folder per request number under the documents
 * path. Adding a file runs the optional Schreibschutz check, refuses executables and goes through
 * the Tresor only when it is active.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Termine;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Wer gerade was angefragt hat.</summary>
public sealed class AnliegenService
{
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    private readonly IDatenpfade _pfade;
    private readonly IUhr _uhr;
    /// <summary>
    /// Null means attachments are copied as plain files.
    /// </summary>
    private readonly Tresor? _tresor;
    /// <summary>
    /// Null skips the Schreibschutz check in DateiHinzufuegen.
    /// </summary>
    private readonly Schreibschutz? _schutz;

    public AnliegenService(IDbContextFactory<GewerbeDbContext> fabrik, IDatenpfade pfade, IUhr uhr,
        Tresor? tresor = null, Schreibschutz? schutz = null)
    { _fabrik = fabrik; _pfade = pfade; _uhr = uhr; _tresor = tresor; _schutz = schutz; }

    /// <summary>
    /// A null kundeId lists every request. Customer names, hours and document counts come from
    /// separate queries and are merged per request id.
    /// </summary>
    public async Task<IReadOnlyList<AnliegenListenEintrag>> ListeAsync(Guid? kundeId = null, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var anliegen = await ctx.Anliegen.AsNoTracking()
            .Where(a => kundeId == null || a.KundeId == kundeId)
            .ToListAsync(ct);

        var kunden = await ctx.Kunden.AsNoTracking().ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
        // This id list is used in Contains, so the hours and document queries only fetch rows
        // linked to the loaded requests.
        var ids = anliegen.Select(a => a.Id).ToList();
        var stunden = await ctx.Arbeitseintraege.AsNoTracking()
            .Where(a => a.AnliegenId != null && ids.Contains(a.AnliegenId!.Value))
            .Select(a => new { a.AnliegenId, a.Stunden })
            .ToListAsync(ct);
        var belege = await ctx.Belege.AsNoTracking()
            .Where(b => b.AnliegenId != null && ids.Contains(b.AnliegenId!.Value))
            .Select(b => b.AnliegenId)
            .ToListAsync(ct);

        // Hours are summed per request; for example, entries of 1.5 and 2 hours on the same
        // request give 3.5.
        var sum = stunden.GroupBy(x => x.AnliegenId!.Value).ToDictionary(g => g.Key, g => g.Sum(x => x.Stunden));
        var anzahl = belege.GroupBy(x => x!.Value).ToDictionary(g => g.Key, g => g.Count());

        // A missing customer shows "?", and a request without entries or documents gets 0. The
        // sort puts open requests first (false sorts before true), then higher priority, then the
        // newest receipt date.
        return anliegen
            .Select(a => new AnliegenListenEintrag(a.Id, a.Nummer, a.KundeId, kunden.GetValueOrDefault(a.KundeId, "?"),
                a.Titel, a.Kanal, a.Prioritaet, a.Status, a.EingangAm, a.Wunschtermin, a.Wiedervorlage,
                sum.GetValueOrDefault(a.Id), anzahl.GetValueOrDefault(a.Id)))
            .OrderBy(a => a.Status is AnliegenStatus.Erledigt or AnliegenStatus.Abgelehnt)
            .ThenByDescending(a => a.Prioritaet)
            .ThenByDescending(a => a.EingangAm)
            .ToList();
    }

    public async Task<AnliegenDetails> LadenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws if the id does not exist.
        var anliegen = await ctx.Anliegen.AsNoTracking().SingleAsync(x => x.Id == id, ct);

        var verknuepfungen = new List<AnliegenVerknuepfung>();
        foreach (var b in await ctx.Belege.AsNoTracking().Where(b => b.AnliegenId == id)
                                          .OrderBy(b => b.Belegdatum).ToListAsync(ct))
            verknuepfungen.Add(new AnliegenVerknuepfung("Beleg", b.Id,
                $"{b.Bezeichnung} {b.Anzeigenummer} · {Geld.Format(b.SummeBrutto)}", b.Status.ToString()));

        // All work entries become one link that carries the request's own id and shows their count
        // and summed hours and amount. It is added only when there is at least one entry.
        var eintraege = await ctx.Arbeitseintraege.AsNoTracking().Where(x => x.AnliegenId == id).ToListAsync(ct);
        if (eintraege.Count > 0)
            verknuepfungen.Add(new AnliegenVerknuepfung("Arbeit", id,
                $"{eintraege.Count} Arbeitseinträge · {Geld.FormatMenge(eintraege.Sum(x => x.Stunden))} h · {Geld.Format(eintraege.Sum(x => x.Betrag))}", null));

        foreach (var t in await ctx.Termine.AsNoTracking().Where(t => t.AnliegenId == id)
                                           .OrderBy(t => t.Datum).ToListAsync(ct))
            verknuepfungen.Add(new AnliegenVerknuepfung("Termin", t.Id,
                $"{Termin.Bezeichnung(t.Art)} {Geld.FormatDatum(t.Datum)}{(t.Uhrzeit is { } u ? " " + u.ToString("HH:mm", Geld.De) : "")}: {t.Titel}",
                t.Erledigt ? "erledigt" : null));

        // The file list is read from disk by request number, not from the database.
        return new AnliegenDetails(anliegen, verknuepfungen, Dateien(anliegen.Nummer));
    }

    public async Task<Guid> AnlegenAsync(AnliegenDaten daten, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The number is drawn and the request inserted in one transaction. If anything throws
        // before the commit, disposing the transaction rolls back, and the advanced sequence is
        // not kept.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);

        // Nummerngang: Stichtag = Eingang, damit die Periode stimmt.
        var kreis = await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == "Anliegen", ct);
        var nummer = kreis.Ziehe(daten.EingangAm);
        // This guards against a sequence that hands out a number already in use. The check throws
        // before SaveChanges, so the drawn number is never stored.
        if (await ctx.Anliegen.AnyAsync(a => a.Nummer == nummer, ct))
            throw new GeschaeftsregelException($"Die Nummer {nummer} ist bereits vergeben. Bitte den Nummernkreis prüfen.");

        var anliegen = new Gewerbe.Core.Kundenanliegen.Anliegen(nummer, daten);
        ctx.Anliegen.Add(anliegen);
        await ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return anliegen.Id;
    }

    public async Task SpeichernAsync(Guid id, AnliegenDaten daten, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The entity is tracked so that the changes made by Setze are saved.
        var anliegen = await ctx.Anliegen.SingleAsync(x => x.Id == id, ct);
        anliegen.Setze(daten);
        await ctx.SaveChangesAsync(ct);
    }

    public async Task StatusSetzenAsync(Guid id, AnliegenStatus status, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var anliegen = await ctx.Anliegen.SingleAsync(x => x.Id == id, ct);
        // The status change receives today's date from the injected clock.
        anliegen.SetzeStatus(status, _uhr.Heute);
        await ctx.SaveChangesAsync(ct);
    }

    // -- Dateien -----------------------------------------------------------------

    public string Ordner(string nummer) => Path.Combine(_pfade.Dokumente, "Anliegen", Dateinamen.Bereinige(nummer));

    public IReadOnlyList<string> Dateien(string nummer)
    {
        var ordner = Ordner(nummer);
        // A folder that does not exist yet gives an empty list rather than an error.
        return Directory.Exists(ordner) ? Directory.GetFiles(ordner).OrderBy(f => f).ToList() : [];
    }

    public string DateiHinzufuegen(string nummer, string quelle)
    {
        // This runs before any check or write.
        _schutz?.Pruefe();

        // Die Sperre greift vor dem Kopieren — auch im Tresor.
        if (Dateitypen.IstAusfuehrbar(quelle))
            throw new GeschaeftsregelException(Dateitypen.Gesperrt(quelle));

        var ordner = Ordner(nummer);
        Directory.CreateDirectory(ordner);
        var name = Path.GetFileNameWithoutExtension(quelle);
        var ext = Path.GetExtension(quelle);
        var ziel = Path.Combine(ordner, name + ext);
        // Existing names get a counter starting at 2; if "Foto.jpg" exists, the next is
        // "Foto_2.jpg", then "Foto_3.jpg".
        for (var i = 2; File.Exists(ziel); i++) ziel = Path.Combine(ordner, $"{name}_{i}{ext}");

        // The Tresor receives the whole file read into memory, while the plain branch copies the
        // file on disk.
        if (_tresor is { Aktiv: true }) _tresor.SchreibeDatei(ziel, File.ReadAllBytes(quelle));
        else File.Copy(quelle, ziel);
        // Herkunftsmarke.Uebertrage is applied from source to target in both branches.
        Infrastruktur.Herkunftsmarke.Uebertrage(quelle, ziel);
        return ziel;
    }

    /// <summary>
    /// Executables are refused here too. Without a Tresor the stored path itself is returned.
    /// </summary>
    public string Klartextpfad(string pfad)
    {
        if (Dateitypen.IstAusfuehrbar(pfad)) throw new GeschaeftsregelException(Dateitypen.Gesperrt(pfad));
        var ziel = _tresor?.Klartextpfad(pfad, null) ?? pfad;
        // The Herkunftsmarke is carried over only when the Tresor returned a different path.
        if (ziel != pfad) Infrastruktur.Herkunftsmarke.Uebertrage(pfad, ziel);
        return ziel;
    }
}
