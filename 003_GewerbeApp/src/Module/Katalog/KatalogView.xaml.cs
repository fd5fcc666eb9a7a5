/*
 * Code-behind of the catalogue page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace Gewerbe.App.Module.Katalog;

public partial class KatalogView : UserControl
{
    public KatalogView() => InitializeComponent();
}
