/*
 * Plans and carries out the erasure of a customer's data, and clears records whose retention
 * period has ended. PlaneAsync returns both a plan and the set of ids to erase; LoeschantragAsync
 * executes that set through Loeschung.AusfuehrenAsync. When the plan is not complete, a callback
 * then locks the customer until the plan's end date. PruefeAsync and LoeschenAsync re-read the
 * plan through PlanAsync and turn it into a status or a refusal. FristenbereinigungAsync erases
 * only confirmed items whose fingerprint still matches a fresh computation, and it drops locked
 * customers who would keep records.
 */
using System.IO.Compression;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Fahrten;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Löschung und Datenauskunft (Art. 17 und 15 DSGVO) sowie die Fristenbereinigung.
/// Was der Aufbewahrungspflicht unterliegt, wird nicht gelöscht; der Kunde wird dafür
/// gesperrt (Verarbeitungssperre, Art. 18 DSGVO).
/// </summary>
public sealed partial class DatenschutzService
{
    private readonly IDbContextFactory<GewerbeDbContext> _fabrik;
    private readonly ArchivService _archiv;
    private readonly IBerichtPdfErzeuger _berichte;
    private readonly IDatenpfade _pfade;
    private readonly IUhr _uhr;
    /// <summary>
    /// Optional; when null, EmailEntwuerfe reads the files directly from disk.
    /// </summary>
    private readonly Tresor? _tresor;

    public DatenschutzService(
        IDbContextFactory<GewerbeDbContext> fabrik,
        ArchivService archiv,
        IBerichtPdfErzeuger berichte,
        IDatenpfade pfade,
        IUhr uhr,
        Tresor? tresor = null)
    {
        _fabrik = fabrik;
        _archiv = archiv;
        _berichte = berichte;
        _pfade = pfade;
        _uhr = uhr;
        _tresor = tresor;
    }

    /// <summary>Ohne Speichern, denn geplant wird für die Anzeige und für die Prüfung.</summary>
    public async Task<LoeschPlan> PlanAsync(Guid kundeId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        return (await PlaneAsync(ctx, kundeId, ct)).Plan;
    }

    /// <summary>
    /// Der Löschantrag (Art. 17 DSGVO): stellt den Löschplan zusammen und führt ihn
    /// aus. Was die Aufbewahrung hält, wird als Sperre auf den Kunden verlegt
    /// (Art. 18 DSGVO), der Rest wird gelöscht.
    /// </summary>
    public async Task<(LoeschPlan Plan, IReadOnlyList<string> Hinweise)> LoeschantragAsync(
        Guid kundeId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The plan and the id set come from the same context, and only this set is passed on for
        // execution.
        var (plan, menge) = await PlaneAsync(ctx, kundeId, ct);
        // An impossible plan stops here, before anything is erased, using the plan's summary as
        // the message.
        if (!plan.Moeglich)
            throw new GeschaeftsregelException(plan.Zusammenfassung);

        // Both values are read before execution, so the lock uses the request time and the plan's
        // end date rather than values from when the callback runs.
        var jetzt = _uhr.JetztUtc;
        var gesperrt = plan.GesperrtBis;
        // The label and the anonymous details describe the outcome; the callback is passed only
        // for a partial erasure.
        var hinweise = await Loeschung.AusfuehrenAsync(ctx, menge, _pfade, _uhr,
            plan.Vollstaendig ? "Geloescht (DSGVO)" : "Gesperrt (DSGVO)",
            new
            {
                Grund = plan.Vollstaendig
                    ? "Löschung nach Art. 17 DSGVO – keine Aufbewahrungspflicht (mehr)"
                    : "Löschantrag nach Art. 17 DSGVO – Rest gesperrt nach Art. 18 DSGVO bis zum Ende der Aufbewahrungsfrist",
                Kunde = kundeId,
                plan.GesperrtBis,
                Belege = menge.Belege.Count,
                Dateien = menge.Archivdateien.Count,
            },
            plan.Vollstaendig ? null : async (GewerbeDbContext sperrKontext) =>
            {
                // The customer is reloaded through the callback's context; SingleAsync throws
                // unless exactly one row matches. The `!` relies on GesperrtBis being set whenever
                // the plan is not complete.
                var k = await sperrKontext.Kunden.SingleAsync(h => h.Id == kundeId, ct);
                k.Sperren(jetzt, gesperrt!.Value);
                await sperrKontext.SaveChangesAsync(ct);
            }, ct);
        return (plan, hinweise);
    }

