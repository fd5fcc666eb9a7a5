/*
 * Turns the calendar dialogs into service calls: the dialog returns an action, the matching
 * TerminService call runs, and a confirmation message is shown. For a recurring series, the edited
 * occurrence is worked out first. Every delete or save on a series then asks which occurrences it
 * applies to, and the choices offered depend on that occurrence and on whether the repetition rule
 * changed. The customer list is loaded fresh for each dialog. Calendar export writes the bytes to
 * a temporary .ics file and opens it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Gewerbe.App.Fenster;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Termine;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Termine;

/// <summary>Alle Dialoge und Befehle zum Kalender (neuer Termin, Bearbeiten, Löschen, Erledigt, Kalenderdatei).</summary>
public sealed class TerminAktionen(
    IDialogService dialoge,
    TerminService termine,
    KalenderService kalender,
    KundenService kunden,
    Benachrichtigung info,
    IUhr uhr)
{
    /// <summary>
    /// Only the Speichern action is stored here. The dialog result is returned unchanged, so
    /// callers can handle the other actions themselves.
    /// </summary>
    public async Task<TerminErgebnis?> NeuAsync(TerminDaten? vorlage = null, bool vertragAnbieten = false)
    {
        var ergebnis = dialoge.Termin(vorlage, await KundenAsync(), vorhanden: false, vertragAnbieten: vertragAnbieten);
        if (ergebnis is null) return null; // abgebrochen
        if (ergebnis.Aktion == TerminAktion.Speichern)
        {
            await termine.AnlegenAsync(ergebnis.Daten);
            // When a repetition rule was set, the message describes it starting from the chosen
            // date.
            info.Zeige(ergebnis.Daten.Wiederholung is { } w
                ? "Terminserie angelegt: " + w.Beschreibung(ergebnis.Daten.Datum)
                : "Termin angelegt");
        }
        return ergebnis;
    }

    /// <returns><c>true</c>, wenn sich etwas geändert hat (der Bildschirm soll neu laden).</returns>
    public async Task<bool> BearbeitenAsync(Guid id, DateOnly? vorkommen = null)
    {
        var termin = await termine.LadenAsync(id);
        if (termin is null) return false;
        // For a series, the occurrence is the date passed in; failing that, the next occurrence
        // from today; failing that, the series start. A single appointment always uses its own
        // date.
        var gemeint = termin.IstSerie ? vorkommen ?? termin.NaechstesVorkommen(uhr.Heute) ?? termin.Datum : termin.Datum;
        // Prefills the dialog for that occurrence and shifts the end date by the stored duration.
        // For example, DauerTage 2 on the 10th gives BisDatum the 12th, and 0 leaves it empty.
        var vorlage = termin.Daten with
        {
            Datum = gemeint,
            BisDatum = termin.DauerTage > 0 ? gemeint.AddDays(termin.DauerTage) : null,
        };
        var ergebnis = dialoge.Termin(vorlage, await KundenAsync(), vorhanden: true, serienTermin: termin.IstSerie);
        if (ergebnis is null) return false; // abgebrochen

        switch (ergebnis.Aktion)
        {
            // Returns false because exporting changes nothing that is stored.
            case TerminAktion.Kalender:
            {
                var inhalt = await kalender.TerminDateiAsync(id, gemeint);
                KalenderdateiOeffnen($"{gemeint:yyyy-MM-dd}_{termin.Titel}", inhalt);
                return false;
            }
            case TerminAktion.Erledigt:
                // Only a series passes the occurrence date, so a single appointment is marked done
                // as a whole.
                await termine.ErledigenAsync(id, true, termin.IstSerie ? gemeint : null);
                info.Zeige(termin.IstSerie ? $"Termin am {gemeint.FormatDatum()} erledigt" : "Als erledigt markiert");
                return true;
            // This guarded case must stay above the plain Loeschen case, because the first
            // matching case wins. A series therefore reaches the scope question.
            case TerminAktion.Loeschen when !termin.IstSerie:
                await termine.LoeschenAsync(id);
                info.Zeige("Termin gelöscht");
                return true;
            case TerminAktion.Loeschen:
            {
                var bereich = Bereich("Termin einer Serie löschen", $"Welche Termine von „{termin.Titel}“ möchten Sie löschen?", gemeint, termin.Datum, true, "Löschen");
                if (bereich is null) return false;
                await termine.LoeschenAsync(id, bereich.Value, gemeint);
                info.Zeige(bereich == SerienBereich.NurDieser ? $"Termin am {gemeint.FormatDatum()} gelöscht" : "Termine gelöscht");
                return true;
            }
        }
        // Reached only by actions not handled above. If the normalised data is equal, nothing is
        // saved and the screen does not reload.
        if (ergebnis.Daten.Normalisiert() == vorlage.Normalisiert()) return false; // nichts sichtbar geändert
        if (!termin.IstSerie)
        {
            await termine.SpeichernAsync(id, ergebnis.Daten);
            return true;
        }
        // A changed repetition rule removes the option of applying the change to this occurrence
        // only.
        var geaendert = !Equals(ergebnis.Daten.Wiederholung, termin.Wiederholung);
        var bereiche = Bereich("Termin einer Serie ändern", $"Für welche Termine von „{termin.Titel}“ gilt die Änderung?", gemeint, termin.Datum, !geaendert, "Speichern");
        if (bereiche is null) return false;
        await termine.SpeichernAsync(id, ergebnis.Daten, bereiche.Value, gemeint);
        info.Zeige("Termin gespeichert");
        return true;
    }

    /// <summary>Fragt bei einer Terminserie, auf welche Termine eine Änderung wirken soll. <c>null</c> bei Abbruch.</summary>
    private SerienBereich? Bereich(string titel, string text, DateOnly tag, DateOnly beginn, bool nurDieserMoeglich, string ja)
    {
        // The dialog shows the options in this list's order, and its answer is an index into that
        // order.
        var optionen = new List<(SerienBereich, Auswahloption)>();
        if (nurDieserMoeglich)
            optionen.Add((SerienBereich.NurDieser, new Auswahloption($"Nur diesen Termin ({tag.ToString("ddd, dd.MM.yyyy", Geld.De)})", "Die anderen Termine der Serie bleiben, wie sie sind.")));
        // Offered only when the occurrence lies after the series start.
        if (tag > beginn)
            optionen.Add((SerienBereich.DieserUndFolgende, new Auswahloption("Diesen und alle folgenden Termine", "Frühere Termine bleiben unverändert; die Serie wird an dieser Stelle geteilt.")));
        optionen.Add((SerienBereich.Alle, new Auswahloption("Alle Termine der Serie", $"Auch frühere Termine (ab {beginn.FormatDatum()}). Ein geänderter Tag verschiebt die ganze Serie.")));
        // If only Alle is left (occurrence at the start and the rule changed), it is returned
        // without asking.
        if (optionen.Count == 1) return optionen[0].Item1;
        var wahl = dialoge.Auswahl(titel, text, optionen.Select(m => m.Item2).ToList(), ja, "Abbrechen");
        return wahl is null ? null : optionen[wahl.Value].Item1;
    }

    /// <summary>Öffnet eine Kalenderdatei (.ics) über eine temporäre Datei.</summary>
    public static void KalenderdateiOeffnen(string name, byte[] inhalt)
        => Extern.Datei(Temporaer.Datei($"{Dateinamen.Bereinige(name)}.ics", inhalt), false);

    /// <summary>
    /// Reduces each customer to id and name for the dialog's selection list.
    /// </summary>
    private async Task<IReadOnlyList<KundeAuswahl>> KundenAsync()
        => (await kunden.ListeAsync()).Select(k => new KundeAuswahl(k.Id, k.Name)).ToList();
}
