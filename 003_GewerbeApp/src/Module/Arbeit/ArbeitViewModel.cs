/*
 * View model of the work log page: records entries, runs the timer (refreshed each minute while
 * the page is shown), toggles billable, creates invoices and service records. Menu, overview,
 * search and Anliegen open it; ArbeitView forwards Loaded and Unloaded to AnsichtAktiv.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Arbeit;

/// <summary>Das Arbeitsprotokoll: Einträge erfassen, Stoppuhr und Abrechnung.</summary>
public sealed partial class ArbeitViewModel(IDialogService dialoge, ArbeitService arbeit, BelegAktionen belegAktionen, IUhr uhr,
    KundenService kunden, LeistungsnachweisService nachweise, VersandService versand, EmailVersand email, Benachrichtigung info,
    ProfilService profil)
    : SeiteViewModel(dialoge)
{
    /// <summary>
    /// Ticks once a minute on the UI thread, and only between AnsichtAktiv(true) and
    /// AnsichtAktiv(false).
    /// </summary>
    private readonly DispatcherTimer _takt = new() { Interval = TimeSpan.FromMinutes(1) };

    /// <summary>
    /// Rebuilt from arbeit.ListeAsync on every LadenAsync; Takt scans these rows for a running
    /// timer.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<ArbeitZeile> _liste = [];
    [ObservableProperty] private ArbeitZeile? _auswahl;
    /// <summary>
    /// A change raises AnliegenDesKunden, so the picker of open Anliegen follows the chosen
    /// customer.
    /// </summary>
    [ObservableProperty] private Guid? _kundeId;
    [ObservableProperty] private Guid? _anliegenId;
    /// <summary>
    /// The default value marks a form not yet set up; LadenAsync fills Datum and Stundensatz only
    /// while it is still default.
    /// </summary>
    [ObservableProperty] private DateOnly _datum;
    [ObservableProperty] private TimeOnly? _von;
    [ObservableProperty] private TimeOnly? _bis;
    [ObservableProperty] private int _pauseMinuten;
    [ObservableProperty] private decimal _stunden;
    [ObservableProperty] private string _taetigkeit = "";
    [ObservableProperty] private string _beschreibung = "";
    [ObservableProperty] private decimal _stundensatz;
    [ObservableProperty] private decimal _kilometer;
    [ObservableProperty] private IReadOnlyList<KundeAuswahl> _kunden = [];
    [ObservableProperty] private IReadOnlyList<AnliegenAuswahl> _anliegen = [];
    [ObservableProperty] private IReadOnlyList<string> _taetigkeiten = [];
    [ObservableProperty] private IReadOnlyList<UnabgerechnetSumme> _unabgerechnet = [];

    /// <summary>Die offenen Anliegen des gewählten Kunden.</summary>
    public IReadOnlyList<AnliegenAuswahl> AnliegenDesKunden => Anliegen.Where(a => a.KundeId == KundeId).ToList();

    /// <summary>
    /// AnliegenDesKunden is computed from both KundeId and Anliegen, so both change hooks raise its
    /// notification; without them the bound list would keep showing the previous customer's
    /// entries.
    /// </summary>
    partial void OnKundeIdChanged(Guid? value) => OnPropertyChanged(nameof(AnliegenDesKunden));
    partial void OnAnliegenChanged(IReadOnlyList<AnliegenAuswahl> value) => OnPropertyChanged(nameof(AnliegenDesKunden));

    public override string Titel => "Arbeitsprotokoll";

    public override async Task LadenAsync()
    {
        Liste = (await arbeit.ListeAsync()).Select(ArbeitZeile.Aus).ToList();
        // Runs only on the first load: later reloads, such as the one each minute from Takt, keep
        // the date and hourly rate the user has typed.
        if (Datum == default) (Datum, Stundensatz) = (uhr.Heute, (await profil.LadenAsync()).StandardStundensatz);
        Kunden = (await kunden.ListeAsync()).Select(k => new KundeAuswahl(k.Id, k.Name)).ToList();
        Anliegen = await arbeit.OffeneAnliegenAsync();
        Taetigkeiten = await arbeit.TaetigkeitenAsync();
        // LeistungsnachweisAsync reads these sums to find a customer's oldest unbilled work.
        Unabgerechnet = await arbeit.UnabgerechnetAsync();
    }

    /// <summary>Solange die Seite sichtbar ist, läuft die Anzeige einer laufenden Stoppuhr mit.</summary>
    public void AnsichtAktiv(bool aktiv)
    {
        // Detaching and stopping first means repeated AnsichtAktiv(true) calls attach Takt only
        // once; removing a handler that is not attached does nothing.
        _takt.Tick -= Takt;
        _takt.Stop();
        if (!aktiv) return;
        _takt.Tick += Takt;
        _takt.Start();
    }

    /// <summary>
    /// A tick reloads the page only while some row's entry has a running timer; otherwise it does
    /// nothing. The SicherAsync task is not awaited.
    /// </summary>
    private void Takt(object? sender, EventArgs e)
    {
        if (Liste.Any(z => z.Eintrag.LaeuftTimer)) _ = SicherAsync(LadenAsync);
    }

    /// <summary>Ein neuer Eintrag für den Kunden, optional zu einem Anliegen.</summary>
    public async Task NeuFuerAsync(Guid kundeId, Guid? anliegenId, string? taetigkeit)
    {
        // Lists are reloaded before the form is reset; Datum is set explicitly because LadenAsync
        // no longer touches it once it is set.
        await LadenAsync();
        (KundeId, AnliegenId, Datum, Taetigkeit, Stunden, Beschreibung) = (kundeId, anliegenId, uhr.Heute, taetigkeit ?? "", 0m, "");
        (Von, Bis, PauseMinuten, Kilometer) = (null, null, 0, 0m);
    }

    /// <summary>
    /// Throws a GeschaeftsregelException while no customer is chosen, so nothing is sent to
    /// arbeit.AnlegenAsync.
    /// </summary>
    private ArbeitDaten Daten() => new(KundeId ?? throw new GeschaeftsregelException("Bitte einen Kunden wählen."),
        AnliegenId, Datum, Von, Bis, PauseMinuten, Stunden, Taetigkeit, Beschreibung, Stundensatz, Kilometer, true);

    [RelayCommand]
    private Task SpeichernAsync() => SicherAsync(async () =>
    {
        await arbeit.AnlegenAsync(Daten());
        // KundeId is non-null here because Daten() would have thrown. The form is reset for the
        // same customer, with no Anliegen and an empty activity.
        await NeuFuerAsync(KundeId!.Value, null, null);
    });

    [RelayCommand]
    private Task TimerStartenAsync() => SicherAsync(async () =>
    {
        // The timer takes the customer, Anliegen and activity from the form, with the same
        // customer check as Daten().
        await arbeit.TimerStartenAsync(KundeId ?? throw new GeschaeftsregelException("Bitte einen Kunden wählen."), AnliegenId, Taetigkeit);
        await LadenAsync();
    });

    [RelayCommand]
    private Task TimerStoppenAsync() => SicherAsync(async () =>
    {
        // Stops the timer that arbeit reports as running, not the selected row. If none is
        // running, it only reloads.
        if (await arbeit.LaufenderTimerAsync() is { } laufend) await arbeit.TimerStoppenAsync(laufend.Id);
        await LadenAsync();
    });

    [RelayCommand]
    private Task LoeschenAsync() => Auswahl is not { } zeile ? Task.CompletedTask : SicherAsync(async () =>
    {
        await arbeit.LoeschenAsync(zeile.Id);
        await LadenAsync();
    });

    [RelayCommand]
    private Task RechnungErstellenAsync() => Auswahl is not { } zeile ? Task.CompletedTask : SicherAsync(async () =>
        await belegAktionen.OeffnenAsync(await arbeit.RechnungErstellenAsync(zeile.Eintrag.KundeId)));

    /// <summary>Schaltet den gewählten Eintrag zwischen abrechenbar und nicht abrechenbar um.</summary>
    [RelayCommand]
    private Task AbrechenbarUmschaltenAsync() => Auswahl is not { } zeile ? Task.CompletedTask : SicherAsync(async () =>
    {
        // Passes true only when the entry is NichtAbrechenbar. A non-billable entry is made
        // billable, and every other status gets false.
        await arbeit.SetzeAbrechenbarAsync(zeile.Id, zeile.Eintrag.Status == ArbeitStatus.NichtAbrechenbar);
        await LadenAsync();
    });

    /// <summary>
    /// Leistungsnachweis für den Kunden des gewählten Eintrags (sonst den gewählten Kunden), ab seiner
    /// ältesten offenen Arbeit bis heute; erstellt wird er angezeigt und auf Wunsch per E-Mail gesendet.
    /// </summary>
    [RelayCommand]
    private Task LeistungsnachweisAsync() => SicherAsync(async () =>
    {
        // The selected row's customer wins over the form's customer; both may be null.
        var kundeId = Auswahl?.Eintrag.KundeId ?? KundeId;
        // With no unbilled work, the start is the first of the current month. On the 17th,
        // AddDays(1 - 17) goes back 16 days to the 1st.
        var von = Unabgerechnet.FirstOrDefault(s => s.KundeId == kundeId)?.Aeltester ?? uhr.Heute.AddDays(1 - uhr.Heute.Day);
        // A null result, for example a cancelled dialog, ends the command before anything is shown
        // or sent.
        if (Dialoge.Leistungsnachweis(nachweise, arbeit, Kunden, kundeId, von, uhr.Heute, []) is not { } nachweis) return;
        Dialoge.PdfAnzeigen(nachweis.Pdf, nachweis.Dateiname);
        if (!Dialoge.Bestaetigen("Leistungsnachweis senden?", "Den Leistungsnachweis per E-Mail an den Kunden senden?", "Senden", "Nicht senden")) return;
        var entwurf = await versand.NachweisAsync(nachweis.Id);
        // The notification is shown only when VersendenAsync returns a result.
        if (await email.VersendenAsync(entwurf, nachweis.Id) is { } weg) info.Zeige(EmailVersand.Meldung(weg, entwurf.An));
    });
}
