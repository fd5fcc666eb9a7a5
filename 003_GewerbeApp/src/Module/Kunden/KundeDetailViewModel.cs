using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Kunden;

/// <summary>Ein Kunde zum Anlegen oder Bearbeiten, mit seinen Belegen.</summary>
public sealed partial class KundeDetailViewModel(IDialogService dialoge, KundenService kunden, BelegService belege,
    BelegAktionen belegAktionen, Navigation navigation) : SeiteViewModel(dialoge)
{
    private Guid? _id;

    /// <summary>Die Angaben, an die die Felder gebunden sind; gespeichert wird beim Speichern.</summary>
    [ObservableProperty] private Kunde _kunde = new("");
    [ObservableProperty] private IReadOnlyList<BelegListenEintrag> _belege = [];

    public override string Titel => _id is null ? "Neuer Kunde" : Kunde.Anzeigename;

    public Task NeuAsync()
    {
        _id = null;
        Kunde = new Kunde("");
        Belege = [];
        return Task.CompletedTask;
    }

    public async Task LadeAsync(Guid id)
    {
        _id = id;
        Kunde = await kunden.LadenAsync(id);
        Belege = await belege.ListeAsync(Enum.GetValues<BelegTyp>(), id);
    }

    [RelayCommand]
    private Task SpeichernAsync() => SicherAsync(async () =>
    {
        if (_id is { } id)
            await kunden.SpeichernAsync(id, Uebertrage);
        else
            _id = await kunden.AnlegenAsync(Uebertrage);
        HatAenderungen = false;
        await LadeAsync(_id.Value);
    });

    [RelayCommand]
    private Task BelegOeffnenAsync(BelegListenEintrag? eintrag) =>
        eintrag is null ? Task.CompletedTask : SicherAsync(() => belegAktionen.OeffnenAsync(eintrag.Id));

    [RelayCommand]
    private Task ZurueckAsync() => SicherAsync(() => navigation.GeheZuAsync<KundenListeViewModel>(trenne: true));

    private void Uebertrage(Kunde k)
    {
        (k.Typ, k.Firmenname, k.Anrede, k.Vorname, k.Nachname, k.Zusatz) = (Kunde.Typ, Kunde.Firmenname, Kunde.Anrede, Kunde.Vorname, Kunde.Nachname, Kunde.Zusatz);
        (k.Strasse, k.Plz, k.Ort, k.Land, k.Email, k.Telefon, k.Website) = (Kunde.Strasse, Kunde.Plz, Kunde.Ort, Kunde.Land, Kunde.Email, Kunde.Telefon, Kunde.Website);
        (k.UstIdNr, k.LeitwegId, k.Notiz, k.ERechnung, k.ZahlungszielTage) = (Kunde.UstIdNr, Kunde.LeitwegId, Kunde.Notiz, Kunde.ERechnung, Kunde.ZahlungszielTage);
    }
}
