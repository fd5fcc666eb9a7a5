namespace Gewerbe.Data.Dienste;

/// <summary>Aufbereitete Daten für das Dashboard.</summary>
/// <param name="UeberfaelligAnzahl">Anzahl überfälliger Posten.</param>
/// <param name="OffeneAngebote">Anzahl offener Angebote.</param>
/// <param name="OffeneAngeboteSumme">Wert aller offenen Angebote.</param>
/// <param name="Entwuerfe">Anzahl offener Rechnungsentwürfe.</param>
/// <param name="Umsatzverlauf">Umsatz je Monat als Verlauf.</param>
/// <param name="ProfilFehlt">Pflichtangaben, die noch nicht hinterlegt sind.</param>
/// <param name="IstKleinunternehmer">Ob die Kleinunternehmerregelung gilt.</param>
/// <param name="AusgabenJahr">Summe der Ausgaben im Jahr.</param>
/// <param name="GewinnJahr">Einnahmen abzüglich Ausgaben im Jahr.</param>
/// <param name="UnbezahlteAusgaben">Anzahl nicht bezahlter Ausgabenbelege.</param>
/// <param name="UnbezahlteAusgabenSumme">Summe der nicht bezahlten Belege.</param>
/// <param name="UnabgerechnetStunden">Summe der Stunden aus unabgerechneten Zeitbuchungen.</param>
/// <param name="UnabgerechnetBetrag">Wert dieser Stunden.</param>
/// <param name="UnabgerechnetKunden">Anzahl der betroffenen Kunden.</param>
/// <param name="Jahr">Das gewählte Geschäftsjahr (standardmäßig 0).</param>
/// <param name="Jahre">Wählbare Jahre für den Jahresumschalter.</param>
/// <param name="IstVorjahr">Ob <see cref="Jahr"/> das Vorjahr ist.</param>
/// <param name="UmsatzVorjahr">Umsatz im Vorjahr.</param>
public sealed record DashboardDaten(
    decimal UmsatzJahr,
    decimal UmsatzMonat,
    decimal OffenSumme,
    int OffenAnzahl,
    decimal UeberfaelligSumme,
    int UeberfaelligAnzahl,
    int OffeneAngebote,
    decimal OffeneAngeboteSumme,
    int Entwuerfe,
    Gewerbe.Core.Finanzen.UmsatzgrenzenStatus Grenzen,
    System.Collections.Generic.IReadOnlyList<OffenerPosten> OffenePosten,
    System.Collections.Generic.IReadOnlyList<MonatsUmsatz> Umsatzverlauf,
    System.Collections.Generic.IReadOnlyList<string> ProfilFehlt,
    bool IstKleinunternehmer,
    decimal AusgabenJahr,
    decimal GewinnJahr,
    int UnbezahlteAusgaben,
    decimal UnbezahlteAusgabenSumme,
    decimal UnabgerechnetStunden = 0m,
    decimal UnabgerechnetBetrag = 0m,
    int UnabgerechnetKunden = 0,
    int Jahr = 0,
    System.Collections.Generic.IReadOnlyList<int>? Jahre = null,
    bool IstVorjahr = false,
    decimal UmsatzVorjahr = 0m);
