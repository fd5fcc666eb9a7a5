/*
 * Turns a validated recurrence template into a lazy series of appointment dates and into three
 * text forms. The constructor normalizes its input: only weekly series keep weekdays and only
 * monthly series keep a month rule. Equals, Speicherform and Regel rely on that normalized state.
 * Vorkommen pulls ascending candidates from Roh and stops them at Bis or Anzahl; with neither end
 * set, only the step and year caps in Roh end the series. Speicherform and Lies form the stored
 * round trip, Regel builds the calendar-standard rule, and Beschreibung with MonatsTag builds the
 * readable text, all from the same start date.
 */
namespace Gewerbe.Core.Termine;

/// <summary>
/// Die Vorlage einer wiederkehrenden Terminreihe.
/// </summary>
public sealed record Wiederholung
{
    /// <summary>
    /// Caps the loop steps in Roh so that a series with neither Bis nor Anzahl still ends; a daily
    /// series without an end yields at most 50,000 dates, and a weekly one covers at most that many
    /// weeks.
    /// </summary>
    private const int MaxSchritte = 50_000;

    /// <summary>Vor der Anlage der Termine wird geprüft, ob Abstand, Ende und Anzahl stimmen.</summary>
    /// <exception cref="Allgemein.GeschaeftsregelException">Wenn Abstand oder Ende keinen Sinn ergeben.</exception>
    public Wiederholung(Frequenz frequenz, int intervall = 1, IEnumerable<DayOfWeek>? wochentage = null,
        MonatsRegel monatsRegel = MonatsRegel.AmTag, DateOnly? bis = null, int? anzahl = null)
    {
        if (intervall is < 1 or > 999)
        {
            throw new Allgemein.GeschaeftsregelException("Der Abstand der Wiederholung muss zwischen 1 und 999 liegen.");
        }

        // A null Anzahl passes this check because neither relational pattern matches null; only a
        // count that is actually given must lie in 1..999.
        if (anzahl is < 1 or > 999)
        {
            throw new Allgemein.GeschaeftsregelException("Die Anzahl der Termine muss zwischen 1 und 999 liegen.");
        }

        // Only one end may be given; both null is valid and leaves the series open.
        if (bis is not null && anzahl is not null)
        {
            throw new Allgemein.GeschaeftsregelException("Bitte entweder ein Enddatum oder eine Anzahl angeben.");
        }

        Frequenz = frequenz;
        Intervall = intervall;
        // Weekdays are deduplicated, sorted Monday first and dropped for every other frequency, so
        // equality and BYDAY output depend neither on input order nor on stray days.
        Wochentage = frequenz == Frequenz.Woechentlich && wochentage is not null
            ? wochentage.Distinct().OrderBy(Montagsindex).ToList() : [];
        // Non-monthly series always get AmTag, so no X-MONAT part is written for them and
        // otherwise equal rules compare equal.
        MonatsRegel = frequenz == Frequenz.Monatlich ? monatsRegel : MonatsRegel.AmTag;
        Bis = bis;
        Anzahl = anzahl;
    }

    /// <summary>Wie oft sich die Reihe wiederholt.</summary>
    public Frequenz Frequenz { get; }

    /// <summary>Der Abstand zwischen zwei Wiederholungen.</summary>
    public int Intervall { get; }

    /// <summary>Die Wochentage, an denen sich die Reihe wiederholt.</summary>
    public IReadOnlyList<DayOfWeek> Wochentage { get; }

    /// <summary>Wie es im Monat weitergeht – am gleichen Tag, am gleichen Wochentag oder am letzten Wochentag.</summary>
    public MonatsRegel MonatsRegel { get; }

    /// <summary>Das letzte Datum, das noch angelegt wird.</summary>
    public DateOnly? Bis { get; }

    /// <summary>Die Anzahl der angelegten Termine.</summary>
    public int? Anzahl { get; }

    /// <summary>
    /// Replaces the record's synthesized equality, which would compare the weekday lists by
    /// reference; SequenceEqual is enough because the constructor fixes their order.
    /// </summary>
    public bool Equals(Wiederholung? o) =>
        o is not null && Frequenz == o.Frequenz && Intervall == o.Intervall
        && Wochentage.SequenceEqual(o.Wochentage) && MonatsRegel == o.MonatsRegel
        && Bis == o.Bis && Anzahl == o.Anzahl;

