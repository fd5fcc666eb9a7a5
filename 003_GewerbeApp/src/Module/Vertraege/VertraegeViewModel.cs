/*
 * View model of the contracts page for recurring invoices: it lists the templates, loads a chosen
 * one into the form, saves it and creates the next invoice through VorlagenService. Menu, search
 * and TermineViewModel open it, the last two through OeffneAsync or NeuAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Vertraege;

/// <summary>Verträge: wiederkehrende Rechnungen anlegen, bearbeiten und abrechnen.</summary>
public sealed partial class VertraegeViewModel(IDialogService dialoge, VorlagenService vorlagen, BelegAktionen belegAktionen, IUhr uhr,
    KundenService kunden)
    : SeiteViewModel(dialoge)
{
    private Guid? _id;

    [ObservableProperty] private IReadOnlyList<VertragZeile> _liste = [];
    [ObservableProperty] private VertragZeile? _auswahl;
    [ObservableProperty] private Guid _kundeId;
    [ObservableProperty] private IReadOnlyList<KundeAuswahl> _kunden = [];
    [ObservableProperty] private string _bezeichnung = "";
    [ObservableProperty] private Intervall _intervall = Intervall.Monatlich;
    [ObservableProperty] private DateOnly _beginn;
    [ObservableProperty] private DateOnly? _ende;
    [ObservableProperty] private string _betreff = "";
    [ObservableProperty] private bool _aktiv = true;

    public ObservableCollection<VorlagePositionZeile> Positionen { get; } = [];

    public override string Titel => "Verträge";

    public override async Task LadenAsync()
    {
        Liste = (await vorlagen.ListeAsync()).Select(e => VertragZeile.Aus(e)).ToList();
        Kunden = (await kunden.ListeAsync()).Select(k => new KundeAuswahl(k.Id, k.Name)).ToList();
    }

    /// <summary>Zeigt einen Vertrag zum Bearbeiten.</summary>
    public async Task OeffneAsync(Guid id)
    {
        await LadenAsync();
        var d = await vorlagen.LadenAsync(id);
        _id = id;
        Auswahl = Liste.FirstOrDefault(z => z.Id == id);
        Setze(d);
    }

    /// <summary>Ein in der Liste gewählter Vertrag kommt ins Formular.</summary>
    partial void OnAuswahlChanged(VertragZeile? value)
    {
        if (value is { } zeile && zeile.Id != _id) _ = SicherAsync(() => OeffneAsync(zeile.Id));
    }

    /// <summary>Ein neuer Vertrag für den Kunden, mit Bezeichnung und optionalem Beginn.</summary>
    public async Task NeuAsync(Guid? kundeId, string bezeichnung, DateOnly? beginn)
    {
        await LadenAsync();
        (_id, Auswahl) = (null, null);
        Setze(new VorlageDaten(kundeId ?? Guid.Empty, bezeichnung, Intervall.Monatlich, beginn ?? uhr.Heute, null, bezeichnung,
            [new VorlagePosition(bezeichnung, null, 1, "Monat", 0)], true));
    }

    private void Setze(VorlageDaten d)
    {
        (KundeId, Bezeichnung, Intervall, Beginn, Ende, Betreff, Aktiv) = (d.KundeId, d.Bezeichnung, d.Intervall, d.Beginn, d.Ende, d.Betreff, d.Aktiv);
        Positionen.Clear();
        foreach (var p in d.Positionen) Positionen.Add(VorlagePositionZeile.Aus(p));
    }

    [RelayCommand]
    private Task NeuerVertragAsync() => SicherAsync(() => NeuAsync(null, "", null));

    [RelayCommand]
    private Task SpeichernAsync() => SicherAsync(async () =>
    {
        var daten = new VorlageDaten(KundeId, Bezeichnung, Intervall, Beginn, Ende, Betreff, Positionen.Select(p => p.AlsPosition()).ToList(), Aktiv);
        if (_id is { } id) await vorlagen.SpeichernAsync(id, daten);
        else _id = await vorlagen.AnlegenAsync(daten);
        HatAenderungen = false;
        await LadenAsync();
    });

    [RelayCommand]
    private Task RechnungErzeugenAsync() => Auswahl is not { } zeile ? Task.CompletedTask : SicherAsync(async () =>
        await belegAktionen.OeffnenAsync(await vorlagen.RechnungErzeugenAsync(zeile.Id)));
}
