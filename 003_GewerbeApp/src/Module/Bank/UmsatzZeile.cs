/*
 * Wraps a bank list entry as a display row. Fields of its transaction are exposed for binding. The
 * status text and kind are worked out once, in Aus.
 */
using Gewerbe.App.Infrastruktur;

namespace Gewerbe.App.Module.Bank;

/// Eine Zeile der Banken-Liste.
public sealed record UmsatzZeile(
    Gewerbe.Data.Dienste.BankListenEintrag Eintrag, string StatusText, StatusArt StatusArt)
{
    public Gewerbe.Core.Bank.Bankumsatz Umsatz => Eintrag.Umsatz;

    public Guid Id => Umsatz.Id;
    public DateOnly Datum => Umsatz.Buchungsdatum;
    public string Name => string.IsNullOrWhiteSpace(Umsatz.Name) ? "(ohne Namen)" : Umsatz.Name;
    public string Zweck => Umsatz.Verwendungszweck;
    public decimal Betrag => Umsatz.Betrag;
    public bool IstEingang => Umsatz.IstEingang;
    /// <summary>
    /// An existing assignment wins over a suggestion. A suggestion with number 17 and partner X
    /// shows as "→ 17 (X)". Without either, Info is empty and Zweitzeile shows only the purpose.
    /// </summary>
    public string Info => Eintrag.Zuordnung ?? (Eintrag.Vorschlag is { } k ? $"→ {k.Nummer} ({k.Partner})" : "");
    public string Zweitzeile => string.IsNullOrEmpty(Info) ? Zweck : $"{Info} · {Zweck}";

    public static UmsatzZeile Aus(Gewerbe.Data.Dienste.BankListenEintrag e)
    {
        // A missing suggestion counts as not sure.
        var (text, art) = Anzeige.Status(e.Umsatz.Status, e.Vorschlag?.IstSicher ?? false);
        return new UmsatzZeile(e, text, art);
    }
}