    /// <summary>
    /// Hashes only the weekday count, which stays consistent with Equals because equal sequences
    /// always have equal counts.
    /// </summary>
    public override int GetHashCode() =>
        HashCode.Combine(Frequenz, Intervall, Wochentage.Count, MonatsRegel, Bis, Anzahl);

    /// <summary>Die gleiche Wiederholung mit einem neuen Ende – ein Datum oder eine Anzahl.</summary>
    public Wiederholung MitEnde(DateOnly? bis, int? anzahl) =>
        new(Frequenz, Intervall, Wochentage, MonatsRegel, bis, anzahl);

    /// <summary>
    /// Die Wochentage samt dem Wochentag des Beginns, ab Montag sortiert.
    /// </summary>
    public IReadOnlyList<DayOfWeek> TageFuer(DateOnly beginn) =>
        [.. Wochentage.Append(beginn.DayOfWeek).Distinct().OrderBy(Montagsindex)];

    /// <summary>Die Termine, die aus der Wiederholung entstehen – den Beginn mit eingereiht.</summary>
    public IEnumerable<DateOnly> Vorkommen(DateOnly beginn)
    {
        // Counts the dates yielded so far; because the check comes before the increment, Anzahl 3
        // stops right before a fourth date.
        var anzahl = 0;
        foreach (var datum in Roh(beginn))
        {
            // Bis is inclusive, so a date equal to it is still yielded. Breaking is correct
            // because Roh yields ascending dates, and the lazy loop never runs Roh's later steps.
            if (Bis is { } bis && datum > bis)
            {
                break;
            }

            if (Anzahl is { } grenze && anzahl >= grenze)
            {
                break;
            }

            anzahl++;
            yield return datum;
        }
    }

    /// <summary>
    /// Yields candidate dates in ascending order starting at beginn, with no end check of its own.
    /// Each branch is bounded by MaxSchritte, and every branch also stops after year 9000.
    /// </summary>
    private IEnumerable<DateOnly> Roh(DateOnly beginn)
    {
        switch (Frequenz)
        {
            case Frequenz.Taeglich:
                for (var schritt = 0; schritt < MaxSchritte; schritt++)
                {
                    // Step n lands n times Intervall days after beginn; for example, Intervall 3
                    // gives offsets 0, 3, 6 and so on.
                    var datum = beginn.AddDays(schritt * Intervall);
                    if (datum.Year > 9000)
                    {
                        break;
                    }

                    yield return datum;
                }

                break;

            case Frequenz.Woechentlich:
                // Includes beginn's own weekday, so the start date is always part of the series.
                var tage = TageFuer(beginn);
                // This is the Monday of beginn's week; stepping from it keeps all the chosen days
                // of one week together and in order.
                var montag = beginn.AddDays(-Montagsindex(beginn.DayOfWeek));
                for (var schritt = 0; schritt < MaxSchritte; schritt++)
                {
                    // Weeks advance by 7 times Intervall days; with Intervall 2, every other week
                    // is skipped.
                    var wochenbeginn = montag.AddDays(7 * schritt * Intervall);
                    if (wochenbeginn.Year > 9000)
                    {
                        break;
                    }

                    foreach (var tag in tage)
                    {
                        var datum = wochenbeginn.AddDays(Montagsindex(tag));
                        // Drops days of the first week that lie before beginn; for example, the
                        // Monday when a Monday-and-Friday series starts on a Wednesday.
                        if (datum >= beginn)
                        {
                            yield return datum;
                        }
                    }
                }

                break;

            case Frequenz.Monatlich:
                // Months are counted from the first of the month, so AddMonths never has to
                // shorten a day; the actual day is chosen for each month below.
                var ersterMonat = new DateOnly(beginn.Year, beginn.Month, 1);
                // Gives which occurrence of its weekday beginn is within its month: days 1 to 7
                // give 1, day 15 gives 3, and days 29 to 31 give 5.
                var wocheImMonat = (beginn.Day - 1) / 7 + 1;
                for (var schritt = 0; schritt < MaxSchritte; schritt++)
                {
                    var monat = ersterMonat.AddMonths(schritt * Intervall);
                    // Keeps later month arithmetic far below DateOnly's last year, 9999.
                    if (monat.Year > 9000)
                    {
                        break;
                    }

                    // AmWochentag yields null in a month without a fifth such weekday. AmTag
                    // clamps the day, so a series starting on the 31st falls on the 30th in April
                    // and on the last day of February.
                    var datum = MonatsRegel switch
                    {
                        MonatsRegel.AmWochentag => NterWochentag(monat, beginn.DayOfWeek, wocheImMonat),
                        MonatsRegel.AmLetztenWochentag => (DateOnly?)LetzterWochentag(monat, beginn.DayOfWeek),
                        _ => new DateOnly(monat.Year, monat.Month, Math.Min(beginn.Day, DateTime.DaysInMonth(monat.Year, monat.Month)))
                    };
                    // Skips nulls and any date before beginn.
                    if (datum is { } a && a >= beginn)
                    {
                        yield return a;
                    }
                }

                break;

            case Frequenz.Jaehrlich:
                for (var schritt = 0; schritt < MaxSchritte; schritt++)
                {
                    var jahr = beginn.Year + (schritt * Intervall);
                    if (jahr > 9000)
                    {
                        break;
                    }

                    // The day is clamped to the month's length, so a series starting on 29
                    // February falls on 28 February in non-leap years.
                    yield return new DateOnly(jahr, beginn.Month, Math.Min(beginn.Day, DateTime.DaysInMonth(jahr, beginn.Month)));
                }

                break;
        }
    }

