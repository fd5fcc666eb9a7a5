/*
 * Holds the default German subject and body text for each kind of mail, chosen by Standard. It
 * also holds a display label per kind and the list of placeholders shown as a hint in the dialog.
 * Ersetze then fills the braced placeholders of whichever subject or body is used from a
 * name-to-value dictionary, so these constants fix which names the caller must supply.
 */
namespace Gewerbe.Core.Versand;

/// <summary>Standardtexte und Platzhalter für die Mailvorlagen.</summary>
public static class Textvorlage
{
    /// <summary>
    /// Uses {Auftrag} for the number of the corrected invoice, so the caller must supply that key
    /// alongside {Nummer} and {Betrag}.
    /// </summary>
    public const string BetreffKorrektur = "Rechnungskorrektur {Nummer} zur Rechnung {Auftrag}";

    public const string TextKorrektur = "{Anrede}\n\nim Anhang erhalten Sie die Rechnungskorrektur {Nummer} zu meiner Rechnung {Auftrag}: Ich gewähre Ihnen einen Preisnachlass von {Betrag}. Bitte überweisen Sie nur noch den verbleibenden Betrag.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";

    public const string BetreffRechnung = "Rechnung {Nummer}";

    public const string TextRechnung = "{Anrede}\n\nim Anhang erhalten Sie die Rechnung {Nummer} über {Betrag}, zahlbar bis {Faellig}.\n\nVielen Dank für Ihren Auftrag!\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";

    public const string BetreffAngebot = "Angebot {Nummer}";

    public const string TextAngebot = "{Anrede}\n\nvielen Dank für Ihre Anfrage. Im Anhang erhalten Sie mein Angebot {Nummer} über {Betrag}.\n\nBei Fragen melden Sie sich gerne.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";

    public const string BetreffAuftrag = "Auftragsbestätigung {Nummer}";

    public const string TextAuftrag = "{Anrede}\n\nvielen Dank für Ihren Auftrag. Im Anhang erhalten Sie meine Auftragsbestätigung {Nummer} über {Betrag}.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";

    /// <summary>
    /// The subject consists only of placeholders, so the document name the customer sees comes
    /// entirely from the {Belegart} value the caller passes.
    /// </summary>
    public const string BetreffAbschlag = "{Belegart} {Nummer}";

    public const string TextAbschlag = "{Anrede}\n\nim Anhang erhalten Sie die {Belegart} {Nummer} zum Auftrag {Auftrag} über {Betrag}, zahlbar bis {Faellig}.\n\nDie gestellten Abschläge werden mit der Schlussrechnung verrechnet.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";

    public const string BetreffNachweis = "Leistungsnachweis {Nummer}";

    public const string TextNachweis = "{Anrede}\n\nim Anhang erhalten Sie den Leistungsnachweis {Nummer} für {Zeitraum}.\n\nMit freundlichen Grüßen\n{Name}\n{Firma}";

    /// <summary>Standardvorlage der Mahnung.</summary>
    public const string BetreffMahnung = "{Mahnstufe} zur Rechnung {Rechnung}";
    /// <summary>
    /// Refers to the invoice through {Rechnung} instead of {Nummer}, and {Mahnstufe} appears in
    /// both subject and body, so reminder values need both keys.
    /// </summary>
    public const string TextMahnung =
        "{Anrede}\n\nim Anhang erhalten Sie die {Mahnstufe} zur Rechnung {Rechnung}. " +
        "Bitte überweisen Sie den offenen Betrag von {Betrag} bis {Faellig}.\n\n" +
        "Sollte sich Ihre Zahlung mit dieser E-Mail überschnitten haben, betrachten Sie sie bitte als gegenstandslos.\n\n" +
        "Mit freundlichen Grüßen\n{Name}\n{Firma}";

    /// <summary>
    /// Any kind without its own arm, including values outside the enum, falls back to the invoice
    /// pair.
    /// </summary>
    public static (string Betreff, string Text) Standard(EmailVorlageArt art) => art switch
    {
        EmailVorlageArt.Angebot => (BetreffAngebot, TextAngebot),
        EmailVorlageArt.Auftrag => (BetreffAuftrag, TextAuftrag),
        EmailVorlageArt.Abschlag => (BetreffAbschlag, TextAbschlag),
        EmailVorlageArt.Mahnung => (BetreffMahnung, TextMahnung),
        EmailVorlageArt.Leistungsnachweis => (BetreffNachweis, TextNachweis),
        _ => (BetreffRechnung, TextRechnung),
    };

    /// <summary>
    /// Shares the fallback with Standard, so the invoice label also covers final invoices and any
    /// unlisted kind.
    /// </summary>
    public static string Bezeichnung(EmailVorlageArt art) => art switch
    {
        EmailVorlageArt.Angebot => "Angebot",
        EmailVorlageArt.Auftrag => "Auftragsbestätigung",
        EmailVorlageArt.Abschlag => "Abschlagsrechnung",
        EmailVorlageArt.Mahnung => "Mahnung / Zahlungserinnerung",
        EmailVorlageArt.Leistungsnachweis => "Leistungsnachweis",
        _ => "Rechnung (auch Schlussrechnung)",
    };

    /// <summary>Die in den Vorlagen verwendbaren Platzhalter, als Hinweis im Dialog.</summary>
    public static string Platzhalter(EmailVorlageArt art)
        => "{Anrede}, {Nummer}, {Betrag}, {Faellig}, {Datum}, {Kunde}, {Firma}, {Name}, {Belegart}, {Betreff}"
            + (art == EmailVorlageArt.Abschlag ? ", {Auftrag}" : "")
            + (art == EmailVorlageArt.Mahnung ? ", {Rechnung}, {Mahnstufe}" : "")
            + (art == EmailVorlageArt.Leistungsnachweis ? ", {Zeitraum}" : "");

    /// <summary>Setzt die Platzhalter in der Vorlage ein; unbekannte bleiben unverändert stehen.</summary>
    public static string Ersetze(string vorlage, IReadOnlyDictionary<string, string> werte)
    {
        // Replaces each key in dictionary order across the whole text: with {"Nummer": "R-7"},
        // "Rechnung {Nummer}" becomes "Rechnung R-7". Because the replacements run one after
        // another, a value that itself contains a braced name can be replaced again by a later
        // key. An empty dictionary returns the template unchanged.
        var text = new System.Text.StringBuilder(vorlage);
        foreach (var (name, wert) in werte)
            text.Replace("{" + name + "}", wert);
        return text.ToString();
    }
}
