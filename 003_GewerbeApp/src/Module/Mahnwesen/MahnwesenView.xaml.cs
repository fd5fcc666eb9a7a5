/*
 * Code-behind for the reminder page; its constructor only loads the XAML.
 */
using System.Windows.Controls;

namespace Gewerbe.App.Module.Mahnwesen;

public partial class MahnwesenView : UserControl
{
    public MahnwesenView()
    {
        InitializeComponent();
    }
}
