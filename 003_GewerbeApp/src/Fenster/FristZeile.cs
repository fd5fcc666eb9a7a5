/*
 * Wraps one record due for deletion as a list row with display texts and a deletion mark that
 * starts out checked.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Datenschutz;

namespace Gewerbe.App.Fenster;

/// <summary>Eine Zeile der Aussonderung: was geht und mit welcher Begründung.</summary>
public sealed partial class FristZeile : ObservableObject
{
    public FristZeile(FristPosten posten)
    {
        Posten = posten;
        // Every row starts marked for deletion until the user unchecks it.
        _loeschen = true;
    }

    public FristPosten Posten { get; }
    public string Bezeichnung => Posten.Bezeichnung;

    /// <summary>
    /// Empty when the record has no amount.
    /// </summary>
    public string BetragText => Posten.Betrag is { } b ? Geld.Format(b) : "";
    /// <summary>
    /// A retention of 7 years gives "7 J.". Zero or fewer years give an empty text.
    /// </summary>
    public string FristText => Posten.Jahre > 0 ? $"{Posten.Jahre} J." : "";

    [ObservableProperty] private bool _loeschen;
}
