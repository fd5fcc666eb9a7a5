/*
 * AusfuehrenAsync keeps one SQLite connection open, tags every affected id in the Loeschfreigaben
 * table by target table, and runs all row deletions as subqueries over those tags inside one
 * transaction. In the same transaction it detaches surviving bank rows, blanks matching audit
 * entries, appends a hash-chained audit entry, queues file paths in Dateiloeschungen and empties
 * Loeschfreigaben before committing. Files are deleted only after the commit, by
 * DateienLoeschenAsync, which is public and works through every queued path, including ones left
 * from earlier runs. A VACUUM and WAL checkpoint follow, and their failure is ignored.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Protokoll;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// DSGVO-Löschung (Art. 17 DSGVO). Alle Entitäten der Löschmenge werden endgültig gelöscht.
/// Ihre Audit-Einträge werden geschwärzt, und ein neuer Protokolleintrag weist die Löschung nach.
/// </summary>
internal static class Loeschung
{
    /// <summary>
    /// Löscht die Einträge der Löschmenge samt ihrer zugehörigen Dateien und gibt Hinweise zu
    /// Dateien zurück, die sich noch nicht löschen ließen.
    /// </summary>
    public static async Task<IReadOnlyList<string>> AusfuehrenAsync(
        GewerbeDbContext ctx, Loeschmenge m, IDatenpfade pfade, IUhr uhr, string aktion, object protokoll,
        Func<GewerbeDbContext, Task>? zusaetzlich, CancellationToken ct)
    {
        // One timestamp is taken up front, so the file jobs, the blanking date and the new audit
        // entry all carry the same instant.
        DateTime jetzt = uhr.JetztUtc;
        await ctx.Database.OpenConnectionAsync(ct);
        try
        {
            // With secure_delete on, SQLite overwrites the content of deleted rows instead of only
            // marking the pages free.
            await ctx.Database.ExecuteSqlRawAsync("PRAGMA secure_delete = ON;", ct);

            await using (var tx = await ctx.Database.BeginTransactionAsync(ct))
            {
                // Foreign keys are checked only at commit, so the deletes below may leave
                // references dangling until the whole set is gone.
                await ctx.Database.ExecuteSqlRawAsync("PRAGMA defer_foreign_keys = ON;", ct);

                // This must run before the Archivdateien tags are written, because it adds archive
                // files found through BezugId to m.Archivdateien.
                await ErgaenzeAsync(ctx, m, ct);
                await FreigebenAsync("Belege", m.Belege);
                await FreigebenAsync("Mahnungen", m.Mahnungen);
                await FreigebenAsync("Leistungsnachweise", m.Nachweise);
                await FreigebenAsync("Archivdateien", m.Archivdateien);
                await FreigebenAsync("Arbeitseintraege", m.Arbeitseintraege);
                await FreigebenAsync("Anliegen", m.Anliegen);
                await FreigebenAsync("Termine", m.Termine);
                await FreigebenAsync("WiederkehrendeRechnungen", m.Vertraege);
                await FreigebenAsync("Fahrten", m.Fahrten);
                await FreigebenAsync("Bankumsaetze", m.Bankumsaetze);
                // The Kunden tag also covers Historie ids and is used only to delete Ereignisse;
                // the KundenLoeschen tag below selects the customer rows that are actually
                // deleted.
                await FreigebenAsync("Kunden", m.Historie.Concat(m.Kunden));
                await FreigebenAsync("KundenLoeschen", m.Kunden);

                // Position and payment ids are read now, while their rows still exist, so that
                // their audit entries can be blanked too.
                var positionen = await ctx.BelegPositionen.Where(p => m.Belege.Contains(p.BelegId)).Select(p => p.Id).ToListAsync(ct);
                var zahlungen = await ctx.Zahlungen.Where(z => m.Belege.Contains(z.BelegId)).Select(z => z.Id).ToListAsync(ct);

                // Die Audit-Einträge aller betroffenen Entitäten werden zum Schwärzen freigegeben.
                var protokollIds = m.Belege.Concat(positionen).Concat(zahlungen).Concat(m.Mahnungen).Concat(m.Nachweise).Concat(m.Archivdateien).Concat(m.Arbeitseintraege).Concat(m.Anliegen).Concat(m.Termine).Concat(m.Vertraege).Concat(m.Fahrten).Concat(m.Bankumsaetze).Concat(m.Kunden).Concat(m.NurProtokoll).Select(id => id.ToString()).ToHashSet();
                // The HashSet already removes duplicates, so an id present in both Kunden and
                // NurProtokoll produces one Protokoll tag.
                foreach (string id in protokollIds)
                    await ctx.Database.ExecuteSqlAsync($"INSERT OR IGNORE INTO Loeschfreigaben (Tabelle, Id) VALUES ('Protokoll', {id})", ct);

                // Dateiaufträge: die zugehörigen Archivpfade, Dateien und Ordner. Gelöscht wird erst
                // nach dem Festschreiben.
                List<string> archivpfade = (await ctx.Archivdateien.AsNoTracking().Where(a => m.Archivdateien.Contains(a.Id)).Select(a => new { a.RelativerPfad, Ablage = a.Ablage != null ? a.Ablage.RelativerPfad : null }).ToListAsync(ct)).SelectMany(a => a.Ablage == null ? new[] { a.RelativerPfad } : new[] { a.Ablage, a.RelativerPfad }).ToList();
                // Folders get exactly one trailing platform separator, for example "Akten/K1//"
                // becomes "Akten/K1" plus the separator. DateienLoeschenAsync uses that separator
                // to tell folder jobs from file jobs.
                foreach (string rel in archivpfade.Concat(m.Dateien).Concat(m.Ordner.Select(o => o.TrimEnd('\\', '/') + Path.DirectorySeparatorChar)))
                    await ctx.Database.ExecuteSqlAsync($"INSERT OR REPLACE INTO Dateiloeschungen (Pfad, Seit) VALUES ({rel}, {jetzt})", ct);
                // Bank transactions that are not themselves being erased but point to an erased
                // invoice or its payment are unlinked and set to Ignoriert. This must run before
                // Zahlungen is emptied, because the subquery reads it.
                await ctx.Database.ExecuteSqlRawAsync(
                    """
                    UPDATE Bankumsaetze SET BelegId = NULL, ZahlungId = NULL, Status = 'Ignoriert',
                        Notiz = 'Zugeordnete Rechnung nach Ablauf der Aufbewahrungsfrist gelöscht'
                    WHERE Id NOT IN (SELECT Id FROM Loeschfreigaben WHERE Tabelle = 'Bankumsaetze')
                      AND (BelegId IN (SELECT Id FROM Loeschfreigaben WHERE Tabelle = 'Belege')
                        OR ZahlungId IN (SELECT z.Id FROM Zahlungen z WHERE z.BelegId IN (SELECT Id FROM Loeschfreigaben WHERE Tabelle = 'Belege')))
                    """,
                    ct);

                // Dependent rows come before their parents, for example Archivablagen before
                // Archivdateien and Zahlungen and BelegPositionen before Belege. Each statement
                // selects its rows through the Freigegeben subquery.
                string[] loeschbefehle =
                [
                    $"DELETE FROM Archivablagen WHERE ArchivdateiId IN {Loeschung.Freigegeben("Archivdateien")}",
                    $"DELETE FROM Archivdateien WHERE Id IN {Loeschung.Freigegeben("Archivdateien")}",
                    $"DELETE FROM Mahnungen WHERE Id IN {Loeschung.Freigegeben("Mahnungen")}",
                    $"DELETE FROM Leistungsnachweise WHERE Id IN {Loeschung.Freigegeben("Leistungsnachweise")}",
                    $"DELETE FROM Zahlungen WHERE BelegId IN {Loeschung.Freigegeben("Belege")}",
                    $"DELETE FROM BelegPositionen WHERE BelegId IN {Loeschung.Freigegeben("Belege")}",
                    $"DELETE FROM Arbeitseintraege WHERE Id IN {Loeschung.Freigegeben("Arbeitseintraege")}",
                    $"DELETE FROM Belege WHERE Id IN {Loeschung.Freigegeben("Belege")}",
                    $"DELETE FROM WiederkehrendeRechnungen WHERE Id IN {Loeschung.Freigegeben("WiederkehrendeRechnungen")}",
                    $"DELETE FROM Termine WHERE Id IN {Loeschung.Freigegeben("Termine")}",
                    $"DELETE FROM Anliegen WHERE Id IN {Loeschung.Freigegeben("Anliegen")}",
                    $"DELETE FROM Fahrten WHERE Id IN {Loeschung.Freigegeben("Fahrten")}",
                    $"DELETE FROM Bankumsaetze WHERE Id IN {Loeschung.Freigegeben("Bankumsaetze")}",
                    $"DELETE FROM Ereignisse WHERE KundeId IN {Loeschung.Freigegeben("Kunden")}",
                    $"DELETE FROM Kunden WHERE Id IN {Loeschung.Freigegeben("KundenLoeschen")}",
                ];
                foreach (string sql in loeschbefehle)
                    await ctx.Database.ExecuteSqlRawAsync(sql, ct);

                // The optional callback runs inside the same transaction, so its changes commit or
                // roll back together with the deletions.
                if (zusaetzlich is not null)
                    await zusaetzlich(ctx);

                // Vor dem Schwärzen zählen: danach ließe sich die Unversehrtheit nicht mehr prüfen.
                var zuSchwaerzen = await ctx.AuditEintraege.AsNoTracking()
                    .Where(a => a.Version < 2 && a.GeschwaerztAm == null && protokollIds.Contains(a.EntitaetId))
                    .ToListAsync(ct);
                // Example: if 10 unblanked entries with Version below 2 match and 2 fail
                // IstUnversehrt, then GeschwaerztVersion1 is 10 and Version1VorherUnversehrt is 8.
                var versehrt = zuSchwaerzen.Count(a => !a.IstUnversehrt());

                // The affected-row count covers every version. Entries blanked earlier are skipped
                // and keep their original GeschwaerztAm.
                int geschwaerztGesamt = await ctx.Database.ExecuteSqlAsync(
                    $"""
                    UPDATE AuditEintraege SET AlteWerteJson = NULL, NeueWerteJson = NULL, Salz = NULL, GeschwaerztAm = {jetzt}
                    WHERE GeschwaerztAm IS NULL AND EntitaetId IN (SELECT Id FROM Loeschfreigaben WHERE Tabelle = 'Protokoll')
                    """,
                    ct);

                // The newest hash, taken by highest Id after the blanking, becomes the predecessor
                // of the new entry. When the table is empty, an empty string is used instead.
                var letzterHash = await ctx.AuditEintraege.AsNoTracking()
                    .OrderByDescending(a => a.Id)
                    .Select(a => a.Hash)
                    .FirstOrDefaultAsync(ct) ?? "";

                // Der Protokolleintrag weist die Löschung nach, ohne die gelöschten Daten zu enthalten.
                // Er wird nach dem Schwärzen angehängt, sonst würde er selbst geschwärzt.
                var lesbar = new
                {
                    Protokoll = protokoll,
                    Geschwaerzt = geschwaerztGesamt,
                    GeschwaerztVersion1 = zuSchwaerzen.Count,
                    Version1VorherUnversehrt = zuSchwaerzen.Count - versehrt,
                };
                // The entity id is a fresh Guid, so it matches no Protokoll tag. The payload holds
                // only the counts and the caller's protokoll object.
                var protokolleintrag = new AuditEintrag(jetzt, Environment.UserName, aktion, "Datenschutz", Guid.CreateVersion7().ToString(), null, System.Text.Json.JsonSerializer.Serialize(lesbar));
                protokolleintrag.Verkette(letzterHash);
                ctx.AuditEintraege.Add(protokolleintrag);
                // This write joins the open transaction, so the audit entry exists only if the
                // commit succeeds.
                await ctx.SaveChangesAsync(ct);

                // The tags are cleared inside the transaction, so none remain after a commit, and
                // after a rollback they are undone along with the rest.
                await ctx.Database.ExecuteSqlRawAsync("DELETE FROM Loeschfreigaben;", ct);

                await tx.CommitAsync(ct);
            }

            await ctx.Database.ExecuteSqlRawAsync("PRAGMA secure_delete = OFF;", ct);
        }
        finally
        {
            // Runs on failure as well. The transaction, disposed without a commit, has already
            // rolled back by the time this line is reached.
            await ctx.Database.CloseConnectionAsync();
        }

        // Runs only after the commit, so no file is lost for rows that were rolled back.
        var hinweise = (await DateienLoeschenAsync(ctx, pfade, ct)).ToList();

        // VACUUM braucht exklusiven Zugriff und Platz für eine vollständige Kopie der Datenbank.
        // Scheitert es, ist die Löschung trotzdem bereits festgeschrieben.
        await AufraeumenAsync(ctx, ct);
        return hinweise;

        // One tag row per id. The captured ctx and ct are the same ones the caller is using.
        async Task FreigebenAsync(string tabelle, IEnumerable<Guid> ids)
        {
            foreach (Guid id in ids)
                await ctx.Database.ExecuteSqlAsync($"INSERT OR IGNORE INTO Loeschfreigaben (Tabelle, Id) VALUES ({tabelle}, {id})", ct);
        }
    }

    /// <summary>Ergänzt die Archivdateien, die sich auf zu löschende Belege, Mahnungen oder
    /// Leistungsnachweise beziehen.</summary>
    private static async Task ErgaenzeAsync(GewerbeDbContext ctx, Loeschmenge m, CancellationToken ct)
    {
        // These are the ids that an archive file's BezugId can refer to. Every matching archive
        // file joins the erasure.
        var bezug = m.Belege.Concat(m.Mahnungen).Concat(m.Nachweise).ToList();
        foreach (Guid id in await ctx.Archivdateien.Where(a => bezug.Contains(a.BezugId)).Select(a => a.Id).ToListAsync(ct))
            m.Archivdateien.Add(id);
    }

    /// <summary>Löscht die noch ausstehenden Dateiaufträge und räumt erledigte aus – idempotent, also
    /// auch nach einem abgebrochenen Lauf ausführbar.</summary>
    public static async Task<IReadOnlyList<string>> DateienLoeschenAsync(GewerbeDbContext ctx, IDatenpfade pfade, CancellationToken ct)
    {
        // SqlQueryRaw for a scalar type needs the column to be named Value. This query reads all
        // pending jobs, including ones from earlier runs.
        var auftraege = await ctx.Database
            .SqlQueryRaw<string>("SELECT Pfad AS Value FROM Dateiloeschungen").ToListAsync(ct);
        var hinweise = new List<string>();
        foreach (string rel in auftraege)
        {
            try
            {
                // The resolved path must lie strictly inside Archiv or Dokumente. A job that
                // points at either root or outside them raises an IOException and stays queued.
                string absolut = pfade.Absolut(rel);
                // Nur unterhalb Archiv oder Dokumente – ein manipulierter Auftrag kommt hier nicht durch.
                if (!ZuLoeschenderOrdner(pfade.Archiv, absolut) && !ZuLoeschenderOrdner(pfade.Dokumente, absolut))
                    throw new IOException("liegt nicht im Archiv oder in den Dokumenten");

                // A trailing separator of either kind marks a folder job. If the folder or file no
                // longer exists, the job still counts as done and is removed.
                if (rel.EndsWith(Path.DirectorySeparatorChar) || rel.EndsWith('/'))
                {
                    if (Directory.Exists(absolut))
                    {
                        // Every file is reset to Normal attributes first, because read-only files
                        // would block the recursive delete.
                        foreach (string datei in Directory.EnumerateFiles(absolut, "*", SearchOption.AllDirectories))
                            File.SetAttributes(datei, FileAttributes.Normal);
                        Directory.Delete(absolut, recursive: true);
                    }
                }
                else if (File.Exists(absolut))
                {
                    File.SetAttributes(absolut, FileAttributes.Normal);
                    File.Delete(absolut);
                }

                // The job row is removed only after its file or folder has been deleted
                // successfully, so an exception leaves it queued for the next call.
                await ctx.Database.ExecuteSqlAsync($"DELETE FROM Dateiloeschungen WHERE Pfad = {rel}", ct);
            }
            catch (Exception ausnahme) when (ausnahme is IOException or UnauthorizedAccessException or GeschaeftsregelException)
            {
                // Only these exception types become hints for the caller. Any other exception ends
                // the loop and propagates.
                hinweise.Add(
                    $"„{rel}“ ließ sich noch nicht löschen ({ausnahme.Message}) – Obtelix versucht es beim nächsten Start erneut.");
            }
        }
        return hinweise;
    }

    private static async Task AufraeumenAsync(GewerbeDbContext ctx, CancellationToken ct)
    {
        try
        {
            // VACUUM rebuilds the database file without free pages, and the TRUNCATE checkpoint
            // moves the WAL into the database and empties the WAL file. Only a SqliteException is
            // swallowed.
            await ctx.Database.ExecuteSqlRawAsync("VACUUM;", ct);
            await ctx.Database.ExecuteSqlRawAsync("PRAGMA wal_checkpoint(TRUNCATE);", ct);
        }
        catch (SqliteException) { /* s.o. – die Löschung steht bereits fest */ }
    }

    /// <summary>
    /// The table name is written into the SQL text. For example, Freigegeben("Belege") yields
    /// (SELECT Id FROM Loeschfreigaben WHERE Tabelle = 'Belege').
    /// </summary>
    internal static string Freigegeben(string tabelle) => $"(SELECT Id FROM Loeschfreigaben WHERE Tabelle = '{tabelle}')";

    /// <summary>
    /// Both paths are compared case-insensitively after Ordnerpfade.MitTrenner, so a path equal to
    /// the folder itself is rejected even though Ordnerpfade.LiegtIn accepts it.
    /// </summary>
    private static bool ZuLoeschenderOrdner(string ordner, string absolut)
        => Ordnerpfade.LiegtIn(absolut, ordner)
           && !string.Equals(Ordnerpfade.MitTrenner(absolut), Ordnerpfade.MitTrenner(ordner), StringComparison.OrdinalIgnoreCase);
}
