/*
 * Locks the program after the set minutes without input while password protection is unlocked: it
 * hides the main window and asks for the password, and shuts down if that is cancelled. App start
 * calls Beobachten; the settings page offers Stufen as choices.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Gewerbe.App.Fenster;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Sperrt das Programm nach der eingestellten Zeit ohne Eingabe, wenn ein Passwort eingerichtet ist.</summary>
public static class Leerlaufsperre
{
    /// <summary>Wählbare Wartezeiten in Minuten; 0 = nie.</summary>
    public static IReadOnlyList<int> Stufen { get; } = [0, 5, 10, 15, 30, 60];

    public static void Beobachten(Window hauptfenster, Tresor tresor, AppEinstellungen einstellungen)
    {
        var letzteEingabe = DateTime.Now;
        InputManager.Current.PreProcessInput += (_, _) => letzteEingabe = DateTime.Now;
        var uhr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        uhr.Tick += (_, _) =>
        {
            if (einstellungen.SperreNachMinuten <= 0 || !tresor.Entsperrt
                || DateTime.Now - letzteEingabe < TimeSpan.FromMinutes(einstellungen.SperreNachMinuten)) return;
            uhr.Stop();
            tresor.Sperren();
            hauptfenster.Hide();
            if (new PasswortFenster(tresor, "Das Programm wurde nach längerer Pause gesperrt.").ShowDialog() != true)
            {
                Application.Current.Shutdown();
                return;
            }
            hauptfenster.Show();
            letzteEingabe = DateTime.Now;
            uhr.Start();
        };
        uhr.Start();
    }
}
