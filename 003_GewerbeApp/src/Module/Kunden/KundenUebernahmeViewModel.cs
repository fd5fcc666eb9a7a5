/*
 * Reads a customer list, chosen by dialog, re-read, or dropped onto the page, through the service
 * on a worker thread and wraps each analysed row in a row view model. From the result it builds
 * the summary, the unmapped-column hint and the filtered row list. Every row's Aktion change
 * triggers a recount, and that recount sets the button text and KannUebernehmen. Importing sends
 * all rows with their action and any existing record id to the service, reports the counts and
 * navigates back.
 */
namespace Gewerbe.App.Module.Kunden;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Kunden;
using Gewerbe.Data.Dienste;

/// <summary>
/// Übernahme von Bestandskunden: Kundenliste (Vorlage, Excel oder CSV) einlesen,
/// die Zeilen prüfen und die ausgewählten anlegen bzw. um fehlende Angaben der vorhandenen Datensätze
/// ergänzen.
/// </summary>
public sealed partial class KundenUebernahmeViewModel(
    IDialogService dialoge,
    UebernahmeService dienst,
    Navigation navigation,
    Benachrichtigung info) : SeiteViewModel(dialoge)
{
    private UebernahmeService dienst = dienst;
    private Navigation navigation = navigation;
    private Benachrichtigung info = info;

    /// <summary>
    /// Pairs of description and pattern separated by "|", as the file dialogs expect.
    /// </summary>
    private const string Dateifilter = "Kundenlisten (*.xlsx;*.csv)|*.xlsx;*.csv|Alle Dateien (*.*)|*.*";

    /// <summary>
    /// Set only after an analysis succeeds, so NeuEinlesenAsync re-reads the last file that
    /// actually loaded.
    /// </summary>
    private string? _pfad;
    /// <summary>
    /// Full row set that carries the PropertyChanged subscriptions; Zeilen is only the filtered
    /// view of it.
    /// </summary>
    private IReadOnlyList<KundenUebernahmeZeileViewModel> _alle = [];

    /// <summary>
    /// HatDatei and OhneDatei are computed from Dateiname, so their change must be announced with
    /// it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HatDatei), nameof(OhneDatei))]
    private string? _dateiname;

    [ObservableProperty] private IReadOnlyList<KundenUebernahmeZeileViewModel> _zeilen = [];
    [ObservableProperty] private string _filter = "Alle";
    [ObservableProperty] private string _zusammenfassung = "";
    [ObservableProperty] private string? _spaltenHinweis;
    [ObservableProperty] private string _uebernehmenText = "Übernehmen";
    [ObservableProperty] private bool _kannUebernehmen;
    [ObservableProperty] private bool _hatDubletten;

    public override string Titel => "Bestandskunden übernehmen";

    /// <summary>
    /// Apart from "Alle", each value must equal a row's StatusText exactly, because Filtern
    /// compares the strings.
    /// </summary>
    public IReadOnlyList<string> Filterwerte { get; } =
    [
        "Alle", "Neu", "Vorhanden", "Doppelt", "Fehler",
    ];

    public bool HatDatei => Dateiname is not null;
    public bool OhneDatei => Dateiname is null;

    [RelayCommand]
    private Task ZurueckAsync() => navigation.ZurueckAsync();

    [RelayCommand]
    private void VorlageSpeichern()
    {
        var pfad = Dialoge.DateiSpeichern("Excel-Vorlage für Kunden speichern", "Kunden-Vorlage.xlsx", "Excel-Arbeitsmappe (*.xlsx)|*.xlsx");
        if (pfad is null) return;
        try
        {
            // Only IOException and UnauthorizedAccessException are caught here, and this command is not wrapped in SicherAsync.
            File.WriteAllBytes(pfad, KundenUebernahme.Vorlage());
            info.Zeige("Vorlage gespeichert – in Excel ausfüllen und hier einlesen");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Dialoge.Fehler("Vorlage speichern", "Die Datei konnte nicht gespeichert werden (ist sie noch in Excel geöffnet?).\n\n" + e.Message);
        }
    }

    [RelayCommand]
    private Task DateiWaehlenAsync() => SicherAsync(async () =>
    {
        var pfad = Dialoge.DateiOeffnen("Kundenliste einlesen (Vorlage, Excel oder CSV)", Dateifilter);
        if (pfad is not null) await EinlesenAsync(pfad);
    });

    [RelayCommand]
    private Task NeuEinlesenAsync() => _pfad is null ? Task.CompletedTask : SicherAsync(() => EinlesenAsync(_pfad));

    /// <summary>Datei per Drag &amp; Drop auf die Seite gezogen.</summary>
    public Task DateiAblegenAsync(string pfad) => SicherAsync(() => EinlesenAsync(pfad));

    private async Task EinlesenAsync(string pfad)
    {
        // If the analysis throws, nothing below runs, so the previous file, rows and counts stay
        // as they were.
        var analyse = await Task.Run(() => dienst.KundenAnalysierenAsync(pfad));
        _pfad = pfad;
        Dateiname = Path.GetFileName(pfad);

        // Detach the discarded rows so they stop triggering recounts on this view model.
        foreach (var alt in _alle) alt.PropertyChanged -= ZeileGeaendert;
        _alle = analyse.Zeilen.Select(z => new KundenUebernahmeZeileViewModel(z)).ToList();
        foreach (var neu in _alle) neu.PropertyChanged += ZeileGeaendert;

        // Zero counts are left out; for 10 rows with 7 new, 2 existing and 1 faulty the text is
        // "10 Zeilen · 7 neu · 2 schon vorhanden · 1 fehlerhaft".
        var teile = new List<string> { $"{analyse.Zeilen.Count} Zeilen" };
        if (analyse.Neu > 0) teile.Add($"{analyse.Neu} neu");
        if (analyse.Dubletten > 0) teile.Add($"{analyse.Dubletten} schon vorhanden");
        if (analyse.DoppeltInDatei > 0) teile.Add($"{analyse.DoppeltInDatei} doppelt in der Datei");
        if (analyse.Fehlerhaft > 0) teile.Add($"{analyse.Fehlerhaft} fehlerhaft");
        Zusammenfassung = string.Join(" · ", teile);

        SpaltenHinweis = analyse.NichtZugeordnet.Count > 0
            ? "Nicht übernommene Spalten: " + string.Join(", ", analyse.NichtZugeordnet)
            : null;
        HatDubletten = analyse.Dubletten > 0;

        // If Filter is already "Alle", setting it raises no change, so Filtern is also called
        // directly.
        Filter = "Alle";
        Filtern();
        Zaehlen();
        // Must follow Zaehlen, which sets KannUebernehmen.
        HatAenderungen = KannUebernehmen;

        // A file with no rows is still kept as the loaded file; the user only gets a hint.
        if (analyse.Zeilen.Count == 0)
            Dialoge.Hinweis("Keine Kunden gefunden", "Die Datei enthält unter den Überschriften keine Kunden. Bitte die Vorlage ausfüllen bzw. die richtige Datei wählen.");
    }

    partial void OnFilterChanged(string value) => Filtern();

    private void Filtern() => Zeilen = Filter == "Alle"
        ? _alle
        : _alle.Where(z => z.StatusText == Filter).ToList();

    private void ZeileGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only Aktion affects the counts, so other row changes are ignored.
        if (e.PropertyName != nameof(KundenUebernahmeZeileViewModel.Aktion)) return;
        Zaehlen();
        HatAenderungen = KannUebernehmen;
    }

    private void Zaehlen()
    {
        var anlegen = _alle.Count(z => z.Aktion == UebernahmeAktion.Anlegen);
        var ergaenzen = _alle.Count(z => z.Aktion == UebernahmeAktion.Ergaenzen);
        KannUebernehmen = anlegen + ergaenzen > 0;
        // For example, 3 to create and none to complete gives "3 Kunden anlegen", and 2 and 1
        // gives "2 anlegen, 1 ergänzen".
        UebernehmenText = (anlegen, ergaenzen) switch
        {
            (0, 0) => "Übernehmen",
            (> 0, 0) => anlegen == 1 ? "1 Kunden anlegen" : $"{anlegen} Kunden anlegen",
            (0, > 0) => ergaenzen == 1 ? "1 Kunden ergänzen" : $"{ergaenzen} Kunden ergänzen",
            _ => $"{anlegen} anlegen, {ergaenzen} ergänzen",
        };
    }

    /// <summary>Alle „doppelt vorhanden"-Zeilen ergänzen bzw., wenn schon alle ergänzt werden, wieder überspringen.</summary>
    [RelayCommand]
    private void DublettenErgaenzen()
    {
        // Toggle: if every duplicate is already set to Ergaenzen, all are set to Ueberspringen,
        // otherwise all to Ergaenzen; with no duplicates the loop changes nothing.
        var dubletten = _alle.Where(z => z.Zeile.Status == UebernahmeStatus.Dublette).ToList();
        var neu = dubletten.All(z => z.Aktion == UebernahmeAktion.Ergaenzen) ? UebernahmeAktion.Ueberspringen : UebernahmeAktion.Ergaenzen;
        foreach (var z in dubletten) z.Aktion = neu;
    }

    [RelayCommand]
    private Task UebernehmenAsync() => SicherAsync(async () =>
    {
        if (!KannUebernehmen || Dateiname is null) return;

        var fehlerhaft = _alle.Count(z => z.Zeile.Status == UebernahmeStatus.Fehlerhaft);
        // The confirm button repeats the current action text, and the trailing false is passed as
        // the last argument to Bestaetigen.
        if (fehlerhaft > 0 && !Dialoge.Bestaetigen("Fehlerhafte Zeilen",
                $"{fehlerhaft} Zeile(n) haben Fehler und werden nicht übernommen. Sie können sie in der Datei korrigieren und später erneut einlesen – "
                + "bereits übernommene Kunden werden dann als vorhanden erkannt.\n\nDie übrigen Kunden jetzt übernehmen?",
                UebernehmenText, "Abbrechen", false)) return;

        // Every row is sent, including skipped and faulty ones, with their number and action; rows
        // without an existing record carry a null id.
        var auswahl = _alle.Select(z => new KundenUebernahmeAuswahl(z.Nr, z.Zeile.Daten, z.Aktion, z.Zeile.Vorhanden?.Id)).ToList();
        var ergebnis = await dienst.KundenUebernehmenAsync(auswahl, Dateiname);

        HatAenderungen = false;
        // With 4 created and 0 completed this shows "4 Kunden übernommen"; with 0 created and 2
        // completed, "2 Kunden ergänzt".
        info.Zeige(ergebnis.Ergaenzt == 0
            ? $"{ergebnis.Angelegt} Kunden übernommen"
            : ergebnis.Angelegt == 0 ? $"{ergebnis.Ergaenzt} Kunden ergänzt" : $"{ergebnis.Angelegt} Kunden übernommen, {ergebnis.Ergaenzt} ergänzt");
        await navigation.ZurueckAsync();
    });
}
