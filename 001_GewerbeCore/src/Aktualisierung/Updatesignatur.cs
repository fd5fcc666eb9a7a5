/*
 * Signs and checks the catalogue bytes with ECDSA and SHA-256; NeuesSchluesselpaar makes P-256
 * keys. Verpacke puts the base64 data and its signature into a small JSON envelope. Oeffne parses
 * the envelope and returns the data only if the signature matches. Public keys are handled as
 * base64 SubjectPublicKeyInfo and private keys as PKCS#8 bytes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Aktualisierung;

/// <summary>
/// Signatur für das Update-Verzeichnis. Der öffentliche Schlüssel liegt dem
/// Programm bei, der geheime nur beim Hersteller.
/// </summary>
public static class Updatesignatur
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private sealed record Umschlag(string Daten, string Signatur);

    public static (string Oeffentlich, byte[] Geheim) NeuesSchluesselpaar()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return (Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo()), ecdsa.ExportPkcs8PrivateKey());
    }

    public static string Oeffentlich(byte[] geheim)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(geheim, out _);
        return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Verpackt die Daten, indem sie mit dem geheimen Schlüssel gesiegelt werden.</summary>
    public static string Verpacke(byte[] daten, byte[] geheim)
    {
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(geheim, out _);
        // The signature covers the raw data bytes, not their base64 text.
        var signatur = ecdsa.SignData(daten, HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(
            new Umschlag(Convert.ToBase64String(daten), Convert.ToBase64String(signatur)), Json);
    }

    /// <summary>
    /// Öffnet den Umschlag, wenn die Signatur passt.
    /// </summary>
    /// <exception cref="GeschaeftsregelException">
    /// Wenn die Signatur fehlt, beschädigt ist oder nicht passt.
    /// </exception>
    public static byte[] Oeffne(string umschlag, string oeffentlicherSchluessel)
    {
        byte[] daten, signatur;
        try
        {
            var u = JsonSerializer.Deserialize<Umschlag>(umschlag, Json);
            // A missing field becomes an empty string and decodes to an empty array, which the
            // length check below refuses.
            daten = Convert.FromBase64String(u?.Daten ?? "");
            signatur = Convert.FromBase64String(u?.Signatur ?? "");
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            // Broken JSON and invalid base64 both end in this one message.
            throw new GeschaeftsregelException("Die Update-Information ist beschädigt oder unvollständig.");
        }

        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(oeffentlicherSchluessel), out _);
        // Empty data is refused before verifying, so an envelope without content never opens.
        if (daten.Length == 0 || !ecdsa.VerifyData(daten, signatur, HashAlgorithmName.SHA256))
            throw new GeschaeftsregelException(
                "Die Update-Information ist nicht vom Hersteller signiert. Aus Sicherheitsgründen " +
                "wird nichts installiert.");
        return daten;
    }
}
