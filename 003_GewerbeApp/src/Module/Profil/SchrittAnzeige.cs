/*
 * Holds one setup step's fixed number and title plus observable done, hint and current flags, and
 * re-announces the derived description when the hint or current flag changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Gewerbe.Core.Profil;

namespace Gewerbe.App.Module.Profil;

public sealed partial class SchrittAnzeige : ObservableObject
{
    public SchrittAnzeige(Einrichtungsschritt schritt, int nummer)
    {
        Schritt = schritt;
        Nummer = nummer;
        Titel = Einrichtung.Titel(schritt);
        // Starts empty rather than null, so Beschreibung can read Hinweis.Length.
        _hinweis = "";
    }

    public Einrichtungsschritt Schritt { get; }
    public int Nummer { get; }
    public string Titel { get; }

    /// <summary>Nummer, Titel, Hinweis und Zustand als ein Text.</summary>
    public string Beschreibung =>
        $"Schritt {Nummer}: {Titel}" + (Hinweis.Length > 0 ? " – " + Hinweis : "") + (Aktuell ? " (aktuell)" : "");

    [ObservableProperty] private bool _erledigt;
    [ObservableProperty] private string _hinweis;
    [ObservableProperty] private bool _aktuell;

    /// <summary>
    /// Beschreibung has no backing field, so bindings refresh only through these calls; e.g. step 2
    /// "Adresse", current, no hint gives "Schritt 2: Adresse (aktuell)".
    /// </summary>
    partial void OnHinweisChanged(string value) => OnPropertyChanged(nameof(Beschreibung));
    partial void OnAktuellChanged(bool value) => OnPropertyChanged(nameof(Beschreibung));
}
