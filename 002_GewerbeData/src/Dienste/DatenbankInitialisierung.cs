/*
 * Prepares a SQLite business database before use: it rejects files written by a newer program,
 * clears a leftover migration lock, migrates the schema, sets the journal mode and seeds base
 * data. InitialisierenAsync runs these steps in a fixed order, and the version check comes first
 * so a newer file is never changed. MigrationAusstehendAsync uses the same check to report whether
 * migrations remain. GrunddatenAsync only adds what is missing, so repeated calls leave existing
 * data untouched.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Profil;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>Prüft und migriert das Schema, spielt Grunddaten ein.</summary>
public static class DatenbankInitialisierung
{
    /// <summary>Lehnt Datenbanken ab, die erst mit einer neueren Version geschrieben wurden.</summary>
    private static void PruefeVersion(GewerbeDbContext ctx)
    {
        // A database file that does not exist yet has no applied migrations to compare, so the
        // check is skipped.
        if (!File.Exists(ctx.Database.GetDbConnection().DataSource))
        {
            return;
        }
        var bekannt = ctx.Database.GetMigrations().ToHashSet();
        // Any applied migration that this build does not know about means a newer version wrote
        // the file, and the method throws before anything is changed.
        if (ctx.Database.GetAppliedMigrations().ToList().Any(m => !bekannt.Contains(m)))
        {
            throw new GeschaeftsregelException(
                "Die Daten wurden mit einer neueren Version von Josta gespeichert. "
                + "Bitte verwenden Sie die aktuelle Programmversion.");
        }
    }

    /// <summary>Fragt ab, ob Datenbankmigrationen noch eingespielt werden müssen.</summary>
    public static async Task<bool> MigrationAusstehendAsync(GewerbeDbContext ctx, CancellationToken ct = default)
    {
        // Throws for a newer database instead of reporting its state as pending or up to date.
        PruefeVersion(ctx);
        return (await ctx.Database.GetPendingMigrationsAsync(ct)).Any();
    }

    /// <summary>
    /// Führt Migrationen und Grunddaten aus. Auf Netzlaufwerken wird der Rollback-Journal-
    /// Modus gesetzt, sonst WAL. WAL ist auf Netzlaufwerken nicht zuverlässig nutzbar.
    /// </summary>
    public static async Task InitialisierenAsync(GewerbeDbContext ctx, bool netzlaufwerk, CancellationToken ct = default)
    {
        PruefeVersion(ctx);
        // Clears the lock before MigrateAsync, so a lock row left by an interrupted run does not
        // hold up the migration.
        await MigrationssperreLoesenAsync(ctx, ct);
        await ctx.Database.MigrateAsync(ct);
        // Runs after migrating, so the journal mode is also set on a database that was just
        // created.
        await ctx.Database.ExecuteSqlRawAsync(netzlaufwerk ? "PRAGMA journal_mode=DELETE;" : "PRAGMA journal_mode=WAL;", ct);
        await GrunddatenAsync(ctx, ct);
    }

    public static async Task GrunddatenAsync(GewerbeDbContext ctx, CancellationToken ct = default)
    {
        // Creates the default company profile only when the table is empty.
        if (!await ctx.Firmenprofile.AnyAsync(ct))
        {
            ctx.Firmenprofile.Add(new Firmenprofil());
        }
        // Loads the existing keys once, and each range below is added only if its exact key is
        // missing, so user changes to existing ranges are kept.
        var vorhandene = await ctx.Nummernkreise.Select(n => n.Schluessel).ToListAsync(ct);
        if (!vorhandene.Contains("Kunde"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Kunde", "Kunden", "K-{NNNNN}", false, 10000));
        }
        if (!vorhandene.Contains("Angebot"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Angebot", "Angebote", "AN-{JJJJ}-{NNNN}", true, 0));
        }
        if (!vorhandene.Contains("Rechnung"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Rechnung", "Rechnungen und Stornorechnungen", "RE-{JJJJ}-{NNNN}", true, 0));
        }
        if (!vorhandene.Contains("Auftragsbestaetigung"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Auftragsbestaetigung", "Auftragsbestätigungen", "AB-{JJJJ}-{NNNN}", true, 0));
        }
        if (!vorhandene.Contains("Buchung"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Buchung", "Ausgaben und sonstige Einnahmen", "B-{JJJJ}-{NNNN}", true, 0));
        }
        if (!vorhandene.Contains("Anliegen"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Anliegen", "Kundenanliegen", "A-{JJJJ}-{NNNN}", true, 0));
        }
        if (!vorhandene.Contains("Mahnung"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Mahnung", "Mahnungen und Zahlungserinnerungen", "MA-{JJJJ}-{NNNN}", true, 0));
        }
        if (!vorhandene.Contains("Leistungsnachweis"))
        {
            ctx.Nummernkreise.Add(new Nummernkreis("Leistungsnachweis", "Leistungsnachweise", "LN-{JJJJ}-{NNNN}", true, 0));
        }
        // Base interest rates are seeded only into an empty table; missing entries in a filled
        // table are not added.
        if (!await ctx.Basiszinsen.AnyAsync(ct))
        {
            foreach (var (gueltigAb, satz) in Basiszins.Startwerte)
            {
                ctx.Basiszinsen.Add(new Basiszins(gueltigAb, satz));
            }
        }
        // A single save stores all additions together.
        await ctx.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Entfernt nach einem Absturz übrig gebliebene Sperreinträge.
    /// </summary>
    private static async Task MigrationssperreLoesenAsync(GewerbeDbContext ctx, CancellationToken ct)
    {
        if (!File.Exists(ctx.Database.GetDbConnection().DataSource))
        {
            return;
        }
        // Checks sqlite_master first, because a database without the lock table would make the
        // DELETE fail; the alias Value is the column name EF Core reads for a scalar query.
        var vorhanden = await ctx.Database.SqlQueryRaw<int>(
            "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsLock'")
            .SingleAsync(ct);
        if (vorhanden > 0)
        {
            await ctx.Database.ExecuteSqlRawAsync("DELETE FROM __EFMigrationsLock;", ct);
        }
    }
}