    public async Task<LoeschPruefung> PruefeAsync(Guid kundeId, CancellationToken ct = default)
    {
        // Maps the plan to three states: not possible becomes Aktiv, partial becomes
        // Aufbewahrungspflicht with the end date, and complete becomes Loeschbar.
        var plan = await PlanAsync(kundeId, ct);
        if (!plan.Moeglich)
            return new LoeschPruefung(LoeschStatus.Aktiv, null, plan.Zusammenfassung);
        if (!plan.Vollstaendig)
            return new LoeschPruefung(LoeschStatus.Aufbewahrungspflicht, plan.GesperrtBis,
                "Unterlagen dieses Kunden unterliegen der Aufbewahrungspflicht bis " +
                $"{plan.GesperrtBis!.Value.FormatDatum()} (§ 147 AO, § 14b UStG). " +
                "Ein Löschantrag löscht sofort alles andere und sperrt den Rest bis dahin.");
        return new LoeschPruefung(LoeschStatus.Loeschbar, null,
            "Für diesen Kunden besteht keine Aufbewahrungspflicht (mehr). Er kann endgültig gelöscht werden.");
    }

    /// <summary>Löscht einen Kunden endgültig. Der Plan muss das ausdrücklich so aussagen.</summary>
    public async Task LoeschenAsync(Guid kundeId, CancellationToken ct = default)
    {
        // Only a complete plan passes. Otherwise the message comes from PruefeAsync if erasure is
        // possible, or from the plan summary if it is not.
        var plan = await PlanAsync(kundeId, ct);
        if (!plan.Vollstaendig)
        {
            var hinweis = plan.Moeglich ? (await PruefeAsync(kundeId, ct)).Text : plan.Zusammenfassung;
            throw new GeschaeftsregelException(hinweis);
        }
        // LoeschantragAsync builds its own plan again rather than reusing the one checked above.
        await LoeschantragAsync(kundeId, ct);
    }

    /// <summary>
    /// Returns the paths of stored .eml files in the Versand folder under Dokumente whose bytes
    /// contain the given address, ignoring case.
    /// </summary>
    private List<string> EmailEntwuerfe(string adresse)
    {
        var gefunden = new List<string>();
        var ordner = Path.Combine(_pfade.Dokumente, "Versand");
        // A blank address or a missing folder yields an empty list, without touching the file
        // system.
        if (String.IsNullOrWhiteSpace(adresse) || !Directory.Exists(ordner))
            return gefunden;
        // FileNotFoundException, DirectoryNotFoundException und PathTooLongException erben von IOException;
        // UnauthorizedAccessException muss separat stehen.

        var ziel = System.Text.Encoding.UTF8.GetBytes(adresse.Trim().ToLowerInvariant());
        // Only the top level of the folder is searched; subfolders are not searched.
        foreach (var datei in Directory.EnumerateFiles(ordner, "*.eml"))
        {
            try
            {
                // If the vault is present but returns null, the raw file bytes are read instead.
                var inhalt = _tresor?.LeseDatei(datei) ?? File.ReadAllBytes(datei);
                for (int i = 0; i < inhalt.Length; i++)
                {
                    // Bytes 65 to 90 are ASCII 'A' to 'Z', so adding 32 lowercases them in place
                    // ('M' 77 becomes 'm' 109). Non-ASCII letters stay unchanged.
                    if (inhalt[i] is >= 65 and <= 90)
                        inhalt[i] += 32;
                }
                // Der Inhalt ist oben auf Kleinbuchstaben gebracht, daher findet IndexOf die Adresse
                // ohne Rücksicht auf Groß- und Kleinschreibung.
                if (System.MemoryExtensions.IndexOf(inhalt.AsSpan(), ziel) >= 0)
                    gefunden.Add(datei);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Security.Cryptography.CryptographicException)
            {
                // Nicht lesbar: übergehen.
            }
        }
        return gefunden;
    }

