/*
 * View model of the catalogue page of services and articles used in documents: it lists them, with
 * or without archived ones, and saves a new or edited item through KatalogService. The menu entry
 * Leistungen opens it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Katalog;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Katalog;

/// <summary>Leistungen und Artikel, die in Belege übernommen werden.</summary>
public sealed partial class KatalogViewModel(IDialogService dialoge, KatalogService katalog) : SeiteViewModel(dialoge)
{
    [ObservableProperty] private IReadOnlyList<Artikel> _liste = [];
    [ObservableProperty] private Artikel? _auswahl;
    [ObservableProperty] private bool _mitArchivierten;

    public override string Titel => "Leistungen";

    public override async Task LadenAsync() => Liste = await katalog.ListeAsync(MitArchivierten);

    partial void OnMitArchiviertenChanged(bool value) => _ = SicherAsync(LadenAsync);

    [RelayCommand]
    private void Neu() => Auswahl = new Artikel();

    [RelayCommand]
    private Task SpeichernAsync() => Auswahl is not { } artikel ? Task.CompletedTask : SicherAsync(async () =>
    {
        var neu = !Liste.Contains(artikel);
        var id = await katalog.SpeichernAsync(neu ? null : artikel.Id, a =>
            (a.Nummer, a.Bezeichnung, a.Beschreibung, a.Einheit, a.Einzelpreis, a.UstSatz, a.Archiviert) =
            (artikel.Nummer, artikel.Bezeichnung, artikel.Beschreibung, artikel.Einheit, artikel.Einzelpreis, artikel.UstSatz, artikel.Archiviert));
        await LadenAsync();
        Auswahl = Liste.FirstOrDefault(a => a.Id == id);
    });
}
