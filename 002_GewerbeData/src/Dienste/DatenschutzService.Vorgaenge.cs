/*
 * Builds per-process overviews of quotes, orders and invoices for data-protection deletion, then
 * derives deadlines for work proofs from them. VorgaengeAsync reads documents, reminders,
 * payments and archive copies without tracking. It reduces each document to the latest year that
 * can start its retention and hands these to Aufbewahrung.Vorgaenge for grouping.
 * NachweiseAsync reuses that result, following each proof's entries to their invoices
 * and those invoices' processes.
 */
using System.Text.Json;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Bank;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Fahrten;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Protokoll;
using Gewerbe.Core.Termine;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

public sealed partial class DatenschutzService
{
    // Vorgänge auf einen Blick: wo jeder steht und bis wann er aufbewahrt
    // werden muss.
    private async Task<IReadOnlyList<VorgangInfo>> VorgaengeAsync(GewerbeDbContext datenbank, Guid? kundeId, bool ohneEntwuerfe,
        CancellationToken abbruch = default)
    {
        // Keyed by document id so the local Info function and the filters below can look up each
        // member of a process.
        var nachId = (await datenbank.Belege.AsNoTracking()
                .Select(b => new { b.Id, b.QuellBelegId, b.Typ, b.Festgeschrieben, b.Belegdatum, b.KundeId, b.Nummer, b.SummeBrutto })
                .ToListAsync(abbruch))
            .ToDictionary(b => b.Id);

        var mahnungen = await datenbank.Mahnungen.AsNoTracking()
            .Select(m => new { m.Id, m.RechnungId, m.Datum })
            .ToListAsync(abbruch);
        // Lets an archive copy filed under a reminder be redirected to that reminder's invoice.
        var mahnungZuRechnung = mahnungen.ToDictionary(m => m.Id, m => m.RechnungId);

        // Only the year of the latest payment per document is kept, since the trigger below
        // compares whole years.
        var zahlungen = (await datenbank.Zahlungen.AsNoTracking()
                .Select(z => new { z.BelegId, z.Datum })
                .ToListAsync(abbruch))
            .GroupBy(z => z.BelegId)
            .ToDictionary(g => g.Key, g => g.Max(z => z.Datum.Year));
        // Missing entries here and in the payment and archive maps read as 0 through
        // GetValueOrDefault, so the document's own year wins then. For example, an invoice from
        // 2021 with a payment in 2023, a reminder in 2022 and a reminder copy archived in 2024
        // gets trigger year 2024.
        var mahnJahr = mahnungen
            .GroupBy(m => m.RechnungId)
            .ToDictionary(g => g.Key, g => g.Max(m => m.Datum.Year));

        // Archivkopien einer Mahnung zählen bei ihrer Rechnung.
        var archivJahr = (await datenbank.Archivdateien.AsNoTracking()
                .Where(d => d.BezugId != null)
                .Select(d => new { BezugId = d.BezugId, Datum = DateOnly.FromDateTime(d.ArchiviertAm) })
                .ToListAsync(abbruch))
            .GroupBy(d => mahnungZuRechnung.GetValueOrDefault(d.BezugId, d.BezugId))
            .ToDictionary(g => g.Key, g => g.Max(d => d.Datum.Year));

        // Was ein Beleg zuletzt auslösen kann: sein Datum, die letzte Zahlung
        // darauf, die letzte Mahnung dazu und die letzte Archivkopie.
        var belegFristen = nachId.Values.Select(b => new BelegFrist(
                b.Id, b.QuellBelegId, b.Typ, b.Festgeschrieben,
                new[]
                {
                    b.Belegdatum.Year,
                    zahlungen.GetValueOrDefault(b.Id),
                    mahnJahr.GetValueOrDefault(b.Id),
                    archivJahr.GetValueOrDefault(b.Id)
                }.Max()))
            .ToList();

        VorgangInfo Info(Vorgang v)
        {
            // Customer id and date of the process come from its earliest document.
            var beleg = v.BelegIds.Select(id => nachId[id]).OrderBy(b => b.Belegdatum).First();
            // Drafts have no number and are left out, so a process made only of drafts yields an
            // empty string and is labelled as a draft below.
            var nummern = string.Join(", ", v.BelegIds.Select(id => nachId[id]).Where(b => b.Nummer != null).OrderBy(b => b.Belegdatum).Select(b => b.Nummer));
            var typ = v.HatRechnung ? "Rechnungsvorgang" : "Angebot/Auftrag";
            var glieder = v.BelegIds.Select(id => nachId[id]).ToList();
            // For an invoice process the gross totals of all members except quotes and orders are
            // added; otherwise the gross total of the most recent document is taken.
            var betrag = v.HatRechnung
                ? glieder.Where(b => b.Typ is not (BelegTyp.Angebot or BelegTyp.Auftragsbestaetigung)).Sum(b => b.SummeBrutto)
                : glieder.OrderBy(b => b.Belegdatum).Last().SummeBrutto;

            // Reminder ids are collected for every invoice that belongs to the process.
            return new VorgangInfo(v, beleg.KundeId, v.AufbewahrenBis, nummern.Length > 0 ? typ + " " + nummern : typ + " (Entwurf)",
                mahnungen.Where(m => v.BelegIds.Contains(m.RechnungId)).Select(m => m.Id).ToList(),
                nummern.Length > 0 ? nummern : "(Entwurf)", beleg.Belegdatum, betrag);
        }

        // The customer filter keeps a process when any member belongs to that customer;
        // ohneEntwuerfe drops processes whose members all lack a number.
        return Aufbewahrung.Vorgaenge(belegFristen)
            .Where(v => kundeId == null || v.BelegIds.Any(id => nachId[id].KundeId == kundeId))
            .Where(v => !ohneEntwuerfe || v.BelegIds.Any(id => nachId[id].Nummer != null))
            .Select(Info)
            .ToList();
    }

