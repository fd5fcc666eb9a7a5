/*
 * Protects stored secrets such as the SMTP password: under the Tresor key when encryption is on,
 * else bound to the Windows user account (DPAPI); a secret that cannot be opened here reads back
 * as null. VersandService calls it to store and read the SMTP password.
 */
using System.Security.Cryptography;
using System.Text;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Schützt gespeicherte Geheimnisse wie das SMTP-Passwort: mit aktivem Tresor unter dessen
/// Schlüssel, sonst unter Windows an das Benutzerkonto gebunden (DPAPI).
/// </summary>
public static class Geheimnisschutz
{
    private const string TresorPraefix = "tresor:";
    private const string KontoPraefix = "konto:";

    /// <summary>Der geschützte Text; leer bleibt null.</summary>
    public static string? Schuetze(string? geheimnis, Tresor? tresor)
    {
        if (string.IsNullOrEmpty(geheimnis)) return null;
        var klar = Encoding.UTF8.GetBytes(geheimnis);
        if (tresor is { Aktiv: true })
            return TresorPraefix + Convert.ToBase64String(tresor.VerschluesselnWert(klar));
        if (OperatingSystem.IsWindows())
            return KontoPraefix + Convert.ToBase64String(ProtectedData.Protect(klar, null, DataProtectionScope.CurrentUser));
        throw new GeschaeftsregelException("Das Passwort lässt sich hier nur mit eingerichtetem Passwortschutz speichern.");
    }

    /// <summary>Das Geheimnis; null, wenn nichts gespeichert ist oder es sich hier nicht lösen lässt.</summary>
    public static string? Entschuetze(string? geschuetzt, Tresor? tresor)
    {
        if (string.IsNullOrEmpty(geschuetzt)) return null;
        try
        {
            if (geschuetzt.StartsWith(TresorPraefix, StringComparison.Ordinal) && tresor is { Entsperrt: true })
                return Encoding.UTF8.GetString(tresor.Entschluesseln(Convert.FromBase64String(geschuetzt[TresorPraefix.Length..])));
            if (geschuetzt.StartsWith(KontoPraefix, StringComparison.Ordinal) && OperatingSystem.IsWindows())
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(geschuetzt[KontoPraefix.Length..]), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or GeschaeftsregelException)
        {
        }
        return null;
    }
}
