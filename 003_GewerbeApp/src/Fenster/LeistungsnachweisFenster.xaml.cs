/*
 * Loads a customer's work entries for a date range into a check list, shows the count and hours of
 * the ticked ones, and collects a remark, photos and an ink signature into a request that the
 * service turns into a preview or a finished proof. Every action runs through SicherAsync, which
 * disables the window, holds _sperre, and shows failures in Fehlertext. Loading waits for Loaded,
 * so setting the filters in the constructor triggers no query. Creating stores Ergebnis and then
 * sets DialogResult.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Data.Dienste;
using Microsoft.Win32;
using Serilog;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using MessageBox = System.Windows.MessageBox;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Dialog der *Leistungsnachweis* zu erzeugen hilft: Kunde und Zeitraum wählen, die zu
/// bestätigenden Einträge angehakt lassen oder abwählen, Bemerkung, bis zu 12 Fotos und –
/// gezeichnet mit Maus oder Finger – die Unterschrift des Kunden.
/// </summary>
public partial class LeistungsnachweisFenster : Window
{
    private readonly LeistungsnachweisService _dienst;
    private readonly ArbeitService _arbeit;
    private readonly IDialogService _dialoge;
    private readonly Schliesssperre _sperre;
    private readonly ObservableCollection<FotoEintrag> _fotos = [];
    /// <summary>
    /// Entry ids to pre-tick; an empty set means every loaded entry starts ticked.
    /// </summary>
    private readonly HashSet<Guid> _vorauswahl;
    private List<NachweisAuswahl> _eintraege = [];
    /// <summary>
    /// False until Loaded, so the SelectionChanged and SelectedDateChanged events raised by the
    /// constructor's filter assignments skip loading.
    /// </summary>
    private bool _bereit;

    public LeistungsnachweisFenster(
        LeistungsnachweisService dienst, ArbeitService arbeit, IDialogService dialoge,
        IReadOnlyList<KundeAuswahl> kunden, Guid? kundeId, DateOnly von, DateOnly bis,
        IReadOnlyCollection<Guid> vorauswahl)
    {
        InitializeComponent();
        _sperre = new Schliesssperre(this);
        _dienst = dienst;
        _arbeit = arbeit;
        _dialoge = dialoge;
        // Null counts as empty, so all entries start ticked; the set is a new copy of the caller's
        // ids.
        _vorauswahl = vorauswahl is null ? [] : [.. vorauswahl];
        Fotos.ItemsSource = _fotos;
        Kunde.ItemsSource = kunden;
        // Falls back to the first customer; with an empty list SelectedValue stays null and
        // LadeAsync returns without loading.
        Kunde.SelectedValue = kundeId ?? kunden.FirstOrDefault()?.Id;
        Von.SelectedDate = von.ToDateTime(TimeOnly.MinValue);
        Bis.SelectedDate = bis.ToDateTime(TimeOnly.MinValue);

        Loaded += async (_, _) => { _bereit = true; await LadeAsync(); };
    }

    /// <summary>Id, PDF-Bytes und Dateiname des erzeugten Leistungsnachweises, wenn der Dialog mit OK endete.</summary>
    public (Guid Id, byte[] Pdf, string Dateiname)? Ergebnis { get; private set; }

    // ------------------------------------------------------------------ Daten

    private async void Filter_Geaendert(object sender, RoutedEventArgs e)
    {
        if (_bereit)
            await LadeAsync();
    }

    private async Task LadeAsync()
    {
        await SicherAsync(async () =>
        {
            // If any filter is missing, the previous list and sum stay as they are.
            if (Kunde.SelectedValue is not Guid kunde
                || Von.SelectedDate is not { } von
                || Bis.SelectedDate is not { } bis)
                return;

            var eintraege = await _arbeit.ListeAsync(
                DateOnly.FromDateTime(von), DateOnly.FromDateTime(bis), kunde);
            // Reapplies the date range, leaves out entries whose timer is running and sorts by
            // date, then start. Every reload rebuilds the ticks from _vorauswahl, so manual ticks
            // are lost: with pre-selection {A}, only A is ticked again.
            _eintraege = [.. eintraege
                .Where(e => e.Datum >= DateOnly.FromDateTime(von) && e.Datum <= DateOnly.FromDateTime(bis) && !e.LaeuftTimer)
                .OrderBy(e => e.Datum).ThenBy(e => e.Von)
                .Select(e => new NachweisAuswahl(e) { Gewaehlt = _vorauswahl.Count == 0 || _vorauswahl.Contains(e.Id) })];

            Eintraege.ItemsSource = _eintraege;
            KeineEintraege.Visibility = _eintraege.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AktualisiereSumme();
        });
    }

    private void Auswahl_Geaendert(object sender, RoutedEventArgs e) => AktualisiereSumme();

    private void AktualisiereSumme()
    {
        var gewaehlt = _eintraege.Where(e => e.Gewaehlt).ToList();
        // With five entries, two of them ticked, it reads "2 von 5 · " followed by their hours
        // formatted by Geld.FormatMenge and "h".
        Summe.Text = $"{gewaehlt.Count} von {_eintraege.Count} · {Geld.FormatMenge(gewaehlt.Sum(e => e.Eintrag.Stunden))} h";
    }

    // ------------------------------------------------------------------ Fotos

    private void FotosHinzufuegen_Click(object sender, RoutedEventArgs e)
        => SicherAsync(() =>
        {
            OpenFileDialog dialog = new()
            {
                Title = "Fotos hinzufügen",
                Filter = "Bilder (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
                Multiselect = true,
                RestoreDirectory = true
            };
            if (dialog.ShowDialog(this) != true)
                return Task.CompletedTask;

            foreach (var datei in dialog.FileNames)
            {
                // The limit is checked before each file, so files added before it is hit are kept:
                // with 10 photos and 4 chosen, two are added, then the error is shown.
                if (_fotos.Count >= 12)
                    throw new GeschaeftsregelException(
                        $"Es können höchstens {12} Fotos angehängt werden.");
                // Passes a limit of 20 × 1024 × 1024 bytes and keeps only the first element of the
                // returned tuple.
                var bild = Bilddatei.Lese(datei, 20 * 1024 * 1024).Item1;
                _fotos.Add(new FotoEintrag(Path.GetFileNameWithoutExtension(datei)!, bild));
            }
            return Task.CompletedTask;
        });

    private void FotoEntfernen_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag is bound to its own FotoEintrag, so the clicked photo is removed.
        if (sender is FrameworkElement { Tag: FotoEintrag foto })
            _fotos.Remove(foto);
    }

    // ------------------------------------------------------------------ Unterschrift

    private void Unterschrift_Umschalten(object sender, RoutedEventArgs e)
        => UnterschriftBereich.IsEnabled = OhneUnterschrift.IsChecked != true;

    private void Unterschrift_Gezeichnet(object sender, System.Windows.Controls.InkCanvasStrokeCollectedEventArgs e)
        => UnterschriftHinweis.Visibility = Visibility.Collapsed;

    /// <summary>
    /// Shows the hint again, since an empty canvas means no signature.
    /// </summary>
    private void UnterschriftLoeschen_Click(object sender, RoutedEventArgs e)
    {
        Unterschrift.Strokes.Clear();
        UnterschriftHinweis.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A preview may omit the signature; creating needs one unless "Ohne Unterschrift" is ticked,
    /// in which case signature, signer and place are all null.
    /// </summary>
    private NachweisAnfrage Anfrage(bool fuerVorschau)
    {
        var ids = _eintraege.Where(e => e.Gewaehlt).Select(e => e.Eintrag.Id).ToList();
        var ohne = OhneUnterschrift.IsChecked == true;
        byte[]? unterschrift = ohne ? null : UnterschriftPng();
        if (!fuerVorschau && !ohne && unterschrift is null)
            throw new GeschaeftsregelException("Bitte im Feld unterschreiben lassen – oder „Ohne Unterschrift“ wählen.");

        return new NachweisAnfrage(
            ids, Bemerkung.Text, unterschrift,
            ohne ? null : Unterzeichner.Text, ohne ? null : Ort.Text,
            [.. _fotos.Select(f => new NachweisFoto(f.Bild, f.Titel))]);
    }

    /// <summary>Die Unterschrift als PNG-Bytes – oder <c>null</c>, wenn noch nicht gezeichnet wurde.</summary>
    private byte[]? UnterschriftPng()
    {
        // Null is how Anfrage detects that nothing was drawn.
        if (Unterschrift.Strokes.Count == 0)
            return null;

        var bounds = Unterschrift.Strokes.GetBounds();
        // Adds a margin of 6 units on each side so line edges are not cut off.
        var rand = new Rect(bounds.X - 6, bounds.Y - 6, bounds.Width + 12, bounds.Height + 12);
        // Renders at 288 DPI, three times 96, so the pixel size triples: bounds 200 × 50 give 212
        // × 62 and a 636 × 186 pixel bitmap.
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(rand.Width * 3), (int)Math.Ceiling(rand.Height * 3), 288, 288, PixelFormats.Pbgra32);
        var zeichnung = new DrawingVisual();
        using (var context = zeichnung.RenderOpen())
        {
            // Shifts the strokes so the margin's top-left corner lands at the bitmap origin.
            context.PushTransform(new TranslateTransform(-rand.X, -rand.Y));
            Unterschrift.Strokes.Draw(context);
        }
        bitmap.Render(zeichnung);

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }

    // ------------------------------------------------------------------ Aktionen

    private async void Vorschau_Click(object sender, RoutedEventArgs e)
        => await SicherAsync(async () =>
        {
            var pdf = await _dienst.VorschauAsync(Anfrage(true));
            _dialoge.PdfAnzeigen(pdf, "Leistungsnachweis_Vorschau.pdf");
        });

    private async void Erstellen_Click(object sender, RoutedEventArgs e)
        => await SicherAsync(async () =>
        {
            Ergebnis = await _dienst.ErstellenAsync(Anfrage(false));
            // Set only after ErstellenAsync succeeded, so a failed creation keeps the dialog open
            // with Ergebnis unset.
            DialogResult = true;
        });

    /// <summary>
    /// Runs an action with the window disabled and _sperre held, and turns its exceptions into the
    /// red error text instead of letting them escape.
    /// </summary>
    private async Task SicherAsync(Func<Task> aktion)
    {
        try
        {
            Fehlertext.Visibility = Visibility.Collapsed;
            IsEnabled = false;
            using (_sperre.Sperren())
                await aktion();
        }
        catch (GeschaeftsregelException ex)
        {
            Fehlertext.Text = ex.Message;
            Fehlertext.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Leistungsnachweis");
            Fehlertext.Text = ex.Message;
            Fehlertext.Visibility = Visibility.Visible;
        }
        finally
        {
            // Re-enables the window whether the action succeeded or failed.
            IsEnabled = true;
        }
    }
}
