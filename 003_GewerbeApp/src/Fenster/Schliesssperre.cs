/*
 * Counts running jobs for a window and cancels closing while any job runs, unless DialogResult is
 * true; each Sperren call adds one, and disposing its handle removes it.
 */
using System.Windows;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Hält Fenster offen, solange eine Arbeit läuft.
/// </summary>
public sealed class Schliesssperre
{
    private int _laufend;

    /// <param name="fenster">Das Dialog­fenster; Schließen fängt eine laufende Sperre ab.</param>
    public Schliesssperre(Window fenster)
    {
        fenster.Closing += (_, e) =>
        {
            // A window closing with DialogResult true is let through, so a successful finish can
            // close it even while work is still running.
            if (_laufend > 0 && fenster.DialogResult != true)
                e.Cancel = true;
        };
    }

    /// <summary>Ist die Sperre gerade aktiv?</summary>
    public bool Aktiv => _laufend > 0;

    /// <summary>Sperrt bis zum Ende des <c>using</c>-Blocks.</summary>
    public IDisposable Sperren()
    {
        _laufend++;
        return new Ende(this);
    }

    private sealed class Ende : IDisposable
    {
        private readonly Schliesssperre _sperre;
        private bool _beendet;

        public Ende(Schliesssperre sperre) => _sperre = sperre;

        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so each handle lowers the count at most once.
            if (_beendet) return;
            _beendet = true;
            _sperre._laufend--;
        }
    }
}
