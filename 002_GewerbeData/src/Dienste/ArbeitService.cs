/*
 * Books working time, lists it and turns unbilled work into invoices. Every method opens its own
 * context from the factory and disposes it when it returns, so no tracked state carries over
 * between calls. A running timer is simply an entry whose TimerStartUtc is set: starting refuses
 * while any such entry exists, and stopping fills in the times using the profile's time increment.
 * For billing, a customer's stopped, unbilled entries are gathered inside one transaction, turned
 * into an invoice header and lines through Abrechnung, and linked to the new invoice before a
 * single save and commit. ZuListeAsync is the shared read helper that adds customer names, request
 * numbers and invoice numbers to raw entries.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Profil;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Zeiterfassung: Arbeit buchen, in der Übersicht anzeigen, einzeln oder komplett in eine
/// Rechnung übernehmen. Eine <see cref="Abrechnung"/> deckt die Rechenregeln ab, diese Klasse
/// den Weg dorthin.
/// </summary>
public sealed class ArbeitService
{
    /// <summary>
    /// Creates a short-lived context per call.
    /// </summary>
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    /// <summary>
    /// Supplies the current UTC instant and today's date for timers and invoice dates.
    /// </summary>
    private readonly IUhr _uhr;

    public ArbeitService(IDbContextFactory<GewerbeDbContext> fabrik, IUhr uhr)
    {
        _fabrik = fabrik;
        _uhr = uhr;
    }

    // --- Lesen ---

    /// <summary>
    /// Alle Einträge in einem Zeitraum, optional eingeschränkt auf einen Kunden; ohne Zeitraum alle.
    /// Laufende Timer bleiben dabei immer sichtbar.
    /// </summary>
    public async Task<IReadOnlyList<ArbeitListenEintrag>> ListeAsync(
        DateOnly? von = null, DateOnly? bis = null, Guid? kundeId = null,
        CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);

        var abfrage = ctx.Arbeitseintraege.AsNoTracking();
        // The filters are chained, so each one that applies narrows the result further; the
        // customer filter also applies to running timers.
        if (kundeId.HasValue)
        {
            var k = kundeId.Value;
            abfrage = abfrage.Where(a => a.KundeId == k);
        }
        // The start date does not hide unbilled work: with von = 1 March, an entry from January
        // with status Erfasst still appears, while a January entry with any other status is
        // dropped.
        if (von.HasValue)
        {
            var v = von.Value;
            // Laufende Timer immer zeigen — sonst verschwindet die laufende Zeiterfassung.
            abfrage = abfrage.Where(a => a.Datum >= v || a.Status == ArbeitStatus.Unabgerechnet || a.TimerStartUtc != null);
        }
        // The end date has no status exception, so an Erfasst entry dated after bis is dropped and
        // only running timers get past it.
        if (bis.HasValue)
        {
            var b = bis.Value;
            abfrage = abfrage.Where(a => a.Datum <= b || a.TimerStartUtc != null);
        }

        // The query runs here; names and numbers are added afterwards in memory.
        var eintraege = await abfrage.ToListAsync(ct);
        return await ZuListeAsync(ctx, eintraege, ct);
    }

    /// <summary>Die Rohdaten eines Eintrags, etwa zum Vorbefüllen der Bearbeiten-Ansicht.</summary>
    public async Task<Arbeitseintrag> LadenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws if no entry has this id.
        return await ctx.Arbeitseintraege.AsNoTracking().SingleAsync(a => a.Id == id, ct);
    }

    /// <summary>Bisher verwendete Tätigkeiten, damit nicht jedes Mal von Hand getippt wird.</summary>
    public async Task<IReadOnlyList<string>> TaetigkeitenAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Every activity string is loaded and grouped in memory, case-sensitively, so "Montage"
        // and "montage" count separately. The list is ranked by how often each string occurs and
        // cut to 50, and equal counts keep the order the database returned them in.
        var alle = await ctx.Arbeitseintraege.AsNoTracking().Select(a => a.Taetigkeit).ToListAsync(ct);
        return alle.GroupBy(t => t)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .Take(50)
            .ToList();
    }

    /// <summary>Die auswählbaren Anliegen: offene und laufende, noch keine abgelehnten.</summary>
    public async Task<IReadOnlyList<AnliegenAuswahl>> OffeneAnliegenAsync(
        CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Only these three statuses can be selected and any other status is left out; the newest
        // received comes first.
        return await ctx.Anliegen.AsNoTracking()
            .Where(a => a.Status == AnliegenStatus.Neu
                     || a.Status == AnliegenStatus.InBearbeitung
                     || a.Status == AnliegenStatus.Erledigt)
            .OrderByDescending(a => a.EingangAm)
            .Select(a => new AnliegenAuswahl(a.Id, a.Nummer, a.Titel, a.KundeId))
            .ToListAsync(ct);
    }

    // --- Schreiben ---

    /// <summary>Legt einen manuellen Eintrag an. Den Stundensatz des Kunden setzt die Aufrufseite.</summary>
    public async Task<Guid> AnlegenAsync(ArbeitDaten daten, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync requires exactly one company profile row and throws if there are none or
        // several; its time increment is handed to the entry.
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);

        // Any rounding to the increment happens inside the entry, not here.
        var eintrag = new Arbeitseintrag(daten, profil.ZeittaktMinuten);
        ctx.Arbeitseintraege.Add(eintrag);
        await ctx.SaveChangesAsync(ct);
        return eintrag.Id;
    }

    /// <summary>Ändert einen Eintrag.</summary>
    public async Task SpeichernAsync(Guid id, ArbeitDaten daten, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // Loaded with tracking so that the changes made by Setze are picked up by SaveChanges.
        var eintrag = await ctx.Arbeitseintraege.SingleAsync(a => a.Id == id, ct);

        // The profile's current increment is applied again, so an entry saved after the increment
        // was changed is recalculated with the new value.
        eintrag.Setze(daten, profil.ZeittaktMinuten);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Löscht einen Eintrag; in einer Rechnung enthaltene bleiben und verwehren das.</summary>
    public async Task LoeschenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var eintrag = await ctx.Arbeitseintraege.SingleAsync(a => a.Id == id, ct);

        // Checked before Remove, so a refused delete leaves the database untouched.
        if (!eintrag.IstBearbeitbar)
            throw new GeschaeftsregelException(
                "Der Eintrag ist in einer Rechnung enthalten und kann nicht gelöscht werden.");

        ctx.Arbeitseintraege.Remove(eintrag);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Markiert einen Eintrag als abrechenbar oder nicht abrechenbar.</summary>
    public async Task SetzeAbrechenbarAsync(Guid id, bool abrechenbar, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var eintrag = await ctx.Arbeitseintraege.SingleAsync(a => a.Id == id, ct);
        eintrag.SetzeAbrechenbar(abrechenbar);
        await ctx.SaveChangesAsync(ct);
    }

    // --- Timer ---

    /// <summary>Der gerade laufende Timer, oder <c>null</c>; darf höchstens einmal vorkommen.</summary>
    public async Task<ArbeitListenEintrag?> LaufenderTimerAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // All entries with a start time are loaded. TimerStartenAsync keeps this to one, but if
        // there were several, the sort in ZuListeAsync would pick the one with the latest date and
        // start time.
        var laufende = await ctx.Arbeitseintraege.AsNoTracking()
            .Where(a => a.TimerStartUtc != null).ToListAsync(ct);

        var liste = await ZuListeAsync(ctx, laufende, ct);
        return liste.FirstOrDefault();
    }

    /// <summary>
    /// Startet die Zeiterfassung. Gespeichert wird nur der Startzeitpunkt, keine laufende Dauer.
    /// </summary>
    public async Task<Guid> TimerStartenAsync(
        Guid kundeId, Guid? anliegenId, string taetigkeit, decimal? stundensatz = null,
        CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);

        // This check covers every customer, so a running timer for one customer blocks starting a
        // timer for another.
        if (await ctx.Arbeitseintraege.AnyAsync(a => a.TimerStartUtc != null, ct))
            throw new GeschaeftsregelException(
                "Es läuft bereits eine Zeiterfassung. Bitte diese zuerst stoppen.");

        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);

        // Without an explicit rate the profile's standard rate is used; the same instant is also
        // passed converted to local time.
        var eintrag = Arbeitseintrag.StarteTimer(
            kundeId, anliegenId, taetigkeit, stundensatz ?? profil.StandardStundensatz,
            _uhr.JetztUtc, _uhr.JetztUtc.ToLocalTime());

        ctx.Arbeitseintraege.Add(eintrag);
        await ctx.SaveChangesAsync(ct);
        return eintrag.Id;
    }

    /// <summary>
    /// Beendet die Zeiterfassung; der Zeitraum rastet auf den eingestellten Zeittakt ein.
    /// </summary>
    public async Task<Arbeitseintrag> TimerStoppenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);

        var eintrag = await ctx.Arbeitseintraege.SingleAsync(a => a.Id == id, ct);
        // The stop time is passed as UTC and as local time, together with the increment; the
        // tracked entity is returned after saving, so the caller sees the computed values.
        eintrag.StoppeTimer(_uhr.JetztUtc, _uhr.JetztUtc.ToLocalTime(), profil.ZeittaktMinuten);

        await ctx.SaveChangesAsync(ct);
        return eintrag;
    }

    // --- Abrechnung ---

    /// <summary>Offene Summen je Kunde, für den Hinweis „X abzurechnen — Rechnung erstellen".</summary>
    public async Task<IReadOnlyList<UnabgerechnetSumme>> UnabgerechnetAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);

        // These are the same conditions RechnungErstellenAsync uses for its candidates, only
        // without the customer filter.
        var offen = await ctx.Arbeitseintraege.AsNoTracking()
            .Where(a => a.Status == ArbeitStatus.Unabgerechnet && a.RechnungId == null
                     && a.TimerStartUtc == null) // laufende Timer gehören noch nicht zur Abrechnung
            .ToListAsync(ct);

        // All customer names are loaded; a customer id missing from this dictionary is shown as
        // "?".
        var kunden = await ctx.Kunden.AsNoTracking()
            .ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);

        // One sum per customer, for example entries of 2, 1.5 and 0.5 hours give Stunden 4 and a
        // count of 3. Aeltester is the earliest date, and customers whose open work is oldest come
        // first.
        return offen.GroupBy(a => a.KundeId)
            .Select(g => new UnabgerechnetSumme(
                g.Key,
                kunden.GetValueOrDefault(g.Key, "?"),
                g.Count(),
                g.Sum(a => a.Stunden),
                g.Sum(a => a.Betrag),
                g.Sum(a => a.Kilometer),
                g.Min(a => a.Datum)))
            .OrderBy(s => s.Aeltester)
            .ToList();
    }

    /// <summary>
    /// Erstellt aus den offenen Arbeitseinträgen eines Kunden eine Rechnung, überträgt die
    /// Positionen und markiert die Einträge als abgerechnet. Das passiert in einer Transaktion,
    /// damit keine Zwischenlage mit schon abgerechneten, aber rechnungslosen Einträgen entsteht.
    /// </summary>
    /// <param name="eintragIds">Nur diese Einträge; sonst alles Offene des Kunden.</param>
    public async Task<Guid> RechnungErstellenAsync(
        Guid kundeId, IReadOnlyCollection<Guid>? eintragIds = null, CancellationToken ct = default)
    {
        // Everything from reading the candidates to the final commit runs in the transaction
        // opened below.
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);

        // Übernahme und Speicherung zusammen sichern
        await using var transaktion = await ctx.Database.BeginTransactionAsync(ct);

        var kandidaten = await ctx.Arbeitseintraege
            .Where(a => a.Status == ArbeitStatus.Unabgerechnet && a.RechnungId == null
                     && a.KundeId == kundeId && a.TimerStartUtc == null)
            .ToListAsync(ct);

        // The chosen ids only narrow the base set, so an id that is already billed, still running
        // or belongs to another customer is silently dropped: with {A, B} where B is billed, only
        // A is invoiced. A null or empty collection means all open entries.
        if (eintragIds is { Count: > 0 })
            kandidaten = kandidaten.Where(a => eintragIds.Contains(a.Id)).ToList();

        // Nothing has been written yet; the transaction is disposed without a commit.
        if (kandidaten.Count == 0)
            throw new GeschaeftsregelException("Für diesen Kunden gibt es keine unabgerechnete Arbeit.");

        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == kundeId, ct);
        // Loaded with tracking, so any change that Beleg.NeueRechnung makes to the profile is
        // saved together with the invoice.
        var profil = await ctx.Firmenprofile.SingleAsync(ct);

        // The invoice date comes from the clock's current day.
        var rechnung = Beleg.NeueRechnung(kunde, profil, _uhr.Heute);

        // --- Kopf ---
        var (von, bis) = Abrechnung.Leistungszeitraum(kandidaten);

        // Gehören alle Einträge zu EINEM Anliegen, wird die Rechnung damit verknüpft;
        // der Titel nennt dann die Sache, nicht nur den Zeitraum.
        var anliegenIds = kandidaten.Select(e => e.AnliegenId).Distinct().ToList();
        // The distinct request ids include null for entries without a request, so entries of one
        // request mixed with entries without a request give two values and therefore a date-based
        // subject.
        string betreff;
        // This branch needs exactly one id, and it must not be null.
        if (anliegenIds.Count == 1 && anliegenIds[0] is { } einAnliegen)
        {
            var anliegen = await ctx.Anliegen.AsNoTracking()
                .SingleOrDefaultAsync(a => a.Id == einAnliegen, ct);

            // If that request no longer exists, the subject falls back to the date range and no
            // link is set.
            if (anliegen is not null)
            {
                betreff = anliegen.Titel;
                rechnung.VerknuepfeAnliegen(anliegen.Id);
            }
            else
            {
                // With no end date from Leistungszeitraum the subject names a single day,
                // otherwise a span from von to bis.
                betreff = bis is null
                    ? $"Leistungen vom {Geld.FormatDatum(von)}"
                    : $"Leistungen {Geld.FormatDatum(von)} – {Geld.FormatDatum(bis.Value)}";
            }
        }
        else
        {
            betreff = bis is null
                ? $"Leistungen vom {Geld.FormatDatum(von)}"
                : $"Leistungen {Geld.FormatDatum(von)} – {Geld.FormatDatum(bis.Value)}";
        }

        // The header is replaced as a whole: due date, introduction and closing text are taken
        // from the new invoice, while the validity date and the customer reference are cleared.
        rechnung.SetzeKopf(new BelegKopf(
            Belegdatum: _uhr.Heute,
            LeistungVon: von,
            LeistungBis: bis,
            FaelligAm: rechnung.FaelligAm,
            GueltigBis: null,
            Betreff: betreff,
            KundenReferenz: null,
            Einleitung: rechnung.Einleitung,
            Schlusstext: rechnung.Schlusstext));

        // --- Positionen ---
        rechnung.SetzePositionen(Abrechnung.Positionen(
                kandidaten, profil.KilometerSatz, profil.IstKleinunternehmer, profil.StandardUstSatz)
            .Select(p => (AnliegenId: (Guid?)null, Daten: p))
            .ToList());

        ctx.Belege.Add(rechnung);

        // Each entry is given the new invoice's Id; the new invoice and the changed entries are
        // written by the one SaveChanges below.
        foreach (var eintrag in kandidaten) eintrag.InRechnungUebernehmen(rechnung.Id);

        // If saving throws, the commit is never reached and the disposed transaction discards
        // everything.
        await ctx.SaveChangesAsync(ct);
        await transaktion.CommitAsync(ct);
        return rechnung.Id;
    }

    // --- Hilfen ---

    private static async Task<IReadOnlyList<ArbeitListenEintrag>> ZuListeAsync(
        GewerbeDbContext ctx, List<Arbeitseintrag> eintraege, CancellationToken ct)
    {
        // All customer names are loaded here too, with "?" for unknown ids.
        var kunden = await ctx.Kunden.AsNoTracking()
            .ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);

        // Only the request ids actually referenced are queried, translated into a Contains filter.
        var anliegenIds = eintraege.Where(e => e.AnliegenId.HasValue)
            .Select(e => e.AnliegenId!.Value).Distinct().ToList();
        var anliegen = await ctx.Anliegen.AsNoTracking()
            .Where(a => anliegenIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Nummer, ct);

        var rechnungIds = eintraege.Where(e => e.RechnungId.HasValue)
            .Select(e => e.RechnungId!.Value).Distinct().ToList();
        // An invoice that has no number yet is shown as "Entwurf".
        var rechnungen = await ctx.Belege.AsNoTracking()
            .Where(b => rechnungIds.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Nummer ?? "Entwurf", ct);

        // Sorting descending by a bool puts true first, which is how the running timer ends up at
        // the top.
        return eintraege
            .Select(e => new ArbeitListenEintrag(
                e.Id,
                e.KundeId,
                kunden.GetValueOrDefault(e.KundeId, "?"),
                e.AnliegenId,
                e.AnliegenId is { } aId ? anliegen.GetValueOrDefault(aId) : null,
                e.Datum,
                e.Von,
                e.Bis,
                e.Stunden,
                e.Taetigkeit,
                e.Beschreibung,
                e.Stundensatz,
                e.Kilometer,
                e.Status,
                e.RechnungId,
                e.RechnungId is { } rId ? rechnungen.GetValueOrDefault(rId) : null,
                e.LaeuftTimer,
                e.TimerStartUtc))
            // Der laufende Timer immer obenan, danach neueste zuerst.
            .OrderByDescending(e => e.LaeuftTimer).ThenByDescending(e => e.Datum)
                .ThenByDescending(e => e.Von)
            .ToList();
    }
}
