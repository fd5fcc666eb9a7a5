/*
 * Models one appointment that is either a single date or a repeating series, stored as a rule
 * string, a separate list of struck-out days and a boundary up to which occurrences count as done.
 * The constructor and later edits both go through Setze, which runs Pruefe before changing any
 * field and then normalises the values. The constructor also reports an event to the customer's
 * timeline when a customer is set. Occurrence queries rebuild the rule and the struck-out set from
 * their strings on every call and walk the rule's days from Datum. Per-day actions change only
 * ErledigtBis, Ausnahmen or Regel.
 */
using System.Globalization;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Core.Termine;

/// <summary>
/// Ein Termin, etwas Zeitabhängiges, das auf den Gewerbetag gehört: eine Sitzung, eine
/// Erinnerung, eine Rechnungsstellung. Gehört er zu einem Kunden, erscheint er dort an
/// seiner Zeitlinie.
///
/// Ein Termin kann sich wiederholen (<see cref="Wiederholung"/>). Eine Serie ist ein Termin,
/// ihre Tage ergeben sich aus der Regel (<c>Regel</c>) ab dem Datum. Was man an einem einzelnen
/// Tag tut (<see cref="Erledigen"/>, <see cref="NimmAus"/>), betrifft ein Vorkommen; die Serie
/// selbst ändert man über <see cref="Setze"/>.
/// </summary>
public sealed class Termin : Entitaet
{
    public string Titel { get; private set; } = "";

    /// <summary>
    /// Leaves every field at its default and skips Pruefe, so an instance made this way has not
    /// passed the input rules and reports no event.
    /// </summary>
    private Termin() { }

    /// <summary>
    /// Legt einen Termin an. Gehört er zu einem Kunden, erscheint er dort an der Zeitlinie.
    /// </summary>
    public Termin(TerminDaten daten)
    {
        // Setze runs first so that invalid input throws before any event is reported, and so the
        // event text uses the trimmed title and the normalised fields.
        Setze(daten);
        // Only appointments with a customer report an event; a repeating one adds the rule's
        // description in brackets after the title.
        if (KundeId is { } k)
            Melde(new KundenEreignis(k, EreignisTyp.TerminAngelegt,
                $"{Bezeichnung(Art)} am {Geld.FormatDatum(Datum)}: {Titel}" +
                (Wiederholung is { } w ? " (" + w.Beschreibung(Datum) + ")" : ""),
                Notiz, "Termin", Id));
    }

    /// <summary>
    /// Datum und, falls vorhanden, Uhrzeit des Termins. Ohne Uhrzeit ist der Termin ganztägig.
    /// </summary>
    public DateOnly Datum { get; private set; }            // Tag des ersten Termins
    /// <summary>
    /// A null start time makes the appointment all-day, and Setze then also drops any end time.
    /// </summary>
    public TimeOnly? Uhrzeit { get; private set; }
    /// <summary>
    /// Stored only when it differs from Datum, so an end date equal to the start is held as null
    /// and DauerTage stays 0.
    /// </summary>
    public DateOnly? BisDatum { get; private set; }        // bis zu diesem Tag eintragen
    public TimeOnly? BisUhrzeit { get; private set; }      // bis zu dieser Uhrzeit
    public string? Notiz { get; private set; }
    public string? Ort { get; private set; }                    // wo der Termin stattfindet (frei)
    public TerminArt Art { get; private set; }
    public Guid? KundeId { get; private set; }
    public Guid? AnliegenId { get; private set; }
    /// <summary>
    /// Used only for single appointments; for a series, IstErledigt reads ErledigtBis instead.
    /// </summary>
    public bool Erledigt { get; private set; }
    /// <summary>Wann er erledigt wurde (nur bei einem einzelnen Termin, nicht bei einer Serie).</summary>
    public DateOnly? ErledigtAm { get; private set; }

    // Die Wiederholung als Regel in ihrer Speicherform. Gestrichene Tage und erledigte Vorkommen
    // stehen getrennt davon und bleiben stehen, wenn die Regel wechselt.
    public string? Regel { get; private set; }
    /// <summary>
    /// AusnahmeDaten parses this on every access and NimmAus rewrites it in sorted order without
    /// duplicates.
    /// </summary>
    public string? Ausnahmen { get; private set; }  // yyyy-MM-dd;..., einzelne gestrichene Tage
    /// <summary>
    /// Only ever moved forward by Erledigen; Wiedereroeffnen moves it back or clears it.
    /// </summary>
    public DateOnly? ErledigtBis { get; private set; }  // alle Vorkommen bis hierhin sind erledigt

    /// <summary>
    /// Parsed anew from Regel on each access, which is why the methods below copy it into a local
    /// before looping.
    /// </summary>
    public Wiederholung? Wiederholung => Regel is { } r ? Termine.Wiederholung.Lies(r) : null;
    public bool IstSerie => Regel is not null;

