/*
 * Assembles calendar data from three sources: stored appointments, deadlines from FristenService,
 * and tax dates from the company profile that lie at least eight days back. ZeitraumAsync turns
 * each appointment occurrence into one entry per covered day and sorts everything at the end.
 * ExportAsync instead turns each appointment into at most one event and each deadline series into
 * its earliest deadline, and Kalenderexport.Erzeuge writes the file bytes. Each public method
 * opens its own context from the factory and reads without tracking.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Termine;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Optionen für den Kalenderexport.</summary>
public sealed record KalenderExportOptionen(
    DateOnly Von,
    DateOnly Bis,
    bool Termine = true,
    bool ErledigteTermine = false,
    bool Rechnungen = true,
    bool Zahlungen = true,
    bool Angebote = true,
    bool Steuer = true,
    int? TerminErinnerung = 30,
    bool FristErinnerung = true,
    string Kalendername = "Obtelix – Termine & Fristen");

/// <summary>Die erzeugte .ics-Datei mit einer kleinen Zusammenfassung.</summary>
public sealed record KalenderDatei(byte[] Inhalt, int Eintraege, int Serien);

/// <summary>Kalenderübersicht aus Terminen und Fristen sowie der ICS-Export.</summary>
public sealed class KalenderService
{
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    private readonly FristenService _fristen;
    private readonly IUhr _uhr;

    public KalenderService(IDbContextFactory<GewerbeDbContext> fabrik,
                           FristenService fristen, IUhr uhr)
    { _fabrik = fabrik; _fristen = fristen; _uhr = uhr; }

    /// <summary>Termine und Fristen eines Zeitraums, aufsteigend, Serien ausgerollt.</summary>
    public async Task<IReadOnlyList<KalenderEintrag>> ZeitraumAsync(
        DateOnly von, DateOnly bis, CancellationToken ct = default)
    {
        var heute = _uhr.Heute;
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);

        // Customer display names by id are loaded once so entries need no further query; an id
        // missing from the map yields null.
        var kunden = await ctx.Kunden.AsNoTracking()
            .ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);

        var liste = new List<KalenderEintrag>();

        // The database only excludes appointments starting after bis; Vorkommen decides which
        // occurrences fall inside the period.
        foreach (var t in await ctx.Termine.AsNoTracking()
                     .Where(t => t.Datum <= bis).ToListAsync(ct))
        {
            var art = t.Art == TerminArt.RechnungStellen ? FristArt.RechnungStellen : FristArt.Termin;
            var zusatz = string.Join(" · ",
                new[] { t.Ort, t.Notiz }.Where(x => !string.IsNullOrWhiteSpace(x)));

            // One entry per covered day: DauerTage 2 with a start on the 4th gives the 4th, 5th
            // and 6th. Only the first carries the start time and only the last the end time, and
            // later days are flagged HatbeginnZuvor.
            foreach (var beginn in t.Vorkommen(von, bis))
                for (var tag = 0; tag <= t.DauerTage; tag++)
                {
                    var datum = beginn.AddDays(tag);
                    // Days of an occurrence that spill past either end of the period are dropped
                    // individually.
                    if (datum < von || datum > bis) continue;
                    liste.Add(new KalenderEintrag(
                        Tag: datum,
                        Beginn: beginn,
                        Von: tag == 0 ? t.Uhrzeit : null,
                        Bis: tag == t.DauerTage ? t.BisUhrzeit : null,
                        Titel: t.Titel,
                        Details: zusatz,
                        Art: art,
                        Erledigt: t.IstErledigt(beginn),
                        Fortsetzung: tag > 0,
                        TerminId: t.Id,
                        Serie: t.IstSerie,
                        Kunde: t.KundeId is { } kid
                            ? kunden.GetValueOrDefault(kid) : null));
                }
        }

        // Deadlines are fetched only if bis is no more than seven days back. LadenAsync receives
        // the days from today to bis, for example 21 for today the 10th and bis the 31st, and 0
        // once bis has passed.
        if (bis >= heute.AddDays(-7))
            foreach (var f in await _fristen.LadenAsync(
                         Math.Max(0, bis.DayNumber - heute.DayNumber), ct))
            {
                // Appointments came from the loop above and are skipped here, and every kept
                // deadline counts as not done.
                if (f.Datum < von || f.Datum > bis || f.Aktion == FristAktion.TerminOeffnen)
                    continue;
                liste.Add(new KalenderEintrag(
                    f.Datum, f.Datum, f.Uhrzeit, f.BisUhrzeit, f.Titel, f.Details,
                    f.Art, Erledigt: false, Fortsetzung: false,
                    TerminId: null, Serie: false, f, f.Kunde));
            }

        // A tax date before today is shown as done.
        foreach (var s in await VergangeneSteuertermineAsync(ctx, von, bis, ct))
            liste.Add(new KalenderEintrag(
                s.Datum, s.Datum, null, null, s.Titel, s.Hinweis,
                FristArt.Steuer, Erledigt: s.Datum < heute,
                Fortsetzung: false, TerminId: null, Serie: false));

        return Kalender.Sortiert(liste).ToList();
    }

    /// <summary>Erzeugt die .ics-Datei für den gewählten Zeitraum.</summary>
    public async Task<KalenderDatei> ExportAsync(KalenderExportOptionen o,
                                                 CancellationToken ct = default)
    {
        // An inverted period is rejected before any database access.
        if (o.Bis < o.Von) throw new GeschaeftsregelException("Das Ende des Zeitraums liegt vor dem Beginn.");
        var heute = _uhr.Heute;
        var ereignisse = new List<KalenderEreignis>();

        await using var ctx = await _fabrik.CreateDbContextAsync(ct);

        if (o.Termine)
            foreach (var t in await ctx.Termine.AsNoTracking()
                         .Where(t => t.Datum <= o.Bis).ToListAsync(ct))
            {
                // Done one-off appointments are left out unless requested, while series are always
                // kept here.
                if (!t.IstSerie && t.Erledigt && !o.ErledigteTermine) continue;
                if (!t.Vorkommen(o.Von, o.Bis).Any()) continue;   // nicht im Zeitraum
                // Each appointment yields at most one event, and a null result from AusTermin is
                // skipped.
                if (Kalenderexport.AusTermin(t, o.Von, o.TerminErinnerung) is { } e)
                    ereignisse.Add(e);
            }

        // Fristen: je Serie nur der früheste Eintrag.
        var serien = new HashSet<Guid>();
        // Ordering by date makes the HashSet keep each series' earliest deadline, because Add
        // returns false for a series id already seen.
        foreach (var f in (await _fristen.LadenAsync(
                               Math.Max(0, o.Bis.DayNumber - heute.DayNumber), ct))
                 .OrderBy(f => f.Datum))
        {
            // Unlike ZeitraumAsync, no seven-day check applies; Gewaehlt filters by kind, and
            // appointments were exported above.
            if (f.Datum < o.Von || f.Datum > o.Bis || !Gewaehlt(o, f.Art) || f.Aktion == FristAktion.TerminOeffnen)
                continue;
            if (f.Serie is { } s && !serien.Add(s.Id)) continue;
            ereignisse.Add(Kalenderexport.AusFrist(f, o.FristErinnerung, o.TerminErinnerung));
        }
        // Past tax dates are wrapped as Frist values to share the event builder, with only the
        // deadline reminder setting.
        if (o.Steuer)
            foreach (var s in await VergangeneSteuertermineAsync(ctx, o.Von, o.Bis, ct))
                ereignisse.Add(Kalenderexport.AusFrist(
                    new Frist(s.Datum, FristArt.Steuer, s.Titel, s.Hinweis, null, "", null, FristAktion.Keine, null, ""), o.FristErinnerung, null));

        // A blank name falls back to the default, and other names are trimmed.
        var quelle = string.IsNullOrWhiteSpace(o.Kalendername)
            ? "Obtelix – Termine & Fristen"
            : o.Kalendername.Trim();
        var daten = Kalenderexport.Erzeuge(ereignisse, DateTime.UtcNow, quelle);
        return new KalenderDatei(daten, ereignisse.Count,
                                 ereignisse.Count(e => e.Regel is not null));
    }

    /// <summary>Einzelne .ics-Datei für einen Termin ("In Kalender eintragen").</summary>
    public async Task<byte[]> TerminDateiAsync(Guid id, DateOnly? vorkommen,
                                               CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws when no appointment has this id.
        var t = await ctx.Termine.AsNoTracking().SingleAsync(x => x.Id == id, ct);
        // For a series, the requested occurrence or else the first date is passed; a one-off
        // passes null.
        var ereignis = Kalenderexport.AusTermin(
            t, t.Datum, 30, t.IstSerie ? vorkommen ?? t.Datum : null)!;
        return Kalenderexport.Erzeuge([ereignis], DateTime.UtcNow, "Obtelix – Termine & Fristen");
    }

    /// <summary>
    /// Mahnung, Forderung and EigeneZahlung share Zahlungen, Angebot maps to Angebote, and
    /// unlisted kinds are excluded.
    /// </summary>
    private static bool Gewaehlt(KalenderExportOptionen o, FristArt art) => art switch
    {
        FristArt.RechnungStellen => o.Rechnungen,
        FristArt.Mahnung or FristArt.Forderung or FristArt.EigeneZahlung => o.Zahlungen,
        FristArt.Angebot => o.Angebote,
        FristArt.Steuer => o.Steuer,
        FristArt.Termin => o.Termine,
        _ => false,
    };

    /// <summary>
    /// Steuertermine des Profils im Zeitraum, höchstens bis acht Tage vor heute.
    /// </summary>
    private async Task<IReadOnlyList<Steuertermin>> VergangeneSteuertermineAsync(
        GewerbeDbContext ctx, DateOnly von, DateOnly bis, CancellationToken ct)
    {
        // If today is the 20th, the cutoff is the 12th, so a period from the 1st to the 31st
        // yields tax dates from the 1st to the 12th. A period starting on the 15th returns empty
        // without a query.
        var grenze = _uhr.Heute.AddDays(-8);
        if (von > grenze) return [];
        // SingleAsync requires exactly one company profile row.
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        return Steuerkalender.Termine(profil.Steuertermine, von,
                                      bis < grenze ? bis : grenze);
    }
}
