/*
 * Imports bank statements into the database while skipping entries that are already stored, then
 * links transactions to open invoices or unpaid expenses. ImportierenAsync reads and parses the
 * file first, then checks rows against stored hashes inside one transaction, archives the file
 * only when new rows arrive, and after commit optionally runs SichereZuordnenAsync. Every public
 * method opens its own context from the factory. The listing and suggestion methods read without
 * tracking, while the assignment methods load tracked entities and save them. OffeneAsync supplies
 * the candidate invoices and expenses for every matching path, and the private ZuordnenAsync is
 * the shared step behind manual and automatic matching.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Bank;
using static Gewerbe.Core.Bank.Zahlungsabgleich;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Kontoauszug importieren, Umsätze abgleichen.
/// </summary>
public sealed class BankService(
    IDbContextFactory<GewerbeDbContext> fabrik,
    ArchivService archiv,
    IUhr uhr)
{
    /// <summary>Welche Dateien beim Import erwartet werden.</summary>
    public static readonly string[] Endungen = [".csv", ".xml", ".zip", ".txt"];

    /// <summary>
    /// Kontoauszug einlesen und die neuen Umsätze aufnehmen.
    /// Bereits importierte Umsätze werden über ihren Hash sowie Konto und Referenz
    /// erkannt und übersprungen.
    /// </summary>
    public async Task<BankImportErgebnis> ImportierenAsync(
        string pfad,
        bool sichereAutomatischZuordnen = true,
        CancellationToken ct = default)
    {
        // The extension is lowercased, so "Auszug.CSV" passes, and a path without an extension
        // yields an empty string and is rejected.
        if (!Endungen.Contains(Path.GetExtension(pfad).ToLowerInvariant()))
            throw new GeschaeftsregelException(
                "Bitte einen Kontoauszug als CSV, CAMT-XML oder ZIP (CAMT) wählen.");

        // Reading and parsing finish before any context is opened, so an unreadable or malformed
        // statement leaves the database untouched.
        byte[] inhalt = SicheresEinlesen.Datei(pfad, "Der Kontoauszug");
        Kontoauszug auszug = KontoauszugLeser.Lese(inhalt, Path.GetFileName(pfad));

        // neu collects the entities to insert, and bekannt collects the skipped raw rows; both
        // outlive the context for the count and the hint text.
        List<Bankumsatz> neu = [];
        List<GelesenerUmsatz> bekannt = [];
        await using (GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct))
        {
            // The inserts and the archive entry written through ctx commit or roll back together.
            await using var tx = await ctx.Database.BeginTransactionAsync(ct);
            // Stays null until the archive call returns a stored path, so the catch block removes
            // a file only if one was actually written.
            string? abgelegt = null;
            try
            {
                // One id links all new rows of this run with the archived statement; version 7
                // GUIDs are time-ordered.
                Guid importId = Guid.CreateVersion7();

                // Hash → Konto und Referenz der bereits gespeicherten Umsätze.
                Dictionary<string, List<(string Konto, string? Referenz)>> vorhanden = (await ctx.Bankumsaetze
                        .AsNoTracking()
                        .Select(u => new { u.Hash, u.Konto, u.Referenz })
                        .ToListAsync(ct))
                    .GroupBy(u => u.Hash)
                    .ToDictionary(g => g.Key, g => g.Select(k => (k.Konto, k.Referenz)).ToList());
                // Counts how often each base hash (index 0) has appeared so far in this statement.
                Dictionary<string, int> zaehlerNachUrsprung = [];

                foreach (GelesenerUmsatz u in auszug.Umsaetze)
                {
                    // Gleiche Umsätze innerhalb eines Auszugs – etwa zweimal dieselbe
                    // Gebühr am selben Tag – erhalten eine laufende Nummer und bleiben
                    // so verschiedene Umsätze.
                    string ursprung = Bankumsatz.BerechneHash(u, 0);
                    // The first occurrence gets index 1 and the second gets 2, so two identical
                    // fees on one day produce distinct hashes. Re-importing the same file
                    // reproduces the same indices and therefore the same hashes, so both rows are
                    // recognized again.
                    int index = zaehlerNachUrsprung[ursprung] = zaehlerNachUrsprung.GetValueOrDefault(ursprung) + 1;
                    string hash = Bankumsatz.BerechneHash(u, index);

                    // Gibt es den Hash bereits, aber mit anderem Konto bzw. anderer
                    // Referenz, wird ein erweiterter Hash gebildet und geprüft.
                    string? referenz = string.IsNullOrWhiteSpace(u.Referenz) ? null : u.Referenz.Trim();
                    // A missing or blank reference becomes null, and Passt then treats null as
                    // matching anything.
                    string? konto = Bankumsatz.NormalisiereKonto(u.Konto);
                    // The row counts as known if a stored row with this hash agrees on account and
                    // reference, where a null on either side counts as agreement.
                    if (vorhanden.TryGetValue(hash, out List<(string Konto, string? Referenz)>? gespeichert))
                    {
                        if (gespeichert.Any(v => Passt(v.Konto, konto) && Passt(v.Referenz, referenz)))
                        {
                            bekannt.Add(u);
                            continue;
                        }
                        // If the hash collides with different account or reference data, an
                        // extended hash is formed from the hash, account and reference. The row is
                        // new only if that extended hash is also unknown.
                        hash = Bankumsatz.BerechneHash(hash, konto, referenz);
                        if (vorhanden.ContainsKey(hash))
                        {
                            bekannt.Add(u);
                            continue;
                        }
                    }

                    // The key is absent at this point, so this adds an entry. Later rows of the
                    // same loop are then checked against the rows accepted earlier in the loop.
                    vorhanden[hash] = [(konto, referenz)];
                    neu.Add(new Bankumsatz(u, hash, importId));
                }

                // With no new rows, nothing is inserted or archived, and the save and commit below
                // run with nothing pending.
                if (neu.Count > 0)
                {
                    ctx.Bankumsaetze.AddRange(neu);

                    // Der Auszug wird nur archiviert, wenn er neue Umsätze liefert.
                    int jahr = neu.Max(u => u.Buchungsdatum).Year;
                    (_, abgelegt) = archiv.Speichere(
                        ctx, inhalt, jahr, "Kontoauszuege",
                        $"{uhr.Heute:yyyy-MM-dd}_{Path.GetFileName(pfad)}",
                        MimeTyp(pfad), "Bankimport", importId);
                }

                // If saving or committing throws, the transaction is disposed without a commit and
                // its changes roll back.
                await ctx.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
            }
            catch
            {
                // Schlägt das Speichern fehl, wird die abgelegte Datei wieder verworfen.
                if (abgelegt is not null) archiv.Verwerfe(abgelegt);
                // Rethrows the original exception after the stored file has been removed.
                throw;
            }
        }

        // Starts from the reader's own hints. With 13 skipped rows, ten sample lines follow, then
        // "… und 3 weitere".
        List<string> hinweise = [.. auszug.Hinweise];
        if (bekannt.Count > 0)
        {
            hinweise.Add($"{bekannt.Count} Umsätze waren bereits importiert und wurden übersprungen:");
            hinweise.AddRange(bekannt.Take(10).Select(u =>
                $"  {Geld.FormatDatum(u.Buchungsdatum)}  {Geld.Format(u.Betrag)}  {Kuerze(u.Name)} {Kuerze(u.Verwendungszweck)}".TrimEnd()));
            if (bekannt.Count > 10) hinweise.Add($"  … und {bekannt.Count - 10} weitere");
        }

        // Runs after the import has committed and in its own context, so a failure here never
        // undoes the import. Cancellation still propagates, and any other error becomes a hint.
        int zugeordnet = 0;
        // Skipped when nothing new arrived. When it runs, it considers all open transactions, not
        // only the rows just imported.
        if (sichereAutomatischZuordnen && neu.Count > 0)
        {
            try { zugeordnet = await SichereZuordnenAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                hinweise.Add($"Die automatische Zuordnung ist fehlgeschlagen ({ex.Message}). Bitte die Umsätze von Hand zuordnen.");
            }
        }

        // Umsaetze.Count is every row read, which equals Neu plus Doppelt.
        return new BankImportErgebnis(auszug.Format, auszug.Konto, auszug.Umsaetze.Count,
            Neu: neu.Count, Doppelt: bekannt.Count, AutomatischZugeordnet: zugeordnet, Hinweise: hinweise);
    }

    /// <summary>
    /// A null on either side matches anything, and case is ignored, so "de12" and "DE12" match.
    /// </summary>
    private static bool Passt(string? a, string? b) =>
        a is null || b is null || string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Umsätze eines Jahres (oder aller Jahre) mit Zuordnung und bestem Vorschlag.</summary>
    public async Task<IReadOnlyList<BankListenEintrag>> ListeAsync(int? jahr, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // Both year bounds are inclusive, a null year returns every row, and the newest rows come
        // first.
        List<Bankumsatz> umsaetze = await ctx.Bankumsaetze
            .AsNoTracking()
            .Where(u => jahr == null || (u.Buchungsdatum >= new DateOnly(jahr.Value, 1, 1)
                                      && u.Buchungsdatum <= new DateOnly(jahr.Value, 12, 31)))
            .OrderByDescending(u => u.Buchungsdatum)
            .ToListAsync(ct);

        (List<OffeneRechnung> rechnungen, List<OffeneAusgabe> ausgaben) = await OffeneAsync(ctx, ct);
        // Only invoices that carry a number are mapped; a missing id shows as "?" in the info
        // text.
        Dictionary<Guid, string> belege = await ctx.Belege.AsNoTracking()
            .Where(b => b.Typ == BelegTyp.Rechnung && b.Nummer != null)
            .ToDictionaryAsync(b => b.Id, b => b.Nummer!, ct);
        // Loads every booking so an assigned row can show "Nummer Partner".
        Dictionary<Guid, string> buchungen = await ctx.Buchungen.AsNoTracking()
            .ToDictionaryAsync(b => b.Id, b => $"{b.Nummer} {b.Partner}", ct);

        return umsaetze.Select(u =>
        {
            // The invoice case is checked first. A row assigned to a booking falls through to the
            // second case, and open rows get no info.
            string? info = u.Status switch
            {
                UmsatzStatus.Zugeordnet when u.BelegId is { } bid => $"Rechnung {belege.GetValueOrDefault(bid, "?")}",
                UmsatzStatus.Zugeordnet when u.BuchungId is { } bid => buchungen.GetValueOrDefault(bid, "Buchung"),
                UmsatzStatus.Ignoriert => u.Notiz is { } n ? $"Ignoriert: {n}" : "Ignoriert",
                _ => null,
            };
            // Only open rows get a suggestion, taken as the first entry of Vorschlaege. One
            // OffeneAsync load serves the whole list.
            AbgleichKandidat? vorschlag = u.Status == UmsatzStatus.Offen
                ? Zahlungsabgleich.Vorschlaege(u, rechnungen, ausgaben).FirstOrDefault()
                : null;
            return new BankListenEintrag(u, info, vorschlag);
        }).ToList();
    }

    /// <summary>Alle passenden Vorschläge zu einem Umsatz, beste zuerst.</summary>
    public async Task<IReadOnlyList<AbgleichKandidat>> VorschlaegeAsync(Guid umsatzId, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws if the id does not exist.
        Bankumsatz u = await ctx.Bankumsaetze.AsNoTracking().SingleAsync(x => x.Id == umsatzId, ct);
        (List<OffeneRechnung> rechnungen, List<OffeneAusgabe> ausgaben) = await OffeneAsync(ctx, ct);
        return Zahlungsabgleich.Vorschlaege(u, rechnungen, ausgaben);
    }

    /// <summary>Alle offenen Rechnungen bzw. Ausgaben zur Auswahl.</summary>
    public async Task<IReadOnlyList<AbgleichKandidat>> AuswahlAsync(Guid umsatzId, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        Bankumsatz u = await ctx.Bankumsaetze.AsNoTracking().SingleAsync(x => x.Id == umsatzId, ct);
        (List<OffeneRechnung> rechnungen, List<OffeneAusgabe> ausgaben) = await OffeneAsync(ctx, ct);

        // Offers every open invoice for incoming money and every unpaid expense for outgoing
        // money, without scoring: zero, an empty text and false are passed. The amount shown is
        // the open remainder for invoices and the gross amount for expenses.
        return u.IstEingang
            ? rechnungen.Select(r => new AbgleichKandidat("Rechnung", r.Id, r.Nummer, r.Kunde, r.Offen, 0, "", false)).ToList()
            : ausgaben.Select(a => new AbgleichKandidat("Ausgabe", a.Id, a.Nummer, a.Partner, a.Brutto, 0, "", false)).ToList();
    }

    /// <summary>Einen Vorschlag übernehmen: Zahlung an der Rechnung bzw. Ausgabe als bezahlt.</summary>
    public async Task ZuordnenAsync(Guid umsatzId, AbgleichKandidat kandidat, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // Loaded with tracking, so the changes made by the private ZuordnenAsync are persisted by
        // the single SaveChangesAsync call.
        Bankumsatz u = await ctx.Bankumsaetze.SingleAsync(x => x.Id == umsatzId, ct);
        await ZuordnenAsync(ctx, u, kandidat, ct);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Eindeutige Zuordnungen aller offenen Umsätze vornehmen:
    /// nur wenn genau ein sicherer Kandidat passt.
    /// Jeder Umsatz wird einzeln geprüft, da sich der Bestand durch die erste
    /// Zuordnung ändert. Liefert die Anzahl der zugeordneten Umsätze.
    /// </summary>
    public async Task<int> SichereZuordnenAsync(CancellationToken ct = default)
    {
        // One context serves the whole loop, and each match is saved at once so the next
        // OffeneAsync call sees reduced open amounts and paid expenses.
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        List<Bankumsatz> offene = await ctx.Bankumsaetze
            .Where(u => u.Status == UmsatzStatus.Offen).ToListAsync(ct);

        int anzahl = 0;
        HashSet<Guid> vergeben = [];
        // Works in ascending booking date order, so the earliest transaction claims a candidate
        // first.
        foreach (Bankumsatz u in offene.OrderBy(u => u.Buchungsdatum))
        {
            (List<OffeneRechnung> rechnungen, List<OffeneAusgabe> ausgaben) = await OffeneAsync(ctx, ct);
            // Keeps only safe candidates not taken earlier in this run. An invoice that is still
            // partly open after a match is thereby not offered again.
            List<AbgleichKandidat> sicher = Zahlungsabgleich.Vorschlaege(u, rechnungen, ausgaben)
                .Where(k => k.IstSicher && !vergeben.Contains(k.Id))
                .ToList();
            // Zero or several safe candidates leave the transaction open for manual matching.
            if (sicher.Count != 1) continue;

            await ZuordnenAsync(ctx, u, sicher[0], ct);
            await ctx.SaveChangesAsync(ct);
            vergeben.Add(sicher[0].Id);
            anzahl++;
        }
        return anzahl;
    }

    /// <summary>
    /// Aus einem Umsatz eine Buchung anlegen und zuordnen, wenn kein Beleg
    /// dazu vorhanden ist – Bankgebühren, Lastschriften ohne Rechnung.
    /// </summary>
    public async Task<Guid> AlsBuchungErfassenAsync(
        Guid umsatzId, string kategorie, string beschreibung, decimal ustSatz, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        // Drawing the number, adding the booking and linking the transaction commit as one unit.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);

        Bankumsatz u = await ctx.Bankumsaetze.SingleAsync(x => x.Id == umsatzId, ct);
        BuchungsArt art = u.IstEingang ? BuchungsArt.Einnahme : BuchungsArt.Ausgabe;
        Nummernkreis nummernkreis = await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == "Buchung", ct);
        string nummer = nummernkreis.Ziehe(u.Buchungsdatum);
        // A duplicate number throws before anything is saved, and the uncommitted transaction
        // rolls back.
        if (await ctx.Buchungen.AnyAsync(b => b.Nummer == nummer, ct))
            throw new GeschaeftsregelException($"Die Belegnummer {nummer} ist bereits vergeben. Bitte den Nummernkreis prüfen.");

        // The partner falls back to "Bank". The description falls back to the purpose text, then
        // to "Bankumsatz", and is cut to 200 characters.
        string partner = string.IsNullOrWhiteSpace(u.Name) ? "Bank" : u.Name;
        string buchungstext = string.IsNullOrWhiteSpace(beschreibung)
            ? (u.Verwendungszweck.Length > 0 ? u.Verwendungszweck : "Bankumsatz")
            : beschreibung;

        // The amount is stored as an absolute value, while the direction comes from IstEingang
        // through art. The booking is marked as paid on the booking date.
        Buchung buchung = new(nummer, art, new BuchungDaten(
            Belegdatum: u.Buchungsdatum,
            Partner: partner,
            Belegnummer: null,
            Beschreibung: Grenzen.Kuerze(buchungstext, 200),
            Kategorie: kategorie,
            Brutto: Math.Abs(u.Betrag),
            UstSatz: ustSatz,
            BezahltAm: u.Buchungsdatum,
            Zahlungsart: Zahlungsart.Ueberweisung,
            FaelligAm: null,
            Wiederkehrend: false,
            Nutzungsdauer: null,
            Notiz: $"Aus Bankumsatz vom {Geld.FormatDatum(u.Buchungsdatum)}"));
        ctx.Buchungen.Add(buchung);

        u.BuchungZuordnen(buchung.Id);
        await ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return buchung.Id;
    }

    public async Task IgnorierenAsync(Guid umsatzId, string notiz, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        Bankumsatz u = await ctx.Bankumsaetze.SingleAsync(x => x.Id == umsatzId, ct);
        // No status check happens here before the transaction is marked as ignored.
        u.Ignorieren(notiz);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Zuordnung eines Umsatzes lösen – bei Belegen inklusive der angelegten Zahlung.</summary>
    public async Task ZuordnungLoesenAsync(Guid umsatzId, CancellationToken ct = default)
    {
        await using GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        Bankumsatz u = await ctx.Bankumsaetze.SingleAsync(x => x.Id == umsatzId, ct);
        // A payment is removed only for invoice links that recorded one, and only if the invoice
        // still holds that payment. For booking links only the transaction is reset, and the
        // booking itself keeps its paid state.
        if (u.BelegId is { } belegId && u.ZahlungId is { } zahlungId)
        {
            Beleg beleg = await ctx.Belege.Include(b => b.Positionen).Include(b => b.Zahlungen)
                .SingleAsync(b => b.Id == belegId, ct);
            if (beleg.Zahlungen.Any(z => z.Id == zahlungId)) beleg.EntferneZahlung(zahlungId);
        }
        u.Zuruecksetzen();
        await ctx.SaveChangesAsync(ct);
    }

    private async Task ZuordnenAsync(GewerbeDbContext ctx, Bankumsatz u, AbgleichKandidat k, CancellationToken ct)
    {
        // Any kind other than "Rechnung", such as the "Ausgabe" produced by AuswahlAsync, is
        // treated as a booking id.
        if (k.Art == "Rechnung")
        {
            // Positions and payments are loaded so the invoice can record the new payment against
            // its full data.
            Beleg beleg = await ctx.Belege.Include(b => b.Positionen).Include(b => b.Zahlungen)
                .SingleAsync(b => b.Id == k.Id, ct);
            // The signed transaction amount is recorded as the payment. Name and purpose are each
            // cut to 60 characters for the note.
            Zahlung zahlung = beleg.ErfasseZahlung(u.Buchungsdatum, u.Betrag, Zahlungsart.Ueberweisung,
                $"Bank: {Kuerze(u.Name)} {Kuerze(u.Verwendungszweck)}".Trim());
            u.RechnungZuordnen(beleg.Id, zahlung.Id);
        }
        else
        {
            Buchung buchung = await ctx.Buchungen.SingleAsync(b => b.Id == k.Id, ct);
            // An expense that is already paid throws before anything changes, and the caller has
            // not saved yet.
            if (buchung.IstBezahlt)
                throw new GeschaeftsregelException($"Die Ausgabe {buchung.Nummer} ist bereits als bezahlt erfasst.");
            buchung.AlsBezahltMarkieren(u.Buchungsdatum, Zahlungsart.Ueberweisung);
            u.BuchungZuordnen(buchung.Id);
        }
    }

    private static string Kuerze(string? s) => Grenzen.Kuerze(s, 60);

    /// <summary>Offene Rechnungen und unbezahlte Ausgaben laden.</summary>
    private static async Task<(List<OffeneRechnung>, List<OffeneAusgabe>)> OffeneAsync(
        GewerbeDbContext ctx, CancellationToken ct)
    {
        // Maps customer ids to display names, with an empty name for unknown ids.
        Dictionary<Guid, string> kunden = await ctx.Kunden.AsNoTracking()
            .ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);

        // Loads only open invoices, together with their payments, so the open amount can be
        // computed in memory.
        List<Beleg> rechnungenDb = await ctx.Belege.AsNoTracking()
            .Include(b => b.Zahlungen)
            .Where(b => b.Typ == BelegTyp.Rechnung && b.Status == BelegStatus.Offen)
            .ToListAsync(ct);

        // IBANs je Kunde, von denen bereits zugeordnete Zahlungen kamen
        Dictionary<Guid, IReadOnlyCollection<string>> bekannt = (await ctx.Bankumsaetze.AsNoTracking()
                .Where(u => u.BelegId != null && u.Iban != null)
                .Select(u => new { u.BelegId, u.Iban })
                .ToListAsync(ct))
            .Join(await ctx.Belege.AsNoTracking().Where(b => b.Typ == BelegTyp.Rechnung)
                    .Select(b => new { b.Id, b.KundeId }).ToListAsync(ct),
                  u => u.BelegId, b => (Guid?)b.Id, (u, b) => (b.KundeId, Iban: Zahlungsabgleich.Normalisiere(u.Iban)))
            .GroupBy(x => x.KundeId)
            .ToDictionary(g => g.Key, g => (IReadOnlyCollection<string>)g.Select(x => x.Iban).ToHashSet());

        // Invoices without an open remainder are dropped. Each remaining invoice carries the set
        // of IBANs that earlier matched payments of the same customer came from, or an empty set
        // if there are none.
        List<OffeneRechnung> rechnungen = rechnungenDb
            .Where(r => r.OffenerBetrag > 0)
            .Select(r => new OffeneRechnung(r.Id, r.Nummer ?? "", kunden.GetValueOrDefault(r.KundeId, ""),
                r.OffenerBetrag, bekannt.GetValueOrDefault(r.KundeId, [])))
            .ToList();

        // Unpaid and non-reversed expense bookings, offered at their gross amount.
        List<OffeneAusgabe> ausgaben = (await ctx.Buchungen.AsNoTracking()
                .Where(b => !b.Storniert && b.BezahltAm == null && b.Art == BuchungsArt.Ausgabe)
                .ToListAsync(ct))
            .Select(b => new OffeneAusgabe(b.Id, b.Nummer, b.Partner, b.Belegnummer, b.Brutto))
            .ToList();

        return (rechnungen, ausgaben);
    }

    /// <summary>
    /// ".csv", ".txt" and any other extension are all stored as text/csv.
    /// </summary>
    private static string MimeTyp(string pfad) => Path.GetExtension(pfad).ToLowerInvariant() switch
    {
        ".xml" => "application/xml",
        ".zip" => "application/zip",
        _ => "text/csv",
    };
}
