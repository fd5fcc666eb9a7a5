/*
 * Declares the dialog contract of the user interface: confirmations and messages, text entry and
 * choices, file and folder pickers, and typed dialogs whose nullable results can carry no value.
 * Zahlung, Verschluesselung and Text take the same arguments as the constructors of
 * ZahlungFenster, VerschluesselungFenster and TextFenster. The file also holds the StatusArt and
 * UpdateZustand enums.
 */
using Gewerbe.App.Fenster;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Hilfe;
using Gewerbe.Core.Lizenzierung;
using Gewerbe.Core.Termine;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>Die Farbe eines Statusbalkens.</summary>
public enum StatusArt { Neutral, Info, Warnung, Fehler, Erfolg }

/// <summary>
/// Eight states numbered 0 to 7 in declaration order, so reordering them changes their numeric
/// values.
/// </summary>
public enum UpdateZustand
{
    NichtMoeglich,
    Bereit,
    Pruefe,
    Aktuell,
    Verfuegbar,
    Laedt,
    Bereitgestellt,
    Fehler
}

/// <summary>
/// Dialoge, Ordnerwahl und Oberflächenmeldungen.
/// </summary>
public interface IDialogService
{
    /// <summary>
    /// ja and nein are the button captions with defaults; gefaehrlich defaults to false.
    /// </summary>
    bool Bestaetigen(string titel, string text, string ja = "Ja", string nein = "Abbrechen", bool gefaehrlich = false);
    bool BestaetigenMitListe(string titel, string einleitung, IEnumerable<string> punkte, string ja, string nein);
    void Hinweis(string titel, string text);
    void Hinweisliste(string titel, string einleitung, IEnumerable<string> punkte);
    void Fehler(string titel, string text);
    string? Eingabe(string titel, string text, string vorgabe = "");
    int? Auswahl(string titel, string text, IReadOnlyList<Auswahloption> optionen, string ja, string nein = "Abbrechen");
    string? DateiOeffnen(string titel, string filter);
    /// <summary>
    /// Unlike DateiOeffnen, returns a list rather than a nullable string.
    /// </summary>
    IReadOnlyList<string> DateienOeffnen(string titel, string filter);
    string? DateiSpeichern(string titel, string dateiname, string filter);
    string? OrdnerWaehlen(string titel);
    /// <summary>
    /// The nullable result matches ZahlungFenster.Ergebnis, which stays null unless the dialog is
    /// confirmed.
    /// </summary>
    ZahlungsEingabe? Zahlung(string belegNummer, decimal vorschlag, DateOnly heute);
    PreisnachlassEingabe? Preisnachlass(string belegNummer, decimal rechnungsbetrag, decimal offen);
    Guid? KundeWaehlen(IReadOnlyList<KundenListenEintrag> kunden, string titel);
    void PdfAnzeigen(byte[] pdf, string dateiname, string? archivPfad = null);
    TerminErgebnis? Termin(TerminDaten vorlage, IReadOnlyList<KundeAuswahl> kunden, bool vorhanden, bool vertragAnbieten = false, bool serienTermin = false);
    /// <summary>
    /// vorschau is an asynchronous callback that turns the current options into a KalenderDatei, so
    /// a preview can be built while the dialog is open.
    /// </summary>
    KalenderExportOptionen? KalenderExport(KalenderExportOptionen vorlage, Func<KalenderExportOptionen, Task<KalenderDatei>> vorschau);
    Guid? Mahnung(MahnService dienst, Guid rechnungId);
    (Guid Id, byte[] Pdf, string Dateiname)? Leistungsnachweis(
        LeistungsnachweisService dienst, ArbeitService arbeit,
        IReadOnlyList<KundeAuswahl> kunden, Guid? kundeId, DateOnly von, DateOnly bis, IReadOnlyCollection<Guid> vorauswahl);
    VerschluesselungEingabe? Verschluesselung(VerschluesselungModus modus, Tresor tresor, string datenordner);
    bool EmailSenden(Gewerbe.Core.Versand.EmailEntwurf mail, string absender, Func<Gewerbe.Core.Versand.EmailEntwurf, Task> senden);
    SuchEintrag? Suche(Func<string, Task<IReadOnlyList<SuchEintrag>>> suche);
    void Pruefbericht(ERechnungPruefung pruefung, string datei);
    IReadOnlyList<FristPosten>? Fristenbereinigung(IReadOnlyList<FristPosten> posten);
    void Aenderungen(IReadOnlyList<Versionshinweis> versionen);
    /// <summary>
    /// Takes the first three constructor arguments of TextFenster; the umbrechen option has no
    /// parameter here.
    /// </summary>
    void Text(string titel, string untertitel, string text);
    void Hilfe(IReadOnlyList<Hilfethema> themen, string schluessel);
    void Lizenzen(IReadOnlyList<Drittanbieterkomponente> komponenten, string ordner);
    /// <summary>
    /// Unlike most dialog methods here, it returns a non-nullable Lizenzlage; it receives the
    /// current one plus an asynchronous callback that turns entered text into a new Lizenzlage.
    /// </summary>
    Lizenzlage LizenzEingeben(Lizenzlage aktuell, Func<string, Task<Lizenzlage>> eintragen, string kaufenAdresse);
}
