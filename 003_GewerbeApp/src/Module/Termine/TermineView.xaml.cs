/*
 * Hosts the calendar view and defines the read-only row a deadline list binds to. Each property
 * formats one aspect of a Frist relative to the supplied day, so the same deadline reads
 * differently as that day changes.
 */
using System.Windows;
using System.Windows.Controls;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Termine;

namespace Gewerbe.App.Module.Termine;

/// <summary>Die Kalenderansicht.</summary>
public partial class TermineView : UserControl
{
    public TermineView() => InitializeComponent();
}

/// <summary>
/// Eine Anzeigezeile zu einer Frist in der Kalenderansicht.
/// </summary>
public sealed record FristZeile(Frist Frist, DateOnly Heute)
{
    public string Icon => Anzeige.Icon(Frist.Art);

    public string Datum
    {
        get
        {
            // The year is left out when the deadline falls in the current year.
            var tag = Frist.Datum.ToString(Frist.Datum.Year == Heute.Year ? "ddd, dd.MM." : "ddd, dd.MM.yyyy", Geld.De);
            return Frist.Uhrzeit is { } beginn ? $"{tag} · {Termin.ZeitText(beginn, Frist.BisUhrzeit, 0)}" : tag;
        }
    }

    public string Abstand
    {
        get
        {
            // The difference in DayNumber counts calendar days. For example, a deadline three days
            // ago gives -3 and shows "seit 3 Tagen".
            var tage = Frist.Datum.DayNumber - Heute.DayNumber;
            return tage switch
            {
                0 => "heute",
                1 => "morgen",
                -1 => "gestern",
                < 0 => $"seit {-tage} Tagen",
                _ => $"in {tage} Tagen",
            };
        }
    }

    public string StatusText => Frist.Text(Frist.Art);

    public StatusArt StatusArt => Anzeige.Art(Frist.Dringlichkeit(Heute));

    public string Titel => Frist.Titel;

    /// <summary>
    /// Blank customer or detail parts are dropped, so no stray separator appears.
    /// </summary>
    public string Details => string.Join(" · ", new[] { Frist.Kunde, Frist.Details }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// A deadline without an amount shows an empty string.
    /// </summary>
    public string Betrag => Frist.Betrag is { } betrag ? Geld.Format(betrag) : "";

    public bool HatAktion => Frist.Aktion != FristAktion.Keine;
    public string AktionText => Frist.AktionText;
}