    /// <summary>Der n-te Wochentag eines Monats – mit n = 5 der letzte, wenn der Monat fünf davon hat.</summary>
    public static DateOnly? NterWochentag(DateOnly monat, DayOfWeek tag, int n)
    {
        var erster = new DateOnly(monat.Year, monat.Month, 1);
        // The modulo gives the days from the 1st to the first such weekday, and then n−1 whole
        // weeks are added. Example: a month starting on Thursday, with tag Saturday and n 2, gives
        // (6−4+7)%7 = 2, plus 7, which is the 10th.
        var datum = erster.AddDays(((int)tag - (int)erster.DayOfWeek + 7) % 7 + (7 * (n - 1)));
        // A result in the next month means this month has fewer than n such weekdays, as with n 5
        // in most months.
        return datum.Month != monat.Month ? null : datum;
    }

    /// <summary>Der letzte Wochentag eines Monats.</summary>
    public static DateOnly LetzterWochentag(DateOnly monat, DayOfWeek tag)
    {
        var letzter = new DateOnly(monat.Year, monat.Month, DateTime.DaysInMonth(monat.Year, monat.Month));
        // Steps back from the month's last day to the wanted weekday. Example: if the last day is
        // a Tuesday and tag is Friday, (2−5+7)%7 = 4 days back.
        return letzter.AddDays(-(((int)letzter.DayOfWeek - (int)tag + 7) % 7));
    }

    /// <summary>Ob das Datum in den letzten sieben Tagen des Monats liegt.</summary>
    public static bool InLetzterWoche(DateOnly d) => d.AddDays(7).Month != d.Month;

    /// <summary>Der Index eines Wochentags, wenn die Woche am Montag beginnt.</summary>
    public static int Montagsindex(DayOfWeek t) => ((int)t + 6) % 7;

    /// <summary>
    /// Die Regel in der Form, in der sie gespeichert wird.
    /// </summary>
    public string Speicherform()
    {
        // FREQ is always the first part; Regel relies on that position.
        var teile = new List<string>
        {
            "FREQ=" + Frequenz switch
            {
                Frequenz.Taeglich => "DAILY", Frequenz.Woechentlich => "WEEKLY",
                Frequenz.Monatlich => "MONTHLY", _ => "YEARLY"
            }
        };
        if (Intervall > 1)
        {
            teile.Add($"INTERVAL={Intervall}");
        }

        // Only the explicit weekdays are written, not beginn's, so Lies restores an equal value.
        if (Wochentage.Count > 0)
        {
            teile.Add("BYDAY=" + string.Join(',', Wochentage.Select(Kuerzel)));
        }

        if (MonatsRegel != MonatsRegel.AmTag)
        {
            // X-MONAT belongs to the stored form only; Regel never writes it.
            teile.Add("X-MONAT=" + (MonatsRegel == MonatsRegel.AmWochentag ? "WOCHENTAG" : "LETZTER"));
        }

        if (Bis is { } bis)
        {
            // Only the date is stored; Lies reads back exactly the first eight characters.
            teile.Add($"UNTIL={bis:yyyyMMdd}");
        }

        if (Anzahl is { } anzahl)
        {
            teile.Add($"COUNT={anzahl}");
        }

        return string.Join(';', teile);
    }

