/*
 * Holds the records of a yearly cash-basis profit statement, whose income and expense totals and
 * profit come from the line amounts, and computes straight-line depreciation. Each year's
 * depreciation is the difference of two cumulative month-based amounts, so the yearly figures add
 * up to the acquisition cost.
 */
namespace Gewerbe.Core.Finanzen;

public sealed record EuerZeile(string Position, string Bezeichnung, decimal Betrag, int Anzahl,
    decimal NichtAbziehbar = 0m);

public sealed record AnlageZeile(string Nummer, string Beschreibung, DateOnly Anschaffung,
    decimal Anschaffungskosten, int Nutzungsdauer, decimal AfaJahr, decimal Restwert);

public sealed record EuerErgebnis(int Jahr, bool Kleinunternehmer,
    IReadOnlyList<EuerZeile> Einnahmen, IReadOnlyList<EuerZeile> Ausgaben,
    IReadOnlyList<AnlageZeile> Anlagen, IReadOnlyList<string> Hinweise)
{
    public decimal SummeEinnahmen => Einnahmen.Sum(z => z.Betrag);
    public decimal SummeAusgaben => Ausgaben.Sum(z => z.Betrag);
    public decimal Gewinn => SummeEinnahmen - SummeAusgaben;
}

/// <summary>Lineare Absetzung für Abnutzung (AfA) nach § 7 EStG.</summary>
public static class AfaRechner
{
    /// <summary>AfA-Anteil des Jahres, zeitanteilig auf volle Monate zwischen Anschaffung und 31.12.</summary>
    public static decimal AfaImJahr(decimal anschaffungskosten, DateOnly anschaffung,
        int nutzungsdauerJahre, int jahr)
    {
        var bisEnde = BisEndeJahr(anschaffungskosten, anschaffung, nutzungsdauerJahre, jahr);
        var bisAnfang = BisEndeJahr(anschaffungskosten, anschaffung, nutzungsdauerJahre, jahr - 1);
        // Subtracting cumulative amounts keeps rounding errors from piling up, and the last year
        // absorbs any remainder.
        return bisEnde - bisAnfang;
    }

    /// <summary>Restbuchwert zum 31.12. des Jahres.</summary>
    public static decimal RestwertEndeJahr(decimal anschaffungskosten, DateOnly anschaffung,
        int nutzungsdauerJahre, int jahr) =>
        anschaffungskosten - BisEndeJahr(anschaffungskosten, anschaffung, nutzungsdauerJahre, jahr);

    /// <summary>Kumulierte AfA bis zum Ende des Jahres (auf ganze Monate gerundet).</summary>
    private static decimal BisEndeJahr(decimal ak, DateOnly anschaffung, int nd, int jahr)
    {
        // A useful life of zero or less writes the full cost off in the acquisition year.
        if (nd <= 0)
            return jahr < anschaffung.Year ? 0m : ak; // Sonderfall ND 0 (GWG): sofort voll

        var monateGesamt = nd * 12;
        var startMonat = anschaffung.Year * 12 + anschaffung.Month - 1;
        // Example: an asset acquired in March 2024 gives startMonat 2024*12+2, and for 2024
        // verstrich is 2025*12 minus that, 10 months.
        var verstrich = (jahr + 1) * 12 - startMonat;
        var genutzt = Math.Clamp(verstrich, 0, monateGesamt);

        // Once fully depreciated, ak is returned unrounded, so the book value ends at exactly
        // zero.
        return genutzt == monateGesamt
            ? ak
            : Allgemein.Geld.Runden(ak * genutzt / monateGesamt);
    }
}
