/*
 * Loads the XAML layout whose bindings drive the year choice, the result line and the export
 * buttons.
 */
using System.Windows.Controls;

namespace Gewerbe.App.Module.Euer;

/// <summary>Code-behind der Einnahmenüberschussrechnung.</summary>
public partial class EuerView : UserControl
{
    public EuerView() => InitializeComponent();
}
