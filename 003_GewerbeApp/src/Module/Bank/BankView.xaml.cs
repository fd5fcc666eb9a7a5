/*
 * Code-behind for the bank page. While a drag passes over the page, it offers a copy effect only
 * when the data holds a file list. On drop, it passes those file paths to the page's view model,
 * if one is set as the data context.
 */
using Gewerbe.App;
using System.Windows;
using System.Windows.Controls;


namespace Gewerbe.App.Module.Bank;

/// <summary>
/// Die Banken-Seite. Auf die Seite gezogene Dateien gehen an das ViewModel.
/// </summary>
public partial class BankView : UserControl
{
    public BankView()
    {
        InitializeComponent();
    }

    private void Seite_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        // Marking the event handled keeps the effect chosen here.
        e.Handled = true;
    }

    /// Fallen Dateien auf die Seite, legt das ViewModel sie ab.
    private async void Seite_Drop(object sender, DragEventArgs e)
    {
        // A drop without a file list is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] wege)
        {
            return;
        }

        if (DataContext is BankViewModel vm)
        {
            await vm.DateienAblegenAsync(wege);
        }
    }
}
