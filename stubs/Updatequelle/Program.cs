// Stand-in for the update server (not the real one, which cannot be had): it publishes a built
// program folder as one version into a source folder that UpdateDienst reads. It packs the folder
// into <Quellordner>/Gewerbe-<Version>.zip under Programm/<Version>/ (the folder must hold
// Gewerbe.exe or Josta.exe, the names Updatepaket.Entpacke looks for), carries the previous
// version.json of that folder on through Updates.Fortschreiben and signs the new one with the key
// pair kept in <Quellordner>/geheim.key (made on first use). It prints the public key for
// einstellungen.json.
// Start: dotnet run --project stubs/Updatequelle -- <Programmordner> <Version> <Quellordner>
using System.IO.Compression;
using Gewerbe.Core.Aktualisierung;
using Gewerbe.Data.Infrastruktur;

if (args.Length != 3)
{
    Console.Error.WriteLine("Aufruf: Updatequelle <Programmordner> <Version> <Quellordner>");
    return 2;
}
var (programm, version, quelle) = (Path.GetFullPath(args[0]), args[1], Path.GetFullPath(args[2]));
if (!Installation.IstVersion(version))
{
    Console.Error.WriteLine($"„{version}“ ist keine Versionsnummer (etwa 1.4.2).");
    return 2;
}
if (!File.Exists(Path.Combine(programm, "Gewerbe.exe")) && !File.Exists(Path.Combine(programm, "Josta.exe")))
{
    Console.Error.WriteLine($"In {programm} liegt weder Gewerbe.exe noch Josta.exe.");
    return 2;
}
Directory.CreateDirectory(quelle);

// Das Schlüsselpaar bleibt im Quellordner, damit jede weitere Version mit demselben Schlüssel signiert wird.
var schluesselDatei = Path.Combine(quelle, "geheim.key");
if (!File.Exists(schluesselDatei))
    File.WriteAllBytes(schluesselDatei, Updatesignatur.NeuesSchluesselpaar().Geheim);
var geheim = File.ReadAllBytes(schluesselDatei);
var oeffentlich = Updatesignatur.Oeffentlich(geheim);

var datei = $"Gewerbe-{version}.zip";
var zip = Path.Combine(quelle, datei);
File.Delete(zip);
using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
    foreach (var pfad in Directory.GetFiles(programm, "*", SearchOption.AllDirectories))
        archiv.CreateEntryFromFile(pfad,
            $"Programm/{version}/" + Path.GetRelativePath(programm, pfad).Replace('\\', '/'));

var verzeichnisDatei = Path.Combine(quelle, UpdateDienst.VerzeichnisDatei);
var bisher = File.Exists(verzeichnisDatei) ? Updates.Lese(File.ReadAllText(verzeichnisDatei), oeffentlich) : null;
var paket = new UpdatePaket(version, datei, Updates.Sha256(zip), new FileInfo(zip).Length,
    Datum: DateOnly.FromDateTime(DateTime.Today));
var verzeichnis = Updates.Fortschreiben(bisher, paket, bisher?.Hinweise ?? []);
File.WriteAllText(verzeichnisDatei, Updatesignatur.Verpacke(Updates.Serialisiere(verzeichnis), geheim));

Console.WriteLine($"Version {version} liegt in {quelle} ({datei}, {Updates.Groesse(paket.Groesse)}).");
Console.WriteLine("Öffentlicher Schlüssel für einstellungen.json:");
Console.WriteLine(oeffentlich);
return 0;
