/*
 * Turns customer-request list entries into display rows. AnliegenZeile passes the entry's fields
 * through and builds a second text line and a date column. Its status text and kind are set once,
 * by Aus. The other two records hold a status button's target and label, and an attached file's
 * path.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Kundenanliegen;

/// <summary>Eine Zeile der Anliegen-Liste.</summary>
public sealed record AnliegenZeile(
    AnliegenListenEintrag Eintrag,
    string StatusText,
    StatusArt StatusArt)
{
    public Guid Id => Eintrag.Id;
    public string Nummer => Eintrag.Nummer;
    public string Titel => Eintrag.Titel;
    /// <summary>
    /// Hours and the document count are appended only when above zero.
    /// </summary>
    public string Zweitzeile =>
        $"{Eintrag.Nummer} · {Eintrag.Kunde} · {Anliegen.Text(Eintrag.Kanal)} {Core.Allgemein.Geld.FormatDatum(Eintrag.EingangAm)}" +
        (Eintrag.Stunden > 0 ? $" · {Core.Allgemein.Geld.FormatMenge(Eintrag.Stunden)} h" : "") +
        (Eintrag.Belege > 0 ? $" · {Eintrag.Belege} Beleg(e)" : "");
    public DateOnly Eingang => Eintrag.EingangAm;
    public string Prioritaet => Anliegen.Text(Eintrag.Prioritaet);
    /// <summary>
    /// Compares enum values, so any priority at or above Hoch counts as urgent.
    /// </summary>
    public bool Dringend => Eintrag.Prioritaet >= Gewerbe.Core.Kundenanliegen.Prioritaet.Hoch;
    /// <summary>
    /// A follow-up date wins over the requested date and gets the prefix WV; with neither set, the
    /// text is empty.
    /// </summary>
    public string Termin => Eintrag.Wiedervorlage is DateOnly wv
        ? "WV " + Core.Allgemein.Geld.FormatDatum(wv)
        : Eintrag.Wunschtermin is DateOnly wt ? Core.Allgemein.Geld.FormatDatum(wt) : "";

    public static AnliegenZeile Aus(AnliegenListenEintrag e)
    {
        var (text, art) = Anzeige.Status(e.Status);
        return new AnliegenZeile(e, text, art);
    }
}

/// <summary>Ein Knopf zum Fortschreiten des Bearbeitungsstands.</summary>
public sealed record StatusKnopf(AnliegenStatus Status, string Text);

/// <summary>Ein angehängter Beleg.</summary>
public sealed record AnliegenDatei(string Pfad)
{
    public string Name => System.IO.Path.GetFileName(Pfad);
}