    /// <summary>
    /// Each returned item carries the Schluessel and Fingerabdruck that FristenbereinigungAsync
    /// later compares against a fresh computation.
    /// </summary>
    public async Task<IReadOnlyList<FristPosten>> FristenVorschauAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        return (await FristenTeileAsync(ctx, ct)).Select(t => t.Posten).ToList();
    }

    /// <summary>
    /// True only if every receipt, reminder, proof of service, work entry and trip of the customer
    /// is in the set. Other kinds of records are not checked, and a customer with none of these
    /// records gives true.
    /// </summary>
    private static async Task<bool> NichtsUebrigAsync(
        GewerbeDbContext ctx, Guid kundeId, Loeschmenge menge, CancellationToken ct)
    {
        var rest = await ctx.Belege.Where(b => b.KundeId == kundeId).Select(b => b.Id).ToListAsync(ct);
        var restMahnungen = await ctx.Mahnungen.Where(x => x.KundeId == kundeId).Select(x => x.Id).ToListAsync(ct);
        var restNachweise = await ctx.Leistungsnachweise.Where(x => x.KundeId == kundeId).Select(x => x.Id).ToListAsync(ct);
        var restArbeit = await ctx.Arbeitseintraege.Where(x => x.KundeId == kundeId).Select(x => x.Id).ToListAsync(ct);
        var restFahrten = await ctx.Fahrten.Where(x => x.KundeId == kundeId).Select(x => x.Id).ToListAsync(ct);

        return rest.All(menge.Belege.Contains)
            && restMahnungen.All(menge.Mahnungen.Contains)
            && restNachweise.All(menge.Nachweise.Contains)
            && restArbeit.All(menge.Arbeitseintraege.Contains)
            && restFahrten.All(menge.Fahrten.Contains);
    }

    /// <summary>
    /// Builds the union of all sets; the hash sets drop duplicate ids. Ordner and Dateien are lists
    /// that are only appended to, so they can hold repeats, and an empty input yields an empty set.
    /// </summary>
    private static Loeschmenge Vereinige(IEnumerable<Loeschmenge> mengen)
    {
        var gesamt = new Loeschmenge();
        foreach (var m in mengen)
        {
            gesamt.Belege.UnionWith(m.Belege);
            gesamt.Mahnungen.UnionWith(m.Mahnungen);
            gesamt.Nachweise.UnionWith(m.Nachweise);
            gesamt.Archivdateien.UnionWith(m.Archivdateien);
            gesamt.Arbeitseintraege.UnionWith(m.Arbeitseintraege);
            gesamt.Anliegen.UnionWith(m.Anliegen);
            gesamt.Termine.UnionWith(m.Termine);
            gesamt.Vertraege.UnionWith(m.Vertraege);
            gesamt.Fahrten.UnionWith(m.Fahrten);
            gesamt.Bankumsaetze.UnionWith(m.Bankumsaetze);
            gesamt.Historie.UnionWith(m.Historie);
            gesamt.Kunden.UnionWith(m.Kunden);
            gesamt.NurProtokoll.UnionWith(m.NurProtokoll);
            gesamt.Ordner.AddRange(m.Ordner);
            gesamt.Dateien.AddRange(m.Dateien);
        }
        return gesamt;
    }

    /// <summary>
    /// Each id becomes a kind letter plus 32 hex digits, for example "B…" for a receipt and "K…"
    /// for a customer. Ordinal sorting makes the text independent of set order; the first 16 hex
    /// characters of its SHA-256 are kept. NurProtokoll, Ordner and Dateien are not included.
    /// </summary>
    private static string Fingerabdruck(Loeschmenge m)
    {
        (string Kennung, HashSet<Guid> Ids)[] teile =
        [
            ("B", m.Belege), ("M", m.Mahnungen), ("N", m.Nachweise), ("D", m.Archivdateien),
            ("A", m.Arbeitseintraege), ("Q", m.Anliegen), ("T", m.Termine), ("V", m.Vertraege),
            ("F", m.Fahrten), ("U", m.Bankumsaetze), ("H", m.Historie), ("K", m.Kunden),
        ];
        var text = string.Join("|", teile
            .SelectMany(t => t.Ids.Select(id => $"{t.Kennung}{id:N}"))
            .Order(StringComparer.Ordinal));
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text)))[..16];
    }

    public async Task<FristErgebnis> FristenbereinigungAsync(
        IReadOnlyCollection<FristPosten> bestaetigt, bool keineAblaufhemmung, CancellationToken ct = default)
    {
        // Without the confirmation, the call fails before any data is read.
        if (!keineAblaufhemmung)
            throw new GeschaeftsregelException(
                "Bitte bestätigen Sie, dass keine Außenprüfung, kein Einspruch und keine vorläufige " +
                "Steuerfestsetzung die Aufbewahrung verlängert (§ 147 Abs. 3 Satz 5 AO).");

        // An empty selection returns a zero result without opening a context.
        if (bestaetigt.Count == 0)
            return new FristErgebnis(0, 0, 0, 0, 0, []);

        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // The items are recomputed from the current data; ToDictionary would throw if two of them
        // shared a Schluessel.
        var vorhanden = (await FristenTeileAsync(ctx, ct)).ToDictionary(t => t.Posten.Schluessel);
        var gewaehlt = new List<FristTeil>();
        // A key that was selected twice counts once, and the first entry is kept.
        foreach (var angeklickt in bestaetigt.DistinctBy(p => p.Schluessel))
        {
            // A missing key, or a changed id set (for example a receipt added since the preview),
            // changes the fingerprint and aborts the whole call before any erasure.
            if (!vorhanden.TryGetValue(angeklickt.Schluessel, out var teil) ||
                teil.Posten.Fingerabdruck != angeklickt.Fingerabdruck)
            {
                throw new GeschaeftsregelException(
                    $"Die Liste hat sich seit der Anzeige geändert ({angeklickt.Art} {angeklickt.Bezeichnung}). " +
                    "Es wurde nichts gelöscht – bitte öffnen Sie die Fristenbereinigung erneut und prüfen Sie die Auswahl.");
            }
            gewaehlt.Add(teil);
        }

        var hinweise = new List<string>();

        // Ein gesperrter Kunde darf nur gelöscht werden, wenn danach von ihm nichts mehr übrig ist.
        var ohneKunden = Vereinige(gewaehlt.Where(t => t.GesperrterKunde is null).Select(t => t.Menge));
        // The loop runs over a copy, so removing entries from gewaehlt inside it is allowed.
        foreach (var kundenTeil in gewaehlt.Where(t => t.GesperrterKunde is not null).ToList())
        {
            if (!await NichtsUebrigAsync(ctx, kundenTeil.GesperrterKunde!.Value, ohneKunden, ct))
            {
                gewaehlt.Remove(kundenTeil);
                hinweise.Add($"Kunde {kundenTeil.Posten.Bezeichnung} bleibt gesperrt, weil nicht alle seine Einträge gelöscht wurden.");
            }
        }

        // The set is rebuilt after the removals; if nothing is left, only the hints are returned.
        var menge = Vereinige(gewaehlt.Select(t => t.Menge));
        if (menge.Leer)
            return new FristErgebnis(0, 0, 0, 0, 0, hinweise);

        // Both counts are taken after the removals, so customers who stay locked are not counted.
        int vorgaenge = gewaehlt.Count(t => t.Art == Art.Vorgang);
        int kunden = gewaehlt.Count(t => t.GesperrterKunde is not null);

        var ergebnis = await Loeschung.AusfuehrenAsync(ctx, menge, _pfade, _uhr,
            "Fristenbereinigung",
            new
            {
                Grund = "Löschung nach Ablauf der Aufbewahrungsfristen (§ 147 AO, § 14b UStG; Art. 5 Abs. 1 lit. e, Art. 17 DSGVO)",
                Bestaetigt = gewaehlt.Count,
                Vorgaenge = vorgaenge,
                Belege = menge.Belege.Count,
                Fahrten = menge.Fahrten.Count,
                Bankumsaetze = menge.Bankumsaetze.Count,
                Dateien = menge.Archivdateien.Count,
                Kunden = kunden,
            },
            null, ct);
        hinweise.AddRange(ergebnis);
        // The order is: cases, trips, bank transactions, archive files, customers.
        return new FristErgebnis(vorgaenge, menge.Fahrten.Count, menge.Bankumsaetze.Count, menge.Archivdateien.Count, kunden,
            hinweise);
    }

    /// <summary>Löscht die Dateien, deren Löschung noch aussteht.</summary>
    public async Task<IReadOnlyList<string>> AusstehendeDateienLoeschenAsync(CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // Uses its own context and delegates the work to Loeschung.
        return await Loeschung.DateienLoeschenAsync(ctx, _pfade, ct);
    }

    /// <summary>Vermerkt die Datenauskunft am Kunden, solange er nicht gesperrt ist.</summary>
    public async Task AuskunftVermerkenAsync(Guid kundeId, CancellationToken ct = default)
    {
        await using var ctx = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws for an unknown id; a locked customer is left unchanged and nothing is
        // saved.
        var kunde = await ctx.Kunden.SingleAsync(k => k.Id == kundeId, ct);
        if (!kunde.IstGesperrt)
        {
            kunde.VermerkeDatenauskunft();
            await ctx.SaveChangesAsync(ct);
        }
    }

    private static void Eintrag(ZipArchive zip, string name, byte[] inhalt)
    {
        // Disposing the stream closes the entry, which has to happen before the archive can create
        // the next one.
        using var strom = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
        strom.Write(inhalt);
    }
}
