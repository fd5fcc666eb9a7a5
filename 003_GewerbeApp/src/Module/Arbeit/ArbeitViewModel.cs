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
public sealed partial class ArbeitViewModel(IDialogService dialoge, ArbeitService arbeit, BelegAktionen belegAktionen, IUhr uhr)
    : SeiteViewModel(dialoge)
{
    private readonly DispatcherTimer _takt = new() { Interval = TimeSpan.FromMinutes(1) };

    [ObservableProperty] private IReadOnlyList<ArbeitZeile> _liste = [];
    [ObservableProperty] private ArbeitZeile? _auswahl;
    [ObservableProperty] private Guid? _kundeId;
    [ObservableProperty] private Guid? _anliegenId;
    [ObservableProperty] private DateOnly _datum;
    [ObservableProperty] private decimal _stunden;
    [ObservableProperty] private string _taetigkeit = "";
    [ObservableProperty] private string _beschreibung = "";
    [ObservableProperty] private decimal _stundensatz;
    [ObservableProperty] private decimal _kilometer;

    public override string Titel => "Arbeitsprotokoll";

    public override async Task LadenAsync()
    {
        Liste = (await arbeit.ListeAsync()).Select(ArbeitZeile.Aus).ToList();
        if (Datum == default) Datum = uhr.Heute;
    }

    /// <summary>Solange die Seite sichtbar ist, läuft die Anzeige einer laufenden Stoppuhr mit.</summary>
    public void AnsichtAktiv(bool aktiv)
    {
        _takt.Tick -= Takt;
        _takt.Stop();
        if (!aktiv) return;
        _takt.Tick += Takt;
        _takt.Start();
    }

    private void Takt(object? sender, EventArgs e)
    {
        if (Liste.Any(z => z.Eintrag.LaeuftTimer)) _ = SicherAsync(LadenAsync);
    }

    /// <summary>Ein neuer Eintrag für den Kunden, optional zu einem Anliegen.</summary>
    public async Task NeuFuerAsync(Guid kundeId, Guid? anliegenId, string? taetigkeit)
    {
        await LadenAsync();
        (KundeId, AnliegenId, Datum, Taetigkeit, Stunden, Beschreibung) = (kundeId, anliegenId, uhr.Heute, taetigkeit ?? "", 0m, "");
    }

    private ArbeitDaten Daten() => new(KundeId ?? throw new GeschaeftsregelException("Bitte einen Kunden wählen."),
        AnliegenId, Datum, null, null, 0, Stunden, Taetigkeit, Beschreibung, Stundensatz, Kilometer, true);

    [RelayCommand]
    private Task SpeichernAsync() => SicherAsync(async () =>
    {
        await arbeit.AnlegenAsync(Daten());
        await NeuFuerAsync(KundeId!.Value, null, null);
    });

    [RelayCommand]
    private Task TimerStartenAsync() => SicherAsync(async () =>
    {
        await arbeit.TimerStartenAsync(KundeId ?? throw new GeschaeftsregelException("Bitte einen Kunden wählen."), AnliegenId, Taetigkeit);
        await LadenAsync();
    });

    [RelayCommand]
    private Task TimerStoppenAsync() => SicherAsync(async () =>
    {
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
}
