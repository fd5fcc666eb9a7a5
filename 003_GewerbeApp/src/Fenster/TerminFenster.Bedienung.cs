/*
 * Turns the dialog's fields into a TerminDaten record plus the chosen TerminAktion and hands both
 * back through Ergebnis when the dialog closes. Change handlers keep dependent fields in step: the
 * all-day switch, the end date following the start date, the end time following the start time,
 * and the recurrence end mode following whichever end field was edited. Aktualisiere rebuilds the
 * recurrence card from _beginn and the selected frequency, then builds a preview through
 * LeseWiederholung, which Schliesse also uses. While _laedt is true, the handlers leave dependent
 * fields alone. A GeschaeftsregelException is shown as text instead of closing the dialog.
 */
using System.Windows;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Oberflaeche;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Termine;
using Controls = System.Windows.Controls;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Dialog zum Anlegen und Bearbeiten eines Termins – auch als Serie mit Wiederholung.
/// </summary>
public partial class TerminFenster : Window
{
    /// <summary>
    /// Passed unchanged into every TerminDaten that Schliesse builds.
    /// </summary>
    private readonly Guid? _anliegenId;
    /// <summary>
    /// Together with the type Vertrag, decides whether the contract hint and its button are shown.
    /// </summary>
    private readonly bool _vertragAnbieten;
    /// <summary>
    /// When false, changing the type also sets the all-day default.
    /// </summary>
    private readonly bool _vorhanden;
    /// <summary>
    /// Weekdays chosen for a weekly series; LeseWiederholung always adds the start date's weekday
    /// to them.
    /// </summary>
    private readonly HashSet<DayOfWeek> _tage;
    private readonly Dictionary<DayOfWeek, Controls::Primitives.ToggleButton> _tagKnoepfe;
    /// <summary>
    /// Last applied start date. Datum_Geaendert reads it before overwriting it, so the old start is
    /// still available for computing the duration.
    /// </summary>
    private DateOnly _beginn;
    private bool _laedt;
    /// <summary>
    /// Raised only while Aktualisiere sets the weekday buttons.
    /// </summary>
    private bool _setztTage;

    /// <summary>
    /// Stays null unless Schliesse gets through without a GeschaeftsregelException.
    /// </summary>
    public TerminErgebnis? Ergebnis { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e) => Schliesse(TerminAktion.Speichern);
    private void Erledigt_Click(object sender, RoutedEventArgs e) => Schliesse(TerminAktion.Erledigt);
    private void Loeschen_Click(object sender, RoutedEventArgs e) => Schliesse(TerminAktion.Loeschen);
    private void Vertrag_Click(object sender, RoutedEventArgs e) => Schliesse(TerminAktion.Vertrag);
    private void Kalender_Click(object sender, RoutedEventArgs e) => Schliesse(TerminAktion.Kalender);

    private static readonly string[] FrequenzTexte = ["Keine", "Täglich", "Wöchentlich", "Monatlich", "Jährlich"];

    private void Art_SelectionChanged(object sender, Controls::SelectionChangedEventArgs e)
    {
        // The hint appears only when offering a contract is allowed and the type is Vertrag.
        VertragHinweis.Visibility = _vertragAnbieten && Art.SelectedValue is TerminArt.RechnungStellen
            ? Visibility.Visible : Visibility.Collapsed;
        // Ein neuer Termin einer anderen als der Grundart ist ganztägig – die Uhrzeiten kann man bei Bedarf einblenden.
        if (!_laedt && !_vorhanden && Art.SelectedValue is TerminArt art)
            Ganztaegig.IsChecked = art != default(TerminArt);
    }

    private void Ganztaegig_Geaendert(object sender, RoutedEventArgs e)
    {
        // Both time fields are hidden together, so an all-day appointment shows neither start nor
        // end time.
        bool ganz = Ganztaegig.IsChecked == true;
        Uhrzeit.Visibility = BisUhrzeit.Visibility = ganz ? Visibility.Collapsed : Visibility.Visible;
        // Wird ein Termin zeitgebunden, stehen neun bis zehn Uhr voreingetragen.
        if (!ganz && !_laedt && string.IsNullOrWhiteSpace(Uhrzeit.Text))
        {
            Uhrzeit.Text = "09:00";
            BisUhrzeit.Text = "10:00";
        }
    }

