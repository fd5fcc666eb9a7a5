/*
 * Code-behind that accepts files dragged onto the page: DragOver offers Copy only for file drops,
 * and Drop hands the paths to the view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gewerbe.App.Module.Kundenanliegen;

public partial class AnliegenView : UserControl
{
    public AnliegenView() => InitializeComponent();

    /// <summary>Datei(en) auf die Seite ziehen → hochladen.</summary>
    private void Seite_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Does nothing when the drop holds no file list or the DataContext is not an
    /// AnliegenViewModel.
    /// </summary>
    private async void Seite_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] pfade) return;
        if (DataContext is AnliegenViewModel vm)
            await vm.DateienAblegenAsync(pfade);
    }
}
