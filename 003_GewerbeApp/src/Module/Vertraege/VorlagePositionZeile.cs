/*
 * An editable, observable counterpart of VorlagePosition. Aus copies a position into a row, and
 * AlsPosition builds a new position from the row's current values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Gewerbe.Core.Belege;

namespace Gewerbe.App.Module.Vertraege;

/// <summary>
/// Eine Position der Vorlage als beobachtbare Zeile für die Bearbeitung.
/// </summary>
public sealed partial class VorlagePositionZeile : ObservableObject
{
    /// <summary>Die Zeile als unveränderliche Vorlagenposition.</summary>
    public VorlagePosition AlsPosition() =>
        new(Bezeichnung, Beschreibung, Menge, Einheit, Einzelpreis);

    /// <summary>
    /// A null description becomes an empty string, so a round trip through AlsPosition returns ""
    /// rather than null.
    /// </summary>
    public static VorlagePositionZeile Aus(VorlagePosition p) => new()
    {
        Bezeichnung = p.Bezeichnung,
        Beschreibung = p.Beschreibung ?? "",
        Menge = p.Menge,
        Einheit = p.Einheit,
        Einzelpreis = p.Einzelpreis,
    };

    /// <summary>
    /// The toolkit generates public properties with change notification from these fields. A new
    /// row starts with quantity 1, unit "Monat" and price 0.
    /// </summary>
    [ObservableProperty] private string _bezeichnung = "";
    [ObservableProperty] private string _beschreibung = "";
    [ObservableProperty] private decimal _menge = 1;
    [ObservableProperty] private string _einheit = "Monat";
    [ObservableProperty] private decimal _einzelpreis;
}
