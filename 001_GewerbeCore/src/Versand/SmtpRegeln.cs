using System.Net;

namespace Gewerbe.Core.Versand;

/// <summary>
/// Regeln fuer den Umgang mit dem Postausgangsserver.
/// </summary>
public static class SmtpRegeln
{
    /// <summary>
    /// Prueft, ob der Server im lokalen oder privaten Netz liegt.
    /// </summary>
    /// <param name="server">Der eingetragene Hostname oder die IP-Adresse.</param>
    public static Boolean IstEigenesNetz(String server)
    {
        var normalisiert = server.Trim().TrimEnd('.').ToLowerInvariant();
        if (normalisiert.Length == 0) return false;
        if (IPAddress.TryParse(normalisiert.Trim('[', ']'), out var adresse))
        {
            if (IPAddress.IsLoopback(adresse)) return true;
            if (adresse.IsIPv4MappedToIPv6) adresse = adresse.MapToIPv4();
            if (adresse.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var oktette = adresse.GetAddressBytes();
                return oktette[0] == 10
                    || (oktette[0] == 172 && oktette[1] >= 16 && oktette[1] <= 31)
                    || (oktette[0] == 192 && oktette[1] == 168);
            }

            return adresse.IsIPv6LinkLocal || adresse.IsIPv6UniqueLocal;
        }

        return normalisiert == "localhost"
            || !normalisiert.Contains('.')
            || new[] { ".local", ".lan", ".internal", ".home.arpa" }
                .Any(endung => normalisiert.EndsWith(endung, StringComparison.Ordinal));
    }
}
