namespace Gewerbe.Core.Finanzen;

/// <summary>Eine einzelne Zeile des Buchungsstapels.</summary>
/// <param name="Umsatz">Immer positiv – Betrag und Soll/Haben-Kennzeichen werden getrennt geführt.</param>
/// <param name="Soll"><c>true</c> für Soll, <c>false</c> für Haben aus Sicht des Kontos.</param>
/// <param name="Konto">Konto der Buchung.</param>
/// <param name="Gegenkonto">Gegenkonto der Buchung.</param>
/// <param name="BuSchluessel">DATEV-Steuerschlüssel oder <c>null</c>.</param>
/// <param name="Belegdatum">Datum des Belegs.</param>
/// <param name="Belegfeld1">Belegnummer.</param>
/// <param name="Buchungstext">Text der Buchung.</param>
public sealed record DatevBuchung(
    decimal Umsatz, bool Soll, int Konto, int Gegenkonto,
    string? BuSchluessel, DateOnly Belegdatum, string Belegfeld1, string Buchungstext)
{
    /// <summary>
    /// Buchung auf einem Geldkonto. Ein negativer Betrag wird als Betrag übernommen
    /// und kehrt das Soll/Haben-Kennzeichen um.
    /// </summary>
    public static DatevBuchung Geld(decimal betrag, bool eingang, int geldkonto, int sachkonto,
        string? bu, DateOnly datum, string beleg, string text) =>
        new(Math.Abs(betrag), eingang ^ betrag < 0, geldkonto, sachkonto, bu, datum, beleg, text);
}
