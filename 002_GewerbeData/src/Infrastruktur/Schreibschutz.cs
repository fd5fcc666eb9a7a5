/*
 * Holds a read-only flag and its user message, both set from a licence state. Write paths call
 * Pruefe, which throws while the flag is set. Ausnahme opens a scope that lets the check pass. The
 * scope counter is a static AsyncLocal, so it is shared by every instance but follows the current
 * async flow, and a scope in one flow does not lift the guard for unrelated concurrent flows.
 */
using Gewerbe.Core.Lizenzierung;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Der Nur-Lesen-Modus nach Ablauf der Lizenz oder des Testzeitraums.<br/>
/// Schreibende Vorgänge rufen zuerst <see cref="Pruefe"/> auf; ist der Modus gesetzt, scheitern sie mit einer
/// <c>NurLesenException</c>. Eigene Schreibvorgänge des Programms laufen innerhalb von <see cref="Ausnahme"/>.
/// </summary>
public sealed class Schreibschutz
{
    /// <summary>
    /// 0 means no open scope. Each open Ausnahme adds one.
    /// </summary>
    private static readonly System.Threading.AsyncLocal<int> Ausnahmen = new();

    /// <summary>Ist der Nur-Lesen-Modus gesetzt?</summary>
    public bool Aktiv { get; private set; }

    /// <summary>Der Grund, für die Meldung an den Nutzer.</summary>
    public string Meldung { get; private set; } = "";

    public void Setze(Lizenzlage lage)
    {
        // The message is rebuilt even when NurLesen is false. The expired trial gets the trial
        // wording, and every other state gets the licence wording.
        Aktiv = lage.NurLesen;
        Meldung = $"{(lage.Zustand == Lizenzzustand.TestAbgelaufen ? "Der Testzeitraum ist abgelaufen" : "Die Lizenz ist abgelaufen")} – Josta ist im Nur-Lesen-Modus. "
                + "Ansehen, Suchen, Drucken und Exportieren gehen weiter. Zum Ändern und Neuanlegen geben Sie bitte unter „Hilfe & Feedback“ einen Lizenzcode ein.";
    }

    /// <summary>
    /// Wächter über schreibende Vorgänge, von ihnen zuerst aufgerufen. <i>Eine</i> Stelle.
    /// </summary>
    public void Pruefe()
    {
        // Any nonzero counter lets writes through while the mode is set.
        if (Aktiv && Ausnahmen.Value == 0) throw new NurLesenException(Meldung);
    }

    /// <summary>
    /// Erlaubt dem Programm eigene Schreibvorgänge, auch wenn der Nur-Lesen-Modus gesetzt ist, bis das
    /// zurückgegebene Objekt freigegeben wird.
    /// </summary>
    public IDisposable Ausnahme()
    {
        // Scopes nest. With two open scopes the counter is 2, and Pruefe passes until both are
        // disposed.
        Ausnahmen.Value++;
        return new Ende();
    }

    private sealed class Ende : IDisposable
    {
        private bool _beendet;

        public void Dispose()
        {
            if (_beendet) return;
            // This flag makes a second Dispose do nothing. Without it, a second Dispose would push
            // the counter below zero, and any nonzero value lifts the guard.
            _beendet = true;
            Ausnahmen.Value--;
        }
    }
}
