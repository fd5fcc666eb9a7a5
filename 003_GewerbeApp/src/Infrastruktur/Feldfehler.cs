/*
 * Holds one set of per-field error messages for a form; Setze replaces the set as a whole, and WPF
 * bindings read it through the string indexer.
 */
using System.ComponentModel;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Feldgenaue Meldungen für die Masken: der Indexer liefert die Meldung des
/// jeweiligen Feldes. Gesetzt wird alles auf einmal.
/// </summary>
public sealed class Feldfehler : INotifyPropertyChanged
{
    private IReadOnlyDictionary<string, string> _fehler = new Dictionary<string, string>();

    /// <summary>Die Meldung zu einem Feld (Name wie im Bearbeitungsvorgang: Name, Plz, …).</summary>
    public string? this[string feld] => _fehler.TryGetValue(feld, out var meldung) ? meldung : null;

    public bool HatFehler => _fehler.Count > 0;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Neue Feldfehler setzen und die Anzeige benachrichtigen.</summary>
    public void Setze(IReadOnlyDictionary<string, string> fehler)
    {
        // The given dictionary is kept by reference, not copied, and passing an empty one clears
        // all messages and makes HatFehler false.
        _fehler = fehler;
        // The name "Item[]" tells WPF that every indexer binding must re-read its field.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HatFehler)));
    }

    /// <summary>Alle Meldungen – für die Darstellung, wann ein Fehler kein Feld trifft.</summary>
    public IEnumerable<string> Alle => _fehler.Values;
}
