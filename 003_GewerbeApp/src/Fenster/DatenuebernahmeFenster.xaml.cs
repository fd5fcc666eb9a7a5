/*
 * Lets the user adopt data from an earlier installation into the target data paths, or start with
 * empty data. The caller passes in the finds it already located; the user can add more by picking
 * a folder, and the list, hints and button emphasis are rebuilt after each change. Adoption runs
 * in the background behind the close lock. On success the window ends with true and exposes the
 * source folder and the find; "start fresh" ends with false. A cancelled adoption leaves only the
 * fresh-start path, and any other failure deletes partly written target files.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Erscheint, sobald Josta keinen brauchbaren Datenordner findet: Neuinstallation oder
/// umgezogenes Programmverzeichnis. Bietet an, alte Daten aus einem bekannten Ordner
/// zu übernehmen, oder mit leeren Daten zu beginnen.
/// </summary>
public partial class DatenuebernahmeFenster : Window
{
    /// <summary>
    /// Mutable copy of the caller's finds, so that manually chosen folders can be added in front.
    /// </summary>
    private readonly List<AlteDaten> _funde;
    private readonly Datenpfade _ziel;
    private readonly Schliesssperre _sperre;

    public DatenuebernahmeFenster(IReadOnlyList<AlteDaten> funde, Datenpfade ziel)
    {
        InitializeComponent();
        _sperre = new Schliesssperre(this);
        _ziel = ziel;
        // ToList copies the list, so the caller's list is never changed.
        _funde = funde.ToList();
        Ueberschrift.Text = "Willkommen bei Josta";
        Aktualisieren();
        // Preselects the first find, if there is one.
        if (_funde.Count > 0)
            Funde.SelectedIndex = 0;
    }

    /// <summary>Ergebnis der Übernahme, falls Daten übernommen wurden.</summary>
    public string? AlterOrdner { get; private set; }

    /// <summary>Der der Übernahme zugrunde liegende Fund.</summary>
    public AlteDaten? Uebernommen { get; private set; }

    private void Aktualisieren()
    {
        var mitFunden = _funde.Count > 0;
        // A List<T> raises no change notifications, so the source is cleared and set again to make
        // the list show inserted entries.
        Funde.ItemsSource = null;
        Funde.ItemsSource = _funde;
        Funde.Visibility = mitFunden ? Visibility.Visible : Visibility.Collapsed;
        KeineFunde.Visibility = mitFunden ? Visibility.Collapsed : Visibility.Visible;
        // Without finds, only the fresh start and the folder choice remain visible.
        KopierHinweis.Visibility = Uebernehmen.Visibility = mitFunden
            ? Visibility.Visible
            : Visibility.Collapsed;
        Einleitung.Text = mitFunden
            ? "Auf diesem PC liegen bereits Daten. Wählen Sie aus, welche Sie übernehmen möchten – "
              + "oder beginnen Sie neu."
            : "Schön, dass Sie da sind. Mit „Neu beginnen“ starten Sie mit leeren Daten.";
        WaehlenText.Text = mitFunden
            ? "Anderen Ordner wählen…"
            : "Ordner mit vorhandenen Daten wählen…";
        // Genau ein Hauptweg ist als solcher erkennbar: übernehmen, wenn es etwas zu
        // übernehmen gibt – sonst beginnen. Die andere Schaltfläche verliert das Akzent-Kleid.
        Uebernehmen.IsDefault = mitFunden;
        Neu.IsDefault = !mitFunden;
        if (mitFunden)
        {
            // Removing the style puts the button back to its normal look, since the adoption
            // button is then the main path.
            Neu.ClearValue(FrameworkElement.StyleProperty);
        }
        else
        {
            Neu.SetResourceReference(FrameworkElement.StyleProperty, "AccentButtonStyle");
        }
        // The left gap only separates the button from the adoption button when both are visible.
        Neu.Margin = new Thickness(mitFunden ? 8 : 0, 0, 0, 0);
    }

    private void Funde_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Adoption is only possible while an actual find is selected.
        Uebernehmen.IsEnabled = Funde.SelectedItem is AlteDaten;
    }

    private void Waehlen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Ordner mit Ihren Josta-Daten wählen (Programmordner oder dessen Ordner „Daten“)"
        };
        if (dialog.ShowDialog(this) != true)
            return;

        // A null result means the folder holds no usable data.
        var gefunden = Datenuebernahme.Pruefe(dialog.FolderName);
        if (gefunden == null)
        {
            ZeigeFehler("In diesem Ordner liegen keine Josta-Daten (josta.db bzw. gewerbe.db). "
                        + "Bitte den Programmordner wählen, in dem Josta bisher lief, oder dessen "
                        + "Ordner „Daten“.");
            return;
        }

        // Folders are compared case-insensitively, so picking a folder that is already listed
        // selects its entry instead of adding a duplicate.
        var vorhanden = _funde.FirstOrDefault(f =>
            string.Equals(f.Ordner, gefunden.Ordner, StringComparison.OrdinalIgnoreCase));
        if (vorhanden == null)
        {
            _funde.Insert(0, gefunden);
            vorhanden = gefunden;
            Aktualisieren();
        }
        Funde.SelectedItem = vorhanden;
        // A successful choice hides any earlier error message.
        Fehler.Visibility = Visibility.Collapsed;
    }

    private async void Uebernehmen_Click(object sender, RoutedEventArgs e)
    {
        if (Funde.SelectedItem is not AlteDaten auswahl)
            return;

        // The lock is held for the whole adoption, including the error handling, and is released
        // on every path.
        using (_sperre.Sperren())
        {
            try
            {
                // The copy runs on a worker thread so the window stays responsive. The result
                // properties are set only when it succeeds.
                AlterOrdner = await Task.Run(() =>
                    Datenuebernahme.Uebernehmen(auswahl, _ziel));
                Uebernommen = auswahl;
                DialogResult = true;
            }
            catch (OperationCanceledException ex)
            {
                // A cancellation is not treated as an error: its message becomes the heading, and
                // the adopt button is hidden so that only starting fresh or choosing another
                // folder remains.
                Ueberschrift.Text = ex.Message;
                Einleitung.Text = "Wie möchten Sie fortfahren?";
                KopierHinweis.Visibility = Visibility.Collapsed;
                Uebernehmen.Visibility = Visibility.Collapsed;
                Laeuft.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Datenübernahme fehlgeschlagen");
                // Keinen angebrochenen Zielordner mit Restdateien hinterlassen.
                AufraeumenNachFehler();
                ZeigeFehler($"Die Übernahme ist fehlgeschlagen: {ex.Message} "
                            + "Ihre früheren Daten bleiben unangetastet.");
            }
        }
    }

    /// <summary>Entfernt die Dateien eines angebrochenen Zielordners.</summary>
    private void AufraeumenNachFehler()
    {
        // Covers the database with its WAL and shared-memory side files, the settings file and the
        // key file in the base folder.
        foreach (var datei in new[]
        {
            _ziel.Datenbank, _ziel.Datenbank + "-wal", _ziel.Datenbank + "-shm",
            _ziel.Einstellungen, Path.Combine(_ziel.Basis, "schluessel.json"),
        })
        {
            // Files that are missing are skipped. Files that cannot be deleted are left in place,
            // so cleanup never throws.
            try { if (File.Exists(datei)) File.Delete(datei); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Nicht löschbare Restdateien werden übergangen.
            }
        }
    }

    private void ZeigeFehler(string text)
    {
        Fehler.Text = text;
        Fehler.Visibility = Visibility.Visible;
    }

    private void Neu_Click(object sender, RoutedEventArgs e)
    {
        // False tells the caller to start with empty data.
        DialogResult = false;
    }

    private void Lizenzbedingungen_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Extern.Adresse("https://produkt.example/lizenzbedingungen/");
        }
        catch (Exception ex)
        {
            // If the page cannot be opened, the address appears in the error text so the user can
            // type it in.
            Log.Warning(ex, "Lizenzbedingungen konnten nicht geöffnet werden");
            ZeigeFehler("Die Seite ließ sich nicht öffnen. Bitte rufen Sie sie im Browser auf: "
                        + "https://produkt.example/lizenzbedingungen/");
        }
    }
}
