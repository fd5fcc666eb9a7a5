/*
 * Records pairing a third-party component with its license links; HatPakete tells whether it lists
 * any packages.
 *
 * Builds the list of third-party components shown in the window. Each component is wrapped in a
 * LizenzEintrag holding one LizenzLink per licence text file, and that list becomes the window's
 * item source. Clicking a link reads the file from the Texte subfolder of the given folder and
 * shows it in a separate text window. The other links open the component's project page or the
 * folder itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Hilfe;

namespace Gewerbe.App.Fenster
{
    /// <summary>Zeile der Aufstellung – ein Abschnitt des Werks.</summary>
    public sealed class LizenzLink(string komponente, string bezeichnung, string datei)
    {
        /// <summary>
        /// Carries the component name so the click handler can title the text window without
        /// reaching the parent entry.
        /// </summary>
        public string Komponente { get; } = komponente;
        public string Bezeichnung { get; } = bezeichnung;
        /// <summary>
        /// Holds only the file name; the click handler combines it with the folder and Texte.
        /// </summary>
        public string Datei { get; } = datei;
    }

    /// <summary>Eine Komponente samt ihrer Abschnitte für die Darstellung.</summary>
    public sealed class LizenzEintrag(Drittanbieterkomponente komponente, IReadOnlyList<LizenzLink> links)
    {
        public Drittanbieterkomponente Komponente { get; } = komponente;
        public string Name => Komponente.Name;
        public string Beschreibung => Komponente.Zweck;
        public string Lizenz => Komponente.Lizenz;
        public string Ausgabe => Komponente.PaketText;
        public string UrheberOderAutoren => Komponente.Copyright ?? "";
        public string Copyright => Komponente.Copyright;
        public bool HatProjektseite => !string.IsNullOrWhiteSpace(Komponente.Url);
        public IReadOnlyList<LizenzLink> Links { get; } = links;
        public bool HatPakete => Komponente.Pakete.Count > 0;
    }

    /// <summary>
    /// Zeigt die Drittanbieterkomponenten und ihre Lizenzen. Die Lizenztexte
    /// liegen im Unterordner Texte des übergebenen Ordners.
    /// </summary>
    public partial class LizenzenFenster : Window
    {
        private readonly string _ordner;

        public LizenzenFenster(IReadOnlyList<Drittanbieterkomponente> komponenten, string ordner)
        {
            InitializeComponent();
            _ordner = ordner;
            Untertitel.Text = "Josta verwendet die folgenden Komponenten anderer Hersteller und Projekte – vielen Dank an alle, die daran mitarbeiten.";
            // Each text file becomes a link whose label comes from Drittanbieter.Bezeichnung,
            // given the file name and its zero-based position in the component's list.
            Komponenten.ItemsSource = komponenten
                .Select(k => new LizenzEintrag(k,
                    k.Texte.Select((t, i) => new LizenzLink(k.Name, Drittanbieter.Bezeichnung(t, i), t)).ToList()))
                .ToList();
        }

        private void Lizenztext_Click(object sender, RoutedEventArgs e)
        {
            // The Hyperlink is a FrameworkContentElement and inherits its template row's
            // LizenzLink as DataContext; any other sender is ignored.
            if ((sender as FrameworkContentElement)?.DataContext is not LizenzLink link)
                return;
            var datei = Path.Combine(_ordner, "Texte", link.Datei);
            string text;
            try
            {
                text = File.ReadAllText(datei);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A missing or unreadable file still opens the text window, which then shows this
                // notice instead of the licence.
                text = $"Die Datei „{link.Datei}“ fehlt im Ordner „{Path.GetDirectoryName(datei)}“.";
            }
            DialogService.ZeigeUeber(this, new TextFenster($"{link.Komponente} – {link.Bezeichnung}", link.Datei, text, umbrechen: false));
        }

        private void Projektseite_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkContentElement)?.DataContext is LizenzEintrag { Komponente.Url: { Length: > 0 } url }
                && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                Extern.Adresse(url);
        }

        private void Ordner_Click(object sender, RoutedEventArgs e)
        {
            // If the folder does not exist, the click does nothing.
            if (Directory.Exists(_ordner))
                Extern.Ordner(_ordner);
        }
    }
}
