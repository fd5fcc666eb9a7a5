/*
 * Reads, creates and changes bookkeeping entries along with their receipt files in the archive,
 * and opens a new context from the factory for each piece of database work. Files chosen from disk
 * go through LeseDatei, which checks the extension and size. Analysis tries the e-invoice reader
 * first. If the file is not an e-invoice, it falls back to text recognition and BelegTextAnalyse,
 * using the suppliers of earlier expenses to suggest a category. Creating an entry draws the next
 * number from the "Buchung" number range, adds the entry and its archive rows, and commits them in
 * one transaction. Archive files already written are discarded if this fails. Changes to an
 * existing entry go through AendereAsync.
 */
using Microsoft.EntityFrameworkCore;

using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Protokoll;

namespace Gewerbe.Data.Dienste;

/// <summary>Anlegen, Ändern, Stornieren und Verknüpfen von Buchungen.</summary>
public sealed class BuchungService(
    IDbContextFactory<GewerbeDbContext> fabrik,
    ArchivService archiv,
    IERechnungLeser leser,
    IBerichtPdfErzeuger berichte,
    IUhr uhr,
    ITexterkennung? texterkennung = null,
    Infrastruktur.Tresor? tresor = null)
{
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik = fabrik;
    private readonly ArchivService _archiv = archiv;
    private readonly IERechnungLeser _leser = leser;
    private readonly IBerichtPdfErzeuger _berichte = berichte;
    private readonly IUhr _uhr = uhr;
    /// <summary>
    /// When null, AnalysiereAsync adds no recognised text and makes no text-based suggestion, and
    /// the preview falls back to empty text.
    /// </summary>
    private readonly ITexterkennung? _texterkennung = texterkennung;
    /// <summary>
    /// When set, LeseDatei reads files through it instead of File.ReadAllBytes. A null result still
    /// falls back to reading from disk.
    /// </summary>
    private readonly Infrastruktur.Tresor? _tresor = tresor;

    /// <summary>
    /// Was man an einen Beleg anhängen kann: PDF (z.&#8239;B. eine Quittung),
    /// Bild oder E-Rechnung – einzeln, frei wählbar.
    /// </summary>
    public static readonly string[] Endungen = { ".pdf", ".png", ".jpg", ".jpeg", ".xml" };

    /// <summary>
    /// 25L &lt;&lt; 20 is 25 × 1,048,576 = 26,214,400 bytes, which matches the "max. 25 MB" message
    /// in LeseDatei.
    /// </summary>
    private const long MaxGroesse = 25L << 20;

    // --------- Lesen ---------

public async Task<IReadOnlyList<BuchungListenEintrag>> ListeAsync(int? jahr, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Loads every entry untracked and applies the year filter in memory. The attachment count
        // is fetched for all of these ids.
        var liste = await ctx.Buchungen.AsNoTracking().ToListAsync(ct);
        var ids = liste.Select(b => b.Id).ToList();
        // Counts archive files per entry. Entries without files are absent from the dictionary, so
        // GetValueOrDefault gives them 0.
        var anzahl = await ctx.Archivdateien.AsNoTracking()
            .Where(a => a.BezugTyp == "Buchung" && ids.Contains(a.BezugId))
            .GroupBy(a => a.BezugId).Select(g => new { g.Key, Anzahl = g.Count() })
            .ToDictionaryAsync(x => x.Key, x => x.Anzahl, ct);

        // With jahr null every entry is listed. Otherwise an entry matches by document date or
        // payment date, so one dated in December and paid in January appears under both years. The
        // sort is newest date first, with ties broken by number in descending string order.
        return liste
            .Where(b => jahr is not int j || b.Belegdatum.Year == j || b.BezahltAm?.Year == j)
            .OrderByDescending(b => b.Belegdatum).ThenByDescending(b => b.Nummer)
            .Select(b => new BuchungListenEintrag(
                b.Id, b.Nummer, b.Art, b.Belegdatum,
                b.Partner, b.Beschreibung, b.Kategorie, b.Brutto,
                b.BezahltAm, b.FaelligAm, b.Storniert,
                anzahl.GetValueOrDefault(b.Id), b.IstERechnung, b.Infotext))
            .ToList();
    }

    public async Task<(Buchung Buchung, IReadOnlyList<BelegDatei> Dateien)> LadenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws when the id is unknown. The files come back oldest archived first.
        var b = await ctx.Buchungen.AsNoTracking().SingleAsync(x => x.Id == id, ct);
        var dateien = await ctx.Archivdateien.AsNoTracking()
            .Where(a => a.BezugTyp == "Buchung" && a.BezugId == id)
            .OrderBy(a => a.ArchiviertAm)
            .Select(a => new BelegDatei(a.Id, a.Dateiname, a.MimeType, a.Groesse, a.ArchiviertAm))
            .ToListAsync(ct);
        return (b, dateien);
    }

    public async Task<IReadOnlyList<string>> PartnerAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Distinct runs in the query, so spellings that differ only in case can remain separate.
        // Only the sort afterwards ignores case under the current culture.
        var p = await ctx.Buchungen.AsNoTracking().Select(b => b.Partner).Distinct().ToListAsync(ct);
        return p.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    // --------- Beleg lesen & vorschlagen ---------

    /// <summary>
    /// Liest den Beleg: eine E-Rechnung wird aus dem XML gelesen und ihre Werte
    /// für die Erfassung vorgeschlagen.
    /// </summary>
    public DateiAnalyse Analysiere(string pfad)
    {
        // Throws GeschaeftsregelException for a wrong extension, a missing file or a file over the
        // size limit, before any parsing.
        var inhalt = LeseDatei(pfad);
        var name = Path.GetFileName(pfad);
        // The reader returns null when the content is not an e-invoice. The analysis then carries
        // only the path and name, with no suggestion.
        var e = _leser.Lese(inhalt, name);
        return e == null ? new DateiAnalyse(pfad, name, null, null, null, null)
                         : ERechnungsAnalyse(pfad, name, e, null);
    }

    private DateiAnalyse ERechnungsAnalyse(string pfad, string name, ERechnungDaten e,
        IReadOnlyList<BekannterLieferant>? bekannte)
    {
        // Suggests a category from the seller, the line items and the amounts. Analysiere passes
        // no known suppliers here, and AnalysiereAsync repeats the call with them.
        var erk = Gewerbe.Core.Finanzen.BelegTextAnalyse.KategorieFuer(
            e.Verkaeufer, e.Positionen.Select(p => (p.Bezeichnung, p.Gesamt)),
            e.Brutto, e.Netto, e.UstSatz, bekannte);

        // The date falls back to today from IUhr and the category falls back to "sonstige". The
        // entry is left unpaid with the invoice's due date. The note names the format and adds the
        // formatted IBAN only when the XML has one.
        var vorschlag = new BuchungDaten(
            e.Rechnungsdatum ?? _uhr.Heute,
            e.Verkaeufer,
            e.Rechnungsnummer,
            e.Beschreibung,
            erk.Kategorie ?? "sonstige",
            // Fehlt der Zahlbetrag, gilt der Brutto des XML.
            e.Zahlbetrag != 0 ? e.Zahlbetrag : e.Brutto,
            e.UstSatz,
            null, null, e.FaelligAm, false, null,
            $"E-Rechnung: {e.Format}" + (e.Iban is { } iban
                ? $" · IBAN {Iban.Formatiere(iban)}" : ""));
        return new DateiAnalyse(pfad, name, e, vorschlag, erk, null);
    }

    /// <summary>
    /// Bekannte Lieferanten aus den schon erfassten Ausgaben – Name, letzte
    /// Belegnummern und Kategorien. Stornierte zählen nicht.
    /// </summary>
    private static async Task<IReadOnlyList<BekannterLieferant>> BekannteLieferantenAsync(
        GewerbeDbContext ctx, CancellationToken ct)
    {
        // Fetches only expenses with a non-empty partner. Dropping cancelled entries and
        // whitespace-only names happens in memory below.
        var buchungen = await ctx.Buchungen.AsNoTracking()
            .Where(b => b.Art == BuchungsArt.Ausgabe && b.Partner != "")
            .Select(b => new { b.Partner, b.Belegnummer, b.Kategorie, b.Belegdatum, b.Nummer, b.Storniert })
            .ToListAsync(ct);
        // Groups by trimmed name, ignoring case, so "Muster GmbH " and "muster gmbh" become one
        // supplier.
        return buchungen
            .Where(b => !b.Storniert && !string.IsNullOrWhiteSpace(b.Partner))
            .GroupBy(b => b.Partner.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Select(g =>
            {
                // Newest first, so neueste[0] supplies the display name and the current category.
                // The lists keep up to five non-blank, trimmed document numbers and up to five
                // categories, repeats included.
                var neueste = g.OrderByDescending(b => b.Belegdatum).ThenByDescending(b => b.Nummer).ToList();
                return new BekannterLieferant(
                    neueste[0].Partner.Trim(),
                    neueste.Where(b => !string.IsNullOrWhiteSpace(b.Belegnummer))
                        .Select(b => b.Belegnummer.Trim()).Take(5).ToList(),
                    neueste[0].Kategorie,
                    neueste.Select(b => b.Kategorie).Take(5).ToList());
            })
            .ToList();
    }

    /// <summary>Alles, was der Beleg verrät: lesen und vorschlagen.</summary>
    public async Task<DateiAnalyse> AnalysiereAsync(string pfad, CancellationToken ct = default)
    {
        // Runs the synchronous file read and XML parse on the thread pool.
        var analyse = await Task.Run(() => Analysiere(pfad), ct);
        var e = analyse.ERechnung;

        // For an e-invoice, the first result is replaced by one that also uses known suppliers for
        // the category.
        if (e != null)
        {
            await using (var ctx = await _fabrik.CreateDbContextAsync(ct))
            {
                var bekannte = await BekannteLieferantenAsync(ctx, ct);
                analyse = ERechnungsAnalyse(pfad, analyse.Dateiname, e, bekannte);
            }

            // Text recognition is added only for .pdf paths. An XML e-invoice returns with its
            // suggestion and no text.
            if (_texterkennung == null || !pfad.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                return analyse;
            return analyse with { Text = await _texterkennung.LeseAsync(LeseDatei(pfad), analyse.Dateiname, ct) };
        }

        // Not an e-invoice: recognised text is always attached. A suggestion follows only when
        // that text is not blank.
        if (_texterkennung != null)
        {
            analyse = analyse with { Text = await _texterkennung.LeseAsync(LeseDatei(pfad), analyse.Dateiname, ct) };
            if (!string.IsNullOrWhiteSpace(analyse.Text!.Text))
            {
                await using var ctx = await _fabrik.CreateDbContextAsync(ct);
                // SingleAsync requires exactly one company profile. Its IBAN and display name go
                // into the text analysis, together with the known suppliers.
                var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
                var bekannte = await BekannteLieferantenAsync(ctx, ct);
                var text = analyse.Text!.Text;
                // Regex kann an kaputtem Rechnungstext lange hängen; der Beleg
                // ist dann trotzdem erfasst – nur ohne Vorschlag.
                Gewerbe.Core.Finanzen.BelegErkennung erk;
                try
                {
                    erk = await Task.Run(() => Gewerbe.Core.Finanzen.BelegTextAnalyse.Analysiere(
                        text, _uhr.Heute, profil.Iban, profil.Anzeigename,
                        3, bekannte), ct);
                }
                catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
                {
                    return analyse;
                }
                // No suggestion is made when no field was recognised, so the caller gets the text
                // alone.
                if (erk.ErkannteFelder.Count != 0)
                {
                    // A recognised payment method makes the entry paid, on the recognised date or
                    // else today, and drops the due date. Otherwise it stays unpaid with any
                    // recognised due date. The defaults are 0 gross and 19 % VAT. Without a
                    // supplier, the description comes from the file name: "scan_0412.pdf" gives
                    // "scan_0412".
                    var vorschlag = new BuchungDaten(
                        erk.Datum ?? _uhr.Heute,
                        erk.Lieferant ?? "",
                        erk.Rechnungsnummer,
                        erk.Lieferant is null ? Path.GetFileNameWithoutExtension(pfad) : $"Rechnung {erk.Lieferant}",
                        erk.Kategorie ?? "sonstige",
                        erk.Brutto ?? 0m,
                        erk.UstSatz ?? 19m,
                        erk.BezahltPer is null ? null : erk.BezahltAm ?? _uhr.Heute,
                        erk.BezahltPer,
                        erk.BezahltPer is null ? erk.FaelligAm : null,
                        false,
                        null,
                        "Per Texterkennung vorausgefüllt (" + string.Join(", ", erk.ErkannteFelder) + ") – bitte prüfen." +
                            (erk.Iban is { } iban ? $" IBAN {Iban.Formatiere(iban)}" : ""));
                    analyse = analyse with { Vorschlag = vorschlag, Erkennung = erk };
                }
            }
        }

        return analyse;
    }

    /// <summary>
    /// Vorhandene Buchungen, die auf denselben Beleg hindeuten – nach gleicher
    /// Beleg-Datei im Archiv und den Angaben der Buchung.
    /// </summary>
    public async Task<IReadOnlyList<Dublette>> DublettenAsync(BuchungsArt art, BuchungDaten daten,
        IReadOnlyList<string>? dateien = null, Guid? ausser = null, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Excludes the entry with id ausser, so an entry being edited does not match itself. With
        // ausser null nothing is excluded. Cancelled entries are dropped in memory.
        var vorhanden = (await ctx.Buchungen.AsNoTracking()
            .Where(b => b.Id != ausser)
            .Select(b => new
            {
                b.Id, b.Nummer, b.Art, b.Belegdatum, b.Partner, b.Belegnummer, b.Brutto, b.Storniert,
            })
            .ToListAsync(ct))
            .Where(b => !b.Storniert)
            .Select(b => new BuchungsVergleich(
                b.Id, b.Nummer, b.Art, b.Belegdatum, b.Partner, b.Belegnummer, b.Brutto))
            .ToList();

        var gleicheDatei = new HashSet<Guid>();
        // Files that no longer exist are skipped. LeseDatei still throws for a wrong extension or
        // an oversized file.
        if (dateien is { Count: > 0 })
        {
            var hashes = new HashSet<string>();
            foreach (var pfad in dateien)
                if (File.Exists(pfad)) hashes.Add(ArchivService.Hash(LeseDatei(pfad)));

            // Collects the ids of entries that already have an archive file with the same hash,
            // whatever its name.
            gleicheDatei.UnionWith(await ctx.Archivdateien.AsNoTracking()
                .Where(a => a.BezugTyp == "Buchung" && hashes.Contains(a.Sha256))
                .Select(a => a.BezugId)
                .ToListAsync(ct));
        }

        // Dubletten.Finde decides from the entry data and the file matches which existing entries
        // are reported.
        return Dubletten.Finde(art, daten.Partner, daten.Belegnummer, daten.Belegdatum,
            daten.Brutto, vorhanden, gleicheDatei);
    }

    // --------- Schreiben ---------

    /// <summary>Legt eine neue Buchung an und übernimmt die mitgegebenen Dateien ins Archiv.</summary>
    public async Task<Guid> AnlegenAsync(BuchungsArt art, BuchungDaten daten,
        IReadOnlyList<string>? dateien = null, string? eRechnungFormat = null,
        CancellationToken ct = default,
        Func<GewerbeDbContext, Buchung, CancellationToken, Task>? imSelbenSchritt = null)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The number draw, the new entry, the archive rows and the callback's changes share one
        // context and one transaction.
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);

        // Dateien, die das Archiv neu anlegt – beim Fehlschlag wieder verwerfen.
        var geschrieben = new List<string>();
        try
        {
            var kreis = await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == "Buchung", ct);
            // Ziehe advances the tracked number range in memory. If anything throws before
            // CommitAsync, the transaction is disposed uncommitted and the counter change is not
            // kept.
            var nummer = kreis.Ziehe(daten.Belegdatum);
            // Guards against a number range that hands out a number already in use, for example
            // after its counter was set back.
            if (await ctx.Buchungen.AnyAsync(b => b.Nummer == nummer, ct))
                throw new GeschaeftsregelException($"Die Belegnummer {nummer} ist bereits vergeben. Bitte den Nummernkreis prüfen.");

            var buchung = new Buchung(nummer, art, daten);
            if (eRechnungFormat is not null) buchung.AlsERechnungMarkieren(eRechnungFormat);
            ctx.Buchungen.Add(buchung);

            // Each file is read and written to the archive right away. Its path is recorded so the
            // catch can remove it again.
            foreach (var pfad in dateien ?? [])
                geschrieben.Add(Archiviere(ctx, buchung, pfad));

            // The callback sees the same context and the unsaved entry, so whatever it adds is
            // saved and committed together with the entry.
            if (imSelbenSchritt != null) await imSelbenSchritt(ctx, buchung, ct);

            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return buchung.Id;
        }
        catch
        {
            // Removes only files this call wrote, then rethrows the original exception.
            foreach (var pfad in geschrieben) _archiv.Verwerfe(pfad);
            throw;
        }
    }

    /// <summary>
    /// These four wrappers each load the entry, apply one domain method of Buchung and save. The
    /// rules for what is allowed live in those methods.
    /// </summary>
    public Task SpeichernAsync(Guid id, BuchungDaten daten, CancellationToken ct = default)
        => AendereAsync(id, b => b.Setze(daten), ct);

    public Task AlsBezahltAsync(Guid id, DateOnly datum, Zahlungsart art, CancellationToken ct = default)
        => AendereAsync(id, b => b.AlsBezahltMarkieren(datum, art), ct);

    public Task StornierenAsync(Guid id, string grund, CancellationToken ct = default)
        => AendereAsync(id, b => b.Stornieren(grund), ct);

    public Task InfotextSpeichernAsync(Guid id, string text, CancellationToken ct = default)
        => AendereAsync(id, b => b.InfotextSetzen(text), ct);

    /// <summary>
    /// Hängt einen weiteren Beleg an eine bestehende Buchung an.
    /// </summary>
    public async Task BelegAnhaengenAsync(Guid id, string pfad, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Loaded with tracking so that Archiviere's archive row is saved with the same context.
        // SingleAsync throws for an unknown id.
        var b = await ctx.Buchungen.SingleAsync(x => x.Id == id, ct);
        if (b.Storniert)
            throw new GeschaeftsregelException("Zu einer stornierten Buchung können keine Belege hinzugefügt werden.");

        // Scheitert das Speichern, wird die schon abgelegte Datei verworfen.
        var geschrieben = Archiviere(ctx, b, pfad);
        try { await ctx.SaveChangesAsync(ct); }
        catch { _archiv.Verwerfe(geschrieben); throw; }
    }

    // --------- Beleg ansehen/erneuern ---------

    /// <summary>Liest den Beleg aus dem Archiv – zum Öffnen und, für eine E-Rechnung, zur Prüfung.</summary>
    public async Task<(byte[] Inhalt, string Name, string Pfad, bool IstPdf)> BelegAnzeigenAsync(
        Guid archivId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var datei = await ctx.Archivdateien.AsNoTracking().SingleAsync(a => a.Id == archivId, ct);
        var inhalt = _archiv.Lese(datei);
        // This path always points to the stored original, even when a readable copy is returned
        // instead.
        var pfad = _archiv.AbsoluterPfad(datei);

        // Eine E-Rechnung als XML zeigt die Anwendung als Lesekopie im PDF-Format.
        if (datei.MimeType == "application/xml")
        {
            // XML that the reader cannot parse falls through and is returned raw, with IstPdf
            // false.
            var e = _leser.Lese(inhalt, datei.Dateiname);
            if (e != null)
                return (_berichte.ERechnungLesekopie(e),
                        Path.ChangeExtension(datei.Dateiname, ".lesekopie.pdf"), pfad, true);
        }
        return (inhalt, datei.Dateiname, pfad, datei.MimeType == "application/pdf");
    }

    /// <summary>
    /// Der Beleg für die Vorschau samt erkanntem Text.
    /// PDF und Bild als sie selbst, die E-Rechnung als Lesekopie.
    /// </summary>
    public Task<BelegAnsicht> VorschauAsync(string pfad,
        Gewerbe.Core.Finanzen.Belegtext? text = null, CancellationToken ct = default) =>
        AnsichtAsync(LeseDatei(pfad), Path.GetFileName(pfad), null, text, ct);

    /// <summary>
    /// Passes no text, so AnsichtAsync runs text recognition on the archived file again.
    /// </summary>
    public async Task<BelegAnsicht> VorschauAsync(Guid archivId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        var datei = await ctx.Archivdateien.AsNoTracking().SingleAsync(a => a.Id == archivId, ct);
        return await AnsichtAsync(_archiv.Lese(datei), datei.Dateiname, _archiv.AbsoluterPfad(datei), null, ct);
    }

    private async Task<BelegAnsicht> AnsichtAsync(byte[] inhalt, string name, string? archivPfad,
        Gewerbe.Core.Finanzen.Belegtext? text, CancellationToken ct)
    {
        // PDF is detected by the leading "%PDF" bytes, and images only by file name extension. A
        // PDF saved as .xml therefore still shows as PDF.
        var istPdf = inhalt.Length > 4 && inhalt[0] == '%' && inhalt[1] == 'P'
                  && inhalt[2] == 'D' && inhalt[3] == 'F';
        var istBild = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                   || name.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase);

        Gewerbe.Core.Finanzen.ERechnungDaten? eRechnung = null;
        // Only content that is neither PDF nor image is tried as an e-invoice, on the thread pool.
        if (!istPdf && !istBild)
            eRechnung = await Task.Run(() => _leser.Lese(inhalt, name), ct);
        if (eRechnung != null)
        {
            inhalt = _berichte.ERechnungLesekopie(eRechnung);
            name = Path.ChangeExtension(name, ".lesekopie.pdf");
            istPdf = true;
            // Text passed in belonged to the original file. Clearing it makes recognition run on
            // the readable copy below.
            text = null;
        }

        // Content that is not PDF, image or readable e-invoice is returned unchanged with empty
        // text.
        if (!istPdf && !istBild)
            return new BelegAnsicht(inhalt, name, false, false, Gewerbe.Core.Finanzen.Belegtext.Leer,
                archivPfad);

        // Keeps text supplied by the caller. Otherwise it recognises text, or uses empty text when
        // no recognition service is present.
        text ??= _texterkennung is null ? Gewerbe.Core.Finanzen.Belegtext.Leer
                              : await _texterkennung.LeseAsync(inhalt, name, ct);
        return new BelegAnsicht(inhalt, name, istPdf, istBild, text, archivPfad);
    }

    /// <summary>
    /// Die E-Rechnung in einem per Pfad gewählten Beleg; null, wenn er
    /// keine E-Rechnung ist.
    /// </summary>
    public Gewerbe.Core.Finanzen.ERechnungDaten? PruefeDatei(string pfad)
        => _leser.Lese(LeseDatei(pfad), Path.GetFileName(pfad));

    /// <summary>
    /// Prüft eine bereits archivierte E-Rechnung auf Lesbarkeit und Plausibilität.
    /// </summary>
    public async Task<Gewerbe.Core.Finanzen.ERechnungDaten?> ERechnungPruefenAsync(Guid id, CancellationToken ct = default)
    {
        // id is the entry's id, not an archive file id. An unknown id simply yields null.
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);

        // An einer Buchung kann E-Rechnung und Ansichtsexemplar hängen – die erste mit
        // lesbarem E-Rechnungs-XML gewinnt.
        foreach (var a in await ctx.Archivdateien.AsNoTracking()
            .Where(a => a.BezugTyp == "Buchung" && a.BezugId == id
                     && (a.MimeType == "application/xml" || a.MimeType == "application/pdf"))
            .OrderBy(a => a.ArchiviertAm)
            .ToListAsync(ct))
        {
            // Candidates are read oldest first, and the first one the reader parses is returned.
            var e = _leser.Lese(_archiv.Lese(a), a.Dateiname);
            if (e != null) return e;
        }
        return null;
    }

    // --------- intern ---------

    /// <summary>Reiht die Datei ins passende Archivjahr ein und hängt sie an die Buchung.</summary>
    private string Archiviere(GewerbeDbContext ctx, Buchung buchung, string pfad)
    {
        var inhalt = LeseDatei(pfad);
        var endung = Path.GetExtension(pfad).ToLowerInvariant();
        // LeseDatei admits only .pdf, .xml, .png, .jpg and .jpeg, so the default branch covers the
        // two JPEG extensions.
        var typ = endung switch
        {
            ".pdf" => "application/pdf",
            ".xml" => "application/xml",
            ".png" => "image/png",
            _ => "image/jpeg",
        };
        var ordner = buchung.Art == BuchungsArt.Ausgabe ? "Ausgaben" : "Einnahmen";
        // Number "B-12" and path "Scan\Quittung.PDF" give "B-12_Quittung.pdf". The extension is
        // lowercased.
        var dateiname = buchung.Nummer + "_" + Path.GetFileNameWithoutExtension(pfad) + endung;
        // The archive year comes from the document date, not from today. Item2 is the written file
        // path that callers discard on failure.
        return _archiv.Speichere(ctx, inhalt, buchung.Belegdatum.Year, ordner,
            dateiname, typ, "Buchung", buchung.Id).Item2;
    }

    private byte[] LeseDatei(string pfad)
    {
        var endung = Path.GetExtension(pfad).ToLowerInvariant();
        // The extension is checked before existence, so a missing file with a wrong extension
        // reports the extension.
        if (!Endungen.Contains(endung))
            throw new GeschaeftsregelException(
                "Bitte einen Beleg als PDF, Bild (PNG/JPG) oder E-Rechnung (XML) wählen.");
        var info = new FileInfo(pfad);
        if (!info.Exists) throw new GeschaeftsregelException($"Die Datei „{pfad}“ wurde nicht gefunden.");
        if (info.Length > MaxGroesse) throw new GeschaeftsregelException("Die Datei ist zu groß (max. 25 MB).");
        return _tresor?.LeseDatei(pfad) ?? File.ReadAllBytes(pfad);
    }

    /// <summary>
    /// Klartext-Pfad eines Archivbelegs für den Betrachter – siehe ArchivService.Klartextpfad.
    /// </summary>
    public async Task<string> KlartextpfadAsync(Guid archivId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws when no archive file has this id.
        var datei = await ctx.Archivdateien.AsNoTracking().SingleAsync(a => a.Id == archivId, ct);
        return _archiv.Klartextpfad(datei);
    }

    private async Task AendereAsync(Guid id, Action<Buchung> aktion, CancellationToken ct)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Loaded with tracking so that SaveChangesAsync writes what the action changed. An
        // exception from the action leaves nothing saved.
        var b = await ctx.Buchungen.SingleAsync(x => x.Id == id, ct);
        aktion(b);
        await ctx.SaveChangesAsync(ct);
    }
}
