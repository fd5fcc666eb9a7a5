/*
 * The update job through UpdateDienst as the program calls it: a folder source signed here offers a
 * newer version, which is unpacked, handed over on probation and finished by the new version; a
 * catalogue signed with another key is refused.
 */
using System.IO.Compression;
using Gewerbe.Core.Aktualisierung;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.Tests.Data;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// The installation root and the update source are separate GUID-named folders, so each test
    /// starts with neither in place.
    /// </summary>
    private readonly string _wurzel = Path.Combine(Path.GetTempPath(), "gewerbe-update-" + Guid.NewGuid().ToString("N"));
    private readonly string _quelle = Path.Combine(Path.GetTempPath(), "gewerbe-quelle-" + Guid.NewGuid().ToString("N"));
    private readonly Installation _installation;

    public UpdateTests()
    {
        // Lays out an installed version 1.0 whose executable holds only the text alt, so a later
        // read can tell the old file from the new one.
        _installation = new Installation(_wurzel, "Gewerbe.exe");
        Directory.CreateDirectory(_installation.Ordner("1.0"));
        File.WriteAllText(_installation.Exe("1.0"), "alt");
    }

    public void Dispose()
    {
        Directory.Delete(_wurzel, true);
        Directory.Delete(_quelle, true);
    }

    [Fact]
    public async Task Neuere_Version_aus_signiertem_Ordner_wird_entpackt_uebergeben_und_abgeschlossen()
    {
        // Publishes 1.1 signed with a fresh key pair and gives the service the matching public
        // key, with 1.0 as the running version.
        var schluessel = Veroeffentliche("1.1", Updatesignatur.NeuesSchluesselpaar());
        var dienst = new UpdateDienst(_installation, "1.0", _quelle, schluessel);

        // The offer names version 1.1 because the catalogue lists a version newer than the running
        // 1.0.
        var angebot = await dienst.PruefeAsync();
        Assert.Equal("1.1", angebot!.Paket.Version);
        // Unpacking puts the zip entry Programm/1.1/Gewerbe.exe at the installation's 1.1
        // executable path, which the next assert reads back as neu.
        await dienst.VorbereitenAsync(angebot.Paket);
        Assert.Equal("neu", File.ReadAllText(_installation.Exe("1.1")));
        // The hand-over must leave the state file with 1.1 as current, 1.0 as previous and
        // probation on.
        dienst.Uebergeben("1.1", null, null, false);
        Assert.True(Programmstand.Lesen(_installation.StandPfad) is { Aktuell: "1.1", Vorher: "1.0", Probe: true });

        // A second service created with 1.1 as the running version plays the new program's first
        // start; finishing reports 1.0 as the previous version and clears probation.
        var abschluss = new UpdateDienst(_installation, "1.1", _quelle, schluessel).Abschliessen();
        Assert.Equal(new UpdateAbschluss("1.0", false), abschluss);
        Assert.False(Programmstand.Lesen(_installation.StandPfad)!.Probe);
    }

    [Fact]
    public async Task Verzeichnis_mit_fremdem_Schluessel_wird_abgelehnt()
    {
        // The catalogue is signed with one pair, but the service is given another pair's public
        // key, so the check must throw instead of returning an offer.
        Veroeffentliche("1.1", Updatesignatur.NeuesSchluesselpaar());
        var fremd = Updatesignatur.NeuesSchluesselpaar().Oeffentlich;
        var dienst = new UpdateDienst(_installation, "1.0", _quelle, fremd);

        await Assert.ThrowsAsync<GeschaeftsregelException>(() => dienst.PruefeAsync());
    }

    // Writes the package and the signed version.json into the source folder; returns the public key.
    private string Veroeffentliche(string version, (string Oeffentlich, byte[] Geheim) schluessel)
    {
        Directory.CreateDirectory(_quelle);
        var datei = $"Gewerbe-{version}.zip";
        var zip = Path.Combine(_quelle, datei);
        // Both usings close before hashing, which flushes the archive to disk so that Sha256 and
        // Length see the complete zip.
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var schreiber = new StreamWriter(archiv.CreateEntry($"Programm/{version}/Gewerbe.exe").Open()))
            schreiber.Write("neu");
        // The package record carries the zip's file name, SHA-256 and byte length alongside the
        // version.
        var paket = new UpdatePaket(version, datei, Updates.Sha256(zip), new FileInfo(zip).Length);
        // Starting from null, the catalogue holds just this one package.
        var verzeichnis = Updates.Fortschreiben(null, paket, []);
        // The serialised catalogue is signed with the secret key and written under the file name
        // the service reads from the source folder.
        File.WriteAllText(Path.Combine(_quelle, UpdateDienst.VerzeichnisDatei),
            Updatesignatur.Verpacke(Updates.Serialisiere(verzeichnis), schluessel.Geheim));
        return schluessel.Oeffentlich;
    }
}
