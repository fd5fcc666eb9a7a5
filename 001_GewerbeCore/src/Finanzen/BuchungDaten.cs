using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Bestätigte Werte aus dem Belegwebinterface, bevor sie als Buchung
/// freigegeben werden.
/// </summary>
public sealed record BuchungDaten(
    DateOnly Belegdatum,
    string Partner,
    string Belegnummer,
    string Beschreibung,
    string Kategorie,
    decimal Brutto,
    decimal UstSatz,
    DateOnly? BezahltAm,
    Zahlungsart? Zahlungsart,
    DateOnly? FaelligAm,
    bool Wiederkehrend,
    int? Nutzungsdauer,
    string Notiz,
    string? Infotext = null,
    int? Zugehoerigkeitsjahr = null);
