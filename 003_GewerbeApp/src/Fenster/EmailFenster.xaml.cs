/*
 * Shows an e-mail draft for editing before it is sent directly. The recipient, subject and text
 * come from the draft, and the attachments are listed with their size. On send, a copy of the
 * draft with the edited fields goes to the caller's send function behind the close lock. The
 * window closes with true only on success. Business rule errors are shown as they are; other
 * errors are logged and shown with a prefix.
 */
using Serilog;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Versand;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Die E-Mail aus Josta heraus: Empfänger, Betreff und Text lassen sich vor dem Senden
/// anpassen, die Anhänge werden aufgelistet.
///
/// Gesendet wird direkt; eine Kopie wird beim Beleg archiviert.
/// </summary>
public partial class EmailFenster : Window
{
    private readonly EmailEntwurf _vorlage;
    private readonly Func<EmailEntwurf, Task> _senden;
    private readonly Schliesssperre _sperre;

    public EmailFenster(EmailEntwurf mail, string absender, Func<EmailEntwurf, Task> senden)
    {
        InitializeComponent();
        _sperre = new Schliesssperre(this);
        _vorlage = mail;
        _senden = senden;
        Absender.Text = $"Wird direkt gesendet über {absender}. Eine Kopie wird unveränderlich beim Beleg archiviert.";
        An.Text = mail.An;
        Betreff.Text = mail.Betreff;
        Text.Text = mail.Text;
        Anhaenge.ItemsSource = mail.Anhaenge
            .Select(a => $"{a.Dateiname} ({a.Inhalt.Length / 1024d:0} KB)").ToList();
        Loaded += (_, _) => An.Focus();
    }

    /// <summary>Der versandte Entwurf, wenn gesendet wurde.</summary>
    public EmailEntwurf? Gesendet { get; private set; }

    private async void Senden_Click(object sender, RoutedEventArgs e)
    {
        // The with expression keeps the attachments and other fields from the template. Only the
        // recipient and subject are trimmed; the body stays as typed.
        var mail = _vorlage with { An = An.Text.Trim(), Betreff = Betreff.Text.Trim(), Text = Text.Text };
        Beschaeftigt(true);
        try
        {
            using (_sperre.Sperren())
                await _senden(mail);
            // Gesendet is set only after the send function finished without an error.
            Gesendet = mail;
            DialogResult = true;
        }
        catch (GeschaeftsregelException ex)
        {
            Zeige(ex.Message);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "E-Mail-Versand fehlgeschlagen");
            Zeige("Die E-Mail konnte nicht gesendet werden: " + ex.Message);
        }
        finally
        {
            // After a successful send the window is already closing, so the controls are only
            // reset while it is still loaded.
            if (IsLoaded)
                Beschaeftigt(false);
        }
    }

    private void Beschaeftigt(bool an)
    {
        SendenKnopf.IsEnabled = AbbrechenKnopf.IsEnabled = !an;
        Fortschritt.Visibility = an ? Visibility.Visible : Visibility.Collapsed;
        Status.Text = an ? "Wird gesendet …" : "";
        // Starting a new attempt hides the error from the previous one.
        if (an) Fehlertext.Visibility = Visibility.Collapsed;
    }

    private void Zeige(string meldung)
    {
        Fehlertext.Text = meldung;
        Fehlertext.Visibility = Visibility.Visible;
    }
}
