/*
 * Checks that turning on password protection encrypts both the SQLite database and the files in
 * the templates folder. Afterwards the data can be read with the vault's database password and
 * fails to open without it.
 */
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Microsoft.Data.Sqlite;

namespace Gewerbe.Tests.Data;

public class VerschluesselungTests
{
    [Fact]
    public async Task Passwortschutz_verschluesselt_Datenbank_und_Dateien()
    {
        using var db = new TestDatenbank();
        // A customer row and a template file give both the database and the file conversion
        // something to encrypt.
        await new KundenService(db, new TestUhr(new DateOnly(2026, 3, 2))).AnlegenAsync(k => k.Firmenname = "Geheim");
        File.WriteAllBytes(Path.Combine(db.Pfade.Vorlagen, "logo.png"), [1, 2, 3]);
        var tresor = new Tresor(db.Pfade.Basis);
        tresor.Einrichten("ein langes Passwort");
        // Clears pooled connections so that none to the plain database stays open while the file
        // is encrypted.
        SqliteConnection.ClearAllPools();

        Umschluesselung.DatenbankVerschluesseln(db.Pfade.Datenbank, tresor.DatenbankPasswort!);
        // Returns how many files were converted; here only logo.png exists, so the result is 1.
        Assert.Equal(1, Umschluesselung.DateienUmstellen(db.Pfade, tresor, verschluesseln: true));

        Assert.True(Umschluesselung.IstDatenbankVerschluesselt(db.Pfade.Datenbank));
        Assert.True(Tresor.IstVerschluesselt(File.ReadAllBytes(Path.Combine(db.Pfade.Vorlagen, "logo.png"))));
        using var offen = Datenbank.OeffneOhnePool(db.Pfade.Datenbank, tresor.DatenbankPasswort);
        using var abfrage = offen.CreateCommand();
        abfrage.CommandText = "SELECT Firmenname FROM Kunden";
        // Reading the stored company name back proves the encrypted file still holds the data from
        // before encryption.
        Assert.Equal("Geheim", abfrage.ExecuteScalar());
        // Opening without a password must fail at the first query, showing the file can no longer
        // be read as plain SQLite.
        Assert.ThrowsAny<SqliteException>(() => { using var ohne = Datenbank.OeffneOhnePool(db.Pfade.Datenbank, null); using var c = ohne.CreateCommand(); c.CommandText = "SELECT COUNT(*) FROM Kunden"; c.ExecuteScalar(); });
    }
}
