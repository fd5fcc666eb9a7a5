/*
 * Sends a user-checked e-mail draft over SMTP and returns the sent message as raw MIME bytes. The
 * message is built first, so a bad address fails before any network work. After that, unencrypted
 * sending is refused for servers outside the own network, and the client connects, logs in if
 * needed, sends and disconnects. MailKit and socket failures become GeschaeftsregelException
 * messages that name the target server and port, and Optionen maps the configured security setting
 * to MailKit's socket options.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Versand;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace Gewerbe.Data.Dienste;

/// <summary>SMTP-Versand über MailKit.</summary>
public sealed class SmtpVersand : ISmtpVersand
{
    /// <summary>Zeitlimit pro Schritt (Verbinden, Anmelden, Senden), in Millisekunden.</summary>
    public const int ZeitlimitMs = 30_000;

    public async Task<byte[]> SendeAsync(SmtpZugang z, EmailEntwurf mail, CancellationToken ct = default)
    {
        // The copy-to-self address goes in as a blind copy, so the sender gets the mail without
        // the other recipients seeing that address.
        var nachricht = EmailNachricht.Erzeuge(mail, z.AbsenderName, z.AbsenderAdresse,
            z.KopieAnMich ? z.AbsenderAdresse : null);

        // Trimmed host and port joined by a colon, used only to name the target in error messages.
        var ziel = $"{z.Server.Trim()}:{z.Port}";

        // Only the explicit no-encryption choice is checked here, because Optionen maps every
        // other choice to an encrypted mode.
        if (z.Sicherheit == SmtpSicherheit.Keine && !SmtpRegeln.IstEigenesNetz(z.Server))
        {
            throw new GeschaeftsregelException(
                $"Ohne Verschlüsselung sendet Josta nur an einen Mailserver im eigenen Netz – {ziel} gehört nicht dazu. " +
                $"Bitte unter „Einstellungen“ > „E-Mail-Versand“ die Verschlüsselung „Automatisch“ wählen.");
        }

        // The client is disposed when the method leaves, including when one of the catches below
        // throws.
        using var client = new SmtpClient { Timeout = ZeitlimitMs };

        try
        {
            await client.ConnectAsync(z.Server.Trim(), z.Port, Optionen(z.Sicherheit, z.Port), ct);

            // Login is skipped when no user name is set, and a null password is sent as an empty
            // string.
            if (!string.IsNullOrWhiteSpace(z.Benutzer))
                await client.AuthenticateAsync(z.Benutzer.Trim(), z.Passwort ?? "", ct);

            await client.SendAsync(nachricht, ct);
            await client.DisconnectAsync(quit: true, ct);
        }
        catch (AuthenticationException)
        {
            // Each catch replaces the library exception with a readable message. Exceptions not
            // listed here, such as a cancellation through ct, pass through unchanged.
            throw new GeschaeftsregelException(
                "Die Anmeldung am SMTP-Server ist fehlgeschlagen. Bitte Benutzername und Passwort prüfen " +
                "(manche Anbieter verlangen ein eigenes App-Passwort).");
        }
        catch (SslHandshakeException)
        {
            throw new GeschaeftsregelException(
                $"Die verschlüsselte Verbindung zu {ziel} ist fehlgeschlagen. Bitte Port und Verschlüsselung prüfen " +
                "(üblich: 587 mit STARTTLS oder 465 mit SSL/TLS).");
        }
        catch (NotSupportedException)
        {
            throw new GeschaeftsregelException(
                $"Der SMTP-Server {ziel} bietet keine verschlüsselte Verbindung (STARTTLS) an. Josta sendet deshalb nicht. " +
                "Bitte Port und Verschlüsselung prüfen (üblich: 587 mit STARTTLS oder 465 mit SSL/TLS).");
        }
        catch (SmtpCommandException e)
        {
            throw new GeschaeftsregelException($"Der SMTP-Server hat die E-Mail abgelehnt: {e.Message}");
        }
        catch (Exception e) when (e is SmtpProtocolException or MailKit.ServiceNotConnectedException or IOException)
        {
            throw new GeschaeftsregelException($"Die Verbindung zu {ziel} ist abgebrochen: {e.Message}");
        }
        catch (System.Net.Sockets.SocketException)
        {
            throw new GeschaeftsregelException(
                $"Der SMTP-Server {ziel} ist nicht erreichbar. Bitte Servername, Port und Internetverbindung prüfen.");
        }
        catch (TimeoutException)
        {
            throw new GeschaeftsregelException($"Der SMTP-Server {ziel} antwortet nicht (Zeitüberschreitung).");
        }

        // The message is serialized only after a successful send, so the returned bytes are the
        // same message object that went out.
        using var ms = new MemoryStream();
        await nachricht.WriteToAsync(ms, ct);
        return ms.ToArray();
    }

    /// <summary>
    /// Any setting other than the three explicit ones is chosen by port. Port 465 gets implicit
    /// TLS, and any other port, for example 587, gets STARTTLS, which MailKit refuses with
    /// NotSupportedException when the server does not offer it.
    /// </summary>
    public static SecureSocketOptions Optionen(SmtpSicherheit sicherheit, int port) => sicherheit switch
    {
        SmtpSicherheit.SslTls => SecureSocketOptions.SslOnConnect,
        SmtpSicherheit.StartTls => SecureSocketOptions.StartTls,
        SmtpSicherheit.Keine => SecureSocketOptions.None,
        _ => port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls,
    };
}

/// <summary>Versand einer E-Mail über SMTP; liefert die gesendete Nachricht als .eml.</summary>
public interface ISmtpVersand
{
    Task<byte[]> SendeAsync(SmtpZugang z, EmailEntwurf mail, CancellationToken ct = default);
}
