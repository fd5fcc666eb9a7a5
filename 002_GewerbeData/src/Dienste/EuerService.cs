/*
 * Collects one year's cash-basis profit data from the database and turns it into a computed
 * result, a uniform row list and several export files. Each public method opens its own
 * short-lived context from the factory and reads without tracking, so the export methods simply
 * call BerechneAsync, BuchungslisteAsync, PaketDateienAsync and DatevAsync rather than sharing a
 * context. In the row list and the package, income comes from the year's payments on finalized
 * outgoing invoices, and bookings are the non-cancelled ones that Relevant selects.
 * ZipExportierenAsync combines the PDF, the CSV, an optional DATEV file, a contents text and the
 * archived files into one archive.
 */
using System.IO.Compression;
using System.Text;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Protokoll;
using Gewerbe.Core.Profil;
using Gewerbe.Core.Allgemein;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Datenzugriff für die EÜR: Berechnung, Buchungsliste und die Exporte (PDF, CSV, DATEV, Steuerberaterpaket).</summary>
public sealed class EuerService(IDbContextFactory<GewerbeDbContext> fabrik, IBerichtPdfErzeuger berichte, ArchivService archiv, IUhr uhr)
{
    /// <summary>Die Jahre mit Zahlungen oder Buchungen, dazu das laufende Jahr.</summary>
    public async Task<IReadOnlyList<int>> JahreAsync(CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // The current year is always included, so the result is never empty even without any data.
        var jahre = new HashSet<int> { uhr.Heute.Year };
        // Only the date columns are loaded; the set drops duplicate years.
        foreach (var d in await ctx.Zahlungen.AsNoTracking().Select(z => z.Datum).ToListAsync(ct))
            jahre.Add(d.Year);
        foreach (var d in await ctx.Buchungen.AsNoTracking().Select(b => b.Belegdatum).ToListAsync(ct))
            jahre.Add(d.Year);
        return jahre.OrderByDescending(j => j).ToList();
    }

    public async Task<EuerErgebnis> BerechneAsync(int jahr, CancellationToken ct = default)
    {
        // LadeAsync returns payments and bookings of every year; the year is handed to
        // EuerBerechnung.Berechne along with them.
        var (zahlungen, buchungen, kleinunternehmer) = await LadeAsync(ct);
        return EuerBerechnung.Berechne(jahr, zahlungen, buchungen, kleinunternehmer);
    }

    /// <summary>Alle gebuchten Vorgänge des Jahres als einheitliche Liste.</summary>
    public async Task<IReadOnlyList<EuerBuchungszeile>> BuchungslisteAsync(int jahr, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var zeilen = new List<EuerBuchungszeile>();

        // Each payment in the year becomes its own income row, dated and valued by the payment
        // rather than by the invoice total.
        var rechnungen = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.Typ == BelegTyp.Rechnung && b.Festgeschrieben).ToListAsync(ct);
        // A missing customer id yields an empty partner name instead of an exception.
        var kunden = await ctx.Kunden.AsNoTracking().ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
        foreach (var r in rechnungen)
            foreach (var z in r.Zahlungen.Where(z => z.Datum.Year == jahr))
                zeilen.Add(new EuerBuchungszeile(z.Datum, "Einnahme", r.Nummer ?? "",
                    kunden.GetValueOrDefault(r.KundeId, ""), "Zahlung zu Rechnung " + r.Nummer, "Zahlungseingang Rechnung",
                    r.IstKleinunternehmer ? "Betriebseinnahmen als umsatzsteuerlicher Kleinunternehmer" : "Umsatzsteuerpflichtige Betriebseinnahmen (netto)",
                    z.Betrag, z.Datum, r.Nummer + ".pdf"));

