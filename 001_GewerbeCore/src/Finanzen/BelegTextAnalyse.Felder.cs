/*
 * Finds an invoice number next to its label in three passes of falling confidence and returns the
 * first value that PruefeNummer accepts. The first pass looks for label and value in one cell, the
 * second for a label ending its cell with the value to the right or below, the third for a heading
 * such as "Rechnung 1105425". The cell list from Zerlege gives the reading order, and Rechts,
 * Darunter and Zelle.Ueberlappung supply the layout. Rechnungsnummer then weighs the result
 * against learned number patterns.
 */
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

public static partial class BelegTextAnalyse
{
    // Bezeichnung mit Wert dahinter ("Rechnungs-Nr.: 4711").
    [GeneratedRegex(Bezeichnung + @"\s*(?:[:#]\s*)?" + Wert, RegexOptions.None, 1000)]
    private static partial Regex BezeichnungMitWertRegex();

    // Bezeichnung allein am Ende der Zelle, der Wert steht daneben oder
    // darunter.
    [GeneratedRegex(Bezeichnung + @"\s*[:#]?$", RegexOptions.None, 1000)]
    private static partial Regex BezeichnungAmEndeRegex();

    /// <summary>
    /// Anchored form of the value pattern, used on a neighbouring cell that must start with the
    /// number.
    /// </summary>
    [GeneratedRegex("^" + Wert, RegexOptions.None, 1000)]
    private static partial Regex WertAmAnfangRegex();

    // Überschrift "Rechnung 1105425" oder "Rechnung Nr. 90177145/4".
    [GeneratedRegex(@"^(?i:rechnung)\s+(?:(?i:nr)\.?\s*)?" + Wert + @"(?:\s|$)", RegexOptions.None, 1000)]
    private static partial Regex UeberschriftRegex();

    /// <summary>
    /// The bare label pattern, used to recognise label cells and, in other parts, invoice context
    /// around a value.
    /// </summary>
    [GeneratedRegex(Bezeichnung, RegexOptions.None, 1000)]
    private static partial Regex BezeichnungRegex();

    // Bezeichnungen anderer Nummern (Kunde, Auftrag, Konto, Telefon ...).
    [GeneratedRegex(@"(?i)(kunden|auftrag|bestell|liefer|vertrag|konto|mandat|gläubiger|glaeubiger|artikel|steuer|ust|telefon|\btel\b|fax|iban|bic|order|plz|postfach)", RegexOptions.None, 1000)]
    private static partial Regex AndereNummerRegex();

    // Die Nummer hinter einer Bezeichnung: zuerst in derselben Zelle, dann
    // rechts daneben oder darunter, zuletzt aus einer Überschrift.
    private static string? NachBezeichnung(IReadOnlyList<Zelle> zellen)
    {
        foreach (var z in zellen)
        {
            // Every label-with-value match in every cell is tried in reading order. A value that
            // PruefeNummer rejects, such as a date, moves on to the next match instead of ending
            // the search. "Rechnungs-Nr.: 4711" yields "4711".
            foreach (Match m in BezeichnungMitWertRegex().Matches(z.Text))
            {
                if (PruefeNummer(m.Groups["wert"].Value) is not { } gefunden)
                {
                    continue;
                }
                return gefunden;
            }
        }

        for (var i = 0; i < zellen.Count; i++)
        {
            var z = zellen[i];
            // Only cells that end in a label, optionally followed by ":" or "#", go on to the
            // neighbour search.
            if (!BezeichnungAmEndeRegex().IsMatch(z.Text))
            {
                continue;
            }
            // Wert rechts daneben.
            if (Rechts(zellen, i) is { } rechts && WertAm(rechts) is { } wert)
            {
                return wert;
            }
            // Oder darunter (Wertspalte unter der Bezeichnung).
            if (Darunter(zellen, z) is { } unter)
            {
                if (WertAm(unter) is { } wert2)
                {
                    return wert2;
                }
                // When the cell below is itself a label, the labels form a column and the values
                // sit in a block further down, which AusWertblock resolves.
                if (IstBezeichnung(unter.Text) && AusWertblock(zellen, z) is { } wert3)
                {
                    return wert3;
                }
            }
        }

        foreach (var z in zellen)
        {
            // The heading pass runs last, so a labelled number anywhere wins over a number in a
            // heading.
            if (UeberschriftRegex().Match(z.Text) is { Success: true } m
                && PruefeNummer(m.Groups["wert"].Value) is { } wert2)
            {
                return wert2;
            }
        }
        return null;
    }