    public bool Ganztaegig => Uhrzeit is null;

    /// <summary>Wie viele Tage ein Vorkommen über seinen ersten Tag hinaus dauert (ohne Enddatum: 0).</summary>
    public int DauerTage => (BisDatum ?? Datum).DayNumber - Datum.DayNumber;

    /// <summary>
    /// A null or empty string gives an empty set. Each entry must match the format exactly, or
    /// ParseExact throws a FormatException.
    /// </summary>
    public IReadOnlySet<DateOnly> AusnahmeDaten =>
        (Ausnahmen ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => DateOnly.ParseExact(t, "yyyy-MM-dd", CultureInfo.InvariantCulture)).ToHashSet();

    /// <summary>
    /// Die bearbeitbaren Felder, zur Bearbeitung oder zum Kopieren des Termins. Identität und
    /// abgehakte Vorkommen gehören nicht dazu.
    /// </summary>
    public TerminDaten Daten => new(Datum, Uhrzeit, Titel, Notiz, Art,
        KundeId, AnliegenId, BisUhrzeit, BisDatum, Ort, Wiederholung);

    /// <summary>
    /// Ändert die Felder. Fällt die Wiederholung weg, gehen auch Streichungen und Erledigungen
    /// der Serie.
    /// </summary>
    public void Setze(TerminDaten d)
    {
        // Validation comes before any assignment, so rejected input leaves the appointment exactly
        // as it was.
        Pruefe(d);
        Datum = d.Datum;
        Uhrzeit = d.Uhrzeit;
        // For example, a start on day 10 with an end on day 10 stores null, while an end on day 12
        // stores day 12 and gives DauerTage 2.
        BisDatum = d.BisDatum is { } b && b != d.Datum ? b : null;
        // An end time is kept only together with a start time, which matches the check in Pruefe.
        BisUhrzeit = d.Uhrzeit is null ? null : d.BisUhrzeit;
        Titel = d.Titel.Trim();
        Notiz = string.IsNullOrWhiteSpace(d.Notiz) ? null : d.Notiz.Trim();
        Ort = string.IsNullOrWhiteSpace(d.Ort) ? null : d.Ort.Trim();
        Art = d.Art;
        KundeId = d.KundeId;
        AnliegenId = d.AnliegenId;
        var r = d.Wiederholung?.Speicherform();
        // The storage forms are compared, so saving an unchanged rule keeps everything. A changed
        // rule keeps the struck days and the done boundary, and only removing the rule clears
        // them.
        if (r != Regel) { Regel = r; if (r is null) { Ausnahmen = null; ErledigtBis = null; } }
    }

    /// <summary>Die Regeln der Termineingabe, die mehr sind als die Einzelfelder.</summary>
    public static void Pruefe(TerminDaten d)
    {
        if (string.IsNullOrWhiteSpace(d.Titel))
            throw new GeschaeftsregelException("Bitte einen Titel für den Termin angeben.");
        if (d.Art == TerminArt.RechnungStellen && d.KundeId is null)
            throw new GeschaeftsregelException("Für „Rechnung stellen“ bitte einen Kunden wählen.");
        // Regelmäßige Rechnungen laufen über einen Vertrag, nicht über eine Terminserie.
        if (d.Art == TerminArt.RechnungStellen && d.Wiederholung is not null)
            throw new GeschaeftsregelException(
                "Für regelmäßige Rechnungen bitte einen Vertrag (wiederkehrende Rechnung) anlegen – " +
                "die Rechnungstermine entstehen dann automatisch.");
        if (d.Uhrzeit is null && d.BisUhrzeit is not null)
            throw new GeschaeftsregelException("Ein Ende mit Uhrzeit braucht auch eine Uhrzeit für den Beginn.");
        // An end date equal to the start date counts as no end date, the same normalisation Setze
        // applies.
        var bis = d.BisDatum is { } x && x != d.Datum ? (DateOnly?)x : null;
        if (bis is not null && bis.Value < d.Datum)
            throw new GeschaeftsregelException("Das Ende liegt vor dem Beginn.");
        // On a single day the end time must be strictly after the start, so 10:00 to 10:00 is
        // rejected. Across several days, 22:00 to 06:00 is allowed.
        if (bis is null && d.Uhrzeit is { } von && d.BisUhrzeit is { } zu && zu <= von)
            throw new GeschaeftsregelException("Das Ende liegt vor dem Beginn.");
        // A rule ending on the first day itself is accepted; only an end before it is rejected.
        if (d.Wiederholung?.Bis is { } ende && ende < d.Datum)
            throw new GeschaeftsregelException("Die Wiederholung endet vor dem ersten Termin.");
    }

