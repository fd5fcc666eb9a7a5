/*
 * Reads and maintains customer records, and each public method opens its own database context from
 * the factory and disposes it before returning. Creating a customer draws the next customer number
 * from the counter row keyed "Kunde" and inserts the customer inside one transaction, while the
 * preview only reads that row. Creating and saving both pass the customer through the caller's
 * delegate and then through the shared validation before anything is written. Chronicle entries
 * and key figures are read by customer id, and the figures are computed in memory from fixed
 * invoices and their payments.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Lesen und Pflegen des Kundenstamms.
/// </summary>
public sealed class KundenService
{
    /// <summary>
    /// The factory gives every method its own context, so no tracked state carries over from one
    /// call to the next.
    /// </summary>
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    /// <summary>
    /// Supplies today's date for the number counter and the key figures, and the current UTC time
    /// stamped on manual entries.
    /// </summary>
    private readonly IUhr _uhr;
    public KundenService(
        IDbContextFactory<GewerbeDbContext> fabrik, IUhr uhr)
    {
        _fabrik = fabrik;
        _uhr = uhr;
    }
    // --------------------------------------------------------------------------------------------

    /// <summary>Alle Kunden für die Liste. Archivierte nur auf Wunsch.</summary>
    public async Task<IReadOnlyList<KundenListenEintrag>> ListeAsync(
        bool mitArchivierten = false, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Sorting happens after loading, in memory, so the current culture's case-insensitive
        // comparison decides the order of names.
        var kunden = await ctx.Kunden.AsNoTracking()
            .Where(k => mitArchivierten || !k.Archiviert)
            .ToListAsync(ct);
        return kunden.Select(k => new KundenListenEintrag(
                k.Id, k.Kundennummer, k.Anzeigename, k.Ort, k.Email, k.Telefon, k.Typ,
                k.Archiviert))
            .OrderBy(k => k.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Lädt einen einzelnen Kunden.</summary>
    public async Task<Kunde> LadenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The result is untracked, so changes made to it are not saved; SpeichernAsync is the way
        // to persist edits. SingleAsync throws if no customer has this id.
        return await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == id, ct);
    }

    /// <summary>
    /// Die nächste Kundennummer, die vergeben würde — nur zur Anzeige. Gezogen wird sie erst beim
    /// Anlegen, damit ein abgebrochener Dialog keine Lücke im Kreis reißt.
    /// </summary>
    public async Task<string> NaechsteKundennummerAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The counter row is read untracked and never saved, so showing the preview leaves the
        // counter as it is.
        var kreis = await ctx.Nummernkreise.AsNoTracking()
            .SingleAsync(n => n.Schluessel == "Kunde", ct);
        return kreis.Vorschau(_uhr.Heute);
    }


    // --------------------------------------------------------------------------------------------

    /// <summary>Legt einen Kunden an und vergibt dabei die nächste Kundennummer.</summary>
    public async Task<Guid> AnlegenAsync(
        Action<Kunde> befuellen, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Reading the counter, drawing the number, the duplicate check and the insert share one
        // transaction, and any throw before CommitAsync leaves it uncommitted.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        var kreis = await ctx.Nummernkreise
            .SingleAsync(n => n.Schluessel == "Kunde", ct);
        var nummer = kreis.Ziehe(_uhr.Heute);
        // A counter that was reset or edited can hand out a number already in use. This check
        // stops the insert before SaveChangesAsync, so the drawn number is not stored either.
        if (await ctx.Kunden.AnyAsync(k => k.Kundennummer == nummer, ct))
            throw new GeschaeftsregelException(
                $"Die Kundennummer {nummer} ist bereits vergeben. Bitte den Nummernkreis prüfen.");
        var kunde = new Kunde(nummer);
        // The number is already set when the delegate runs, so the caller's code can read it.
        befuellen(kunde);
        Pruefe(kunde);
        ctx.Kunden.Add(kunde);
        // One save writes both the advanced counter and the new customer.
        await ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return kunde.Id;
    }

    /// <summary>Übernimmt die Änderungen an einem bestehenden Kunden.</summary>
    public async Task SpeichernAsync(
        Guid id, Action<Kunde> aendern, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The customer is tracked, so SaveChangesAsync detects the delegate's changes. A
        // validation error throws first and nothing is written. Archiving also goes through here
        // and is subject to the same checks.
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == id, ct);
        aendern(kunde);
        Pruefe(kunde);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Archiviert einen Kunden oder holt ihn zurück.
    /// </summary>
    public async Task ArchivierenAsync(
        Guid id, bool archiviert, CancellationToken ct = default)
        => await SpeichernAsync(id, k => k.Archiviert = archiviert, ct);
    // --------------------------------------------------------------------------------------------

    /// <summary>Die Chronik zu einem Kunden, neuestes zuerst.</summary>
    public async Task<IReadOnlyList<Ereignis>> HistorieAsync(
        Guid kundeId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Entries with the same timestamp are also ordered by Id, so their order stays the same
        // between calls.
        return await ctx.Ereignisse.AsNoTracking()
            .Where(e => e.KundeId == kundeId)
            .OrderByDescending(e => e.Zeitpunkt).ThenByDescending(e => e.Id)
            .ToListAsync(ct);
    }

    /// <summary>Legt von Hand einen Eintrag an — im Alltag das Ergebnis eines Telefonats.</summary>
    public async Task EintragHinzufuegenAsync(
        Guid kundeId, EreignisTyp typ, string titel, string? details, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The entry is stamped with the clock's current UTC time.
        ctx.Ereignisse.Add(Ereignis.Manuell(kundeId, _uhr.JetztUtc, typ, titel, details));
        await ctx.SaveChangesAsync(ct);
    }
    // --------------------------------------------------------------------------------------------

    /// <summary>Umsatz, Außenstand und Zahlungsmoral aus den festgeschriebenen Rechnungen.</summary>
    public async Task<KundenKennzahlen> KennzahlenAsync(
        Guid kundeId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The payments are used in memory below, so they must be loaded together with the invoices
        // here.
        var belege = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.KundeId == kundeId
                     && b.Typ == BelegTyp.Rechnung
                     && b.Festgeschrieben)
            .ToListAsync(ct);
        // Umsatz: was hereingekommen ist — unabhängig davon, ob der Beleg später storniert wurde.
        var zahlungen = belege.SelectMany(b => b.Zahlungen).ToList();
        // Counts the days from the invoice date to the latest payment, only for paid invoices that
        // have payments, since Max over no payments would throw. For example, an invoice dated 1
        // March with payments on 10 and 20 March gives 19.
        var tageBisZahlung = belege
            .Where(r => r.Status == BelegStatus.Bezahlt && r.Zahlungen.Count > 0)
            .Select(r => r.Zahlungen.Max(z => z.Datum).DayNumber - r.Belegdatum.DayNumber)
            .ToList();
        // UmsatzJahr counts only payments dated in the calendar year of today's date.
        // DurchschnittZahlungstage is null when no invoice qualified, instead of an average over nothing.
        return new KundenKennzahlen(
            UmsatzGesamt: zahlungen.Sum(z => z.Betrag),
            UmsatzJahr: zahlungen.Where(z => z.Datum.Year == _uhr.Heute.Year).Sum(z => z.Betrag),
            Offen: belege.Sum(r => r.OffenerBetrag),
            AnzahlRechnungen: belege.Count,
            DurchschnittZahlungstage: tageBisZahlung.Count > 0 ? tageBisZahlung.Average() : null);
    }
    // --------------------------------------------------------------------------------------------

    /// <summary>Die Prüfungen vor dem Speichern eines Kunden.</summary>
    private static void Pruefe(Kunde k)
    {
        // At least one of the two names must be filled in, and this is checked before the entity's
        // own rules.
        if (string.IsNullOrWhiteSpace(k.Firmenname) && string.IsNullOrWhiteSpace(k.Nachname))
            throw new GeschaeftsregelException("Bitte einen Firmennamen oder einen Nachnamen angeben.");
        // All messages from the entity's own check are combined into one exception with one bullet
        // line per message, so two errors give the heading followed by two lines starting with •.
        var fehler = k.Pruefe();
        if (fehler.Count > 0)
            throw new GeschaeftsregelException(
                "Bitte korrigieren Sie folgende Eingaben:\n• " + string.Join("\n• ", fehler.Values));
    }
    // --------------------------------------------------------------------------------------------
}
