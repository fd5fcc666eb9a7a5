/*
 * Builds the side menu and keeps its selection in step with the navigation. The upper entries
 * carry a group name and are also offered as a grouped view; both lists are handed to the global
 * search. Choosing an entry in either list reaches OeffneAsync through the generated change hooks.
 * Synchronisiere writes the current page's entry back into Ausgewaehlt or AusgewaehltUnten
 * whenever Navigation.AktuelleSeite changes, and the _synchronisiere flag keeps this write-back
 * from starting a second navigation. StartAsync picks the first page when the window loads.
 */
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Infrastruktur;
using Serilog;

namespace Gewerbe.App;

/// <summary>
/// SeitenTyp is the view model type used to match the current page back to its entry. Oeffnen
/// performs the navigation, Unten marks entries of the lower list, and Gruppe is the grouping key,
/// empty for ungrouped entries. ToString returns only Titel instead of the record's list of
/// members.
/// </summary>
public sealed record NavEintrag(string Titel, string Icon, Type SeitenTyp, Func<Task> Oeffnen, bool Unten = false, string Gruppe = "")
{
    public override string ToString() => Titel;
}

public sealed partial class HauptViewModel : ObservableObject
{
    private readonly GlobaleSuche _suche;
    private readonly IDialogService _dialoge;
    /// <summary>
    /// True only while Synchronisiere sets the selection properties, so the change hooks can tell
    /// this write-back from a choice by the user.
    /// </summary>
    private bool _synchronisiere;
    /// <summary>
    /// The last entry that matched a page. Synchronisiere falls back to it when the current page
    /// belongs to no entry.
    /// </summary>
    private NavEintrag? _aktiverEintrag;

    public HauptViewModel(Navigation navigation, Benachrichtigung benachrichtigung, Datenpfade pfade, GlobaleSuche suche, IDialogService dialoge,
        Lizenzanzeige lizenz, Sicherungsanzeige sicherung)
    {
        _suche = suche;
        Lizenz = lizenz;
        Sicherung = sicherung;
        _dialoge = dialoge;
        Navigation = navigation;
        Benachrichtigung = benachrichtigung;
        Datenordner = pfade.Basis;
        // ToString(3) yields three parts, for example 1.4.2. The string is empty when the assembly
        // carries no version.
        Version = typeof(HauptViewModel).Assembly.GetName().Version?.ToString(3) ?? "";

        // Übersicht and Termine get the empty Gruppe and therefore form a group of their own in
        // EintraegeGruppiert.
        Eintraege =
        [
            Nav<Module.Uebersicht.UebersichtViewModel>("Übersicht", "\uE80F"),
            Nav<Module.Termine.TermineViewModel>("Termine & Fristen", "\uE787"),
            Nav<Module.Kunden.KundenListeViewModel>("Kunden", "\uE716", GruppeVerkauf),
            Nav<Module.Kundenanliegen.AnliegenViewModel>("Kundenanliegen", "\uE8BD", GruppeVerkauf),
            Nav<Module.Belege.AngeboteViewModel>("Angebote", "\uE8A5", GruppeVerkauf),
            Nav<Module.Belege.AuftraegeViewModel>("Aufträge", "\uE8FB", GruppeVerkauf),
            Nav<Module.Vertraege.VertraegeViewModel>("Verträge", "\uE8EE", GruppeVerkauf),
            Nav<Module.Arbeit.ArbeitViewModel>("Arbeitsprotokoll", "\uE916", GruppeArbeit),
            Nav<Module.Fahrten.FahrtenViewModel>("Fahrtenbuch", "\uE804", GruppeArbeit),
            Nav<Module.Belege.RechnungenViewModel>("Rechnungen", "\uE8C7", GruppeAbrechnung),
            Nav<Module.Mahnwesen.MahnwesenViewModel>("Mahnwesen", "\uE7BA", GruppeAbrechnung),
            Nav<Module.Ausgaben.AusgabenViewModel>("Ausgaben", "\uE7BF", GruppeFinanzen),
            Nav<Module.Bank.BankViewModel>("Bank", "\uE825", GruppeFinanzen),
            Nav<Module.Euer.EuerViewModel>("EÜR", "\uE9D2", GruppeFinanzen),
        ];
        // These entries are built directly with Unten set to true. Synchronisiere uses that flag
        // to choose which of the two selection properties it sets.
        EintraegeUnten =
        [
            new NavEintrag("Leistungen", "\uE8FD", typeof(Module.Katalog.KatalogViewModel), () => navigation.GeheZuAsync<Module.Katalog.KatalogViewModel>(trenne: true), true),
            new NavEintrag("Mein Gewerbe", "\uE77B", typeof(Module.Profil.ProfilViewModel), () => navigation.GeheZuAsync<Module.Profil.ProfilViewModel>(trenne: true), true),
            new NavEintrag("Einstellungen", "\uE713", typeof(Module.Einstellungen.EinstellungenViewModel), () => navigation.GeheZuAsync<Module.Einstellungen.EinstellungenViewModel>(trenne: true), true),
            new NavEintrag("Hilfe & Feedback", "\uE897", typeof(Module.Hilfe.HilfeViewModel), () => navigation.GeheZuAsync<Module.Hilfe.HilfeViewModel>(trenne: true), true),
        ];
        // No sort is added, so the groups appear in the order in which they first occur in
        // Eintraege.
        EintraegeGruppiert = new ListCollectionView(Eintraege.ToList());
        EintraegeGruppiert.GroupDescriptions.Add(new PropertyGroupDescription("Gruppe"));
        // The search sees all entries, the upper list first.
        suche.Seiten = [.. Eintraege, .. EintraegeUnten];
        navigation.PropertyChanged += NavigationGeaendert;
    }

