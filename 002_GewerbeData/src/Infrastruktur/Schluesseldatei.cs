/*
 * Holds the key-file settings as plain init-only data with defaults and no logic; the two salt and
 * wrapper pairs allow the key to be unwrapped either with the password or through recovery.
 */
namespace Gewerbe.Data.Infrastruktur;

/// <summary>Der Inhalt der <c>.db.key</c> neben der Datenbankdatei: die
/// Angaben zur Verschlüsselung der Datenbank mit je einem Salt und einer
/// Schlüsselhülle für das Passwort und für die Wiederherstellung.</summary>
public sealed record Schluesseldatei
{
    /// <summary>
    /// New instances start at version 1 unless it is set otherwise.
    /// </summary>
    public int Version { get; init; } = 1;

    /// <summary>Das Verfahren der Schlüsselableitung und Verschlüsselung.</summary>
    public string Verfahren { get; init; } = "PBKDF2-SHA256/AES-256-GCM";
    /// <summary>
    /// There is no default, so it stays 0 unless it is set.
    /// </summary>
    public int Iterationen { get; init; }
    /// <summary>Das Salt für das Passwort.</summary>
    public string SaltPasswort { get; init; } = "";
    /// <summary>Die mit dem Passwort verschlüsselte Schlüsselhülle.</summary>
    public string HuellePasswort { get; init; } = "";
    /// <summary>Das Salt für die Wiederherstellung.</summary>
    public string SaltWiederherstellung { get; init; } = "";
    /// <summary>Die für die Wiederherstellung verschlüsselte Schlüsselhülle.</summary>
    public string HuelleWiederherstellung { get; init; } = "";
    /// <summary>
    /// It stays at DateTime's default value if it is never set.
    /// </summary>
    public DateTime Eingerichtet { get; init; }
}
