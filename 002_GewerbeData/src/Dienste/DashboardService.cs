/*
 * Gathers the dashboard figures for one business year in a single database pass and then does all
 * the arithmetic in memory. One clock reading fixes both today and the cutoff date. Payments on
 * finalized invoices and paid income bookings are merged into one list of day and amount. That
 * list feeds the year's income, the current month, the twelve-month trend, the turnover-limit
 * check, the year selector and the prior-year comparison. Expenses and profit come from the EÜR
 * calculation, and everything is handed positionally to DashboardDaten.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Finanzen;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Sammelt die Übersichts-Kennzahlen — offene Posten nach Alter, die
/// Umsatzgrenzen-Ampel und den Verlauf der letzten zwölf Monate. Aus der
/// Datenbank gerechnet: bei mehreren Geräten erscheinen so dieselben Werte.
/// </summary>
/// <remarks>
/// Zahlungseingang zählt nach §&#160;11 EStG beim Vereinnahmen; die
/// Steuer je Zahlung kommt aus <see cref="RechnungsZahlung"/> — dieselbe
/// Verteilung, die die EÜR verwendet. Stornierte Buchungen
/// zählen nicht; nicht festgeschriebene Rechnungen auch nicht. Allein der Kundenname der
/// offenen Posten wird aus <see cref="Gewerbe.Core.Kunden.Kunde"/> geholt.
/// </remarks>
public sealed class DashboardService
{
    /// <summary>
    /// Each LadenAsync call creates and disposes its own context from this factory, so no context
    /// or tracked entity outlives a call.
    /// </summary>
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    /// <summary>
    /// Read once per call, so every date comparison in LadenAsync uses the same day.
    /// </summary>
    private readonly IUhr _uhr;

    public DashboardService(IDbContextFactory<GewerbeDbContext> fabrik, IUhr uhr)
    {
        _fabrik = fabrik;
        _uhr = uhr;
    }

    /// <summary>
    /// Die Kennzahlen eines Geschäftsjahres — Standard das laufende. Ein
    /// früheres Jahr wird als Rückblick bis zum 31.12. gerechnet; ein Jahr
    /// nach dem laufenden fällt auf das laufende zurück.
    /// </summary>
    public async Task<DashboardDaten> LadenAsync(
        int? jahr = null, CancellationToken ct = default)
    {
        // All queries below use AsNoTracking, and the context is disposed when the method ends, so
        // the loaded entities are read-only snapshots.
        await using GewerbeDbContext ctx = await _fabrik.CreateDbContextAsync(ct);
        // ein Moment für heute UND für den Stichtag: Mitternacht zwischen den
        // zwei Lesungen verschöbe die Fristen sichtbar um einen Tag — genau am
        // Jahreswechsel möglich
        // Even in a past-year view this stays the real today, so overdue invoices, open-item ages
        // and quote expiry are judged now, not at the cutoff.
        DateOnly heute = _uhr.Heute;
        // nur frühere Jahre sind ein Rückblick, sonst das laufende Jahr
        int gewaehlt = jahr is { } j && j < heute.Year ? j : heute.Year;
        // Example: today is 2025-06-10. Asking for 2023 gives year 2023 with cutoff 2023-12-31.
        // Asking for null or 2026 gives 2025 with cutoff 2025-06-10.
        DateOnly stichtag = gewaehlt == heute.Year ? heute : new DateOnly(gewaehlt, 12, 31);

        // SingleAsync throws unless exactly one profile row exists.
        Gewerbe.Core.Profil.Firmenprofil profil = await ctx.Firmenprofile
            .AsNoTracking().SingleAsync(ct);

        // Not limited to the chosen year: this loads invoices and quotes of every status plus
        // drafts of any type, with their payments.
        List<Gewerbe.Core.Belege.Beleg> belege = await ctx.Belege
            .AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.Typ == Gewerbe.Core.Belege.BelegTyp.Rechnung
                || b.Typ == Gewerbe.Core.Belege.BelegTyp.Angebot
                || b.Status == Gewerbe.Core.Belege.BelegStatus.Entwurf)
            .ToListAsync(ct);
        // All customers as id to display name; an unknown id later shows as "?".
        Dictionary<Guid, string> kunden = await ctx.Kunden.AsNoTracking()
            .ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
        // Unfinalized invoices are dropped here, so they count neither as open items nor as
        // income.
        List<Gewerbe.Core.Belege.Beleg> rechnungen =
            belege.Where(b => b.Typ == Gewerbe.Core.Belege.BelegTyp.Rechnung
                && b.Festgeschrieben).ToList();

        // Rechnungszahlungen und Buchungen werden zusammengeführt
        // und je Jahr geteilt. Die Soll-Versteuerung wird NICHT ergänzt:
        // Umsatzgrenze und EÜR richten sich nach dem Zufluss, und
        // die Kennzahl muss mit deren Rechnung übereinstimmen.
        List<Buchung> buchungen = await ctx.Buchungen.AsNoTracking()
            .Where(b => !b.Storniert).ToListAsync(ct);

        // Income bookings count only once they have a payment date, and the "einnahme-anlage"
        // category is left out. The gross amount is used, dated by the payment day.
        List<(DateOnly Tag, decimal Betrag)> zahlungen = rechnungen
            .SelectMany(r => r.Zahlungen)
            .Select(z => (z.Datum, z.Betrag))
            .Concat(buchungen.Where(b => b.Art == BuchungsArt.Einnahme
                && b.BezahltAm is not null
                && b.Kategorie != "einnahme-anlage")
                .Select(b => (Tag: b.BezahltAm!.Value, Betrag: b.Brutto)))
            .ToList();

        // —— offene Posten ——
        List<Gewerbe.Core.Belege.Beleg> offen = rechnungen
            .Where(r => r.Status == Gewerbe.Core.Belege.BelegStatus.Offen).ToList();
        // Taken from the open list, so the overdue count and sum can never exceed the open ones.
        List<Gewerbe.Core.Belege.Beleg> ueberfaellig =
            offen.Where(r => r.IstUeberfaellig(heute)).ToList();

        // Entwürfe stören die Angebotszahlen nicht — die zeigt die eigene
        // Seite, ein halbfertiges Angebot soll nicht sofort mit Summe aufstehen.
        List<Gewerbe.Core.Belege.Beleg> angebote = belege
            .Where(b => b.Typ == Gewerbe.Core.Belege.BelegTyp.Angebot
                && b.Status == Gewerbe.Core.Belege.BelegStatus.Versendet
                && !b.IstAbgelaufen(heute)).ToList();

        // Days overdue is today minus the due date, and only when the due date lies before today.
        // Example: due 2025-06-01 and today 2025-06-10 gives 9; no due date or due today gives 0.
        // A missing number becomes an empty string.
        var posten = offen
            .Select(r => new OffenerPosten(r.Id, r.Nummer ?? "",
                kunden.GetValueOrDefault(r.KundeId, "?"), r.Belegdatum, r.FaelligAm,
                r.OffenerBetrag, r.FaelligAm is { } f && f < heute
                    ? heute.DayNumber - f.DayNumber : 0))
            // die am längsten Überfälligen zuerst — der Blick geht genau dahin;
            // gleich alte nach Fälligkeit
            .OrderByDescending(p => p.TageUeberfaellig)
            .ThenBy(p => p.FaelligAm)
            .ToList();

        // —— zwölf Monate bis dato ——
        // Letzte zwölf Monate für das laufende Jahr, sonst Januar bis Dezember
        // des gewählten Jahres
        DateOnly ersterMonat = gewaehlt == heute.Year
            ? new DateOnly(heute.Year, heute.Month, 1).AddMonths(-11)
            : new DateOnly(gewaehlt, 1, 1);

        // Example: current year with today 2025-06-10 gives July 2024 through June 2025. A past
        // year gives January to December. Each month sums every merged payment in that calendar
        // month.
        var verlauf = Enumerable.Range(0, 12)
            .Select(i => ersterMonat.AddMonths(i))
            .Select(m => new MonatsUmsatz(m.Year, m.Month,
                zahlungen.Where(z => z.Tag.Year == m.Year && z.Tag.Month == m.Month)
                    .Sum(z => z.Betrag)))
            .ToList();

        // —— EÜR + Umsatzgrenzen ——
        var rechnungsZahlungen = rechnungen.SelectMany(r => r.Zahlungen
            .Select(z => new RechnungsZahlung(z.Datum, z.Betrag,
                r.SummeBrutto, r.SummeSteuer, r.IstKleinunternehmer, r.Nummer ?? "")))
            .ToList();
        // Receives the chosen year plus invoice payments and non-cancelled bookings from all
        // years; only its expense total and profit are used below.
        EuerErgebnis euer = EuerBerechnung.Berechne(
            gewaehlt, rechnungsZahlungen, buchungen, profil.IstKleinunternehmer);

        // Jahre mit Buchungen — für den Jahr-Schalter der EÜR
        List<int> jahre = zahlungen.Select(z => z.Tag.Year)
            .Concat(buchungen.Select(b => b.Belegdatum.Year))
            .Concat(rechnungen.Select(r => r.Belegdatum.Year))
            // künftige Jahre sind nicht wählbar;
            // das laufende Jahr ist immer wählbar, auch ohne eigene Buchungen
            .Append(heute.Year).Where(y => y <= heute.Year)
            .Distinct().OrderDescending().ToList();

        // Unpaid expenses from every year, not only the chosen one, so this count is the same
        // whichever year is shown.
        List<Buchung> unbezahlt = buchungen
            .Where(b => b.Art == BuchungsArt.Ausgabe && !b.IstBezahlt).ToList();

        // Offene Zeit: was offen, noch nicht verrechnet und ohne laufenden
        // Timer ist.
        List<Gewerbe.Core.Arbeit.Arbeitseintrag> eintraege =
            await ctx.Arbeitseintraege.AsNoTracking()
            .Where(a => a.Status == Gewerbe.Core.Arbeit.ArbeitStatus.Unabgerechnet
                && a.RechnungId == null && a.TimerStartUtc == null)
            .ToListAsync(ct);

        // Open work is summed across all years; only entries that are open, not linked to an
        // invoice and have no running timer were loaded.
        decimal offenesStunden = eintraege.Sum(e => e.Stunden);
        decimal offenerArbeitswert = eintraege.Sum(e => e.Betrag);
        // Distinct customers with unbilled work; several entries for one customer count once.
        int offenerArbeitKunden = eintraege.Select(e => e.KundeId).Distinct().Count();

        // Rückblicks-Jahr: Stichtag Jahresende.
        // Cent-genau gerundet
        return new DashboardDaten(
            // der Stichtag deckelt den Zufluss: ein zukünftig datierter Eingang
            // zählt noch nicht
            zahlungen.Where(z => z.Tag.Year == gewaehlt && z.Tag <= stichtag).Sum(z => z.Betrag),
            gewaehlt == heute.Year
                // laufender Monat bis heute; im Rückblick der Monatsdurchschnitt
                ? zahlungen.Where(z => z.Tag.Year == heute.Year && z.Tag.Month == heute.Month
                    && z.Tag <= heute).Sum(z => z.Betrag)
                : Geld.Runden(zahlungen.Where(z => z.Tag.Year == gewaehlt).Sum(z => z.Betrag) / 12m),
            offen.Sum(r => r.OffenerBetrag), offen.Count,
            ueberfaellig.Sum(r => r.OffenerBetrag), ueberfaellig.Count,
            angebote.Count, angebote.Sum(a => a.SummeBrutto),
            // Entwürfe aller Belegarten
            belege.Count(b => b.Status == Gewerbe.Core.Belege.BelegStatus.Entwurf),
            // Grenzen der Kleinunternehmerregelung
            UmsatzgrenzenWaechter.Berechne(zahlungen, stichtag, 25000m, 100000m), posten,
            verlauf, profil.FehlendeAngaben(), profil.IstKleinunternehmer,
            euer.SummeAusgaben, euer.Gewinn, unbezahlt.Count,
            unbezahlt.Sum(b => b.Brutto),
            offenesStunden, offenerArbeitswert, offenerArbeitKunden, gewaehlt, jahre,
            gewaehlt != heute.Year,
            // Vorjahr bis zum gleichen Stichtag
            zahlungen.Where(z => z.Tag.Year == gewaehlt - 1 && z.Tag <= stichtag.AddYears(-1)).Sum(z => z.Betrag));
    }
}