    /// <summary>Liest die gespeicherte Regel wieder; unbekannte Teile werden verworfen.</summary>
    public static Wiederholung Lies(string text)
    {
        // Parts without '=' are dropped, and keys and values are trimmed and upper-cased, so
        // "freq=weekly" is read as well. A key given twice makes ToDictionary throw
        // ArgumentException.
        Dictionary<string, string> teile = text.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(static t => t.Split('=', 2))
            .Where(static t => t.Length == 2)
            .ToDictionary(static t => t[0].Trim().ToUpperInvariant(), static t => t[1].Trim().ToUpperInvariant());

        // A missing or unknown FREQ throws FormatException, and so does an empty text.
        var frequenz = teile.GetValueOrDefault("FREQ") switch
        {
            "DAILY" => Frequenz.Taeglich,
            "WEEKLY" => Frequenz.Woechentlich,
            "MONTHLY" => Frequenz.Monatlich,
            "YEARLY" => Frequenz.Jaehrlich,
            var v => throw new FormatException($"Unbekannte Wiederholung „{v}“.")
        };
        // Non-numeric values throw from int.Parse; numbers out of range are refused later by the
        // constructor with GeschaeftsregelException.
        var intervall = teile.TryGetValue("INTERVAL", out var i) ? int.Parse(i, System.Globalization.CultureInfo.InvariantCulture) : 1;
        // Tag reads only the last two letters, so ordinal forms such as 2SA or -1SU give just the
        // weekday.
        var wochentage = teile.TryGetValue("BYDAY", out var w) ? w.Split(',').Select(Tag).ToList() : null;
        var monatsRegel = teile.GetValueOrDefault("X-MONAT") switch
        {
            "WOCHENTAG" => MonatsRegel.AmWochentag,
            "LETZTER" => MonatsRegel.AmLetztenWochentag,
            _ => MonatsRegel.AmTag
        };

        // Everything passes through the constructor again, so UNTIL together with COUNT is refused
        // and the weekdays are re-sorted. Because UNTIL is cut to eight characters, a date-time
        // value is read as its date.
        return new Wiederholung(
            frequenz, intervall, wochentage, monatsRegel,
            teile.TryGetValue("UNTIL", out var b) ? DateOnly.ParseExact(b[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) : null,
            teile.TryGetValue("COUNT", out var ende) ? int.Parse(ende, System.Globalization.CultureInfo.InvariantCulture) : null);
    }

    /// <summary>
    /// Die RFC-5545-Regel der Reihe, die am angegebenen Tag beginnt.
    /// </summary>
    public string Regel(DateOnly beginn, Func<DateOnly, string>? untilUtc = null)
    {
        // Takes the FREQ part of Speicherform, which is always first.
        var teile = new List<string> { Speicherform().Split(';')[0] };
        if (Intervall > 1)
        {
            teile.Add($"INTERVAL={Intervall}");
        }

        switch (Frequenz)
        {
            case Frequenz.Woechentlich:
                var tage = TageFuer(beginn);
                // A single day is beginn's own weekday, which a calendar takes from the start
                // date, so BYDAY is written only for two or more days.
                if (tage.Count > 1)
                {
                    teile.Add("BYDAY=" + string.Join(',', tage.Select(Kuerzel)));
                }

                break;

            case Frequenz.Monatlich:
                if (MonatsRegel == MonatsRegel.AmWochentag)
                {
                    // The ordinal weekday comes from beginn; for example, the 15th falling on a
                    // Saturday gives BYDAY=3SA.
                    teile.Add($"BYDAY={(beginn.Day - 1) / 7 + 1}{Kuerzel(beginn.DayOfWeek)}");
                }
                else if (MonatsRegel == MonatsRegel.AmLetztenWochentag)
                {
                    // -1 selects the last such weekday of each month.
                    teile.Add("BYDAY=-1" + Kuerzel(beginn.DayOfWeek));
                }
                else if (beginn.Day == 31)
                {
                    // -1 selects the last day of every month, which matches the clamping in Roh.
                    teile.Add("BYMONTHDAY=-1");
                }
                else if (beginn.Day > 28)
                {
                    // Nicht jeder Monat hat diesen Tag; BYSETPOS nimmt den letzten vorhandenen.
                    teile.Add("BYMONTHDAY=" + string.Join(',', Enumerable.Range(28, beginn.Day - 27)));
                    // For a series starting on the 30th, the list above is 28,29,30, and the last
                    // of these that a month has is taken: the 30th, or the 28th or 29th in
                    // February.
                    teile.Add("BYSETPOS=-1");
                }

                break;

            case Frequenz.Jaehrlich:
                // A series starting on a leap day picks the 29th where it exists and the 28th
                // otherwise, as Roh does.
                if (beginn is { Month: 2, Day: 29 })
                {
                    teile.Add("BYMONTH=2");
                    teile.Add("BYMONTHDAY=28,29");
                    teile.Add("BYSETPOS=-1");
                }

                break;
        }

        if (Bis is { } bis)
        {
            // untilUtc lets the caller format UNTIL, for example as a date-time; without it, only
            // the plain date is written.
            teile.Add("UNTIL=" + (untilUtc?.Invoke(bis) ?? bis.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture)));
        }

        if (Anzahl is { } anzahl)
        {
            teile.Add($"COUNT={anzahl}");
        }

        return string.Join(';', teile);
    }

