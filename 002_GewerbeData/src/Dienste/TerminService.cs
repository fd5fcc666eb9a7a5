/*
 * Each public method of TerminService opens its own context from the factory and disposes it
 * before returning. Methods that write load a tracked Termin, leave the series rules to the entity
 * (Setze, NimmAus, BeendeVor, Erledigen, Wiedereroeffnen) and commit with a single
 * SaveChangesAsync. A series edit by NurDieser or DieserUndFolgende splits the data into the old
 * row plus a new Termin. Alle moves the existing row instead. The range query filters on start
 * date in the database and checks the actual occurrences in memory. TerminListenEintrag is a flat
 * record holding one row of a list.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Termine;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Datenzugriff für Termine und Erinnerungen (<c>.agent/06-termine.md</c>). Auch
/// hier je Aufruf ein eigener Kontext aus der Fabrik — keine offene Verbindung,
/// die eine Bildschirmsitzung quer über Wartezeiten hinweg hält (<c>.agent/09</c>).
///
/// Die Regeln der Serie stecken in <see cref="Termin"/> selbst; dieser Dienst
/// ruft nur die passende dieser Regeln auf.
/// </summary>
public sealed class TerminService
{
    /// <summary>
    /// Only a factory is held, never a context, so no two calls share tracked entities.
    /// </summary>
    private IDbContextFactory<GewerbeDbContext> _fabrik;
    /// <summary>
    /// Used only by ErledigenAsync, to stamp the current day when something is ticked off.
    /// </summary>
    private IUhr _uhr;

    public TerminService(IDbContextFactory<GewerbeDbContext> fabrik, IUhr uhr)
    {
        _fabrik = fabrik;
        _uhr = uhr;
    }

    /// <summary>
    /// Den einen Termin — samt Wiederholungs-Regel.
    /// </summary>
    public async Task<Termin> LadenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws when no row has this id. The result is untracked because nothing here
        // saves it back.
        return await ctx.Termine.AsNoTracking().SingleAsync(t => t.Id == id, ct);
    }

    /// <summary>
    /// Legt einen Termin an.
    /// </summary>
    public async Task<Guid> AnlegenAsync(TerminDaten daten, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var termin = new Termin(daten);
        ctx.Termine.Add(termin);
        await ctx.SaveChangesAsync(ct);
        // A failing save throws before the id is returned.
        return termin.Id;
    }

    /// <summary>
    /// Schreibt an einem Termin. Ohne Wiederholung oder ohne
    /// <paramref name="vorkommen"/> wird der Termin einfach überschrieben. Sonst:
    /// <see cref="SerienBereich.NurDieser"/> nimmt das Vorkommen aus der Reihe und
    /// legt dafür einen Einzeltermin an; <see cref="SerienBereich.DieserUndFolgende"/>
    /// beendet die Reihe vor dem Vorkommen und setzt sie als neue Reihe fort —
    /// liegt das Vorkommen nicht hinter dem Beginn, gilt stattdessen
    /// <see cref="SerienBereich.Alle"/>; <see cref="SerienBereich.Alle"/> verschiebt
    /// die ganze Reihe um den Abstand zwischen Vorkommen und neuem Datum.
    /// </summary>
    public async Task SpeichernAsync(
        Guid id,
        TerminDaten daten,
        SerienBereich bereich = SerienBereich.Alle,
        DateOnly? vorkommen = null,
        CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Tracked on purpose: the changes that Setze, NimmAus and BeendeVor make to this entity
        // are what SaveChangesAsync writes.
        var termin = await ctx.Termine.SingleAsync(x => x.Id == id, ct);

        // A one-off appointment, or a call without an occurrence, is simply overwritten whatever
        // bereich says.
        if (!termin.IstSerie || vorkommen is not { } tag)
        {
            termin.Setze(daten);
            await ctx.SaveChangesAsync(ct);
            return;
        }

        // The distance in days from the edited occurrence to the new date. For example, an
        // occurrence on day number 500 moved to day 502 gives 2, and moving it to day 497 gives
        // -3.
        var verschiebung = daten.Datum.DayNumber - tag.DayNumber;
        // If the occurrence is on or before the series start, no part of the series would remain
        // before the cut, so the whole series is moved instead.
        if (bereich == SerienBereich.DieserUndFolgende && tag <= termin.Datum)
            bereich = SerienBereich.Alle;

        switch (bereich)
        {
            case SerienBereich.NurDieser:
                // Das Vorkommen fällt aus der Regel; bleibt danach keines übrig,
                // geht die Reihe ganz.
                if (!termin.NimmAus(tag))
                    ctx.Termine.Remove(termin);

                // An seine Stelle tritt ein Einzeltermin ohne Wiederholung.
                ctx.Termine.Add(new Termin(daten with { Wiederholung = null }));
                break;

            case SerienBereich.DieserUndFolgende:
                // Zählt die unveränderte Regel eine feste Anzahl, bekommt die
                // Fortsetzung nur noch die Vorkommen ab diesem Tag, ohne Enddatum.
                var quelle = termin.Wiederholung;
                var regel = daten.Wiederholung;
                // Only an unchanged rule with a fixed count is shortened. With n = 10 and 4
                // occurrences before tag, the continuation gets 6. Math.Max keeps this at no less
                // than 1, even if AnzahlVor reaches n.
                if (regel is { Anzahl: { } n } && regel.Equals(quelle))
                    regel = regel.MitEnde(
                        null,
                        Math.Max(1, n - termin.AnzahlVor(tag)));

                // The continuation starts at daten.Datum, the edited occurrence's new date, as a
                // separate row with its own id.
                var folge = new Termin(daten with { Wiederholung = regel });

                // Weder verschoben noch in der Regel geändert: die Fortsetzung
                // übernimmt den Serienstand der alten Reihe ab diesem Tag.
                if (verschiebung == 0 && regel is not null && regel.Equals(quelle.MitEnde(regel.Bis, regel.Anzahl)))
                    folge.UebernimmSerienstand(termin, tag);

                // The old row is cut only after its series state has been handed to the
                // continuation above. False means no occurrence is left before tag, so the old row
                // is removed.
                if (!termin.BeendeVor(tag))
                    ctx.Termine.Remove(termin);
                ctx.Termine.Add(folge);
                break;

            // Also covers any other enum value. Weekdays are shifted modulo 7 with a double
            // modulo, so negative shifts stay within 0 to 6. For example, Monday (1) with a shift
            // of -2 gives ((1-2)%7+7)%7 = 6, which is Saturday.
            default:
                // Die ganze Reihe wandert um den Abstand; benannte Wochentage
                // wandern mit. Eine Reihe ohne benannte Tage bleibt unberührt.
                var verschobeneWiederholung = daten.Wiederholung is { Wochentage.Count: > 0 } woche && verschiebung != 0
                    ? new Wiederholung(
                        woche.Frequenz, woche.Intervall,
                        woche.Wochentage.Select(x => (DayOfWeek)((((int)x + verschiebung) % 7 + 7) % 7)),
                        woche.MonatsRegel, woche.Bis, woche.Anzahl)
                    : daten.Wiederholung;

                // The start moves by the same distance as the occurrence, not to daten.Datum. With
                // start 400, occurrence 414 moved to 416 (shift 2), the start becomes 402. If
                // daten spans 416 to 417, BisDatum becomes 403, keeping the one-day length.
                termin.Setze(daten with
                {
                    Wiederholung = verschobeneWiederholung,
                    Datum = termin.Datum.AddDays(verschiebung),
                    BisDatum = daten.BisDatum is { } ende ? termin.Datum.AddDays(verschiebung + (ende.DayNumber - daten.Datum.DayNumber)) : null,
                });
                break;
        }

        // One save for every branch, so removing, cutting and adding the new row are committed
        // together.
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Hakt eine Erinnerung ab — oder nimmt das Häkchen zurück.
    /// </summary>
    /// <remarks>
    /// Bei einer Wiederholung gilt das für <paramref name="vorkommen"/>; was das
    /// für die Reihe heißt, entscheiden <see cref="Termin.Erledigen"/> und
    /// <see cref="Termin.Wiedereroeffnen"/>.
    /// </remarks>
    public async Task ErledigenAsync(
        Guid id,
        bool erledigt = true,
        DateOnly? vorkommen = null,
        CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var termin = await ctx.Termine.SingleAsync(x => x.Id == id, ct);
        // Only ticking off needs today's date. Reopening passes just the occurrence, which may be
        // null.
        if (erledigt)
            termin.Erledigen(_uhr.Heute, vorkommen);
        else
            termin.Wiedereroeffnen(vorkommen);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Löscht einen Termin. Bei einer Wiederholung mit <paramref name="vorkommen"/>
    /// nimmt <see cref="SerienBereich.NurDieser"/> nur dieses Datum aus und
    /// <see cref="SerienBereich.DieserUndFolgende"/> beendet die Reihe davor; bleibt
    /// dabei nichts übrig, oder gilt <see cref="SerienBereich.Alle"/>, geht der
    /// ganze Termin.
    /// </summary>
    public async Task LoeschenAsync(
        Guid id,
        SerienBereich bereich = SerienBereich.Alle,
        DateOnly? vorkommen = null,
        CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var termin = await ctx.Termine.SingleAsync(x => x.Id == id, ct);

        // The condition is true only when the series still has occurrences after NimmAus or
        // BeendeVor. Alle, a missing occurrence, a one-off appointment, or a series left empty all
        // fall through to removing the whole row.
        if (termin.IstSerie && vorkommen is { } tag
            && bereich switch
            {
                SerienBereich.NurDieser => termin.NimmAus(tag),
                SerienBereich.DieserUndFolgende => termin.BeendeVor(tag),
                _ => false,
            })
        {
            // Die Reihe steht noch; was davon gelöscht wurde, steht jetzt in der
            // Ausnahmeliste bzw. liegt hinter ihrem Ende.
        }
        else
        {
            ctx.Termine.Remove(termin);
        }

        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Alle Termine mit mindestens einem Vorkommen zwischen <paramref name="von"/>
    /// und <paramref name="bis"/>, mitsamt ihrer Wiederholungs-Regel.
    /// </summary>
    /// <remarks>
    /// Vorfilter per <c>Datum &lt;= bis</c> in der Datenbank. Alles andere — Ende,
    /// Ausnahmen, Verlegungen — entscheidet <see cref="Termin.Vorkommen"/>.
    /// </remarks>
    public async Task<IReadOnlyList<Termin>> ImZeitraumAsync(
        DateOnly von,
        DateOnly bis,
        CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Only the start date is filtered in SQL, so every appointment that starts by bis is
        // loaded, including ended series.
        var kandidaten = await ctx.Termine.AsNoTracking()
            .Where(t => t.Datum <= bis)
            .ToListAsync(ct);
        // The end, exceptions and moved occurrences are checked by Vorkommen in memory, and only
        // appointments with at least one occurrence in the range are kept.
        return kandidaten.Where(t => t.Vorkommen(von, bis).Any()).ToList();
    }
}

/// <summary>
/// Ein Termin als Zeile einer Liste.
/// </summary>
public sealed record TerminListenEintrag(
    Guid Id,
    DateOnly Datum,
    TimeOnly? Uhrzeit,
    string Titel,
    string Notiz,
    TerminArt Art,
    Guid? KundeId,
    string Kunde,
    Guid? AnliegenId,
    bool Erledigt);

/// <summary>Welche Termine einer Serie eine Änderung oder Löschung betrifft.</summary>
public enum SerienBereich { NurDieser, DieserUndFolgende, Alle }
