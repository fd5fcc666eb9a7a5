/*
 * Shows a read-only text under a title and subtitle in a separate dialog, and copies the whole
 * text to the clipboard on request, reporting success or a busy clipboard in the status line
 * beside the buttons.
 */
using System.Windows;
using System.Windows.Controls;

namespace Gewerbe.App.Fenster;

/// <summary>Zeigt einen längeren Text mit Titel, Untertitel und Kopieren-Knopf.</summary>
public partial class TextFenster : Window
{
    public TextFenster(string titel, string untertitel, string text, bool umbrechen = false)
    {
        InitializeComponent();
        Title = titel;
        Titel.Text = titel;
        Untertitel.Text = untertitel;
        Inhalt.Text = text;
        // With wrapping on, the horizontal scroll bar is disabled so long lines wrap at the box
        // width; by default the XAML keeps lines unwrapped and scrollable.
        if (umbrechen)
        {
            Inhalt.TextWrapping = TextWrapping.Wrap;
            Inhalt.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        }
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Copies the complete text, not just any selection made in the box.
            Clipboard.SetText(Inhalt.Text);
            Kopiert.Text = "In die Zwischenablage kopiert.";
        }
        catch (Exception)
        {
            // Die gemeinsame Zwischenablage kann vorübergehend belegt sein.
            Kopiert.Text = "Die Zwischenablage ist gerade belegt – bitte noch einmal versuchen.";
        }
    }
}
