/*
 * A view model for the help and feedback page. Properties such as Themen, Lizenz, Update and
 * Datenordner expose the injected services to the page. LadenAsync fills the release-note teaser
 * and the text that explains how feedback is sent. The image commands all go through Anhaengen,
 * which feeds the Bilder collection and the HatAenderungen flag. SendenAsync builds a draft from
 * Art, Text, Bilder and the optional report, hands it to _email, and clears the form only when _email
 * returns a result.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Hilfe;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Gewerbe.App.Module.Hilfe;

/// <summary>
/// Hilfe &amp; Feedback: Anleitung, Neuigkeiten, Lizenz, Datenordner und eine Rückmeldung (mit Bildern, optional mit
/// technischem Bericht) – versandt per SMTP oder über einen E-Mail-Entwurf.
/// </summary>
public sealed partial class HilfeViewModel : SeiteViewModel
{
    /// <summary>
    /// The injected services are kept under these field names and used only through them; the
    /// constructor assigns each one once.
    /// </summary>
    private readonly EmailVersand _email;
    private readonly Diagnosebericht _diagnose;
    private readonly Benachrichtigung _info;
    private readonly IDatenpfade _pfade;
    private readonly Aktualisierung _update;
    private readonly Hilfeinhalte _hilfe;
    private readonly Lizenzanzeige _lizenz;
    private readonly Einrichtungsassistent _einrichtung;
    /// <summary>
    /// Caches the parsed release notes after the first Versionen call, so the embedded resource is
    /// read at most once per instance.
    /// </summary>
    private IReadOnlyList<Versionshinweis>? _versionen;

    [ObservableProperty]
    private string _neuigkeit = "";

    [ObservableProperty]
    private string _versandHinweis = "";

    [ObservableProperty]
    private FeedbackArt _art;

    /// <summary>
    /// Changing Text also raises a change for Zeichen, which keeps the character counter current.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Zeichen))]
    private string _text = "";

    [ObservableProperty]
    private bool _berichtMitsenden;

    /// <summary>
    /// This notification fires only when the collection is replaced. Add and Remove calls must
    /// raise KannBildHinzufuegen themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(KannBildHinzufuegen))]
    private ObservableCollection<FeedbackBildAnzeige> _bilder = new();

    public HilfeViewModel(
        IDialogService dialoge,
        EmailVersand email,
        Diagnosebericht diagnose,
        Benachrichtigung info,
        IDatenpfade pfade,
        Aktualisierung update,
        Hilfeinhalte hilfe,
        Lizenzanzeige lizenz,
        Einrichtungsassistent einrichtung)
        : base(dialoge)
    {
        _email = email;
        _diagnose = diagnose;
        _info = info;
        _pfade = pfade;
        _update = update;
        _hilfe = hilfe;
        _lizenz = lizenz;
        _einrichtung = einrichtung;
        // Builds one value–label pair for every FeedbackArt value, with the label taken from
        // Feedback.Bezeichnung, so a picker can bind to it.
        Arten = Enum.GetValues<FeedbackArt>().Select(a => new KeyValuePair<FeedbackArt, string>(a, Feedback.Bezeichnung(a))).ToList();
    }

    public override string Titel => "Hilfe & Feedback";
    public string Produktname => "Josta";
    public string Version => Gewerbe.App.Oberflaeche.Produkt.Version;
    public string Empfaenger => "support@feedback.example";
    public string Datenordner => _pfade.Basis;

    public IReadOnlyList<Hilfethema> Themen => _hilfe.Themen;
    public Lizenzanzeige Lizenz => _lizenz;
    public Aktualisierung Update => _update;
    /// <summary>
    /// Stays empty while _update.Zustand is the default value. Hyphens in the server name become
    /// non-breaking hyphens so the name is not split across lines.
    /// </summary>
    public string UpdateHinweis => _update.Zustand != default ?
        $"Josta fragt nur auf Knopfdruck bei {_update.Server.Replace("-", "‑")} nach. Übertragen wird dabei nur die Programmversion. Updates sind signiert, vor der Installation werden Ihre Daten gesichert." : "";

    public int MaxTextLaenge => Feedback.MaxTextLaenge;
    public string BilderHinweis => $"Bis zu 3 Bilder (PNG, JPG), je höchstens {Feedback.Groesse(Feedback.MaxBildGroesse)}. " +
        "Tipp: Bildschirmausschnitt mit Windows+Umschalt+S, dann „Aus Zwischenablage“.";

    public IReadOnlyList<KeyValuePair<FeedbackArt, string>> Arten { get; }

    /// <summary>
    /// For example, 120 typed characters give "120 / 5000".
    /// </summary>
    public string Zeichen => $"{Text.Length} / {MaxTextLaenge}";
    /// <summary>
    /// Turns false at the third image, which disables further adding.
    /// </summary>
    public bool KannBildHinzufuegen => Bilder.Count < Feedback.MaxBilder;

    partial void OnTextChanged(string value)
    {
        // Only whitespace with no images counts as unchanged. For example, "  " with an empty
        // Bilder gives false.
        HatAenderungen = value.Trim().Length > 0 || Bilder.Count > 0;
    }

    public override async Task LadenAsync()
    {
        var versionen = Versionen();
        // Prefers the note whose version matches the running Version and otherwise falls back to
        // the first note. An empty list gives null and an empty Neuigkeit.
        var aktuell = versionen.FirstOrDefault(v => v.Version == Version) ?? versionen.FirstOrDefault();
        // Uses the note's title if it has one, otherwise its first bullet point.
        Neuigkeit = aktuell == null ? "" : $"Neu in {aktuell.Version}: {aktuell.Titel ?? aktuell.Punkte.FirstOrDefault()}";

        try
        {
            // Any failure while asking for the send route leaves the hint empty instead of
            // breaking the page load.
            var weg = await _email.VersandwegAsync();
            VersandHinweis = weg == Gewerbe.Core.Versand.EmailVersandweg.Smtp
                ? "Wird über Ihr E-Mail-Konto (SMTP) gesendet – Sie sehen die Nachricht vorher."
                : "Öffnet einen E-Mail-Entwurf in Outlook bzw. Ihrem E-Mail-Programm – Sie senden ihn selbst ab.";
        }
        catch
        {
            VersandHinweis = "";
        }
    }

    private IReadOnlyList<Versionshinweis> Versionen()
    {
        if (_versionen != null) return _versionen;
        using var stream = typeof(HilfeViewModel).Assembly.GetManifestResourceStream("LIESMICH.txt");
        // A missing resource is cached as an empty list, so later calls do not look for it again.
        if (stream == null) return _versionen = [];
        using var text = new StreamReader(stream);
        return _versionen = Aenderungen.Lese(text.ReadToEnd());
    }

    [RelayCommand]
    private void WasIstNeu()
    {
        Dialoge.Aenderungen(Versionen());
    }

    [RelayCommand]
    private void HilfeZeigen(string schluessel)
    {
        // A command without a parameter opens the "installation" topic.
        _hilfe.Zeige(schluessel ?? "installation");
    }

    [RelayCommand]
    private void Lizenzen()
    {
        _hilfe.Lizenzen();
    }

    [RelayCommand]
    private async Task EinrichtungStartenAsync()
    {
        await SicherAsync(() => _einrichtung.StartenAsync(false));
    }

    [RelayCommand]
    private void DatenordnerOeffnen()
    {
        Extern.Ordner(_pfade.Basis);
    }

    /// <summary>Bilder zum Feedback: auswählen, einfügen (fertiges Foto oder Bildschirmausschnitt), entfernen.</summary>
    [RelayCommand]
    private void BildHinzufuegen()
    {
        var pfad = Dialoge.DateiOeffnen("Bild anhängen", "Bilder (*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp");
        if (pfad == null) return;
        try
        {
            // Checks the file length against 3145728 bytes before reading the file. The
            // GeschaeftsregelException is caught below and shown to the user as a notice.
            if (new FileInfo(pfad).Length > Feedback.MaxBildGroesse)
                throw new GeschaeftsregelException($"„{Path.GetFileName(pfad)}“ ist {Feedback.Groesse(new FileInfo(pfad).Length)} groß – " +
                    $"erlaubt sind höchstens {Feedback.Groesse(Feedback.MaxBildGroesse)} je Bild.");
            Anhaengen(Path.GetFileName(pfad), File.ReadAllBytes(pfad));
        }
        catch (GeschaeftsregelException e)
        {
            Dialoge.Hinweis("Bild anhängen", e.Message);
        }
    }

    [RelayCommand]
    private void BildEinfuegen()
    {
        try
        {
            // A file drop list takes precedence over bitmap data. Only paths that still exist are
            // attached, each going through the same Anhaengen check.
            if (Clipboard.ContainsFileDropList())
            {
                // Kopierte Bilddateien aus dem Explorer ebenfalls annehmen.
                foreach (var datei in Clipboard.GetFileDropList().Cast<string>().Where(File.Exists))
                    Anhaengen(Path.GetFileName(datei), File.ReadAllBytes(datei));
            }
            else if (Clipboard.ContainsImage())
            {
                // Clipboard bitmaps are encoded as PNG. The name comes from the current time, so
                // 14:03:07 gives "bildschirmfoto-140307.png".
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(Clipboard.GetImage()));
                using var stream = new MemoryStream();
                encoder.Save(stream);
                Anhaengen($"bildschirmfoto-{DateTime.Now:HHmmss}.png", stream.ToArray());
            }
            else
            {
                Dialoge.Hinweis("Aus Zwischenablage",
                    "In der Zwischenablage ist kein Bild. Tipp: Mit Windows+Umschalt+S einen Bildschirmausschnitt aufnehmen.");
            }
        }
        catch (GeschaeftsregelException e)
        {
            Dialoge.Hinweis("Bild anhängen", e.Message);
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard access can throw ExternalException when another process holds the
            // clipboard, so the user is asked to retry.
            Dialoge.Hinweis("Aus Zwischenablage", "Die Zwischenablage ist gerade belegt – bitte noch einmal versuchen.");
        }
    }

    private void Anhaengen(string name, byte[] inhalt)
    {
        // Feedback.PruefeBild receives the current image count along with the name and bytes, and
        // its result is the image that gets sent.
        var bild = Feedback.PruefeBild(name, inhalt, Bilder.Count);
        Bilder.Add(new FeedbackBildAnzeige(bild, Vorschau(inhalt)));
        // Adding to the collection does not reassign Bilder, so KannBildHinzufuegen is raised here
        // by hand.
        OnPropertyChanged(nameof(KannBildHinzufuegen));
        HatAenderungen = true;
    }

    /// <summary>Verkleinerte Miniatur – das Foto selbst wird in voller Größe mitgesendet.</summary>
    private static System.Windows.Media.Imaging.BitmapSource? Vorschau(byte[] inhalt)
    {
        try
        {
            var bild = new System.Windows.Media.Imaging.BitmapImage();
            bild.BeginInit();
            // OnLoad reads the whole stream during EndInit. Freeze then makes the bitmap immutable
            // and usable from other threads.
            bild.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            // Decodes at a height of 96 pixels, and WPF scales the width to keep the aspect ratio.
            bild.DecodePixelHeight = 96;
            bild.StreamSource = new MemoryStream(inhalt);
            bild.EndInit();
            bild.Freeze();
            return bild;
        }
        catch
        {
            // Undecodable bytes give a null preview, but Anhaengen still adds the image with its
            // full content.
            return null;
        }
    }

    [RelayCommand]
    private void BildEntfernen(FeedbackBildAnzeige? bild)
    {
        if (bild == null) return;
        Bilder.Remove(bild);
        OnPropertyChanged(nameof(KannBildHinzufuegen));
        // Uses the same rule as OnTextChanged, so removing the last image from an empty form
        // clears the change flag.
        HatAenderungen = Text.Trim().Length > 0 || Bilder.Count > 0;
    }

    [RelayCommand]
    private void BerichtAnsehen()
    {
        // Generates the report fresh on each call, in the same way SendenAsync does when the
        // report is included.
        Dialoge.Text("Technischer Bericht", "Genau dieser Text wird als „bericht.txt“ angehängt, wenn „Technischen Bericht mitsenden“ angehakt ist.", _diagnose.Erzeuge());
    }

    [RelayCommand]
    private async Task SendenAsync()
    {
        await SicherAsync(async () =>
        {
            // The report is generated only when BerichtMitsenden is ticked; otherwise null is
            // passed.
            var entwurf = Feedback.Entwurf("support@feedback.example", "Josta", Gewerbe.App.Oberflaeche.Produkt.Version, Art, Text,
                Bilder.Select(b => b.Bild).ToList(), BerichtMitsenden ? _diagnose.Erzeuge() : null);

            var ergebnis = await _email.FeedbackSendenAsync(entwurf);
            // A null result leaves text, images and the checkbox untouched, so the user can try
            // again.
            if (ergebnis == null) return;

            // Only the exact result "SMTP" counts as sent; any other non-null result is treated as
            // an opened draft.
            _info.Zeige(ergebnis == "SMTP" ? "Danke! Ihr Feedback wurde gesendet." : "Danke! Bitte den E-Mail-Entwurf prüfen und absenden.");
            Text = "";
            // Assigning a new collection raises KannBildHinzufuegen through the attribute on the
            // field.
            Bilder = new ObservableCollection<FeedbackBildAnzeige>();
            BerichtMitsenden = false;
            // Setting Text to "" ran OnTextChanged while the old images were still present and
            // could have left the flag true, so it is cleared at the end.
            HatAenderungen = false;
        });
    }
}
