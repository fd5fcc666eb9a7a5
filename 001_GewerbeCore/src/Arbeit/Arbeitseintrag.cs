/*
 * Models one work entry for a customer through its billing life: it is created from user data or
 * started as a running timer, edited through Setze, taken into an invoice draft, and finally
 * marked as billed. Status and RechnungId together gate every change. Once RechnungId is set or
 * Status is Abgerechnet, the entry can no longer be edited or toggled, and only Unabgerechnet
 * entries without a running timer can go into an invoice. Hours from a time span or a stopped
 * timer are rounded up through Runde. The constructor and StoppeTimer report a customer event;
 * StarteTimer does not.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Core.Arbeit;

/// <summary>
/// Ein Eintrag im Arbeitsbuch: eine Arbeitszeit bei einem Kunden.
/// </summary>
public sealed partial class Arbeitseintrag : Entitaet
{
    /// <summary>Höchstens 24 Stunden je Eintrag. Alles darüber ist ein Tippfehler.</summary>
    public const decimal HoechstStundenProEintrag = 24m;

    /// <summary>
    /// Used by StarteTimer's object initializer, which sets the properties directly and bypasses
    /// the checks in Setze.
    /// </summary>
    private Arbeitseintrag() { }

    /// <summary>Überträgt die Eingaben und rundet die Stunden nach dem eingestellten Takt.</summary>
    public Arbeitseintrag(ArbeitDaten daten, int taktMinuten)
    {
        Setze(daten, taktMinuten);
        Status = daten.Abrechenbar ? ArbeitStatus.Unabgerechnet : ArbeitStatus.NichtAbrechenbar;
        // The event is reported after Setze so that its text uses the trimmed activity and the
        // final hours.
        MeldeErfasst();
    }

    /// <summary>Beginnt einen Eintrag mit laufender Uhr.</summary>
    public static Arbeitseintrag StarteTimer(
        Guid kundeId,
        Guid? anliegenId,
        string taetigkeit,
        decimal stundensatz,
        DateTime jetztUtc,
        DateTime jetztLokal)
    {
        // Only the customer is checked here: an empty activity falls back to "Arbeit" and a
        // negative rate becomes 0 instead of throwing.
        if (kundeId == Guid.Empty)
            throw new GeschaeftsregelException("Bitte einen Kunden wählen.");

        // Von is local time cut to whole minutes, while the duration is later measured in UTC from
        // TimerStartUtc. Bis and Stunden stay unset until StoppeTimer runs.
        return new()
        {
            KundeId = kundeId,
            AnliegenId = anliegenId,
            Datum = DateOnly.FromDateTime(jetztLokal),
            Von = new TimeOnly(jetztLokal.Hour, jetztLokal.Minute),
            Taetigkeit = string.IsNullOrWhiteSpace(taetigkeit) ? "Arbeit" : taetigkeit.Trim(),
            Stundensatz = Math.Max(0, stundensatz),
            Status = ArbeitStatus.Unabgerechnet,
            TimerStartUtc = jetztUtc
        };
    }

    public Guid KundeId { get; private set; }
    public Guid? AnliegenId { get; private set; }
    public DateOnly Datum { get; private set; }
    public TimeOnly? Von { get; private set; }
    public TimeOnly? Bis { get; private set; }
    public int PauseMinuten { get; private set; }
    public decimal Stunden { get; private set; }
    public string Taetigkeit { get; private set; } = "";
    public string? Beschreibung { get; private set; }
    public decimal Stundensatz { get; private set; }
    public decimal Kilometer { get; private set; }
    public ArbeitStatus Status { get; private set; }
    public Guid? RechnungId { get; private set; }

    /// <summary>Läuft noch die Uhr? Dann haben Dauer und Ende noch keinen Wert.</summary>
    public DateTime? TimerStartUtc { get; private set; }

    /// <summary>Läuft die Uhr noch (gestartet, nicht gestoppt)?</summary>
    public bool LaeuftTimer => TimerStartUtc is not null;

    /// <summary>Der Betrag ohne Fahrtkosten.</summary>
    public decimal Betrag => Geld.Runden(Stunden * Stundensatz);

    /// <summary>Kann dieser Eintrag in eine Rechnung übernommen werden?</summary>
    public bool IstAbrechenbar =>
        Status == ArbeitStatus.Unabgerechnet && RechnungId is null && !LaeuftTimer;

    /// <summary>Darf der Eintrag geändert oder gelöscht werden?</summary>
    public bool IstBearbeitbar => Status != ArbeitStatus.Abgerechnet && RechnungId is null;

    /// <summary>
    /// Stunden aus Beginn und Ende, abzüglich der Pause, gerundet nach dem vereinbarten Takt.
    /// </summary>
    public static decimal BerechneStunden(TimeOnly von, TimeOnly bis, int pauseMinuten, int taktMinuten)
    {
        // Equal times are rejected too, so a zero-length span cannot pass. Example: 08:00 to 12:30
        // with a 30-minute pause and a 15-minute interval gives 270 − 30 = 240 minutes, which is
        // 4.00 h.
        if (bis <= von)
            throw new GeschaeftsregelException("Das Ende liegt vor dem Beginn. Arbeit über Mitternacht bitte als zwei Einträge erfassen.");

        // The cast drops fractional minutes, and a negative pause counts as none here, since this
        // method is public.
        var minuten = (int)(bis - von).TotalMinutes - Math.Max(0, pauseMinuten);
        if (minuten <= 0)
            throw new GeschaeftsregelException("Die Pause ist länger als die Arbeitszeit.");

        return Runde(minuten, taktMinuten);
    }

    /// <summary>Abrunden wäre Schenken: ein angefangener Takt zählt voll.</summary>
    public static decimal Runde(int minuten, int taktMinuten)
    {
        // Zero or negative minutes give 0 h rather than an error.
        if (minuten <= 0) return 0;
        // An interval of 1 or less means no rounding up: minutes convert to hours rounded to two
        // places, so 50 minutes become 0.83.
        if (taktMinuten <= 1) return Math.Round(minuten / 60m, 2, MidpointRounding.AwayFromZero);
        // Integer ceiling division: 50 minutes at a 15-minute interval give (50 + 14) / 15 = 4
        // blocks, which is 60 minutes or 1.00 h.
        var getaktet = ((minuten + taktMinuten - 1) / taktMinuten) * taktMinuten;
        return getaktet / 60m;
    }

    /// <summary>
    /// Shared by the constructor and later edits. Every check, including BerechneStunden, runs
    /// before any property is assigned, so a rejected edit leaves the entry unchanged.
    /// </summary>
    public void Setze(ArbeitDaten d, int taktMinuten)
    {
        if (Status == ArbeitStatus.Abgerechnet || RechnungId is not null)
            throw new GeschaeftsregelException("Der Eintrag ist bereits in einer Rechnung enthalten und kann nicht mehr geändert werden.");

        if (d.KundeId == Guid.Empty)
            throw new GeschaeftsregelException("Bitte einen Kunden wählen.");
        if (string.IsNullOrWhiteSpace(d.Taetigkeit))
            throw new GeschaeftsregelException("Bitte die Tätigkeit angeben.");
        if (d.Taetigkeit.Trim().Length > 200)
            throw new GeschaeftsregelException("Die Tätigkeit ist zu lang (höchstens 200 Zeichen). Details gehören in die Beschreibung.");
        if (d.Stundensatz < 0)
            throw new GeschaeftsregelException("Der Stundensatz darf nicht negativ sein.");
        if (d.Kilometer < 0)
            throw new GeschaeftsregelException("Die Kilometer dürfen nicht negativ sein.");
        if (d.PauseMinuten < 0)
            throw new GeschaeftsregelException("Die Pause darf nicht negativ sein.");

        // Die Stunden rechnet die Anwendung aus Zeitraum und Pause - von Hand eingegebene
        // Stunden werden auf zwei Nachkommastellen gerundet.
        var stunden = d.Von is { } von && d.Bis is { } bis
            ? BerechneStunden(von, bis, d.PauseMinuten, taktMinuten)
            : Math.Round(d.Stunden, 2, MidpointRounding.AwayFromZero);

        // This also catches manual hours that round to nothing, for example 0.004, which becomes
        // 0.00.
        if (stunden <= 0)
            throw new GeschaeftsregelException("Bitte die Dauer angeben (Beginn und Ende oder Stunden).");
        // A span within one day rarely exceeds this, so the limit mainly applies to manually
        // entered hours.
        if (stunden > HoechstStundenProEintrag)
            throw new GeschaeftsregelException("Ein Eintrag darf höchstens 24 Stunden umfassen.");

        KundeId = d.KundeId;
        AnliegenId = d.AnliegenId;
        Datum = d.Datum;
        // Times are kept only as a pair. If either is missing, both are dropped and the pause is
        // reset to 0, because the hours then came from manual input.
        Von = d.Von is null || d.Bis is null ? null : d.Von;
        Bis = d.Von is null || d.Bis is null ? null : d.Bis;
        PauseMinuten = Von is null ? 0 : d.PauseMinuten;
        Stunden = stunden;
        Taetigkeit = d.Taetigkeit.Trim();
        Beschreibung = string.IsNullOrWhiteSpace(d.Beschreibung) ? null : d.Beschreibung.Trim();
        Stundensatz = d.Stundensatz;
        Kilometer = Math.Round(d.Kilometer, 1, MidpointRounding.AwayFromZero);
        // Editing an entry whose timer is running ends the timer; the hours from the data take the
        // place of the elapsed time.
        TimerStartUtc = null;

        if (Status != ArbeitStatus.Abgerechnet)
            Status = d.Abrechenbar ? ArbeitStatus.Unabgerechnet : ArbeitStatus.NichtAbrechenbar;
    }

    /// <summary>Beendet eine laufende Zeiterfassung.</summary>
    public void StoppeTimer(DateTime jetztUtc, DateTime jetztLokal, int taktMinuten)
    {
        if (TimerStartUtc is not { } gestartet)
            throw new GeschaeftsregelException("Für diesen Eintrag läuft keine Zeiterfassung.");

        // Elapsed time rounds up to whole minutes, at least one, then up to the interval, and is
        // capped at 24 h. For example, 61.2 minutes at a 15-minute interval become 62, then 75
        // minutes, which is 1.25 h.
        var minuten = Math.Max(1, (int)Math.Ceiling((jetztUtc - gestartet).TotalMinutes));
        Stunden = Math.Min(HoechstStundenProEintrag, Runde(minuten, taktMinuten));

        var ende = new TimeOnly(jetztLokal.Hour, jetztLokal.Minute);
        // The end time is kept only if the timer stops on the same local day and later than the
        // start minute. Past midnight, or within the start minute, both times are cleared and only
        // the hours remain.
        if (DateOnly.FromDateTime(jetztLokal) == Datum && Von is { } v && ende > v)
        {
            Bis = ende;
        }
        else
        {
            Von = null;
            Bis = null;
        }

        TimerStartUtc = null;
        MeldeErfasst();
    }

    /// <summary>Legt fest, ob der Eintrag abgerechnet werden soll.</summary>
    public void SetzeAbrechenbar(bool abrechenbar)
    {
        if (Status == ArbeitStatus.Abgerechnet || RechnungId is not null)
            throw new GeschaeftsregelException("Der Eintrag ist bereits in einer Rechnung enthalten.");

        Status = abrechenbar ? ArbeitStatus.Unabgerechnet : ArbeitStatus.NichtAbrechenbar;
    }

    /// <summary>Übernimmt den Eintrag - die Rechnung ist entworfen, aber noch nicht gestellt.</summary>
    public void InRechnungUebernehmen(Guid rechnungId)
    {
        // IstAbrechenbar turns away entries that are already in a draft, marked not billable, or
        // still timing.
        if (!IstAbrechenbar)
            throw new GeschaeftsregelException(
                $"Der Eintrag „{Taetigkeit}“ vom {Geld.FormatDatum(Datum)} kann nicht abgerechnet werden.");

        RechnungId = rechnungId;
    }

    /// <summary>Wird erst beim Festschreiben aufgerufen, nicht beim Entwurf.</summary>
    public void AlsAbgerechnetMarkieren(Guid rechnungId)
    {
        // A call for a different invoice is ignored without an error, so only the invoice that
        // took the entry can mark it as billed.
        if (rechnungId != RechnungId) return;
        Status = ArbeitStatus.Abgerechnet;
    }

    /// <summary>Löst einen noch nicht abgerechneten Eintrag aus einem Rechnungsentwurf wieder.</summary>
    public void AbrechnungZuruecknehmen()
    {
        // Status becomes Unabgerechnet whatever it was before, including NichtAbrechenbar or
        // Abgerechnet.
        RechnungId = null;
        Status = ArbeitStatus.Unabgerechnet;
    }

    /// <summary>
    /// KundeId, Taetigkeit and Stunden are read at call time, so this must run after they are set.
    /// </summary>
    private void MeldeErfasst() => Melde(new KundenEreignis(
        KundeId,
        EreignisTyp.ArbeitErfasst,
        $"Arbeit: {Taetigkeit}, {Geld.FormatMenge(Stunden)} h",
        Beschreibung,
        "Arbeit",
        Id));
}
