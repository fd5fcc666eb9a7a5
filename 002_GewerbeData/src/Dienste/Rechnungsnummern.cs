/*
 * Checks the existing document numbers against the invoice number range and applies a chosen
 * continuation proposal. Both check overloads end in Nummernfolge.Pruefe, with all assigned
 * numbers plus the taken-over ones and their document dates. AnwendenAsync recomputes the
 * proposal, compares it with what the user chose, and only then changes and saves the range.
 */
using System.Linq.Expressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Zusammenbau und Anwenden des Nummernfolge-Vorschlags für eine neue Rechnung.</summary>
internal static class Rechnungsnummern
{
    public static async Task<NummernfolgeVorschlag?> PruefeAsync(
        GewerbeDbContext ctx, DateOnly datum, CancellationToken ct)
    {
        // SingleAsync throws unless exactly one range with this key exists. The query is untracked
        // because this path only reads.
        var kreis = await ctx.Nummernkreise.AsNoTracking().SingleAsync(n => n.Schluessel == "Rechnung", ct);
        return await PruefeAsync(ctx, kreis, datum, ct);
    }

    public static async Task<NummernfolgeVorschlag?> PruefeAsync(
        GewerbeDbContext ctx, Nummernkreis kreis, DateOnly datum, CancellationToken ct)
    {
        // Loads every document that has a number, keeping only number, date and taken-over flag.
        // The full list of numbers is the first argument, and the taken-over subset with dates is
        // the second.
        var vorhanden = await ctx.Belege.AsNoTracking()
            .Where(b => b.Nummer != null)
            .Select(b => new { Nummer = b.Nummer!, b.Belegdatum, b.Uebernommen })
            .ToListAsync(ct);

        return Nummernfolge.Pruefe(kreis, vorhanden.Select(v => v.Nummer).ToList(),
            vorhanden.Where(v => v.Uebernommen).Select(v => new VorhandeneNummer(v.Nummer, v.Belegdatum)).ToList(), datum);
    }

    /// <summary>
    /// Übernimmt einen Vorschlag. Hat sich die Nummernlage seit dem Anzeigen geändert,
    /// wird nicht angewendet, sondern eine Geschäftsregel-Ausnahme geworfen.
    /// </summary>
    public static async Task AnwendenAsync(
        GewerbeDbContext ctx, DateOnly datum, NummernfolgeVorschlag gewaehlt, bool altesFormat, CancellationToken ct)
    {
        // The range is tracked here, unlike in the check-only overload, so the changes made below
        // are written by SaveChangesAsync.
        var kreis = await ctx.Nummernkreise.SingleAsync(n => n.Schluessel == "Rechnung", ct);

        var aktuell = await PruefeAsync(ctx, kreis, datum, ct);

        if (aktuell is null) return; // kein Vorschlag – nichts zu übernehmen

        // Guards against a stale proposal: if another invoice was numbered between display and
        // apply, LetzteNummer no longer matches and nothing is changed.
        if (aktuell.Jahr != gewaehlt.Jahr || aktuell.LetzteNummer != gewaehlt.LetzteNummer)
            throw new GeschaeftsregelException(
                "Die Rechnungsnummern haben sich inzwischen geändert. Bitte noch einmal versuchen.");

        if (altesFormat)
        {
            if (!aktuell.AltesFormatMoeglich)
                throw new GeschaeftsregelException(
                    "Im bisherigen Format kann nicht weitergezählt werden – in diesem Jahr gibt es " +
                    "schon eigene Rechnungsnummern.");

            // Uses the freshly computed pattern and numbers, not those carried in gewaehlt. The
            // guard above only ensured that year and last number agree.
            kreis.UebernehmeFormat(aktuell.AltesMuster, aktuell.Jahr, aktuell.LetzteNummer);
        }
        else
        {
            kreis.Fortsetzen(aktuell.Jahr, aktuell.LetzteNummer);
        }

        await ctx.SaveChangesAsync(ct);
    }
}
