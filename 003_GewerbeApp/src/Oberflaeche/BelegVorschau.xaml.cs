/*
 * Shows the pages of a document as images inside a scroll area and draws the model's markers over
 * them, sizing each page to the visible height when the model asks for whole pages. The control
 * listens to the current model's property changes to refit pages, scroll to the active field's
 * marker or jump back to the top. Clicking a marker reports its field through FeldGewaehlt.
 * Clicking elsewhere on a page turns the click point into fractions of the page size, asks the
 * model for the values found there and offers each usable one in a context menu.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Finanzen;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Diagnostics.CodeAnalysis;

namespace Gewerbe.App.Oberflaeche;

    /// <summary>
    /// Der Vorschaubereich: zeigt die Seiten des Belegs und markiert die erkannten Stellen. Ein Klick
    /// auf eine Markierung wählt das Feld, ein Klick auf eine Seite bietet die dort erkannten Stellen
    /// zum Übernehmen an.
    /// </summary>
    public partial class BelegVorschau
    {
        /// <summary>
        /// Each page Viewbox binds its MaxHeight to this value; the default of positive infinity
        /// leaves pages unlimited, and with StretchDirection DownOnly a finite value can only
        /// shrink a page, never enlarge it.
        /// </summary>
        public static readonly DependencyProperty BlattMaxHoeheProperty =
            DependencyProperty.Register(nameof(BlattMaxHoehe), typeof(double), typeof(BelegVorschau),
                                        new PropertyMetadata(Double.PositiveInfinity));

        public double BlattMaxHoehe
        {
            get => (double)GetValue(BlattMaxHoeheProperty);
            set => SetValue(BlattMaxHoeheProperty, value);
        }

        /// <summary>
        /// Raised with the field of a clicked marker; the control itself does not change the
        /// model's active field.
        /// </summary>
        public event System.EventHandler<BelegFeld> FeldGewaehlt;

        public BelegVorschau()
        {
            InitializeComponent();
            // Unhooks the old model before hooking the new one so that only the current model's
            // changes reach ModellGeaendert, then refits because GanzeSeite may differ.
            DataContextChanged += (_, e) => 
            {
                if (e.OldValue is BelegVorschauModell alt) alt.PropertyChanged -= ModellGeaendert;
                if (e.NewValue is BelegVorschauModell neu) neu.PropertyChanged += ModellGeaendert;
                Einpassen();
            };
        }

        private BelegVorschauModell Modell => DataContext as BelegVorschauModell;

        private void ModellGeaendert(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {

                case nameof(BelegVorschauModell.GanzeSeite):
                    Einpassen();
                    break;

                case nameof(BelegVorschauModell.AktivesFeld):
                    // Die Markierung erst suchen, wenn das Layout steht.
                    Dispatcher.BeginInvoke(new System.Action(() => ZurMarkierung()), System.Windows.Threading.DispatcherPriority.Loaded);
                    break;

                // Scrolls back to the top so that a newly loaded document starts at its first
                // page.
                case nameof(BelegVorschauModell.Seiten):
                    Rollbereich.ScrollToTop();
                    break;

            }
        }

        private void Rollbereich_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            Einpassen();
        }

        // "Ganze Seite" passt die Seite in den sichtbaren Bereich ein; ohne die Verengung füllen Hochformatbelege die Breite und der Blick
        // müsste scrollen.
        private void Einpassen()
        {
            // A missing model counts as whole-page mode. For example, a viewport 800 high gives
            // 768, which removes the 16 of list margin above and below; a viewport 150 high gives
            // the floor of 200. Before layout, when ActualHeight is 0, the limit stays infinite.
            BlattMaxHoehe = ((Modell?.GanzeSeite ?? true) && Rollbereich.ActualHeight > 0)
                ? Math.Max(200, Rollbereich.ActualHeight - 32)
                : Double.PositiveInfinity;
        }

        private void ZurMarkierung()
        {
            if (!(Modell?.AktivesFeld is BelegFeld feld)) return;
            // Only the first page holding a marker for the active field is used. The method stops
            // there even when that page's container has not been generated yet.
            foreach (var seite in Modell.Seiten)
            {
                var m = seite.Markierungen.FirstOrDefault(x => x.Feld == feld);
                if (m == null) continue;
                // The rectangle reaches 40 beyond the marker on each side and 60 above and below
                // it, so some of the surrounding page stays visible after scrolling.
                if (!(SeitenListe.ItemContainerGenerator.ContainerFromItem(seite) is FrameworkElement behaelter)) return;
                if (Nachfahre<ItemsControl>(behaelter)?.ItemContainerGenerator.ContainerFromItem(m) is FrameworkElement chip)
                    chip.BringIntoView(new System.Windows.Rect(-40, -60, m.Breite + 80, m.Hoehe + 120));
                return;
            }
        }

        /// <summary>
        /// Searches depth first and returns the first element of type T, checking each child before
        /// its own subtree. Here it finds the marker ItemsControl inside a page's container.
        /// </summary>
        private static T? Nachfahre<T>(DependencyObject? wurzel) where T : DependencyObject
        {
            for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(wurzel); i++)
            {
                var kind = System.Windows.Media.VisualTreeHelper.GetChild(wurzel, i);
                var treffer = kind as T;
                if (treffer != null) return treffer;
                treffer = Nachfahre<T>(kind);
                if (treffer != null) return treffer;
            }
            return default;
        }

        private void Markierung_Klick(object sender, MouseButtonEventArgs e)
        {
            // The marker border lies inside the page Grid, so handling the event here keeps
            // Seite_Klick from also running for the same click.
            if (!(sender is FrameworkElement chip)) return;
            if (!(chip.DataContext is VorschauMarkierung markierung)) return;
            e.Handled = true; // Sonst blättert der Klick zusätzlich die Seite um
            FeldGewaehlt?.Invoke(this, markierung.Feld);
        }

        private void Seite_Klick(object sender, MouseButtonEventArgs e)
        {
            var m = Modell;
            if (m == null || !m.KannUebernehmen) return; // Im Bestand sind die Werte fest
            if (!(sender is FrameworkElement seite && seite.DataContext is VorschauSeite ziel)) return;
            
            var p = e.GetPosition(seite);
            // The click point is in the Grid's own units, which are the page's Breite and Hoehe
            // before the Viewbox scales them. A click at (300, 400) on a 600 by 800 page becomes
            // (0.5, 0.5).
            if (seite.ActualWidth <= 0 || seite.ActualHeight <= 0) return;
            var werte = m.WerteAn(ziel.Index, p.X / seite.ActualWidth, p.Y / seite.ActualHeight);
            if (werte == null) return; // Keine Spanne unter dem Zeiger – nur dann ein Menü
            
            var menu = new ContextMenu
            {
                PlacementTarget = seite,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };
            void Anbieten(string titel, BelegFeld feld, object wert)
            {
                var eintrag = new MenuItem
                {
                    Header = new TextBlock { Text = titel },
                    Icon = new Border { Width = 10, Height = 10, CornerRadius = new System.Windows.CornerRadius(2), Background = BelegVorschauModell.Farbe(feld) }
                };
                AutomationProperties.SetName(eintrag, titel);
                eintrag.Click += (_, _) => m.Uebernimm(feld, wert);
                menu.Items.Add(eintrag);
            }

            if (werte.Nummer != null) Anbieten($"Als Rechnungsnummer übernehmen: {werte.Nummer}", BelegFeld.Rechnungsnummer, werte.Nummer);
            // An amount of zero or less is not offered.
            if (werte.Betrag is decimal betrag && betrag > 0) Anbieten($"Als Betrag übernehmen: {Geld.Format(betrag)}", BelegFeld.Betrag, betrag);
            if (werte.Datum is DateOnly dat)
            {
                // One date is offered twice, once as the document date and once as the due date.
                Anbieten($"Als Belegdatum übernehmen: {Geld.FormatDatum(dat)}", BelegFeld.Datum, dat);
                Anbieten($"Als Fälligkeit übernehmen: {Geld.FormatDatum(dat)}", BelegFeld.Faelligkeit, dat);
            }
            // Text is offered as the supplier only when it contains at least two letters and
            // nothing else was recognised in it.
            if (werte.Text.Count(char.IsLetter) >= 2 && werte.Nummer == null && werte.Betrag == null && werte.Datum == null)
                Anbieten($"Als Lieferant übernehmen: {werte.Text}", BelegFeld.Lieferant, werte.Text);
            if (menu.Items.Count == 0) return;
            // The click is marked handled only when a menu opens; otherwise it keeps bubbling.
            e.Handled = true;
            menu.IsOpen = true;
        }
    }
