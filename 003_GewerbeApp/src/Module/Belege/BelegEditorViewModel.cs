using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Belege;

/// <summary>Zahlung als Listenzeile.</summary>
public sealed record ZahlungZeile(Guid Id, DateOnly Datum, decimal Betrag, string Art, string Notiz);

/// <summary>Folgebeleg als Listenzeile.</summary>
public sealed record FolgeZeile(Guid Id, string Titel, string Nummer, string StatusText, StatusArt StatusArt, string Betrag);

/// <summary>Summenzeile der Positionstabelle.</summary>
public sealed record SummenZeile(string Text, string Betrag);

/// <summary>Ein Beleg mit Kunde und Summen: ansehen, festschreiben und als PDF zeigen.</summary>
public sealed partial class BelegEditorViewModel(IDialogService dialoge, BelegService belege) : SeiteViewModel(dialoge)
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private BelegMitKunde? _daten;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private IReadOnlyList<SummenZeile> _summen = [];

    public override string Titel => Daten?.Beleg.Nummer ?? "Beleg";

    public async Task LadeAsync(Guid belegId)
    {
        Daten = await belege.LadenAsync(belegId);
        var b = Daten.Beleg;
        Summen = [new("Netto", Geld.Format(b.SummeNetto)), new("Umsatzsteuer", Geld.Format(b.SummeBrutto - b.SummeNetto)), new("Brutto", Geld.Format(b.SummeBrutto))];
    }

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private Task FestschreibenAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        await belege.FestschreibenAsync(d.Beleg.Id);
        await LadeAsync(d.Beleg.Id);
    });

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private Task PdfAsync() => Daten is not { } d ? Task.CompletedTask : SicherAsync(async () =>
    {
        var (inhalt, dateiname, pfad) = await belege.PdfAsync(d.Beleg.Id);
        Dialoge.PdfAnzeigen(inhalt, dateiname, pfad ?? "");
    });
}
