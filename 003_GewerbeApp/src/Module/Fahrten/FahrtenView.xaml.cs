/*
 * Turns trip list entries into display rows for the logbook overview. FahrtZeile wraps one entry
 * and derives each shown text on every access, while Aus picks the status from the entry's flags.
 * AuswahlEintrag shows its Name wherever a list renders it as text.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Fahrten;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Fahrten;

/// <summary>Fahrtenbuch.</summary>
public partial class FahrtenView : UserControl
{
    public FahrtenView() { InitializeComponent(); }
}

/// <summary>Fahrtenzeile für die Übersicht.</summary>
public sealed record FahrtZeile(FahrtListenEintrag Eintrag, string StatusText, StatusArt StatusArt)
{
    public Guid Id => Eintrag.Id;
    public DateOnly Datum => Eintrag.Datum;
    public string Art => Fahrtenbuchrechnung.Text(Eintrag.Art);
    /// <summary>
    /// A private trip with no destination reads "Privatfahrt". Otherwise stray spaces and arrows
    /// are trimmed, so start "Lager" with an empty destination gives "Lager".
    /// </summary>
    public string Strecke => Eintrag.Art == FahrtArt.Privat && string.IsNullOrWhiteSpace(Eintrag.Ziel) ? "Privatfahrt" : $"{Eintrag.Start} → {Eintrag.Ziel}".Trim(' ', '→');
    public string Zweck => string.Join(" · ", new[] { Eintrag.Zweck, Eintrag.Kunde }.Where(s => !string.IsNullOrWhiteSpace(s)));
    /// <summary>
    /// Shows a range only when both odometer readings exist, otherwise an empty string.
    /// </summary>
    public string Stand => Eintrag.KmStart is { } a && Eintrag.KmEnde is { } b ? Geld.FormatMenge(a) + " – " + Geld.FormatMenge(b) : "";
    public decimal Kilometer => Eintrag.Kilometer;
    public string Tooltip => $"{Strecke}\n{Art} · {Zweck}";

    /// <summary>
    /// Booked is checked before locked, so an entry with both flags set shows "Gebucht".
    /// </summary>
    public static FahrtZeile Aus(FahrtListenEintrag? e) => e switch
    {
        null => new FahrtZeile(null!, "Offen", StatusArt.Neutral),
        { Gebucht: true } => new FahrtZeile(e, "Gebucht", StatusArt.Erfolg),
        { Festgeschrieben: true } => new FahrtZeile(e, "Festgeschrieben", StatusArt.Info),
        _ => new FahrtZeile(e, "Offen", StatusArt.Neutral),
    };
}

/// <summary>Allgemeiner Id/Name-Eintrag.</summary>
public sealed record AuswahlEintrag(Guid? Id, string Name) { public override string ToString() => Name; }
