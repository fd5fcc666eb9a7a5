/*
 * View model of the page that creates or edits one customer, with their documents, figures and
 * history; it saves through KundenService and adds manual history entries. Customer list, search,
 * overview, setup and BelegAktionen open it through NeuAsync or LadeAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.Core.Allgemein;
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
    [ObservableProperty] private IReadOnlyList<HistorienZeile> _historie = [];
    [ObservableProperty] private KundenKennzahlen? _kennzahlen;

    /// <summary>Der Eintrag, den <see cref="EintragHinzufuegenCommand"/> von Hand in die Historie schreibt.</summary>
    [ObservableProperty] private EreignisTyp _eintragTyp = EreignisTyp.Notiz;
    [ObservableProperty] private string _eintragTitel = "";
    [ObservableProperty] private string _eintragDetails = "";

    public override string Titel => _id is null ? "Neuer Kunde" : Kunde.Anzeigename;

    public Task NeuAsync()
    {
        _id = null;
        Kunde = new Kunde("");
        Belege = [];
        Historie = [];
        Kennzahlen = null;
        return Task.CompletedTask;
    }

    public async Task LadeAsync(Guid id)
    {
        _id = id;
        Kunde = await kunden.LadenAsync(id);
        Belege = await belege.ListeAsync(Enum.GetValues<BelegTyp>(), id);
        Kennzahlen = await kunden.KennzahlenAsync(id);
        // Only document references can be opened from here, so other references are not carried.
        Historie = (await kunden.HistorieAsync(id)).Select(e => new HistorienZeile(Anzeige.Icon(e.Typ), e.Titel, e.Details ?? "",
            e.Zeitpunkt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", Geld.De), Anzeige.Art(e.Typ), e.ManuellErfasst,
            e.BezugTyp == "Beleg" ? e.BezugTyp : null, e.BezugTyp == "Beleg" ? e.BezugId : null)).ToList();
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
    private Task EintragHinzufuegenAsync() => _id is not { } id ? Task.CompletedTask : SicherAsync(async () =>
    {
        await kunden.EintragHinzufuegenAsync(id, EintragTyp, EintragTitel, EintragDetails);
        (EintragTitel, EintragDetails) = ("", "");
        await LadeAsync(id);
    });

    [RelayCommand]
    private Task ArchivierenAsync() => _id is not { } id ? Task.CompletedTask : SicherAsync(async () =>
    {
        await kunden.ArchivierenAsync(id, !Kunde.Archiviert);
        await LadeAsync(id);
    });

    [RelayCommand]
    private Task HistorieOeffnenAsync(HistorienZeile? zeile) =>
        zeile?.BezugId is not { } belegId ? Task.CompletedTask : SicherAsync(() => belegAktionen.OeffnenAsync(belegId));

    [RelayCommand]
    private Task ZurueckAsync() => SicherAsync(() => navigation.GeheZuAsync<KundenListeViewModel>(trenne: true));

    private void Uebertrage(Kunde k)
    {
        (k.Typ, k.Firmenname, k.Anrede, k.Vorname, k.Nachname, k.Zusatz) = (Kunde.Typ, Kunde.Firmenname, Kunde.Anrede, Kunde.Vorname, Kunde.Nachname, Kunde.Zusatz);
        (k.Strasse, k.Plz, k.Ort, k.Land, k.Email, k.Telefon, k.Website) = (Kunde.Strasse, Kunde.Plz, Kunde.Ort, Kunde.Land, Kunde.Email, Kunde.Telefon, Kunde.Website);
        (k.UstIdNr, k.LeitwegId, k.Notiz, k.ERechnung, k.ZahlungszielTage) = (Kunde.UstIdNr, Kunde.LeitwegId, Kunde.Notiz, Kunde.ERechnung, Kunde.ZahlungszielTage);
    }
}