    /// <summary>Dieselben Menüpunkte, nach Gruppe gruppiert.</summary>
    public ListCollectionView EintraegeGruppiert { get; }

    [RelayCommand]
    private async Task SucheAsync()
    {
        // The dialog returns the chosen entry, or null when it is cancelled. After opening,
        // Synchronisiere runs directly so the menu marks the page that was found.
        var eintrag = _dialoge.Suche(_suche.EintraegeAsync);
        if (eintrag is null) return;
        try { await eintrag.Oeffnen(); Synchronisiere(); }
        catch (GeschaeftsregelException ex) { _dialoge.Hinweis("Hinweis", ex.Message); }
        catch (Exception ex) { Log.Error(ex, "Suchtreffer konnte nicht geöffnet werden"); _dialoge.Fehler("Fehler", $"Der Eintrag konnte nicht geöffnet werden: {ex.Message}"); }
    }

    /// <summary>
    /// Builds an upper-list entry whose Oeffnen calls GeheZuAsync for T with trenne: true, the same
    /// call the lower entries use.
    /// </summary>
    private NavEintrag Nav<T>(string titel, string icon, string gruppe = "") where T : SeiteViewModel
        => new(titel, icon, typeof(T), () => Navigation.GeheZuAsync<T>(trenne: true), Gruppe: gruppe);

    // Die vier Hauptbereiche des Hauptmenüs. Reihenfolge = Anzeigereihenfolge.
    private const string GruppeVerkauf = "Kunden & Verkauf";
    private const string GruppeArbeit = "Arbeit & Wege";
    private const string GruppeAbrechnung = "Abrechnung";
    private const string GruppeFinanzen = "Finanzen";

    public Navigation Navigation { get; }
    public Benachrichtigung Benachrichtigung { get; }
    public Lizenzanzeige Lizenz { get; }
    public Sicherungsanzeige Sicherung { get; }
    public IReadOnlyList<NavEintrag> Eintraege { get; }
    public IReadOnlyList<NavEintrag> EintraegeUnten { get; }
    public string Datenordner { get; }
    public string Version { get; }
    [ObservableProperty] private NavEintrag? _ausgewaehlt;
    [ObservableProperty] private NavEintrag? _ausgewaehltUnten;

    public Task StartAsync(bool profilUnvollstaendig) => profilUnvollstaendig
        ? Navigation.GeheZuAsync<Module.Profil.ProfilViewModel>(trenne: true)
        : Navigation.GeheZuAsync<Module.Uebersicht.UebersichtViewModel>(trenne: true);

    /// <summary>
    /// Task.Yield resumes later on the same context, so Synchronisiere runs only after whatever
    /// started this call, a selection change or a mouse-up, has finished.
    /// </summary>
    public async Task OeffneAsync(NavEintrag eintrag)
    {
        await eintrag.Oeffnen();
        await Task.Yield();
        Synchronisiere();
    }

    private void NavigationGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reacts only to page changes, so navigation started anywhere else also moves the menu
        // selection.
        if (e.PropertyName == nameof(Navigation.AktuelleSeite)) Synchronisiere();
    }

    /// <summary>
    /// Hält die Menüauswahl beider Listen am aktuellen Ziel. Ist die
    /// Seite in keiner Liste (etwa eine übergreifende Suche), bleibt der zuletzt
    /// gewählte Eintrag stehen.
    /// </summary>
    private void Synchronisiere()
    {
        // Example: if the current page is an AngeboteViewModel, fund is the Angebote entry,
        // Ausgewaehlt becomes that entry and AusgewaehltUnten becomes null. If no entry has ever
        // matched, nothing changes.
        var typ = Navigation.AktuelleSeite?.GetType();
        var fund = Eintraege.Concat(EintraegeUnten).FirstOrDefault(n => n.SeitenTyp == typ);
        fund ??= _aktiverEintrag;
        if (fund is null) return;
        _aktiverEintrag = fund;
        // The flag stays set around both assignments, so neither change hook opens the page again.
        // Clearing the other list's selection leaves only one list showing a selection.
        _synchronisiere = true;
        Ausgewaehlt = fund.Unten ? null : fund;
        AusgewaehltUnten = fund.Unten ? fund : null;
        _synchronisiere = false;
    }

    /// <summary>Öffnet den gewählten Menüpunkt, sofern die Auswahl nicht aus der
    /// Synchronisierung stammt.</summary>
    partial void OnAusgewaehltChanged(NavEintrag? value)
    {
        // Null arrives when Synchronisiere clears this list because the entry belongs to the other
        // list, and it is ignored. The property hook cannot await, so the task is started and
        // discarded; OeffneMitMeldungAsync reports its errors.
        if (_synchronisiere || value is null) return;
        _ = OeffneMitMeldungAsync(value);
    }

    private async Task OeffneMitMeldungAsync(NavEintrag eintrag)
    {
        try { await OeffneAsync(eintrag); return; }
        catch (GeschaeftsregelException ex) { _dialoge.Hinweis("Hinweis", ex.Message); }
        catch (Exception ex) { Log.Error(ex, "Menüpunkt konnte nicht geöffnet werden"); _dialoge.Fehler("Fehler", $"Der Eintrag konnte nicht geöffnet werden: {ex.Message}"); }
        await Task.Yield();
        Synchronisiere();
    }

    partial void OnAusgewaehltUntenChanged(NavEintrag? value)
    {
        // Same rule as OnAusgewaehltChanged, for the lower list.
        if (_synchronisiere || value is null) return;
        _ = OeffneMitMeldungAsync(value);
    }
}
