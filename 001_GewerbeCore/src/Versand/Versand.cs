/*
 * Declares the email sending route, template kinds and SMTP security modes.
 */
namespace Gewerbe.Core.Versand;

public enum EmailVersandweg { Outlook, Smtp }

public enum EmailVorlageArt
{
    /// <summary>
    /// Explicit numbers keep each value fixed even if members are reordered.
    /// </summary>
    Angebot = 0,
    Auftrag = 1,
    Rechnung = 2,
    Abschlag = 3,
    Mahnung = 4,
    Leistungsnachweis = 5
}

public enum SmtpSicherheit { Automatisch, SslTls, StartTls, Keine }
