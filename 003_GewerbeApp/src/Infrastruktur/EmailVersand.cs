/*
 * Sends a mail draft either through the configured SMTP mailbox or as a locally opened draft,
 * asking VersandService for the way on each call. Both public send methods share the same SMTP
 * branch and differ only in the callback they hand to the dialog: one passes the reference id and
 * the other sends without an archive. Without SMTP, Oeffnen first tries an Outlook draft through
 * COM and falls back to a generated .eml file opened by the shell. The returned string names the
 * way taken, and Meldung turns it into a status text.
 */
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Versand;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Serilog;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Beleg per E-Mail versenden: über SMTP, wenn ein Postfach
/// eingerichtet ist – der Versand wird archiviert –, sonst als vorbereiteter
/// Entwurf (Outlook oder .eml) mit Archiv-PDF im Anhang.
/// </summary>
public sealed class EmailVersand
{
    private readonly VersandService _versand;
    private readonly IDialogService _dialoge;
    private readonly Schreibschutz _schutz;

    public EmailVersand(VersandService versand, IDialogService dialoge, Schreibschutz schutz)
    {
        _versand = versand;
        _dialoge = dialoge;
        _schutz = schutz;
    }

    /// <summary>
    /// Mit SMTP zeigt dem Betreiber Absender und Empfänger zur Bestätigung
    /// und archiviert den gesendeten Beleg; ohne SMTP öffnet
    /// sich ein Entwurfsfenster mit Archiv-PDFs im Anhang.
    /// Gibt den Versandweg zurück.
    /// </summary>
    public async Task<string?> VersendenAsync(EmailEntwurf mail, Guid bezugId)
    {
        // The write-protection check runs before anything is looked up, sent or opened.
        _schutz.Pruefe();
        if (await _versand.VersandwegAsync() == EmailVersandweg.Smtp)
        {
            var zugang = await _versand.SmtpZugangAsync();
            // The dialog receives the send step as a callback, and its bool result maps to "SMTP"
            // or, when false, to null.
            return _dialoge.EmailSenden(mail, $"{zugang.AbsenderAdresse} ({zugang.Server})",
                m => _versand.SmtpSendenAsync(bezugId, m)) ? "SMTP" : null;
        }

        var weg = Oeffnen(mail);
        // Only the draft path records the send here, storing recipient and way under bezugId; on
        // the SMTP path bezugId goes into the callback instead.
        await _versand.VermerkenAsync(bezugId, mail.An, weg);
        return weg;
    }

    /// <summary>
    /// Supportanfrage. Mit konfiguriertem SMTP wird sie –
    /// nach Bestätigung wie jeder E-Mail-Versand – direkt gesendet; ohne SMTP
    /// öffnet sich der Entwurf. Archiviert wird sie nicht.
    /// </summary>
    public async Task<string?> FeedbackSendenAsync(EmailEntwurf mail)
    {
        if (await _versand.VersandwegAsync() == EmailVersandweg.Smtp)
        {
            var zugang = await _versand.SmtpZugangAsync();
            return _dialoge.EmailSenden(mail, $"{zugang.AbsenderAdresse} ({zugang.Server})",
                m => _versand.OhneArchivSendenAsync(m)) ? "SMTP" : null;
        }
        // Support drafts are opened, but unlike in VersendenAsync no note is recorded.
        return Oeffnen(mail);
    }

    public Task<EmailVersandweg> VersandwegAsync() => _versand.VersandwegAsync();

    /// <summary>Rückmeldung nach einem gesendeten E-Mail-Entwurf (von Beleg- und Mahnlauf genutzt).</summary>
    public static string Meldung(string? weg, string an) => weg == "SMTP"
        ? $"E-Mail an {an} gesendet – Kopie archiviert"
        : $"E-Mail an {an} vorbereitet ({weg}) – bitte prüfen und senden";

    /// <summary>Mit Outlook: geöffneter Nachrichtenentwurf; sonst .eml-Datei.</summary>
    public string Oeffnen(EmailEntwurf mail)
    {
        // Attachments are written to temporary files first because Outlook takes them as file
        // paths; the .eml fallback is built from mail itself and does not use this list.
        var anhaenge = mail.Anhaenge.Select(a => Temporaer.Datei(a.Dateiname, a.Inhalt)).ToList();
        if (OutlookEntwurf(mail, anhaenge))
            return "Outlook";

        // The file name is the cleaned subject with a second-precision timestamp prefix in
        // yyyyMMdd-HHmmss format.
        var datei = Temporaer.Datei($"{DateTime.Now:yyyyMMdd-HHmmss}_{Dateinamen.Bereinige(mail.Betreff)}.eml",
            EmlErzeuger.Erzeuge(mail));
        Extern.Datei(datei);
        return "E-Mail-Entwurf";
    }

    private static bool OutlookEntwurf(EmailEntwurf mail, IReadOnlyList<string> anhaenge)
    {
        try
        {
            // GetTypeFromProgID returns null when no Outlook COM class is registered, so this case
            // falls through to the .eml draft without an exception.
            var outlook = Type.GetTypeFromProgID("Outlook.Application");
            if (outlook is null)
                return false;
            dynamic app = Activator.CreateInstance(outlook)!;
            dynamic nachricht = app.CreateItem(0); // olMailItem
            nachricht.To = mail.An;
            nachricht.Subject = mail.Betreff;
            nachricht.Body = mail.Text;
            foreach (var datei in anhaenge)
                nachricht.Attachments.Add(datei);
            // Display(false) shows the draft without blocking the app until it is closed.
            nachricht.Display(false);
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while creating or filling the draft, including late-bound member errors,
            // is logged and turned into the .eml fallback.
            Log.Information(ex, "Outlook (COM) nicht verfügbar, verwende .eml-Entwurf");
            return false;
        }
    }

}
