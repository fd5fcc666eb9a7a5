/*
 * Connects the form's scroll area and the receipt preview in both directions. Keyboard focus
 * inside the form sets the preview's active field from the nearest tagged ancestor. A field picked
 * in the preview is found by tag, scrolled into view and focused. File drops go to the view model,
 * and its form-change event scrolls the form back to the top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Finanzen;

namespace Gewerbe.App.Module.Ausgaben;

public partial class AusgabenView
{
    public AusgabenView()
    {
        InitializeComponent();

        // Moves the subscription to the new view model and detaches the old one, so a replaced
        // view model no longer scrolls this view.
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is AusgabenViewModel alt) alt.FormularGewechselt -= NachOben;
            if (e.NewValue is AusgabenViewModel neu) neu.FormularGewechselt += NachOben;
        };

        FormularScroll.PreviewGotKeyboardFocus += (_, e) =>
        {
            // The tunnelling preview event sets the field before the control itself handles focus;
            // focus outside any tagged element gives null.
            if (DataContext is AusgabenViewModel vm) vm.Vorschau.AktivesFeld = FeldVon(e.NewFocus as DependencyObject);
        };
    }

    private BelegFeld? FeldVon(DependencyObject? element)
    {
        // Climbs toward FormularScroll, which is excluded. It takes the visual parent for Visuals
        // and the logical parent otherwise, or when the visual parent is null, and the nearest
        // BelegFeld Tag wins.
        for (var postadresse = element; postadresse is not null && postadresse != FormularScroll; postadresse = (postadresse is Visual ? VisualTreeHelper.GetParent(postadresse) : null) ?? LogicalTreeHelper.GetParent(postadresse))
            if (postadresse is FrameworkElement fe && fe.Tag is BelegFeld feld) return feld;
        return null;
    }

    private void Belegvorschau_FeldGewaehlt(object? sender, BelegFeld feld)
    {
        // Hidden controls are skipped. Focusing raises PreviewGotKeyboardFocus above, which sets
        // AktivesFeld to this same field.
        if (Suche(FormularScroll, feld) is not { IsVisible: true } control) return;
        control.BringIntoView();
        control.Focus();
        if (control is TextBox box) box.SelectAll();
    }

    private static FrameworkElement? Suche(DependencyObject wurzel, BelegFeld feld)
    {
        // Searches depth-first in child order and returns the first match.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(wurzel); i++)
        {
            var kind = VisualTreeHelper.GetChild(wurzel, i);
            if (kind is FrameworkElement fe && fe.Tag is BelegFeld f && f == feld) return fe;
            if (Suche(kind, feld) is { } treffer) return treffer;
        }

        return null;
    }

    private void NachOben(object? sender, EventArgs e) => FormularScroll.ScrollToTop();

    private void Seite_DragOver(object sender, DragEventArgs e)
    {
        // Accepts only file lists, shown as a copy; marking the event handled keeps this effect.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void Seite_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] dateien) return;
        if (DataContext is AusgabenViewModel vm) await vm.DateienAblegenAsync(dateien);
    }
}