    /// <summary>
    /// Sunday is handled by the default branch.
    /// </summary>
    private static string Kuerzel(DayOfWeek t) => t switch
    {
        DayOfWeek.Monday => "MO",
        DayOfWeek.Tuesday => "TU",
        DayOfWeek.Wednesday => "WE",
        DayOfWeek.Thursday => "TH",
        DayOfWeek.Friday => "FR",
        DayOfWeek.Saturday => "SA",
        _                    => "SU"
    };

    /// <summary>
    /// A string shorter than two characters throws from the range before the switch; an unknown
    /// code throws FormatException.
    /// </summary>
    private static DayOfWeek Tag(string k) => k.Trim()[^2..] switch
    {
        "MO" => DayOfWeek.Monday,
        "TU" => DayOfWeek.Tuesday,
        "WE" => DayOfWeek.Wednesday,
        "TH" => DayOfWeek.Thursday,
        "FR" => DayOfWeek.Friday,
        "SA" => DayOfWeek.Saturday,
        "SU" => DayOfWeek.Sunday,
        _    => throw new FormatException($"Unbekannter Wochentag „{k}“.")
    };

    /// <summary>„Wöchentlich am Mittwoch“, „Monatlich am 2. Samstag“ – so wird die Wiederkehr erzählt.</summary>
    public string Beschreibung(DateOnly beginn)
    {
        // Day and month names come from the culture in Allgemein.Geld.De.
        var de = Allgemein.Geld.De;
        // The weekly text also names beginn's weekday: Wochentage Friday with a Wednesday start
        // reads "Wöchentlich am Mittwoch und Freitag" in a German culture. The yearly text shows
        // beginn's day and month.
        var text = Frequenz switch
        {
            Frequenz.Taeglich =>
                Intervall == 1 ? "Täglich" : $"Alle {Intervall} Tage",
            Frequenz.Woechentlich =>
                (Intervall == 1 ? "Wöchentlich" : $"Alle {Intervall} Wochen") + " am "
                + Aufzaehlung(TageFuer(beginn).Select(t => de.DateTimeFormat.GetDayName(t)).ToList()),
            Frequenz.Monatlich =>
                (Intervall == 1 ? "Monatlich" : $"Alle {Intervall} Monate") + " am " + MonatsTag(beginn),
            _ =>
                (Intervall == 1 ? "Jährlich" : $"Alle {Intervall} Jahre") + " am "
                + beginn.ToString("d. MMMM", de)
        };

        if (Bis is { } bis)
        {
            text += ", bis " + Allgemein.Geld.FormatDatum(bis);
        }

        if (Anzahl is { } anzahl)
        {
            // A count of 1 reads ", einmal", and 3 reads ", 3-mal".
            text += anzahl == 1 ? ", einmal" : $", {anzahl}-mal";
        }

        return text;
    }

    /// <summary>Der Tag der Wiederholung im Monatsrhythmus.</summary>
    public string MonatsTag(DateOnly beginn) => MonatsRegel switch
    {
        MonatsRegel.AmWochentag => $"{(beginn.Day - 1) / 7 + 1}. {Allgemein.Geld.De.DateTimeFormat.GetDayName(beginn.DayOfWeek)}",
        MonatsRegel.AmLetztenWochentag => $"letzten {Allgemein.Geld.De.DateTimeFormat.GetDayName(beginn.DayOfWeek)}",
        _ => $"{beginn.Day}."
    };

    /// <summary>
    /// Joins all names but the last with commas and adds the last with "und": three names give "A,
    /// B und C", a single name is returned as it is, and no names give an empty string.
    /// </summary>
    private static string Aufzaehlung(IReadOnlyList<string> teile) => teile.Count > 1
        ? string.Join(", ", teile.Take(teile.Count - 1)) + " und " + teile[^1] : string.Concat(teile);
};