    private void Datum_Geaendert(object sender, Controls::SelectionChangedEventArgs e)
    {
        if (Datum.SelectedDate is not { } gewaehlt) return;
        var tag = DateOnly.FromDateTime(gewaehlt);
        if (!_laedt && BisDatum.SelectedDate is { } bis)
        {
            // Die Dauer eines mehrtägigen Termins bleibt beim Verrücken erhalten.
            int dauer = DateOnly.FromDateTime(bis).DayNumber - _beginn.DayNumber;
            // Example: old start on the 10th, end on the 12th, so dauer is 2; moving the start to
            // the 20th puts the end on the 22nd. If the end was before the old start, Math.Max
            // makes the new end equal the new start.
            BisDatum.SelectedDate = tag.AddDays(Math.Max(0, dauer)).ToDateTime(TimeOnly.MinValue);
        }
        _beginn = tag;
        // Monatsregel und Vorschau folgen dem neuen Datum.
        Aktualisiere();
    }

    /// <summary>
    /// Hält beim Verschieben der Uhrzeit der Eingabe die Dauer zum vorigen Wert.
    /// Die Endzeit folgt erst, wenn die Uhrzeit auch tatsächlich geändert wurde – ein bloßes Überfahren des Eingabefelds
    /// tastet das Ende nicht an.
    /// </summary>
    private void Uhrzeit_Verlassen(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
    {
        // If a field does not parse, Lese throws a GeschaeftsregelException. It is swallowed here,
        // so the stored time and the end stay as they were.
        try
        {
            // Die zuletzt bestätigte Uhrzeit steht im Tag des Feldes.
            var neueUhrzeit = Zeiteingabe.Lese(Uhrzeit.Text);
            // With an empty field, or with no confirmed time yet, the input is only recorded and
            // the end time is left alone.
            if (neueUhrzeit is not { } neueZeit || Uhrzeit.Tag is not TimeOnly alt)
            {
                Uhrzeit.Tag = Zeiteingabe.Lese(Uhrzeit.Text);
                return;
            }
            // The end moves only if it parses and the start really changed. Example: confirmed
            // 09:00, end 10:00, new 14:30 gives a one-hour duration, so the end becomes 15:30.
            if (Zeiteingabe.Lese(BisUhrzeit.Text) is { } bis && neueZeit != alt)
            {
                var dauer = bis - alt;
                // Ein Ende, das über Mitternacht hinaus rückte, bleibt stehen.
                if (dauer > TimeSpan.Zero && neueZeit.Add(dauer, out int tageweiter) is var endzeit && tageweiter == 0)
                    BisUhrzeit.Text = Zeiteingabe.Text(endzeit);
            }
            // The new start time becomes the base for the next comparison.
            Uhrzeit.Tag = neueZeit;
        }
        catch (GeschaeftsregelException)
        {
        }
    }

    /// <summary>Wechselt die Einheit der Frequenz hinter der Intervall-Zahl.</summary>
    private void Frequenz_Geaendert(object sender, Controls::SelectionChangedEventArgs e) => Aktualisiere();

    /// <summary>Eine weitere Eingabe in den Wiederholungsfeldern – jede aktualisiert die Vorschauzeile.</summary>
    private void Vorschau_Geaendert(object sender, RoutedEventArgs e) => Aktualisiere();

    /// <summary>Ein Enddatum legt sich wie die Anzahl von selbst als die zutreffende Beendigungsart fest.</summary>
    private void EndeDatum_Geaendert(object sender, Controls::SelectionChangedEventArgs e)
    {
        // Programmatic filling while loading keeps the stored end mode.
        if (!_laedt && EndeDatum.SelectedDate is not null)
            EndetAm.IsChecked = true;
        Aktualisiere();
    }

    /// <summary>Die Anzahl legt die Beendigungsart nur fest, solange das Feld vom Benutzer bedient wird – beim Einlesen bleibt die gespeicherte Art stehen.</summary>
    private void Anzahl_Geaendert(object sender, Controls::TextChangedEventArgs e)
    {
        if (!_laedt && Anzahl.IsKeyboardFocusWithin)
            EndetNach.IsChecked = true;
        Aktualisiere();
    }

    private void Aktualisiere()
    {
        // Skipped while loading, so half-filled fields cannot produce a preview or overwrite
        // options.
        if (_laedt) return;
        // Die Uhrzeitfelder erfassen vor dem ersten Verlassen nichts in den Tag.
        if (Uhrzeit.Tag is null)
        {
            try { Uhrzeit.Tag = Zeiteingabe.Lese(Uhrzeit.Text); }
            catch (GeschaeftsregelException) { }
        }
        // Selected value 0 means no repetition. Values 1 to 4 map to Frequenz by subtracting one.
        int frequenzIndex = FrequenzAuswahl.SelectedValue is int i ? i : 0;
        WiederholungsKarte.Visibility = frequenzIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (frequenzIndex == 0) return;
        var frequenz = (Frequenz)(frequenzIndex - 1);
        // Unparsable text counts as 1 only for the unit label; LeseWiederholung rejects it with a
        // message.
        int abstand = int.TryParse(Intervall.Text, out var n) ? n : 1;
        IntervallEinheit.Text = frequenz switch
        {
            Frequenz.Taeglich => abstand == 1 ? "Tag" : "Tage",
            Frequenz.Woechentlich => abstand == 1 ? "Woche" : "Wochen",
            Frequenz.Monatlich => abstand == 1 ? "Monat" : "Monate",
            _ => abstand == 1 ? "Jahr" : "Jahre",
        };
        Wochentage.Visibility = frequenz == Frequenz.Woechentlich ? Visibility.Visible : Visibility.Collapsed;
        // Der erste Termin liegt in der Serie – sein Wochentag ist von vornherein dabei.
        _setztTage = true;
        // The start date's weekday is always checked, together with the stored weekdays;
        // _setztTage is raised around this loop.
        foreach (var (tag, knopf) in _tagKnoepfe)
        {
            bool erster = tag == _beginn.DayOfWeek;
            knopf.IsChecked = erster || _tage.Contains(tag);
            knopf.ToolTip = erster ? "Der erste Termin liegt an diesem Wochentag – er gehört immer dazu." : null;
        }
        _setztTage = false;

        Monatsregel.Visibility = frequenz == Frequenz.Monatlich ? Visibility.Visible : Visibility.Collapsed;
        string wochentag = Geld.De.DateTimeFormat.GetDayName(_beginn.DayOfWeek);
        // Ordinal of the weekday within the month. Example: the 15th gives 14/7+1 = 3, and days 29
        // to 31 give 5.
        int woche = (_beginn.Day - 1) / 7 + 1;
        AmTag.Content = $"am {_beginn.Day}. jedes Monats";
        AmWochentag.Content = $"am {woche}. {wochentag}";
        // Die fünfte Woche eines Monats gibt es nicht in jedem Monat; als Regel taugt sie dann nicht.
        AmWochentag.Visibility = woche <= 4 ? Visibility.Visible : Visibility.Collapsed;
        AmLetzten.Content = $"am letzten {wochentag}";
        // The last-weekday rule is offered only when the start date falls in the last week of its
        // month, as judged by InLetzterWoche.
        AmLetzten.Visibility = Wiederholung.InLetzterWoche(_beginn) ? Visibility.Visible : Visibility.Collapsed;
        // Eine eben verborgene Regel darf nicht mehr stehen bleiben – sonst fragt die Vorschau nach ihr.
        if ((AmWochentag.IsChecked == true && AmWochentag.Visibility != Visibility.Visible) ||
            (AmLetzten.IsChecked == true && AmLetzten.Visibility != Visibility.Visible))
            AmTag.IsChecked = true;

        // Five dates are taken to find out whether more than four exist. Four are shown, plus an
        // ellipsis when there are more.
        try
        {
            // Never null here, because frequenzIndex 0 already returned above. Invalid inputs throw, and
            // their message replaces the preview.
            var w = LeseWiederholung()!;
            var termine = w.Vorkommen(_beginn).Take(5).ToList();
            Vorschau.Text = w.Beschreibung(_beginn) + Environment.NewLine +
                "Termine: " + string.Join(", ", termine.Take(4).Select(d => d.ToString("ddd dd.MM.yyyy", Geld.De))) +
                (termine.Count > 4 ? " …" : "");
        }
        catch (GeschaeftsregelException ex) { Vorschau.Text = ex.Message; }
    }

    /// <summary>
    /// Returns null when no repetition is selected. A missing interval, missing end date or missing
    /// count throws a GeschaeftsregelException, which the preview and Schliesse each handle.
    /// </summary>
    private Wiederholung? LeseWiederholung()
    {
        int frequenzIndex = FrequenzAuswahl.SelectedValue is int i ? i : 0;
        if (frequenzIndex == 0) return null;
        var frequenz = (Frequenz)(frequenzIndex - 1);
        if (!int.TryParse(Intervall.Text.Trim(), out var intervall))
            throw new GeschaeftsregelException("Bitte beim Abstand der Wiederholung eine Zahl angeben.");

        DateOnly? ende = null;
        // With EndetNie checked, both end date and count stay null.
        if (EndetAm.IsChecked == true)
            ende = DateOnly.FromDateTime(EndeDatum.SelectedDate ?? throw new GeschaeftsregelException("Bitte das Datum des letzten Termins wählen."));
        int? anzahl = null;
        if (EndetNach.IsChecked == true)
        {
            if (!int.TryParse(Anzahl.Text.Trim(), out var n)) throw new GeschaeftsregelException("Bitte die Anzahl der Termine angeben.");
            anzahl = n;
        }
        // The radio buttons are checked in order; if none of the first two is checked, the
        // day-of-month rule applies.
        var monatsregel = AmWochentag.IsChecked == true ? MonatsRegel.AmWochentag
            : AmLetzten.IsChecked == true ? MonatsRegel.AmLetztenWochentag : MonatsRegel.AmTag;
        // Der erste Termin muss zur Serie gehören, sonst wäre er nur Beleg und im Kalender unsichtbar.
        var tage = _tage.Append(_beginn.DayOfWeek).Distinct().ToList();
        // The weekday list goes only to weekly series with more than one day; otherwise null is
        // passed.
        return new Wiederholung(
            frequenz, intervall,
            frequenz == Frequenz.Woechentlich && tage.Count > 1 ? tage : null,
            monatsregel, ende, anzahl);
    }

    private void Schliesse(TerminAktion aktion)
    {
        try
        {
            // Without a date, only the contract action goes on, using today.
            var gewaehlt = Datum.SelectedDate
                // Für eine Vertragsunterlage genügt ohne gewähltes Datum der heutige Tag.
                ?? (aktion == TerminAktion.Vertrag ? DateTime.Today : (DateTime?)null)
                ?? throw new GeschaeftsregelException("Bitte ein Datum wählen.");
            // Guid.Empty in the customer box counts as no customer.
            var kunde = Kunde.SelectedValue is Guid k && k != Guid.Empty ? (Guid?)k : null;
            bool ganztaegig = Ganztaegig.IsChecked == true;
            var uhrzeit = ganztaegig ? null : Zeiteingabe.Lese(Uhrzeit.Text);
            // A missing start time blocks only saving; the other actions go through without one.
            if (!ganztaegig && uhrzeit is null && aktion == TerminAktion.Speichern)
                throw new GeschaeftsregelException("Bitte eine Uhrzeit angeben oder „Ganztägig“ wählen.");
            // The end time is read only when a start time exists, so an all-day appointment
            // carries no end time.
            var daten = new TerminDaten(
                DateOnly.FromDateTime(gewaehlt), uhrzeit,
                TitelFeld.Text, Notiz.Text, (TerminArt)Art.SelectedValue,
                kunde, _anliegenId,
                uhrzeit is null ? null : Zeiteingabe.Lese(BisUhrzeit.Text), BisDatum.SelectedDate is { } bis ? DateOnly.FromDateTime(bis) : null,
                Ort.Text,
                // Eine Vertragsunterlage ist immer ein einzelner Termin.
                aktion == TerminAktion.Vertrag ? null : LeseWiederholung());
            // Aktion 0 ist „Speichern" – alle anderen verlassen den Dialog ohne eigenen Geschäftsregel-Lauf.
            if (aktion == TerminAktion.Speichern) Termin.Pruefe(daten);
            // Ergebnis is set before DialogResult, because setting DialogResult closes the window.
            Ergebnis = new TerminErgebnis(aktion, daten);
            DialogResult = true;
        }
        catch (GeschaeftsregelException ex)
        {
            // The dialog stays open and shows the rule's message.
            Fehlertext.Text = ex.Message;
            Fehlertext.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Puts the cursor in the title field once the window is loaded.
    /// </summary>
    private void Geladen(object sender, RoutedEventArgs e) {TitelFeld.Focus();}
}
