/*
 * Holds an invoice already issued elsewhere, validates it and turns it into document positions
 * whose recalculated gross matches the original to the cent. Pruefe throws a business-rule
 * exception on the first problem it finds. Positionen derives the net from the gross and the
 * stated or computed tax, then tries small net offsets against the regular total calculation. If
 * none fits, a second, untaxed position carries the remaining difference.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Eine schon geschriebene Rechnung aus einem anderen Programm, die Josta unter ihrer
/// ursprünglichen Nummer übernimmt.
/// </summary>
public sealed record UebernahmeRechnung(
    string Nummer,
    DateOnly Belegdatum,
    DateOnly? LeistungVon,
    DateOnly? LeistungBis,
    DateOnly? FaelligAm,
    string? Betreff,
    decimal Brutto,
    decimal UstSatz,
    /// <summary>Die Umsatzsteuer wie auf der Rechnung ausgewiesen – sie wird genau so übernommen, statt
    /// sie aus dem Brutto nachzurechnen. <c>null</c> = aus dem Satz errechnen.</summary>
    decimal? Steuer = null)
{
    /// <summary>§ 19 UStG – eine Rechnung ohne Umsatzsteuer-Ausweis; die Position erhält die Kategorie
    /// <see cref="UstKategorie.E"/>.</summary>
    public bool Kleinunternehmer => UstSatz == decimal.Zero;

    /// <summary>Prüft die von Hand eingegebene Rechnung.</summary>
    internal void Pruefe()
    {
        if (string.IsNullOrWhiteSpace(Nummer))
            throw new GeschaeftsregelException("Bitte die Rechnungsnummer des Originals angeben.");

        // Spaces around the number do not count toward the 40 characters.
        if (Nummer.Trim().Length > 40)
            throw new GeschaeftsregelException("Die Rechnungsnummer ist zu lang (max. 40 Zeichen).");

        // The rounded amount is checked, so a gross that rounds to zero or below is rejected.
        if (Geld.Runden(Brutto) <= 0m)
            throw new GeschaeftsregelException("Bitte den Rechnungsbetrag (brutto) angeben.");

        // 0 and 100 themselves are allowed; a rate of 0 marks a small-business invoice.
        if (UstSatz is < 0m or > 100m)
            throw new GeschaeftsregelException("Der USt-Satz muss zwischen 0 und 100 % liegen.");

        // Die ausgewiesene Steuer darf nicht negativ sein und muss kleiner als das Brutto sein.
        if (Steuer is { } uebernommen && (uebernommen < 0m || uebernommen >= Brutto))
            throw new GeschaeftsregelException("Die Umsatzsteuer passt nicht zum Rechnungsbetrag.");

        // Checked only when both dates are given; a period that starts and ends on the same day
        // passes.
        if (LeistungVon is { } von && LeistungBis is { } bis && bis < von)
            throw new GeschaeftsregelException("Das Ende des Leistungszeitraums liegt vor dem Beginn.");

        // A due date on the invoice date itself is accepted.
        if (FaelligAm is { } faellig && faellig < Belegdatum)
            throw new GeschaeftsregelException("Das Fälligkeitsdatum liegt vor dem Rechnungsdatum.");
    }

    /// <summary>
    /// Die Positionen, die die Rechnung als Beleg hat. Bei Regelsteuer eine einzige, deren Brutto
    /// stimmt, sonst zusätzlich ein Rundungsausgleich.
    /// </summary>
    internal static IReadOnlyList<PositionDaten> Positionen(UebernahmeRechnung d, string text)
    {
        // Computes the gross through BelegSummenBerechnung for a single standard-rated line, so
        // each trial net is rounded by the same calculation the totals use.
        decimal Summe(decimal netto) => BelegSummenBerechnung.Berechne(
            [(netto, UstKategorie.S, d.UstSatz)]).Brutto;

        // Ohne Umsatzsteuer: eine Position über das Brutto.
        if (d.UstSatz == 0m)
            return [new PositionDaten(text, null, 1m, "Pauschal", Geld.Runden(d.Brutto), 0m, 0m, UstKategorie.E)];

        var brutto = Geld.Runden(d.Brutto);
        // Die ausgewiesene Steuer wird übernommen, sonst aus dem Satz errechnet.
        var steuer = Geld.Runden(d.Steuer ?? brutto - brutto / (1 + d.UstSatz / 100m));
        // For a gross of 119.00 at 19 % with no stated tax: 119.00 / 1.19 = 100.00, so the tax is
        // 19.00 and the net is 100.00.
        var netto = brutto - steuer;

        // Das Netto so wählen, dass die Belegberechnung auf den Cent das Brutto des Originals ergibt.
        foreach (var versatz in new[] { 0m, -0.01m, 0.01m, -0.02m, 0.02m })
        {
            // Offsets are tried in order of size, minus before plus, so the first net within two
            // cents that reproduces the gross wins.
            if (Summe(netto + versatz) == brutto)
                return [new PositionDaten(text, null, 1m, "Pauschal", netto + versatz, 0m, d.UstSatz, UstKategorie.S)];
        }

        // Geht es nicht auf, gleicht eine eigene Position die Rundungsdifferenz aus.
        var ausgleich = brutto - Summe(netto);
        // The main position keeps the unadjusted net. The balancing line, at rate 0 and category
        // E, carries the gross minus the computed total, which can be negative.
        return
        [
            new PositionDaten(text, null, 1m, "Pauschal", netto, 0m, d.UstSatz, UstKategorie.S),
            new PositionDaten("Rundungsausgleich zum Original", null, 1m, "Pauschal", ausgleich, 0m, 0m, UstKategorie.E),
        ];
    }
}
