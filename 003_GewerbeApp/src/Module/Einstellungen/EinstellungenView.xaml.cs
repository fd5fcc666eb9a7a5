/*
 * Connects the settings page's password box and section links to its view model. On each
 * DataContext change the handlers move from the old EinstellungenViewModel to the new one, so a
 * replaced view model no longer clears this box or triggers scrolling. Typed passwords flow into
 * NeuesSmtpPasswort, and the view model empties the box through its PasswortfeldLeeren event. A
 * jump target in Sprungziel is scrolled to on Loaded or, if the page is already loaded, on its
 * change notification, and is then cleared.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gewerbe.App.Module.Einstellungen;

/// <summary>Code-behind der Einstellungen – reicht das SMTP-Kennwort aus dem Feld durch.</summary>
public partial class EinstellungenView : UserControl
{
    public EinstellungenView()
    {
        InitializeComponent();

        this.DataContextChanged += (_, e) =>
        {
            if (e.OldValue is EinstellungenViewModel alt)
            {
                alt.PasswortfeldLeeren -= PasswortfeldLeeren;
                alt.PropertyChanged -= ViewModelGeaendert;
            }
            if (e.NewValue is EinstellungenViewModel neu)
            {
                neu.PasswortfeldLeeren += PasswortfeldLeeren;
                neu.PropertyChanged += ViewModelGeaendert;
            }
        };
        // Handles a Sprungziel set before the page was shown; later targets arrive through
        // ViewModelGeaendert.
        this.Loaded += (_, _) => SprungzielAnfahren();
    }

    private void PasswortfeldLeeren(object? sender, EventArgs e) => SmtpPasswort.Clear();

    private void SmtpPasswort_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is EinstellungenViewModel vm)
        {
            // An empty box maps to null, so clearing the field reports no new password rather than
            // an empty string.
            vm.NeuesSmtpPasswort = SmtpPasswort.Password.Length == 0 ? null : SmtpPasswort.Password;
        }
    }

    private void ViewModelGeaendert(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Das Modul ist womöglich schon offen, wenn ein neues Sprungziel gesetzt wird.
        if (e.PropertyName == nameof(EinstellungenViewModel.Sprungziel) && this.IsLoaded)
        {
            SprungzielAnfahren();
        }
    }

    /// <summary>
    /// Die Kurzbausteine links fahren den Abschnitt rechts an.
    /// </summary>
    private void Springe(object sender, RoutedEventArgs e)
    {
        // The link's Tag names the section, so "Fristen" leads to KarteFristen.
        if (sender is FrameworkContentElement { Tag: string ziel })
        {
            ZeigeAbschnitt(ziel);
        }
    }

    /// <summary>
    /// Fährt das Sprungziel des View-Models an und leert es. Gescrollt wird erst,
    /// wenn das Layout steht.
    /// </summary>
    private void SprungzielAnfahren()
    {
        if (DataContext is not EinstellungenViewModel { Sprungziel: { } ziel } vm)
        {
            return;
        }
        // Cleared before scrolling, so any change notification this raises finds no target in the
        // pattern above, and the next Loaded does not repeat the jump.
        vm.Sprungziel = null;

        // ContextIdle waits until layout and rendering have settled, so the card positions are
        // final when the scroll happens.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
            () => ZeigeAbschnitt(ziel));
    }

    private void ZeigeAbschnitt(string ziel)
    {
        FrameworkElement? zielElement = ziel switch
        {
            "Sicherung" => KarteSicherung,
            "Passwort" => KartePasswort,
            "E-Mail" => KarteEmail,
            "Fristen" => KarteFristen,
            _ => null
        };
        // Unknown names and hidden cards are ignored, because a hidden card has no layout position
        // to transform.
        if (zielElement is null || !zielElement.IsVisible)
        {
            return;
        }
        Scroller.UpdateLayout();
        var punkt = zielElement.TransformToAncestor(Scroller).Transform(new Point(0, 0));
        // Adds the card's position within the viewport to the current offset and leaves 12 pixels
        // above it: offset 100 with the card at Y 300 scrolls to 388, and results below zero are
        // clamped to 0.
        Scroller.ScrollToVerticalOffset(Math.Max(0, Scroller.VerticalOffset + punkt.Y - 12));
    }
}
