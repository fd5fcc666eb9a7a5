/*
 * Loads one customer's business documents (or every customer's), optionally only finalized ones,
 * and their deduction links, payments, reminders and archive files. Each document's related
 * records are reduced to a latest year and passed to Aufbewahrung.Vorgaenge, which groups the
 * documents into transactions. Each transaction is then given its earliest document's header data
 * and a date ten years after the latest year found in it. Every later query filters on the
 * document ids from the first query.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

public sealed partial class DatenschutzService
{
    public async Task<List<VorgangInfo>> VorgaengeLadenAsync(Guid? kundeId, bool ohneEntwuerfe, GewerbeDbContext ctx, CancellationToken ct)
    {
        // A null kundeId skips the customer filter, and ohneEntwuerfe false keeps drafts as well.
        var bi = await ctx.Belege.AsNoTracking()
            .Where(b => (kundeId == null || b.KundeId == kundeId)
                     && (!ohneEntwuerfe || b.Festgeschrieben))
            .Select(b => new { b.Id, b.QuellBelegId, b.Typ, b.Festgeschrieben, b.Belegdatum, b.KundeId, b.Nummer, b.SummeBrutto })
            .ToListAsync(ct);

        var ids = bi.Select(b => b.Id).ToList();

        var posAbzuege = await ctx.BelegPositionen.AsNoTracking()
            .Where(p => p.AbzugVonBelegId != null && ids.Contains(p.BelegId))
            .Select(p => new { p.BelegId, p.AbzugVonBelegId })
            .ToListAsync(ct);
        // Each pair links a document to the document that one of its positions deducts from, so
        // Vorgaenge can join them into one transaction.
        var abzugVon = posAbzuege.Select(p => (p.BelegId, p.AbzugVonBelegId!.Value)).ToList();

        var zahlungen = await ctx.Zahlungen.AsNoTracking()
            .Where(z => ids.Contains(z.BelegId))
            .Select(z => new { z.BelegId, z.Datum })
            .ToListAsync(ct);
        var zahlungJahr = zahlungen.GroupBy(z => z.BelegId).ToDictionary(g => g.Key, g => g.Max(z => z.Datum.Year));

        var mahnungen = await ctx.Mahnungen.AsNoTracking()
            .Where(m => ids.Contains(m.RechnungId))
            .Select(m => new { m.Id, m.RechnungId, m.Datum })
            .ToListAsync(ct);
        var mahnJahr = mahnungen.GroupBy(m => m.RechnungId).ToDictionary(g => g.Key, g => g.Max(m => m.Datum.Year));
        // Archive files can refer to a document or to a reminder, so both kinds of id are
        // searched.
        var bezug = ids.Concat(mahnungen.Select(m => m.Id)).ToList();

        var archiv = await ctx.Archivdateien.AsNoTracking()
            .Where(a => bezug.Contains(a.BezugId))
            .Select(a => new { a.BezugId, a.AufbewahrenBis })
            .ToListAsync(ct);
        var mahnungZuRechnung = mahnungen.ToDictionary(m => m.Id, m => m.RechnungId);
        // Files filed under a reminder count toward its invoice; the year is the keep-until year
        // minus ten, e.g. keep until 2034 gives 2024.
        var archivJahr = archiv.GroupBy(x => mahnungZuRechnung.TryGetValue(x.BezugId, out var r) ? r : x.BezugId)
            .ToDictionary(g => g.Key, g => g.Max(d => d.AufbewahrenBis.Year - 10));

        // With no payment or archive entry these years become 0, while a missing reminder year is
        // passed as null.
        var fristen = bi.Select(b => new BelegFrist(b.Id, b.QuellBelegId, b.Typ, zahlungJahr.GetValueOrDefault(b.Id),
            mahnJahr.TryGetValue(b.Id, out var m) ? m : null, archivJahr.GetValueOrDefault(b.Id), b.Festgeschrieben, b.Belegdatum, b.KundeId)).ToList();
        var byId = bi.ToDictionary(b => b.Id);

        return Aufbewahrung.Vorgaenge(fristen, abzugVon).Select(v =>
        {
            // Sorted by date, so index 0 is the earliest document and supplies the number, sum,
            // date and customer below.
            var belege = v.BelegIds.Where(byId.ContainsKey).Select(id => byId[id]).OrderBy(b => b.Belegdatum).ToList();
            // Max over nullable years ignores nulls and yields null when nothing is found.
            var letzterBeleg = belege.Select(b => (int?)b.Belegdatum.Year)
                .Concat(v.MahnungsIds.Select(id => (int?)mahnungen.FirstOrDefault(m => m.Id == id)?.Datum.Year))
                .Concat(v.ZahlungsBelegIds.Select(id => zahlungJahr.TryGetValue(id, out var z) ? (int?)z : null))
                .Concat(v.ArchivBelegeIds.Select(id => archivJahr.TryGetValue(id, out var a) ? (int?)a : null))
                .Concat(v.MahnungsIds.Select(id => mahnJahr.TryGetValue(id, out var a) ? (int?)a : null))
                .Max();
            // For example, a latest year of 2023 gives 2033-01-01; with no year at all, 2000-01-01
            // is used.
            var letztes = letzterBeleg != null
                ? new DateOnly(letzterBeleg.Value + 10, 1, 1)
                : new DateOnly(2000, 1, 1);
            return new VorgangInfo(v.BelegIds, v.ZahlungsBelegIds, v.MahnungsIds, v.ArchivBelegeIds, v.Kann,
                v.PruefungAm, v.LoeschungAm, v.AggregierbarAm,
                belege.Count > 0 ? belege[0].Nummer : "?", belege.Count > 0 ? belege[0].SummeBrutto : 0m,
                belege.Count > 0 ? belege[0].Belegdatum : default, belege.Count > 0 ? belege[0].KundeId : null,
                letztes);
        }).ToList();
    }
}
