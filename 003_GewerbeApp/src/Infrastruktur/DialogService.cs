/*
 * Implements the application's dialog interface by building the requested window, handing it to
 * Zeige and reading the result off the window only after a confirmed close. Zeige looks up the
 * owner through Besitzer once per call: the active open window, otherwise the main window. It
 * attaches that owner only when it is loaded and is not the dialog itself, then chooses owner or
 * screen centring and blocks until the window closes. A cancelled or closed dialog gives null,
 * false or an empty list instead of throwing. File and folder pickers use the Win32 dialogs with
 * the same owner. The PDF preview is shown non-modally.
 */
using System.Windows;
using Gewerbe.App.Fenster;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Termine;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;

namespace Gewerbe.App.Infrastruktur;

/// <summary>
/// Die Standardumsetzung der Dialogschnittstelle: Schaltflächendialoge im
/// Fensterstil der Anwendung sowie die Windows-eigenen Datei- und Ordnerdialoge.
/// </summary>
/// <remarks>
/// <para>
/// Jeder Dialog erhält das gerade aktive Fenster als Besitzer, damit er
/// zentriert über diesem erscheint; fehlt ein geeignetes Fenster, erscheint
/// er mittig auf dem Hauptbildschirm. Eine abgebrochene Eingabe gibt den Wert
/// leer bzw. <see langword="false"/> zurück, ohne dass eine Ausnahme geworfen
/// wird.
/// </para>
/// </remarks>
public sealed class DialogService : IDialogService
{
    /// <summary>
    /// Das Fenster, vor dem ein Dialog erscheint: das gerade aktive geöffnete
    /// Fenster, hilfsweise das Hauptfenster.
    /// </summary>
    private static Window? Besitzer =>
        System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
        ?? System.Windows.Application.Current?.MainWindow;

    /// <summary>
    /// Yields true only when the window closes with a DialogResult of true. The gefaehrlich flag is
    /// passed through unchanged as the window's last constructor argument.
    /// </summary>
    public bool Bestaetigen(string titel, string text, string ja = "Ja", string nein = "Abbrechen",
        bool gefaehrlich = false) =>
        Zeige(new DialogFenster(titel, text, null, ja, nein, gefaehrlich));

    /// <summary>
    /// The points are copied with ToList before the window is built, so the sequence is enumerated
    /// exactly once, at call time.
    /// </summary>
    public bool BestaetigenMitListe(string titel, string einleitung, IEnumerable<string> punkte,
        string ja, string nein) =>
        Zeige(new DialogFenster(titel, einleitung, punkte.ToList(), ja, nein, false));

    /// <summary>
    /// Passing null as the second button text leaves only the OK button. The boolean from Zeige is
    /// discarded because a notice has nothing to confirm.
    /// </summary>
    public void Hinweis(string titel, string text) => Zeige(new DialogFenster(titel, text, null, "OK", null, false));

    public void Hinweisliste(string titel, string einleitung, IEnumerable<string> punkte) =>
        Zeige(new DialogFenster(titel, einleitung, punkte.ToList(), "OK", null, false));

    /// <summary>
    /// Same as Hinweis except for true as the last argument, the flag that Bestaetigen exposes as
    /// gefaehrlich.
    /// </summary>
    public void Fehler(string titel, string text) => Zeige(new DialogFenster(titel, text, null, "OK", null, true));

    public string? Eingabe(string titel, string text, string vorgabe = "")
    {
        // The default text is set before showing, so the field opens pre-filled. MitEingabe
        // switches the text field on.
        DialogFenster fenster = new(titel, text, null, "OK", "Abbrechen", false)
        {
            Eingabe = vorgabe,
            MitEingabe = true
        };
        // On cancel the result is null, not the default. For example, with vorgabe "abc" a
        // cancelled dialog returns null, while OK returns whatever the field holds, possibly an
        // empty string.
        return Zeige(fenster) ? fenster.Eingabe : null;
    }

    public int? Auswahl(string titel, string text, IReadOnlyList<Auswahloption> optionen, string ja,
        string nein = "Abbrechen")
    {
        DialogFenster fenster = new(titel, text, null, ja, nein, false) { Auswahl = optionen };
        // A confirmed dialog still yields null when GewaehlteOption is negative. OK with index 2
        // returns 2; OK with -1 returns null, the same as cancelling.
        return Zeige(fenster) && fenster.GewaehlteOption >= 0 ? fenster.GewaehlteOption : null;
    }

