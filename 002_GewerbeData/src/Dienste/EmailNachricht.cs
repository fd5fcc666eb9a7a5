/*
 * Builds a MimeMessage from a draft: sender, recipients, optional blind copy, subject, current
 * time, plain-text body and attachments. Every address passes through Adresse, so an invalid one
 * stops construction with a GeschaeftsregelException before anything can be sent.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Versand;
using MimeKit;

namespace Gewerbe.Data.Dienste;

/// <summary>Erzeugt die MIME-Nachricht aus einem vom Anwender geprüften Entwurf.</summary>
public static class EmailNachricht
{
    public static MimeMessage Erzeuge(EmailEntwurf mail, string absenderName, string absenderAdresse, string? blindkopie)
    {
        var nachricht = new MimeMessage();

        nachricht.From.Add(new MailboxAddress(absenderName, Adresse(absenderAdresse, "Absender")));

        // Comma and semicolon both separate recipients, pieces are trimmed and empty ones dropped,
        // so "A; ;B" yields two recipients.
        var empfaenger = mail.An.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        if (empfaenger.Length == 0)
            throw new GeschaeftsregelException("Bitte mindestens einen Empfänger angeben.");

        foreach (var e in empfaenger)
            nachricht.To.Add(new MailboxAddress("", Adresse(e, "Empfänger")));

        // The blind copy carries the sender's display name.
        if (!string.IsNullOrWhiteSpace(blindkopie))
            nachricht.Bcc.Add(new MailboxAddress(absenderName, Adresse(blindkopie, "Kopie")));

        nachricht.Subject = mail.Betreff;
        nachricht.Date = DateTimeOffset.Now;

        var body = new BodyBuilder { TextBody = mail.Text };

        foreach (var a in mail.Anhaenge)
            body.Attachments.Add(a.Dateiname, a.Inhalt);

        nachricht.Body = body.ToMessageBody();

        return nachricht;
    }

    /// <summary>
    /// Trims and checks one address. A non-null result from Eingabepruefung.Email counts as a
    /// failure, and the role word says which field was wrong.
    /// </summary>
    private static string Adresse(string adresse, string rolle)
    {
        var a = adresse.Trim();

        if (Eingabepruefung.Email(a) is not null || a.Length == 0)
            throw new GeschaeftsregelException($"Die Adresse „{a}“ ({rolle}) ist keine gültige E-Mail-Adresse.");

        return a;
    }
}
