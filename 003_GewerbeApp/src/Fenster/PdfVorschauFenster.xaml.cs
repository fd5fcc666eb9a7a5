/*
 * Shows a PDF held as a byte array in a scrollable preview, and prints it, saves it or hands it to
 * the system viewer without needing a PDF program. The constructor stores the bytes, the file name
 * and the optional archive path, then starts rendering once the window has loaded. The preview and
 * printing each render the same bytes anew through PdfRenderer, once at screen resolution and once
 * at print resolution. Saving and external opening use the raw bytes unchanged, and the folder
 * button is only visible when an archive path was given.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Gewerbe.App.Infrastruktur;
using Microsoft.Win32;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Vorschaufenster für Dokumente: Rechnungen, Mahnungen, Angebote, Aufstellungen und
/// Autorechnungen. Anzeigen, Drucken und Speichern funktionieren hier unabhängig von
/// einem installierten PDF-Programm.
/// </summary>
public partial class PdfVorschauFenster : Window
{
    /// <summary>Schirmauflösung – scharfe Anzeige auch im Vollbild.</summary>
    private const double VorschauDpi = 110;

    /// <summary>Druckqualität – 300 dpi, der Standard für Geschäftsdokumente.</summary>
    private const double DruckDpi = 300;

    /// <summary>
    /// Original document bytes: saving and external opening write these bytes, not the rendered
    /// page images.
    /// </summary>
    private readonly byte[] _pdf;
    private readonly string _dateiname;
    /// <summary>
    /// When null, the status reads as not archived and the folder button is collapsed.
    /// </summary>
    private readonly string? _archivPfad;

    /// <param name="archivPfad">Pfad der archivierten Kopie, falls vorhanden.</param>
    public PdfVorschauFenster(byte[] pdf, string dateiname, string? archivPfad)
    {
        InitializeComponent();
        _pdf = pdf;
        _dateiname = dateiname;
        _archivPfad = archivPfad;
        Title = "Vorschau – " + dateiname;
        Dateiname.Text = dateiname;
        Status.Text = archivPfad is null ? "Vorschau – nicht archiviert" : "Archiviertes Original (unveränderlich)";
        OrdnerKnopf.Visibility = archivPfad is null ? Visibility.Collapsed : Visibility.Visible;
        // Rendering waits for Loaded so the window appears first; errors are caught inside
        // LadeAsync, so the async lambda does not throw.
        Loaded += async (_, _) => await LadeAsync();
    }

    private async Task LadeAsync()
    {
        try
        {
            // Unlike printing, no page limit is passed here; Gekuerzt, Count and Gesamt below
            // report whether fewer pages came back than the document has.
            var seiten = await PdfRenderer.RendereAsync(_pdf, VorschauDpi);
            foreach (var seite in seiten)
            {
                // The image is sized from BreiteDip and HoeheDip, not from pixels, so a page shows
                // at the same size whatever dpi it was rendered at; the bottom margin of 24
                // separates the pages.
                var rahmen = new Border
                {
                    Margin = new Thickness(0, 0, 0, 24),
                    Background = System.Windows.Media.Brushes.White,
                    Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 1, Opacity = 0.25 },
                    Child = new System.Windows.Controls.Image
                    {
                        Source = seite.Bild,
                        Width = seite.BreiteDip,
                        Height = seite.HoeheDip,
                    },
                };
                Seiten.Children.Add(rahmen);
            }
            // Appends to the status set in the constructor, for example "Vorschau – nicht
            // archiviert · 3 Seite(n)"; a shortened result instead names the shown and total
            // counts and points to external opening.
            Status.Text += seiten.Gekuerzt
                ? $" · {seiten.Count} von {seiten.Gesamt} Seiten angezeigt – alle Seiten über „Extern öffnen“"
                : $" · {seiten.Count} Seite(n)";
        }
        catch (Exception ex)
        {
            // A failure is only logged as a warning and replaced by a hint in the page panel, so
            // opening the window is never interrupted by a dialog.
            Serilog.Log.Warning(ex, "PDF-Vorschau fehlgeschlagen");
            Seiten.Children.Add(new TextBlock
            {
                Text = "Die Vorschau konnte nicht angezeigt werden. Bitte „Extern öffnen“ verwenden.",
                TextWrapping = TextWrapping.Wrap,
            });
        }
    }

    private void Schliessen_Executed(object sender, ExecutedRoutedEventArgs e) => Close();

    /// <summary>
    /// Ctrl+P, bound through ApplicationCommands.Print in the XAML, runs the same handler as the
    /// button.
    /// </summary>
    private void Drucken_Executed(object sender, ExecutedRoutedEventArgs e) => Drucken_Click(sender, e);

    private async void Drucken_Click(object sender, RoutedEventArgs e)
    {
        // Page ranges are disabled because every rendered page is printed; a cancelled dialog
        // returns before any rendering starts.
        var dialog = new PrintDialog { UserPageRangeEnabled = false };
        if (dialog.ShowDialog() != true) return;

        try
        {
            Cursor = Cursors.Wait;
            // Renders at 300 dpi with int.MaxValue as the page limit, so printing is not held to
            // the preview's page count.
            var seiten = await PdfRenderer.RendereAsync(_pdf, DruckDpi, int.MaxValue, vollstaendig: true);
            var dokument = new FixedDocument();
            foreach (var seite in seiten)
            {
                // Each page becomes a FixedPage holding one image stretched to that page's DIP
                // size, giving the preview's layout at a higher pixel density.
                var fixedPage = new FixedPage { Width = seite.BreiteDip, Height = seite.HoeheDip };
                fixedPage.Children.Add(new System.Windows.Controls.Image
                {
                    Source = seite.Bild,
                    Width = seite.BreiteDip,
                    Height = seite.HoeheDip,
                    Stretch = System.Windows.Media.Stretch.Fill,
                });
                var inhalt = new PageContent();
                ((System.Windows.Markup.IAddChild)inhalt).AddChild(fixedPage);
                dokument.Pages.Add(inhalt);
            }
            // The paginator's page size is taken from the first rendered page.
            dokument.DocumentPaginator.PageSize = new Size(seiten[0].BreiteDip, seiten[0].HoeheDip);
            dialog.PrintDocument(dokument.DocumentPaginator, _dateiname);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Drucken fehlgeschlagen");
            // This handler is async void, so catching here keeps errors from reaching the
            // dispatcher; the message offers external opening as a fallback.
            MessageBox.Show(this, "Drucken fehlgeschlagen: " + ex.Message +
                "\n\nAlternativ: „Extern öffnen“ und dort drucken.", "Drucken", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // Restores the default cursor after success and failure alike.
            Cursor = null;
        }
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        // Suggests the document name, asks before overwriting, and RestoreDirectory keeps the
        // process's current directory unchanged.
        var speichern = new SaveFileDialog
        {
            FileName = _dateiname,
            Filter = "PDF-Dokument (*.pdf)|*.pdf",
            OverwritePrompt = true,
            RestoreDirectory = true,
        };
        if (speichern.ShowDialog(this) == true)
            File.WriteAllBytes(speichern.FileName, _pdf);
    }

    private void Extern_Click(object sender, RoutedEventArgs e)
    {
        // im Temp-Ordner
        var ziel = Infrastruktur.Temporaer.Datei(_dateiname.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
            ? _dateiname : _dateiname + ".pdf", _pdf);
        Infrastruktur.Extern.Datei(ziel);
    }

    private void Ordner_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no archive path was given or the file is no longer on disk.
        if (_archivPfad is not null && File.Exists(_archivPfad))
            Infrastruktur.Extern.ImOrdnerZeigen(_archivPfad);
    }
}