    public string? DateiOeffnen(string titel, string filter)
    {
        // CheckFileExists rejects typed names of missing files. RestoreDirectory puts the
        // process's current directory back after the dialog closes, so relative paths elsewhere
        // keep their base.
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = titel,
            Filter = filter,
            CheckFileExists = true,
            RestoreDirectory = true
        };
        // ShowDialog returns bool?, and comparing with true treats both false and null as cancel.
        return dialog.ShowDialog(Besitzer) == true ? dialog.FileName : null;
    }

    public IReadOnlyList<string> DateienOeffnen(string titel, string filter)
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = titel,
            Filter = filter,
            CheckFileExists = true,
            Multiselect = true,
            RestoreDirectory = true
        };
        // Cancel returns an empty list rather than null, so callers can iterate the result without
        // a null check.
        return dialog.ShowDialog(Besitzer) == true ? dialog.FileNames : [];
    }

    public string? DateiSpeichern(string titel, string dateiname, string filter)
    {
        // dateiname pre-fills the name box. OverwritePrompt makes the user confirm before an
        // existing file is chosen.
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = titel,
            FileName = dateiname,
            Filter = filter,
            OverwritePrompt = true,
            RestoreDirectory = true
        };
        return dialog.ShowDialog(Besitzer) == true ? dialog.FileName : null;
    }

    public string? OrdnerWaehlen(string titel)
    {
        Microsoft.Win32.OpenFolderDialog dialog = new() { Title = titel };
        // FolderName is read only after a confirmed selection. Cancelling yields null.
        return dialog.ShowDialog(Besitzer) == true ? dialog.FolderName : null;
    }

    public ZahlungsEingabe? Zahlung(string belegNummer, decimal vorschlag, DateOnly heute)
    {
        ZahlungFenster fenster = new(belegNummer, vorschlag, heute);
        // Ergebnis is read only after a confirmed close. Whatever the window holds after a cancel
        // is ignored.
        return Zeige(fenster) ? fenster.Ergebnis : null;
    }

    public PreisnachlassEingabe? Preisnachlass(string belegNummer, decimal rechnungsbetrag, decimal offen)
    {
        PreisnachlassFenster fenster = new(belegNummer, rechnungsbetrag, offen);
        return Zeige(fenster) ? fenster.Ergebnis : null;
    }

    public Guid? KundeWaehlen(IReadOnlyList<KundenListenEintrag> kunden, string titel)
    {
        KundeWaehlenFenster fenster = new(kunden, titel);
        return Zeige(fenster) ? fenster.Ausgewaehlt : null;
    }

    public void PdfAnzeigen(byte[] pdf, string dateiname, string? archivPfad = null)
    {
        // Unlike Zeige, the owner is assigned here without the IsLoaded check. In test mode the
        // preview opens without taking focus.
        PdfVorschauFenster fenster = new(pdf, dateiname, archivPfad)
        {
            Owner = Besitzer,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowActivated = !App.Testmodus
        };
        // Show returns immediately, so the caller continues while the preview stays open. There is
        // no result to report.
        fenster.Show();
    }

    public TerminErgebnis? Termin(TerminDaten vorlage, IReadOnlyList<KundeAuswahl> kunden, bool vorhanden,
        bool vertragAnbieten = false, bool serienTermin = false)
    {
        TerminFenster fenster = new(vorlage, kunden, vorhanden, vertragAnbieten, serienTermin);
        return Zeige(fenster) ? fenster.Ergebnis : null;
    }

    public KalenderExportOptionen? KalenderExport(KalenderExportOptionen vorlage,
        Func<KalenderExportOptionen, Task<KalenderDatei>> vorschau)
    {
        KalenderExportFenster fenster = new(vorlage, vorschau);
        return Zeige(fenster) ? fenster.Ergebnis : null;
    }

    public Guid? Mahnung(MahnService dienst, Guid rechnungId)
    {
        // The service passes itself into the window along with the reminder service and invoice
        // id.
        MahnungFenster fenster = new(dienst, this, rechnungId);
        return Zeige(fenster) ? fenster.ErstellteMahnung : null;
    }

    public (Guid Id, byte[] Pdf, string Dateiname)? Leistungsnachweis(LeistungsnachweisService dienst,
        ArbeitService arbeit, IReadOnlyList<KundeAuswahl> kunden, Guid? kundeId, DateOnly von, DateOnly bis,
        IReadOnlyCollection<Guid> vorauswahl)
    {
        LeistungsnachweisFenster fenster = new(dienst, arbeit, this, kunden, kundeId, von, bis, vorauswahl);
        return Zeige(fenster) ? fenster.Ergebnis : null;
    }

    public VerschluesselungEingabe? Verschluesselung(VerschluesselungModus modus, Tresor tresor, string datenordner)
    {
        VerschluesselungFenster fenster = new(modus, tresor, datenordner);
        // The password, recovery and previous values are combined into one result only after
        // confirmation. On cancel none of them are read.
        return Zeige(fenster)
            ? new VerschluesselungEingabe(fenster.Passwort, fenster.Wiederherstellung, fenster.Bisherig)
            : null;
    }

    public bool EmailSenden(Gewerbe.Core.Versand.EmailEntwurf mail, string absender,
        Func<Gewerbe.Core.Versand.EmailEntwurf, Task> senden) =>
        Zeige(new EmailFenster(mail, absender, senden));

    public SuchEintrag? Suche(Func<string, Task<IReadOnlyList<SuchEintrag>>> suche)
    {
        SuchFenster fenster = new(suche);
        return Zeige(fenster) ? fenster.Auswahl : null;
    }

    public IReadOnlyList<FristPosten>? Fristenbereinigung(IReadOnlyList<FristPosten> posten)
    {
        FristenbereinigungFenster fenster = new(posten);
        return Zeige(fenster) ? fenster.Bestaetigt : null;
    }

    /// <summary>
    /// Read-only report. The close result is ignored.
    /// </summary>
    public void Pruefbericht(ERechnungPruefung pruefung, string datei) =>
        Zeige(new PruefberichtFenster(pruefung, datei));

    public void Aenderungen(IReadOnlyList<Gewerbe.Core.Hilfe.Versionshinweis> versionen) =>
        Zeige(new AenderungenFenster(versionen));

    public void Text(string titel, string untertitel, string text) =>
        Zeige(new TextFenster(titel, untertitel, text, false));

    public void Hilfe(IReadOnlyList<Gewerbe.Core.Hilfe.Hilfethema> themen, string? schluessel) =>
        Zeige(new HilfeFenster(themen, schluessel));

    public void Lizenzen(IReadOnlyList<Gewerbe.Core.Hilfe.Drittanbieterkomponente> komponenten,
        string? ordner) =>
        Zeige(new LizenzenFenster(komponenten, ordner));

    public Gewerbe.Core.Lizenzierung.Lizenzlage? LizenzEingeben(
        Gewerbe.Core.Lizenzierung.Lizenzlage aktuell,
        Func<string, Task<Gewerbe.Core.Lizenzierung.Lizenzlage>> eintragen,
        string kaufenAdresse)
    {
        LizenzFenster fenster = new(aktuell, eintragen, kaufenAdresse);
        // After OK the window's Ergebnis is returned. On cancel the method returns null, even if
        // the asynchronous eintragen callback already ran inside the window.
        return Zeige(fenster) ? fenster.Ergebnis : null;
    }

    /// <summary>
    /// Zeigt ein bereits vollständig eingerichtetes Fenster als modalen Dialog
    /// vor dem aktiven Fenster.
    /// </summary>
    /// <remarks>
    /// Für Dialoge, deren Bedienung über die allgemeinen Schaltflächen
    /// hinausgeht und die daher nicht durch
    /// <see cref="DialogFenster"/> abgebildet werden können.
    /// Der Aufrufer übergibt das fertige Fenster; die Anzeige erfolgt wie für
    /// alle anderen mit <see cref="Zeige"/>.
    /// </remarks>
    internal static bool Modal(Window fenster) => Zeige(fenster);

    /// <summary>
    /// Zeigt ein für einen bestimmten Besitzer aufgebautes Fenster als modalen
    /// Dialog, zentriert über diesem Besitzer.
    /// </summary>
    internal static bool ZeigeUeber(Window besitzer, Window fenster)
    {
        // Unlike Zeige, the given owner is always assigned, with no IsLoaded or identity check.
        // The caller has to pass a window that is already shown and is not the dialog itself.
        fenster.Owner = besitzer;
        fenster.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (App.Testmodus) fenster.ShowActivated = false;
        return fenster.ShowDialog() == true;
    }

    /// <summary>Öffnet die Dialogfenster modal vor dem aktiven Fenster.</summary>
    private static bool Zeige(Window fenster)
    {
        // Reads Besitzer once so that both checks and the assignment below use the same window.
        Window? besitzer = Besitzer;
        // WPF throws when Owner is set to a window that has never been shown, or when a window is
        // made its own owner. Both cases fall through here and leave Owner unchanged.
        if (besitzer is { IsLoaded: true } && !ReferenceEquals(besitzer, fenster))
        {
            fenster.Owner = besitzer;
        }
        // The check is on fenster.Owner, not besitzer, so an owner the caller set beforehand still
        // gets owner centring. Only a dialog with no owner at all is centred on the screen.
        fenster.WindowStartupLocation = fenster.Owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        // Testmodus: Dialoge werden beim Öffnen nicht aktiviert.
        if (App.Testmodus) fenster.ShowActivated = false;
        // Blocks until the window closes. Closing through the title bar leaves DialogResult false,
        // so only an explicit confirmation yields true.
        return fenster.ShowDialog() == true;
    }
}
