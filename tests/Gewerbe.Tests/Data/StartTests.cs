/*
 * Exercises the jobs the program runs around opening the database and on exit. These cover
 * restoring a backup and re-encrypting it, switching or removing the password, and honouring the
 * installation's trial start. They also cover backing up on exit, running pending file deletions,
 * moving archive files to neutral names and renaming an old-named database. Pending work is
 * recorded on disk through a Tresor or BackupService call. A new Tresor instance, unlocked with
 * Entsperren as at the next start, then carries it out. SqliteConnection.ClearAllPools comes
 * before each step that rewrites or reopens the database file.
 */
using Gewerbe.Core.Aktualisierung;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Gewerbe.Core.Protokoll;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Tests.Data;

/// <summary>Was der Programmstart vor und nach dem Öffnen der Datenbank ausführt und was beim Beenden läuft.</summary>
public class StartTests
{
    private const string Passwort = "ein langes Passwort";
    /// <summary>
    /// No test advances this shared clock; the trial test uses its own.
    /// </summary>
    private static readonly TestUhr Uhr = new(new DateOnly(2026, 3, 2));

    [Fact]
    public async Task Unverschluesselte_Sicherung_wird_beim_Start_mit_dem_bisherigen_Schluessel_verschluesselt()
    {
        using var db = new TestDatenbank();
        await new KundenService(db, Uhr).AnlegenAsync(k => k.Firmenname = "Gesichert");
        var tresor = new Tresor(db.Pfade.Basis);
        // The backup is taken while the database is still plain.
        var zip = new BackupService(db.Pfade, tresor).Erstellen("Test");
        tresor.Einrichten(Passwort);
        SqliteConnection.ClearAllPools();
        // Rewrites the database file under the tresor's key, and VerschluesselnAbgeschlossen then
        // records that this step finished.
        Umschluesselung.DatenbankVerschluesseln(db.Pfade.Datenbank, tresor.DatenbankPasswort!);
        tresor.VerschluesselnAbgeschlossen();
        // The plain backup is scheduled for restore with encryption kept.
        new BackupService(db.Pfade, tresor).WiederherstellungVormerken(zip, verschluesselungBeibehalten: true);

        var neu = new Tresor(db.Pfade.Basis);
        Assert.True(neu.Entsperren(Passwort));
        // Running the restore reports that encryption is kept and leaves encryption pending on the
        // new tresor, which the start then carries out.
        Assert.True(new BackupService(db.Pfade, neu).FuehreVorgemerkteWiederherstellungAus()!.VerschluesselungBeibehalten);
        Assert.True(neu.VerschluesselnVorgemerkt);
        Umschluesselung.DatenbankVerschluesseln(db.Pfade.Datenbank, neu.DatenbankPasswort!);
        neu.VerschluesselnAbgeschlossen();

        Assert.True(Umschluesselung.IstDatenbankVerschluesselt(db.Pfade.Datenbank));
        // Reading with the new instance's key shows the restored data is encrypted and intact.
        Assert.Equal("Gesichert", Firmenname(db.Pfade, neu.DatenbankPasswort));
    }

    [Fact]
    public async Task Schluesselwechsel_beim_Start_stellt_Datenbank_und_Dateien_auf_das_neue_Passwort_um()
    {
        using var db = new TestDatenbank();
        var (tresor, logo) = await VerschluesseltAsync(db);
        tresor.SchluesselErneuernVormerken(Passwort, "ein neues langes Passwort", Tresor.NeuerWiederherstellungsschluessel());

        var neu = new Tresor(db.Pfade.Basis);
        Assert.True(neu.Entsperren("ein neues langes Passwort"));
        // SchluesselWechseln receives a callback that creates a backup named
        // vor-schluesselwechsel.
        Umschluesselung.SchluesselWechseln(db.Pfade, neu, () => new BackupService(db.Pfade, neu).Erstellen("vor-schluesselwechsel"));

        // Afterwards the flag is cleared, the database and logo open with the new key, and the old
        // password no longer unlocks.
        Assert.False(neu.SchluesselwechselVorgemerkt);
        Assert.Equal("Geheim", Firmenname(db.Pfade, neu.DatenbankPasswort));
        Assert.Equal([1, 2, 3], neu.LeseDatei(logo));
        Assert.False(new Tresor(db.Pfade.Basis).Entsperren(Passwort));
    }

