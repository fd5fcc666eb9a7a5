/*
 * Wraps one list entry as a display row. Aus works out the status text and kind once. The other
 * properties turn the entry's fields into display strings each time they are read.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Data.Dienste;
using Gewerbe.Core.Arbeit;

namespace Gewerbe.App.Module.Arbeit;

/// <summary>
/// Eine Arbeit als Listenzeile:
/// Datum, Kunde, Tätigkeit, Status, Betrag.
/// </summary>
public sealed record ArbeitZeile(ArbeitListenEintrag Eintrag, string StatusText, StatusArt StatusArt)
{
    public Guid Id => Eintrag.Id;
    public DateOnly Datum => Eintrag.Datum;
    public string Kunde => Eintrag.Kunde;
    public string Taetigkeit => Eintrag.Taetigkeit;

    /// <summary>
    /// Zweite Zeile: wer fragt an, was ist zu tun, dazu eine verknüpfte Rechnung.
    /// Gibt es nichts von alldem, bleibt sie leer.
    /// </summary>
    public string Unterzeile => string.Join(" · ",
        new[]
        {
            Eintrag.Anliegen,
            Eintrag.Beschreibung,
            Eintrag.Rechnungsnummer is not null ? $"Rechnung {Eintrag.Rechnungsnummer}" : null
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>
    /// Puts the customer in front of the subline. For example, customer A with subline B gives "A ·
    /// B", and an empty subline gives just "A".
    /// </summary>
    public string Zweitzeile => Unterzeile.Length > 0 ? $"{Kunde} · {Unterzeile}" : Kunde;

    /// <summary>
    /// Beginn–Ende; „läuft" bei laufendem Timer, sonst leer.
    /// </summary>
    public string Zeit => Eintrag.Von is { } v && Eintrag.Bis is { } b
        ? $"{Zeiteingabe.Text(v)}–{Zeiteingabe.Text(b)}"
        : Eintrag.LaeuftTimer ? "läuft" : "";

    public decimal Stunden => Eintrag.Stunden;

    /// <summary>
    /// A running timer shows a dash instead of the stored hours.
    /// </summary>
    public string StundenText => Eintrag.LaeuftTimer ? "–" : $"{Geld.FormatMenge(Eintrag.Stunden)} h";

    public decimal Betrag => Eintrag.Betrag;

    /// <summary>
    /// Zero or negative kilometres give an empty text.
    /// </summary>
    public string KmText => Eintrag.Kilometer > 0m ? $"{Geld.FormatMenge(Eintrag.Kilometer)} km" : "";

    public static ArbeitZeile Aus(ArbeitListenEintrag e)
    {
        // The third argument is true only for an unbilled entry that has a linked invoice. A linked
        // invoice on any other status does not count.
        var (stext, art) = Anzeige.Status(e.Status, e.LaeuftTimer, e.RechnungId is not null && e.Status == ArbeitStatus.Unabgerechnet);
        return new ArbeitZeile(e, stext, art);
    }
}
