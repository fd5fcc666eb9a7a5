/*
 * Derives what the month grid shows from calendar entries. Each KalenderChip wraps one entry with
 * today's date and recomputes its labels, tooltip, amount and status colour on every read.
 * KalenderTag keeps a day's chips in the given order and splits them into visible chips and an
 * overflow hint. Except the day's selection, all values are fixed at construction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Termine;

namespace Gewerbe.App.Module.Termine;

/// <summary>
/// Ein Eintrag im Monatsgitter: eine Frist oder ein Termin.
/// </summary>
public sealed record KalenderChip(Core.Termine.KalenderEintrag Eintrag, DateOnly Heute)
{
    /// <summary>
    /// Series appointments get one fixed glyph; every other entry, including a single appointment,
    /// takes the icon for its entry type.
    /// </summary>
    public string Icon => Eintrag.TerminId is not null && Eintrag.Serie
        ? "\uE8EE"
        : Anzeige.Icon(Eintrag.Art);

    /// <summary>
    /// A continuation shows only its end time, or a marker if it has none; an entry without a start
    /// time counts as all-day.
    /// </summary>
    public string Zeit => Eintrag.Fortsetzung
        ? (Eintrag.Bis is { } bis ? "bis " + Zeiteingabe.Text(bis) : "(Fortsetzung)")
        : (Eintrag.Von is { } von ? Termin.ZeitText(von, Eintrag.Bis, 0, null) : "ganztägig");

    /// <summary>
    /// The start time prefixes the title only on the piece where the entry begins.
    /// </summary>
    public string Kurztext => (!Eintrag.Fortsetzung && Eintrag.Von is { } von ? Zeiteingabe.Text(von) + " " : "") + Eintrag.Titel;
    public string Titel => Eintrag.Titel;
    public string Details => string.Join(" · ", new[] { Eintrag.Kunde, Eintrag.Details }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Only appointments that belong to a series get the series label; everything else uses the
    /// type text.
    /// </summary>
    public string Art => Eintrag.TerminId is null
        ? Frist.Text(Eintrag.Art)
        : (Eintrag.Serie ? "Terminserie" : Frist.Text(Eintrag.Art));

    public bool Erledigt => Eintrag.Erledigt;

    /// <summary>
    /// Erledigte Einträge werden gedämpft dargestellt.
    /// </summary>
    public double Deckkraft => Eintrag.Erledigt ? 0.55 : 1;

    public string Tooltip =>
        Zeit + " · " + Titel + (Details.Length > 0 ? Environment.NewLine + Details : "") +
        (Eintrag.Erledigt ? Environment.NewLine + "erledigt" : "");

    /// <summary>
    /// Appointments can always be opened; deadlines only when they carry an action other than
    /// Keine.
    /// </summary>
    public bool KannOeffnen => Eintrag.TerminId is not null || (Eintrag.Frist is { } frist && frist.Aktion != FristAktion.Keine);

    public string AktionText => Eintrag.TerminId is null ? Eintrag.Frist?.AktionText ?? "" : "Öffnen";

    public string Betrag => Eintrag.Frist?.Betrag is { } b ? Geld.Format(b) : "";

    /// <summary>
    /// The checks run in order: done wins over overdue, and overdue wins over type. An open invoice
    /// dated yesterday is Fehler, not Warnung; the same invoice marked done is Neutral.
    /// </summary>
    public StatusArt StatusArt => Eintrag.Erledigt ? StatusArt.Neutral
        : Eintrag.Frist is { } f && f.Datum < Heute ? StatusArt.Fehler
        : Eintrag.Art switch
        {
            FristArt.Termin => StatusArt.Erfolg,
            FristArt.Steuer or FristArt.RechnungStellen or FristArt.Mahnung => StatusArt.Warnung,
            FristArt.Forderung => StatusArt.Fehler,
            FristArt.EigeneZahlung => StatusArt.Neutral,
            _ => StatusArt.Info
        };
}

/// <summary>
/// Ein Tag im Monatsgitter.
/// </summary>
public sealed partial class KalenderTag : ObservableObject
{
    /// <summary>
    /// Höchstzahl der Einträge, die ein Tag ohne Hinweis zeigt.
    /// </summary>
    public const int Sichtbar = 3;

    public KalenderTag(DateOnly datum, bool imMonat, bool istHeute, IReadOnlyList<KalenderChip> eintraege)
    {
        Datum = datum;
        ImMonat = imMonat;
        IstHeute = istHeute;
        Eintraege = eintraege;
    }

    public DateOnly Datum { get; }

    /// <summary>
    /// Die Tageszahl, am Ersten mit dem Monatskürzel.
    /// </summary>
    public string Nummer => Datum.Day == 1
        ? Datum.ToString("d. MMM", Geld.De)
        : Datum.Day.ToString(Geld.De);

    public bool ImMonat { get; }

    public bool IstHeute { get; }

    public bool IstWochenende
    {
        get { var w = Datum.DayOfWeek; return w is DayOfWeek.Saturday or DayOfWeek.Sunday; }
    }

    /// <summary>
    /// With five entries, Chips shows two and Mehr reads "+3 weitere"; with exactly three, all show
    /// and Mehr is null.
    /// </summary>
    public IReadOnlyList<KalenderChip> Eintraege { get; }

    /// <summary>
    /// Alle Einträge, wenn sie passen; sonst einer weniger, damit Platz für <see cref="Mehr"/> bleibt.
    /// </summary>
    public IReadOnlyList<KalenderChip> Chips => Eintraege.Take(Eintraege.Count > Sichtbar ? Sichtbar - 1 : Sichtbar).ToList();

    /// <summary>
    /// Die Zahl der nicht gezeigten Einträge, nur wenn mehr als <see cref="Sichtbar"/> vorliegen.
    /// </summary>
    public string? Mehr => Eintraege.Count > Sichtbar ? $"+{Eintraege.Count - (Sichtbar - 1)} weitere" : null;

    public string Name => Datum.ToString("dddd, d. MMMM yyyy", Geld.De);

    /// <summary>
    /// The selection is the only state that changes after construction, and it raises change
    /// notification.
    /// </summary>
    [ObservableProperty]
    private bool _ausgewaehlt;
}

/// <summary>Eine Woche im Gitter mit ihrer Kalenderwochennummer.</summary>
public sealed record KalenderWoche(int Nummer, IReadOnlyList<KalenderTag> Tage);
