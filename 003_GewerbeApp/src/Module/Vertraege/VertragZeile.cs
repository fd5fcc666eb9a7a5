/*
 * A list entry of a recurring invoice is wrapped as a row. The row exposes the entry's fields,
 * with the interval and the next date formatted as text. Status text and status kind are worked
 * out once, in Aus.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Vertraege;

/// <summary>Eine wiederkehrende Rechnung als Listenzeile.</summary>
public sealed record VertragZeile(
    VorlageListenEintrag Eintrag, string StatusText, StatusArt StatusArt)
{
    public Guid Id => Eintrag.Id;

    public string Bezeichnung => Eintrag.Bezeichnung;

    public string Kunde => Eintrag.Kunde;

    public string Intervall => WiederkehrendeRechnung.Text(Eintrag.Intervall);

    public DateOnly NaechstesDatum => Eintrag.NaechstesDatum;

    /// <summary>
    /// A finished contract shows a dash instead of its next date.
    /// </summary>
    public string Naechste =>
        Eintrag.Beendet ? "–" : Geld.FormatDatum(Eintrag.NaechstesDatum);

    public decimal Betrag => Eintrag.SummeNetto;

    /// <summary>
    /// Precedence is finished, then paused (not Aktiv), then due, then active. A finished entry
    /// that is also active and due shows "Beendet" as Neutral. Null input gives a row without an
    /// entry, marked "Aktiv" with Erfolg.
    /// </summary>
    public static VertragZeile Aus(VorlageListenEintrag? e) => (e is null)
        ? new VertragZeile(default!, "Aktiv", StatusArt.Erfolg)
        : new VertragZeile(e,
            e.Beendet ? "Beendet" : !e.Aktiv ? "Pausiert" : e.Faellig ? "Fällig" : "Aktiv",
            e.Beendet ? StatusArt.Neutral
          : !e.Aktiv ? StatusArt.Neutral
          : e.Faellig ? StatusArt.Warnung : StatusArt.Erfolg);
}