    // Eine Zelle, die mit einem prüfbaren Wert beginnt.
    private static string? WertAm(Zelle z) =>
        WertAmAnfangRegex().Match(z.Text) is { Success: true } m
        && PruefeNummer(m.Groups["wert"].Value) is { } wert
            ? wert
            : null;

    // Die Zelle unter einer anderen: in einer der nächsten zwei Zeilen die
    // Zelle mit der größten Überlappung.
    private static Zelle? Darunter(IReadOnlyList<Zelle> zellen, Zelle oben)
    {
        // Looks at the next two lines that contain cells, skipping blank ones. In each, the cell
        // with the largest column overlap is taken, and the first of the two lines with any
        // overlap decides.
        var naechste = zellen.Where(z => z.Zeile > oben.Zeile)
            .Select(z => z.Zeile).Distinct().Take(2).ToList();
        foreach (var zeile in naechste)
        {
            var diese = zellen.Where(z => z.Zeile == zeile && z.Ueberlappung(oben) > 0)
                .MaxBy(z => z.Ueberlappung(oben));
            if (diese is not null)
            {
                return diese;
            }
        }
        return null;
    }

    /// <summary>
    /// A label is at most 40 characters long, has no digits, and either ends in a colon or reads
    /// like a number, date, customer, page or contact label.
    /// </summary>
    private static bool IstBezeichnung(string text) => text.Length <= 40
        && !text.Any(char.IsDigit)
        && (text.EndsWith(':') || BezeichnungRegex().IsMatch(text)
            || Regex.IsMatch(text, @"(?i)(nummer|nr\.?$|datum|kunde|seite|zeichen|bearbeiter|ansprechpartner)",
                RegexOptions.None, Grenzen.Regexzeit));

    // Ein Block von Bezeichnungen untereinander, darunter ein gleich langer
    // Block von Werten: der Wert steht so weit unter dem Werteblock-Anfang
    // wie die Bezeichnung unter dem Bezeichnungsblock-Anfang.
    private static string? AusWertblock(IReadOnlyList<Zelle> zellen,
        Zelle bezeichnung)
    {
        // Rows are the cell groups per line, in line order. The label's block extends up and down
        // over rows that hold a single label cell, and the value row lies as far below the block
        // as the label lies below the block's first row. Example: for the rows "Rechnungsnr.:",
        // "Datum:", "Kunde:", "4711", "01.02.2025", the first label gives unten 0 and oben 2, so
        // the value row is 3, "4711". Only the first cell of that row is read.
        var zeilen = zellen.GroupBy(z => z.Zeile).OrderBy(g => g.Key)
            .Select(g => g.ToList()).ToList();
        var zeile = zeilen.FindIndex(g => g[0].Zeile == bezeichnung.Zeile);
        var unten = zeile;
        while (unten - 1 >= 0 && zeilen[unten - 1].Count == 1
            && IstBezeichnung(zeilen[unten - 1][0].Text))
        {
            unten--;
        }
        var oben = zeile;
        while (oben + 1 < zeilen.Count && zeilen[oben + 1].Count == 1
            && IstBezeichnung(zeilen[oben + 1][0].Text))
        {
            oben++;
        }
        var werteZeile = oben + 1 + (zeile - unten);
        return werteZeile < zeilen.Count ? WertAm(zeilen[werteZeile][0]) : null;
    }
}
