/*
 * Keeps the selected year and its computed EÜR result, and recalculates through the service
 * whenever the year changes outside loading. LadenAsync fills the year list, falls back to the
 * clock's current year if none is set, and calculates once at the end. The _laedt flag suppresses
 * the change-triggered calculation during that phase, so loading runs it only once. The PDF, CSV,
 * ZIP and DATEV commands run through SicherAsync and hand the year to the service; cancelling a
 * save dialog ends a command silently.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Ausgaben;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Finanzen;
using Gewerbe.Data.Dienste;
using Microsoft.Extensions.DependencyInjection;

namespace Gewerbe.App.Module.Euer;

/// <summary>
/// Einnahmenüberschussrechnung. Die Zahlen sind ohne Tasten greifbar; das PDF ist ein Ausdruck
/// derselben Berechnung.
/// </summary>
public sealed partial class EuerViewModel : SeiteViewModel
{
    private readonly EuerService _euer;
    private readonly Navigation _navigation;
    private readonly Benachrichtigung _info;
    private readonly IUhr _uhr;
    /// <summary>
    /// True while LadenAsync sets Jahre and Jahr, so OnJahrChanged does not start a second
    /// calculation alongside the one LadenAsync runs itself.
    /// </summary>
    private bool _laedt;

    [ObservableProperty] private IReadOnlyList<int> _jahre = [];
    [ObservableProperty] private int _jahr;
    [ObservableProperty] private EuerErgebnis? _ergebnis;

    public EuerViewModel(
        IDialogService dialoge,
        EuerService euer,
        Navigation navigation,
        Benachrichtigung info,
        IUhr uhr) : base(dialoge)
    {
        _euer = euer;
        _navigation = navigation;
        _info = info;
        _uhr = uhr;
    }

    public override string Titel => "EÜR";

    /// <summary>
    /// Reads "Verlust" only when a result exists and its profit is negative; a null result or zero
    /// profit reads "Gewinn", and -250 reads "Verlust".
    /// </summary>
    public string GewinnTitel => Ergebnis is { Gewinn: < 0 } ? "Verlust" : "Gewinn";

    /// <inheritdoc />
    public override async Task LadenAsync()
    {
        _laedt = true;
        Jahre = await _euer.JahreAsync();
        // Zero means no year has been chosen yet, so a year picked earlier survives a reload of
        // the page.
        if (Jahr == 0)
        {
            Jahr = _uhr.Heute.Year;
        }
        // Reset before calculating, so later ComboBox selections trigger a recalculation again.
        _laedt = false;
        await BerechnenAsync();
    }

    private async Task BerechnenAsync()
    {
        var jahr = Jahr;
        var ergebnis = await _euer.BerechneAsync(jahr);
        // Only the calculation for the currently selected year may set the result.
        if (jahr == Jahr)
        {
            Ergebnis = ergebnis;
        }
    }

    partial void OnJahrChanged(int value)
    {
        if (!_laedt)
        {
            // The change hook cannot await, so the calculation is started and its task discarded,
            // with SicherAsync wrapping the call.
            _ = SicherAsync(BerechnenAsync);
        }
    }

    /// <summary>
    /// GewinnTitel is computed from Ergebnis, so its binding has to be notified each time the
    /// result is replaced.
    /// </summary>
    partial void OnErgebnisChanged(EuerErgebnis? value) => OnPropertyChanged(nameof(GewinnTitel));

    [RelayCommand]
    private Task PdfAsync() => SicherAsync(async () =>
    {
        var pdf = await _euer.PdfAsync(Jahr);
        // The suggested file name carries the year, for example EUER_2024.pdf for the year 2024.
        Dialoge.PdfAnzeigen(pdf, $"EUER_{Jahr}.pdf");
    });

    /// <summary>
    /// Alle Buchungen des Jahres als CSV in einer Datei.
    /// </summary>
    [RelayCommand]
    private Task CsvAsync() => SicherAsync(async () =>
    {
        var ziel = Dialoge.DateiSpeichern("Buchungsliste speichern", $"Buchungsliste_{Jahr}.csv", "CSV für Excel (*.csv)|*.csv");
        if (ziel is null)
        {
            return;
        }
        await _euer.CsvExportierenAsync(Jahr, ziel);
        _info.Zeige("Buchungsliste gespeichert");
    });

    /// <summary>
    /// Das Steuerpaket: EÜR, Rechnungen, Belege und die Kontoauszüge als ZIP-Archiv.
    /// </summary>
    [RelayCommand]
    private Task ZipAsync() => SicherAsync(async () =>
    {
        // The export hint for the year comes first; declining it ends the command before any file
        // dialog appears.
        if (!Dialoge.Bestaetigen(
            "Paket für die Steuerberatung",
            Exporthinweis.Steuerpaket(Jahr),
            "Weiter …", "Abbrechen"))
        {
            return;
        }

        var ziel = Dialoge.DateiSpeichern("Paket für die Steuerberatung speichern", $"Steuerunterlagen_{Jahr}.zip", "ZIP-Archiv (*.zip)|*.zip");
        if (ziel is null)
        {
            return;
        }
        await _euer.ZipExportierenAsync(Jahr, ziel);
        _info.Zeige("Paket mit EÜR, Rechnungen, Belegen und Kontoauszügen gespeichert");
    });

    /// <summary>
    /// DATEV-Buchungsstapel für die Steuerberatung – dieselben Buchungen im DATEV-Format.
    /// </summary>
    [RelayCommand]
    private Task DatevAsync() => SicherAsync(async () =>
    {
        // Unlike the other exports, the suggested name comes from DatevExport rather than a local
        // format string.
        var ziel = Dialoge.DateiSpeichern(
            "DATEV-Buchungsstapel speichern", DatevExport.Dateiname(Jahr), "DATEV-Format (*.csv)|*.csv");
        if (ziel is null)
        {
            return;
        }
        await _euer.DatevExportierenAsync(Jahr, ziel);
        _info.Zeige("DATEV-Buchungsstapel gespeichert – bitte an die Steuerberatung weitergeben");
    });

    /// <summary>Zum Ausgabenmodul.</summary>
    [RelayCommand]
    private Task AusgabenOeffnenAsync() =>
        _navigation.GeheZuAsync<AusgabenViewModel>();
}
