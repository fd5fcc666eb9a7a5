/*
 * Finds the visible text box whose Text binding path equals a clicked link's string Tag by
 * searching this control's visual tree depth-first, then scrolls it into view, focuses it and
 * selects its text.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Gewerbe.App.Module.Profil;

public partial class ProfilView : UserControl
{
    public ProfilView()
    {
        InitializeComponent();
    }

    private void ZumFeld(object sender, RoutedEventArgs e)
    {
        // Only content elements, such as a Hyperlink, that carry a string Tag are handled.
        if (sender is not FrameworkContentElement link || link.Tag is not string feld)
        {
            return;
        }
        var feldgebundeneBox = Finde(this, feld);
        // No matching visible box means the click does nothing.
        if (feldgebundeneBox is null)
        {
            return;
        }
        feldgebundeneBox.BringIntoView();
        feldgebundeneBox.Focus();
        Keyboard.Focus(feldgebundeneBox);
        feldgebundeneBox.SelectAll();
    }

    private static TextBox? Finde(DependencyObject wurzel, string feld)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(wurzel); i++)
        {
            var kind = VisualTreeHelper.GetChild(wurzel, i);
            // The path must match exactly, so a Tag "Name" misses a binding to "Kunde.Name".
            if (kind is TextBox box && box.IsVisible &&
                System.Windows.Data.BindingOperations.GetBinding(box, TextBox.TextProperty)?.Path?.Path == feld)
            {
                return box;
            }
            // Children are searched before later siblings, so with duplicate bindings the first
            // box in tree order wins.
            if (Finde(kind, feld) is { } gefunden)
            {
                return gefunden;
            }
        }
        return null;
    }
}
