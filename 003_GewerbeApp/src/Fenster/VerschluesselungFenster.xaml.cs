/*
 * Runs a one- or two-step dialog for setting up, changing, renewing or removing database
 * encryption, with the mode fixed in the constructor choosing the labels and visible sections.
 * Weiter_Click drives the flow: modes other than setup first check the old password or recovery
 * key on a background task and keep it in Bisherig. Turning encryption off and changing the
 * password close right after validation. Setup and key renewal then generate a recovery key and
 * switch to step two, where Weiter stays disabled until the storage checkbox is ticked. The caller
 * reads Passwort, Wiederherstellung and Bisherig once the dialog returns true.
 */
using System.IO;
using System.Windows;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Infrastruktur;
using Microsoft.Win32;
using Serilog;

namespace Gewerbe.App.Fenster;

/// <summary>Was der Dialog tut: Verschlüsselung einschalten, das Passwort ändern, den Datenschlüssel erneuern oder die Verschlüsselung ausschalten.</summary>
public enum VerschluesselungModus
{
    Einrichten,
    PasswortAendern,
    SchluesselErneuern,
    Ausschalten
}

/// <summary>
/// Datenbank-Verschlüsselung einschalten, Passwort ändern, Schlüssel erneuern oder
/// ausschalten.
/// </summary>
public partial class VerschluesselungFenster : Window
{
    private readonly VerschluesselungModus _modus;
    private readonly Tresor _tresor;
    private readonly string _datenordner;
    /// <summary>
    /// Set once step two is shown; the next Weiter click then only closes with a true result,
    /// because every check has already passed.
    /// </summary>
    private bool _schritt2;

    /// <summary>Das neu vergebene Passwort; beim <see cref="VerschluesselungModus.Ausschalten"/> nicht belegt.</summary>
    public string Passwort { get; private set; } = "";
    /// <summary>
    /// The recovery key generated on entering step two; it stays empty for PasswortAendern and
    /// Ausschalten, which close before one is made.
    /// </summary>
    public string Wiederherstellung { get; private set; } = "";
    /// <summary>Das bisherige Passwort bzw. der Wiederherstellungsschlüssel; beim <see cref="VerschluesselungModus.Einrichten"/> nicht belegt.</summary>
    public string Bisherig { get; private set; } = "";

    /// <summary>
    /// The tresor instance checks the old credential; datenordner is the folder in which saving the
    /// recovery key file is refused.
    /// </summary>
    public VerschluesselungFenster(VerschluesselungModus modus, Tresor tresor, string datenordner)
    {
        InitializeComponent();
        _modus = modus;
        _tresor = tresor;
        _datenordner = datenordner;
        PasswortBeschriftung.Text = "Passwort (mindestens 10 Zeichen)";

        // Every mode except setup asks for the old password or recovery key, so that field is
        // shown and the label says the password is a new one.
        if (modus != VerschluesselungModus.Einrichten)
        {
            BisherigBereich.Visibility = Visibility.Visible;
            PasswortBeschriftung.Text = "Neues Passwort (mindestens 10 Zeichen)";
        }
        switch (modus)
        {
            case VerschluesselungModus.PasswortAendern:
                Ueberschrift.Text = "Passwort ändern";
                Erklaerung.Text = "Das neue Passwort gilt ab sofort. Ihre Daten werden dafür nicht neu verschlüsselt, und Ihr Wiederherstellungsschlüssel bleibt gültig. Könnte jemand Ihr altes Passwort oder Ihre Schlüsseldatei kennen, nutzen Sie stattdessen „Schlüssel erneuern“.";
                WeiterKnopf.Content = "Passwort ändern";
                break;
            case VerschluesselungModus.SchluesselErneuern:
                Ueberschrift.Text = "Schlüssel erneuern";
                Erklaerung.Text = "Josta erzeugt einen neuen Datenschlüssel und einen neuen Wiederherstellungsschlüssel und verschlüsselt beim Neustart alle Daten damit neu. Danach öffnen weder das alte Passwort noch der alte Wiederherstellungsschlüssel Ihre jetzigen Daten. Ältere Sicherungen bleiben mit dem alten Passwort lesbar.";
                Schritt2Hinweis.Text = "Josta startet danach neu, legt eine Sicherung an und verschlüsselt alle Daten mit dem neuen Schlüssel. Ab dann gelten nur noch das neue Passwort und dieser Wiederherstellungsschlüssel.";
                break;
            case VerschluesselungModus.Ausschalten:
                Ueberschrift.Text = "Verschlüsselung ausschalten";
                Erklaerung.Text = "Josta startet neu, legt eine Sicherung an und entschlüsselt alle Daten. Danach ist kein Passwort mehr nötig – und Ihre Daten sind nicht mehr geschützt, wenn der USB-Stick oder Rechner verloren geht. Bitte bestätigen Sie mit Ihrem Passwort.";
                // Only the old credential remains to be entered; the click handler closes before
                // it reads the new-password fields.
                NeuBereich.Visibility = Visibility.Collapsed;
                WeiterKnopf.Content = "Ausschalten und neu starten";
                break;
        }
        Loaded += (_, _) =>
        {
            // Focus goes to the first field the user must fill, which depends on the mode.
            if (BisherigBereich.Visibility == Visibility.Visible) BisherigFeld.Focus();
            else Passwort1.Focus();
        };
    }

