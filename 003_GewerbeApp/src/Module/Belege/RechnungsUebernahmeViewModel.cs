/*
 * View model of the page that takes over an invoice issued elsewhere (PDF or e-invoice): it
 * analyses the chosen file through UebernahmeService, prefills the form and stores the invoice
 * with its file. BelegAktionen.RechnungenUebernehmenAsync opens it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Belege;

/// <summary>Übernimmt eine anderswo gestellte Rechnung (PDF oder E-Rechnung) mit ihrer Datei.</summary>
public sealed partial class RechnungsUebernahmeViewModel(IDialogService dialoge, UebernahmeService uebernahme,
    BelegAktionen belegAktionen, IUhr uhr) : SeiteViewModel(dialoge)
{
    /// <summary>
    /// The chosen file; UebernehmenAsync does nothing while it is null.
    /// </summary>
    [ObservableProperty] private string? _pfad;
    /// <summary>
    /// Starts as Wartet until a file has been analysed.
    /// </summary>
    [ObservableProperty] private UebernahmeDateiStatus _status = UebernahmeDateiStatus.Wartet;
    [ObservableProperty] private IReadOnlyList<ZuordnungsKunde> _kunden = [];
    /// <summary>
    /// Prefilled from the analysis; it is required when saving.
    /// </summary>
    [ObservableProperty] private Guid? _kundeId;
    [ObservableProperty] private string _nummer = "";
    [ObservableProperty] private DateOnly _datum;
    /// <summary>
    /// Not filled from the analysis, so it keeps whatever the user entered.
    /// </summary>
    [ObservableProperty] private string _betreff = "";
    [ObservableProperty] private DateOnly? _leistungVon;
    [ObservableProperty] private DateOnly? _leistungBis;
    [ObservableProperty] private DateOnly? _faelligAm;
    [ObservableProperty] private decimal _brutto;
    [ObservableProperty] private decimal _ustSatz;
    [ObservableProperty] private decimal? _steuer;

    public override string Titel => "Rechnungen übernehmen";

    /// <summary>
    /// Loads only the customers to pick from; the form fields stay as they are.
    /// </summary>
    public override async Task LadenAsync() => Kunden = await uebernahme.ZuordnungsKundenAsync();

    [RelayCommand]
    private Task DateiWaehlenAsync() => SicherAsync(async () =>
    {
        // A cancelled dialog returns before Pfad or the form change.
        if (Dialoge.DateiOeffnen("Rechnung wählen", "Rechnungen (*.pdf;*.xml)|*.pdf;*.xml") is not { } pfad) return;
        Pfad = pfad;
        var analyse = await uebernahme.RechnungAnalysierenAsync(pfad);
        // Gaps in the suggestion become defaults: no number gives "", no date gives today, and no
        // gross amount gives 0.
        var v = analyse.Vorschlag;
        (Nummer, Datum, LeistungVon, LeistungBis, FaelligAm) = (v.Nummer ?? "", v.Datum ?? uhr.Heute, v.LeistungVon, v.LeistungBis, v.FaelligAm);
        (Brutto, UstSatz, Steuer, KundeId) = (v.Brutto ?? 0m, v.UstSatz, v.Steuer, v.KundeId);
        // An earlier takeover of the file outranks everything else. Otherwise a missing number,
        // gross amount or customer gives Unvollstaendig. For example, a recognised number and
        // amount without a customer is still Unvollstaendig, even though Brutto shows 0 only when
        // the amount is missing.
        Status = analyse.DateiBereitsUebernommen ? UebernahmeDateiStatus.Uebernommen
            : v.Nummer is null || v.Brutto is null || v.KundeId is null ? UebernahmeDateiStatus.Unvollstaendig : UebernahmeDateiStatus.Erkannt;
    });

    [RelayCommand]
    private Task UebernehmenAsync() => Pfad is not { } pfad ? Task.CompletedTask : SicherAsync(async () =>
    {
        // Throws a GeschaeftsregelException before anything is stored while no customer is chosen.
        var id = await uebernahme.RechnungUebernehmenAsync(pfad,
            KundeId ?? throw new GeschaeftsregelException("Bitte den Kunden der Rechnung wählen."),
            new UebernahmeRechnung(Nummer, Datum, LeistungVon, LeistungBis, FaelligAm, Betreff, Brutto, UstSatz, Steuer), null);
        // Set only after the store succeeded, and before the new invoice is opened.
        Status = UebernahmeDateiStatus.Uebernommen;
        await belegAktionen.OeffnenAsync(id);
    });
}
