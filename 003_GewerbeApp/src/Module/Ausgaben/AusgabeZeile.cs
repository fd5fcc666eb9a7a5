/*
 * Turns a booking list entry into a display row. Aus picks the status text and kind once, from the
 * entry and the given day; the other properties read through to the wrapped entry on every access.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Finanzen;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Ausgaben;

/// <summary>Listenzeile der Ausgaben. Positiver Betrag = Einnahme.</summary>
public sealed record AusgabeZeile(BuchungListenEintrag Eintrag, string StatusText, StatusArt StatusArt)
{
    /// <summary>
    /// Order decides the status: a cancelled entry is Storniert even when it is income, and income
    /// never reaches the payment checks. An entry due yesterday is overdue, while one due today
    /// stays Offen because the test is strictly earlier; no due date also gives Offen.
    /// </summary>
    public static AusgabeZeile Aus(BuchungListenEintrag e, DateOnly heute) => e switch
    {
        { Storniert: true } => new(e, "Storniert", StatusArt.Neutral),
        { Art: BuchungsArt.Einnahme } => new(e, "Einnahme", StatusArt.Erfolg),
        { BezahltAm: not null } => new(e, "Bezahlt", StatusArt.Erfolg),
        { FaelligAm: { } faellig } when faellig < heute => new(e, "Überfällig", StatusArt.Fehler),
        _ => new(e, "Offen", StatusArt.Warnung),
    };

    public Guid Id => Eintrag.Id;
    public string? Nummer => Eintrag.Nummer;
    public DateOnly Datum => Eintrag.Belegdatum;
    public string? Partner => Eintrag.Partner;
    public string Beschreibung => Eintrag.Beschreibung;
    public string? Infotext => Eintrag.Infotext;

    /// <summary>
    /// An empty Infotext counts as absent here and yields just the description.
    /// </summary>
    public string Tooltip => Infotext is { Length: > 0 } i ? $"{i}\n{Partner}: {Beschreibung}" : Beschreibung;

    /// <summary>Zur Zeile → Infotext (falls hinterlegt), sonst der Geschäftspartner.</summary>
    public string Zeile1 => Infotext ?? Partner;

    /// <summary>Zur Zeile → Geschäftspartner · Beschreibung · Kategorie (falls ein Infotext oben steht).</summary>
    public string Zeile2 => Infotext is null ? Beschreibung + " · " + Kategorie : $"{Partner} · {Beschreibung} · {Kategorie}";
    public string? Kategorie => Eintrag.KategorieText;

    /// <summary>Ausgabe ist das Standardbild (negativ); Einnahmen positiv.</summary>
    public decimal Betrag => Eintrag.Art == BuchungsArt.Ausgabe ? -Eintrag.Brutto : Eintrag.Brutto;

    /// <summary>«E-Rechnung», sonst «fehlt», «1 Datei» oder «{n} Dateien».</summary>
    public string BelegSymbol => Eintrag.IstERechnung
        ? "E-Rechnung"
        : Eintrag.Belege switch { 0 => "fehlt", 1 => "1 Datei", var mehr => $"{mehr} Dateien" };
}