    /// <summary>
    /// As an async void event handler, it catches only GeschaeftsregelException and shows it as
    /// error text; no other exception type is caught here.
    /// </summary>
    private async void Weiter_Click(object sender, RoutedEventArgs e)
    {
        // Clears an earlier error before each attempt.
        Fehlertext.Visibility = Visibility.Collapsed;
        try
        {
            if (_schritt2) { DialogResult = true; return; }

            if (_modus != VerschluesselungModus.Einrichten)
            {
                var nachweis = BisherigFeld.Password; // PasswordBox lässt sich nur auf dem UI-Thread lesen.
                // Disabling the whole window blocks further clicks and typing while the check
                // runs; the finally restores it even if the check throws.
                IsEnabled = false;
                Fortschritt.Visibility = Visibility.Visible;
                bool bisherRichtig;
                try { bisherRichtig = await Task.Run(() => _tresor.PruefeNachweis(nachweis)); }
                finally { IsEnabled = true; Fortschritt.Visibility = Visibility.Collapsed; }
                if (!bisherRichtig)
                {
                    Log.Warning("Bisheriges Passwort falsch ({Modus})", _modus);
                    throw new GeschaeftsregelException("Das bisherige Passwort bzw. der Wiederherstellungsschlüssel stimmt nicht.");
                }
                // Stored only after the check has passed.
                Bisherig = nachweis;

                // Turning encryption off needs no new password, so the dialog closes here.
                if (_modus == VerschluesselungModus.Ausschalten) { DialogResult = true; return; }
            }

            // The mismatch check runs first, so when both fields differ the user sees this message
            // even if the password also breaks the rules.
            if (Passwort1.Password != Passwort2.Password)
                throw new GeschaeftsregelException("Die beiden Passwörter stimmen nicht überein.");
            // If this validation throws a GeschaeftsregelException, its message appears below and
            // the dialog stays on step one.
            Tresor.PruefePasswort(Passwort1.Password);
            Passwort = Passwort1.Password;

            // A password change keeps the existing recovery key, so no new one is generated.
            if (_modus == VerschluesselungModus.PasswortAendern) { DialogResult = true; return; }

            Wiederherstellung = Tresor.NeuerWiederherstellungsschluessel();
            Schluessel.Text = Wiederherstellung;
            Schritt1.Visibility = Visibility.Collapsed;
            Schritt2.Visibility = Visibility.Visible;
            Ueberschrift.Text = "Wiederherstellungsschlüssel";
            WeiterKnopf.Content = _modus == VerschluesselungModus.SchluesselErneuern ? "Schlüssel erneuern und neu starten" : "Verschlüsseln und neu starten";
            // Stays disabled until the checkbox confirming the key was stored is ticked; see
            // Notiert_Geaendert.
            WeiterKnopf.IsEnabled = false;
            _schritt2 = true;
        }
        catch (GeschaeftsregelException ex)
        {
            Fehlertext.Text = ex.Message;
            Fehlertext.Visibility = Visibility.Visible;
        }
    }

    private void Passwort1_Geaendert(object sender, RoutedEventArgs e)
    {
        // Recomputed on every change; a null hint hides the line instead of leaving an empty gap.
        var hinweis = Tresor.PasswortHinweis(Passwort1.Password);
        Staerke.Text = hinweis ?? "";
        Staerke.Visibility = hinweis is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// IsChecked is a bool?, so comparing with true treats the indeterminate null state as
    /// unchecked.
    /// </summary>
    private void Notiert_Geaendert(object sender, RoutedEventArgs e) => WeiterKnopf.IsEnabled = Notiert.IsChecked == true;

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        // Passes the key with a one-minute span to Zwischenablage.Geheim instead of setting the
        // clipboard directly as TextFenster does.
        Zwischenablage.Geheim(Wiederherstellung, TimeSpan.FromMinutes(1));
        KopiertHinweis.Visibility = Visibility.Visible;
    }

    private void Speichern_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = "Josta-Wiederherstellungsschluessel.txt",
            Filter = "Textdatei (*.txt)|*.txt",
            RestoreDirectory = true
        };
        // A cancelled file dialog returns false or null, and nothing is written.
        if (dialog.ShowDialog(this) != true) return;

        // A target inside the data folder is refused with a warning, so the key file is not stored
        // beside the encrypted data; the user must start the save again.
        if (Ordnerpfade.LiegtIn(dialog.FileName, _datenordner))
        {
            MessageBox.Show(this, "Bitte nicht im Datenordner speichern – sonst liegt der Schlüssel neben den verschlüsselten Daten.",
                "Wiederherstellungsschlüssel", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Overwrites any existing file at that path; the text holds a heading, the key on its own
        // line and the local creation time as day.month.year hour:minute.
        try
        {
            File.WriteAllText(dialog.FileName,
                $"Josta – Wiederherstellungsschlüssel{Environment.NewLine}{Environment.NewLine}{Wiederherstellung}{Environment.NewLine}{Environment.NewLine}" +
                $"Erstellt am {DateTime.Now:dd.MM.yyyy HH:mm}. Sicher und getrennt von den Daten aufbewahren.{Environment.NewLine}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            Log.Warning(ex, "Wiederherstellungsschlüssel konnte nicht gespeichert werden");
            MessageBox.Show(this, "Die Datei konnte nicht gespeichert werden. Bitte wählen Sie einen anderen Speicherort.",
                "Wiederherstellungsschlüssel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
