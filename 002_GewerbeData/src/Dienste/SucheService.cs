/*
 * Finds records from every business area that match a typed query and returns them in ranked
 * order. SucheAsync parses the query once with Abfrage.Aus and opens its own context from the
 * factory. It then loads each table in full without tracking and lets Abfrage.Bewerte give each
 * record a rank or reject it. The local Fuege keeps only ranked records. Customer names are loaded
 * first into a lookup that all later tables share, both for subtitles and as searchable text. The
 * collected hits are sorted by rank and cut to max, and Text builds the subtitles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Fahrten;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Termine;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Eine Fundstelle in irgendeinem Teil des Systems.</summary>
public sealed record Suchtreffer(
    TrefferArt Art,
    Guid Id,
    string Titel,
    string Untertitel,
    DateOnly? Datum,
    decimal? Betrag,
    int Rang,
    Guid? BezugId = null);

/// <summary>
/// Durchsucht alle Datensätze. Bleibt klein genug, um sie bei jedem Aufruf
/// komplett zu lesen: eine Handwerkersoftware hat bei den üblichen Laufzeiten
/// von Jahren einige Tausend Buchungen, nicht Millionen.
///
/// Der Vorteil ist, dass die Eigenheiten von SQLite hier keine Rolle spielen.
/// Groß-/Kleinschreibung, Umlaute und dass für die Volltextsuche eine eigene
/// Indexstruktur nötig wäre, erledigt der Vergleich im Speicher einmal sauber.
/// </summary>
public sealed class SucheService(IDbContextFactory<GewerbeDbContext> fabrik)
{
    /// <summary>Kürzeste Eingabe, für die gesucht wird.</summary>
    public const int MindestLaenge = 2;

    /// <summary>Sucht über alle Datensätze.</summary>
    public async Task<IReadOnlyList<Suchtreffer>> SucheAsync(
        string text, int max = 40, CancellationToken ct = default)
    {
        // Input shorter than MindestLaenge after trimming, such as null, blank or a single letter,
        // yields null here and so an empty list before any database access.
        var abfrage = Abfrage.Aus(text);
        if (abfrage == null) return [];

        // Each call gets its own context and disposes it on return; the records are only read, so
        // every query below uses AsNoTracking.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var treffer = new List<Suchtreffer>();

        // Kundennamen, damit ein Beleg seine Person zeigt.
        var kunden = await ctx.Kunden.AsNoTracking().ToListAsync(ct);
        // Customers are loaded before the other tables because this lookup feeds Name, which
        // supplies subtitles and a searchable field for every later table; a document of customer
        // "Meier" is found by typing that name.
        var name = kunden.ToDictionary(k => k.Id, k => k.Anzeigename);
        // Returns an empty string for a null or unknown customer id; Text and Bewerte both drop it
        // as blank.
        string Name(Guid? id) => id is { } i && name.TryGetValue(i, out var n) ? n : "";
        // Fuege is the only point where hits are collected: Bewerte returns null for a record that
        // does not match, and such a record is never added.
        void Fuege(TrefferArt art, Guid id, string titel, string untertitel,
                   DateOnly? datum, decimal? betrag, int? rang, Guid? bezug = null)
        {
            if (rang is { } r)
                treffer.Add(new Suchtreffer(art, id, titel, untertitel, datum, betrag, r, bezug));
        }

        foreach (var k in kunden)
            Fuege(TrefferArt.Kunde, k.Id, k.Anzeigename,
                Text(k.Kundennummer, k.Ort, k.Email),
                null, null,
                abfrage.Bewerte(k.Kundennummer, null,
                    k.Kundennummer, k.Anzeigename, k.Vorname, k.Nachname,
                    k.Ort, k.Strasse, k.Email, k.Telefon, k.BisherigeKundennummer));

        foreach (var b in await ctx.Belege.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Beleg, b.Id, $"{b.Bezeichnung} {b.Anzeigenummer}",
                Text(Name(b.KundeId), b.Betreff), b.Belegdatum, b.SummeBrutto,
                abfrage.Bewerte(b.Nummer, b.SummeBrutto,
                    b.Nummer, b.Bezeichnung, b.Betreff, b.KundenReferenz, Name(b.KundeId)));

        // Expenses are shown with a negative amount, while ranking compares the unsigned Brutto,
        // so typing 120 finds an income or an expense of 120. Partner moves into the subtitle only
        // when Infotext has taken the title, so it never appears twice.
        foreach (var p in await ctx.Buchungen.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Ausgabe, p.Id, p.Infotext ?? p.Partner,
                Text(p.Infotext == null ? null : p.Partner, p.Beschreibung, p.Nummer),
                p.Belegdatum, p.Art == BuchungsArt.Ausgabe ? -p.Brutto : p.Brutto,
                abfrage.Bewerte(p.Nummer, p.Brutto,
                    p.Nummer, p.Partner, p.Beschreibung, p.Infotext, p.Belegnummer, p.Notiz,
                    p.KategorieInfo.Bezeichnung));

        foreach (var f in await ctx.Anliegen.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Anliegen, f.Id, f.Titel,
                Text(f.Nummer, Name(f.KundeId)), f.EingangAm, null,
                abfrage.Bewerte(f.Nummer, null,
                    f.Nummer, f.Titel, f.Beschreibung, f.Notiz, Name(f.KundeId)));

        foreach (var a in await ctx.Arbeitseintraege.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Arbeit, a.Id, a.Taetigkeit,
                Text(Name(a.KundeId), Geld.FormatMenge(a.Stunden) + " h"), a.Datum, null,
                abfrage.Bewerte(null, null, a.Taetigkeit, a.Beschreibung, Name(a.KundeId)));

        foreach (var r in await ctx.WiederkehrendeRechnungen.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Vertrag, r.Id, r.Bezeichnung,
                Text(Name(r.KundeId), r.Aktiv ? "aktiv" : "beendet"), null, null,
                abfrage.Bewerte(null, null, r.Bezeichnung, r.Betreff, Name(r.KundeId)));

        // A trip without a destination takes its title from its kind via Fahrtenbuchrechnung.Text.
        foreach (var fahrt in await ctx.Fahrten.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Fahrt, fahrt.Id,
                string.IsNullOrWhiteSpace(fahrt.Ziel) ? Fahrtenbuchrechnung.Text(fahrt.Art) : fahrt.Ziel,
                Text(fahrt.Zweck, Geld.FormatMenge(fahrt.Kilometer) + " km"),
                fahrt.Datum, null,
                abfrage.Bewerte(null, null,
                    fahrt.Start, fahrt.Ziel, fahrt.Zweck, fahrt.Notiz, Name(fahrt.KundeId)));

        // Reminders pass their invoice id as BezugId.
        foreach (var m in await ctx.Mahnungen.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Mahnung, m.Id, $"{m.Bezeichnung} {m.Nummer}",
                Name(m.KundeId), m.Datum, m.Gesamt,
                abfrage.Bewerte(m.Nummer, m.Gesamt, m.Nummer, m.Bezeichnung, Name(m.KundeId)),
                bezug: m.RechnungId);

        // The fixed word "Leistungsnachweis" is one of the fields, so typing that word lists every
        // service record.
        foreach (var ln in await ctx.Leistungsnachweise.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Leistungsnachweis, ln.Id, $"Leistungsnachweis {ln.Nummer}",
                Name(ln.KundeId), ln.Datum, null,
                abfrage.Bewerte(ln.Nummer, null,
                    ln.Nummer, "Leistungsnachweis", ln.Bemerkung, Name(ln.KundeId)));

        foreach (var t in await ctx.Termine.AsNoTracking().ToListAsync(ct))
            Fuege(TrefferArt.Termin, t.Id, t.Titel,
                Text(Name(t.KundeId), t.Erledigt ? "erledigt" : null), t.Datum, null,
                abfrage.Bewerte(null, null, t.Titel, t.Notiz, Name(t.KundeId)));

        // Manuell eingetragene Ereignisse, also das Kundenjournal. Ohne wäre ein
        // Telefonat, das man am Kunden festgehalten hat, unauffindbar.
        // Der Treffer trägt die Kunden-Id, das Ereignis steht im Bezug.
        foreach (var ereignis in await ctx.Ereignisse.AsNoTracking()
                     .Where(e => e.ManuellErfasst).ToListAsync(ct))
            Fuege(TrefferArt.Notiz, ereignis.KundeId, ereignis.Titel,
                Text(Name(ereignis.KundeId), ereignis.Details),
                DateOnly.FromDateTime(ereignis.Zeitpunkt.ToLocalTime()), null,
                abfrage.Bewerte(null, null, ereignis.Titel, ereignis.Details, Name(ereignis.KundeId)),
                bezug: ereignis.Id);

        // Best rank comes first; within a rank, customers precede other kinds, then newer dates,
        // then titles ignoring case. Undated hits count as DateOnly.MinValue and so come last.
        // Take(max) applies only after the full sort.
        return treffer
            .OrderBy(t => t.Rang)
            .ThenBy(t => t.Art == TrefferArt.Kunde ? 0 : 1)
            .ThenByDescending(t => t.Datum ?? DateOnly.MinValue)
            .ThenBy(t => t.Titel, StringComparer.CurrentCultureIgnoreCase)
            .Take(max)
            .ToList();
    }

    /// <summary>
    /// Die eingegebene Suche, einmal in Wörter zerlegt und, wenn sie wie ein
    /// Betrag aussieht, zusätzlich als Betrag gelesen.
    /// </summary>
    private sealed class Abfrage
    {
        /// <summary>Groß-/Kleinschreibung und Akzente ignorieren.</summary>
        private const CompareOptions Optionen = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

        private Abfrage(string roh, string[] woerter, decimal? betrag)
        {
            Roh = roh;
            Woerter = woerter;
            Betrag = betrag;
        }

        /// <summary>Der eingetippte Text in voller Länge (Groß-/Kleinschreibung bleibt).</summary>
        public string Roh { get; }

        /// <summary>Die durch Leerzeichen getrennten Wörter der Suche.</summary>
        public string[] Woerter { get; }

        /// <summary>Betrag in der Suche, wenn sie wie ein Betrag aussieht.</summary>
        public decimal? Betrag { get; }

        /// <summary>
        /// Zerlegt die Eingabe in Wörter und liest sie, wenn möglich, als Betrag.
        /// </summary>
        public static Abfrage Aus(string text)
        {
            // A null text is treated as empty.
            var roh = (text ?? "").Trim();
            if (roh.Length < MindestLaenge) return null;

            // Only spaces split words, so "Meier,Köln" stays one word.
            var woerter = roh.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            // For reading an amount, euro signs, "EUR" in any case and all spaces are removed, so
            // "1 250 €" becomes "1250".
            var zahl = roh.Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
                .Replace(" ", "").Trim();

            // Ein einzelner Punkt mit ein oder zwei Stellen dahinter ist ein Dezimalpunkt.
            var punktAlsKomma = !zahl.Contains(',') && zahl.Count(c => c == '.') == 1;
            // For example, "12.5" has one dot with one digit after it and becomes "12,5", while
            // "1.250" has three digits after the dot and is passed on unchanged.
            if (punktAlsKomma)
            {
                // Counts the digits after the dot: for "12.50", length 5 minus index 2 minus 1
                // gives 2.
                var nachkomma = zahl.Length - zahl.LastIndexOf('.') - 1;
                punktAlsKomma = nachkomma is 1 or 2;
            }
            if (punktAlsKomma)
                zahl = zahl.Replace('.', ',');

            // Only text made solely of digits, commas, dots and minus signs, with at least one
            // digit, can count as an amount. Zero is rejected and the sign is dropped, so "-12,50"
            // and "12,50" both give 12.50. Text such as "Meier" or a lone "-" gives no amount.
            decimal? d = zahl.Any(char.IsDigit)
                         && zahl.All(c => char.IsDigit(c) || c is ',' or '-' or '.')
                         && decimal.TryParse(zahl, NumberStyles.Number, Geld.De, out var b)
                         && b != 0
                ? Math.Abs(b)
                : null;

            return new Abfrage(roh, woerter, d);
        }

        /// <summary>
        /// Rangfolge der Treffer: 0 Nummer genau, 1 Betrag oder Nummeranfang,
        /// 2 ein Feld beginnt mit dem ersten Wort, 3 alle Wörter irgendwo.
        /// </summary>
        public int? Bewerte(string nummer, decimal? betrag, params string[] felder)
        {
            // Rank 0 means the record number equals the whole query, ignoring case and accents;
            // the words are not checked in that case.
            if (!string.IsNullOrEmpty(nummer)
                && Vergleich.Compare(nummer, Roh, Optionen) == 0) return 0;
            // Rank 1 by amount compares both values unsigned and accepts a difference under half a
            // cent. This holds even when no field contains the query words.
            if (Betrag is { } b && betrag is { } e
                && Math.Abs(Math.Abs(e) - b) < 0.005m) return 1;

            // After blank fields are dropped, a record with no text left cannot match by words and
            // is rejected.
            var gefuellt = felder.Where(f => !string.IsNullOrWhiteSpace(f)).ToList();
            if (gefuellt.Count == 0) return null;

            // Was zu einem Betrag passt, wurde eben schon eingeordnet (Rang 1).
            // Des Übrigen muss jedes Wort irgendwo auftauchen.
            foreach (var w in Woerter)
                if (!gefuellt.Any(f => Vergleich.IndexOf(f, w, Optionen) >= 0)) return null;

            // Reached only when every word was found. A number that starts with the query, as
            // "RE-2024-0012" does for "RE-20", ranks 1.
            if (!string.IsNullOrEmpty(nummer) && Vergleich.IsPrefix(nummer, Roh, Optionen))
                return 1;

            // The trimmed query starts with a non-space character, so Woerter has at least one
            // entry. Rank 2 applies when a field starts with the first word, as "Meier Bau" does
            // for "Mei"; otherwise the rank is 3.
            return gefuellt.Any(f => Vergleich.IsPrefix(f, Woerter[0], Optionen)) ? 2 : 3;
        }

        /// <summary>
        /// German culture rules are used whatever the machine's current culture is, together with
        /// Optionen in every comparison.
        /// </summary>
        private static readonly System.Globalization.CompareInfo Vergleich =
            System.Globalization.CultureInfo.GetCultureInfo("de-DE").CompareInfo;
    }

    /// <summary>
    /// Joins the non-blank parts, each trimmed, with " · "; Text(null, "Köln", " ") gives "Köln",
    /// and all-blank input gives an empty string.
    /// </summary>
    private static string Text(params string[] teile)
        => string.Join(" · ", teile.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()));
}

/// <summary>Woher ein Treffer der globalen Suche stammt.</summary>
public enum TrefferArt { Kunde, Beleg, Ausgabe, Anliegen, Arbeit, Vertrag, Fahrt, Mahnung, Leistungsnachweis, Termin, Notiz }
