/*
 * Code-behind of the recurring-invoice page; it only loads the content defined in XAML.
 */
using System.Windows.Controls;

namespace Gewerbe.App.Module.Vertraege;

/// <summary>
/// Seite der wiederkehrenden Rechnungen.
/// </summary>
public partial class VertraegeView : UserControl
{
    public VertraegeView()
    {
        InitializeComponent();
    }
}
