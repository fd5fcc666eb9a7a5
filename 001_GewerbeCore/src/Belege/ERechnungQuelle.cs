namespace Gewerbe.Core.Belege;

using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;

/// <summary>
/// Alle Eingaben, die ein Rechnungsformat (ZUGFeRD/XRechnung) braucht. Reine Rechenquelle für
/// Hinweise, XML und PDF.
/// </summary>
public sealed record ERechnungQuelle(
    Beleg Beleg,
    Kunde Kunde,
    AbsenderDaten Absender,
    Beleg Original,
    ERechnungFormat Format)
{
    /// <summary>Leitweg-ID, sonst Kundenreferenz des Belegs, sonst Kundennummer.</summary>
    public string Kaeuferreferenz => string.IsNullOrWhiteSpace(Kunde.LeitwegId)
        ? (string.IsNullOrWhiteSpace(Beleg.KundenReferenz) ? Kunde.Kundennummer
            : Beleg.KundenReferenz.Trim())
        : Kunde.LeitwegId.Trim();
}
