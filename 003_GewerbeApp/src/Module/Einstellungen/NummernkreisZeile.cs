using CommunityToolkit.Mvvm.ComponentModel;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Einstellungen;

/// <summary>Ein editierbarer Nummernkreis mit Vorschau.</summary>
public sealed partial class NummernkreisZeile(global::Gewerbe.Data.Dienste.NummernkreisInfo info) : ObservableObject
{
    /// <summary>Der Schlüssel.</summary>
    public string Schluessel { get; } = info.Schluessel;
    /// <summary>Die Beschreibung.</summary>
    public string Bezeichnung { get; } = info.Bezeichnung;

    /// <summary>Das Nummernmuster.</summary>
    [ObservableProperty] private string _muster = info.Muster;

    /// <summary>Jährlich von vorne?</summary>
    [ObservableProperty] private bool _jaehrlich = info.JaehrlichZuruecksetzen;

    /// <summary>Die letzte vergebene Nummer (editierbar).</summary>
    [ObservableProperty] private int _letzteNummer = info.LetzteNummer;

    /// <summary>Die Vorschau der nächsten Nummer.</summary>
    public string Vorschau { get; } = info.Vorschau;
}
