/*
 * Shows the customer list with a quick text filter. LadenAsync fetches the entries into _alle, and
 * Filtern derives the visible Liste and the count text from _alle and the search. Changing the
 * search only refilters in memory, while toggling archived customers reloads from the service.
 * Commands go through the navigation to the import or detail page, each wrapped in SicherAsync.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Kunden;

/// <summary>Die Kundenliste-Code-Behind.</summary>
public partial class KundenListeView : UserControl
{
    /// <summary>Erzeugt die Ansicht</summary>
    public KundenListeView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Kundenliste mit Schnellsuche.
/// </summary>
public sealed partial class KundenListeViewModel : SeiteViewModel
{
    private readonly KundenService _kunden;
    private readonly Navigation _navigation;
    /// <summary>
    /// The full result of the last load. Filtern always starts from here, so clearing the search
    /// brings back every entry without a reload.
    /// </summary>
    private IReadOnlyList<KundenListenEintrag> _alle = Array.Empty<KundenListenEintrag>();

    [ObservableProperty] private IReadOnlyList<KundenListenEintrag> _liste = Array.Empty<KundenListenEintrag>();
    [ObservableProperty] private string _suche = "";
    [ObservableProperty] private bool _mitArchivierten;
    [ObservableProperty] private string _anzahlText = "";

    /// <summary>Erzeugt den Kundenlisten-Zwischenträger</summary>
    public KundenListeViewModel(IDialogService dialoge, KundenService kunden, Navigation navigation)
        : base(dialoge)
    {
        _kunden = kunden;
        _navigation = navigation;
    }

    /// <inheritdoc />
    public override string Titel => "Kunden";

    /// <inheritdoc />
    public override async Task LadenAsync()
    {
        // MitArchivierten is passed to the service, so archived customers only reach _alle through
        // a reload. Filtern must follow so that Liste and the count match the new data.
        _alle = await _kunden.ListeAsync(MitArchivierten);
        Filtern();
    }

    /// <summary>Schnellfilter – nach Name, Nummer, Ort, Mail</summary>
    private void Filtern()
    {
        // Because of the trim, a search of only spaces counts as empty.
        var s = Suche.Trim();
        // A customer matches when any of the four fields contains the text, ignoring case under
        // the current culture. An empty search shows _alle itself.
        Liste = string.IsNullOrEmpty(s)
            ? _alle
            : _alle.Where(k => k.Name.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                || k.Kundennummer.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                || k.Ort.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                || k.Email.Contains(s, StringComparison.CurrentCultureIgnoreCase)).ToList();
        // Example: 120 loaded and 7 matching gives "7 von 120 Kunden". If every entry matches, the
        // text reads "120 Kunden".
        AnzahlText = Liste.Count == _alle.Count
            ? $"{_alle.Count} Kunden"
            : $"{Liste.Count} von {_alle.Count} Kunden";
    }

    /// <summary>Filter direkt</summary>
    partial void OnSucheChanged(string value) => Filtern();

    /// <summary>Archivierte – lädt richtig neu</summary>
    partial void OnMitArchiviertenChanged(bool value) => _ = SicherAsync(LadenAsync);

    /// <summary>Massenübernahme</summary>
    [RelayCommand]
    private Task UebernehmenAsync() => SicherAsync(
        () => _navigation.GeheZuAsync<KundenUebernahmeViewModel>());

    /// <summary>Neuer Kunde</summary>
    [RelayCommand]
    private Task NeuAsync() => SicherAsync(
        () => _navigation.GeheZuAsync<KundeDetailViewModel>(vm => vm.NeuAsync()));

    /// <summary>Kunde öffnen</summary>
    [RelayCommand]
    private Task OeffnenAsync(KundenListenEintrag? kunde) => kunde is null
        ? Task.CompletedTask
        : SicherAsync(() => _navigation.GeheZuAsync<KundeDetailViewModel>(vm => vm.LadeAsync(kunde.Id)));
}
