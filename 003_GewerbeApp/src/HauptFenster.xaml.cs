/*
 * Hosts the main window. It binds the window to the main view model, applies the colour scheme and
 * follows its changes, restores the saved window size, and on load opens either the profile page
 * or the overview. Both menu lists route mouse clicks through Nav_Down and Nav_Up, so that
 * clicking the entry that is already selected opens its page again; the SelectedItem binding alone
 * would not react to that click. Keys are held back while the current page is locked. Closing asks
 * for confirmation when the page is busy or has unsaved changes, and only then writes the settings
 * file.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Uebersicht;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App;

public partial class HauptFenster : Window
{
    private readonly HauptViewModel _vm;
    private readonly AppEinstellungen _einstellungen;
    private readonly Datenpfade _pfade;
    private readonly ProfilService _profil;
    /// <summary>
    /// Holds which navigation style was last applied, so JostaFarben swaps resources only when
    /// Darstellung.IstJosta changes. It starts false, so a first call with IstJosta false loads
    /// nothing.
    /// </summary>
    private bool _navigationJosta;

    public HauptFenster(HauptViewModel vm, AppEinstellungen einstellungen, Datenpfade pfade, ProfilService profil)
    {
        InitializeComponent();
        _vm = vm;
        _einstellungen = einstellungen;
        _pfade = pfade;
        _profil = profil;
        DataContext = vm;
        if (App.Testmodus) TestfotoKnopf.Visibility = Visibility.Visible;
        JostaFarben();
        Oberflaeche.Darstellung.Gewechselt += JostaFarben;
        // Unsubscribing on Closed stops Darstellung from calling JostaFarben on this window after
        // it has closed.
        Closed += (_, _) => Oberflaeche.Darstellung.Gewechselt -= JostaFarben;
        // Colours the title bar again once SourceInitialized fires, which comes after the
        // constructor's first JostaFarben call.
        SourceInitialized += (_, _) => Oberflaeche.Darstellung.FaerbeTitelleiste(this);

        // Wiederherstellung der letzten Fenstergröße – aber nur sinnvolle Werte
        // und nicht größer als der nutzbare Bildschirmbereich.
        if (einstellungen.FensterBreite is > 600 and < 10000) Width = einstellungen.FensterBreite.Value;
        if (einstellungen.FensterHoehe is > 400 and < 10000) Height = einstellungen.FensterHoehe.Value;
        // Example: a stored width of 2500 on a work area 1920 wide becomes 1920, or MinWidth if
        // that is larger. A work area of zero is not used for clamping.
        var arbeitsflaeche = SystemParameters.WorkArea;
        if (arbeitsflaeche.Width > 0 && Width > arbeitsflaeche.Width) Width = Math.Max(MinWidth, arbeitsflaeche.Width);
        if (arbeitsflaeche.Height > 0 && Height > arbeitsflaeche.Height) Height = Math.Max(MinHeight, arbeitsflaeche.Height);
        if (einstellungen.FensterMaximiert) WindowState = WindowState.Maximized;

        Loaded += async (_, _) =>
        {
            // Beim ersten Start (kein Profil) direkt zum Firmenprofil-Assistenten.
            var profil = await _profil.LadenAsync();
            // The profile page opens only when data is missing and no display name is set. A
            // profile with a name but with gaps still starts on the overview.
            await vm.StartAsync(profil.FehlendeAngaben().Count > 0 && string.IsNullOrWhiteSpace(profil.Anzeigename));
        };
    }

    /// <summary>
    /// Always recolours the title bar. It replaces the navigation bar's resources only when the
    /// style changes: it loads Josta.Navigation.xaml when IstJosta is true, and otherwise sets an
    /// empty dictionary, which drops the earlier styles.
    /// </summary>
    private void JostaFarben()
    {
        Oberflaeche.Darstellung.FaerbeTitelleiste(this);
        if (_navigationJosta == Oberflaeche.Darstellung.IstJosta) return;
        _navigationJosta = Oberflaeche.Darstellung.IstJosta;
        Navigationsleiste.Resources = _navigationJosta
            ? new ResourceDictionary { Source = new Uri("pack://application:,,,/Oberflaeche/Josta.Navigation.xaml") }
            : new ResourceDictionary();
    }

    private void Testfoto_Click(object sender, RoutedEventArgs e)
        => Infrastruktur.Testfoto.AlleSpeichern(_pfade.Logs);

    /// <summary>Nur ein Klick auf den bereits gewählten Menüpunkt öffnet ihn neu –
    /// alle anderen Menüpunkte kommen über die SelectedItem-Bindung.</summary>
    private NavEintrag? _schonAusgewaehlt;

    private static NavEintrag? EintragUnterMaus(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement finds the item that holds the clicked element. A click on empty
        // list space gives null. Both lists share this handler, so sender is the list that was
        // clicked.
        if (e.OriginalSource is not DependencyObject quelle ||
            ItemsControl.ContainerFromElement((ListBox)sender, quelle) is not ListBoxItem element) return null;
        return element.DataContext as NavEintrag;
    }

    private void Nav_Down(object sender, MouseButtonEventArgs e)
    {
        var eintrag = EintragUnterMaus(sender, e);
        // Runs before the ListBox handles the click and may change the selection. An entry is kept
        // only if it was already selected; a click on another entry leaves null and is opened by
        // the binding instead.
        _schonAusgewaehlt = eintrag is not null && ((ListBox)sender).SelectedItem == eintrag ? eintrag : null;
    }

    private void Nav_Up(object sender, MouseButtonEventArgs e)
    {
        var eintrag = EintragUnterMaus(sender, e);
        // Opens again only when the button was pressed and released on the same, already selected
        // entry. Dragging off it does nothing.
        if (eintrag is not null && eintrag == _schonAusgewaehlt) _vm.OeffneAsync(eintrag);
        _schonAusgewaehlt = null;
    }

    /// <summary>Tastensperre: solange die aktuelle Seite gesperrt ist, werden alle
    /// Tasten außer Alt+F4 abgefangen.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Alt+F4 arrives as Key.System with SystemKey F4, so this check lets that combination
        // through and the window can still be closed.
        if (_vm.Navigation.AktuelleSeite?.Gesperrt == true && !(e.Key == Key.System && e.SystemKey == Key.F4))
        {
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The busy check runs first. Declining either prompt cancels closing before any settings
        // are written.
        if (_vm.Navigation.AktuelleSeite?.Beschaeftigt == true &&
            MessageBox.Show(this,
                "Josta ist gerade noch beschäftigt (z. B. beim Senden oder Speichern). Trotzdem beenden?" +
                "\n\nEin nicht abgeschlossener Vorgang wird dann nicht gespeichert.",
                "Josta beenden", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        if (_vm.Navigation.AktuelleSeite?.HatAenderungen == true &&
            MessageBox.Show(this, "Es gibt ungespeicherte Änderungen. Trotzdem beenden?",
                "Josta beenden", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        _einstellungen.FensterMaximiert = WindowState == WindowState.Maximized;
        // Width and Height are stored only in the Normal state. A maximized or minimized window
        // keeps the size stored earlier, while the maximized flag is still updated.
        if (WindowState == WindowState.Normal)
        {
            _einstellungen.FensterBreite = Width;
            _einstellungen.FensterHoehe = Height;
        }
        // A failure to write the settings is only logged and does not stop the window from
        // closing.
        try
        {
            _einstellungen.Speichern(_pfade.Einstellungen);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Einstellungen konnten nicht gespeichert werden");
        }
        base.OnClosing(e);
    }
}