    // Leistungsnachweise mit ihrer Frist: acht Jahre ab Datum, verlängert bis
    // zum Ende der Vorgänge, deren Rechnungen die Einträge abrechnen.
    private async Task<IReadOnlyList<NachweisFrist>> NachweiseAsync(GewerbeDbContext datenbank, Guid? kundeId,
        IReadOnlyList<VorgangInfo> vorgaenge,
        CancellationToken abbruch = default)
    {
        // Maps every document id to one of the given processes, so only those processes can
        // extend a deadline.
        var vorgangVonBeleg = vorgaenge
            .SelectMany(v => v.Vorgang.BelegIds.Select(id => (id, v)))
            .ToDictionary(x => x.id, x => x.v);

        // Only billed work entries are kept, each mapped to the invoice that bills it.
        var rechnungVonArbeit = (await datenbank.Arbeitseintraege.AsNoTracking()
                .Where(a => a.RechnungId != null)
                .Select(a => new { a.Id, a.RechnungId })
                .ToListAsync(abbruch))
            .ToDictionary(a => a.Id, a => a.RechnungId!.Value);

        var nachweise = await datenbank.Leistungsnachweise.AsNoTracking()
            .Where(n => kundeId == null || n.KundeId == kundeId)
            .Select(n => new { n.Id, n.Nummer, n.KundeId, n.Datum, n.EintraegeJson })
            .ToListAsync(abbruch);

        return nachweise.Select(n =>
            {
                // A null JSON result becomes an empty list; entries that are unbilled, or whose
                // invoice is in no loaded process, are dropped.
                var vorgaenge = (JsonSerializer.Deserialize<List<Guid>>(n.EintraegeJson) ?? new List<Guid>())
                    .Where(rechnungVonArbeit.ContainsKey)
                    .Select(a => rechnungVonArbeit[a])
                    .Where(vorgangVonBeleg.ContainsKey)
                    .Select(r => vorgangVonBeleg[r])
                    .ToList();

                // Starts from the eight-year period counted from the proof's year.
                DateOnly? frist = Aufbewahrung.Ende(n.Datum.Year, 8);
                // Each linked process can only push the deadline later; if a process has no
                // deadline, the result becomes null and stays null for the remaining processes.
                foreach (var v in vorgaenge)
                    frist = v.Bis is { } bis && frist is { } bisher ? (bis > bisher ? bis : bisher) : null;

                return new NachweisFrist(n.Id, n.Nummer, n.KundeId, n.Datum, frist);
            })
            .ToList();
    }
}
