/*
 * Wraps one time-tracking entry for a proof-of-work list: display strings are computed from the
 * entry on each read, and `Gewaehlt` is a selection flag that starts true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Gewerbe.App.Fenster;

using Core.Allgemein;
using Data.Dienste;
using Gewerbe.App.Infrastruktur;

/// <summary>Ansicht eines einzelnen Zeiterfassungseintrags für den Nachweis.</summary>
public sealed class NachweisAuswahl {
    public NachweisAuswahl(ArbeitListenEintrag eintrag) {
        Eintrag = eintrag;
        Gewaehlt = true;
    }
    public ArbeitListenEintrag Eintrag { get; }
    public bool Gewaehlt { get; set; }
    public string Datum => Eintrag.Datum.FormatDatum();
    /// <summary>
    /// Empty unless both start and end time are set.
    /// </summary>
    public string Zeit => Eintrag.Von is { } von && Eintrag.Bis is { } bis
        ? Zeiteingabe.Text(von) + "–" + Zeiteingabe.Text(bis) : "";
    /// <summary>
    /// The description is appended after a dash only when it is not blank.
    /// </summary>
    public string Taetigkeit => string.IsNullOrWhiteSpace(Eintrag.Beschreibung)
        ? Eintrag.Taetigkeit
        : $"{Eintrag.Taetigkeit} – {Eintrag.Beschreibung}";
    public string Stunden => $"{Eintrag.Stunden.FormatMenge()} h";
}
