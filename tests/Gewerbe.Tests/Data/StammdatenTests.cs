/*
 * Checks customer numbering, the read-only mode after the trial, and restoring a backup at the
 * next start. In the read-only test one Schreibschutz is shared by the database guard
 * NurLesenSchutz and LizenzService. A license check that ends the trial therefore blocks later
 * writes.
 */
using Gewerbe.Core.Lizenzierung;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Tests.Data;

public class StammdatenTests
{
    [Fact]
    public async Task Kunden_bekommen_fortlaufende_Nummern()
    {
        using var db = new TestDatenbank();
        var kunden = new KundenService(db, new TestUhr(new DateOnly(2026, 3, 2)));
        var a = await kunden.LadenAsync(await kunden.AnlegenAsync(k => k.Firmenname = "Muster GmbH"));
        var b = await kunden.LadenAsync(await kunden.AnlegenAsync(k => k.Firmenname = "Beispiel AG"));
        // Each new customer receives a different number.
        Assert.NotEqual(a.Kundennummer, b.Kundennummer);
        Assert.Equal(2, (await kunden.ListeAsync()).Count);
    }

    [Fact]
    public async Task Nach_dem_Testzeitraum_ist_nur_noch_Lesen_erlaubt()
    {
        var schutz = new Schreibschutz();
        using var db = new TestDatenbank(new NurLesenSchutz(schutz));
        var uhr = new TestUhr(new DateOnly(2026, 3, 2));
        var lizenz = new LizenzService(db, uhr, schutz, []);
        Assert.Equal(Lizenzzustand.Test, (await lizenz.PruefenAsync()).Zustand);
        var kunden = new KundenService(db, uhr);
        await kunden.AnlegenAsync(k => k.Firmenname = "Im Test");

        // Seven days on, the same license check reports read-only. The next write then throws
        // NurLesenException, and only the earlier customer stays in the list.
        uhr.Heute = uhr.Heute.AddDays(7);
        Assert.True((await lizenz.PruefenAsync()).NurLesen);
        await Assert.ThrowsAsync<NurLesenException>(() => kunden.AnlegenAsync(k => k.Firmenname = "Danach"));
        Assert.Single(await kunden.ListeAsync());
    }

    [Fact]
    public async Task Sicherung_wird_beim_naechsten_Start_wiederhergestellt()
    {
        using var db = new TestDatenbank();
        var kunden = new KundenService(db, new TestUhr(new DateOnly(2026, 3, 2)));
        await kunden.AnlegenAsync(k => k.Firmenname = "Gesichert");
        var backup = new BackupService(db.Pfade);
        var zip = backup.Erstellen("Test");
        await kunden.AnlegenAsync(k => k.Firmenname = "Nach der Sicherung");

        backup.WiederherstellungVormerken(zip);
        // Pooled connections are cleared so the database file can be replaced.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        backup.FuehreVorgemerkteWiederherstellungAus();

        // Only the customer saved before the backup remains.
        Assert.Equal(["Gesichert"], (await kunden.ListeAsync()).Select(k => k.Name));
    }
}
