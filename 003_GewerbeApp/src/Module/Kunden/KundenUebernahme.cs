/*
 * Runs the bulk customer import page. The view accepts a file dragged onto it and hands the first
 * dropped path to the view model's DateiAblegenAsync. Each preview row is wrapped in a row view
 * model that formats name, address and contact for display. It maps the row's duplicate status to
 * a label and a status kind, and offers the row's allowed actions with readable labels. The chosen
 * action starts at the row's suggestion and can be changed from the view.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Kunden;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Kunden;

/// <summary>Ein fester Assistenten-Schritt – nummeriert, mit Klartext.</summary>
public sealed class Schritt
{
    /// <summary>Nummer</summary>
    public int Nr { get; set; }

    /// <summary>Kurztitel</summary>
    public string Titel { get; set; } = "";

    /// <summary>Erklärung – allgemeinverständlich</summary>
    public string Text { get; set; } = "";
}

/// <summary>
/// Die Massenübernahme: Datei hinein, Spalten zuordnen, Vorschau,
/// übernehmen.
/// </summary>
public partial class KundenUebernahmeView : UserControl
{
    /// <summary>Erzeugt die Ansicht</summary>
    public KundenUebernahmeView()
    {
        InitializeComponent();
    }

    private void Seite_DragOver(object sender, DragEventArgs e)
    {
        // Nur Dateien akzeptieren.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        // Copy is set only when file-drop data is present, so anything else gets the no-drop
        // effect. Marking the event handled stops it from routing on to other handlers.
        e.Handled = true;
    }

    private async void Seite_Drop(object sender, DragEventArgs e)
    {
        // When several files are dropped, only the first is used. Data that is not a string array
        // yields null and the drop is ignored.
        var pfad = (e.Data.GetData(DataFormats.FileDrop) as string[])?.FirstOrDefault();
        // A drop is also ignored when the DataContext is not the import view model.
        if (pfad is not null && DataContext is KundenUebernahmeViewModel vm)
            await vm.DateiAblegenAsync(pfad);
    }
}

/// <summary>
/// Eine Zeile der Übernahme-Vorschau: die erkannten Daten, der
/// Dubletten-Befund – und die veränderbare Entscheidung darüber.
/// </summary>
public sealed partial class KundenUebernahmeZeileViewModel : ObservableObject
{
    /// <summary>
    /// The constructor indexes this map directly. Every action a row can offer therefore needs an
    /// entry here, or construction throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<UebernahmeAktion, string> Texte = new()
    {
        [UebernahmeAktion.Anlegen] = "Neu anlegen",
        [UebernahmeAktion.Ergaenzen] = "Vorhandenen ergänzen",
        [UebernahmeAktion.Ueberspringen] = "Überspringen"
    };

    /// <summary>Erzeugt die Zeile</summary>
    public KundenUebernahmeZeileViewModel(KundenUebernahmeZeile zeile)
    {
        Zeile = zeile;
        // Each allowed action is paired with its label for the selection list. A row with only one
        // action gives a single pair, which makes AktionWaehlbar false.
        Aktionen = zeile.MoeglicheAktionen
            .Select(a => new KeyValuePair<UebernahmeAktion, string>(a, Texte[a])).ToList();
        // The suggestion is written to the backing field, so setting the starting value raises no
        // change notification.
        _aktion = zeile.Vorschlag;
    }

    /// <summary>Der Datenträger</summary>
    public KundenUebernahmeZeile Zeile { get; }

    /// <summary>Nummer</summary>
    public int Nr => Zeile.Zeile;

    /// <summary>Name</summary>
    public string Name => Zeile.Daten.Anzeigename is { Length: > 0 } name ? name : "–";

    /// <summary>Anschrift</summary>
    public string Anschrift => string.Join(", ", new[] { Zeile.Daten.Strasse, Zeile.Daten.Ortszeile }
        .Where(s => s.Length > 0));

    /// <summary>Kontakt – Mail oder Telefon</summary>
    public string Kontakt => string.Join(" · ", new[] { Zeile.Daten.Email, Zeile.Daten.Telefon }
        .Where(s => s.Length > 0));

    /// <summary>Dubletten-Erklärung – Klartext</summary>
    public string Erklaerung => Zeile.Erklaerung;

    /// <summary>Die wählbaren Aktionen für die Liste</summary>
    public IReadOnlyList<KeyValuePair<UebernahmeAktion, string>> Aktionen { get; }

    /// <summary>Ob eine Auswahl angeboten wird</summary>
    public bool AktionWaehlbar => Aktionen.Count > 1;

    /// <summary>Status als Satz</summary>
    public string StatusText => Zeile.Status switch
    {
        UebernahmeStatus.Neu => "Neu",
        UebernahmeStatus.Dublette => "Vorhanden",
        UebernahmeStatus.DoppeltInDatei => "Doppelt",
        _ => "Fehler"
    };

    /// <summary>Status als Art – fürs Feld</summary>
    public StatusArt StatusArt => Zeile.Status switch
    {
        UebernahmeStatus.Neu => StatusArt.Erfolg,
        UebernahmeStatus.Dublette => StatusArt.Warnung,
        UebernahmeStatus.DoppeltInDatei => StatusArt.Neutral,
        _ => StatusArt.Fehler
    };

    /// <summary>Die gewählte Aktion</summary>
    [ObservableProperty]
    private UebernahmeAktion _aktion;
}
