/*
 * Declares the customer detail control, whose constructor loads its XAML layout, and the customer
 * history entry record, whose open-prompt text depends on KannOeffnen.
 */
using System.Windows;
using System.Windows.Controls;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;

namespace Gewerbe.App.Module.Kunden;

/// <summary>
/// Kundendetail mit der Belegtabelle.
/// </summary>
public partial class KundeDetailView : UserControl
{
    public KundeDetailView()
    {
        // Builds the layout from the markup and assigns named elements such as BelegTabelle, so
        // those fields are null until this call returns.
        InitializeComponent();
    }
}

/// <summary>
/// Eintrag der Kundenhistorie, optional mit Bezug auf einen Beleg.
/// </summary>
/// <param name="BezugTyp">Typ des verknüpften Belegs – sonst null.</param>
public sealed partial record HistorienZeile(
    string Icon,
    string Titel,
    string Details,
    string Zeit,
    StatusArt StatusArt,
    bool Manuell,
    string? BezugTyp = null, Guid? BezugId = null)
{
    /// <summary>
    /// Yields " öffnen" with its leading space when KannOeffnen is true, otherwise an empty string.
    /// </summary>
    public bool KannOeffnen => BezugId is not null;

    public string OeffnenText => KannOeffnen ? " öffnen" : "";
}