    /// <summary>
    /// Die Vorkommen, die irgendeinen Tag zwischen <paramref name="von"/> und <paramref name="bis"/>
    /// berühren. Bei einer Serie: ihre Tage in dem Zeitraum, ohne die Streichungen. Ein Termin
    /// über mehrere Tage gehört dazu, sobald einer seiner Tage im Zeitraum liegt; geliefert wird
    /// sein erster Tag.
    /// </summary>
    public IEnumerable<DateOnly> Vorkommen(DateOnly von, DateOnly bis)
    {
        if (Wiederholung is not { } w)
        {
            // A single appointment counts if it starts by bis and its last day reaches von. With a
            // start on day 10 and DauerTage 2, a window of day 11 alone still yields day 10.
            if (Datum <= bis && Datum.AddDays(DauerTage) >= von) yield return Datum;
            yield break;
        }
        var dauer = DauerTage;
        var aus = AusnahmeDaten;
        foreach (var d in w.Vorkommen(Datum))
        {
            // Die Regel liefert die Lauftage; ein Vorkommen, das ins Zeitfenster hineinreicht,
            // gehört dazu, auch wenn es sein Datum am Tag davor hat.
            if (d > bis) break;
            // With a duration of 2, an occurrence on day 8 reaches day 10, so it is kept for a
            // window starting on day 10.
            if (d.AddDays(dauer) < von) continue;
            // Struck days are left out here, but AnzahlVor still counts them.
            if (aus.Contains(d)) continue;
            yield return d;
        }
    }

    /// <summary>Beginnt an diesem Tag ein Vorkommen des Termins?</summary>
    public bool IstVorkommen(DateOnly tag) => Vorkommen(tag, tag).Contains(tag);

    /// <summary>
    /// Das erste Vorkommen, das an oder nach <paramref name="ab"/> beginnt, sonst null. Die obere
    /// Grenze der Suche lässt Platz für die Dauer, damit das Datum gültig bleibt.
    /// </summary>
    public DateOnly? NaechstesVorkommen(DateOnly ab) => Vorkommen(ab, DateOnly.MaxValue.AddDays(-DauerTage - 1))
        .Where(d => d >= ab).Select(d => (DateOnly?)d).FirstOrDefault();

    /// <summary>Erledigt? Bei einer Serie: dieses Vorkommen ist vor der Erledigungsgrenze.</summary>
    public bool IstErledigt(DateOnly vorkommen) => IstSerie
        ? ErledigtBis is { } b && vorkommen <= b
        : Erledigt;

    /// <summary>
    /// Hakt ab. Bei einer Serie gilt das Abhaken einem Vorkommen (ohne Angabe dem von heute);
    /// alle Vorkommen bis dahin gelten dann als erledigt.
    /// </summary>
    public void Erledigen(DateOnly heute, DateOnly? vorkommen = null)
    {
        if (IstSerie)
        {
            var v = vorkommen ?? heute;
            // The boundary only moves forward. With ErledigtBis at day 20, ticking off day 15
            // changes nothing, while ticking off day 25 makes every occurrence up to day 25 done.
            if (ErledigtBis is null || v > ErledigtBis) ErledigtBis = v;
            return;
        }
        Erledigt = true;
        ErledigtAm = heute;
    }

    public void Wiedereroeffnen(DateOnly? vorkommen = null)
    {
        if (IstSerie)
        {
            // Die Erledigung endet vor dem wiedereröffneten Vorkommen.
            var von = vorkommen ?? Datum;
            // With a first day of 1 and a boundary of 20, reopening day 15 sets the boundary to
            // 14. Reopening at or before the first day, or with no day given, clears it. A day
            // after the boundary changes nothing.
            if (ErledigtBis is { } b && b >= von) ErledigtBis = von > Datum ? von.AddDays(-1) : null;
            return;
        }
        Erledigt = false;
        ErledigtAm = null;
    }

