/*
 * Assembles a data-protection access report for one customer. It loads every record linked to the
 * customer through one database context and turns the records into titled table sections for a
 * PDF. It then packs the PDF, a JSON copy of the raw records and copies of stored documents into
 * an in-memory ZIP. The loaded lists feed three consumers in turn: the PDF sections, the JSON
 * object and the ZIP loop. Ids gathered from all loaded records select the matching change-log
 * entries, so every record query has to finish before the audit query runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Arbeit;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Datenschutz;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

public sealed partial class DatenschutzService
{
    /// <summary>Für die maschinenlesbare Kopie: eingerückt, Zyklen zwischen Entitäten werden ausgelassen.</summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles };

    /// <summary>
    /// Returns the ZIP bytes and a download file name. The whole archive, including every attached
    /// document, is built in memory and held as one byte array.
    /// </summary>
    public async Task<(byte[] Inhalt, string Dateiname)> ErstelleAuskunft(Guid kundeId, CancellationToken ct)
    {
        // The context stays open until the method ends, because PlaneAsync near the end is given
        // this same context.
        await using var db = await _fabrik.CreateDbContextAsync(ct);
        // SingleAsync throws when the id matches no customer, and the profile query throws unless
        // exactly one company profile row exists; AsNoTracking is used throughout because nothing
        // is written back.
        var kunde = await db.Kunden.AsNoTracking().SingleAsync(k => k.Id == kundeId, ct);
        var profil = await db.Firmenprofile.AsNoTracking().SingleAsync(ct);

        // Positions and payments are loaded with each document because the payment table, the
        // bank-transaction filter and the change-log id set all read them from these objects.
        var belege = await db.Belege.AsNoTracking().Include(b => b.Positionen).Include(b => b.Zahlungen)
            .Where(b => b.KundeId == kundeId).OrderBy(b => b.Belegdatum).ToListAsync(ct);
        var mahnungen = await db.Mahnungen.AsNoTracking().Where(m => m.KundeId == kundeId).OrderBy(m => m.Datum).ToListAsync(ct);
        var anliegen = await db.Anliegen.AsNoTracking().Where(a => a.KundeId == kundeId).ToListAsync(ct);
        var arbeit = await db.Arbeitseintraege.AsNoTracking().Where(a => a.KundeId == kundeId).OrderBy(a => a.Datum).ToListAsync(ct);
        var termine = await db.Termine.AsNoTracking().Where(t => t.KundeId == kundeId).ToListAsync(ct);
        var nachweise = await db.Leistungsnachweise.AsNoTracking().Where(n => n.KundeId == kundeId).ToListAsync(ct);
        var vorlagen = await db.WiederkehrendeRechnungen.AsNoTracking().Where(v => v.KundeId == kundeId).ToListAsync(ct);
        var ereignisse = await db.Ereignisse.AsNoTracking().Where(e => e.KundeId == kundeId).OrderBy(e => e.Zeitpunkt).ToListAsync(ct);
        var fahrten = await db.Fahrten.AsNoTracking().Where(f => f.KundeId == kundeId).OrderBy(f => f.Datum).ToListAsync(ct);
        var belegIds = belege.Select(b => b.Id).ToList();
        var zahlungIds = belege.SelectMany(b => b.Zahlungen).Select(z => z.Id).ToList();
        // A bank transaction is matched through either a document id or a payment id of this
        // customer, so one linked to both is still returned once by this single query.
        var umsaetze = await db.Bankumsaetze.AsNoTracking()
            .Where(u => (u.BelegId != null && belegIds.Contains(u.BelegId!.Value))
                     || (u.ZahlungId != null && zahlungIds.Contains(u.ZahlungId!.Value)))
            .OrderBy(u => u.Buchungsdatum).ToListAsync(ct);
        // Archived files point to their owner through BezugId, and only documents, reminders and
        // service records are used as owners here; case attachments are taken from folders further
        // down instead.
        var bezug = belegIds
            .Concat(mahnungen.Select(m => m.Id)).Concat(nachweise.Select(n => n.Id)).ToList();
        var dateien = await db.Archivdateien.AsNoTracking().Where(a => bezug.Contains(a.BezugId)).OrderBy(a => a.ArchiviertAm).ToListAsync(ct);

        // Every loaded id, including positions, payments, bank transactions and archived files,
        // becomes a string because change-log entries store EntitaetId as text; the HashSet drops
        // duplicates before Contains becomes a database filter.
        var eigeneIds = new[] { kunde.Id }
            .Concat(belegIds).Concat(belege.SelectMany(b => b.Positionen).Select(p => p.Id))
            .Concat(zahlungIds).Concat(mahnungen.Select(m => m.Id))
            .Concat(anliegen.Select(a => a.Id)).Concat(arbeit.Select(a => a.Id)).Concat(termine.Select(t => t.Id))
            .Concat(nachweise.Select(n => n.Id)).Concat(vorlagen.Select(v => v.Id)).Concat(fahrten.Select(f => f.Id))
            .Concat(umsaetze.Select(u => u.Id)).Concat(dateien.Select(d => d.Id))
            .Select(id => id.ToString()).ToHashSet();
        // Entries with GeschwaerztAm set are left out, and only the five projected fields reach
        // the report, ordered by Id.
        var protokoll = await db.AuditEintraege.AsNoTracking()
            .Where(a => eigeneIds.Contains(a.EntitaetId) && a.GeschwaerztAm == null)
            .OrderBy(a => a.Id)
            .Select(a => new { a.Zeitpunkt, a.Aktion, a.EntitaetTyp, a.AlteWerteJson, a.NeueWerteJson })
            .ToListAsync(ct);

        // A master-data field is kept only if text remains after trimming separators. For example,
        // an empty street, postcode, town and country render as ", " plus spaces and "()", which
        // trims to "" and drops the row. An empty salutation leaves only a leading space, which
        // Trim removes from the name. Event and archive times are treated as UTC and converted to
        // local time. The change-log section gives only a count.
        var abschnitte = new List<AuskunftAbschnitt>
        {
            new("Gespeicherte Stammdaten",
                Text: kunde.IstGesperrt ? $"Nach Ihrem Löschantrag gesperrt (Art. 18 DSGVO) bis {kunde.GesperrtBis.Value.FormatDatum()}." : null,
                Spalten: ["Feld", "Wert"],
                Zeilen: [.. new[]
                {
                    ("Kundennummer", kunde.Kundennummer),
                    ("Firma", kunde.Firmenname),
                    ("Name", $"{kunde.Anrede} {kunde.Personenname}".Trim()),
                    ("Zusatz", kunde.Zusatz),
                    ("Anschrift", $"{kunde.Strasse}, {kunde.Plz} {kunde.Ort} ({kunde.Land})"),
                    ("E-Mail", kunde.Email),
                    ("Telefon", kunde.Telefon),
                    ("Website", kunde.Website),
                    ("USt-IdNr.", kunde.UstIdNr),
                    ("Leitweg-ID", kunde.LeitwegId),
                    ("Notiz", kunde.Notiz),
                }.Where(z => !string.IsNullOrWhiteSpace(z.Item2) && z.Item2.Trim(',', ' ', '(', ')') != "")
                 .Select(z => new List<string> { z.Item1, z.Item2 } as IReadOnlyList<string>)]),

            new("Angebote und Rechnungen",
                Text: null,
                Spalten: ["Nummer", "Art", "Datum", "Betrag", "Status"],
                Zeilen: [.. belege.Select(b => new List<string>
                {
                    b.Nummer ?? "Entwurf", b.Bezeichnung, b.Belegdatum.FormatDatum(), b.SummeBrutto.Format(), b.Status.ToString(),
                } as IReadOnlyList<string>)]),
            new("Zahlungen",
                Text: null,
                Spalten: ["Rechnung", "Datum", "Betrag", "Art"],
                Zeilen: [.. belege.SelectMany(b => b.Zahlungen.Select(z => new List<string>
                {
                    b.Nummer ?? "", z.Datum.FormatDatum(), z.Betrag.Format(), z.Art.ToString(),
                } as IReadOnlyList<string>))]),
            new("Mahnungen",
                Text: null,
                Spalten: ["Nummer", "Datum", "Stufe", "Betrag"],
                Zeilen: [.. mahnungen.Select(m => new List<string> { m.Nummer, m.Datum.FormatDatum(), m.Bezeichnung, m.Gesamt.Format() } as IReadOnlyList<string>)]),
            new("Kundenanliegen",
                Text: null,
                Spalten: ["Nummer", "Titel", "Status"],
                Zeilen: [.. anliegen.Select(a => new List<string> { a.Nummer, a.Titel, a.Status.ToString() } as IReadOnlyList<string>)]),
            new("Arbeitsprotokoll",
                Text: null,
                Spalten: ["Datum", "Tätigkeit", "Stunden"],
                Zeilen: [.. arbeit.Select(a => new List<string> { a.Datum.FormatDatum(), a.Taetigkeit, a.Stunden.FormatMenge() } as IReadOnlyList<string>)]),
            new("Leistungsnachweise",
                Text: null,
                Spalten: ["Nummer", "Zeitraum", "Unterschrieben von"],
                Zeilen: [.. nachweise.Select(n => new List<string> { n.Nummer, Leistungsnachweis.Zeitraum(n.Von, n.Bis), n.Unterzeichner ?? "–" } as IReadOnlyList<string>)]),
            new("Fahrten (Fahrtenbuch)",
                Text: null,
                Spalten: ["Datum", "Ziel", "Zweck", "km"],
                Zeilen: [.. fahrten.Select(f => new List<string> { f.Datum.FormatDatum(), f.Ziel, f.Zweck, f.Kilometer.FormatMenge() } as IReadOnlyList<string>)]),
            new("Zugeordnete Bankumsätze",
                Text: null,
                Spalten: ["Datum", "Name", "Verwendungszweck", "Betrag"],
                Zeilen: [.. umsaetze.Select(u => new List<string>
                {
                    u.Buchungsdatum.FormatDatum(), u.Name, u.Verwendungszweck.Kuerze(60), u.Betrag.Format(),
                } as IReadOnlyList<string>)]),
            new("Termine",
                Text: null,
                Spalten: ["Datum", "Titel"],
                Zeilen: [.. termine.Select(t => new List<string> { t.Datum.FormatDatum(), t.Titel } as IReadOnlyList<string>)]),
            new("Kundenhistorie",
                Text: null,
                Spalten: ["Zeitpunkt", "Eintrag"],
                Zeilen: [.. ereignisse.Select(e => new List<string>
                {
                    DateTime.SpecifyKind(e.Zeitpunkt, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm", Geld.De), e.Titel,
                } as IReadOnlyList<string>)]),
            new("Änderungsprotokoll",
                Text: $"{protokoll.Count} Einträge des Änderungsprotokolls zu Ihren Daten – vollständig in der Datei daten.json.",
                Spalten: [],
                Zeilen: []),
            new("Beigefügte Dokumente",
                Text: "Kopien der archivierten Originale liegen im Ordner „Dokumente“ dieser Auskunft.",
                Spalten: ["Datei", "Archiviert am"],
                Zeilen: [.. dateien.Select(d => new List<string> { d.Dateiname, DateTime.SpecifyKind(d.ArchiviertAm, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy", Geld.De) } as IReadOnlyList<string>)]),
        };

        // Only the Plan part of the PlaneAsync result is used; its GesperrtBis date decides which
        // of the two retention texts appears.
        var plan = (await PlaneAsync(db, kunde.Id, ct)).Plan;
        // The mandatory-information sections depend on the profile's MitSteuerberatung flag and
        // come after the data sections, ahead of the retention section, which is added last.
        abschnitte.AddRange(Auskunftstexte.Pflichtangaben(profil.MitSteuerberatung));
        abschnitte.Add(new AuskunftAbschnitt("Aufbewahrung Ihrer Daten",
            Text: plan.GesperrtBis is { } ende
                ? $"Rechnungen und andere Unterlagen, die wir aufbewahren müssen (§ 147 AO, § 14b UStG), werden bis spätestens {ende.FormatDatum()} aufbewahrt und danach gelöscht. Alles andere löschen wir auf Wunsch sofort."
                : "Für Ihre Daten besteht keine gesetzliche Aufbewahrungspflicht (mehr). Auf Wunsch löschen wir sie vollständig.",
            Spalten: [],
            Zeilen: []));

        // The sender comes from the company profile and the recipient lines from the customer's
        // address; _uhr.Heute dates the letter and also the returned file name.
        var auskunft = new DatenauskunftDruck(
            AbsenderDaten.Aus(profil),
            kunde.ErzeugeAnschrift().Zeilen(),
            _uhr.Heute,
            abschnitte);
        // _berichte renders the assembled sections into the PDF bytes that become the first ZIP entry.
        var pdf = _berichte.Datenauskunft(auskunft);

        // Kopie: dieselbe Auskunft maschinenlesbar, zusätzlich alle beigefügten Originale.
        var daten = new
        {
            Erstellt = _uhr.JetztUtc,
            Verantwortlicher = profil.Anzeigename,
            Kunde = kunde,
            Belege = belege,
            Mahnungen = mahnungen,
            Anliegen = anliegen,
            Arbeitsprotokoll = arbeit,
            Leistungsnachweise = nachweise,
            Termine = termine,
            WiederkehrendeRechnungen = vorlagen,
            Fahrten = fahrten,
            Bankumsaetze = umsaetze,
            Kundenhistorie = ereignisse,
            Aenderungsprotokoll = protokoll,
        };

        // The archive is created with leaveOpen so that disposing it, which finishes writing the
        // entries and the ZIP directory, leaves the buffer open; ToArray runs only after that
        // block ends, since an earlier call would yield an incomplete archive.
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            // The JSON copy carries the full entity objects, the recurring invoice templates and
            // the complete change-log entries, while the PDF shows the templates not at all and
            // the change log only as a count.
            Eintrag(zip, "Auskunft.pdf", pdf);
            Eintrag(zip, "daten.json", JsonSerializer.SerializeToUtf8Bytes(daten, Json));
            // Archived files are read through _archiv and stored under Dokumente with their recorded
            // file name.
            foreach (var datei in dateien)
                Eintrag(zip, $"Dokumente/{datei.Dateiname}", _archiv.Lese(datei));
            // Case attachments are looked up on disk in a folder named after the sanitized case
            // number under _pfade.Dokumente; cases without such a folder add nothing.
            foreach (var eintrag in anliegen)
            {
                var ordner = Path.Combine(_pfade.Dokumente, "Anliegen", Dateinamen.Bereinige(eintrag.Nummer));
                if (!Directory.Exists(ordner)) continue;
                // When _tresor is null each file is read straight from disk; otherwise _tresor.LeseDatei
                // supplies the bytes.
                foreach (var file in Directory.EnumerateFiles(ordner))
                    Eintrag(zip, $"Dokumente/Anliegen {eintrag.Nummer}/{Path.GetFileName(file)}",
                        _tresor?.LeseDatei(file) ?? await File.ReadAllBytesAsync(file, ct));
            }
        }

        // The download name is built from the sanitized customer number and the same _uhr.Heute
        // date printed on the letter.
        return (buffer.ToArray(), Exporthinweis.AuskunftDateiname(Dateinamen.Bereinige(kunde.Kundennummer), _uhr.Heute));
    }
}
