/*
 * Forwards the page's Loaded and Unloaded events to the ArbeitViewModel in its DataContext as
 * AnsichtAktiv(true) or (false); any other DataContext is skipped.
 */
using System.Windows.Controls;


namespace Gewerbe.App.Module.Arbeit;

public partial class ArbeitView : UserControl
{
    public ArbeitView() => InitializeComponent();

    private void Seite_Loaded(object sender, System.Windows.RoutedEventArgs e)
        => (DataContext as ArbeitViewModel)?.AnsichtAktiv(true);

    private void Seite_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        => (DataContext as ArbeitViewModel)?.AnsichtAktiv(false);
}
