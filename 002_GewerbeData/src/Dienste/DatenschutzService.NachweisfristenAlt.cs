/*
 * Loads stored proofs of work, optionally for one customer, and for each one follows its JSON
 * entries through work entries to invoices and on to the supplied processes to collect retention
 * deadlines. It returns, per proof, the entry count, how many deadlines are already past, the
 * earliest deadline and the days since it.
 */
using System.Text.Json;
using Gewerbe.Core.Arbeit;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

public sealed partial class DatenschutzService
{
    public async Task<List<NachweisFrist>> ErmittleNachweiseUeber30TageAsync(
        GewerbeDbContext ctx,
        IReadOnlyList<VorgangInfo> vorgaenge,
        Guid? kundeId = null,
        CancellationToken ct = default)
    {
        // A null kundeId compares true and keeps every proof.
        var nachweise = await ctx.Leistungsnachweise
            .AsNoTracking()
            .Where(n => kundeId == null || n.KundeId == kundeId)
            .Select(n => new { n.Id, n.Nummer, n.KundeId, n.Datum, n.EintraegeJson })
            .ToListAsync(ct);
        if (nachweise.Count == 0) return [];

        // This covers all customers' work entries; entries without an invoice are left out.
        var rechnungVonArbeit = await ctx.Arbeitseintraege
            .AsNoTracking()
            .Where(a => a.RechnungId != null)
            .Select(a => new { a.Id, a.RechnungId })
            .ToDictionaryAsync(a => a.Id, a => a.RechnungId!.Value, ct);

        // If a receipt id appears in two processes, ToDictionary throws.
        var vorgangVonBeleg = vorgaenge
            .SelectMany(v => v.Vorgang.BelegIds.Select(id => (id, v)))
            .ToDictionary(x => x.id, x => x.v);

        return nachweise.Select(na =>
            {
                // JSON "null" yields an empty list.
                var eintraege = JsonSerializer.Deserialize<List<LeistungsnachweisEintrag>>(na.EintraegeJson) ?? [];
                // An entry gives a deadline only when every lookup succeeds; any break in the
                // chain drops it.
                var fristen = eintraege
                    .Select(e => e.ArbeitseintragId is { } arbeitId
                        && rechnungVonArbeit.TryGetValue(arbeitId, out var rechnungId)
                        && vorgangVonBeleg.TryGetValue(rechnungId, out var v)
                            ? v.BewahrungsfristBis
                            : null)
                    .Where(bis => bis is not null)
                    .Select(bis => bis!.Value)
                    .ToList();
                // A deadline of today is not yet counted.
                var fehlend = fristen.Count(bis => bis < DateTime.Today);
                // With no deadlines, today is used and the day count is 0; a deadline 10 days ago
                // gives 10, and a future one gives a negative count.
                var faelligAb = fristen.DefaultIfEmpty(DateTime.Today).Min();
                var tageUeberfaellig = (int)(DateTime.Today - faelligAb).TotalDays;
                return new NachweisFrist(NachweisId: na.Id, NachweisNummer: na.Nummer, KundeId: na.KundeId,
                    NachweisDatum: na.Datum, EintraegeMitFrist: fristen.Count, EintraegeFehlend: fehlend,
                    FaelligAb: faelligAb, TageUeberfaellig: tageUeberfaellig);
            })
            .ToList();
    }
}
