using System.Windows;
using System.Windows.Controls;

namespace Gewerbe.App.Fenster;

/// <summary>Was das Fenster zurückgibt.</summary>
public sealed record TerminErgebnis(TerminAktion Aktion, Gewerbe.Core.Termine.TerminDaten Daten);

public partial class TerminFenster
{
    public TerminFenster(Gewerbe.Core.Termine.TerminDaten? vorlage, IReadOnlyList<Infrastruktur.KundeAuswahl> kunden,
        bool vorhanden, bool vertragAnbieten = false, bool serienTermin = false)
    {
        InitializeComponent();
        _laedt = true;
        _vorhanden = vorhanden;
        _vertragAnbieten = vertragAnbieten;
        var v = vorlage ?? new Gewerbe.Core.Termine.TerminDaten(DateOnly.FromDateTime(DateTime.Today), null, "", null,
            Gewerbe.Core.Termine.TerminArt.Termin, null, null);
        _anliegenId = v.AnliegenId;
        _beginn = v.Datum;
        _tage = [.. v.Wiederholung?.Wochentage ?? []];
        _tagKnoepfe = [];
        foreach (var tag in new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday })
        {
            var knopf = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = System.Globalization.CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetShortestDayName(tag),
                Width = 32, Margin = new Thickness(0, 0, 4, 0),
            };
            knopf.Checked += (_, _) => { if (!_setztTage) _tage.Add(tag); };
            knopf.Unchecked += (_, _) => { if (!_setztTage) _tage.Remove(tag); };
            _tagKnoepfe[tag] = knopf;
            Wochentage.Children.Add(knopf);
        }

        Ueberschrift.Text = vorhanden ? "Termin bearbeiten" : "Neuer Termin";
        SerienHinweis.Text = "Dieser Termin gehört zu einer Serie.";
        SerienHinweis.Visibility = serienTermin ? Visibility.Visible : Visibility.Collapsed;
        ErledigtKnopf.Visibility = LoeschenKnopf.Visibility = KalenderKnopf.Visibility =
            vorhanden ? Visibility.Visible : Visibility.Collapsed;
        Art.ItemsSource = Enum.GetValues<Gewerbe.Core.Termine.TerminArt>();
        Art.SelectedItem = v.Art;
        Kunde.DisplayMemberPath = nameof(Infrastruktur.KundeAuswahl.Name);
        Kunde.SelectedValuePath = nameof(Infrastruktur.KundeAuswahl.Id);
        Kunde.ItemsSource = kunden.Prepend(new Infrastruktur.KundeAuswahl(Guid.Empty, "—")).ToList();
        Kunde.SelectedValue = v.KundeId ?? Guid.Empty;
        FrequenzAuswahl.ItemsSource = FrequenzTexte.Select((text, i) => KeyValuePair.Create(i, text)).ToList();
        FrequenzAuswahl.SelectedValue = v.Wiederholung is { } w ? (int)w.Frequenz + 1 : 0;
        Intervall.Text = (v.Wiederholung?.Intervall ?? 1).ToString();
        AmWochentag.IsChecked = v.Wiederholung?.MonatsRegel == Gewerbe.Core.Termine.MonatsRegel.AmWochentag;
        AmLetzten.IsChecked = v.Wiederholung?.MonatsRegel == Gewerbe.Core.Termine.MonatsRegel.AmLetztenWochentag;
        AmTag.IsChecked = AmWochentag.IsChecked != true && AmLetzten.IsChecked != true;
        EndetAm.IsChecked = v.Wiederholung?.Bis is not null;
        EndeDatum.SelectedDate = v.Wiederholung?.Bis?.ToDateTime(TimeOnly.MinValue);
        EndetNach.IsChecked = v.Wiederholung?.Anzahl is not null;
        Anzahl.Text = v.Wiederholung?.Anzahl?.ToString() ?? "";
        EndetNie.IsChecked = EndetAm.IsChecked != true && EndetNach.IsChecked != true;
        TitelFeld.Text = v.Titel;
        Notiz.Text = v.Notiz ?? "";
        Ort.Text = v.Ort ?? "";
        Datum.SelectedDate = v.Datum.ToDateTime(TimeOnly.MinValue);
        BisDatum.SelectedDate = v.BisDatum?.ToDateTime(TimeOnly.MinValue);
        Ganztaegig.IsChecked = v.Uhrzeit is null;
        Uhrzeit.Text = v.Uhrzeit?.ToString("HH:mm") ?? "";
        Uhrzeit.Tag = v.Uhrzeit;
        BisUhrzeit.Text = v.BisUhrzeit?.ToString("HH:mm") ?? "";
        _laedt = false;
        Aktualisiere();
    }
}
