/*
 * Reads customer tables and old invoice files, compares them with the database and then books what
 * the user chose. Customer import has two steps: KundenAnalysierenAsync reads a table and matches
 * it against existing customers, and KundenUebernehmenAsync applies the chosen actions in one
 * transaction. Invoice import follows the same pattern: RechnungAnalysierenAsync suggests data and
 * flags duplicates by file hash and number, and RechnungUebernehmenAsync books the invoice,
 * archives the file and can record a payment. KundeAusRechnungAnlegenAsync can create a missing
 * customer from an invoice beforehand. Each file read goes through LeseDatei, and each public
 * database method opens its own context from the factory.
 */
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Protokoll;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Übernimmt Kunden- und Rechnungsdaten aus einem bisherigen Programm – Excel/CSV für
/// Kunden, PDF/E-Rechnung (XRechnung, ZUGFeRD/Factur-X) für Rechnungen.
/// </summary>
public sealed class UebernahmeService(
    IDbContextFactory<GewerbeDbContext> fabrik,
    ArchivService archiv,
    Core.Finanzen.IERechnungLeser leser,
    Core.Allgemein.IUhr uhr,
    Core.Finanzen.ITexterkennung? texterkennung = null,
    Infrastruktur.Tresor? tresor = null)
{
    /// <summary>Höchstgröße einer PDF bzw. XML.</summary>
    private const long MaxGroesse = 25L * 1024 * 1024;

    /// <summary>Dateien, aus denen Kunden gelesen werden.</summary>
    public static readonly string[] TabellenEndungen = [".xlsx", ".csv", ".txt"];

    /// <summary>Dateien, aus denen Rechnungen gelesen werden.</summary>
    public static readonly string[] RechnungsEndungen = [".pdf", ".xml"];

    /// <summary>Liest die Tabelle einer Datei – Excel, CSV oder TXT.</summary>
    public IReadOnlyList<IReadOnlyList<string>> LeseTabelle(string pfad)
    {
        // The extension is lowercased, so ".XLS" is caught too; .xls is rejected here with its own
        // message, because LeseDatei would only give the generic one.
        var endung = Path.GetExtension(pfad).ToLowerInvariant();
        if (endung == ".xls")
            throw new Core.Allgemein.GeschaeftsregelException(
                "Ältere Excel-Dateien (.xls) werden nicht unterstützt. Bitte in Excel als „Excel-Arbeitsmappe (.xlsx)“ oder als CSV speichern.");

        var inhalt = LeseDatei(pfad, TabellenEndungen, "Bitte eine Excel-Datei (.xlsx) oder eine CSV-Datei wählen.");
        if (endung == ".xlsx") return Core.Allgemein.Xlsx.Lese(inhalt, "Kunden");

        // .csv and .txt are decoded and split by the bank statement reader.
        return Core.Bank.KontoauszugLeser.CsvZeilen(Core.Bank.KontoauszugLeser.Dekodiere(inhalt));
    }

    // --- Kunden ---------------------------------------------------------------

    /// <summary>Deutet die gewählte Tabelle und gleicht sie mit den vorhandenen Kunden ab.</summary>
    public async Task<Core.Kunden.KundenUebernahmeAnalyse> KundenAnalysierenAsync(string pfad, CancellationToken ct = default)
    {
        // The file is read and checked before a context is opened, so an invalid file fails
        // without touching the database.
        var tabelle = LeseTabelle(pfad);
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // All customers, archived ones included, are loaded without tracking and reduced to the
        // fields used for matching; ZuordnungsKundenAsync instead leaves archived customers out.
        var vorhandene = (await ctx.Kunden.AsNoTracking().ToListAsync(ct))
            .Select(k => new VorhandenerKunde(k.Id, k.Kundennummer, k.Anzeigename, k.Plz, k.Ort, k.Email, k.UstIdNr, k.BisherigeKundennummer))
            .ToList();
        return Core.Kunden.KundenUebernahme.Analysiere(tabelle, vorhandene);
    }

    /// <summary>
    /// Übernimmt die gewählten Kunden in einem Vorgang – neue werden angelegt, vorhandene um leere
    /// Angaben ergänzt. Neue bekommen die nächste freie Kundennummer.
    /// </summary>
    public async Task<KundenUebernahmeErgebnis> KundenUebernehmenAsync(
        IReadOnlyList<KundenUebernahmeAuswahl> auswahl, string quelle, CancellationToken ct = default)
    {
        // Nothing is saved until after the loop, so an exception from any row leaves the
        // transaction uncommitted and no customer is written.
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);

        // SingleAsync throws unless exactly one number range with this key exists.
        var nummernkreis = await ctx.Nummernkreise.SingleAsync(n => n.Schluessel == "Kunde", ct);

        // Numbers are compared case-insensitively, and numbers drawn in this loop are added too,
        // so two new customers in one run cannot share a number.
        var vergebene = (await ctx.Kunden.AsNoTracking()
                    .Select(k => k.Kundennummer).ToListAsync(ct))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var angelegt = 0; var aktualisiert = 0; var unveraendert = 0;

        foreach (var a in auswahl)
            switch (a.Aktion)
            {
                case Core.Kunden.UebernahmeAktion.Anlegen:
                    // Die Analyse kannte die vergebenen Nummern von damals – gezogen wird die
                    // nächste freie, geprüft gegen alle vorhandenen Kunden.
                    var kundennummer = nummernkreis.Ziehe(uhr.Heute);
                    // Add returns false for a number already in use; if the range counter lags
                    // behind existing numbers, the whole import stops at the first collision.
                    if (!vergebene.Add(kundennummer))
                        throw new Core.Allgemein.GeschaeftsregelException(
                            $"Die Kundennummer {kundennummer} ist bereits vergeben. Bitte den Nummernkreis in den Einstellungen prüfen.");
                    var neu = new Core.Kunden.Kunde(kundennummer, quelle);
                    KundenUebernahme.Uebertrage(a.Daten, neu);
                    // Validation runs after the row's data has been copied, so a bad value in any
                    // selected row aborts the import.
                    Pruefe(neu, a.Zeile);
                    ctx.Kunden.Add(neu);
                    angelegt++;
                    break;
                case Core.Kunden.UebernahmeAktion.Ergaenzen:
                    // An update action without an existing id is counted as unchanged rather than
                    // treated as an error.
                    if (a.VorhandenId is not { } id) { unveraendert++; break; }
                    // Loaded with tracking, so the completed fields are written by the single save
                    // after the loop; throws if the customer no longer exists.
                    var kunde = await ctx.Kunden.SingleAsync(k => k.Id == id, ct);
                    var ergaenzt = KundenUebernahme.Ergaenze(a.Daten, kunde);
                    // If Ergaenze reports no completed field, the customer is neither validated
                    // nor given a note.
                    if (ergaenzt.Count == 0) { unveraendert++; break; }
                    Pruefe(kunde, a.Zeile);
                    kunde.VermerkeErgaenzung(ergaenzt, quelle);
                    aktualisiert++;
                    break;
                // Every other action is only counted.
                default:
                    unveraendert++;
                    break;
            }

        await ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new KundenUebernahmeErgebnis(angelegt, aktualisiert, unveraendert);
    }

    /// <summary>Prüft übernommene Werte wie die Maske – eine Datei darf nichts einschmuggeln.</summary>
    private static void Pruefe(Kunde k, int zeile)
    {
        // A row must give either a company name or a last name; after that the entity's own check
        // returns messages per field, which are joined after the row number, for example "Zeile 7:
        // …".
        if (string.IsNullOrWhiteSpace(k.Firmenname) && string.IsNullOrWhiteSpace(k.Nachname))
            throw new Core.Allgemein.GeschaeftsregelException($"Zeile {zeile}: Bitte einen Firmennamen oder einen Nachnamen angeben.");
        var fehler = k.Pruefe();
        if (fehler.Count > 0)
            throw new Core.Allgemein.GeschaeftsregelException($"Zeile {zeile}: {string.Join(" ", fehler.Values)}");
    }

    // --- Rechnungen -----------------------------------------------------------

    /// <summary>Die nicht archivierten Kunden als Zuordnungs-Abbilder.</summary>
    public async Task<IReadOnlyList<ZuordnungsKunde>> ZuordnungsKundenAsync(CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // Only non-archived customers are offered for assignment.
        var kunden = await ctx.Kunden.AsNoTracking().Where(k => !k.Archiviert).ToListAsync(ct);
        return kunden.Select(k => new ZuordnungsKunde(k.Id, k.Kundennummer, k.BisherigeKundennummer,
            k.Anzeigename, k.Email, k.Plz, k.Ort, k.UstIdNr)).ToList();
    }

    /// <summary>
    /// Liest eine Rechnung – PDF oder E-Rechnung (XRechnung, ZUGFeRD/Factur-X) – und schlägt
    /// Belegart, Nummer, Datum, Gegenstand und Kunde vor; ob die Nummer frei ist, wird geprüft.
    /// </summary>
    public async Task<RechnungsAnalyse> RechnungAnalysierenAsync(string pfad, CancellationToken ct = default)
    {
        var inhalt = LeseDatei(pfad, RechnungsEndungen, "Bitte die Rechnung als PDF oder als E-Rechnung (XML) wählen.");
        var name = Path.GetFileName(pfad);
        // The hash covers the raw bytes and is later compared with the hashes of archived beleg
        // files.
        var hash = ArchivService.Hash(inhalt);

        var kunden = await ZuordnungsKundenAsync(ct);

        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // SingleAsync requires exactly one company profile; its IBAN and display name are passed
        // to the text parser.
        var profil = await ctx.Firmenprofile.AsNoTracking().SingleAsync(ct);
        // This flag only informs the user; the analysis continues, and the import itself blocks
        // the duplicate.
        var bereitsUebernommen = await ctx.Archivdateien.AsNoTracking()
            .AnyAsync(a => a.BezugTyp == "Beleg" && a.Sha256 == hash, ct);

        // A null result sends the file down the text path.
        var erechnung = leser.Lese(inhalt, name);
        var textGelesen = false;
        RechnungsVorschlag vorschlag;
        if (erechnung is not null)
            vorschlag = RechnungsUebernahme.AusERechnung(erechnung, kunden);
        else
        {
            // An XML file the reader could not use is rejected, whereas a PDF goes on to text
            // recognition.
            if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                throw new Core.Allgemein.GeschaeftsregelException($"„{name}“ ist keine E-Rechnung (XRechnung bzw. ZUGFeRD/Factur-X).");
            // Das Deuten eines frei gebauten Layouts ist Kür. Schlägt es fehl, bleibt die Datei
            // übernehmbar – Nummer und Datum lassen sich weiterhin von Hand eintragen.
            var text = texterkennung is null ? "" : await texterkennung.TextAsync(inhalt, name, ct);
            // Without a recognizer, or with blank text, the suggestion stays empty and the file
            // can still be imported by hand.
            textGelesen = !string.IsNullOrWhiteSpace(text);
            try
            {
                // Parsing runs on the thread pool; the token only stops it from starting, and only
                // a regex timeout is caught, while other exceptions propagate.
                vorschlag = textGelesen
                    ? await Task.Run(() => RechnungsUebernahme.AusText(text, uhr.Heute, kunden, profil.Iban, profil.Anzeigename), ct)
                    : new RechnungsVorschlag();
            }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException)
            {
                // Ein fremdes Layout darf die Übernahme nicht lähmen – ohne Vorschläge geht sie weiter.
                vorschlag = new RechnungsVorschlag();
            }
        }

        // The database is queried only when a number was suggested.
        var nummerVergeben = vorschlag.Nummer is not null && await NummerVergebenAsync(ctx, vorschlag.Nummer, ct);
        return new RechnungsAnalyse(pfad, name, vorschlag, erechnung, textGelesen, bereitsUebernommen, nummerVergeben);
    }

    /// <summary>Ob eine Rechnungsnummer bereits vergeben ist – unabhängig von Groß und Klein.</summary>
    public async Task<bool> NummerVorhandenAsync(string nummer, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        return await NummerVergebenAsync(ctx, nummer, ct);
    }

    /// <summary>Ob eine Rechnungsnummer bereits vergeben ist – unabhängig von Groß und Klein.</summary>
    private static Task<bool> NummerVergebenAsync(GewerbeDbContext ctx, string nummer, CancellationToken ct)
    {
        // Both sides are trimmed and lowercased, so " re-100 " matches a stored "RE-100".
        var n = nummer.Trim().ToLowerInvariant();
        return ctx.Belege.AsNoTracking().AnyAsync(b => b.Nummer != null && b.Nummer.Trim().ToLower() == n, ct);
    }

    /// <summary>
    /// Übernimmt die alte Rechnung als verbuchten Beleg des gewählten Kunden und archiviert die
    /// Datei dazu; eine angegebene Zahlung wird gleich erfasst.
    /// </summary>
    public async Task<Guid> RechnungUebernehmenAsync(string pfad, Guid kundeId,
        UebernahmeRechnung daten, UebernahmeZahlung? zahlung, CancellationToken ct = default)
    {
        // The file is read and checked before any transaction is opened.
        var inhalt = LeseDatei(pfad, RechnungsEndungen, "Bitte die Rechnung als PDF oder als E-Rechnung (XML) wählen.");
        // The trimmed number is used for the duplicate check, the beleg and the archive file name.
        var nummer = daten.Nummer.Trim();

        // A payment dated after today is rejected before the database is touched.
        if (zahlung is { } z && z.Datum > uhr.Heute)
            throw new Core.Allgemein.GeschaeftsregelException("Das Zahlungsdatum liegt in der Zukunft.");

        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);
        // Archived files are recorded here because the database transaction does not roll back
        // file writes; the catch block deletes them.
        var geschrieben = new List<string>();
        try
        {
            // Dieselbe Rechnung zweimal übernommen wäre eine Doppelzählung – daher die Nummer
            // vor dem Speichern prüfen.
            if (await NummerVergebenAsync(ctx, nummer, ct))
                throw new Core.Allgemein.GeschaeftsregelException($"Die Rechnungsnummer {nummer} ist bereits vorhanden – die Rechnung wurde wohl schon übernommen.");
            // The hash is checked as well, because the same file may already have been imported
            // under another number.
            var hash = ArchivService.Hash(inhalt);
            // Dieselbe Datei kann auch unter einer anderen Nummer übernommen worden sein.
            var vorhanden = await ctx.Archivdateien.AsNoTracking()
                .Where(a => a.BezugTyp == "Beleg" && a.Sha256 == hash)
                .Join(ctx.Belege.AsNoTracking(), a => a.BezugId, b => b.Id, (a, b) => b.Nummer)
                .FirstOrDefaultAsync(ct);
            // The join supplies the invoice number for the message; the second query also blocks
            // archive entries for which the join yields no number, and then a generic message is
            // given.
            if (vorhanden is not null || await ctx.Archivdateien.AnyAsync(a => a.BezugTyp == "Beleg" && a.Sha256 == hash, ct))
                throw new Core.Allgemein.GeschaeftsregelException(
                    vorhanden is not null
                        ? $"Diese Datei ist bereits als Rechnung {vorhanden} archiviert – sie wurde wohl schon übernommen."
                        : "Diese Datei ist bereits als Beleg archiviert – sie wurde wohl schon übernommen.");

            // Throws if the customer id is unknown; this happens inside the try block, so nothing
            // is committed.
            var kunde = await ctx.Kunden.SingleAsync(k => k.Id == kundeId, ct);
            var profil = await ctx.Firmenprofile.SingleAsync(ct);

            // The record copy carries the trimmed number into the new beleg.
            var beleg = Beleg.UebernommeneRechnung(kunde, daten with { Nummer = nummer });
            ctx.Belege.Add(beleg);
            // The first save writes the beleg inside the open transaction before it is finalized;
            // the save before the commit stores the remaining changes.
            await ctx.SaveChangesAsync(ct);
            // Sender details from the company profile are serialized to JSON and stored with the
            // finalized beleg.
            beleg.UebernahmeAbschliessen(nummer, uhr.JetztUtc, Core.Belege.Druck.AbsenderDaten.Aus(profil).AlsJson());

            // Die verbuchte Fassung ist die PDF der Rechnung; bei einer E-Rechnung die XML – sie
            // bleibt so auch für eine spätere DE-16931-Prüfung erhalten.
            var endung = Path.GetExtension(pfad).ToLowerInvariant();
            // The archive name is the number, the original file name and the lowercased extension;
            // for example "R-17" and "alt.PDF" give "R-17_alt.pdf", filed under the beleg date's
            // year.
            var (_, zieldatei) = archiv.Speichere(ctx, inhalt, beleg.Belegdatum.Year, "Rechnungen",
                $"{nummer}_{Path.GetFileNameWithoutExtension(pfad)}{endung}",
                endung == ".xml" ? "application/xml" : "application/pdf", "Beleg", beleg.Id);
            geschrieben.Add(zieldatei);

            // Eine bereits bezahlte Rechnung wird gleich voll ausgeglichen.
            if (zahlung is { } ez)
                beleg.ErfasseZahlung(ez.Datum, beleg.SummeBrutto, ez.Art, "Übernommen aus dem bisherigen Programm");

            // A payment, if given, settles the full gross total; this method cannot record a
            // partial amount.
            await ctx.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            return beleg.Id;
        }
        catch
        {
            // Archived files are deleted and the exception is rethrown; the transaction is
            // disposed without a commit.
            foreach (var datei in geschrieben) archiv.Verwerfe(datei);
            throw;
        }
    }

    /// <summary>
    /// Legt aus einer Rechnung einen Kunden mit dem angegebenen Namen an – Anschrift und übrige
    /// Angaben der E-Rechnung nur, wenn der Name noch der des Käufers ist. Land, E-Mail,
    /// USt-IdNr. und PLZ, die die Prüfung ablehnt, werden verworfen.
    /// </summary>
    public async Task<Guid> KundeAusRechnungAnlegenAsync(string name, Core.Finanzen.ERechnungDaten? e, string quelle, CancellationToken ct = default)
    {
        // A blank name is rejected before a context is opened.
        if (string.IsNullOrWhiteSpace(name))
            throw new Core.Allgemein.GeschaeftsregelException("Bitte den Namen des Kunden angeben.");

        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        await using var tx = await ctx.Database.BeginTransactionAsync(ct);

        var nummernkreis = await ctx.Nummernkreise.SingleAsync(n => n.Schluessel == "Kunde", ct);
        // Unlike the bulk import, the drawn number is checked directly against the database,
        // comparing for exact equality.
        var nummer = nummernkreis.Ziehe(uhr.Heute);
        if (await ctx.Kunden.AnyAsync(k => k.Kundennummer == nummer, ct))
            throw new Core.Allgemein.GeschaeftsregelException($"Die Kundennummer {nummer} ist bereits vergeben. Bitte den Nummernkreis prüfen.");

        // A customer created this way is always a company with the trimmed name.
        var kunde = new Kunde(nummer, quelle) { Firmenname = name.Trim(), Typ = Kundentyp.Gewerblich };
        // Address and other e-invoice details are copied only when the buyer name and the given
        // name give the same key; otherwise only the name is set.
        if (e is not null && KundenUebernahme.NameSchluessel(e.Kaeufer) == KundenUebernahme.NameSchluessel(name))
        {
            kunde.Strasse = e.KaeuferStrasse;
            kunde.Plz = e.KaeuferPlz;
            kunde.Ort = e.KaeuferOrt;
            // A two-letter country code is uppercased; any other value, or none, becomes "DE".
            kunde.Land = e.KaeuferLand is { Length: 2 } l ? l.ToUpperInvariant() : "DE";
            kunde.Email = e.KaeuferEmail ?? "";
            kunde.UstIdNr = e.KaeuferUstIdNr ?? "";
            kunde.BisherigeKundennummer = e.KaeuferKennung ?? "";
            // Werte, die die Prüfung ablehnt, werden verworfen – der Kunde lässt sich trotzdem anlegen.
            var fehler = kunde.Pruefe();
            // Rejected country, e-mail and VAT id are reset from one validation pass, so the
            // customer can still be saved.
            if (fehler.ContainsKey(nameof(Kunde.Land))) kunde.Land = "DE";
            if (fehler.ContainsKey(nameof(Kunde.Email))) kunde.Email = "";
            if (fehler.ContainsKey(nameof(Kunde.UstIdNr))) kunde.UstIdNr = "";
            // The postcode is checked by a fresh validation pass that runs after the other resets.
            if (kunde.Pruefe().ContainsKey(nameof(Kunde.Plz))) kunde.Plz = "";
        }
        ctx.Kunden.Add(kunde);
        await ctx.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return kunde.Id;
    }

    /// <summary>
    /// Prüft den Rechnungsnummernkreis gegen die vorhandenen Rechnungen und schlägt eine
    /// Fortsetzung vor.
    /// </summary>
    public async Task<NummernfolgeVorschlag> NummernkreisPruefenAsync(CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // The check and the suggestion are left to Rechnungsnummern, using today's date from the
        // clock.
        return await Rechnungsnummern.PruefeAsync(ctx, uhr.Heute, ct);
    }

    /// <summary>Setzt den Rechnungsnummernkreis um den gewählten Vorschlag fort.</summary>
    public async Task NummernkreisFortsetzenAsync(NummernfolgeVorschlag vorschlag, bool altesFormat, CancellationToken ct = default)
    {
        await using var ctx = await fabrik.CreateDbContextAsync(ct);
        // The chosen suggestion and the format flag are passed on unchanged.
        await Rechnungsnummern.AnwendenAsync(ctx, uhr.Heute, vorschlag, altesFormat, ct);
    }

    /// <summary>Liest die Datei, wie sie auch archiviert wird – mit denselben Prüfungen.</summary>
    public byte[] LeseRechnung(string pfad) =>
        LeseDatei(pfad, RechnungsEndungen, "Bitte die Rechnung als PDF oder als E-Rechnung (XML) wählen.");

    /// <summary>
    /// The checks run in order: extension, then existence, then size; the limit is 26,214,400
    /// bytes, so a file of exactly that size passes.
    /// </summary>
    private byte[] LeseDatei(string pfad, string[] endungen, string meldung)
    {
        if (!endungen.Contains(Path.GetExtension(pfad).ToLowerInvariant()))
            throw new Core.Allgemein.GeschaeftsregelException(meldung);
        var info = new FileInfo(pfad);
        if (!info.Exists) throw new Core.Allgemein.GeschaeftsregelException($"Die Datei „{pfad}“ wurde nicht gefunden.");
        if (info.Length > MaxGroesse) throw new Core.Allgemein.GeschaeftsregelException("Die Datei ist zu groß (max. 25 MB).");
        // Reads through the vault when one is provided, and falls back to a plain read when there
        // is none or it returns null.
        return tresor?.LeseDatei(pfad) ?? File.ReadAllBytes(pfad);
    }
}
