/*
 * A combo box offers the 96 quarter-hour times of a day as items but also takes free typed text.
 * When the dropdown opens, it scrolls so that the typed time, or else the current clock time, sits
 * third from the top. When keyboard focus leaves the control, readable text is rewritten into the
 * form Zeiteingabe.Text gives. Both paths go through Lesen, which turns a GeschaeftsregelException
 * into null. Scrolling then falls back to the clock, and normalizing leaves the text untouched.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.App.Oberflaeche;

/// <summary>
/// Uhrzeitfeld: Auswahlfeld in ¼-Stunden-Schritten, das auch getippte Zeiten
/// wie „13:07" annimmt und beim Verlassen vereinheitlicht.
/// </summary>
public sealed class UhrzeitFeld : ComboBox
{
    /// <summary>
    /// Entry i holds hour i / 4 and minute (i % 4) * 15, so i = 37 gives 09:15. The list is built
    /// once and shared by every instance, formatted with the Geld.De culture.
    /// </summary>
    private static readonly IReadOnlyList<string> Zeiten =
        Enumerable.Range(0, 24 * 4)
            .Select(i => new TimeOnly(i / 4, i % 4 * 15).ToString("HH:mm", Geld.De))
            .ToList();

    public UhrzeitFeld()
    {
        // A subclass would otherwise look up an implicit style keyed by its own type, so it points
        // at the style resource keyed by ComboBox instead.
        SetResourceReference(StyleProperty, typeof(ComboBox));
        IsEditable = true;
        // Off so that typed digits are not auto-completed or matched against a listed entry while
        // the user types.
        IsTextSearchEnabled = false;
        ItemsSource = Zeiten;
        MaxDropDownHeight = 300;

        // Virtualisierung im Dropdown aus: sonst gibt es für Einträge außerhalb
        // des sichtbaren Bereichs keinen Container, zu dem geblättert werden kann.
        // 96 Zeilen rendern nichts merklich teurer.
        VirtualizingPanel.SetIsVirtualizing(this, false);

        // Runs on every opening, so the list re-centers on the text as it stands at that moment.
        DropDownOpened += (_, _) =>
            // Auf einen Zeitpunkt nach dem Layout blättern – vorher sind die
            // Eintragshöhen des Dropdowns noch nicht bekannt.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, ZurZeitBlaettern);

        LostKeyboardFocus += (_, _) =>
        {
            // LostKeyboardFocus also fires when focus only moves between parts of the control,
            // such as its inner text box or the dropdown. Normalizing waits until focus has left
            // the whole control.
            if (!IsKeyboardFocusWithin)
            {
                Vereinheitlichen();
            }
        };
    }

    /// <summary>
    /// Das Mausrad wirkt nur bei geöffnetem Dropdown; geschlossen bleibt es
    /// wirkungslos, damit es die Zeit nicht versehentlich verstellt.
    /// </summary>
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (IsDropDownOpen)
        {
            base.OnMouseWheel(e);
        }
    }

    /// <summary>
    /// Blättert den Bildlauf so, dass der aktuelle Zeitpunkt an dritter Stelle
    /// steht – die Zeilenhöhe liefert der Eintrag selbst.
    /// </summary>
    private void ZurZeitBlaettern()
    {
        var jetzt = Lesen() ?? TimeOnly.FromDateTime(DateTime.Now);
        // Minutes since midnight divided by 15 give the entry at or before the time: 13:07 gives
        // 787 / 15 = 52, the entry 13:00.
        var index = Math.Clamp((jetzt.Hour * 60 + jetzt.Minute) / 15, 0, Zeiten.Count - 1);
        // Without a generated container for that index there is no row height or position to work
        // from, so nothing scrolls.
        if (ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement eintrag)
        {
            return;
        }

        var bildlauf = Bildlauf(eintrag);
        if (bildlauf is null)
        {
            eintrag.BringIntoView();
            return;
        }

        // The entry's position inside the viewport plus the current offset gives its absolute
        // offset. Subtracting two row heights leaves two rows above it: with rows 20 high and the
        // entry at 1040, the scroll goes to 1000.
        var lage = eintrag.TransformToAncestor(bildlauf).Transform(new System.Windows.Point(0, 0));
        var offset = lage.Y + bildlauf.VerticalOffset;
        bildlauf.ScrollToVerticalOffset(Math.Max(0, offset - 2 * eintrag.ActualHeight));
    }

    /// <summary>
    /// Walks up the visual tree from the entry and returns the nearest enclosing ScrollViewer, or
    /// null if there is none.
    /// </summary>
    private static System.Windows.Controls.ScrollViewer? Bildlauf(
        System.Windows.DependencyObject element)
    {
        for (var cursor = System.Windows.Media.VisualTreeHelper.GetParent(element);
             cursor is not null;
             cursor = System.Windows.Media.VisualTreeHelper.GetParent(cursor))
        {
            if (cursor is System.Windows.Controls.ScrollViewer bildlauf)
            {
                return bildlauf;
            }
        }

        return null;
    }

    /// <summary>
    /// Beim Verlassen wird ein lesbarer Text in die einheitliche Form „09:42" gebracht.
    /// </summary>
    private void Vereinheitlichen()
    {
        var wert = Lesen();
        // Text is assigned only when it differs, so already uniform input raises no change.
        if (wert is not null && Zeiteingabe.Text(wert) != Text)
        {
            Text = Zeiteingabe.Text(wert);
        }
    }

    /// <summary>Der getippte Text als Uhrzeit – unlesbar gibt <c>null</c>.</summary>
    private TimeOnly? Lesen()
    {
        try
        {
            return Zeiteingabe.Lese(Text);
        }
        catch (GeschaeftsregelException)
        {
            return null;
        }
    }
}
