/*
 * Maps categories, tax rates and money accounts to DATEV account numbers for the booking batch,
 * each in SKR 03 and SKR 04. Every method chooses with a single comparison against Skr03, so any
 * other Kontenrahmen value gets the SKR 04 number. Ausgabe reads the category table, Erloes picks
 * the revenue account and BuVorsteuer the input-tax key from an exact rate.
 */
namespace Gewerbe.Core.Finanzen;

using Gewerbe.Core.Allgemein;

/// <summary>
/// Standardsachkonten der DATEV-Kontenrahmen SKR 03 und SKR 04 für den Buchungsstapel.
/// </summary>
public static class DatevKonten
{
    /// <summary>
    /// Aufwandskonto je Kategorie, jeweils im SKR 03 und im SKR 04.
    /// Unbekannte Kategorien fallen auf „sonstige“ zurück.
    /// </summary>
    private static readonly Dictionary<string, (int Skr03, int Skr04)> Ausgaben = new()
    {
        ["waren"]            = (3200, 5200),
        ["fremdleistung"]    = (3100, 5900),
        ["personal"]         = (4100, 6000),
        ["gwg"]              = (4855, 6260),
        ["computer"]         = (4855, 6260), // wie GWG
        ["anlagegut"]        = (490,  690),
        ["miete"]            = (4210, 6310),
        ["homeoffice"]       = (4288, 6348),
        ["telekom"]          = (4920, 6805),
        ["edv"]              = (4806, 6495),
        ["arbeitsmittel"]    = (4930, 6815),
        ["werbung"]          = (4600, 6600),
        ["fortbildung"]      = (4945, 6821),
        ["beratung"]         = (4950, 6825),
        ["versicherung"]     = (4360, 6400),
        ["reise"]            = (4670, 6670),
        ["fahrtkosten"]      = (4673, 6673),
        ["kfz"]              = (4500, 6500),
        ["bewirtung"]        = (4650, 6640),
        ["geschenke"]        = (4630, 6610),
        ["kontofuehrung"]    = (4970, 6855),
        ["ust-zahlung"]      = (1780, 3820),
        ["sonstige"]         = (4900, 6300),
    };

    /// <summary>Bankkonto: SKR 03 1200, SKR 04 1800.</summary>
    public static int Bank(Kontenrahmen r) => r == Kontenrahmen.Skr03 ? 1200 : 1800;

    /// <summary>Kasse: SKR 03 1000, SKR 04 1600.</summary>
    public static int Kasse(Kontenrahmen r) => r == Kontenrahmen.Skr03 ? 1000 : 1600;

    /// <summary>Nicht abziehbarer Teil der Bewirtungskosten: SKR 03 4654, SKR 04 6644.</summary>
    public static int BewirtungNichtAbziehbar(Kontenrahmen r) => r == Kontenrahmen.Skr03 ? 4654 : 6644;

    /// <summary>
    /// Returns the expense account for a category key. For example, "miete" gives 4210 in SKR 03 or
    /// 6310 in SKR 04, and an unknown key such as "xyz" gets the "sonstige" accounts 4900 or 6300.
    /// The dictionary's default comparer is case-sensitive, so "Miete" also falls back.
    /// </summary>
    public static int Ausgabe(string kategorie, Kontenrahmen r)
    {
        // Like any Dictionary lookup, this throws on a null key.
        var (skr03, skr04) = Ausgaben.GetValueOrDefault(kategorie, Ausgaben["sonstige"]);
        return r == Kontenrahmen.Skr03 ? skr03 : skr04;
    }

    /// <summary>
    /// Erlöskonto je Steuersatz (7 %, 19 %, sonst steuerfrei); Kleinunternehmer und
    /// Anlagenverkäufe haben jeweils ein eigenes Konto.
    /// </summary>
    public static int Erloes(bool kleinunternehmer, decimal satz, Kontenrahmen r, bool anlagenverkauf = false)
    {
        // The order matters: an asset sale wins over the small-business flag, which wins over the
        // rate. A small business selling an asset at 19 % therefore still books to 8829 or 4849.
        if (anlagenverkauf)
            return r == Kontenrahmen.Skr03 ? 8829 : 4849;
        if (kleinunternehmer)
            return r == Kontenrahmen.Skr03 ? 8195 : 4185;
        // Decimal equality ignores scale, so 19.00m matches 19m. Any other rate, such as 0 or 16,
        // lands on 8200 or 4200.
        return satz switch
        {
            7m  => r == Kontenrahmen.Skr03 ? 8300 : 4300,
            19m => r == Kontenrahmen.Skr03 ? 8400 : 4400,
            _   => r == Kontenrahmen.Skr03 ? 8200 : 4200,
        };
    }

    /// <summary>DATEV-Steuerschlüssel für Vorsteuer: 8 = 7 %, 9 = 19 %, sonst keiner.</summary>
    public static string? BuVorsteuer(decimal satz) => satz switch
    {
        7m  => "8",
        19m => "9",
        _   => null,
    };
}
