/*
 * Guides the user through the setup steps and stores each step's input before another step is
 * shown or the wizard closes. LadenAsync has to run first. It loads the profile, the stored
 * invoice numbering, the second backup folder and the password state, and then starts listening to
 * profile changes. Every move between steps goes through SchrittVerlassenAsync, which commits the
 * profile first and the numbering second, then recomputes the step status shown in Schritte. The
 * _laedt flag keeps values set during loading from counting as user input. Schliessen detaches
 * from the profile, cancels any pending preview and raises SchliessenAngefordert, with the
 * follow-up action stored beforehand.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Fenster;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.App.Module.Einstellungen;
using Gewerbe.App.Module.Kunden;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Profil;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Serilog;

namespace Gewerbe.App.Module.Profil;

/// <summary>Einrichtungsassistent: Profil, Datenschutz und Einstellungen in wenigen Schritten geführt. Sie erfindet keine Daten: Die Angaben liegen in Profil, Verschlüsselung und Einstellungen, dieser Assistent ist nur der geführte Weg dorthin.</summary>
public sealed partial class EinrichtungViewModel : SeiteViewModel
{
    private readonly ProfilViewModel profil;
    private readonly ProfilService profilService;
    private readonly AppEinstellungen einstellungen;
    private readonly Datenpfade pfade;
    private readonly Tresor tresor;
    private readonly Sicherungsanzeige sicherung;
    private readonly Navigation navigation;
    private readonly BelegAktionen belegAktionen;
    /// <summary>
    /// Number suggestions and derivations read the current date from this clock.
    /// </summary>
    private readonly IUhr uhr;

    /// <summary>Gesetzt, solange Werte geladen werden – das gilt nicht als Eingabe.</summary>
    private bool _laedt;

    /// <summary>Erst vom Nutzer geänderte Nummernangaben müssen übernommen werden.</summary>
    private bool _nummernGeaendert;

    /// <summary>Der gespeicherte Stand der Rechnungsnummern.</summary>
    private RechnungsnummernStand _nummern = null!;

    /// <summary>Bricht die zurückgestellte Vorschau ab, sobald ein neuer Wert eintrifft.</summary>
    private CancellationTokenSource? _vorschauAbbruch;

    /// <summary>
    /// Leaves Schritt unset, so the status stays empty until LadenAsync selects the first step.
    /// </summary>
    public EinrichtungViewModel(IDialogService dialoge, ProfilViewModel profil, ProfilService profilService,
        AppEinstellungen einstellungen, Datenpfade pfade, Tresor tresor, Sicherungsanzeige sicherung,
        Navigation navigation, BelegAktionen belegAktionen, IUhr uhr)
        : base(dialoge)
    {
        this.profil = profil;
        this.profilService = profilService;
        this.einstellungen = einstellungen;
        this.pfade = pfade;
        this.tresor = tresor;
        this.sicherung = sicherung;
        this.navigation = navigation;
        this.belegAktionen = belegAktionen;
        this.uhr = uhr;
        // The display numbers run from 1 in the order of Einrichtung.Schritte. StandAktualisieren
        // later pairs these entries with Einrichtung.Stand by position, so both sequences must
        // keep the same order.
        Schritte = new ObservableCollection<SchrittAnzeige>(
            Einrichtung.Schritte.Select((s, i) => new SchrittAnzeige(s, i + 1)));
    }

    public override string Titel => "Einrichtungsassistent";

    /// <summary>Das Profil, dessen Felder der Assistent anzeigt.</summary>
    public ProfilViewModel Profil => profil;

    /// <summary>Alle Schritte in Anzeigeform.</summary>
    public ObservableCollection<SchrittAnzeige> Schritte { get; }

    /// <summary>
    /// Each derived property listed here is refreshed in the view when the step changes. A new step
    /// flag or step-dependent text has to be added to this list, or its binding goes stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SchrittNummer), nameof(SchrittTitel), nameof(SchrittEinleitung),
        nameof(IstErsterSchritt), nameof(IstLetzterSchritt), nameof(WeiterText), nameof(IstUeberSie), nameof(IstAnschriftSteuer),
        nameof(IstBezahltWerden), nameof(IstIhreRechnung), nameof(IstSicherAufbewahren), nameof(IstLosGehts), nameof(Fortschritt), nameof(ZeigeVorhandeneAngaben))]
    public partial Einrichtungsschritt Schritt { get; set; }

    /// <summary>
    /// The status is updated first so the Aktuell markers follow the new step. On the invoice step,
    /// the preview renders at once, skipping the typing delay.
    /// </summary>
    partial void OnSchrittChanged(Einrichtungsschritt value)
    {
        StandAktualisieren();
        if (value == Einrichtungsschritt.IhreRechnung)
            VorschauAnfordern(sofort: true);
    }

    /// <summary>1-basierte Zählung für die Oberfläche – die Logik zählt von 0.</summary>
    public int SchrittNummer => (int)Schritt + 1;

    public string SchrittTitel => Einrichtung.Titel(Schritt);
    /// <summary>
    /// These compare against the ends of Einrichtung.Schritte rather than against fixed enum
    /// values.
    /// </summary>
    public bool IstErsterSchritt => Schritt == Einrichtung.Schritte[0];
    public bool IstLetzterSchritt => Schritt == Einrichtung.Schritte[^1];

    /// <summary>Der Schaltknopf „Weiter“ heißt auf dem letzten Schritt „Fertig“.</summary>
    public string WeiterText => IstLetzterSchritt ? "Fertig" : "Weiter";

    /// <summary>
    /// For example, Schritt with enum value 2 in a list of six entries reads "Schritt 3 von 6".
    /// </summary>
    public string Fortschritt => $"Schritt {SchrittNummer} von {Schritte.Count}";

    public bool IstUeberSie => Schritt == Einrichtungsschritt.UeberSie;
    public bool IstAnschriftSteuer => Schritt == Einrichtungsschritt.AnschriftSteuer;
    public bool IstBezahltWerden => Schritt == Einrichtungsschritt.BezahltWerden;
    public bool IstIhreRechnung => Schritt == Einrichtungsschritt.IhreRechnung;
    public bool IstSicherAufbewahren => Schritt == Einrichtungsschritt.SicherAufbewahren;
    public bool IstLosGehts => Schritt == Einrichtungsschritt.LosGehts;

    /// <summary>
    /// The default arm covers LosGehts and any other value.
    /// </summary>
    public string SchrittEinleitung => Schritt switch
    {
        Einrichtungsschritt.UeberSie =>
            "Wer stellt die Rechnungen? Diese Angaben stehen auf jedem Angebot und jeder Rechnung. Die Felder passen sich Ihrer Rechtsform an.",
        Einrichtungsschritt.AnschriftSteuer =>
            "Anschrift und Steuernummer gehören auf jede Rechnung – auch als Kleinunternehmer (§ 14 UStG).",
        Einrichtungsschritt.BezahltWerden =>
            "Mit Ihrer IBAN zeigen Rechnungen Bankverbindung und GiroCode – Kunden überweisen dann per Scan aus der Banking-App.",
        Einrichtungsschritt.IhreRechnung =>
            "So sehen Ihre Rechnungen aus. Logo und Akzentfarbe sind freiwillig – die Vorschau zeigt Ihre Angaben aus den vorigen Schritten.",
        Einrichtungsschritt.SicherAufbewahren =>
            "Rechnungen müssen Sie 8 bis 10 Jahre aufbewahren. Obtelix sichert beim Beenden automatisch im Datenordner – mit einem zweiten Ort und einem Passwort sind Ihre Daten auch geschützt, wenn der Rechner ausfällt oder verloren geht.",
        _ => "Ihre Angaben sind gespeichert. Alles lässt sich jederzeit unter „Mein Gewerbe“ und „Einstellungen“ ändern.",
    };

    /// <summary>Ob im Profil schon Angaben stehen – der erste Schritt weist dann darauf hin.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ZeigeVorhandeneAngaben))]
    public partial bool HatVorhandeneAngaben { get; set; }

    /// <summary>
    /// The hint about existing data appears only on the first step, even when data exists.
    /// </summary>
    public bool ZeigeVorhandeneAngaben => HatVorhandeneAngaben && IstUeberSie;

    /// <summary>Was im aktuellen Schritt noch fehlt.</summary>
    [ObservableProperty] public partial IReadOnlyList<string> FehltHier { get; set; } = [];

    /// <summary>Was an Pflichtangaben für eine Rechnung insgesamt noch fehlt.</summary>
    [ObservableProperty] public partial IReadOnlyList<string> FehltInsgesamt { get; set; } = [];

    /// <summary>Die Aktion, die nach dem Schließen des Assistenten läuft, damit kein Dialog über dem Assistenten steht.</summary>
    public Func<Task>? Folgeaktion { get; private set; }

    /// <summary>Ob der Nutzer „Später“ gewählt hat.</summary>
    public bool SpaeterGewaehlt { get; private set; }

    /// <summary>Die Programmschale schließt den Assistenten, wenn der Nutzer fertig ist.</summary>
    public event EventHandler? SchliessenAngefordert;

    /// <summary>
    /// Setting _laedt first keeps NummernSetzen from marking the prefilled numbering as changed. It
    /// also makes StandAktualisieren return early while loading.
    /// </summary>
    public override async Task LadenAsync()
    {
        _laedt = true;
        await profil.LadenAsync();
        var firma = await profilService.LadenAsync();
        HatVorhandeneAngaben = Einrichtung.HatAngaben(firma);

        var stand = await profilService.EinrichtungsstandAsync();
        NummernSetzen(stand.Rechnungsnummern, vorbelegen: true);
        ZusatzOrdner = einstellungen.ZusatzBackupOrdner;
        // A scheduled but not yet performed encryption already counts as protection, so the step
        // reads as done before the restart.
        Passwortschutz = tresor.Aktiv || tresor.VerschluesselnVorgemerkt;
        // Subscribing only after loading means the profile's own loading raises no status or
        // preview work here. Schliessen removes this handler again.
        profil.PropertyChanged += ProfilGeaendert;
        _laedt = false;
        Schritt = Einrichtungsschritt.UeberSie;
        // If Schritt already held UeberSie, the setter raises no change and OnSchrittChanged does
        // not run, so this call makes sure the status is computed.
        StandAktualisieren();
    }

    /// <summary>Folgt den Eingaben im Profil, ohne sie zu übernehmen: Der Stand der Schritte und die Vorschau bleiben aktuell.</summary>
    private void ProfilGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of the profile's missing-fields list triggers a status refresh.
        if (e.PropertyName == nameof(ProfilViewModel.FehlendeAngaben))
            StandAktualisieren();
        // Logo or colour changes re-render the preview only while the invoice step is shown, and
        // then with the typing delay.
        if (e.PropertyName is nameof(ProfilViewModel.LogoPfad) or nameof(ProfilViewModel.Akzentfarbe)
            && IstIhreRechnung)
            VorschauAnfordern();
    }

    /// <summary>
    /// Works from the profile's unsaved draft, so the status reflects what is typed, not what is
    /// stored.
    /// </summary>
    private void StandAktualisieren()
    {
        if (_laedt)
            return;
        var entwurf = profil.Entwurf();
        // The backup situation comes from this view model, because those two settings are not part
        // of the profile draft.
        var lage = new Einrichtungslage(!string.IsNullOrWhiteSpace(ZusatzOrdner), Passwortschutz);
        var stand = Einrichtung.Stand(entwurf, lage);
        // Zip stops at the shorter sequence, so extra entries on either side are ignored.
        foreach (var (anzeige, schritt) in Schritte.Zip(stand))
        {
            anzeige.Erledigt = schritt.Erledigt;
            anzeige.Hinweis = schritt.Hinweis;
            anzeige.Aktuell = schritt.Schritt == Schritt;
        }
        // FehltHier lists only the current step's gaps. FehltInsgesamt lists every mandatory
        // invoice field still missing.
        FehltHier = [.. Einrichtung.Fehlend(entwurf, Schritt).Select(a => a.Text)];
        FehltInsgesamt = [.. entwurf.FehlendePflichtangaben().Select(a => a.Text)];
    }

    #region Fensterverhalten

    /// <summary>
    /// SchrittNummer is the current index plus one, so it already points at the next step. For
    /// example, at index 1 it shows 2 and Schritte[2] is the third step. On the last step, the
    /// wizard closes as finished.
    /// </summary>
    [RelayCommand] private Task WeiterAsync() => SicherAsync(async () =>
    {
        if (!await SchrittVerlassenAsync()) return;
        if (IstLetzterSchritt) Schliessen(false);
        else Schritt = Einrichtung.Schritte[SchrittNummer];
    });

    /// <summary>
    /// The first-step check comes before the commit, so "back" on the first step neither saves nor
    /// shows errors.
    /// </summary>
    [RelayCommand] private Task ZurueckAsync() => SicherAsync(async () =>
    {
        if (IstErsterSchritt || !await SchrittVerlassenAsync()) return;
        // SchrittNummer minus 2 is the previous index; for example, number 3 (index 2) leads to
        // index 1.
        Schritt = Einrichtung.Schritte[SchrittNummer - 2];
    });

    /// <summary>
    /// A null target or the current step does nothing. Any other jump commits the current step like
    /// Weiter does.
    /// </summary>
    [RelayCommand] private Task ZuSchrittAsync(SchrittAnzeige? ziel) => SicherAsync(async () =>
    {
        if (ziel is null || ziel.Schritt == Schritt || !await SchrittVerlassenAsync()) return;
        Schritt = ziel.Schritt;
    });

    /// <summary>
    /// When closing, invalid input can be discarded after confirmation. Choosing "later" on the
    /// last step counts as finishing, so SpaeterGewaehlt stays false.
    /// </summary>
    [RelayCommand] private Task SpaeterAsync() => SicherAsync(async () =>
    {
        if (!await SchrittVerlassenAsync(beimBeenden: true)) return;
        Schliessen(spaeter: !IstLetzterSchritt);
    });

    /// <summary>
    /// SpaeterGewaehlt and Folgeaktion are set before the event, so its handlers see the final
    /// values. Detaching and cancelling come first so no later profile change or finished render
    /// touches the closed wizard.
    /// </summary>
    private void Schliessen(bool spaeter, Func<Task>? folgeaktion = null)
    {
        SpaeterGewaehlt = spaeter;
        Folgeaktion = folgeaktion;
        profil.PropertyChanged -= ProfilGeaendert;
        _vorschauAbbruch?.Cancel();
        SchliessenAngefordert?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Übernimmt die Eingaben des aktuellen Schritts, bevor ein anderer folgt oder der Assistent schließt.</summary>
    private async Task<bool> SchrittVerlassenAsync(bool beimBeenden = false)
    {
        // The profile is committed first. If that fails while navigating, the errors are listed
        // and the step stays.
        if (!await profil.UebernehmenAsync())
        {
            if (!beimBeenden)
            {
                Dialoge.Hinweisliste("Eingaben prüfen", "Bitte korrigieren Sie die rot markierten Angaben:",
                    profil.Fehler.Alle);
                return false;
            }
            // When closing, the user may leave without correcting. This returns true without
            // reaching the numbering commit, so numbering changes are not saved either.
            if (!Dialoge.BestaetigenMitListe("Eingaben prüfen",
                    "Diese Angaben sind ungültig. Ohne Korrektur speichert Obtelix die Änderungen dieses Schritts nicht:",
                    profil.Fehler.Alle, "Ohne Speichern beenden", "Korrigieren"))
                return false;
            return true;
        }
        // Reached only after the profile was saved. On failure, NummernUebernehmenAsync has
        // already set NummernFehler.
        if (!await NummernUebernehmenAsync())
        {
            if (!beimBeenden) return false;
            // The message joins the derivation error with the stored next number that stays in
            // effect.
            return Dialoge.Bestaetigen("Rechnungsnummern",
                NummernFehler + $"\n\nOhne gültige Nummer bleibt es bei der bisherigen Nummernfolge (nächste Nummer: {_nummern?.Naechste}).",
                "Trotzdem beenden", "Korrigieren");
        }
        // Recomputed after saving so Erledigt and the missing lists match the stored state.
        StandAktualisieren();
        return true;
    }

    #endregion

    #region Nummernkreise

    /// <summary>
    /// Taken from the stored state. Once true, the numbering fields here only display the stored
    /// sequence.
    /// </summary>
    [ObservableProperty]
    public partial bool NummernVergeben { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NeuAnfangen))]
    public partial bool Weiterzaehlen { get; set; }

    [ObservableProperty]
    public partial string LetzteRechnungsnummer { get; set; } = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JaehrlichAnzeige))]
    public partial bool JaehrlichNeu { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(JaehrlichAnzeige))]
    public partial bool JaehrlichMoeglich { get; set; } = true;

    [ObservableProperty]
    public partial string NeuAnfangenText { get; set; } = "";

    [ObservableProperty]
    public partial string NummernVorschau { get; set; } = "";

    [ObservableProperty]
    public partial string? NummernFehler { get; set; }

    /// <summary>
    /// These three handlers mark the numbering as changed; during loading the change is ignored.
    /// </summary>
    partial void OnWeiterzaehlenChanged(bool value) => NummernEingabeGeaendert();

    partial void OnLetzteRechnungsnummerChanged(string value) => NummernEingabeGeaendert();

    partial void OnJaehrlichNeuChanged(bool value) => NummernEingabeGeaendert();

    /// <summary>„Ich fange neu an“ ist das Gegenstück zu „Weiterzählen“.</summary>
    public bool NeuAnfangen
    {
        // NeuAnfangen has no storage of its own. Weiterzaehlen notifies it, and its setter acts
        // only on true, so setting false changes nothing.
        get => !Weiterzaehlen;
        set { if (value) Weiterzaehlen = false; }
    }

    /// <summary>Der Schalter für den jährlichen Neubeginn zeigt nur an, was mit der eingegebenen Nummer möglich ist.</summary>
    public bool JaehrlichAnzeige
    {
        // Shows off whenever the typed number allows no year. The setter writes JaehrlichNeu
        // directly, so the user's choice returns once a number with a year allows it again.
        get => JaehrlichNeu && JaehrlichMoeglich;
        set => JaehrlichNeu = value;
    }

    /// <summary>Jede Änderung merkt sich, dass der Nummernkreis neu bestimmt werden muss – laden ist keine Änderung.</summary>
    private void NummernEingabeGeaendert() { if (!_laedt) { _nummernGeaendert = true; NummernVorschauAktualisieren(); } }

    /// <summary>Der gespeicherte Stand in die Oberfläche laden, ohne ihn als Änderung zu melden.</summary>
    private void NummernSetzen(RechnungsnummernStand stand, bool vorbelegen)
    {
        _nummern = stand;
        NummernVergeben = stand.Vergeben;
        // A state with neither a last number nor a year offers its own next number. Any other
        // state offers the default start for today's date.
        var neuAnfangenNummer = stand.LetzteNummer == 0 && stand.Jahr == 0
            ? stand.Naechste
            : Rechnungsnummernstart.Standard(uhr.Heute).Naechste;
        NeuAnfangenText = $"Ich fange neu an – die erste Rechnung erhält die Nummer {neuAnfangenNummer}";
        if (vorbelegen)
        {
            // The previous flag is saved and restored, so a call during LadenAsync leaves _laedt
            // set until LadenAsync clears it.
            var istLaden = _laedt;
            _laedt = true;
            // Continuing is preselected only when nothing is assigned yet but a last number is
            // stored. For example, LetzteNummer 41 rebuilds the full last number into the field,
            // while 0 selects a fresh start with an empty field.
            Weiterzaehlen = !stand.Vergeben && stand.LetzteNummer > 0;
            LetzteRechnungsnummer = Weiterzaehlen
                ? Rechnungsnummernstart.LetzteNummer(stand.Muster, stand.Jahr, stand.LetzteNummer, uhr.Heute) ?? ""
                : "";
            // A fresh start defaults to restarting each year. Continuing keeps the stored choice.
            JaehrlichNeu = !Weiterzaehlen || stand.JaehrlichNeu;
            _laedt = istLaden;
            // Cleared last, because the assignments above would otherwise count as input.
            _nummernGeaendert = false;
        }
        NummernVorschauAktualisieren();
    }

    /// <summary>Leitet aus den Angaben des Nutzers dieselbe Nummer ab wie die Programmschnittstelle beim Übernehmen.</summary>
    private void NummernVorschauAktualisieren()
    {
        // Nothing is shown before the stored state arrives, since the numbering text depends on
        // it.
        if (_nummern is null)
            return;
        NummernFehler = null;
        if (NummernVergeben)
        {
            NummernVorschau = $"Ihre nächste Rechnung erhält die Nummer {_nummern.Naechste}. Die Nummernfolge steht fest, weil schon Rechnungsnummern vergeben sind – ändern lässt sie sich unter „Einstellungen“ > „Nummernkreise“.";
            return;
        }
        if (!Weiterzaehlen)
        {
            // Allows the yearly toggle again after an earlier number without a year had disabled
            // it.
            JaehrlichMoeglich = true;
            NummernVorschau = "";
            return;
        }
        if (string.IsNullOrWhiteSpace(LetzteRechnungsnummer))
        {
            NummernVorschau = "Geben Sie die Nummer Ihrer letzten Rechnung ein – so, wie sie auf der Rechnung steht.";
            return;
        }
        try
        {
            // Uses the same derivation as NummernUebernehmenAsync, so the preview shows exactly
            // the number that will be saved.
            var nummernstart = Rechnungsnummernstart.Ableiten(LetzteRechnungsnummer, JaehrlichNeu, uhr.Heute);
            JaehrlichMoeglich = nummernstart.MitJahr;
            NummernVorschau = $"Ihre nächste Rechnung erhält die Nummer {nummernstart.Naechste}."
                + (nummernstart.MitJahr ? "" : " Ohne Jahr in der Nummer zählt Obtelix einfach weiter.");
        }
        catch (GeschaeftsregelException ausnahme)
        {
            NummernVorschau = "";
            // An invalid entry clears the preview and shows the rule's message instead.
            NummernFehler = ausnahme.Message;
        }
    }

    /// <summary>Übernimmt geänderte Nummernangaben, solange noch keine Rechnungsnummer vergeben ist.</summary>
    private async Task<bool> NummernUebernehmenAsync()
    {
        // Unchanged input, or already assigned numbers, leave the stored sequence untouched and
        // let navigation go on.
        if (!_nummernGeaendert || NummernVergeben)
            return true;
        // Stays null for a fresh start, which is what RechnungsnummernEinrichtenAsync receives in
        // that case.
        Nummernstart? nummernstart = null;
        if (Weiterzaehlen)
        {
            try
            {
                nummernstart = Rechnungsnummernstart.Ableiten(LetzteRechnungsnummer, JaehrlichNeu, uhr.Heute);
            }
            catch (GeschaeftsregelException ausnahme)
            {
                NummernFehler = ausnahme.Message;
                // The dialog appears only on the BezahltWerden step. On other steps only
                // NummernFehler is set.
                if (Schritt == Einrichtungsschritt.BezahltWerden)
                    Dialoge.Hinweis("Rechnungsnummer", ausnahme.Message);
                return false;
            }
        }
        var stand = await profilService.RechnungsnummernEinrichtenAsync(nummernstart);
        // Without prefilling, the typed values stay in place. Only the stored state, the
        // fresh-start text and the preview are refreshed.
        NummernSetzen(stand, vorbelegen: false);
        _nummernGeaendert = false;
        return true;
    }

    #endregion

    #region Vorschau mit Nutzerdaten

    [ObservableProperty]
    public partial BitmapSource? Musterbild { get; set; }

    [ObservableProperty]
    public partial bool VorschauLaedt { get; set; }

    [ObservableProperty]
    public partial string? VorschauFehler { get; set; }

    /// <summary>
    /// Errors are caught inside because nothing can await this async void method. Each call
    /// replaces the previous token source, so only the latest request can set the image.
    /// </summary>
    private async void VorschauAnfordern(bool sofort = false)
    {
        // Eine noch laufende Vorschau wird abgebrochen.
        _vorschauAbbruch?.Cancel();
        // The local copy lets the finally block tell whether a newer request has replaced this
        // one.
        var abbruch = _vorschauAbbruch = new CancellationTokenSource();
        try
        {
            VorschauLaedt = true;
            // The delay collects quick successive changes into one render.
            if (!sofort)
                await Task.Delay(350, abbruch.Token);
            // The draft is read after the delay so it holds the latest input. The PDF is then
            // built on the thread pool to keep the window responsive.
            var entwurf = profil.Entwurf();
            var seiten = await PdfRenderer.RendereAsync(await Task.Run(() => profil.MusterrechnungPdf(entwurf), abbruch.Token),
                110);
            // Rendering takes no token, so cancellation is checked again before the result is
            // shown.
            if (abbruch.IsCancellationRequested) return;
            // Only the first page is shown; an empty result clears the image.
            Musterbild = seiten.Count > 0 ? seiten[0].Bild : null;
            VorschauFehler = null;
        }
        catch (OperationCanceledException) { }
        catch (Exception ausnahme)
        {
            // Die Vorschau ist Beiwerk im Einrichtungsassistenten und darf nichts blockieren.
            Log.Warning(ausnahme, "Vorschau der Musterrechnung im Einrichtungsassistenten");
            VorschauFehler = "Die Vorschau lässt sich gerade nicht anzeigen. Ihre Angaben sind davon nicht betroffen.";
        }
        finally
        {
            // A cancelled older request leaves the loading indicator to the newer one that is
            // still running.
            if (ReferenceEquals(_vorschauAbbruch, abbruch))
                VorschauLaedt = false;
        }
    }

    /// <summary>
    /// Builds the full sample PDF for the document dialog, without the delay or cancellation used
    /// by the inline preview.
    /// </summary>
    [RelayCommand] private Task MusterrechnungAsync() => SicherAsync(async () =>
    {
        var entwurf = profil.Entwurf();
        var pdf = await Task.Run(() => profil.MusterrechnungPdf(entwurf));
        Dialoge.PdfAnzeigen(pdf, "Musterrechnung.pdf");
    });

    #endregion

    #region Sichern

    /// <summary>Ob ein zweiter Ort schon steht.</summary>
    public bool HatZusatzOrdner => !string.IsNullOrWhiteSpace(ZusatzOrdner);

    /// <summary>Der zweite Ort, an dem Obtelix beim Beenden mit sichert.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HatZusatzOrdner))]
    public partial string? ZusatzOrdner { get; set; }

    /// <summary>Wählt den zweiten Sicherungsort über die Sicherungsanzeige.</summary>
    [RelayCommand] private Task SicherungsortWaehlenAsync() => SicherAsync(async () =>
    {
        // A false result leaves the folder and status as they were. On success, the folder is
        // re-read from the settings.
        if (!await sicherung.ZweitenOrtWaehlenAsync())
            return;
        ZusatzOrdner = einstellungen.ZusatzBackupOrdner;
        StandAktualisieren();
    });

    /// <summary>Ob der Passwortschutz schon steht.</summary>
    [ObservableProperty]
    public partial bool Passwortschutz { get; set; }

    [RelayCommand] private Task PasswortschutzEinrichtenAsync() => SicherAsync(async () =>
    {
        // Does nothing if protection already exists or the current step cannot be committed. The
        // step is saved first because the wizard closes right after.
        if (Passwortschutz || !await SchrittVerlassenAsync())
            return;
        var eingabe = Dialoge.Verschluesselung(VerschluesselungModus.Einrichten, tresor, pfade.Basis);
        // A null result means the dialog was cancelled, and no protection is set up.
        if (eingabe is null)
            return;
        // The wizard closes as finished and hands the restart to the follow-up action, so it runs
        // only after the wizard is gone.
        tresor.Einrichten(eingabe.Passwort, eingabe.Wiederherstellung);
        // Die Datendatei wird im laufenden Betrieb nicht umgeschrieben: Der Neustart verschlüsselt sie.
        Schliessen(false, folgeaktion: () =>
        {
            Neustart.Ausfuehren();
            return Task.CompletedTask;
        });
    });

    #endregion

    #region Loslegen – Eingaben aus dem Assistenten heraus

    /// <summary>„Kunden übernehmen…“ schließt den Assistenten und öffnet danach die Kundenübernahme.</summary>
    [RelayCommand] private Task KundenUebernehmenAsync() => Abschliessen(
        nach: () => navigation.GeheZuAsync<KundenUebernahmeViewModel>());

    /// <summary>„Neuen Kunden anlegen“ schließt den Assistenten und legt danach einen neuen Kunden an.</summary>
    [RelayCommand] private Task KundeAnlegenAsync() => Abschliessen(
        nach: () => navigation.GeheZuAsync<KundeDetailViewModel>(vm => vm.NeuAsync()));

    /// <summary>„Rechnungen übernehmen…“ schließt den Assistenten und startet danach die Übernahme von Rechnungen.</summary>
    [RelayCommand] private Task RechnungenUebernehmenAsync() => Abschliessen(belegAktionen.RechnungenUebernehmenAsync);

    /// <summary>„E-Mail-Versand…“ schließt den Assistenten und öffnet die Einstellungen am Reiter „E-Mail“.</summary>
    [RelayCommand] private Task EmailEinrichtenAsync() => Abschliessen(
        () => EinstellungenViewModel.OeffneAsync(navigation, "E-Mail"));

    /// <summary>„Mein Gewerbe prüfen“ schließt den Assistenten und öffnet danach das Profil.</summary>
    [RelayCommand] private Task ProfilOeffnenAsync() => Abschliessen(
        () => navigation.GeheZuAsync<ProfilViewModel>(null, true));

    /// <summary>Schaltet vom Assistenten zur angewählten Eingabe: Der aktuelle Schritt wird übernommen, danach verschwindet der Assistent und <paramref name="nach"/> startet. Bei ungültigen Angaben bleibt der Assistent stehen.</summary>
    private Task Abschliessen(Func<Task> nach) => SicherAsync(async () =>
    {
        // Uses the strict variant of SchrittVerlassenAsync: invalid input keeps the wizard open
        // instead of offering to discard it.
        if (!await SchrittVerlassenAsync())
            return;
        Schliessen(spaeter: false, folgeaktion: nach);
    });

    #endregion
}