    /// <summary>
    /// Streicht ein einzelnes Vorkommen einer Serie. Liefert, ob es überhaupt noch Vorkommen
    /// gibt; falls nicht, ist das Löschen der Serie die bessere Form.
    /// </summary>
    public bool NimmAus(DateOnly vorkommen)
    {
        // A single appointment has no exception list, so striking one of its days is refused.
        if (!IstSerie) throw new InvalidOperationException("Nur Termine einer Serie lassen sich einzeln streichen.");
        // Striking the same day twice stores it only once. Whether the day is actually one of the
        // rule's days is not checked.
        var aus = AusnahmeDaten.Append(vorkommen).Distinct().Order();
        Ausnahmen = string.Join(";", aus.Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        // Evaluated after the new strike, so false means every occurrence of the series is now
        // struck out.
        return HatVorkommen;
    }

    /// <summary>
    /// Beendet eine Serie vor <paramref name="vorkommen"/>: die Regel endet am Vortag, was davor
    /// liegt, bleibt erhalten (<see cref="NimmAus"/> dagegen streicht nur diesen einen Tag).
    /// Liefert, ob es noch Vorkommen gibt; liegt das Vorkommen nicht nach dem Beginn, bleibt
    /// alles, wie es ist, und die Antwort ist false.
    /// </summary>
    public bool BeendeVor(DateOnly vorkommen)
    {
        if (Wiederholung is not { } w)
            throw new InvalidOperationException("Nur eine Serie lässt sich beenden.");
        // A day at or before the first occurrence leaves nothing to keep, so the rule stays as it
        // is.
        if (vorkommen <= Datum) return false;              // nichts mehr zu kappen: löschen ist das
        var ende = vorkommen.AddDays(-1);
        // The && conditions bind first: no change is needed if the rule's end date is already on
        // or before the new end, or if a count-limited rule's last day falls there.
        if (w.Bis is { } b && b <= ende || w.Anzahl is not null && w.Vorkommen(Datum).Last() <= ende)
            return HatVorkommen;  // die Regel endet schon von selbst vorher, nichts zu begrenzen
        // The rule is replaced by one ending the day before the given occurrence; day 15 gives an
        // end on day 14. Stored strikes and the done boundary stay as they are.
        Regel = w.MitEnde(ende, null).Speicherform();
        return HatVorkommen;
    }

    /// <summary>
    /// Übernimmt von der bisherigen Serie <paramref name="alt"/> die Streichungen und die
    /// Erledigung ab <paramref name="ab"/>. Nur für Serien.
    /// </summary>
    public void UebernimmSerienstand(Termin alt, DateOnly ab)
    {
        // For a single appointment there is no series state, so nothing is copied.
        if (!IstSerie) return;
        // Only strikes on or after ab are copied, in sorted order. If none remain, the field
        // becomes null rather than an empty string.
        Ausnahmen = alt.AusnahmeDaten.Where(d => d >= ab) is { } liste && liste.Any()
            ? string.Join(";", liste.Order().Select(d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)))
            : null;
        // The old boundary is copied only if it reaches ab; a boundary ending before ab is
        // dropped.
        ErledigtBis = alt.ErledigtBis is { } b && b >= ab ? b : null;
    }

    /// <summary>
    /// Wie viele Vorkommen eine Serie vor <paramref name="tag"/> hat, Streichungen mitgezählt.
    /// 0 bei einem einzelnen Termin.
    /// </summary>
    public int AnzahlVor(DateOnly tag) => Wiederholung is { } w
        ? w.Vorkommen(Datum).TakeWhile(d => d < tag).Count() : 0;

    /// <summary>
    /// Gibt es irgendein Vorkommen? Bei einer Serie: ein Tag der Lauffolge ist nicht gestrichen.
    /// Ein einzelner Termin hat immer eines.
    /// </summary>
    public bool HatVorkommen
    {
        get
        {
            if (Wiederholung is not { } w) return true;
            var aus = AusnahmeDaten;
            // Among the first n+1 rule days at most n can be struck, so checking that many is
            // enough. With 2 struck days, 3 days are checked. If the rule yields fewer days and
            // all are struck, the result is false.
            return w.Vorkommen(Datum).Take(aus.Count + 1).Any(d => !aus.Contains(d));
        }
    }

    /// <summary>
    /// Die Zeitangabe des Termins: ganztägig, bis zu einer Uhrzeit, über mehrere Tage. Das Ende
    /// über mehrere Tage wird von <paramref name="beginn"/> aus gerechnet.
    /// </summary>
    public static string ZeitText(TimeOnly? von, TimeOnly? bis, int dauerTage = 0, DateOnly? beginn = null)
    {
        var tage = dauerTage > 0 && beginn is { } b ? "bis " + b.AddDays(dauerTage).ToString("dd.MM.", Geld.De) : "";
        // Without a start time the text is all-day, and any end time is ignored.
        if (von is not { } anfang)
            return dauerTage <= 0 ? "ganztägig" : "ganztägig " + tage;
        // Start and end are joined with a dash, as in 09:00 – 11:00. Without an end time only the
        // start is shown.
        var uhr = bis is { } ende ? $"{anfang.ToString("HH:mm", Geld.De)} – {ende.ToString("HH:mm", Geld.De)}"
            : anfang.ToString("HH:mm", Geld.De);
        // A multi-day appointment with times adds the end day in brackets, as in 09:00 – 11:00
        // (bis dd.MM.).
        return dauerTage <= 0 ? uhr : $"{uhr} ({tage})";
    }

    /// <summary>
    /// Every kind not listed here, including Sitzung, is shown as Termin.
    /// </summary>
    public static string Bezeichnung(TerminArt art) => art switch
    {
        TerminArt.Erinnerung => "Erinnerung",
        TerminArt.RechnungStellen => "Rechnung stellen",
        _ => "Termin"
    };
}
