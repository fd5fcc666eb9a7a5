namespace Gewerbe.Core.Versand;

/// <summary>
/// Trägt die Konfiguration des Postausgangsservers.
/// </summary>
/// <param name="Server">Hostname oder IP-Adresse des Servers.</param>
/// <param name="Port">Der Port des Servers.</param>
/// <param name="Sicherheit">Die Art der Verschlüsselung.</param>
/// <param name="Benutzer">Der Anmeldename, z. B. die volle Postadresse.</param>
/// <param name="Passwort">Das Passwort für die Anmeldung.</param>
/// <param name="AbsenderName">Der angezeigte Name des Absenders.</param>
/// <param name="AbsenderAdresse">Die Adresse des Absenders.</param>
/// <param name="KopieAnMich">Ob eine Kopie an den Absender geht.</param>
public sealed record SmtpZugang(
    string Server,
    int Port,
    SmtpSicherheit Sicherheit,
    string Benutzer,
    string Passwort,
    string AbsenderName,
    string AbsenderAdresse,
    bool KopieAnMich);