    [Fact]
    public async Task Entschluesseln_beim_Start_hebt_den_Passwortschutz_auf()
    {
        using var db = new TestDatenbank();
        var (tresor, logo) = await VerschluesseltAsync(db);
        tresor.EntschluesselnVormerken(Passwort);

        var neu = new Tresor(db.Pfade.Basis);
        Assert.True(neu.Entsperren(Passwort));
        // Database and files are turned back to plain before Aufheben removes the tresor.
        // Eingerichtet is false afterwards, and the logo is readable with plain File calls.
        Umschluesselung.DatenbankEntschluesseln(db.Pfade.Datenbank, neu.DatenbankPasswort!);
        Umschluesselung.DateienUmstellen(db.Pfade, neu, verschluesseln: false);
        neu.Aufheben();

        Assert.False(new Tresor(db.Pfade.Basis).Eingerichtet);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(logo));
        // A null password opens the now plain database.
        Assert.Equal("Geheim", Firmenname(db.Pfade, null));
    }

    [Fact]
    public async Task Testbeginn_der_Installation_gilt_auch_fuer_eine_neue_Datenbank()
    {
        // A throwaway installation tree whose exe path Installation.Ermittle resolves; the finally
        // block removes it.
        var wurzel = Path.Combine(Path.GetTempPath(), "gewerbe-installation-" + Guid.NewGuid().ToString("N"));
        var exe = Path.Combine(wurzel, "Programm", "1.0.0", "Gewerbe.App.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        try
        {
            // The trial-start marker sits at a path derived from the installation, so both
            // databases below share it.
            var marke = new Testbeginnmarke(Installation.Ermittle(exe)!.TestbeginnPfad);
            var uhr = new TestUhr(new DateOnly(2026, 3, 2));
            // The first check on a fresh database records the trial start in the marker.
            using (var erste = new TestDatenbank())
                await new LizenzService(erste, uhr, new Schreibschutz(), [], marke).PruefenAsync();

            uhr.Heute = uhr.Heute.AddDays(7);
            using var zweite = new TestDatenbank();
            // Seven days later a brand-new database is already read-only, because the trial start
            // comes from the marker.
            Assert.True((await new LizenzService(zweite, uhr, new Schreibschutz(), [], marke).PruefenAsync()).NurLesen);
        }
        finally
        {
            Directory.Delete(wurzel, true);
        }
    }

    [Fact]
    public void Sicherung_beim_Beenden_landet_an_beiden_Orten_und_wird_vermerkt()
    {
        using var db = new TestDatenbank();
        var einstellungen = new AppEinstellungen();
        // A second backup folder beside the regular backups.
        einstellungen.ZusatzBackupOrdnerSetzen(Path.Combine(db.Pfade.Basis, "Stick"));
        var jetzt = new DateTime(2026, 3, 2, 18, 0, 0);

        // One run writes the backup and a copy in the extra folder. Sicherungslage then rates the
        // state Gut at that same moment.
        var ergebnis = Sicherungslauf.Ausfuehren(new BackupService(db.Pfade), einstellungen, "beenden", jetzt);

        Assert.True(ergebnis.Ok);
        Assert.True(File.Exists(ergebnis.Sicherung));
        Assert.True(File.Exists(ergebnis.Kopie));
        Assert.Equal(Sicherungsstufe.Gut, Sicherungslage.Bewerte(einstellungen, jetzt).Stufe);
    }

    [Fact]
    public async Task Beim_Start_wird_eine_ausstehende_Dateiloeschung_ausgefuehrt()
    {
        using var db = new TestDatenbank();
        var datei = Path.Combine(db.Pfade.Archiv, "2026", "Belege", "offen.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        File.WriteAllBytes(datei, [1, 2, 3]);
        var relativ = Path.GetRelativePath(db.Pfade.Basis, datei);
        // ExecuteSqlAsync turns the interpolated values into parameters; the row holds the path
        // relative to the base folder.
        await using (var ctx = db.CreateDbContext())
            await ctx.Database.ExecuteSqlAsync($"INSERT INTO Dateiloeschungen (Pfad, Seit) VALUES ({relativ}, {Uhr.JetztUtc})");
        var archiv = new ArchivService(db.Pfade, Uhr);
        var datenschutz = new DatenschutzService(db, archiv, new Gewerbe.Documents.BerichtPdfErzeuger(), db.Pfade, Uhr);

        // An empty result is expected, with the file deleted and its row removed.
        Assert.Empty(await datenschutz.AusstehendeDateienLoeschenAsync());

        Assert.False(File.Exists(datei));
        await using var pruefung = db.CreateDbContext();
        // SqlQueryRaw for a scalar type reads a column named Value, hence the alias.
        Assert.Empty(await pruefung.Database.SqlQueryRaw<string>("SELECT Pfad AS Value FROM Dateiloeschungen").ToListAsync());
    }

    [Fact]
    public async Task Beim_Start_zieht_das_Archiv_unter_aktivem_Tresor_auf_neutrale_Namen_um()
    {
        using var db = new TestDatenbank();
        Archivdatei datei;
        await using (var ctx = db.CreateDbContext())
        {
            // Stored before any tresor exists, so the file keeps its readable name.
            datei = new ArchivService(db.Pfade, Uhr).Speichere(ctx, [4, 5, 6], 2026, "Belege", "Rechnung Müller.pdf",
                "application/pdf", "Beleg", Guid.NewGuid()).Datei;
            await ctx.SaveChangesAsync();
        }
        var lesbar = db.Pfade.Absolut(datei.RelativerPfad);
        var tresor = new Tresor(db.Pfade.Basis);
        tresor.Einrichten(Passwort);
        // This archive service works under the active tresor.
        var archiv = new ArchivService(db.Pfade, Uhr, tresor);

        // One file is renamed with no problems. Its old readable path is gone, the stored path
        // counts as neutral, and Lese still returns the original bytes.
        var (geaendert, probleme) = await archiv.NamenNeutralisierenAsync(db);

        Assert.Equal(1, geaendert);
        Assert.Empty(probleme);
        Assert.False(File.Exists(lesbar));
        await using var lesen = db.CreateDbContext();
        var neu = await lesen.Archivdateien.SingleAsync();
        Assert.True(ArchivService.IstNeutral(neu.AblagePfad));
        Assert.Equal([4, 5, 6], archiv.Lese(neu));
    }

    [Fact]
    public async Task Namensumstellung_beim_Start_fuehrt_Datenbank_und_Sicherung_unter_den_heutigen_Namen()
    {
        using var db = new TestDatenbank();
        await new KundenService(db, Uhr).AnlegenAsync(k => k.Firmenname = "Früher");
        SqliteConnection.ClearAllPools();
        // Moves the database to the earlier file name and adds a backup under the earlier naming,
        // the state the rename handles.
        File.Move(db.Pfade.Datenbank, Path.Combine(db.Pfade.Basis, Datenpfade.FruehererDatenbankname));
        Directory.CreateDirectory(db.Pfade.Backups);
        File.WriteAllBytes(Path.Combine(db.Pfade.Backups, "gewerbe_2026-03-01.zip"), [1]);
        // Re-determines the database path after the move.
        db.Pfade.DatenbankNeuBestimmen();

        Assert.True(Namensumstellung.Erlaubt(null));
        // Ausfuehren renames database and backup and leaves db.Pfade pointing at the current name.
        var ergebnis = Namensumstellung.Ausfuehren(db.Pfade, db.Pfade.Basis);

        Assert.True(ergebnis.Datenbank);
        Assert.Equal(Path.Combine(db.Pfade.Basis, Datenpfade.Datenbankname), db.Pfade.Datenbank);
        await using (var ctx = db.CreateDbContext())
        {
            // Initialization opens the renamed file, and the customer saved before the rename is
            // still there.
            await DatenbankInitialisierung.InitialisierenAsync(ctx, netzlaufwerk: false);
            Assert.Equal("Früher", (await ctx.Kunden.SingleAsync()).Firmenname);
        }
        // The backup keeps its date part under the current prefix.
        Assert.True(File.Exists(Path.Combine(db.Pfade.Backups, Namensumstellung.SicherungPraefix + "2026-03-01.zip")));
    }

    /// <summary>Verschlüsselt Datenbank (mit einem Kunden) und ein Logo; gibt den Tresor und den Pfad des Logos zurück.</summary>
    private static async Task<(Tresor, string)> VerschluesseltAsync(TestDatenbank db)
    {
        await new KundenService(db, Uhr).AnlegenAsync(k => k.Firmenname = "Geheim");
        var tresor = new Tresor(db.Pfade.Basis);
        tresor.Einrichten(Passwort);
        SqliteConnection.ClearAllPools();
        // Pools were cleared just before, so the file is encrypted in place with no open
        // connection.
        Umschluesselung.DatenbankVerschluesseln(db.Pfade.Datenbank, tresor.DatenbankPasswort!);
        tresor.VerschluesselnAbgeschlossen();
        var logo = Path.Combine(db.Pfade.Vorlagen, "logo.png");
        // SchreibeDatei stores the logo encrypted, as the check on its raw bytes confirms.
        tresor.SchreibeDatei(logo, [1, 2, 3]);
        Assert.True(Tresor.IstVerschluesselt(File.ReadAllBytes(logo)));
        return (tresor, logo);
    }

    private static object? Firmenname(Datenpfade pfade, string? passwort)
    {
        // Clears pools first so no connection from an earlier step is reused.
        SqliteConnection.ClearAllPools();
        using var verbindung = Datenbank.OeffneOhnePool(pfade.Datenbank, passwort);
        using var abfrage = verbindung.CreateCommand();
        abfrage.CommandText = "SELECT Firmenname FROM Kunden";
        // ExecuteScalar yields the first column of the first row, or null when the table is empty.
        return abfrage.ExecuteScalar();
    }
}
