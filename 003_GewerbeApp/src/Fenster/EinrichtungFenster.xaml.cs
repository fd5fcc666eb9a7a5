/*
 * Hosts the setup view model in a window that is sized to fit the screen. The window closes only
 * when the model asks for it or the application is shutting down. Closing through the window frame
 * is cancelled and passed to the model's "later" command. Each change of step scrolls the content
 * back to the top.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using Gewerbe.App.Module.Profil;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Die Einrichtung als großes, eigenes Fenster.
///
/// Das Schließen nach Abschluss meldet das Modell über ein eigenes Ereignis.
/// </summary>
public partial class EinrichtungFenster : Window
{
    private readonly EinrichtungViewModel _vm;
    private bool _darfSchliessen;

    /// <summary>
    /// Die Fenstergröße wird auf den Arbeitsbereich des Bildschirms begrenzt, damit das
    /// Fenster auch auf kleinen Schirmen vollständig sichtbar bleibt.
    /// </summary>
    public EinrichtungFenster(EinrichtungViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        var arbeit = SystemParameters.WorkArea;
        // Keeps a 40-pixel margin to the work area but never goes below the minimum. With Width
        // 1200, a work area 1024 wide and MinWidth 800, the result is min(1200, max(800, 984)) =
        // 984.
        Width = Math.Min(Width, Math.Max(MinWidth, arbeit.Width - 40));
        Height = Math.Min(Height, Math.Max(MinHeight, arbeit.Height - 40));
        vm.SchliessenAngefordert += (_, _) =>
        {
            // Set before Close so that OnClosing lets this close through.
            _darfSchliessen = true;
            Close();
        };
        // Bei jedem Schritt startet die Oberfläche oben am Kopf.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == "Schritt") Inhalt.ScrollToTop(); };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // Schließen über den Fensterrahmen gilt als „Später“.
        if (_darfSchliessen || (Application.Current?.Dispatcher.HasShutdownStarted ?? false))
            return;
        // The close is always cancelled here. The later command runs only if it can currently
        // execute.
        e.Cancel = true;
        if (_vm.SpaeterCommand.CanExecute(null))
            _vm.SpaeterCommand.Execute(null);
    }
}
