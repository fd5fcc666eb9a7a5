/*
 * Turns deadlines (Frist) and appointments (Termin) into KalenderEreignis values and writes them
 * as one iCalendar document in UTF-8 bytes. The Frist overload of Erzeuge keeps one entry per
 * series, builds events through AusFrist and passes them to the event overload. That overload
 * writes a fixed header with a Berlin time zone block, then one VEVENT per event sorted by date
 * and start time, and folds every line. UIDs are hashes of keys built from series ids or from
 * kind, reference and date, so exporting the same data again yields the same UIDs. The Berlin zone
 * is looked up once when the type is first used and serves only to convert series end dates to
 * UTC.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Termine;

/// <summary>
/// Erzeugt einen Kalender-Feed (iCalendar, RFC 5545) der Fristen und
/// Termine, den ein Kalenderprogramm abonnieren kann.
///
/// UIDs sind stabil: aus Art, Bezug und Datum bzw. aus der Serie gebildet,
/// sodass wiederholtes Abrufen dieselben Ereignisse liefert und nichts
/// doppelt angelegt wird.
/// </summary>
public static class Kalenderexport
{
    /// <summary>
    /// Used as the TZID in the header, DTSTART, DTEND and EXDATE, and as the first id SucheBerlin
    /// tries.
    /// </summary>
    private const string Zeitzone = "Europe/Berlin";

    /// <summary>
    /// Zeitzone für die UNTIL-Angaben der Serien.
    /// </summary>
    private static readonly TimeZoneInfo Berlin = SucheBerlin();

    /// <summary>
    /// Erinnerung an ganztägige Fristen und Termine: 900 Minuten vor
    /// Tagesbeginn, also am Vortag um 9 Uhr.
    /// </summary>
    public const int FristErinnerung = 900;

    /// <summary>
    /// Ereignisliste für den Feed. Wiederkehrende Serien werden zu einem
    /// Ereignis mit Wiederholungsregel zusammengefasst, statt jede Fälligkeit
    /// einzeln zu führen.
    /// </summary>
    public static byte[] Erzeuge(IEnumerable<Frist> fristen, DateTime jetztUtc,
        string kalendername = "Josta – Termine & Fristen")
    {
        // Holds the series ids already emitted. Because the input is sorted by date, the earliest
        // entry of each series is the one kept, and its customer and amount feed the series
        // description.
        var gesehen = new HashSet<Guid>();
        var ereignisse = new List<KalenderEreignis>();
        // ThenBy on the nullable time puts entries without a time before timed ones on the same
        // day.
        foreach (var f in fristen.OrderBy(f => f.Datum).ThenBy(f => f.Uhrzeit))
        {
            if (f.Serie is { } s)
            {
                if (!gesehen.Add(s.Id)) continue;
            }
            // This feed always uses the previous-day reminder for all-day deadlines and a
            // 30-minute lead for timed ones.
            ereignisse.Add(AusFrist(f, erinnerung: true, terminErinnerung: 30));
        }
        return Erzeuge(ereignisse, jetztUtc, kalendername);
    }

    /// <summary>
    /// Baut aus einer Frist das zugehörige Kalenderereignis. Wiederkehrende
    /// Fristen werden als ein Ereignis mit RRULE ausgewiesen, Fristen mit
    /// Uhrzeit als belegter Termin (ohne Endzeit eine Stunde lang), alle
    /// übrigen als ganztägiges Ereignis. <paramref name="erinnerung"/> steuert
    /// die Erinnerung am Vortag um 9 Uhr für ganztägige Fristen,
    /// <paramref name="terminErinnerung"/> die Vorlaufzeit für Fristen mit Uhrzeit.
    /// </summary>
    public static KalenderEreignis AusFrist(Frist f, bool erinnerung, int? terminErinnerung)
    {
        // The all-day reminder applies to series and undated-time deadlines; timed deadlines use
        // terminErinnerung instead.
        int? erinn = erinnerung ? FristErinnerung : null;
        if (f.Serie is { } serie)
        {
            // A series event is all-day and starts at serie.Ab rather than at f.Datum, so the rule
            // counts from the series start. It is not marked as busy.
            return new KalenderEreignis(Uid(f), Zusammenfassung(f), serie.Ab, Von: null, BisDatum: null, Bis: null,
                Beschreibung: Beschreibung(f), Ort: null, Kategorie: Frist.Text(f.Art),
                Regel: Regel(serie), Ausnahmen: null, Blockiert: false, ErinnerungMinuten: erinn);
        }
        if (f.Uhrzeit is { } von)
        {
            // Without an end time the slot lasts one hour: 14:30 ends at 15:30, while 23:15 is
            // capped at 23:59.
            return new KalenderEreignis(Uid(f), Zusammenfassung(f), f.Datum, Von: von, BisDatum: null,
                Bis: f.BisUhrzeit ?? Plus1h(von),
                Beschreibung: Beschreibung(f), Ort: null, Kategorie: Frist.Text(f.Art),
                Regel: null, Ausnahmen: null, Blockiert: true, ErinnerungMinuten: terminErinnerung);
        }
        return new KalenderEreignis(Uid(f), Zusammenfassung(f), f.Datum, Von: null, BisDatum: null, Bis: null,
            Beschreibung: Beschreibung(f), Ort: null, Kategorie: Frist.Text(f.Art),
            Regel: null, Ausnahmen: null, Blockiert: false, ErinnerungMinuten: erinn);
    }

    /// <summary>
    /// Baut aus einem Termin das zugehörige Kalenderereignis. Ein
    /// wiederkehrender Termin wird als Serie mit RRULE und EXDATE ab dem
    /// nächsten Vorkommen ab <paramref name="ab"/> ausgewiesen; gibt es keines
    /// mehr, entsteht kein Ereignis. Einmalige Termine werden als
    /// wiederholungsfreies Ereignis mit Ort und Beschreibung ausgewiesen.
    ///
    /// <paramref name="nurAm"/> legt statt der Serie nur dieses eine Vorkommen an.
    /// </summary>
    public static KalenderEreignis? AusTermin(Termin t, DateOnly ab, int? erinnerungMinuten, DateOnly? nurAm = null)
    {
        // Only the note feeds the description. An empty or blank note gives an empty string, and
        // Erzeuge then writes no DESCRIPTION.
        var notizen = new[] { t.Notiz }.Where(x => !string.IsNullOrWhiteSpace(x));
        string beschr = string.Join("\n", notizen);
        // Plain appointments show only their title; every other kind is prefixed with its label,
        // as in "label: title".
        string zusammenfassung = t.Art == TerminArt.Termin ? t.Titel : Termin.Bezeichnung(t.Art) + ": " + t.Titel;
        // Ganztägige Termine erinnern wie Fristen am Vortag um 9 Uhr.
        int? erinnerung = t.Ganztaegig && erinnerungMinuten is not null ? FristErinnerung : erinnerungMinuten;

        Wiederholung? w;
        if (nurAm is null && t.Wiederholung is not null)
        {
            // The search starts at the later of ab and the series' own first date. If no
            // occurrence is left, the method returns null, and callers must skip it.
            if (t.NaechstesVorkommen(ab < t.Datum ? t.Datum : ab) is not { } erster) return null;
            // Hört die Serie nach fest vielen Malen auf, blieben die bereits
            // vergangenen dabei mitgezählt und brächen sie früher ab als
            // vorgesehen. Es zählt deshalb, was noch bevorsteht.
            if (t.Wiederholung.Anzahl is { } anzahl && erster > t.Datum)
                w = t.Wiederholung.MitEnde(null, Math.Max(1, anzahl - t.AnzahlVor(erster)));
            else w = t.Wiederholung;
            // If the series has a fixed count and its first shown occurrence lies after t.Datum, w
            // carries the count still ahead, never below 1. For example, 10 in total with
            // AnzahlVor giving 4 leaves 6. Timed series pass UntilUtc so an end date becomes a UTC
            // UNTIL; all-day series pass null.
            string regel = w.Regel(t.Datum, t.Ganztaegig ? null : UntilUtc);
            // Exclusions before the new start are dropped because the event begins at erster. They
            // are sorted so the output is the same from one export to the next.
            var ausnahmen = t.AusnahmeDaten.Where(d => d >= erster).Order().ToList();
            // DTSTART moves to erster, and a multi-day span is counted from erster, not from the
            // original date.
            return new KalenderEreignis(TerminUid(t, null), zusammenfassung, erster,
                Von: t.Uhrzeit, BisDatum: t.DauerTage > 0 ? erster.AddDays(t.DauerTage) : null, Bis: t.BisUhrzeit,
                Beschreibung: beschr, Ort: t.Ort,
                Kategorie: Termin.Bezeichnung(t.Art),
                Regel: regel, Ausnahmen: ausnahmen,
                Blockiert: t.Art == TerminArt.Termin && !t.Ganztaegig, ErinnerungMinuten: erinnerung);
        }
        // With nurAm, the series times are reused on that single date, and the UID includes the
        // date so it differs from the series UID.
        var ausgang = nurAm ?? t.Datum;
        return new KalenderEreignis(TerminUid(t, nurAm), zusammenfassung, ausgang,
            Von: t.Uhrzeit, BisDatum: t.DauerTage > 0 ? ausgang.AddDays(t.DauerTage) : null, Bis: t.BisUhrzeit,
            Beschreibung: beschr, Ort: t.Ort,
            Kategorie: Termin.Bezeichnung(t.Art), Regel: null, Ausnahmen: null,
            Blockiert: t.Art == TerminArt.Termin && !t.Ganztaegig, ErinnerungMinuten: erinnerung);
    }

    /// <summary>
    /// Feed aus fertigen Ereignissen.
    /// </summary>
    public static byte[] Erzeuge(IEnumerable<KalenderEreignis> ereignisse, DateTime jetztUtc,
        string kalendername = "Josta – Termine & Fristen")
    {
        // The time zone block describes the Berlin rules: daylight time (+0200) starts on the last
        // Sunday of March at 02:00 and ends on the last Sunday of October at 03:00.
        var l = new List<string>
        {
            "BEGIN:VCALENDAR",
            "VERSION:2.0",
            "PRODID:-//Josta//Termine und Fristen//DE",
            "CALSCALE:GREGORIAN",
            "METHOD:PUBLISH",
            "X-WR-CALNAME:" + Text(kalendername),
            "X-WR-TIMEZONE:" + Zeitzone,
            "BEGIN:VTIMEZONE",
            "TZID:" + Zeitzone,
            "BEGIN:DAYLIGHT",
            "TZOFFSETFROM:+0100",
            "TZOFFSETTO:+0200",
            "TZNAME:CEST",
            "DTSTART:19700329T020000",
            "RRULE:FREQ=YEARLY;BYMONTH=3;BYDAY=-1SU",
            "END:DAYLIGHT",
            "BEGIN:STANDARD",
            "TZOFFSETFROM:+0200",
            "TZOFFSETTO:+0100",
            "TZNAME:CET",
            "DTSTART:19701025T030000",
            "RRULE:FREQ=YEARLY;BYMONTH=10;BYDAY=-1SU",
            "END:STANDARD",
            "END:VTIMEZONE",
        };
        // Every event gets the same DTSTAMP, taken from the caller's jetztUtc, so the output
        // depends only on the arguments.
        string stempel = jetztUtc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

        // All-day events (Von null) sort before timed ones on the same date.
        var sortiert = ereignisse.OrderBy(e => e.Datum).ThenBy(e => e.Von);
        foreach (var e in sortiert)
        {
            l.Add("BEGIN:VEVENT");
            l.Add("UID:" + e.Uid);
            l.Add("DTSTAMP:" + stempel);
            if (e.Von is { } vonZeit)
            {
                // Times are written as Berlin local time with TZID and are not converted to UTC.
                DateTime von = e.Datum.ToDateTime(vonZeit);
                // If an end time is set, the end falls on BisDatum or on the start day. Otherwise
                // BisDatum at the start time is used, and failing that one hour. For example, 3
                // May 09:00 with BisDatum 5 May and no end time ends on 5 May at 09:00.
                DateTime bis = e.Bis is { } bzeit ? (e.BisDatum ?? e.Datum).ToDateTime(bzeit)
                    : e.BisDatum is { } bdat ? bdat.ToDateTime(vonZeit) : von.AddHours(1);
                l.Add($"DTSTART;TZID={Zeitzone}:{von:yyyyMMdd'T'HHmmss}");
                l.Add($"DTEND;TZID={Zeitzone}:{bis:yyyyMMdd'T'HHmmss}");
            }
            else
            {
                // An all-day DTEND is exclusive, so it is the day after the last day. 3 May alone
                // ends on 4 May; with BisDatum 5 May it ends on 6 May.
                l.Add($"DTSTART;VALUE=DATE:{e.Datum:yyyyMMdd}");
                l.Add($"DTEND;VALUE=DATE:{((e.BisDatum ?? e.Datum).AddDays(1)):yyyyMMdd}");
            }
            if (e.Regel is not null)
            {
                l.Add("RRULE:" + e.Regel);
                // EXDATE must match the type of DTSTART. Timed events list local date-times at the
                // start time with TZID, and all-day events list plain dates.
                if (e.Ausnahmen is { Count: > 0 } ausnahmen)
                    l.Add(e.Von is { } zeit
                        ? "EXDATE;TZID=" + Zeitzone + ":" + string.Join(",",
                            ausnahmen.Select(d => d.ToDateTime(zeit).ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture)))
                        : "EXDATE;VALUE=DATE:" + string.Join(",",
                            ausnahmen.Select(d => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture))));
            }
            // Events that are not blocking are marked transparent, so calendar apps do not count
            // them as busy time.
            if (!e.Blockiert) l.Add("TRANSP:TRANSPARENT");
            l.Add("SUMMARY:" + Text(e.Titel));
            if (e.Beschreibung is { Length: > 0 }) l.Add("DESCRIPTION:" + Text(e.Beschreibung));
            if (e.Ort is { Length: > 0 }) l.Add("LOCATION:" + Text(e.Ort));
            if (e.Kategorie is { Length: > 0 }) l.Add("CATEGORIES:" + Text(e.Kategorie));
            // The trigger counts back from the event start. For an all-day event that start is
            // midnight, so 900 minutes becomes -PT15H, which is 09:00 on the day before.
            if (e.ErinnerungMinuten is { } min)
            {
                l.Add("BEGIN:VALARM");
                l.Add("ACTION:DISPLAY");
                l.Add("DESCRIPTION:" + Text(e.Titel));
                l.Add("TRIGGER:" + Ausloeser(min));
                l.Add("END:VALARM");
            }
            l.Add("END:VEVENT");
        }
        l.Add("END:VCALENDAR");

        // Each line is folded and ends in CRLF before the whole text is encoded as UTF-8.
        var sb = new StringBuilder();
        foreach (string z in l) Falte(sb, z);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    /// <summary>
    /// Vorlaufzeit als iCalendar-Auslöser. "PT0M" meint: genau in diesem Augenblick.
    /// Glatte Zeiträume werden als Tage beziehungsweise Stunden ausgedrückt.
    /// </summary>
    internal static string Ausloeser(int minuten)
    {
        // Zero or a negative value fires at the start. Other examples: 2880 gives -P2D, 900 gives
        // -PT15H and 90 gives -PT90M.
        if (minuten <= 0) return "PT0M";
        if (minuten % 1440 == 0) return "-P" + (minuten / 1440) + "D";
        if (minuten % 60 == 0) return "-PT" + (minuten / 60) + "H";
        return "-PT" + minuten + "M";
    }

    /// <summary>
    /// Ende eines Termins eine Stunde nach Beginn, höchstens aber 23:59 Uhr
    /// desselben Tages.
    /// </summary>
    private static TimeOnly Plus1h(TimeOnly u) =>
        u.Hour != 23 ? u.AddHours(1) : new TimeOnly(23, 59);

    /// <summary>
    /// Ende einer Serie als UNTIL-Wert: 23:59:59 Berliner Ortszeit des
    /// Endtags, als UTC. RFC 5545 verlangt bei Terminen mit Uhrzeit UNTIL in
    /// UTC; so bleibt das Vorkommen am Endtag erhalten.
    /// </summary>
    internal static string UntilUtc(DateOnly bis) =>
        TimeZoneInfo.ConvertTimeToUtc(bis.ToDateTime(new TimeOnly(23, 59, 59)), Berlin)
            .ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Sucht die Berliner Zeitzone unter IANA- und Windows-Kennung; fehlt
    /// beides, gilt eine feste MEZ ohne Sommerzeit.
    /// </summary>
    private static TimeZoneInfo SucheBerlin()
    {
        // Tries the IANA id first, then the Windows id. With the fixed fallback, UNTIL is
        // converted with +1 hour all year.
        foreach (string id in new[] { Zeitzone, "W. Europe Standard Time" })
        {
            if (TimeZoneInfo.TryFindSystemTimeZoneById(id, out var zone)) return zone;
        }
        return TimeZoneInfo.CreateCustomTimeZone(Zeitzone, TimeSpan.FromHours(1), Zeitzone, "CET");
    }

    /// <summary>
    /// UID eines Termins. Stabil aus Id und Datum, damit wiederholtes
    /// Abrufen dieselben Ereignisse liefert und nichts auf dem Gerät doppelt
    /// angelegt wird.
    ///
    /// Eine Serie hat eine UID aus ihrer Id; wird mit <paramref name="nurAm"/>
    /// nur ein einzelnes Vorkommen ausgewiesen, kommt dessen Datum hinzu.
    /// </summary>
    internal static string TerminUid(Termin t, DateOnly? nurAm)
    {
        // The kind only enters the key for one-off appointments; RechnungStellen is keyed like a
        // Beleg deadline.
        FristArt art = t.Art == TerminArt.RechnungStellen ? FristArt.RechnungStellen : FristArt.Termin;
        // Serien und ihre einzeln ausgewiesenen Vorkommen bekommen eine UID aus
        // der Serie, einmalige Termine eine aus Art, Id und Datum.
        if (t.IstSerie)
        {
            // The whole series shares one UID, while a single occurrence shown with nurAm appends
            // its date, such as 20250305.
            return nurAm is { } am ? Kennung($"Serie|Termin|{t.Id}|{am:yyyyMMdd}") : Kennung($"Serie|Termin|{t.Id}");
        }
        return Kennung($"{art}|{t.Id}|{t.Datum:yyyyMMdd}");
    }

    /// <summary>
    /// Stabile UID: die ersten 24 Hex-Stellen des SHA-256 über den
    /// Schlüssel, dazu ein fester Domänenteil.
    /// </summary>
    private static string Kennung(string schluessel)
    {
        // The 24 hex digits are the first 12 bytes of the hash.
        var roh = SHA256.HashData(Encoding.UTF8.GetBytes(schluessel));
        return Convert.ToHexStringLower(roh)[..24] + "@gewerbe.local";
    }

    /// <summary>
    /// Anzahl der Ereignisse im Feed: einmalige Fristen sowie jede
    /// wiederkehrende Serie nur einmal.
    /// </summary>
    public static int Anzahl(IEnumerable<Frist> fristen)
    {
        // The input is put into a list so it can be read twice. The count matches what the Frist
        // overload of Erzeuge emits: one event per entry without a series plus one per distinct
        // series id.
        var liste = fristen.ToList();
        return liste.Count(f => f.Serie is null)
             + liste.Where(f => f.Serie is not null).Select(f => f.Serie!.Id).Distinct().Count();
    }

    // ---- Einzelheiten ----------------------------------------------------

    private static string Zusammenfassung(Frist f) =>
        f.Serie is { } s ? Frist.Text(f.Art) + ": " + s.Titel :
        f.Art == FristArt.Termin ? f.Titel :
        Frist.Text(f.Art) + ": " + f.Titel;

    /// <summary>
    /// Lines are joined with a plain \n, which Text later escapes when the description is written.
    /// </summary>
    private static string Beschreibung(Frist f)
    {
        var zeilen = new List<string>();
        if (!string.IsNullOrWhiteSpace(f.Kunde)) zeilen.Add("Kunde: " + f.Kunde);
        if (f.Serie is { } s)
        {
            zeilen.Add("Wiederholung: " + WiederkehrendeRechnung.Text(s.Intervall)
                + (s.Ende is { } e ? " bis " + Geld.FormatDatum(e) : ""));
            if (f.Betrag is { } b)
                zeilen.Add("Betrag je Rechnung: " + Geld.Format(b));
            zeilen.Add("In Josta: Termine & Fristen → Jetzt erzeugen");
        }
        else
        {
            if (!string.IsNullOrWhiteSpace(f.Details)) zeilen.Add(f.Details);
            if (f.Betrag is { } b) zeilen.Add("Betrag: " + Geld.Format(b));
            if (f.Aktion != FristAktion.Keine) zeilen.Add("In Josta: " + f.AktionText);
        }
        return string.Join("\n", zeilen);
    }

    /// <summary>
    /// Every series is monthly; the numeric value of Intervall is the month step, so 3 gives
    /// INTERVAL=3, and 1 is left out.
    /// </summary>
    internal static string Regel(FristSerie s)
    {
        var teile = new List<string> { "FREQ=MONTHLY" };
        int abstand = (int)s.Intervall;
        if (abstand > 1) teile.Add("INTERVAL=" + abstand);
        // Monatsletzter: RFC 5545 kennt dafür „letzter Tag des Monats“
        // unabhängig von der Monatslänge. Für den 29. und 30. wählt BYSETPOS
        // den spätesten vorhandenen Tag, sodass kurze Monate nicht fehlen.
        int tag = s.Beginn.Day;
        // Days 1 to 28 need no BYMONTHDAY because the day of DTSTART already fixes the day of the
        // month.
        if (tag == 31)
            teile.Add("BYMONTHDAY=-1");
        else if (tag > 28)
        {
            // Day 30 gives BYMONTHDAY=28,29,30 with BYSETPOS=-1, so February falls on its last
            // day, the 28th or 29th. Day 29 gives 28,29.
            teile.Add("BYMONTHDAY=" + string.Join(",", Enumerable.Range(28, tag - 27)));
            teile.Add("BYSETPOS=-1");
        }
        // UNTIL is a plain date, matching the all-day DTSTART that AusFrist gives series.
        if (s.Ende is { } bis) teile.Add("UNTIL=" + bis.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        return string.Join(";", teile);
    }

    internal static string Uid(Frist f)
    {
        var serie = f.Serie;
        // All entries of a series share one key. Other deadlines combine kind, reference id (or
        // the title if it has none) and date, so two entries alike in all three get the same UID.
        string kern = serie is not null
            ? $"Serie|{serie.Id}"
            : $"{f.Art}|{f.BezugId?.ToString() ?? f.Titel}|{f.Datum:yyyyMMdd}";
        return Kennung(kern);
    }

    /// <summary>
    /// iCalendar-Text maskieren (RFC 5545: Backslash, Semikolon, Komma und
    /// Zeilenumbruch).
    /// </summary>
    internal static string Text(string s) =>
        s.Replace("\\", "\\\\")
         .Replace(";", "\\;")
         .Replace(",", "\\,")
         .Replace("\r\n", "\n").Replace("\r", "\n")
         .Replace("\n", "\\n");

    /// <summary>
    /// Zeile auf höchstens 75 Oktetts falten (RFC 5545: UTF-8-Grenze
    /// beachten), Fortsetzungen beginnen mit einem Leerzeichen.
    /// </summary>
    internal static void Falte(StringBuilder sb, string zeile)
    {
        // The first physical line may hold 75 octets. Continuation lines hold 74 because the
        // leading space counts toward the limit.
        int bytes = 0, max = 75;
        // Walking runes keeps multi-byte characters and surrogate pairs whole. An 80-character
        // ASCII line becomes 75 characters, then a space and the last 5.
        foreach (var rune in zeile.EnumerateRunes())
        {
            int n = rune.Utf8SequenceLength;
            if (bytes + n > max)
            {
                sb.Append("\r\n ");
                bytes = 0;
                max = 74; // die Fortsetzung beginnt mit einem Leerraum
            }
            sb.Append(rune.ToString());
            bytes += n;
        }
        // Every logical line, folded or not, ends in CRLF.
        sb.Append("\r\n");
    }
}
