// Stand-in for the installation's starter (not the real one, which cannot be had): it lies in the
// installation's main folder under the program file's name, reads Programm/stand.json beside it
// and starts Programm/<Aktuell>/<its own file name>, passing its arguments on. Unlike the real
// starter it takes back no version whose probe failed (Programmstand.Zurueckgenommen stays unset).
// Start: dotnet publish stubs/Starter -p:PublishSingleFile=true --self-contained false -r <RID> -o <dir>,
// then place <dir>/Starter (Starter.exe) in the main folder renamed to the program file (Gewerbe.exe).
using System.Diagnostics;
using Gewerbe.Core.Aktualisierung;

var installation = new Installation(AppContext.BaseDirectory, Path.GetFileName(Environment.ProcessPath!));
var stand = Programmstand.Lesen(installation.StandPfad);
if (stand is null || !installation.IstVorhanden(stand.Aktuell))
{
    Console.Error.WriteLine($"Keine startbare Version: {installation.StandPfad} fehlt oder nennt keine vorhandene Version.");
    return 1;
}
var start = new ProcessStartInfo(installation.Exe(stand.Aktuell));
foreach (var argument in args) start.ArgumentList.Add(argument);
Process.Start(start);
return 0;
