using Gewerbe.Core.Bank;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Ergebnis eines Bankimports.
/// </summary>
public sealed record BankImportErgebnis(
    string Format,
    string Konto,
    int Gelesen,
    int Neu,
    int Doppelt,
    int AutomatischZugeordnet,
    IReadOnlyList<string> Hinweise);

/// <summary>
/// Eine Zeile der Umsatzliste mit Zuordnung und Vorschlag.
/// </summary>
public sealed record BankListenEintrag(
    Bankumsatz Umsatz,
    string Zuordnung,
    AbgleichKandidat? Vorschlag);
