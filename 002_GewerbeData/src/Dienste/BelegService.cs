/*
 * Runs the sales-document lifecycle on top of short-lived Entity Framework contexts: each public
 * method opens its own context from the factory, loads what it needs, lets the Beleg domain
 * methods apply the business rules, and saves. Drafts come from NeuerEntwurfAsync,
 * RechnungAusAuftragAsync, AbschlagAsync, AuftragsbestaetigungAusAngebotAsync or KopierenAsync,
 * are edited with EntwurfSpeichernAsync and checked with PruefenAsync. FestschreibenAsync then
 * draws a number, renders the PDF or e-invoice and archives it inside one database transaction.
 * PreisnachlassAsync and StornierenAsync derive finalized correction and cancellation documents
 * from a finalized invoice in the same way. Archive files live outside the database, so those
 * transactional methods collect the stored paths and discard the files in their catch block if
 * anything fails.
 */
using Microsoft.EntityFrameworkCore;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Bank;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Protokoll;
using Gewerbe.Core.Profil;

namespace Gewerbe.Data.Dienste;

/// <summary>Angebote, Auftragsbestätigungen, Rechnungen und Abschlagsrechnungen.</summary>
public sealed class BelegService(IDbContextFactory<GewerbeDbContext> fabrik,
                                 IBelegPdfErzeuger pdfErzeuger, ArchivService archiv,
                                 ProfilService profilService, IUhr uhr,
                                 IERechnungErzeuger eRechnung, IERechnungLeser eRechnungLeser,
                                 IBerichtPdfErzeuger? berichte = null)
{
    /// <summary>MIME-Typen im Archiv (PDF und E-Rechnung).</summary>
    public const string MimePdf = "application/pdf";
    /// <summary>
    /// ArchivdateiAsync matches these strings exactly against the stored MimeType, so changing
    /// either value would stop already archived files from being found.
    /// </summary>
    public const string MimeXml = "application/xml";

    /// <summary>Übersicht: Belege mit Kundenname und Summen.</summary>
    public async Task<IReadOnlyList<BelegListenEintrag>> ListeAsync(IReadOnlyCollection<BelegTyp> typen,
        Guid? kundeId = null, CancellationToken ct = default)
    {
        // The context is disposed when the method returns; everything is read with AsNoTracking,
        // so no change made to the loaded objects is ever saved.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // An empty typen collection matches nothing and yields an empty list; a null kundeId means
        // documents of all customers. Payments are loaded, positions are not.
        var belege = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => typen.Contains(b.Typ) && (kundeId == null || b.KundeId == kundeId)).ToListAsync(ct);
        // Customers are fetched in a second query keyed by the distinct ids instead of through a
        // join; a customer that cannot be found is shown as "?".
        var kundenIds = belege.Select(b => b.KundeId).Distinct().ToList();
        var kunden = await ctx.Kunden.AsNoTracking().Where(k => kundenIds.Contains(k.Id))
            .ToDictionaryAsync(k => k.Id, ct);
        // The date is read once so that every entry's overdue and expired flags are judged against
        // the same day.
        var heute = uhr.Heute;

        // Sorting happens in memory after projection: drafts come first (true sorts before false
        // when descending), then the newest document date, then the number in descending string
        // order.
        return belege
            .Select(b =>
            {
                var kunde = kunden.TryGetValue(b.KundeId, out var k) ? k.Anzeigename : "?";
                return new BelegListenEintrag(b.Id, b.Typ, b.Status, b.Nummer, b.KundeId, kunde, b.Belegdatum,
                    b.FaelligAm, b.GueltigBis, b.Betreff, b.SummeBrutto, b.OffenerBetrag,
                    b.IstUeberfaellig(heute), b.IstAbgelaufen(heute),
                    b.Bezeichnung, b.LeistungBis ?? b.LeistungVon, b.Uebernommen, b.Nachlass);
            })
            .OrderByDescending(b => b.Status == BelegStatus.Entwurf)
            .ThenByDescending(b => b.Belegdatum).ThenByDescending(b => b.Nummer)
            .ToList();
    }

    /// <summary>Geladener Beleg samt Kunde, Quell- und Stornobeleg.</summary>
    public async Task<BelegMitKunde> LadenAsync(Guid id, CancellationToken ct = default)
    {
        // Besides the document itself, this loads its customer, its source and cancellation
        // documents, its follow-up documents and, for a final invoice, the partial invoices it
        // deducts.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws if the id does not exist, and so does the customer query on the next
        // line.
        var beleg = await ctx.Belege.AsNoTracking().Include(b => b.Positionen).Include(b => b.Zahlungen)
            .SingleAsync(b => b.Id == id, ct);
        var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == beleg.KundeId, ct);
        // The source and cancellation documents use SingleOrDefaultAsync, so a referenced document
        // that no longer exists yields null instead of an exception.
        Beleg? quelle = beleg.QuellBelegId is { } qid
            ? await ctx.Belege.AsNoTracking().SingleOrDefaultAsync(b => b.Id == qid, ct) : null;
        Beleg? storno = beleg.StorniertDurchId is { } sid
            ? await ctx.Belege.AsNoTracking().SingleOrDefaultAsync(b => b.Id == sid, ct) : null;
        // Follow-up documents are all documents whose source is this one, except cancellations,
        // which are reached through StorniertDurchId instead.
        var folge = await ctx.Belege.AsNoTracking().Include(b => b.Zahlungen)
            .Where(b => b.QuellBelegId == id && b.Typ != BelegTyp.Stornorechnung).ToListAsync(ct);
        // Was diese (Schluss-)Rechnung abzieht.
        var abschlaege = beleg.Rechnungsart == Rechnungsart.Schluss && beleg.QuellBelegId is { } qid0
            ? await GestellteAbschlaegeAsync(ctx, qid0, ct)
            : [];
        // Follow-up documents are ordered by date and then by number in ordinal order; Abschlaege
        // is empty unless this is a final invoice with a source order.
        return new BelegMitKunde(beleg, kunde, quelle, storno)
        {
            Folgebelege = folge.OrderBy(b => b.Belegdatum).ThenBy(b => b.Nummer, StringComparer.Ordinal).ToList(),
            Abschlaege = abschlaege,
        };
    }

    /// <summary>Neuer Entwurf (Angebot, Auftragsbestätigung oder Rechnung) für einen Kunden.</summary>
    public async Task<Guid> NeuerEntwurfAsync(BelegTyp typ, Guid kundeId, CancellationToken ct = default) =>
        await NeuerEntwurfAsync(typ, kundeId, null, null, ct);

    /// <summary>
    /// Neuer Entwurf — optional zu einem Anliegen und mit Betreff.
    /// </summary>
    public async Task<Guid> NeuerEntwurfAsync(BelegTyp typ, Guid kundeId, Guid? anliegenId,
        string? betreff, CancellationToken ct = default)
    {
        // Cancellations and corrections cannot start as free drafts; they only come out of
        // StornierenAsync and PreisnachlassAsync, which finalize them immediately.
        if (typ == BelegTyp.Stornorechnung)
        {
            throw new GeschaeftsregelException("Stornorechnungen entstehen nur durch Stornieren einer Rechnung.");
        }
        if (typ == BelegTyp.Rechnungskorrektur)
        {
            throw new GeschaeftsregelException("Rechnungskorrekturen entstehen nur über „Preisnachlass“ an einer gestellten Rechnung.");
        }
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == kundeId, ct);
        var profil = await ctx.Firmenprofile.SingleAsync(ct);
        // Every type not listed, Rechnung included, falls through to a new invoice.
        var beleg = typ switch
        {
            BelegTyp.Angebot => Beleg.NeuesAngebot(kunde, profil, uhr.Heute),
            BelegTyp.Auftragsbestaetigung => Beleg.NeueAuftragsbestaetigung(kunde, profil, uhr.Heute),
            _ => Beleg.NeueRechnung(kunde, profil, uhr.Heute),
        };
        // The link to the request is set only when an id is given; otherwise the draft stays
        // unlinked.
        if (anliegenId.HasValue)
        {
            beleg.VerknuepfeAnliegen(anliegenId);
        }
        // A blank or whitespace subject leaves the header as the factory method created it.
        if (!string.IsNullOrWhiteSpace(betreff))
        {
            // The header is rebuilt from the draft's own date, due date, validity, introduction
            // and closing text with the new subject; the arguments passed as null are not taken
            // over from the draft.
            beleg.SetzeKopf(new BelegKopf(beleg.Belegdatum, null, null, beleg.FaelligAm,
                beleg.GueltigBis, betreff, null, beleg.Einleitung, beleg.Schlusstext));
        }
        ctx.Belege.Add(beleg);
        // The draft is saved in its own context; the caller only gets the id and reloads through
        // LadenAsync.
        await ctx.SaveChangesAsync(ct);
        return beleg.Id;
    }

    /// <summary>Entwurf speichern: Kopf und Positionen ersetzen; ohne Belegnummer bleibt alles änderbar.</summary>
    public async Task EntwurfSpeichernAsync(Guid id, Guid kundeId, BelegKopf kopf,
        IReadOnlyList<(Guid? LeistungsId, PositionDaten Daten)> positionen, CancellationToken ct = default)
    {
        // The document is loaded tracked, with positions and payments, because its header,
        // customer and positions are replaced and saved below.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await LadeTrackedAsync(ctx, id, ct);
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == kundeId, ct);
        var profil = await ctx.Firmenprofile.SingleAsync(ct);
        // A cancellation keeps its customer snapshot; every other type takes over the customer's
        // current data, which also allows the customer to be switched.
        if (beleg.Typ != BelegTyp.Stornorechnung)
        {
            beleg.SetzeKunde(kunde);
        }
        // Header and positions are replaced as a whole, not merged, so rows missing from
        // positionen are removed.
        beleg.SetzeKopf(kopf);
        // Abzugszeilen werden nicht übernommen, sondern aus den gestellten Abschlägen neu gesetzt:
        beleg.SetzePositionen(positionen.Where(p => p.Daten.AbzugVonBelegId == null).ToList());
        // Deductions come from finalized, non-cancelled partial invoices of the source order; a
        // plain invoice to an order that already has such partials becomes a final invoice here.
        await AbzuegeAktualisierenAsync(ctx, beleg, ct);
        beleg.WendeSteuermodusAn(profil.IstKleinunternehmer, profil.StandardUstSatz); // §19 macht netto = brutto
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>Pflichtangaben nach §14 UStG prüfen (ohne Festschreiben).</summary>
    public async Task<IReadOnlyList<Pruefhinweis>> PruefenAsync(Guid id, CancellationToken ct = default)
    {
        // Only reads and returns hints, including those of severity MussFehlen; FestschreibenAsync
        // runs the same checks and aborts on them.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().Include(b => b.Positionen).SingleAsync(b => b.Id == id, ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == beleg.KundeId, ct);
        var hinweise = PflichtangabenPruefer.Pruefe(beleg, profil, uhr.Heute).ToList();
        // E-invoice hints only concern unfinalized documents of type Rechnung, because the format
        // of a finalized document is already fixed.
        if (!beleg.Festgeschrieben && beleg.Typ == BelegTyp.Rechnung)
        {
            hinweise.AddRange(ERechnungRegeln.Entscheide(beleg, kunde, profil).Hinweise);
        }
        return hinweise;
    }

    /// <summary>Welche E-Rechnungs-Fassung der Beleg bekommt (Kunde und Sonderfälle entscheiden).</summary>
    public async Task<ERechnungFormat> GeplantesFormatAsync(Guid id, CancellationToken ct = default)
    {
        // Unlike PruefenAsync, this also answers for finalized documents, from the stored format.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().Include(b => b.Positionen).SingleAsync(b => b.Id == id, ct);
        // A finalized document keeps the format stored at finalization; a missing value is
        // reported as PDF only.
        if (beleg.Festgeschrieben)
        {
            return beleg.ERechnung ?? ERechnungFormat.NurPdf;
        }
        // For drafts the format is decided from the current customer and profile, so it can still
        // change until the document is finalized.
        var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == beleg.KundeId, ct);
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        return ERechnungRegeln.Entscheide(beleg, kunde, profil).Format;
    }

    /// <summary>Festschreiben: Nummer ziehen, PDF erzeugen, beides ins Archiv. Danach nur noch Fortsetzung.</summary>
    public async Task<Beleg> FestschreibenAsync(Guid id, CancellationToken ct = default)
    {
        // Customer snapshot, deductions, number, status changes of linked documents and archive
        // references are committed together or not at all.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        // Bereits geschriebene Archivdateien werden bei einem Fehler wieder verworfen.
        var geschrieben = new List<string>();
        // The steps below must run in this order: rules and deductions before the checks, checks
        // before the number, and Festschreiben before Archiviere, which reads the stored sender
        // data and format.
        try
        {
            var beleg = await LadeTrackedAsync(ctx, id, ct);
            // Cancellations and corrections are finalized inside StornierenAsync and
            // PreisnachlassAsync and must not come through here.
            if (beleg.Typ == BelegTyp.Stornorechnung)
            {
                throw new GeschaeftsregelException("Stornorechnungen werden über „Stornieren“ erzeugt.");
            }
            if (beleg.Typ == BelegTyp.Rechnungskorrektur)
            {
                throw new GeschaeftsregelException("Rechnungskorrekturen werden über „Preisnachlass“ erzeugt.");
            }
            var kunde = await ctx.Kunden.SingleAsync(k => k.Id == beleg.KundeId, ct);
            var profil = await ctx.Firmenprofile.SingleAsync(ct);
            // Refreshing the customer snapshot before checking means the mandatory-data check and
            // the e-invoice decision see the customer's current data.
            beleg.SetzeKunde(kunde);
            // Abzüge und Abschlagsnummer setzen, der Auftrag muss noch offen sein.
            await AuftragsbezugAktualisierenAsync(ctx, beleg, ct);
            beleg.WendeSteuermodusAn(profil.IstKleinunternehmer, profil.StandardUstSatz);
            await ctx.SaveChangesAsync(ct); // Kunde (Snapshot) und ggf. Steuermodus zuerst speichern
            // The e-invoice decision is made only after the snapshot and tax mode have been
            // applied and saved.
            var entscheidung = ERechnungRegeln.Entscheide(beleg, kunde, profil);
            var pruefung = PflichtangabenPruefer.Pruefe(beleg, profil, uhr.Heute)
                .Concat(entscheidung.Hinweise).ToList();
            // Aborting on a missing mandatory detail happens before a number is drawn, so a
            // rejected document never uses up a number.
            if (pruefung.Any(h => h.Schwere == PruefSchwere.Fehler))
            {
                throw new PflichtangabenException(pruefung);
            }
            // For invoices this can throw NummernfolgeException carrying a proposal;
            // NummernfolgePruefenAsync and NummernfolgeFestlegenAsync resolve that before a retry.
            var nummer = await ZieheNummerAsync(ctx, beleg.Typ, beleg.Belegdatum, ct);
            // The sender data is stored as JSON with the document; Archiviere and later reprints
            // read that snapshot and not the current profile.
            beleg.Festschreiben(nummer, uhr.JetztUtc, AbsenderDaten.Aus(profil).AlsJson(), entscheidung.Format);

            // Voll- oder Schlussrechnung zu einem Auftrag: der Auftrag ist abgerechnet.
            if (beleg.Typ == BelegTyp.Rechnung && beleg.Rechnungsart != Rechnungsart.Abschlag
                && beleg.QuellBelegId is { } auftragId)
            {
                // Only full and final invoices settle the order; partial invoices leave it open
                // for further billing.
                await AuftragAbrechnenAsync(ctx, auftragId, true, ct);
            }
            // Auftragsbestätigung zu einem offenen Angebot: das Angebot gilt als angenommen.
            if (beleg.Typ == BelegTyp.Auftragsbestaetigung && beleg.QuellBelegId is { } angebotId)
            {
                // The source must really be an offer; an order confirmation whose source is
                // missing or of another type changes nothing.
                var angebot = await ctx.Belege.SingleOrDefaultAsync(b => b.Id == angebotId && b.Typ == BelegTyp.Angebot, ct);
                // Only an open offer is marked accepted; an offer in any other status is left as
                // it is.
                if (angebot is not null && angebot.Status == BelegStatus.Offen)
                {
                    angebot.AlsAngenommenMarkieren();
                }
            }
            // Rechnung über Arbeitseinträge: alle ausgewählten Einträge sind jetzt abgerechnet.
            if (beleg.Typ == BelegTyp.Rechnung)
            {
                // Work entries are linked to the invoice through RechnungId while it is still a
                // draft; finalizing turns that link into a settled state.
                var gewaehlt = await ctx.Arbeitseintraege.Where(a => a.RechnungId == beleg.Id).ToListAsync(ct);
                foreach (var eintrag in gewaehlt)
                {
                    eintrag.AlsAbgerechnetMarkieren(beleg.Id);
                }
            }

            // The source document is passed only to the print model, for references on the printed
            // document.
            var quelle = beleg.QuellBelegId is { } qid
                ? await ctx.Belege.AsNoTracking().SingleOrDefaultAsync(b => b.Id == qid, ct) : null;
            // Archiviere writes the files immediately and adds their paths to geschrieben, so the
            // catch block can remove them if the save or commit below fails.
            Archiviere(ctx, beleg, kunde, profil, null, geschrieben, quelle);
            await ctx.SaveChangesAsync(ct); // Beleg inkl. Archivverweis
            await tx.CommitAsync(ct);
            return beleg;
        }
        catch
        {
            // Leaving without commit rolls the database transaction back when it is disposed; the
            // archive files are not covered by it and are discarded here before the exception is
            // rethrown unchanged.
            foreach (var eintrag in geschrieben)
            {
                archiv.Verwerfe(eintrag);
            }
            throw;
        }
    }

    /// <summary>Nummernfolge-Prüfung §14 Abs. 4 Nr. 4 UStG vor dem Ziehen einer Rechnungsnummer. Nur für Rechnungen.</summary>
    public async Task<NummernfolgeVorschlag?> NummernfolgePruefenAsync(Guid belegId, CancellationToken ct = default)
    {
        // Returns null for every document whose number key is not "Rechnung"; for invoices it
        // returns a proposal only when the sequence needs a decision.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().SingleAsync(b => b.Id == belegId, ct);
        // Die Prüfung gilt nur für Rechnungen.
        return NummernkreisSchluessel.Fuer(beleg.Typ) != "Rechnung"
            ? null : await Rechnungsnummern.PruefeAsync(ctx, NummerDatum(beleg), ct);
    }

    /// <summary>
    /// Applies the proposal the user chose, with the same date logic as NummernfolgePruefenAsync,
    /// so both should be called for the same document.
    /// </summary>
    public async Task NummernfolgeFestlegenAsync(Guid belegId, NummernfolgeVorschlag vorschlag,
        bool altesFormat, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().SingleAsync(b => b.Id == belegId, ct);
        await Rechnungsnummern.AnwendenAsync(ctx, NummerDatum(beleg), vorschlag, altesFormat, ct);
    }

    /// <summary>Vorschau der nächsten Nummer; bei festgeschriebenen Belegen die der Stornorechnung.</summary>
    public async Task<string> NaechsteNummerAsync(Guid belegId, CancellationToken ct = default)
    {
        // Read-only: the context is never saved, so the preview does not use up a number.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().SingleAsync(b => b.Id == belegId, ct);
        // For a finalized document the only number it can still lead to here is a cancellation's,
        // so the cancellation number range is previewed.
        var typ = beleg.Festgeschrieben ? BelegTyp.Stornorechnung : beleg.Typ;
        var kreis = await ctx.Nummernkreise.AsNoTracking()
            .SingleAsync(k => k.Schluessel == NummernkreisSchluessel.Fuer(typ), ct);
        return kreis.Vorschau(NummerDatum(beleg));
    }

    /// <summary>
    /// Finalized documents lead to cancellations or corrections dated today, so their number date
    /// is today; drafts use their own document date.
    /// </summary>
    private DateOnly NummerDatum(Beleg beleg) => beleg.Festgeschrieben ? uhr.Heute : beleg.Belegdatum;

    /// <summary>Preisnachlass an einer gestellten Rechnung: legt eine Rechnungskorrektur an, schreibt sie fest und vermerkt den Nachlass auf der Rechnung; in einer Transaktion.</summary>
    public async Task<Guid> PreisnachlassAsync(Guid rechnungId, decimal betrag, string grund, CancellationToken ct = default)
    {
        // Creating, numbering, finalizing and archiving the correction and recording the reduction
        // on the invoice happen in one transaction.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        var geschrieben = new List<string>();
        try
        {
            var original = await LadeTrackedAsync(ctx, rechnungId, ct);
            var kunde = await ctx.Kunden.SingleAsync(k => k.Id == original.KundeId, ct);
            var profil = await ctx.Firmenprofile.SingleAsync(ct);
            // The domain method builds the correction draft for the amount and reason dated today;
            // it is where invalid amounts or states would be rejected.
            var korrektur = original.ErzeugeKorrekturEntwurf(uhr.Heute, betrag, grund);
            ctx.Belege.Add(korrektur);
            // The correction row is saved before the number is drawn, still inside the uncommitted
            // transaction.
            await ctx.SaveChangesAsync(ct);
            var nummer = await ZieheNummerAsync(ctx, korrektur.Typ, korrektur.Belegdatum, ct);
            // The correction takes over the e-invoice format of the invoice instead of deciding it
            // anew.
            korrektur.Festschreiben(nummer, uhr.JetztUtc, AbsenderDaten.Aus(profil).AlsJson(), original.ERechnung);
            original.VermerkeNachlass(korrektur);
            // The invoice is passed both as the referenced original for the e-invoice and as the
            // source for the print model.
            Archiviere(ctx, korrektur, kunde, profil, original, geschrieben, original);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return korrektur.Id;
        }
        catch
        {
            // As in FestschreibenAsync, files already written are removed; the transaction rolls
            // back on disposal.
            foreach (var eintrag in geschrieben)
            {
                archiv.Verwerfe(eintrag);
            }
            throw;
        }
    }

    /// <summary>Stornorechnung zu einer gestellten Rechnung: berücksichtigt deren Rechnungskorrekturen, öffnet den Auftrag wieder und gibt die Arbeitseinträge frei; in einer Transaktion.</summary>
    public async Task<Guid> StornierenAsync(Guid rechnungId, CancellationToken ct = default)
    {
        // The cancellation is created, numbered, finalized and archived together with the
        // reopening of the order and the release of work entries, in one transaction.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        var geschrieben = new List<string>();
        try
        {
            var original = await LadeTrackedAsync(ctx, rechnungId, ct);
            // Only a partial invoice that belongs to an order needs this check.
            if (original.Rechnungsart == Rechnungsart.Abschlag && original.QuellBelegId is { } auftragId)
            {
                // Einen Abschlag, den eine gestellte Schlussrechnung abzieht, nicht stornieren.
                var schluss = await ctx.Belege.AsNoTracking().FirstOrDefaultAsync(b => b.QuellBelegId == auftragId
                    && b.Typ == BelegTyp.Rechnung && b.Rechnungsart == Rechnungsart.Schluss
                    && b.Festgeschrieben && b.Status != BelegStatus.Storniert, ct);
                // Any finalized, non-cancelled final invoice for the same order blocks the
                // cancellation, because it deducts the finalized partial invoices of that order.
                if (schluss is not null)
                {
                    throw new GeschaeftsregelException(
                        $"Die Schlussrechnung {schluss.Nummer} zieht diesen Abschlag ab. Bitte zuerst die Schlussrechnung stornieren.");
                }
            }
            var kunde = await ctx.Kunden.SingleAsync(k => k.Id == original.KundeId, ct);
            var profil = await ctx.Firmenprofile.SingleAsync(ct);
            // Finalized corrections to the invoice are loaded with their positions so that the
            // cancellation can reflect the reductions already granted.
            var korrekturen = await ctx.Belege.AsNoTracking().Include(b => b.Positionen)
                .Where(b => b.QuellBelegId == original.Id && b.Typ == BelegTyp.Rechnungskorrektur && b.Festgeschrieben)
                .ToListAsync(ct);
            // The cancellation draft is dated today; ErzeugeStornoEntwurf gets the corrections to
            // build its positions from.
            var storno = original.ErzeugeStornoEntwurf(uhr.Heute, korrekturen);
            ctx.Belege.Add(storno);
            await ctx.SaveChangesAsync(ct);
            var nummer = await ZieheNummerAsync(ctx, storno.Typ, storno.Belegdatum, ct);
            // The cancellation inherits the invoice's e-invoice format.
            storno.Festschreiben(nummer, uhr.JetztUtc, AbsenderDaten.Aus(profil).AlsJson(), original.ERechnung);
            original.MarkiereStorniert(storno);
            // Der Auftrag ist durch diese Rechnung nicht mehr abgerechnet.
            if (original.Rechnungsart != Rechnungsart.Abschlag && original.QuellBelegId is { } abgerechneterAuftragId)
            {
                await AuftragAbrechnenAsync(ctx, abgerechneterAuftragId, false, ct);
            }
            // Arbeitseinträge aus der Rechnung wieder freigeben.
            var gewaehlt = await ctx.Arbeitseintraege.Where(a => a.RechnungId == original.Id).ToListAsync(ct);
            foreach (var eintrag in gewaehlt)
            {
                eintrag.AbrechnungZuruecknehmen();
            }
            // No quelle is passed here, so the print model gets no source document; the invoice
            // goes in only as the referenced original.
            Archiviere(ctx, storno, kunde, profil, original, geschrieben);
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return storno.Id;
        }
        catch
        {
            foreach (var eintrag in geschrieben)
            {
                archiv.Verwerfe(eintrag);
            }
            throw;
        }
    }

    /// <summary>Angebot als angenommen / abgelehnt markieren.</summary>
    public Task AlsAngenommenAsync(Guid id, CancellationToken ct = default) =>
        AendereAsync(id, b => b.AlsAngenommenMarkieren(), ct);
    /// <summary>
    /// Like the other one-line status actions, this delegates to AendereAsync; whether the status
    /// change is allowed is decided inside Beleg.
    /// </summary>
    public Task AlsAbgelehntAsync(Guid id, CancellationToken ct = default) =>
        AendereAsync(id, b => b.AlsAbgelehntMarkieren(), ct);

    /// <summary>Auftrag aufheben.</summary>
    public Task AuftragAufhebenAsync(Guid id, CancellationToken ct = default) =>
        AendereAsync(id, b => b.AuftragAufheben(), ct);

    /// <summary>Die Aufhebung eines Auftrags zurücknehmen.</summary>
    public Task AufhebungZuruecknehmenAsync(Guid id, CancellationToken ct = default) =>
        AendereAsync(id, b => b.AufhebungZuruecknehmen(), ct);

    /// <summary>Zahlung auf eine Rechnung buchen.</summary>
    public Task ZahlungErfassenAsync(Guid id, DateOnly datum, decimal betrag, Zahlungsart art,
        string? notiz, CancellationToken ct = default) =>
        AendereAsync(id, b => b.ErfasseZahlung(datum, betrag, art, notiz), ct);

    /// <summary>
    /// Erfasste Zahlung entfernen; zugeordnete Bankumsätze werden wieder zurückgesetzt.
    /// </summary>
    /// <param name="id">Id der Rechnung.</param>
    /// <param name="zahlungId">Id der Zahlung.</param>
    /// <param name="ct">Cancellationstoken.</param>
    public async Task ZahlungEntfernenAsync(Guid id, Guid zahlungId, CancellationToken ct = default)
    {
        // Removing the payment and resetting the bank transactions are saved by a single
        // SaveChangesAsync.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await LadeTrackedAsync(ctx, id, ct);
        // Tracked loading is required because the payment is removed from the document's loaded
        // Zahlungen collection.
        beleg.EntferneZahlung(zahlungId);
        // Every bank transaction matched to this payment is reset, so it can be matched again
        // elsewhere.
        foreach (var umsatz in await ctx.Bankumsaetze.Where(u => u.ZahlungId == zahlungId).ToListAsync(ct))
        {
            umsatz.Zuruecksetzen();
        }
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Rechnung aus einem Angebot — wie <see cref="RechnungAusAuftragAsync"/>.
    /// </summary>
    public Task<Guid> RechnungAusAngebotAsync(Guid angebotId, CancellationToken ct = default) =>
        RechnungAusAuftragAsync(angebotId, ct);

    /// <summary>
    /// Rechnung aus einem Auftrag — ein offenes Angebot wird dabei angenommen.
    /// Ist bereits ein Rechnungs-Entwurf zu diesem Auftrag offen, wird dieser
    /// zurückgegeben statt einer Dublette. Bereits gestellte Abschläge werden abgezogen.
    /// </summary>
    public async Task<Guid> RechnungAusAuftragAsync(Guid auftragId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Loaded tracked because an open offer is marked accepted and saved together with the new
        // invoice.
        var auftrag = await LadeTrackedAsync(ctx, auftragId, ct);
        // Throws when an offer already has a finalized order confirmation or when the document is
        // not an open order.
        await PruefeAuftragAsync(ctx, auftrag, ct);
        // Entwurfsdublette: nie zwei offene Rechnungen zum selben Auftrag (Doppelklick).
        var offen = await ctx.Belege.AsNoTracking().FirstOrDefaultAsync(b => b.QuellBelegId == auftragId
                && b.Typ == BelegTyp.Rechnung && b.Rechnungsart != Rechnungsart.Abschlag
                && b.Status == BelegStatus.Entwurf, ct);
        if (offen is not null)
        {
            // Returning the existing draft skips everything below, including marking an offer
            // accepted.
            return offen.Id;
        }
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == auftrag.KundeId, ct);
        var profil = await ctx.Firmenprofile.SingleAsync(ct);
        // Only an offer in status Offen is marked accepted.
        if (auftrag is { Typ: BelegTyp.Angebot, Status: BelegStatus.Offen })
        {
            auftrag.AlsAngenommenMarkieren();
        }
        // Only finalized, non-cancelled partial invoices are counted; partial-invoice drafts are
        // not deducted.
        var abschlaege = await GestellteAbschlaegeAsync(ctx, auftragId, ct);
        var rechnung = auftrag.ErzeugeRechnungAusAuftrag(kunde, profil, uhr.Heute,
            schluss: abschlaege.Count > 0);
        // With finalized partials of 3,000 and 2,000 to an order, the new invoice is created as a
        // final invoice and carries both as deduction rows.
        if (abschlaege.Count > 0)
        {
            rechnung.SetzeAbzuege(abschlaege);
        }
        ctx.Belege.Add(rechnung);
        await ctx.SaveChangesAsync(ct);
        return rechnung.Id;
    }

    /// <summary>Auftragsbestätigung aus einem Angebot machen; ein offenes Angebot gilt dabei als angenommen.</summary>
    public async Task<Guid> AuftragsbestaetigungAusAngebotAsync(Guid angebotId, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Tracked because an open offer is marked accepted in the same save.
        var angebot = await LadeTrackedAsync(ctx, angebotId, ct);
        // Entwurfsdublette wie bei der Rechnung: ein doppelter Klick legt nie zwei Auftragsbestätigungen an.
        var vorhanden = await ctx.Belege.AsNoTracking()
            .FirstOrDefaultAsync(b => b.QuellBelegId == angebotId && b.Typ == BelegTyp.Auftragsbestaetigung
                && b.Status != BelegStatus.Aufgehoben, ct);
        // Any existing order confirmation that is not cancelled, draft or finalized, is returned
        // instead of creating another one.
        if (vorhanden is not null)
        {
            return vorhanden.Id;
        }
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == angebot.KundeId, ct);
        var profil = await ctx.Firmenprofile.SingleAsync(ct);
        // The confirmation is built from the offer before the offer's status is changed.
        var ab = angebot.ErzeugeAuftragsbestaetigung(kunde, profil, uhr.Heute);
        if (angebot.Status == BelegStatus.Offen)
        {
            angebot.AlsAngenommenMarkieren();
        }
        ctx.Belege.Add(ab);
        await ctx.SaveChangesAsync(ct);
        return ab.Id;
    }

    /// <summary>Abschlagsstand eines Auftrags: Auftragssumme, gestellte Abschläge und deren Anzahl.</summary>
    public async Task<(decimal Sollbetrag, decimal Gestellt, int Anzahl)> AbschlagsstandAsync(Guid auftragId,
        CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Positions are loaded because the target amount is recomputed from the order's service
        // positions rather than read from a stored total.
        var auftrag = await ctx.Belege.AsNoTracking().Include(b => b.Positionen).SingleAsync(b => b.Id == auftragId, ct);
        // Counts every non-cancelled partial invoice, drafts included. Example: order gross
        // 10,000, a finalized partial of 3,000 and a draft of 2,000 give (10,000, 5,000, 2).
        var abschlaege = await AlleAbschlaegeAsync(ctx, auftragId, ct);
        return (BelegSummenBerechnung.Berechne(auftrag.Leistungspositionen).Brutto,
                abschlaege.Sum(a => a.SummeBrutto), abschlaege.Count);
    }

    /// <summary>
    /// Abschlagsrechnung aus einem Auftrag: als Betrag oder Prozent.
    /// Ein offenes Angebot gilt dabei als angenommen.
    /// </summary>
    public async Task<Guid> AbschlagAsync(Guid auftragId,
        decimal? betragBrutto, decimal? prozent, CancellationToken ct = default)
    {
        // Uses the same order check as RechnungAusAuftragAsync, but there is no duplicate-draft
        // guard: every call adds a partial invoice.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var auftrag = await LadeTrackedAsync(ctx, auftragId, ct);
        await PruefeAuftragAsync(ctx, auftrag, ct);
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == auftrag.KundeId, ct);
        var profil = await ctx.Firmenprofile.SingleAsync(ct);
        // Drafts count as well here, so a new partial sees earlier unfinished ones when checking
        // the requested amount.
        var abschlaege = await AlleAbschlaegeAsync(ctx, auftragId, ct);
        // The amount can be given as a gross amount or as a percentage; the sum of the existing
        // partials and the next running number go to the domain method.
        var rechnung = auftrag.ErzeugeAbschlagsrechnung(kunde, profil, uhr.Heute, betragBrutto, prozent,
            abschlaege.Sum(a => a.SummeBrutto), abschlaege.Count + 1);
        // As with the invoice, an open offer counts as accepted as soon as it is billed.
        if (auftrag.Typ == BelegTyp.Angebot && auftrag.Status == BelegStatus.Offen)
        {
            auftrag.AlsAngenommenMarkieren();
        }
        ctx.Belege.Add(rechnung);
        await ctx.SaveChangesAsync(ct);
        return rechnung.Id;
    }

    /// <summary>Vorlage: aus bestehendem Beleg einen Entwurf für denselben Kunden anlegen.</summary>
    public async Task<Guid> KopierenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // The source document is read untracked and is never changed.
        var beleg = await ctx.Belege.AsNoTracking().Include(b => b.Positionen).SingleAsync(b => b.Id == id, ct);
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == beleg.KundeId, ct);
        var profil = await ctx.Firmenprofile.SingleAsync(ct);
        // The copy is a new draft for the same customer with today's date.
        var kopie = beleg.Kopieren(kunde, profil, uhr.Heute);
        ctx.Belege.Add(kopie);
        await ctx.SaveChangesAsync(ct);
        return kopie.Id;
    }

    /// <summary>Entwurf löschen. Festgeschriebene Belege sind tabu.</summary>
    public async Task EntwurfLoeschenAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await LadeTrackedAsync(ctx, id, ct);
        // A document that is not deletable raises an exception with its number, and nothing is
        // changed.
        if (!beleg.IstLoeschbar)
        {
            throw new BelegFestgeschriebenException(beleg.Nummer);
        }
        // Sonst stünden übernommene Zeiten für immer als abgerechnet da (die Abrechnung hängt nur am Beleg).
        var uebernommen = await ctx.Arbeitseintraege.Where(a => a.RechnungId == id).ToListAsync(ct);
        foreach (var eintrag in uebernommen)
        {
            eintrag.AbrechnungZuruecknehmen();
        }
        // Releasing the work entries and removing the document are saved by the same
        // SaveChangesAsync.
        ctx.Belege.Remove(beleg);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>PDF eines Belegs: bei festgeschriebenen die archivierte Datei, sonst eine frisch erzeugte Vorschau.</summary>
    public async Task<(byte[] Inhalt, string Dateiname, string? Dateipfad)> PdfAsync(Guid id,
        CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().Include(b => b.Positionen).SingleAsync(b => b.Id == id, ct);
        if (beleg.Festgeschrieben)
        {
            // Übernommene Belege ohne archiviertes PDF: Lesekopie aus der archivierten E-Rechnung.
            var datei = await ArchivdateiAsync(ctx, id, MimePdf, ct);
            // The read-only copy is tried only for imported documents without an archived PDF and
            // only when a report generator was injected.
            bool lesekopie = datei is null && beleg.Uebernommen && berichte is not null;
            if (lesekopie)
            {
                var xml = await ArchivdateiAsync(ctx, id, MimeXml, ct);
                if (xml is not null)
                {
                    // The e-invoice data is read from the archived XML; if nothing can be
                    // recognized, the method falls through to the missing-file error.
                    var einbettung = eRechnungLeser.Lese(archiv.Lese(xml), xml.Dateiname);
                    if (einbettung is not null)
                    {
                        // The file name comes from the XML's name, for example "beleg.xml" becomes
                        // "beleg.lesekopie.pdf"; the path returned is that of the archived XML.
                        return (berichte!.ERechnungLesekopie(einbettung),
                            Path.ChangeExtension(xml.Dateiname, ".lesekopie.pdf"), archiv.AbsoluterPfad(xml));
                    }
                }
            }
            // A finalized document without a PDF and without a usable read-only copy is an error.
            return datei is null
                ? throw new GeschaeftsregelException("Zum Beleg wurde keine Archivdatei gefunden.")
                : (archiv.Lese(datei), datei.Dateiname, archiv.AbsoluterPfad(datei));
        }
        else
        {
            // Drafts get a freshly rendered preview with the current customer and profile; nothing
            // is archived and no path is returned.
            var kunde = await ctx.Kunden.AsNoTracking().SingleAsync(k => k.Id == beleg.KundeId, ct);
            var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
            // The source document, if it still exists, goes into the print model just as in
            // Archiviere.
            var quelle = beleg.QuellBelegId is { } qid
                ? await ctx.Belege.AsNoTracking().SingleOrDefaultAsync(b => b.Id == qid, ct) : null;
            var modell = BelegDruckModellFabrik.Erzeuge(beleg, kunde, profil, profilService.LogoLaden(profil), null, quelle);
            return (pdfErzeuger.Erzeuge(modell), modell.Dateiname, null);
        }
    }

    /// <summary>Archivierte E-Rechnung (XML) eines festgeschriebenen Belegs; bei ZUGFeRD aus dem archivierten PDF geholt.</summary>
    public async Task<(byte[] Inhalt, string Dateiname)> ERechnungXmlAsync(Guid id, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await ctx.Belege.AsNoTracking().SingleAsync(b => b.Id == id, ct);
        // Only the two e-invoice formats have XML; documents stored as PDF only are rejected.
        if (beleg.ERechnung is not (ERechnungFormat.Zugferd or ERechnungFormat.XRechnung))
        {
            throw new GeschaeftsregelException("Dieser Beleg wurde ohne E-Rechnung gestellt.");
        }
        // A separately archived XML file is returned directly.
        var xml = await ArchivdateiAsync(ctx, id, MimeXml, ct);
        if (xml is not null)
        {
            return (archiv.Lese(xml), xml.Dateiname);
        }
        // Otherwise the XML is extracted from the archived PDF, and its name is derived from the
        // PDF's name with an .xml extension.
        var datei = await ArchivdateiAsync(ctx, id, MimePdf, ct)
            ?? throw new GeschaeftsregelException("Zum Beleg wurde keine Archivdatei gefunden.");
        var einbettung = eRechnungLeser.Lese(archiv.Lese(datei), datei.Dateiname)
            ?? throw new GeschaeftsregelException("Im archivierten PDF wurde keine E-Rechnung gefunden.");
        return (einbettung.Xml, Path.ChangeExtension(datei.Dateiname, ".xml"));
    }

    /// <summary>Jüngste archivierte Datei des MIME-Typs zum Beleg.</summary>
    internal static Task<Archivdatei?> ArchivdateiAsync(GewerbeDbContext ctx, Guid belegId, string mime,
        CancellationToken ct) =>
        ctx.Archivdateien.AsNoTracking()
            .Where(a => a.BezugTyp == "Beleg" && a.BezugId == belegId && a.MimeType == mime)
            .OrderByDescending(a => a.ArchiviertAm).FirstOrDefaultAsync(ct);

    /// <summary>
    /// Archiviert den festgeschriebenen Beleg als PDF; eine E-Rechnung wird eingebettet (ZUGFeRD)
    /// oder als eigene XML-Datei abgelegt (XRechnung) und vorher selbst geprüft.
    /// </summary>
    void Archiviere(GewerbeDbContext ctx, Beleg beleg, Kunde kunde, Firmenprofil profil,
        Beleg? original, List<string> geschrieben, Beleg? quelle = null)
    {
        // The print model is built with the current logo and with the document's stored data; the
        // PDF is rendered before any format decision.
        var modell = BelegDruckModellFabrik.Erzeuge(beleg, kunde, profil, profilService.LogoLaden(profil), null, quelle);
        var inhalt = pdfErzeuger.Erzeuge(modell);

        // Any type not listed, cancellations included, goes into the cancellations folder.
        var unterordner = beleg.Typ switch
        {
            BelegTyp.Angebot => "Angebote",
            BelegTyp.Auftragsbestaetigung => "Auftragsbestaetigungen",
            BelegTyp.Rechnung => "Rechnungen",
            BelegTyp.Rechnungskorrektur => "Rechnungskorrekturen",
            _ => "Stornorechnungen"
        };
        // Only documents with one of the two e-invoice formats get XML; every other document is
        // archived as a plain PDF.
        if (beleg.ERechnung is { } format and (ERechnungFormat.Zugferd or ERechnungFormat.XRechnung))
        {
            var absender = AbsenderDaten.AusJson(beleg.AbsenderJson, profil); // die archivierten, nicht die heutigen
            // The original is passed so that cancellations and corrections can refer to the
            // invoice they relate to.
            var xml = eRechnung.Xml(new ERechnungQuelle(beleg, kunde, absender, original, format));
            // ZUGFeRD puts the XML into the PDF, and the combined PDF is what gets checked;
            // XRechnung keeps the XML as a separate archive file.
            if (format == ERechnungFormat.Zugferd)
            {
                // From here on inhalt is the PDF with the XML embedded, and that is what is
                // archived below.
                inhalt = eRechnung.Einbetten(inhalt, xml, uhr.JetztUtc);
                Selbstpruefung(inhalt, modell.Dateiname, beleg);
            }
            else
            {
                // The XML is checked before anything is stored, so a failed check leaves no
                // archive file behind.
                Selbstpruefung(xml, "xrechnung.xml", beleg);
                // The second element returned by Speichere goes into geschrieben, so the caller
                // can discard the file if a later step fails.
                geschrieben.Add(archiv.Speichere(ctx, xml, beleg.Belegdatum.Year, unterordner,
                    Path.ChangeExtension(modell.Dateiname, ".xml"), MimeXml, "Beleg", beleg.Id).Item2);
            }
        }
        // The PDF is archived in every case, after the XML for XRechnung, under the year of the
        // document date.
        geschrieben.Add(archiv.Speichere(ctx, inhalt, beleg.Belegdatum.Year, unterordner,
            modell.Dateiname, MimePdf, "Beleg", beleg.Id).Item2);
    }

    /// <summary>
    /// Liest die erzeugte E-Rechnung zurück und vergleicht Nummer und Betrag; danach die offizielle Formatprüfung.
    /// Gutschrift-Hinweise gelten bei Storno und Rechnungskorrektur nicht als Fehler.
    /// </summary>
    void Selbstpruefung(byte[] inhalt, string dateiname, Beleg beleg)
    {
        // The generated output is read back with the same reader used for archived files, so the
        // check sees what a later reader would see.
        var daten = eRechnungLeser.Lese(inhalt, dateiname);
        // Hints starting with "Gutschrift" are ignored only for cancellations and corrections; for
        // every other type each hint counts as an error.
        var relevanteHinweise = daten?.Pruefhinweise
            .Where(h => beleg.Typ is not (BelegTyp.Stornorechnung or BelegTyp.Rechnungskorrektur) || !h.StartsWith("Gutschrift", StringComparison.Ordinal))
            .ToList();
        // If nothing could be read, the list stays empty and the null case of the switch below
        // reports the failure.
        relevanteHinweise ??= [];
        // The first matching case wins. Example: number matches but the read amount is 119.00
        // against 119.01 on the document, so the amount message is returned and the format check
        // is not looked at.
        string? fehler = daten switch
        {
            null => "Die E-Rechnung wurde nicht erkannt.",
            { IstGueltigeERechnung: false } => "Das Profil der E-Rechnung ist ungültig.",
            _ when daten.Rechnungsnummer != beleg.Nummer => "Die Rechnungsnummer stimmt nicht.",
            _ when daten.Brutto != beleg.SummeBrutto =>
                $"Der Betrag stimmt nicht ({Geld.Format(daten.Brutto)} statt {Geld.Format(beleg.SummeBrutto)}).",
            _ when relevanteHinweise.Count > 0 => string.Join(" ", relevanteHinweise),
            { Pruefung: null } => "Die offiziellen Prüfregeln fehlen im Programmordner (Pruefregeln).",
            { Pruefung: { Vollstaendig: false } p } => "Die Formatprüfung war unvollständig: "
                                                       + string.Join(" ", p.Meldungen.Where(m => m.Code is "AUSWERTUNG" or "PRUEFUNG")
                                                           .Take(3).Select(m => m.Text)),
            { Pruefung: var p } when !p.Angenommen => $"Die Formatprüfung ({p.Szenario}) meldet: " +
                string.Join(" ", p.Meldungen.Where(m => m.Stufe == PruefStufe.Fehler).Take(3)
                    .Select(m => $"[{m.Code}] {m.Klartext}")),
            _ => null
        };
        // The exception rolls back the surrounding transaction and the files already written are
        // discarded, so a document with a faulty e-invoice is never finalized.
        if (fehler is not null)
        {
            throw new GeschaeftsregelException(
                $"Die E-Rechnung konnte nicht fehlerfrei erzeugt werden: {fehler} Bitte melden Sie diesen Fehler.");
        }
    }

    /// <summary>
    /// Zieht die nächste Nummer aus dem Nummernkreis; bei Rechnungen wird vorher die Nummernfolge geprüft.
    /// Eine bereits vergebene Nummer wird abgelehnt.
    /// </summary>
    static async Task<string> ZieheNummerAsync(GewerbeDbContext ctx, BelegTyp typ, DateOnly datum,
        CancellationToken ct)
    {
        // Each document type has its own number range, found by key; SingleAsync throws if it is
        // missing.
        var kreis = await ctx.Nummernkreise.SingleAsync(k => k.Schluessel == NummernkreisSchluessel.Fuer(typ), ct);
        // Only the invoice range has a sequence check; a non-null proposal stops the draw and is
        // handed to the caller through the exception.
        if (kreis.Schluessel == "Rechnung")
        {
            var vorschlag = await Rechnungsnummern.PruefeAsync(ctx, kreis, datum, ct);
            if (vorschlag is not null)
            {
                throw new NummernfolgeException(
                    $"Die Rechnungsnummern {vorschlag.Jahr} folgen einem anderen Muster (z. B. {vorschlag.Beispiel}). Bitte wählen, wie weiter nummeriert wird.", vorschlag);
            }
        }
        // Ziehe changes the tracked number range, which is saved and committed, or rolled back,
        // together with the document.
        var nummer = kreis.Ziehe(datum);
        // The number is compared against all documents of every type; a collision raises an
        // exception rather than skipping ahead.
        if (await ctx.Belege.AnyAsync(b => b.Nummer == nummer, ct))
        {
            throw new GeschaeftsregelException("Die Nummer " + nummer + " ist bereits vergeben. Bitte den Nummernkreis in den Einstellungen prüfen.");
        }
        return nummer;
    }

    /// <summary>Bereits gestellte, nicht stornierte Abschlagsrechnungen zu einem Auftrag.</summary>
    static Task<List<Beleg>> GestellteAbschlaegeAsync(GewerbeDbContext ctx, Guid auftragId,
        CancellationToken ct) =>
        ctx.Belege.AsNoTracking().Include(b => b.Positionen)
            .Where(b => b.QuellBelegId == auftragId && b.Typ == BelegTyp.Rechnung
                        && b.Rechnungsart == Rechnungsart.Abschlag && b.Festgeschrieben
                        && b.Status != BelegStatus.Storniert).ToListAsync(ct);

    /// <summary>
    /// Alle nicht stornierten Abschlagsrechnungen zu einem Auftrag, auch Entwürfe.
    /// </summary>
    static Task<List<Beleg>> AlleAbschlaegeAsync(GewerbeDbContext ctx, Guid auftragId,
        CancellationToken ct) =>
        ctx.Belege.AsNoTracking()
            .Where(b => b.QuellBelegId == auftragId && b.Typ == BelegTyp.Rechnung
                        && b.Rechnungsart == Rechnungsart.Abschlag
                        && b.Status != BelegStatus.Storniert).ToListAsync(ct);

    /// <summary>Kann aus dem Auftrag abgerechnet werden, ohne einen anderen Auftrag zu behindern?</summary>
    static async Task PruefeAuftragAsync(GewerbeDbContext ctx, Beleg auftrag, CancellationToken ct)
    {
        // An offer that already has a finalized, non-cancelled order confirmation must be billed
        // through that confirmation.
        if (auftrag.Typ == BelegTyp.Angebot
            && await ctx.Belege.AsNoTracking().FirstOrDefaultAsync(b => b.QuellBelegId == auftrag.Id
                && b.Typ == BelegTyp.Auftragsbestaetigung && b.Festgeschrieben
                && b.Status != BelegStatus.Aufgehoben, ct) is { } ab)
        {
            throw new GeschaeftsregelException($"Zu diesem Angebot gibt es die Auftragsbestätigung {ab.Nummer}. Bitte Abschläge und Rechnung dort erstellen.");
        }
        // The document must be an open order, meaning an open or accepted offer or a confirmed
        // order.
        if (!auftrag.IstOffenerAuftrag)
        {
            throw new UngueltigerStatusuebergangException("Rechnungen, Abschlags- und Schlussrechnungen entstehen nur aus offenen bzw. angenommenen Angeboten oder bestätigten Aufträgen.");
        }
    }

    /// <summary>Gestellte Abschläge als Abzüge setzen; eine Rechnung mit Abschlägen wird zur Schlussrechnung.</summary>
    static async Task AbzuegeAktualisierenAsync(GewerbeDbContext ctx, Beleg beleg, CancellationToken ct)
    {
        // Only invoices that are not partial invoices and that have a source order get deductions.
        if (beleg.Typ != BelegTyp.Rechnung || beleg.Rechnungsart == Rechnungsart.Abschlag
            || beleg.QuellBelegId is not { } auftragId)
        {
            return;
        }
        var abschlaege = await GestellteAbschlaegeAsync(ctx, auftragId, ct);
        // A plain invoice with no finalized partials stays as it is; with at least one it is
        // turned into a final invoice.
        if (beleg.Rechnungsart == Rechnungsart.Standard)
        {
            if (abschlaege.Count == 0)
            {
                return;
            }
            beleg.InSchlussrechnungUmwandeln();
        }
        // A final invoice gets its deductions set again even when the list is empty.
        beleg.SetzeAbzuege(abschlaege);
    }

    /// <summary>Beim Festschreiben: Abzüge aktualisieren, den offenen Auftrag prüfen und die Abschlagsnummer setzen.</summary>
    static async Task AuftragsbezugAktualisierenAsync(GewerbeDbContext ctx, Beleg beleg, CancellationToken ct)
    {
        // Documents without a source order skip every order check below.
        if (beleg.Typ != BelegTyp.Rechnung || beleg.QuellBelegId is not { } auftragId)
        {
            return;
        }
        await AbzuegeAktualisierenAsync(ctx, beleg, ct);
        // A plain invoice without partials returns here, so the open-order check applies only to
        // partial and final invoices.
        if (beleg.Rechnungsart == Rechnungsart.Standard)
        {
            return;
        }
        var auftrag = await ctx.Belege.AsNoTracking().SingleOrDefaultAsync(b => b.Id == auftragId, ct);
        // If the order is missing or no longer open, finalizing is refused; when the order is
        // missing, the message shows an empty number.
        if (auftrag is not { IstOffenerAuftrag: true })
        {
            throw new GeschaeftsregelException($"Der Auftrag {auftrag?.Nummer} ist nicht mehr offen (abgerechnet oder aufgehoben).");
        }
        if (beleg.Rechnungsart == Rechnungsart.Abschlag)
        {
            // This document is not finalized yet, so it is not counted: with two finalized
            // partials it becomes number 3. Drafts do not count here, unlike in AbschlagAsync.
            beleg.SetzeAbschlagsnummer((await GestellteAbschlaegeAsync(ctx, auftragId, ct)).Count + 1);
        }
    }

    /// <summary>
    /// Den Auftrag — und bei einer Auftragsbestätigung auch das Angebot dahinter — als abgerechnet
    /// markieren bzw. wieder öffnen.
    /// </summary>
    static async Task AuftragAbrechnenAsync(GewerbeDbContext ctx, Guid auftragId, bool abgerechnet,
        CancellationToken ct)
    {
        // Only offers and order confirmations are updated; any other id is ignored without error.
        var auftrag = await ctx.Belege.SingleOrDefaultAsync(b => b.Id == auftragId
            && (b.Typ == BelegTyp.Angebot || b.Typ == BelegTyp.Auftragsbestaetigung), ct);
        if (auftrag is null)
        {
            return;
        }
        Beleg.AktualisiereQuellAngebot(auftrag, abgerechnet);
        // For an order confirmation, the offer it came from is updated too, so both show the same
        // billing state.
        Beleg? angebot = auftrag.Typ == BelegTyp.Auftragsbestaetigung && auftrag.QuellBelegId is { } angebotId
            ? await ctx.Belege.SingleOrDefaultAsync(b => b.Id == angebotId && b.Typ == BelegTyp.Angebot, ct)
            : null;
        if (angebot is not null)
        {
            Beleg.AktualisiereQuellAngebot(angebot, abgerechnet);
        }
    }

    /// <summary>Genau ein Beleg wird gelesen, geändert, gespeichert.</summary>
    async Task AendereAsync(Guid id, Action<Beleg> aktion, CancellationToken ct)
    {
        // Each call uses its own context: one tracked load, the action, one save.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        var beleg = await LadeTrackedAsync(ctx, id, ct);
        // Rules and exceptions come from the Beleg method passed in; when it throws, nothing is
        // saved.
        aktion(beleg);
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Tracked, with positions and payments, so domain methods can change those collections; throws
    /// if the id does not exist.
    /// </summary>
    static Task<Beleg> LadeTrackedAsync(GewerbeDbContext ctx, Guid id, CancellationToken ct) =>
        ctx.Belege.Include(b => b.Positionen).Include(b => b.Zahlungen).SingleAsync(b => b.Id == id, ct);
}