        var buchungen = await ctx.Buchungen.AsNoTracking().Where(b => !b.Storniert).ToListAsync(ct);
        // Booking attachments are loaded once and matched to bookings by BezugId in the loop.
        var anlagen = await ctx.Archivdateien.AsNoTracking().Where(a => a.BezugTyp == "Buchung").ToListAsync(ct);
        foreach (var b in buchungen.Where(b => Relevant(b, jahr)))
        {
            var k = b.KategorieInfo;
            // Expenses carry the negated gross amount, so a gross expense of 119 appears as -119
            // and the amounts can be summed directly. A booking without attachments gets an empty
            // file name, which later puts it into the contents list of missing files.
            zeilen.Add(new EuerBuchungszeile(b.Belegdatum, b.Art == BuchungsArt.Ausgabe ? "Ausgabe" : "Einnahme", b.Nummer, b.Partner,
                b.Beschreibung, k.Bezeichnung, k.EuerPosition,
                b.Art == BuchungsArt.Ausgabe ? -b.Brutto : b.Brutto, b.BezahltAm,
                string.Join(", ", anlagen.Where(d => d.BezugId == b.Id).Select(d => d.Dateiname))));
        }
        // Rows sort by payment date, falling back to the document date, then by number.
        return zeilen.OrderBy(z => z.Zahlungsdatum ?? z.Datum).ThenBy(z => z.Nummer).ToList();
    }

    public async Task<byte[]> PdfAsync(int jahr, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // SingleAsync requires exactly one company profile row and throws otherwise.
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        return berichte.EuerUebersicht(await BerechneAsync(jahr, ct), AbsenderDaten.Aus(profil), await BuchungslisteAsync(jahr, ct));
    }

    /// <summary>Der Steuerberaterordner zum Jahr: pro Vorgang die Dateien, die an der EÜR hängen.</summary>
    public async Task<IReadOnlyList<(string Ordner, Archivdatei Datei)>> PaketDateienAsync(int jahr, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var buchungen = await ctx.Buchungen.AsNoTracking().Where(b => !b.Storniert).ToListAsync(ct);
        var buchungIds = buchungen.Where(b => Relevant(b, jahr)).Select(b => b.Id).ToHashSet();
        var rechnungen = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.Festgeschrieben).ToListAsync(ct);
        // Invoices count if dated in the year or paid in it, so an invoice dated in December and
        // paid in January lands in both years' packages.
        var rechnungIds = rechnungen
            .Where(b => Steuerpaket.IstAusgangsrechnung(b.Typ))
            .Where(b => b.Belegdatum.Year == jahr || b.Zahlungen.Any(z => z.Datum.Year == jahr))
            .Select(b => b.Id).ToHashSet();
        var von = new DateOnly(jahr, 1, 1);
        var bis = new DateOnly(jahr, 12, 31);
        // A bank import belongs to the year if any of its transactions falls between the inclusive
        // bounds.
        var importIds = (await ctx.Bankumsaetze.AsNoTracking()
            .Where(u => u.Buchungsdatum >= von && u.Buchungsdatum <= bis)
            .Select(u => u.ImportId).Distinct().ToListAsync(ct)).ToHashSet();

        var ergebnis = new List<(string Ordner, Archivdatei Datei)>();
        // Sorting by file name keeps the numbering of duplicate entry names stable; the first
        // matching branch picks the folder, and files matching none are left out, as are email
        // files attached to invoices.
        foreach (var d in await ctx.Archivdateien.AsNoTracking().OrderBy(a => a.Dateiname).ToListAsync(ct))
        {
            if (d.BezugTyp == "Beleg" && rechnungIds.Contains(d.BezugId) && d.MimeType != "message/rfc822")
                ergebnis.Add(("Ausgangsrechnungen", d));
            else if (d.BezugTyp == "Buchung" && buchungIds.Contains(d.BezugId))
                ergebnis.Add(("Belege", d));
            else if (d.BezugTyp == "Bankimport" && importIds.Contains(d.BezugId))
                ergebnis.Add(("Kontoauszuege", d));
        }
        return ergebnis;
    }

    /// <summary>Die DATEV-Exportdatei zum Jahr.</summary>
    public async Task<byte[]> DatevAsync(int jahr, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        var kunden = await ctx.Kunden.AsNoTracking().ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
        var belege = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen).Include(b => b.Positionen)
            .Where(b => b.Typ == BelegTyp.Rechnung && b.Festgeschrieben).ToListAsync(ct);
        var zahlungen = new List<DatevZahlung>();
        foreach (var r in belege)
        {
            var summen = BelegSummenBerechnung.Berechne(r.Positionen);
            // Each tax rate's share of the gross total: with 119 at 19 % and 107 at 7 %, gross 226
            // gives shares 119/226 and 107/226. A zero gross yields an empty split, avoiding
            // division by zero.
            var steueranteile = summen.Brutto == 0
                ? new List<(decimal SteuerSatz, decimal Anteil)>()
                : summen.SteuerZeilen.Select(z => (SteuerSatz: z.Satz, Anteil: (z.Basis + z.Steuer) / summen.Brutto)).ToList();
            foreach (var z in r.Zahlungen.Where(z => z.Datum.Year == jahr))
                zahlungen.Add(new DatevZahlung(z.Datum, z.Betrag, r.Nummer ?? "", kunden.GetValueOrDefault(r.KundeId, ""),
                    z.Art == Zahlungsart.Bar, r.IstKleinunternehmer, steueranteile));
        }
        // All bookings, cancelled ones included, are passed on together with the year, the
        // profile's small-business flag and its chart of accounts.
        var buchungen = await ctx.Buchungen.AsNoTracking().ToListAsync(ct);
        var zeilen = DatevExport.Buchungen(jahr, zahlungen, buchungen, profil.IstKleinunternehmer, profil.Kontenrahmen);
        return DatevExport.Erzeuge(profil.Datev, jahr, zeilen, uhr.JetztUtc.ToLocalTime(), Environment.UserName);
    }

    public async Task DatevExportierenAsync(int jahr, string ziel, CancellationToken ct = default)
        => await File.WriteAllBytesAsync(ziel, await DatevAsync(jahr, ct), ct);

    public async Task CsvExportierenAsync(int jahr, string ziel, CancellationToken ct = default)
        => await File.WriteAllTextAsync(ziel, Csv(await BuchungslisteAsync(jahr, ct)), new UTF8Encoding(true), ct);

    public async Task ZipExportierenAsync(int jahr, string ziel, CancellationToken ct = default)
    {
        var ergebnis = await BerechneAsync(jahr, ct);
        var zeilen = await BuchungslisteAsync(jahr, ct);
        var dateien = await PaketDateienAsync(jahr, ct);
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);

        var pdf = berichte.EuerUebersicht(ergebnis, AbsenderDaten.Aus(profil), zeilen);
        // The DATEV file is built only when a consultant number is set; otherwise the archive has
        // no DATEV entry and the contents get null for it.
        var exportiereDatev = !string.IsNullOrWhiteSpace(profil.DatevBeraternummer);
        byte[]? datev = exportiereDatev ? await DatevAsync(jahr, ct) : null;
        var inhalt = Steuerpaket.Inhalt(new SteuerpaketAngaben
        {
            Ergebnis = ergebnis,
            Unternehmen = profil.Anzeigename,
            Inhaber = RechtsformRegeln.HatInhaber(profil.Rechtsform) ? profil.InhaberName : "",
            Anschrift = string.Join(", ", new[] { profil.Strasse.Trim(), (profil.Plz + " " + profil.Ort).Trim() }
                .Where(s => s.Length > 0)),
            Steuernummer = profil.Steuernummer,
            Datev = exportiereDatev ? profil.Datev : null,
            Ausgangsrechnungen = dateien.Count(d => d.Ordner == "Ausgangsrechnungen"),
            Belege = dateien.Count(d => d.Ordner == "Belege"),
            Kontoauszuege = dateien.Count(d => d.Ordner == "Kontoauszuege"),
            OhneBelegdatei = [.. zeilen.Where(z => string.IsNullOrWhiteSpace(z.Belegdatei))],
            Erstellt = uhr.JetztUtc.ToLocalTime(),
            Version = typeof(EuerService).Assembly.GetName().Version?.ToString(3) ?? "?"
        });

        // The archive is written to a side file and moved over the target only when complete, so a
        // failed export never replaces an existing archive; a leftover side file from an earlier
        // attempt is removed first.
        var temporaer = ziel + ".tmp";
        if (File.Exists(temporaer)) File.Delete(temporaer);
        // Disposing the archive at the end of this block writes its directory, so the move must
        // come after the block.
        using (var zip = ZipFile.Open(temporaer, ZipArchiveMode.Create))
        {
            async Task Eintrag(string name, byte[] daten)
            {
                await using var s = zip.CreateEntry(name).Open();
                await s.WriteAsync(daten, ct);
            }
            await Eintrag(Steuerpaket.PdfName(jahr), pdf);
            // GetBytes adds no byte order mark, so the preamble is prepended by hand, matching
            // CsvExportierenAsync.
            await Eintrag(Steuerpaket.CsvName(jahr), Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(Csv(zeilen))).ToArray());
            if (datev != null)
                await Eintrag(DatevExport.Dateiname(jahr), datev);
            // Line endings are normalized to CRLF.
            await Eintrag("Inhalt.txt", Encoding.UTF8.GetPreamble().Concat(
                Encoding.UTF8.GetBytes(inhalt.ReplaceLineEndings("\r\n"))).ToArray());

            // Names compare case-insensitively; a second "a.pdf" in a folder becomes "a (2).pdf",
            // a third "a (3).pdf".
            var benutzt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (ordner, datei) in dateien)
            {
                var name = ordner + "/" + datei.Dateiname;
                for (var n = 2; !benutzt.Add(name); n++)
                    name = $"{ordner}/{Path.GetFileNameWithoutExtension(datei.Dateiname)} ({n}){Path.GetExtension(datei.Dateiname)}";
                await Eintrag(name, archiv.Lese(datei));
            }
        }
        // Overwrite is allowed, so an existing archive at the target is replaced.
        File.Move(temporaer, ziel, true);
    }

    private async Task<(List<RechnungsZahlung> Zahlungen, List<Buchung> Buchungen, bool Kleinunternehmer)> LadeAsync(CancellationToken ct)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        var rechnungen = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.Typ == BelegTyp.Rechnung && b.Festgeschrieben).ToListAsync(ct);
        // Payments of all years are flattened, each carrying its invoice's gross and tax totals
        // and small-business flag.
        var zahlungen = rechnungen
            .SelectMany(r => r.Zahlungen.Select(z => new RechnungsZahlung(z.Datum, z.Betrag, r.SummeBrutto,
                r.SummeSteuer, r.IstKleinunternehmer, r.Nummer ?? ""))).ToList();
        var buchungen = await ctx.Buchungen.AsNoTracking().ToListAsync(ct);
        return (zahlungen, buchungen, profil.IstKleinunternehmer);
    }

    /// <summary>Die Buchungsliste als CSV mit Semikolon als Trenner.</summary>
    private static string Csv(IReadOnlyList<EuerBuchungszeile> zeilen)
    {
        // Text fields go through CsvText.Feld; dates and amounts are written directly with the
        // Geld.De format provider.
        static string Feld(string s) => CsvText.Feld(s);
        var de = Geld.De;
        var sb = new StringBuilder();
        sb.AppendLine("Belegdatum;Art;Nummer;Partner;Beschreibung;Kategorie;Bereich Anlage EÜR;Betrag;Zahlungsdatum;Belegdatei");
        // Dates use dd.MM.yyyy, amounts two decimals, and a missing payment date leaves its field
        // empty.
        foreach (var z in zeilen)
            sb.AppendLine(string.Join(';', z.Datum.ToString("dd.MM.yyyy", de), Feld(z.Art), Feld(z.Nummer), Feld(z.Partner),
                Feld(z.Beschreibung), Feld(z.Kategorie), Feld(z.EuerPosition), z.Betrag.ToString("0.00", de),
                z.Zahlungsdatum?.ToString("dd.MM.yyyy", de) ?? "", Feld(z.Belegdatei)));
        return sb.ToString();
    }

    /// <summary>
    /// Immediately deductible items count in the year of payment (outflow for expenses, inflow
    /// otherwise), or the document year if unpaid; assets count in their document year; any other
    /// kind spans from the document year through document year plus useful life, so 2022 with a
    /// life of 3 covers 2022 to 2025, and a missing life counts as 1.
    /// </summary>
    private static bool Relevant(Buchung b, int jahr) => b.KategorieInfo.Abschreibung switch
    {
        Abschreibungsart.Keine => (b.BezahltAm is { } zahlung
            ? (b.Art == BuchungsArt.Ausgabe ? EuerBerechnung.AbflussJahr(b) : EuerBerechnung.ZuflussJahr(b))
            : b.Belegdatum.Year) == jahr,
        Abschreibungsart.Sofort => b.Belegdatum.Year == jahr,
        _ => b.Belegdatum.Year <= jahr && b.Belegdatum.Year + (b.Nutzungsdauer ?? 1) >= jahr,
    };
}
