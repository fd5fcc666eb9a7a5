/*
 * Collects every record whose retention period has run out into FristTeil entries, each pairing a
 * displayable FristPosten with the Loeschmenge of IDs it would delete and a fingerprint of that
 * set. Closed transactions come first, through VorgaengeAsync, then their service records through
 * NachweiseAsync, which reuses the same transaction list. Trips, bank entries and imported
 * statement files follow, each judged by its own year-based period. Blocked customers are checked
 * last, because NichtsUebrigAsync needs the union of everything listed before. The method only
 * reads; nothing is saved here.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Bank;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

public sealed partial class DatenschutzService
{
    /// <summary>Alle Posten mit abgelaufener Frist (Vorgang · Nachweis · Fahrt · Bankumsatz · Kontoauszug · gesperrter Kunde).
    /// Jeder trägt den Fingerabdruck seiner Löschmenge.</summary>
    private async Task<List<FristTeil>> FristenTeileAsync(GewerbeDbContext ctx, CancellationToken ct = default)
    {
        // Every expiry check below compares against this one date, so all sections judge by the
        // same day.
        var heute = _uhr.Heute;
        var teile = new List<FristTeil>();

        // 1. Vorgänge — mit Mahnungen und den abgerechneten Arbeitseinträgen ihrer Belege
        var namen = (await ctx.Kunden.AsNoTracking().ToListAsync(ct))
            .ToDictionary(k => k.Id, k => (k.Anzeigename, k.Kundennummer));
        // Returns an empty string when the id is null or the customer is not among the loaded
        // names.
        string Kundenname(Guid? id) => id is { } kundeId && namen.TryGetValue(kundeId, out var name) ? name.Anzeigename : "";
        var vorgaenge = await VorgaengeAsync(ctx, null, false, ct);
        // Only work entries already billed to a receipt are loaded; unbilled ones never join a
        // deletion set.
        var abgerechneteEintraege = await ctx.Arbeitseintraege.AsNoTracking().Where(a => a.RechnungId != null)
            .Select(a => new { a.Id, a.RechnungId }).ToListAsync(ct);
        var eintraegeVonRechnung = abgerechneteEintraege.ToLookup(a => a.RechnungId!.Value, a => a.Id);
        foreach (var vorgang in vorgaenge)
        {
            // Running transactions, those without an end date and those whose end has not yet
            // passed are skipped.
            if (vorgang.Vorgang.Laufend || vorgang.Bis is not { } bis || !Aufbewahrung.Abgelaufen(bis, heute)) continue;
            var menge = new Loeschmenge();
            foreach (var beleg in vorgang.Vorgang.BelegIds)
            {
                menge.Belege.Add(beleg);
                foreach (var eintrag in eintraegeVonRechnung[beleg]) menge.Arbeitseintraege.Add(eintrag);
            }
            foreach (var mahnung in vorgang.Mahnungen) menge.Mahnungen.Add(mahnung);
            // The summary text uses the singular for exactly one receipt or reminder and the count
            // otherwise.
            var mit = new List<string> { vorgang.Vorgang.BelegIds.Count == 1 ? "1 Beleg" : $"{vorgang.Vorgang.BelegIds.Count} Belege" };
            if (vorgang.Mahnungen.Count > 0) mit.Add(vorgang.Mahnungen.Count == 1 ? "1 Mahnung" : $"{vorgang.Mahnungen.Count} Mahnungen");
            if (menge.Arbeitseintraege.Count > 0) mit.Add($"{menge.Arbeitseintraege.Count} abgerechnete Arbeitseinträge");
            mit.Add("mit Zahlungen und archivierten Dateien");
            // der Verweis ist der kleinste Beleg-Schlüssel (Ordinal) — deterministisch über alle Belege
            var schluessel = "Vorgang:" + vorgang.Vorgang.BelegIds.Select(id => id.ToString("N")).Min(StringComparer.Ordinal)!;
            // The period figure is 8 for transactions with an invoice and 6 for offers or orders;
            // the end date itself comes from VorgaengeAsync.
            teile.Add(new FristTeil(new FristPosten(schluessel,
                vorgang.Vorgang.HatRechnung ? "Rechnungsvorgang" : "Angebot/Auftrag",
                vorgang.Nummern, Kundenname(vorgang.KundeId), vorgang.Datum, vorgang.Betrag,
                vorgang.Vorgang.HatRechnung ? Aufbewahrung.JahreBuchungsbeleg : Aufbewahrung.JahreGeschaeftsbrief,
                bis, string.Join(", ", mit), Fingerabdruck(menge)), menge));
        }

        // 1b. Leistungsnachweise — nach Ablauf ihrer Frist
        foreach (var nachweis in await NachweiseAsync(ctx, null, vorgaenge, ct))
        {
            // Service records without an end date are never listed.
            if (nachweis.Ende is not { } nEnde || !Aufbewahrung.Abgelaufen(nEnde, heute)) continue;
            var menge = new Loeschmenge(); menge.Nachweise.Add(nachweis.Id);
            teile.Add(new FristTeil(new FristPosten($"Nachweis:{nachweis.Id:N}", "Leistungsnachweis",
                nachweis.Nummer, Kundenname(nachweis.KundeId), nachweis.Datum, null,
                Aufbewahrung.JahreBuchungsbeleg, nEnde, "mit unterschriebenem PDF", Fingerabdruck(menge)), menge));
        }

        // 2. Fahrten: 10 Jahre, Frist ab Ende des Kalenderjahres
        var grenzeFahrten = heute.Year - Aufbewahrung.JahreAufzeichnung - 1;
        // With heute in 2025 the limit is 2014, so a trip from December 2014 is listed and one
        // from January 2015 is not.
        foreach (var f in await ctx.Fahrten.AsNoTracking().Where(f => f.Datum.Year <= grenzeFahrten)
                     .Select(f => new { f.Id, f.Datum, f.Ziel, f.Zweck, f.Kilometer, f.KundeId }).ToListAsync(ct))
        {
            var menge = new Loeschmenge(); menge.Fahrten.Add(f.Id);
            teile.Add(new FristTeil(new FristPosten($"Fahrt:{f.Id:N}", "Fahrt", f.Ziel, Kundenname(f.KundeId),
                f.Datum, null, Aufbewahrung.JahreAufzeichnung, Aufbewahrung.Ende(f.Datum.Year, Aufbewahrung.JahreAufzeichnung),
                $"{Geld.FormatMenge(f.Kilometer)} km · {f.Zweck}", Fingerabdruck(menge)), menge));
        }

        // 3. Bankumsätze: 8 Jahre, Frist ab Ende des Kalenderjahres
        var grenzeBank = heute.Year - Aufbewahrung.JahreBuchungsbeleg - 1;
        // With heute in 2025 the limit is 2016; bank entries carry no customer, so the name column
        // stays empty.
        foreach (var b in await ctx.Bankumsaetze.AsNoTracking().Where(b => b.Buchungsdatum.Year <= grenzeBank)
                     .Select(b => new { b.Id, b.Buchungsdatum, b.Name, b.Betrag, b.Verwendungszweck }).ToListAsync(ct))
        {
            var menge = new Loeschmenge(); menge.Bankumsaetze.Add(b.Id);
            teile.Add(new FristTeil(new FristPosten($"Bankumsatz:{b.Id:N}", "Bankumsatz", b.Name, "", b.Buchungsdatum,
                b.Betrag, Aufbewahrung.JahreBuchungsbeleg, Aufbewahrung.Ende(b.Buchungsdatum.Year, Aufbewahrung.JahreBuchungsbeleg),
                b.Verwendungszweck, Fingerabdruck(menge)), menge));
        }

        // 4. Kontoauszug-Dateien: 8 Jahre statt der bei der Archivierung angesetzten 10
        foreach (var a in await ctx.Archivdateien.AsNoTracking().Where(a => a.BezugTyp == "Bankimport")
                     .Select(a => new { a.Id, a.Dateiname, a.AufbewahrenBis, a.ArchiviertAm }).ToListAsync(ct))
        {
            // Subtracting the 10 years applied at archiving recovers the base year, e.g.
            // AufbewahrenBis in 2034 gives 2024, whose end is then recomputed with 8 years.
            var ende = Aufbewahrung.Ende(a.AufbewahrenBis.Year - ArchivService.AufbewahrungJahre, Aufbewahrung.JahreKontoauszug);
            if (!Aufbewahrung.Abgelaufen(ende, heute)) continue;
            var menge = new Loeschmenge(); menge.Archivdateien.Add(a.Id);
            // The listed date is the archive time converted to local time before its date part is
            // taken.
            teile.Add(new FristTeil(new FristPosten($"Kontoauszug:{a.Id:N}", "Kontoauszug", a.Dateiname, "",
                DateOnly.FromDateTime(a.ArchiviertAm.ToLocalTime()), null, Aufbewahrung.JahreKontoauszug, ende,
                "eingelesene Datei", Fingerabdruck(menge)), menge));
        }

        // 5. Gesperrte Kunden (Art. 17 DSGVO) — erst, wenn außer den obigen Posten nichts mehr von ihnen übrig ist
        var bisher = Vereinige(teile.Select(t => t.Menge));
        // The union is taken only after all sections above, so a customer counts as finished only
        // when everything still kept about them is already in this list.
        foreach (var k in await ctx.Kunden.AsNoTracking().Where(k => k.GesperrtAm != null)
                     .Select(k => new { k.Id, k.Kundennummer, k.GesperrtBis }).ToListAsync(ct))
        {
            // A customer for whom anything would remain is left out entirely.
            if (!await NichtsUebrigAsync(ctx, k.Id, bisher, ct)) continue;
            var menge = new Loeschmenge();
            // The customer id goes into both the customer set and the history set.
            menge.Kunden.Add(k.Id);
            menge.Historie.Add(k.Id);
            // Requests, appointments and recurring invoices of the customer join the same set, so
            // they are deleted together with the customer.
            foreach (var id in await ctx.Anliegen.Where(x => x.KundeId == k.Id).Select(x => x.Id).ToListAsync(ct)) menge.Anliegen.Add(id);
            foreach (var id in await ctx.Termine.Where(x => x.KundeId == k.Id).Select(x => x.Id).ToListAsync(ct)) menge.Termine.Add(id);
            foreach (var id in await ctx.WiederkehrendeRechnungen.Where(x => x.KundeId == k.Id).Select(x => x.Id).ToListAsync(ct)) menge.Vertraege.Add(id);
            // The period figure is 0, and the end date falls back to today when no blocking end is
            // stored; only this kind of entry passes the customer id as an extra argument.
            teile.Add(new FristTeil(new FristPosten($"Kunde:{k.Id:N}", "Gesperrter Kunde", k.Kundennummer,
                Kundenname(k.Id), null, null, 0, k.GesperrtBis ?? heute,
                "Name und Anschrift – nach Ablauf aller Fristen vollständig (nur mit allen seinen Einträgen dieser Liste)",
                Fingerabdruck(menge)), menge, k.Id));
        }

        // Entries appear in section order: transactions, service records, trips, bank entries,
        // statements, customers.
        return teile;
    }
}
