/*
 * Restarts the running executable with its current options and shuts the WPF application down. The
 * new process gets the same options, minus any earlier wait option, plus the wait option followed
 * by the current process id. WarteFallsNoetig, given the new process's arguments, reads that id
 * and blocks until that process has exited or 30 seconds have passed.
 */
using System.Diagnostics;
using System.Windows;

namespace Gewerbe.App.Module.Einstellungen;

/// <summary>
/// Startet die Anwendung neu; der neue Prozess kann auf das Ende des alten warten.
/// </summary>
public static class Neustart
{
    /// <summary>Argumentname, dem die PID folgt, auf deren Beenden der neue Prozess wartet.</summary>
    public const string Argument = "--warte-auf";

    /// <summary>Startet die Anwendung neu und beendet die aktuelle.</summary>
    public static void Ausfuehren()
    {
        var pfad = Environment.ProcessPath;
        // Without a known executable path nothing is started and the application keeps running.
        if (pfad is null)
        {
            return;
        }

        // Skip(1) drops the executable path that GetCommandLineArgs puts first. Removing an
        // earlier wait pair keeps repeated restarts from stacking them, e.g. "a --warte-auf 12"
        // becomes "a" before the new pair is added.
        var optionen = OhneWarteArgument([.. Environment.GetCommandLineArgs().Skip(1)]);
        var info = new ProcessStartInfo(pfad) { UseShellExecute = false };
        foreach (var option in optionen)
        {
            info.ArgumentList.Add(option);
        }

        info.ArgumentList.Add(Argument);
        info.ArgumentList.Add(Environment.ProcessId.ToString());
        Process.Start(info);
        // Shutdown comes only after Start, so the new process is already launched and waits for
        // this process id.
        Application.Current.Shutdown();
    }

    /// <summary>Entfernt ein eventuell zuvor gegebenes Warte-Argument aus der Optionsliste.</summary>
    public static List<string> OhneWarteArgument(IReadOnlyList<string> args)
    {
        var ergebnis = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == Argument)
            {
                // The next value is consumed only if it parses as an int; otherwise only the
                // option is dropped, e.g. ["--warte-auf","x"] yields ["x"].
                if (i + 1 < args.Count && int.TryParse(args[i + 1], out _))
                {
                    i++;
                }

                continue;
            }

            ergebnis.Add(args[i]);
        }

        return ergebnis;
    }

    /// <summary>Wartet, falls die Optionen eine PID zum Warten nennen.</summary>
    public static void WarteFallsNoetig(string[] args)
    {
        var pos = Array.IndexOf(args, Argument);
        // Only the first occurrence counts; no wait happens if the option is missing, is the last
        // argument, or is not followed by an integer.
        if (pos < 0 || pos + 1 >= args.Length || !int.TryParse(args[pos + 1], out var pid))
        {
            return;
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            // The result of WaitForExit is ignored, so startup continues after 30 seconds even if
            // the old process is still running.
            process.WaitForExit(30000);
        }
        catch (ArgumentException)
        {
            // Der alte Prozess ist bereits weg.
        }
    }
}
