/*
 * Rejects a missing or malformed customer address with a message naming the problem, before any
 * mail is built.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Versand;

/// <summary>
/// Prüfung der Empfängeradresse vor der Versand-E-Mail.
/// </summary>
public static class EmailPruefung
{
    public static void PruefeEmpfaenger(string? email, string kunde)
    {
        if (string.IsNullOrWhiteSpace(email))
            throw new GeschaeftsregelException($"Beim Kunden „{kunde}“ ist keine E-Mail-Adresse hinterlegt. Bitte in den Kundendaten ergänzen.");
        // A non-null result from Eingabepruefung.Email counts as the error text.
        var fehler = Eingabepruefung.Email(email);
        if (fehler is not null)
            throw new GeschaeftsregelException("Die E-Mail-Adresse des Kunden ist ungültig: " + fehler);
    }
}
