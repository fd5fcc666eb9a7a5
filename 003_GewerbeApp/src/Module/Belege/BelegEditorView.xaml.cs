using System.Windows.Controls;

namespace Gewerbe.App.Module.Belege;

/// <summary>Ansicht des Beleg-Bearbeiters.</summary>
public partial class BelegEditorView : UserControl
{
    /// <summary>Initialisiert die Ansicht.</summary>
    public BelegEditorView() => InitializeComponent();
}
