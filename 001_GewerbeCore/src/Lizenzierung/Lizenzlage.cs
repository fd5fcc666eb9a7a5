/*
 * Turns a computed licence state into what the program shows: the read-only flag, the renewal
 * date, a reminder, and the German title and description texts. Lizenzregeln.Ermittle builds the
 * record and fills Ende and RestTage for each state. The properties read only these four values
 * and derive from each other. The private Vorwarnung feeds AboErinnerung, HinweisZeigen, Titel and
 * Beschreibung. For annual subscriptions the pre-expiry warning shrinks to the last valid day, so
 * the quieter renewal reminder covers the days before it instead.
 */
using System;

namespace Gewerbe.Core.Lizenzierung;

/// <summary>
/// Der berechnete Lizenzzustand zu einem Tag: Zustand, die zugrunde liegende Lizenz (falls vorhanden),
/// das massgebliche Ende und die verbleibenden Tage bis dahin.
/// </summary>
public sealed record Lizenzlage(
    Lizenzzustand Zustand,
    Lizenz? Lizenz,
    DateOnly? Ende,
    int RestTage)
{
    /// <summary>Nur-Lesen-Modus (Testende ohne Lizenz, Lizenzende + 14 Tage).</summary>
    public bool NurLesen => Zustand is Lizenzzustand.TestAbgelaufen or Lizenzzustand.Abgelaufen;

    /// <summary>
    /// Ob die Lizenz ein Jahresabo ist. Davon haengen die Hinweise auf die Abbuchung und auf den
    /// Folgecode ab (<see cref="FolgecodeSatz"/>).
    /// </summary>
    public bool Jahresabo => Lizenz?.Art == Lizenzart.Jahreslizenz;

    /// <summary>
    /// Der Folgecode gilt nur fuer Jahresabos, solange sie laufen, in der Kulanz oder abgelaufen sind.
    /// </summary>
    public bool KannFolgecode => Jahresabo && Zustand is Lizenzzustand.Lizenziert or Lizenzzustand.Kulanz or Lizenzzustand.Abgelaufen;

    /// <summary>
    /// Die 14 Tage vor dem Ablauf; bei einem Jahresabo erst der letzte gueltige Tag.
    /// </summary>
    private bool Vorwarnung =>
        Zustand == Lizenzzustand.Lizenziert && Ende is not null
        && RestTage <= (Jahresabo ? 1 : Lizenzregeln.VorwarnungTage);

    /// <summary>
    /// Der Tag, an dem Digistore24 die naechste Jahresgebuehr abbucht: laut Lizenz der letzte
    /// bezahlte Tag. Kein Jahresabo oder nicht mehr lizenziert: kein Datum.
    /// </summary>
    public DateOnly? NaechsteAbbuchung =>
        Jahresabo && Zustand == Lizenzzustand.Lizenziert ? Lizenz!.GueltigBis : null;

    /// <summary>
    /// Hinweis ins Programm bei Jahresabos, fruehestens 14 Tage vor der naechsten Abbuchung und noch vor
    /// der Vorwarnung (dort sagt <see cref="Beschreibung"/> schon Bescheid).
    /// </summary>
    public string? AboErinnerung
    {
        get
        {
            // Null unless an active annual subscription is within 14 days of its last paid day but
            // not yet on it. Example: valid until 20.06. and today 10.06. gives RestTage 11 and a
            // reminder. On 20.06. RestTage is 1, Vorwarnung holds, and the reminder gives way to
            // the description's own notice. On 05.06. RestTage is 16, which exceeds the limit.
            if (NaechsteAbbuchung is not { } abbuchung || RestTage > Lizenzregeln.VorwarnungTage || Vorwarnung)
                return null;
            // The dots in the dd.MM.yyyy pattern are literal characters, so the date reads the
            // same under every culture.
            return $"Ihr Josta-Abo verlängert sich am {abbuchung:dd.MM.yyyy}: Digistore24 bucht die Jahresgebühr dann automatisch ab (kündigen "
                   + "können Sie vorher bei Digistore24). Den neuen Lizenzcode holt Josta nicht von selbst – wählen Sie danach "
                   + "„Hilfe & Feedback“ > „Folgecode abrufen“.";
        }
    }

    /// <summary>Ob der Lizenzstatusbereich ueberhaupt eingeblendet wird – ganz ruhig waehrend die Lizenz gilt (vor der Vorwarnung).</summary>
    public bool HinweisZeigen => Zustand != Lizenzzustand.Lizenziert || Vorwarnung;

    /// <summary>
    /// RestTage 1 on the last test day reads as today rather than one day. In the Lizenziert arm
    /// the annual check comes first, because an annual subscription warns only on its last day.
    /// Lizenz is dereferenced without a check because Ermittle attaches a licence to every
    /// Lizenziert, Kulanz and Abgelaufen state.
    /// </summary>
    public string Titel => Zustand switch
    {
        Lizenzzustand.Test => RestTage <= 1 ? "Testzeitraum: heute ist der letzte Tag" : $"Testzeitraum: noch {RestTage} Tage",
        Lizenzzustand.TestAbgelaufen => "Der Testzeitraum ist abgelaufen – Josta ist jetzt im Nur-Lesen-Modus",
        Lizenzzustand.Lizenziert => Vorwarnung && Jahresabo ? "Ihre Jahreslizenz läuft heute ab"
            : Vorwarnung ? $"Ihre Lizenz läuft am {Ende:dd.MM.yyyy} ab"
            : $"Lizenziert für {Lizenz!.Inhaber}",
        Lizenzzustand.Kulanz => $"Ihre Lizenz ist abgelaufen – Sie können noch {Tage(RestTage)} normal weiterarbeiten",
        _ => "Die Lizenz ist abgelaufen – Josta ist jetzt im Nur-Lesen-Modus",
    };

    /// <summary>
    /// Arm order matters: the Vorwarnung arm must come before the renewal-date arm, or an annual
    /// subscription on its last day would show the ordinary renewal sentence. Perpetual licences
    /// (Ende null) fall through to the last Lizenziert arm and read unbefristet. In Kulanz, Ende is
    /// the end of the grace period while Lizenz.GueltigBis is the licence end, so both dates
    /// appear.
    /// </summary>
    public string Beschreibung => Zustand switch
    {
        Lizenzzustand.Test => $"Sie können Josta bis einschließlich {Ende:dd.MM.yyyy} uneingeschränkt testen. Danach bleiben alle Daten lesbar und exportierbar; "
                              + "zum Weiterarbeiten brauchen Sie eine Lizenz.",
        Lizenzzustand.TestAbgelaufen => "Ihre Daten bleiben vollständig erhalten: Ansehen, Suchen, Drucken und Exportieren (EÜR, DATEV, Steuerpaket, Datensicherung) "
                                        + "funktionieren weiter. Neues anlegen und Ändern geht wieder, sobald Sie eine Lizenz eingeben.",
        Lizenzzustand.Lizenziert when Vorwarnung =>
            $"{Lizenz!.ArtText} für {Lizenz.Inhaber} · Lizenznummer {Lizenz.Kennung}"
            + (Jahresabo ? ". Digistore24 bucht heute die nächste Jahresgebühr ab. Ist Ihr Abo verlängert, holen Sie den neuen Code mit „Folgecode abrufen“." : ""),
        Lizenzzustand.Lizenziert when NaechsteAbbuchung is { } abbuchung =>
            $"{Lizenz!.ArtText} bis {Ende:dd.MM.yyyy} · Lizenznummer {Lizenz.Kennung}. {AboSatz(abbuchung)}",
        Lizenzzustand.Lizenziert => $"{Lizenz!.ArtText} {(Ende is null ? "(unbefristet)" : $"bis {Ende:dd.MM.yyyy}")} · Lizenznummer {Lizenz.Kennung}",
        Lizenzzustand.Kulanz => $"Ihre {Lizenz!.ArtText} für {Lizenz.Inhaber} lief am {Lizenz.GueltigBis:dd.MM.yyyy} ab. Bis einschließlich {Ende:dd.MM.yyyy} "
                                + "arbeiten Sie normal weiter, danach nur noch lesend. "
                                + (Jahresabo ? FolgecodeSatz : "Geben Sie den neuen Lizenzcode ein, sobald Sie ihn haben."),
        _ => $"Ihre {Lizenz!.ArtText} für {Lizenz.Inhaber} lief am {Lizenz.GueltigBis:dd.MM.yyyy} ab. Ihre Daten bleiben vollständig erhalten: "
             + "Ansehen, Suchen, Drucken und Exportieren (EÜR, DATEV, Steuerpaket, Datensicherung) funktionieren weiter. Neues anlegen und Ändern geht wieder, "
             + "sobald Sie einen neuen Lizenzcode eingeben" + (Jahresabo ? " – bei einem verlängerten Abo mit „Folgecode abrufen“." : "."),
    };

    /// <summary>Abo-Hinweissatz mit dem Tag der naechsten Abbuchung.</summary>
    public static string AboSatz(DateOnly abbuchung) =>
        $"Das Abo verlängert sich von selbst: Digistore24 bucht die nächste Jahresgebühr voraussichtlich am {abbuchung:dd.MM.yyyy} ab. "
        + "Den neuen Lizenzcode holt Josta nicht von selbst – wählen Sie danach „Folgecode abrufen“.";

    /// <summary>Ergaenzung zur Folgecode-Anleitung in der Beschreibung (Jahresabo in der Kulanz).</summary>
    public const string FolgecodeSatz = "Ist Ihr Abo verlängert, holen Sie den neuen Code mit „Folgecode abrufen“.";

    /// <summary>
    /// In Kulanz, RestTage 1 means the grace period ends today, so the text reads heute instead of
    /// 1 Tage.
    /// </summary>
    private static string Tage(int n) => n == 1 ? "heute" : $"{n} Tage";
}
