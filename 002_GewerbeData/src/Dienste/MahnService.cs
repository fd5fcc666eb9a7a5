/*
 * Runs the reminder workflow for issued invoices: suggestions, a preview with its figures, a
 * preview PDF, creating one reminder or a batch, reading back the archived PDF, and keeping the
 * base interest rates. Each public method opens its own database context from the factory and
 * disposes it in a finally block. LadeAsync gathers the invoice, the customer, the earlier
 * reminders, the profile and all base rates for a single invoice, and these feed
 * Mahnwesen.Berechne. ErstellenAsync and StapelErstellenAsync run ErstelleAsync inside one
 * transaction and share a list of archived file names with it, so those files can be discarded
 * when anything throws.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace Gewerbe.Data.Dienste;

/// <summary>Mahnwesen: Vorschläge, Vorschau, Erstellung und Archivierung von Mahnungen, Verzugszinsen und Pauschale
/// sowie die Pflege der Basiszinssätze. <see cref="ListeAsync"/> je Rechnung oder gesamt, dazu
/// <see cref="VorschlaegeAsync"/> für fällige Mahnungen.</summary>
public sealed class MahnService(IDbContextFactory<GewerbeDbContext> fabrik, IBelegPdfErzeuger pdfErzeuger, ArchivService archiv,
    ProfilService profilService, IUhr uhr)
{
    /// <summary>Mahnvorschläge zu gestellten Rechnungen, ermittelt aus den bisherigen Mahnungen und den Mahnregeln
    /// des Firmenprofils zum heutigen Tag.</summary>
    /// <param name="ct">Abbruch.</param>
    public async Task<IReadOnlyList<MahnVorschlag>> VorschlaegeAsync(CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            // SingleAsync throws if there is no company profile or more than one, so the reminder
            // rules always come from exactly one profile row.
            Firmenprofil profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
            // Payments are loaded with each open invoice so that Mahnwesen.Vorschlaege has them in
            // memory; only issued invoices count, not drafts or paid ones.
            List<Beleg> offen = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen)
                .Where(b => b.Typ == BelegTyp.Rechnung && b.Status == BelegStatus.Offen).ToListAsync(ct);
            Dictionary<Guid, string> kunden = await ctx.Kunden.AsNoTracking().ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
            List<Mahnung> mahnungen = await ctx.Mahnungen.AsNoTracking().ToListAsync(ct);
            // A customer id missing from the lookup shows as "?" and does not fail; the
            // suggestions are computed in memory against the clock's current day.
            return Mahnwesen.Vorschlaege(offen.Select(r => (Rechnung: r, Kundenname: kunden.GetValueOrDefault(r.KundeId, "?"))), mahnungen, profil.Mahnregeln, uhr.Heute);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Mahnungliste: jede Mahnung mit Rechnung, Stufe, Datum und neuer Frist — das Mahnen ist sonst an keiner Stelle
    /// sichtbar. Die Rechnungsnummer stammt aus einer zweiten Abfrage.</summary>
    /// <param name="rechnungId">Nur die Mahnungen dieser Rechnung; <c>null</c> alle.</param>
    /// <param name="ct">Abbruch.</param>
    public async Task<IReadOnlyList<MahnungListenEintrag>> ListeAsync(Guid? rechnungId = null, CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            // With rechnungId null the first condition is true for every row, so all reminders are
            // returned; otherwise only those of that invoice.
            List<Mahnung> mahnungen = await ctx.Mahnungen.AsNoTracking()
                .Where(m => rechnungId == null || m.RechnungId == rechnungId).ToListAsync(ct);
            // The second query is limited to the distinct invoice ids of the reminders found. A
            // reminder whose id matches no invoice-type document gets "?" as its number.
            Dictionary<Guid, Beleg> rechnungen = await ctx.Belege.AsNoTracking()
                .Where(b => b.Typ == BelegTyp.Rechnung && mahnungen.Select(m => m.RechnungId).Distinct().Contains(b.Id))
                .ToDictionaryAsync(b => b.Id, ct);
            Dictionary<Guid, string> kunden = await ctx.Kunden.AsNoTracking().ToDictionaryAsync(k => k.Id, k => k.Anzeigename, ct);
            // The paid flag is true only when the invoice was found and has status Bezahlt.
            // Sorting is newest date first, and within one date by number descending as a string
            // comparison.
            return mahnungen.Select(m => new MahnungListenEintrag(m.Id, m.Nummer, m.RechnungId, rechnungen.GetValueOrDefault(m.RechnungId)?.Nummer ?? "?",
                    m.KundeId, kunden.GetValueOrDefault(m.KundeId, "?"), m.Stufe, m.Datum, m.NeueFrist, m.Gesamt,
                    rechnungen.GetValueOrDefault(m.RechnungId)?.Status == BelegStatus.Offen))
                .OrderByDescending(m => m.Datum).ThenByDescending(m => m.Nummer).ToList();
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Vorschau: Stufe, Gebühren und Zinsen. <paramref name="stufe"/> <c>null</c>: die nächste
    /// der Kette. Der Standardwortlaut folgt der Stufe.</summary>
    public async Task<MahnVorschau> BerechneAsync(Guid rechnungId, int? stufe, bool mitZinsen, bool mitPauschale,
        CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            (Beleg rechnung, Kunde kunde, List<Mahnung> bisher, Firmenprofil profil, List<(DateOnly Seit, decimal Satz)> zinsen) =
                await LadeAsync(ctx, rechnungId, ct);
            // Without an explicit stage the next one is derived: no earlier reminders gives 0, a
            // highest stage of 1 gives 2, and a highest stage of 2 gives 3, which the cap brings
            // back to 2. The last stage therefore repeats. An explicit stage is passed through
            // unchanged.
            int naechste = stufe ?? Math.Min(Mahnwesen.HoechsteStufe, bisher.Count == 0 ? 0 : bisher.Max(m => m.Stufe) + 1);
            MahnBerechnung berechnung = Mahnwesen.Berechne(rechnung, bisher, kunde.Typ, profil.Mahnregeln, zinsen, uhr.Heute, naechste, mitZinsen, mitPauschale);
            // A missing invoice number becomes an empty string, and a missing due date falls back
            // to the document date, so the default wording always gets both dates.
            string text = Mahnwesen.StandardText(berechnung.Stufe, rechnung.Nummer ?? "", rechnung.Belegdatum, rechnung.FaelligAm ?? rechnung.Belegdatum, berechnung.NeueFrist);
            return new MahnVorschau(berechnung, text, kunde.Typ, rechnung.Nummer ?? "", kunde.Anzeigename);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Vorschau-PDF mit dem im Formular geänderten Text, Zinsen und Pauschale, noch ohne Nummer;
    /// nichts geschrieben.</summary>
    public async Task<(byte[] Dateiinhalt, string Dateiname)> VorschauPdfAsync(Guid rechnungId, int stufe, bool mitZinsen, bool mitPauschale, string text,
        CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            (Beleg rechnung, Kunde kunde, List<Mahnung> bisher, Firmenprofil profil, List<(DateOnly Seit, decimal Satz)> zinsen) =
                await LadeAsync(ctx, rechnungId, ct);
            MahnBerechnung berechnung = Mahnwesen.Berechne(rechnung, bisher, kunde.Typ, profil.Mahnregeln, zinsen, uhr.Heute, stufe,
                mitZinsen, mitPauschale);
            // The reminder number and the sender data are null because nothing is stored here; the
            // context is never saved, so only the PDF bytes and the file name come back.
            BelegDruckModell modell = MahnungDruckModellFabrik.Erzeuge(null, berechnung, text, rechnung, kunde, profil, profilService.LogoLaden(profil), null);
            return (pdfErzeuger.Erzeuge(modell), modell.Dateiname);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Mahnung erstellen — eine Transaktion für Zeile, Nummer und Archiv; scheitert sie, werden die
    /// geschriebenen Archivdateien verworfen. Mit <paramref name="text"/> <c>null</c> den Standardwortlaut.</summary>
    public async Task<Guid> ErstellenAsync(Guid rechnungId, int stufe, bool mitZinsen, bool mitPauschale, string? text = null, CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            // The transaction starts before ErstelleAsync, so the drawn number, the reminder row
            // and the archive record either all commit or are all rolled back.
            IDbContextTransaction tx = await ctx.Database.BeginTransactionAsync(ct);
            // ErstelleAsync adds each archived file's path as soon as the file is written. If
            // anything throws later, including the commit, the catch discards each listed file and
            // rethrows, and disposing the uncommitted transaction rolls the rows back.
            List<string> geschrieben = [];
            try
            {
                (Guid id, _) = await ErstelleAsync(ctx, rechnungId, stufe, mitZinsen, mitPauschale, text, geschrieben, ct);
                await tx.CommitAsync(ct);
                return id;
            }
            catch { foreach (string pfad in geschrieben) archiv.Verwerfe(pfad); throw; }
            finally { await tx.DisposeAsync(); }
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Sammelweg: je Rechnung die nächste Stufe der Kette mit dem Standardwortlaut. Eine Transaktion für
    /// alles oder nichts; die Einzel-PDFs werden zu einem Gesamt-PDF zusammengefügt.</summary>
    /// <param name="rechnungIds">Gemahnt werden soll je Rechnung — Duplikate fallen weg.</param>
    /// <param name="mitZinsen">Verzugszinsen an wie der Einzelweg.</param>
    /// <param name="mitPauschale">Pauschale an wie der Einzelweg.</param>
    /// <param name="ct">Abbruch.</param>
    public async Task<(IReadOnlyList<Guid> Ids, byte[] Pdf)> StapelErstellenAsync(IReadOnlyCollection<Guid> rechnungIds,
        bool mitZinsen, bool mitPauschale, CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            IDbContextTransaction tx = await ctx.Database.BeginTransactionAsync(ct);
            List<string> geschrieben = [];
            List<Guid> ids = [];
            List<byte[]> pdfs = [];
            try
            {
                // Duplicate ids are removed first. Each invoice gets its next stage and the
                // default wording, and every ErstelleAsync call saves inside the same open
                // transaction, so a later invoice in the loop sees what the earlier ones saved. A
                // failure on any invoice undoes the whole batch and discards all files written so
                // far.
                foreach (Guid rechnungId in rechnungIds.Distinct())
                {
                    (Guid id, byte[] pdf) = await ErstelleAsync(ctx, rechnungId, null, mitZinsen, mitPauschale, null, geschrieben, ct);
                    ids.Add(id);
                    pdfs.Add(pdf);
                }
                // An empty id collection creates nothing and returns an empty byte array without
                // calling the merge.
                byte[] gesamt = pdfs.Count == 0 ? [] : pdfErzeuger.Zusammenfuegen(pdfs);
                await tx.CommitAsync(ct);
                return (ids, gesamt);
            }
            catch { foreach (string pfad in geschrieben) archiv.Verwerfe(pfad); throw; }
            finally { await tx.DisposeAsync(); }
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Einzelne Mahnung je Rechnung im Kontext und in der Transaktion des Aufrufers: mit
    /// <paramref name="stufe"/> <c>null</c> die nächste der Kette, <paramref name="text"/> <c>null</c> Standardwortlaut.
    /// Nummer aus dem Nummernkreis, PDF erzeugt und archiviert; der Pfad der Datei landet in <paramref name="geschrieben"/>.</summary>
    private async Task<(Guid Id, byte[] Pdf)> ErstelleAsync(GewerbeDbContext ctx, Guid rechnungId, int? stufe, bool mitZinsen,
        bool mitPauschale, string? text, List<string> geschrieben, CancellationToken ct)
    {
        (Beleg rechnung, Kunde kunde, List<Mahnung> bisher, Firmenprofil profil, List<(DateOnly Seit, decimal Satz)> zinsen) =
            await LadeAsync(ctx, rechnungId, ct);

        // Same stage rule as the preview: 0 for the first reminder, then one higher, capped at 2.
        int naechsteStufe = stufe ?? Math.Min(Mahnwesen.HoechsteStufe, bisher.Count == 0 ? 0 : bisher.Max(m => m.Stufe) + 1);
        // The same stage cannot be created twice on one day for the same invoice. A second stage-2
        // reminder today is rejected, while one tomorrow passes this check.
        if (bisher.Any(m => m.Datum == uhr.Heute && m.Stufe == naechsteStufe))
            throw new GeschaeftsregelException($"Für {rechnung.Nummer} wurde heute bereits eine {Mahnwesen.Bezeichnung(naechsteStufe)} erstellt.");

        MahnBerechnung berechnung = Mahnwesen.Berechne(rechnung, bisher, kunde.Typ, profil.Mahnregeln, zinsen, uhr.Heute,
            naechsteStufe, mitZinsen, mitPauschale);
        // The default wording is used only when the caller passes null; an empty string is kept as
        // given.
        text ??= Mahnwesen.StandardText(berechnung.Stufe, rechnung.Nummer ?? "", rechnung.Belegdatum, rechnung.FaelligAm ?? rechnung.Belegdatum, berechnung.NeueFrist);

        // The number range is loaded with tracking, so any state Ziehe changes on it is written by
        // the SaveChangesAsync below within the caller's transaction.
        Nummernkreis kreis = await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == "Mahnung", ct);
        string nummer = kreis.Ziehe(uhr.Heute);

        // A number that already exists aborts the reminder before the row is added; the caller's
        // catch then rolls back and discards files.
        if (await ctx.Mahnungen.AnyAsync(m => m.Nummer == nummer, ct))
            throw new GeschaeftsregelException($"Die Nummer {nummer} ist bereits vergeben. Bitte den Nummernkreis prüfen.");

        // The sender data is captured once as JSON and used for both the stored reminder and the
        // print model, so the PDF and the row carry the same snapshot.
        string absenderDaten = AbsenderDaten.Aus(profil).AlsJson();
        Mahnung mahnung = new(nummer, rechnung, berechnung, text, absenderDaten);
        ctx.Mahnungen.Add(mahnung);

        // The print model takes the text from the created reminder rather than the local variable.
        BelegDruckModell modell = MahnungDruckModellFabrik.Erzeuge(nummer, berechnung, mahnung.Text, rechnung, kunde, profil,
            profilService.LogoLaden(profil), absenderDaten);
        byte[] pdf = pdfErzeuger.Erzeuge(modell);

        // The archive entry is created in the same context, so the SaveChangesAsync below writes
        // it together with the reminder. The file's path goes into the shared list right away so the
        // caller can discard it.
        geschrieben.Add(archiv.Speichere(ctx, pdf, uhr.Heute.Year, "Mahnungen", modell.Dateiname, "application/pdf",
            "Mahnung", mahnung.Id).AbsoluterPfad);

        // This saves inside the caller's transaction but does not commit; only ErstellenAsync or
        // StapelErstellenAsync commit.
        await ctx.SaveChangesAsync(ct);
        return (mahnung.Id, pdf);
    }

    /// <summary>Archivdatei der Mahnung: die zuletzt archivierte.</summary>
    public async Task<(byte[] Dateiinhalt, string Dateiname, string Pfad)> PdfAsync(Guid mahnungId, CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            // If a reminder has several archived PDFs, the one with the latest ArchiviertAm wins;
            // the archived copy of a sent e-mail is not one of them. With none, a business-rule
            // exception is thrown.
            Archivdatei archivdatei = await ctx.Archivdateien.AsNoTracking()
                .Where(a => a.BezugTyp == "Mahnung" && a.BezugId == mahnungId
                            && a.MimeType == "application/pdf")
                .OrderByDescending(a => a.ArchiviertAm).FirstOrDefaultAsync(ct)
                ?? throw new GeschaeftsregelException("Zur Mahnung wurde keine Archivdatei gefunden.");
            // Returns the file content, its stored name and its absolute path on disk.
            return (archiv.Lese(archivdatei), archivdatei.Dateiname, archiv.AbsoluterPfad(archivdatei));
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Basiszinssätze, jüngste zuerst.</summary>
    public async Task<IReadOnlyList<Basiszins>> BasiszinsenAsync(CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            return await ctx.Basiszinsen.AsNoTracking().OrderByDescending(b => b.GueltigAb).ToListAsync(ct);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>Basiszinssatz nachtragen: von einem halbjährlichen Stichtag (01.01. oder 01.07.) an gültig.</summary>
    public async Task BasiszinsHinzufuegenAsync(DateOnly gueltigAb, decimal satz, CancellationToken ct = default)
    {
        // Validation runs before a context is opened: 1 July passes, while 15 July or 1 March is
        // rejected.
        if (gueltigAb.Day != 1 || gueltigAb.Month is not (1 or 7))
            throw new GeschaeftsregelException("Der Basiszinssatz ändert sich jeweils zum 01.01. und 01.07.");
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            // Only one rate per start date is allowed, so a repeated entry is rejected and not
            // overwritten.
            if (await ctx.Basiszinsen.AnyAsync(b => b.GueltigAb == gueltigAb, ct))
                throw new GeschaeftsregelException($"Für den {Geld.FormatDatum(gueltigAb)} ist bereits ein Satz hinterlegt.");
            ctx.Basiszinsen.Add(new Basiszins(gueltigAb, satz));
            await ctx.SaveChangesAsync(ct);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>
    /// SingleAsync throws when the id is unknown. Because LadeAsync reads every stored rate for
    /// each calculation, removing one changes the interest in later previews and reminders.
    /// </summary>
    public async Task BasiszinsEntfernenAsync(Guid id, CancellationToken ct = default)
    {
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        try
        {
            ctx.Basiszinsen.Remove(await ctx.Basiszinsen.SingleAsync(b => b.Id == id, ct));
            await ctx.SaveChangesAsync(ct);
        }
        finally { await ctx.DisposeAsync(); }
    }

    /// <summary>
    /// All reads are untracked, so nothing loaded here is written back by a later save. Earlier
    /// reminders come sorted by date ascending, and the base rates are returned as start-date and
    /// rate pairs in the order the database delivers them.
    /// </summary>
    private static async Task<(Beleg Rechnung, Kunde Kunde, List<Mahnung> Bisher, Firmenprofil Profil, List<(DateOnly Seit, decimal Satz)> Zinsen)> LadeAsync(
        GewerbeDbContext ctx, Guid rechnungId, CancellationToken ct)
    {
        Beleg rechnung = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen).SingleAsync(b => b.Id == rechnungId, ct);
        // Drafts, paid invoices and other document types are refused here, before any calculation
        // or number draw takes place.
        if (rechnung.Typ != BelegTyp.Rechnung || rechnung.Status != BelegStatus.Offen)
            throw new GeschaeftsregelException("Gemahnt werden können nur gestellte, noch offene Rechnungen.");
        Kunde kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == rechnung.KundeId, ct);
        List<Mahnung> bisher = await ctx.Mahnungen.AsNoTracking().Where(m => m.RechnungId == rechnungId).OrderBy(m => m.Datum).ToListAsync(ct);
        Firmenprofil profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        List<(DateOnly Seit, decimal Satz)> zinsen = (await ctx.Basiszinsen.AsNoTracking().ToListAsync(ct)).Select(b => (b.GueltigAb, b.Satz)).ToList();
        return (rechnung, kunde, bisher, profil, zinsen);
    }
}
