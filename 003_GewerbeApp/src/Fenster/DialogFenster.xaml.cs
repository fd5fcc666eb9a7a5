/*
 * Shows a message dialog with a title, an optional text and bullet list, a primary button and an
 * optional secondary button. Through init properties it can add exclusive choices and a one-line
 * input field. Init properties are applied after the constructor has run, so the input flag is
 * only checked once the window has loaded. The caller reads the outcome from DialogResult,
 * GewaehlteOption and Eingabe.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Gewerbe.App.Infrastruktur;

namespace Gewerbe.App.Fenster;

/// <summary>Eigener Nachrichtendialog: Nachricht + ein oder zwei Schaltflächen.</summary>
public partial class DialogFenster : Window
{
    /// <summary>Ist eine einzeilige Eingabe angefordert?</summary>
    public bool MitEingabe { get; init; }

    /// <summary>Ein Auswahlpunkt mit beweglicher Wahlmarkierung.</summary>
    public sealed partial class Auswahlpunkt : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        /// <summary>
        /// Choice item whose Gewaehlt property, generated from the field below, raises change
        /// notifications so the marker in the view follows the selection.
        /// </summary>
        public Auswahlpunkt(string titel, string? beschreibung)
        {
            Titel = titel;
            Beschreibung = beschreibung;
        }

        public string Titel { get; }
        public string? Beschreibung { get; }
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _gewaehlt;
        /// <summary>
        /// Gives the title as the display text where no template is used.
        /// </summary>
        public override string ToString() => Titel;
    }

    private IReadOnlyList<Auswahlpunkt> _optionen = [];

    public DialogFenster(string titel, string text, IReadOnlyList<string>? punkte,
        string primaer, string? sekundaer, bool gefaehrlich)
    {
        InitializeComponent();
        Title = titel;
        Ueberschrift.Text = titel;
        Nachricht.Text = text;
        // An empty or whitespace-only text is hidden rather than shown as a blank area.
        Nachricht.Visibility = string.IsNullOrWhiteSpace(text)
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (punkte != null && punkte.Count > 0)
        {
            Punkte.ItemsSource = punkte;
            Punkte.Visibility = Visibility.Visible;
        }
        Primaer.Content = primaer;
        if (sekundaer == null)
        {
            Sekundaer.Visibility = Visibility.Collapsed;
            // With only one button, that button is also the Escape button, so the dialog can be
            // dismissed by keyboard.
            Primaer.IsCancel = true;
        }
        else
        {
            Sekundaer.Content = sekundaer;
        }
        if (gefaehrlich)
        {
            // Abschließender, nicht rückgängig machbarer Schritt: eigene Betonung.
            Primaer.Style = null;
            Primaer.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xC4, 0x2B, 0x1C));
            Primaer.Foreground = System.Windows.Media.Brushes.White;
        }
        // Eine angeforderte Eingabe erscheint beim Laden und erhält den Fokus.
        Loaded += (_, _) =>
        {
            if (MitEingabe)
            {
                EingabeFeld.Visibility = Visibility.Visible;
                EingabeFeld.Focus();
                EingabeFeld.SelectAll();
            }
        };
    }

    /// <summary>Zusätzliche Auswahlpunkte unter der Nachricht.</summary>
    public IReadOnlyList<Gewerbe.App.Infrastruktur.Auswahloption> Auswahl
    {
        init
        {
            // The first option is preselected, so GewaehlteOption gives 0 unless the user picks
            // another one. An empty list hides the area.
            _optionen = value.Select((o, i) => new Auswahlpunkt(o.Titel, o.Beschreibung)
                { Gewaehlt = i == 0 }).ToList();
            Optionen.ItemsSource = _optionen;
            Optionen.Visibility = _optionen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Index des bei Schließen gewählten Auswahlpunkts (-1, wenn keiner).</summary>
    public int GewaehlteOption => _optionen.ToList().FindIndex(o => o.Gewaehlt);

    /// <summary>Eingabetext, wenn der Dialog eine Eingabemaske zeigt.</summary>
    public string Eingabe
    {
        get => EingabeFeld.Text;
        init => EingabeFeld.Text = value;
    }

    /// <summary>
    /// True for the primary button and false for the secondary button are the only results the
    /// buttons produce.
    /// </summary>
    private void Primaer_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Sekundaer_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
