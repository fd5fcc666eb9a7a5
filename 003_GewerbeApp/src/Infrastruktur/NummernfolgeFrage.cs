/*
 * Asks how invoice numbering continues once existing invoices would make the counter restart
 * within a year. The result is true to keep the old format, false to use the Josta format, and
 * null when the user cancels. When the old format is not possible, only a confirmation is shown.
 * Otherwise a two-option choice is shown.
 */
using Gewerbe.Core.Belege;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Fragt einmalig, wie die Rechnungsnummern nach bereits vorhandenen Rechnungen weitergezählt werden.</summary>
public static class NummernfolgeFrage
{
    public static bool? Stellen(IDialogService dialoge, NummernfolgeVorschlag v)
    {
        string text = $"Es gibt schon die Rechnung {v.Beispiel} aus dem Jahr {v.Jahr}. " + $"Josta würde als Nächstes {v.NaechsteBisher} vergeben und damit im selben Jahr noch einmal von vorn zählen. Legen Sie einmalig fest, wie es weitergeht:";
        if (!v.AltesFormatMoeglich)
        {
            // Confirming gives false and declining gives null. This path never yields true.
            if (!dialoge.Bestaetigen("Rechnungsnummern fortsetzen", text + "\n\nIhre nächste Rechnung erhält die Nummer " + v.NaechsteNeuesFormat + " – fortlaufend und ohne doppelte Nummern.", "Weiter mit " + v.NaechsteNeuesFormat, "Abbrechen", false))
            {
                return null;
            }
            return false;
        }
        // Option index 0 maps to true and index 1 to false. Any other result, including cancel,
        // becomes null.
        return dialoge.Auswahl("Wie sollen Ihre Rechnungsnummern weitergehen?", text, new Auswahloption[2]
        {
            new Auswahloption("Im bisherigen Format weiterzählen: " + v.NaechsteAltesFormat, "Josta übernimmt das Muster Ihrer bisherigen Rechnungen (wie " + v.Beispiel + ") und beginnt jedes Jahr neu bei 1. Ändern können Sie das später unter Einstellungen → Nummernkreise."),
            new Auswahloption("Im Josta-Format weiterzählen: " + v.NaechsteNeuesFormat, "Neue Rechnungen behalten das Josta-Muster und zählen nach " + v.Beispiel + " weiter.")
        }, "Übernehmen", "Abbrechen") switch
        {
            0 => true,
            1 => false,
            _ => null,
        };
    }
}
