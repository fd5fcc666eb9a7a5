/*
 * Shows help topics as a list with the selected topic's content beside it. The constructor fills
 * the list and picks a start topic. Setting SelectedItem raises SelectionChanged, which rebuilds
 * the right pane from the topic's blocks. Element turns each block kind into a new element through
 * small static builders that share Text and Nebentext. Colours are resource references, so they
 * follow the resources in effect.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Hilfe;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Hilfesystem: Themenliste links, Text rechts. Der Inhalt
/// (Gewerbe.Core.Hilfe) enthält keine UI-Typen; diese Datei zeichnet ihn.
/// </summary>
public partial class HilfeFenster : Window
{
    public HilfeFenster(IReadOnlyList<Hilfethema> themen, string schluessel)
    {
        InitializeComponent();
        Themen.ItemsSource = themen;
        // Falls back to the first topic when no key matches. With an empty list both are null, and
        // the pane stays empty.
        Themen.SelectedItem = themen.FirstOrDefault(t => t.Schluessel == schluessel) ?? themen.FirstOrDefault();
    }

    private void Themen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection also lands here; the last rendered topic then stays visible.
        if (Themen.SelectedItem is not Hilfethema thema)
            return;
        Title = "Hilfe – " + thema.Titel;
        Symbol.Text = thema.Symbol;
        Titel.Text = thema.Titel;
        Kurz.Text = thema.Kurz;

        // Old elements are removed first so topics never stack. Only index 0 is flagged, so only
        // the very first block can drop its top margin.
        Inhalt.Children.Clear();
        for (var i = 0; i < thema.Bloecke.Count; i++)
            Inhalt.Children.Add(Element(thema.Bloecke[i], i == 0));
        // Otherwise a newly chosen topic would open at the previous scroll position.
        Rolle.ScrollToTop();
    }

    private static FrameworkElement Element(HilfeBlock block, bool erster)
    {
        // Headings get 18 units above them except as the first block. Kinds not listed here fall
        // back to plain text with 10 units below.
        return block.Art switch
        {
            HilfeBlockArt.Ueberschrift => new TextBlock
            {
                Text = block.Text, FontSize = 15, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, erster ? 0 : 18, 0, 8)
            },
            HilfeBlockArt.Schritt => Schritt(block),
            HilfeBlockArt.Punkt => MitZeichen(Text(block.Text), "•"),
            HilfeBlockArt.Zeile => Zeile(block),
            HilfeBlockArt.Hinweis => Hinweis(block.Text),
            HilfeBlockArt.Ordner => Ordner(block.Text),
            _ => Text(block.Text, 10)
        };
    }

    private static TextBlock Text(string text, double unten = 0) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, LineHeight = 20,
        Margin = new Thickness(0, 0, 0, unten)
    };

    private static TextBlock Nebentext(string text)
    {
        var block = Text(text);
        // SetResourceReference looks the brush up by key at run time, like a DynamicResource, and
        // follows later changes to it.
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>Inhalt mit einem Zeichen davor (Aufzählung).</summary>
    private static DockPanel MitZeichen(UIElement inhalt, string zeichen)
    {
        var kopf = new TextBlock { Text = zeichen, Width = 30, Margin = new Thickness(8, 0, 0, 0) };
        kopf.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        DockPanel.SetDock(kopf, Dock.Left);
        // A DockPanel's last child fills the remaining width. Adding the left-docked marker first
        // lets the content wrap beside its fixed 30-unit column.
        var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        zeile.Children.Add(kopf);
        zeile.Children.Add(inhalt);
        return zeile;
    }

    /// <summary>Nummerierter Schritt mit rundem Akzent-Zeichen.</summary>
    private static DockPanel Schritt(HilfeBlock block)
    {
        var zahl = new TextBlock
        {
            Text = block.Nummer.ToString(), FontSize = 12, FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        zahl.SetResourceReference(TextBlock.ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
        // A corner radius of half the 22-unit size makes a circle. Top alignment keeps the number
        // beside the first line of a wrapped step.
        var ring = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Child = zahl,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0) };
        ring.SetResourceReference(Border.BackgroundProperty, "AccentFillColorDefaultBrush");
        DockPanel.SetDock(ring, Dock.Left);

        var zeile = new DockPanel { Margin = new Thickness(4, 0, 0, 10) };
        zeile.Children.Add(ring);
        var text = Text(block.Text);
        text.Margin = new Thickness(0, 1, 0, 0);
        zeile.Children.Add(text);
        return zeile;
    }

    private static Grid Zeile(HilfeBlock block)
    {
        var grid = new Grid { Margin = new Thickness(4, 0, 0, 6) };
        // The fixed 160-unit first column lines keys up across consecutive rows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var taste = new TextBlock
        {
            Text = block.Text, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 12, 0)
        };
        // A row without Zusatz gets an empty description instead of a null text.
        var beschreibung = Nebentext(block.Zusatz ?? "");
        Grid.SetColumn(beschreibung, 1);
        grid.Children.Add(taste);
        grid.Children.Add(beschreibung);
        return grid;
    }

    private static Border Hinweis(string text)
    {
        var icon = new TextBlock
        {
            Text = "\uE946", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 15, Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
        DockPanel.SetDock(icon, Dock.Left);
        var zeile = new DockPanel();
        zeile.Children.Add(icon);
        zeile.Children.Add(Text(text));
        var kasten = new Border { Padding = new Thickness(14, 12, 14, 12), CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 4, 0, 12), Child = zeile };
        kasten.SetResourceReference(Border.BackgroundProperty, "SubtleFillColorSecondaryBrush");
        return kasten;
    }

    /// <summary>Pfad mit Knopf, der den Ordner im Explorer öffnet, falls er existiert.</summary>
    private static DockPanel Ordner(string pfad)
    {
        var oeffnen = new Button
        {
            Content = "Ordner öffnen", Padding = new Thickness(12, 5, 12, 5), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = pfad, Margin = new Thickness(8, 0, 0, 0)
        };
        AutomationProperties.SetName(oeffnen, "Ordner öffnen");
        oeffnen.Click += (_, _) =>
        {
            // The check runs at click time, so a folder created later still opens. A missing
            // folder makes the click do nothing.
            if (Directory.Exists(pfad))
                Extern.Ordner(pfad);
        };
        DockPanel.SetDock(oeffnen, Dock.Right);

        var feld = new TextBox { Text = pfad, IsReadOnly = true, VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(feld, "Ordner");
        var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        // The button goes in first, so the text box, as the last child, stretches over the rest of
        // the row.
        zeile.Children.Add(oeffnen);
        zeile.Children.Add(feld);
        return zeile;
    }
}
