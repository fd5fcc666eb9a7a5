/*
 * Backs the settings page. LadenAsync fills every section: number ranges, backups, the second
 * backup location, the scan folder, appearance, the profile's rates and deadlines, e-mail,
 * procedure documentation and the encryption state. Profile values are written back through
 * profil.SpeichernAsync with a lambda that changes the loaded profile. Values kept in the local
 * settings file (einstellungen) are saved with Speichern(pfade.Einstellungen) as soon as they
 * change. Edited e-mail templates for all kinds live in _vorlagen until they are saved, and
 * _gespeicherteSicherheit remembers the last saved SMTP security. Restoring a backup and enabling,
 * renewing or removing encryption end with Neustart.Ausfuehren.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Gewerbe.App.Fenster;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Datenschutz;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Protokoll;
using Gewerbe.Core.Termine;
using Gewerbe.Core.Verfahrensdoku;
using Gewerbe.Core.Versand;
using Gewerbe.Data;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;

using Microsoft.EntityFrameworkCore;

using Serilog;


namespace Gewerbe.App.Module.Einstellungen;

/// <summary>Firmendaten, Ablaufeinstellungen, Sicherung und Verschlüsselung.</summary>
public sealed partial class EinstellungenViewModel(
    IDialogService dialoge, ProfilService profil, BackupService backup, ArchivService archiv,
    AuditService audit,
    IDbContextFactory<GewerbeDbContext> dbFabrik, AppEinstellungen einstellungen, Datenpfade pfade, Benachrichtigung info, MahnService mahnService,
    ScanOrdnerWaechter scanWaechter, VerfahrensdokuService doku,
    Tresor tresor, VersandService versand,
    DatenschutzService datenschutz, Schreibschutz schutz, Sicherungsanzeige sicherung) : SeiteViewModel(dialoge)
{
    /// <summary>
    /// Section names that OeffneAsync can pass as a jump target. AbschnittSicherung is also reused
    /// as the singular word in the backup summary text built by OnSicherungenChanged.
    /// </summary>
    public const string AbschnittSicherung = "Sicherung";
    public const string AbschnittPasswort = "Passwort";
    public const string AbschnittEmail = "E-Mail";
    public const string AbschnittFristen = "Fristen";
    /// <summary>
    /// Holds the section name handed to OeffneAsync; it is set before LadenAsync runs.
    /// </summary>
    [ObservableProperty] public partial string Sprungziel { get; set; }

    [ObservableProperty] public partial decimal StandardStundensatz { get; set; }
    /// <summary>
    /// Initial values such as this 15 only hold until AblaufLadenAsync copies the stored profile
    /// values over them.
    /// </summary>
    [ObservableProperty] public partial int Zeittakt { get; set; } = 15;
    [ObservableProperty] public partial decimal KilometerSatz { get; set; }
    [ObservableProperty] public partial decimal FahrtPauschaleSatz { get; set; } = 0.30m;
    [ObservableProperty] public partial int MahnungNachTagen { get; set; } = 7;
    [ObservableProperty] public partial int MahnungAbstandTage { get; set; } = 14;
    [ObservableProperty] public partial int MahnungFristTage { get; set; } = 10;
    [ObservableProperty] public partial decimal Mahngebuehr1 { get; set; }
    [ObservableProperty] public partial decimal Mahngebuehr2 { get; set; }
    [ObservableProperty] public partial bool EstVorauszahlung { get; set; }
    [ObservableProperty] public partial bool GewStVorauszahlung { get; set; }
    [ObservableProperty] public partial bool MitSteuerberatung { get; set; }
    /// <summary>
    /// On save this choice is replaced by Keine whenever IstKleinunternehmer is set, whatever is
    /// selected here.
    /// </summary>
    [ObservableProperty] public partial UstVoranmeldung Voranmeldung { get; set; }
    [ObservableProperty] public partial bool Dauerfrist { get; set; }
    [ObservableProperty] public partial bool IstKleinunternehmer { get; set; } = true;
    [ObservableProperty] public partial bool ZugferdStandard { get; set; } = true;
    [ObservableProperty] public partial string Beraternummer { get; set; } = "";
    [ObservableProperty] public partial string Mandantennummer { get; set; } = "";
    [ObservableProperty] public partial Kontenrahmen Rahmen { get; set; }

    /// <summary>
    /// Value/label pairs for the advance VAT return choice; the label for Keine refers to small
    /// businesses, matching the forced value on save.
    /// </summary>
    public IReadOnlyList<KeyValuePair<UstVoranmeldung, string>> Voranmeldungen { get; } =
    [
        new(UstVoranmeldung.Keine, "keine (Kleinunternehmer)"),
        new(UstVoranmeldung.Monatlich, "monatlich"),
        new(UstVoranmeldung.Quartalsweise, "vierteljährlich"),
    ];

    /// <summary>
    /// Enum.GetValues returns an array, which satisfies IReadOnlyList, so every Kontenrahmen member
    /// is offered.
    /// </summary>
    public IReadOnlyList<Kontenrahmen> Kontenrahmen { get; } = Enum.GetValues<Kontenrahmen>();

    /// <summary>
    /// Time increments offered in minutes; 0 and 1 both mean no rounding, as Zeittext shows.
    /// </summary>
    public IReadOnlyList<int> Zeittakte { get; } = [0, 1, 5, 6, 10, 15, 30, 60];

    /// <summary>
    /// Label for an increment: 15 gives "15 Minuten", while 1 and 0 both give "minutengenau"
    /// because only values above 1 count as a step.
    /// </summary>
    public string Zeittext(int takt) => takt > 1 ? $"{takt} Minuten" : "minutengenau";

    /// <summary>
    /// Copies the deadline, rate and DATEV fields from the profile, then loads the base interest
    /// rates and proposes the start date for a new rate.
    /// </summary>
    private async Task AblaufLadenAsync()
    {
        var p = await profil.LadenAsync();
        StandardStundensatz = p.StandardStundensatz;
        Zeittakt = p.ZeittaktMinuten;
        KilometerSatz = p.KilometerSatz;
        FahrtPauschaleSatz = p.FahrtPauschaleSatz;
        MahnungNachTagen = p.MahnungNachTagen;
        MahnungAbstandTage = p.MahnungAbstandTage;
        MahnungFristTage = p.MahnungFristTage;
        Mahngebuehr1 = p.MahngebuehrStufe1;
        Mahngebuehr2 = p.MahngebuehrStufe2;
        EstVorauszahlung = p.EstVorauszahlung;
        GewStVorauszahlung = p.GewStVorauszahlung;
        MitSteuerberatung = p.MitSteuerberatung;
        Voranmeldung = p.Voranmeldung;
        Dauerfrist = p.Dauerfristverlaengerung;
        IstKleinunternehmer = p.IstKleinunternehmer;
        ZugferdStandard = p.ZugferdStandard;
        Beraternummer = p.DatevBeraternummer;
        Mandantennummer = p.DatevMandantennummer;
        Rahmen = p.Kontenrahmen;
        // Base interest rates come from the dunning service, not from the profile, and are
        // replaced as a whole after each add or remove.
        Basiszinsen = await mahnService.BasiszinsenAsync();
        var heute = DateTime.Today;
        // Proposes the start of the next half-year. In month 3 this gives the first of month 7 in
        // the same year; in month 7 or later it gives the first of month 1 in the following year.
        NeuerZinsAb = new DateTime(heute.Month >= 7 ? heute.Year + 1 : heute.Year, heute.Month >= 7 ? 1 : 7, 1);
    }
    /// <summary>
    /// Writes the rate and deadline fields back into the profile in one SpeichernAsync call and
    /// then shows a short notice.
    /// </summary>
    [RelayCommand] private Task AblaufSpeichernAsync() => SicherAsync(async () =>
        {
            await profil.SpeichernAsync(p =>
            {
                p.StandardStundensatz = StandardStundensatz;
                p.ZeittaktMinuten = Zeittakt;
                p.KilometerSatz = KilometerSatz;
                p.FahrtPauschaleSatz = FahrtPauschaleSatz;
                p.MahnungNachTagen = MahnungNachTagen;
                p.MahnungAbstandTage = MahnungAbstandTage;
                p.MahnungFristTage = MahnungFristTage;
                p.MahngebuehrStufe1 = Mahngebuehr1;
                p.MahngebuehrStufe2 = Mahngebuehr2;
                p.EstVorauszahlung = EstVorauszahlung;
                p.GewStVorauszahlung = GewStVorauszahlung;
                p.MitSteuerberatung = MitSteuerberatung;
                // A small business never stores an advance return rhythm; the property here keeps
                // its selection, but after the next load it shows Keine.
                p.Voranmeldung = IstKleinunternehmer ? UstVoranmeldung.Keine : Voranmeldung;
                p.Dauerfristverlaengerung = Dauerfrist;
                // The DATEV numbers are stored trimmed, so spaces typed around them are not saved.
                p.DatevBeraternummer = Beraternummer.Trim();
                p.DatevMandantennummer = Mandantennummer.Trim();
                p.Kontenrahmen = Rahmen;
                p.ZugferdStandard = ZugferdStandard;
            });
            info.Zeige("Einstellungen gespeichert");
        });

    [ObservableProperty] public partial IReadOnlyList<Basiszins> Basiszinsen { get; set; } = [];

    [ObservableProperty] public partial DateTime? NeuerZinsAb { get; set; }

    [ObservableProperty] public partial decimal NeuerZinssatz { get; set; }

    /// <summary>
    /// Adds a base rate starting at NeuerZinsAb. Without a date it throws a
    /// GeschaeftsregelException before anything is saved; otherwise it reloads the list so the
    /// display matches what the service stored.
    /// </summary>
    [RelayCommand] private Task BasiszinsHinzufuegenAsync() => SicherAsync(async () =>
    {
        if (NeuerZinsAb is not { } ab)
        {
            throw new GeschaeftsregelException("Bitte das Datum angeben, ab dem der Satz gilt.");
        }
        // DateOnly.FromDateTime drops the time part; NeuerZinssatz is passed unchanged, including
        // 0.
        await mahnService.BasiszinsHinzufuegenAsync(DateOnly.FromDateTime(ab), NeuerZinssatz);
        Basiszinsen = await mahnService.BasiszinsenAsync();
        info.Zeige("Basiszinssatz hinzugefügt");
    });

    /// <summary>
    /// Removes a base rate after a confirmation that shows its start date and percentage; a null
    /// row or a cancelled dialog does nothing.
    /// </summary>
    [RelayCommand] private Task BasiszinsEntfernenAsync(Basiszins? b) => SicherAsync(async () =>
    {
        if (b == null)
        {
            return;
        }
        if (!Dialoge.Bestaetigen("Basiszinssatz entfernen?",
            $"Satz ab {Geld.FormatDatum(b.GueltigAb)} ({Geld.FormatProzent(b.Satz)}) entfernen?", "Entfernen", "Abbrechen", false))
        {
            return;
        }
        // Deletes by Id, then reloads the list instead of removing the row locally.
        await mahnService.BasiszinsEntfernenAsync(b.Id);
        Basiszinsen = await mahnService.BasiszinsenAsync();
    });

    public override string Titel => "Einstellungen";

    /// <summary>Öffnet die Einstellungen auf Wunsch auf einem bestimmten Abschnitt.</summary>
    public static Task OeffneAsync(Navigation navigation, string abschnitt)
        => navigation.GeheZuAsync<EinstellungenViewModel>(vm =>
        {
            // The jump target is set before loading; returning LadenAsync lets the navigation
            // await the full load of the page.
            vm.Sprungziel = abschnitt;
            return vm.LadenAsync();
        }, true);

    public string Datenordner => pfade.Basis;
    /// <summary>
    /// ToString(3) gives major.minor.build; an assembly without a version yields an empty string.
    /// </summary>
    public string Version => typeof(EinstellungenViewModel).Assembly.GetName().Version?.ToString(3) ?? "";

    public IReadOnlyList<string> Darstellungen => Gewerbe.App.Oberflaeche.Darstellung.Alle;

    public string ProgrammVersion => "Josta Version " + Version;

    /// <summary>
    /// Loads all sections in order. Assigning Sicherungen refreshes SicherungenGesamt through
    /// OnSicherungenChanged. Assigning BackupBeimBeenden and Darstellung runs their change
    /// handlers, which can write the settings file. A stored appearance that is not in
    /// Darstellung.Alle becomes "System", and that change is then saved and applied by
    /// OnDarstellungChanged.
    /// </summary>
    public override async Task LadenAsync()
    {
        var kreise = await profil.NummernkreiseAsync();
        // Wraps each number range in an editable row, so edits stay in the rows until
        // NummernkreisSpeichern is run for one of them.
        Nummernkreise = kreise.Select(n => new NummernkreisZeile(n)).ToList();
        Sicherungen = backup.Liste();
        BackupBeimBeenden = einstellungen.BackupBeimBeenden;
        ZusatzStatusAktualisieren();
        ScanOrdner = einstellungen.ScanOrdner;
        Darstellung = Gewerbe.App.Oberflaeche.Darstellung.Alle.Contains(einstellungen.Darstellung) ? einstellungen.Darstellung : "System";
        await AblaufLadenAsync();
        await EmailLadenAsync();
        await DokuLadenAsync();
        SicherheitLaden();
    }

    /// <summary>Nummernkreise für Dokument-Nummern und neue Kund:innennummern.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<NummernkreisZeile> Nummernkreise { get; set; } = [];

    /// <summary>
    /// Saves one number range: key, pattern, yearly flag and last number. It then runs the full
    /// LadenAsync, which also replaces unsaved edits in the other sections with their stored
    /// values.
    /// </summary>
    [RelayCommand]
    private Task NummernkreisSpeichernAsync(NummernkreisZeile? zeile) => SicherAsync(async () =>
    {
        if (zeile == null)
        {
            return;
        }
        await profil.NummernkreisAendernAsync(zeile.Schluessel, zeile.Muster, zeile.Jaehrlich, zeile.LetzteNummer);
        await LadenAsync();
        // The notice uses the label of the row object passed in, which the reload has already
        // replaced in the list.
        info.Zeige($"Nummernkreis „{zeile.Bezeichnung}“ gespeichert");
    });

    /// <summary>Vorhandene Sicherungen (neueste zuerst).</summary>
    [ObservableProperty]
    public partial IReadOnlyList<BackupInfo> Sicherungen { get; set; } = [];

    /// <summary>
    /// Runs a manual backup labelled "manuell". The list and the second-location status are
    /// refreshed before the result is checked, so they are current even when an error is shown.
    /// </summary>
    [RelayCommand]
    private Task JetztSichernAsync() => SicherAsync(async () =>
    {
        var ergebnis = await sicherung.SichernAsync("manuell");
        Sicherungen = backup.Liste();
        ZusatzStatusAktualisieren();
        // An error text in the result is shown as a dialog. Otherwise the notice depends on
        // whether a copy was placed at the second location.
        if (ergebnis.Fehler != null)
        {
            Dialoge.Fehler("Datensicherung", ergebnis.Fehler);
        }
        else
        {
            info.Zeige(
                ergebnis.Kopie == null
                    ? "Sicherung erstellt"
                    : "Sicherung erstellt und am zweiten Sicherungsort geprüft abgelegt");
        }
    });

    /// <summary>Automatische Sicherung beim Beenden.</summary>
    [ObservableProperty] public partial bool BackupBeimBeenden { get; set; }

    // ---------- Sicherung auf zweitem Laufwerk ----------

    /// <summary>Zusätzlicher Sicherungsort (z. B. externes Laufwerk).</summary>
    [ObservableProperty] public partial string? ZusatzOrdner { get; set; }
    /// <summary>
    /// Status line for the second backup location, built only by ZusatzStatusAktualisieren.
    /// </summary>
    [ObservableProperty] public partial string ZusatzStatus { get; set; } = "";
    /// <summary>
    /// True only when Sicherungslage rates the backup situation as Fehler.
    /// </summary>
    [ObservableProperty] public partial bool ZusatzFehler { get; set; }
    /// <summary>Ordner, den Josta auf neue gescannte Belege überwacht.</summary>
    [ObservableProperty] public partial string? ScanOrdner { get; set; }

    /// <summary>
    /// Choosing the second location is left to the backup display service; when it returns false
    /// nothing is refreshed.
    /// </summary>
    [RelayCommand]
    private Task ZusatzOrdnerWaehlenAsync() => SicherAsync(async () =>
    {
        if (!await sicherung.ZweitenOrtWaehlenAsync())
        {
            return;
        }
        Sicherungen = backup.Liste();
        ZusatzStatusAktualisieren();
    });

    /// <summary>
    /// Picks the folder that the scanner writes into. It refuses folders inside the data folder and
    /// warns when PDF, JPG or PNG files are already there, because those would be taken into the
    /// inbox and moved to „Übernommen“.
    /// </summary>
    [RelayCommand] private void ScanOrdnerWaehlen()
    {
        var ordner = Dialoge.OrdnerWaehlen("Scan-Ordner wählen (Ausgabeordner des Scanners oder der Scan-App)");
        if (ordner == null)
        {
            return;
        }
        // The data folder, or any folder inside it, is rejected before any files are counted.
        if (Ordnerpfade.LiegtIn(ordner, pfade.Basis))
        {
            Dialoge.Hinweis("Scan-Ordner",
                "Bitte wählen Sie einen Ordner außerhalb des Datenordners von Josta.");
            return;
        }
        // Only a count above zero leads to the extra confirmation; an empty folder is taken
        // without asking.
        var anzahl = EingangService.ZaehleBelege(ordner);
        if (anzahl > 0)
        {
            if (!Dialoge.Bestaetigen("Scan-Ordner",
                    $"Im Ordner „{ordner}“ liegen bereits {anzahl} Datei(en) im Format PDF, JPG oder PNG.\n\n" +
                    "Josta übernimmt sie in den Eingang und verschiebt die Originale dort in den Unterordner „Übernommen“. " +
                    "Am besten wählen Sie einen eigenen, leeren Ordner nur für den Scanner.\n\nDiesen Ordner trotzdem überwachen?",
                    "Ordner überwachen", "Abbrechen", false))
            {
                return;
            }
        }
        // The property, the settings object and the file are updated before scanWaechter.Neu is
        // called, so the settings already hold the new path when the watcher is renewed.
        ScanOrdner = ordner;
        einstellungen.ScanOrdner = ordner;
        einstellungen.Speichern(pfade.Einstellungen);
        scanWaechter.Neu();
        info.Zeige("Scan-Ordner wird überwacht – neue Belege erscheinen unter „Ausgaben“ im Eingang.");
    }

    /// <summary>
    /// Stops watching without asking. The path is cleared in the view, the settings and the file,
    /// and then the watcher is renewed with no folder.
    /// </summary>
    [RelayCommand] private void ScanOrdnerEntfernen()
    {
        ScanOrdner = null;
        einstellungen.ScanOrdner = null;
        einstellungen.Speichern(pfade.Einstellungen);
        scanWaechter.Neu();
    }

    /// <summary>
    /// Builds the second-location status from the stored folder and a rating for the current time.
    /// Without a folder or a Bestandskennung the text is empty unless the rating is Fehler, in
    /// which case only the rating text is shown. With both it reads "Unterordner
    /// „Josta-&lt;Kennung&gt;“ · &lt;Text&gt;", or "&lt;Titel&gt;. &lt;Text&gt;" on Fehler.
    /// </summary>
    private void ZusatzStatusAktualisieren()
    {
        ZusatzOrdner = einstellungen.ZusatzBackupOrdner;
        var lage = Sicherungslage.Bewerte(einstellungen, DateTime.Now);
        ZusatzFehler = lage.Stufe == Sicherungsstufe.Fehler;
        if (string.IsNullOrWhiteSpace(einstellungen.ZusatzBackupOrdner) || einstellungen.Bestandskennung == null)
        {
            ZusatzStatus = ZusatzFehler ? lage.Text : "";
            return;
        }
        var ordner = "Unterordner „Josta-" + einstellungen.Bestandskennung + "“";
        ZusatzStatus = ZusatzFehler ? lage.Titel + ". " + lage.Text : ordner + " · " + lage.Text;
    }

    /// <summary>
    /// Clears the second location through ZusatzBackupOrdnerSetzen, saves the settings file,
    /// refreshes the status line and then calls Aktualisieren on the backup display.
    /// </summary>
    [RelayCommand] private void ZusatzOrdnerEntfernen()
    {
        einstellungen.ZusatzBackupOrdnerSetzen(null);
        einstellungen.Speichern(pfade.Einstellungen);
        ZusatzStatusAktualisieren();
        sicherung.Aktualisieren();
    }

    /// <summary>Stellt die ausgewählte (oder gewählte) Sicherung wieder her; nach Bestätigung neuer Programmstart.</summary>
    [RelayCommand] private void Wiederherstellen(BackupInfo? sicherung)
    {
        // Inside this method the parameter sicherung hides the Sicherungsanzeige field of the same
        // name. A selected row supplies its path; without one, a file dialog for .zip files is
        // shown, and cancelling it ends the method.
        var datei = sicherung?.Pfad ?? Dialoge.DateiOeffnen("Sicherung wählen", "Josta-Sicherung (*.zip)|*.zip");
        if (datei == null)
        {
            return;
        }
        // Asks the backup service how the protection state would change. Only the case of
        // unencrypted backup data over encrypted current data needs an extra choice.
        var wechsel = backup.WechselBeiWiederherstellung(datei);
        var anpassen = false;
        if (wechsel == BackupService.Schutzwechsel.SicherungUnverschluesselt)
        {
            // Die Sicherung liefert unverschlüsselte Daten, die jetzigen Daten sind verschlüsselt.
            var wahl = Dialoge.Auswahl("Sicherung ohne Verschlüsselung",
                "Diese Sicherung ist nicht verschlüsselt, Ihre jetzigen Daten sind es. Wie soll es nach der Wiederherstellung weitergehen?",
                [new Auswahloption("Wieder verschlüsseln (empfohlen)",
                     "Josta verschlüsselt die wiederhergestellten Daten beim Neustart mit Ihrem jetzigen Passwort."),
                 new Auswahloption("Ohne Verschlüsselung",
                     "Die Daten bleiben wie in der Sicherung unverschlüsselt; Josta startet danach ohne Passwort.")],
                "Weiter", "Abbrechen");
            // A null choice means the dialog was cancelled, so nothing is scheduled.
            if (wahl == null)
            {
                return; // Abbruch
            }
            // Option 0 ("Wieder verschlüsseln") sets anpassen, which is passed on to
            // WiederherstellungVormerken.
            anpassen = wahl == 0;
        }
        // IstVerschluesselt returns a nullable bool; only a definite true adds the hint about the
        // password that was valid at backup time.
        var passwort = BackupService.IstVerschluesselt(datei) == true ? "\n\nDie Sicherung ist verschlüsselt: Beim Neustart fragt Josta nach dem Passwort, das zum Zeitpunkt der Sicherung galt." : "";
        if (!Dialoge.Bestaetigen("Sicherung wiederherstellen?",
            $"Josta wird beendet und mit dem Stand der Sicherung „{Path.GetFileName(datei)}“ neu gestartet.\n\nDer aktuelle Stand wird vorher gesichert und bleibt im Datenordner unter „_vor-wiederherstellung_…“ erhalten.{passwort}",
            "Wiederherstellen und neu starten", "Abbrechen", true))
        {
            return;
        }
        // The restore is only scheduled here. If scheduling throws, the message is shown and no
        // restart happens.
        try { backup.WiederherstellungVormerken(datei, anpassen); }
        catch (Exception ex) { Dialoge.Fehler("Wiederherstellung", ex.Message); return; }
        // Restarts the program so the scheduled restore can take effect.
        Neustart.Ausfuehren();
    }

    /// <summary>Löscht eine Sicherung endgültig (kein Papierkorb).</summary>
    [RelayCommand]
    private void SicherungLoeschen(BackupInfo? sicherung)
    {
        // The parameter hides the Sicherungsanzeige field here as well; a null row does nothing.
        if (sicherung == null)
        {
            return;
        }
        // Relies on Sicherungen being ordered newest first, so comparing with the first path tells
        // whether the newest backup is being deleted.
        var neueste = Sicherungen.Count > 0 && Sicherungen[0].Pfad == sicherung.Pfad;
        // The last-backup hint takes precedence. With one backup left, the dialog warns that none
        // will remain, even though that backup is also the newest.
        var hinweis = Sicherungen.Count == 1
            ? "\n\nDanach ist keine Sicherung mehr vorhanden – legen Sie am besten gleich mit „Jetzt sichern“ eine neue an."
            : neueste ? "\n\nDas ist Ihre neueste Sicherung." : "";
        if (!Dialoge.Bestaetigen("Sicherung löschen?",
            $"Sicherung vom {sicherung.Zeitpunkt:dd.MM.yyyy HH:mm} ({sicherung.GroesseText}) endgültig löschen? " +
            $"Sie landet nicht im Papierkorb. Kopien am zweiten Sicherungsort bleiben erhalten.{hinweis}",
            "Löschen", "Abbrechen", true))
        {
            return;
        }
        try
        {
            // Only IO, access and InvalidOperation exceptions are caught and shown; any other
            // exception leaves the method.
            backup.Loeschen(sicherung.Pfad);
            Log.Information("Sicherung {Datei} gelöscht", sicherung.Dateiname);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Dialoge.Fehler("Sicherung löschen", ex.Message);
            return;
        }
        // Reloads the list and the security state, because the deleted file may have been one of
        // the unencrypted backups counted there.
        Sicherungen = backup.Liste();
        SicherheitLaden();
        info.Zeige("Sicherung gelöscht");
    }

    /// <summary>Ergebnis der letzten Archiv- oder Protokollprüfung.</summary>
    [ObservableProperty] public partial string Pruefergebnis { get; set; } = "";

    /// <summary>Prüft die Prüfsummen aller archivierten Dateien.</summary>
    [RelayCommand]
    private Task ArchivPruefenAsync() => SicherAsync(async () =>
    {
        // Uses its own short-lived DbContext from the factory for the archive check; await using
        // disposes it after the check.
        await using var ctx = await dbFabrik.CreateDbContextAsync();
        var (anzahl, probleme) = await archiv.PruefeAsync(ctx);
        // The text shows the total number of problems but lists at most the first 20.
        Pruefergebnis = probleme.Count == 0
            ? $"✓ Archiv in Ordnung: {anzahl} Dateien geprüft, alle Prüfsummen stimmen."
            : $"⚠ {probleme.Count} Problem(e) bei {anzahl} Dateien:\n" + string.Join("\n", probleme.Take(20));
    });

    // ---------- Darstellung ----------

    [ObservableProperty]
    public partial string Darstellung { get; set; } = "System";

    /// <summary>
    /// Returns early when the value equals the stored one, so assignments during loading do not
    /// rewrite the settings file or reapply the appearance.
    /// </summary>
    partial void OnDarstellungChanged(string value)
    {
        if (einstellungen.Darstellung == value)
        {
            return;
        }
        einstellungen.Darstellung = value;
        einstellungen.Speichern(pfade.Einstellungen);
        Gewerbe.App.Oberflaeche.Darstellung.Anwenden(value);
    }

    /// <summary>
    /// Saves the settings file on every change of this flag, including the change made when
    /// LadenAsync sets the stored value.
    /// </summary>
    partial void OnBackupBeimBeendenChanged(bool value)
    {
        einstellungen.BackupBeimBeenden = value;
        einstellungen.Speichern(pfade.Einstellungen);
    }

    /// <summary>„n Sicherungen, zusammen … MB · frei auf Laufwerk …“; das Ermitteln ist im ViewModel, nicht im Binding.</summary>
    [ObservableProperty] public partial string SicherungenGesamt { get; set; } = "";

    /// <summary>
    /// Builds the backup summary: 0 gives the "Noch keine" text, 1 gives "1 Sicherung", and 3 gives
    /// "3 Sicherungen", each followed by the total size. Free space on the drive of the backup
    /// folder is then appended.
    /// </summary>
    partial void OnSicherungenChanged(IReadOnlyList<BackupInfo> value)
    {
        var text = value.Count == 0
            ? "Noch keine Sicherung vorhanden"
            : $"{value.Count} {(value.Count == 1 ? AbschnittSicherung : "Sicherungen")}, " +
              $"zusammen {BackupInfo.Megabyte(value.Sum(b => b.Groesse))}";
        try
        {
            // DriveInfo is built from the backup folder path; invalid paths and unreadable drives
            // fall into the catch, and the text is then kept without free space.
            var laufwerk = new DriveInfo(pfade.Backups);
            // Divides bytes by 2^30: 5,368,709,120 bytes gives 5.0 GB, formatted with one decimal
            // in the current culture. TrimEnd turns a root name like "C:\" into "C:".
            text += $" · frei auf Laufwerk {laufwerk.Name.TrimEnd('\\')} {laufwerk.AvailableFreeSpace / 1_073_741_824.0:N1} GB";
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            // Weder Gesamtgröße noch freier Plattenplatz sind lebenswichtig – der Rest der Einstellungsseite ist es.
        }
        // Assigned once at the end, so the view gets either the full text or the text without the
        // drive part.
        SicherungenGesamt = text;
    }

    /// <summary>Prüft die Hash-Kette des Änderungsprotokolls (nachträgliche Änderung/Löschung aufgezeigt).</summary>
    [RelayCommand]
    private Task ProtokollPruefenAsync() => SicherAsync(async () =>
    {
        // Reads the last backup anchor on a worker thread and hands it to the chain check; the
        // anchor may be null.
        var anker = await Task.Run(() => backup.LetzterAnker());
        var (pruefung, fehler) = await audit.KettePruefenAsync(anker);
        // A null error means the chain is intact. Without an anchor the sentence ends after the
        // entry count; with one it adds the timestamp of that backup.
        Pruefergebnis = fehler == null
            ? $"✓ Änderungsprotokoll in Ordnung: {pruefung} Einträge, Hash-Kette lückenlos"
                + (anker == null ? "." : $", Stand der Sicherung vom {anker.Zeitpunkt:dd.MM.yyyy HH:mm} enthalten.")
            : "⚠ Änderungsprotokoll: " + fehler;
    });

    /// <summary>Datenschutz: Übersicht der Aufbewahrungsfristen.</summary>
    public IReadOnlyList<string> FristenRegeln { get; } = Aufbewahrung.RegelZeilen.ToList();
    /// <summary>
    /// Fixed explanation shown under the list of retention rules.
    /// </summary>
    public string FristenNachsatz => "Jede Frist beginnt mit dem Ende des Kalenderjahres der letzten " +
                                    "Eintragung (z. B. der letzten Zahlung oder Mahnung) und endet am 31. Dezember des letzten Fristjahres. " +
                                    "Gehören Unterlagen zusammen (z. B. Angebot, Rechnung und Mahnung), gilt für alle die längste Frist. " +
                                    "Gelöscht wird nie automatisch: Die Fristenbereinigung zeigt alles Fällige einzeln an, Sie wählen ab, " +
                                    "was bleiben soll, und bestätigen.";

    /// <summary>
    /// Records today as the check date and saves it before the preview is evaluated, so the date is
    /// set even when nothing is due or the user cancels. It then goes from preview to selection,
    /// confirmation, deletion and summary.
    /// </summary>
    [RelayCommand]
    private Task FristenbereinigungAsync() => SicherAsync(async () =>
    {
        var vorschau = await datenschutz.FristenVorschauAsync();
        einstellungen.FristenGeprueftAm = DateOnly.FromDateTime(DateTime.Today);
        einstellungen.Speichern(pfade.Einstellungen);
        if (vorschau.Count == 0)
        {
            Dialoge.Hinweis("Fristenbereinigung", "Es ist nichts zu löschen – bei keiner Unterlage ist die Aufbewahrungsfrist abgelaufen.");
            return;
        }
        var gewaehlt = Dialoge.Fristenbereinigung(vorschau);
        // A null or empty selection ends the command without deleting.
        if (gewaehlt is not { Count: > 0 })
        {
            return;
        }
        if (!Dialoge.Bestaetigen("Endgültig löschen?",
            $"{(gewaehlt.Count == 1 ? "1 Eintrag wird" : $"{gewaehlt.Count} Einträge werden")} mit allen Dateien endgültig gelöscht; das Änderungsprotokoll behält nur einen Vermerk ohne Inhalt. " +
            $"Rückgängig machen lässt sich das nur über eine ältere Sicherung.", "Endgültig löschen", "Abbrechen", true))
        {
            return;
        }
        FristErgebnis ergebnis;
        // Deletion runs inside the exception scope of the write protection; the using block closes
        // that scope after the awaited call, even if the call throws.
        using (schutz.Ausnahme())
        {
            ergebnis = await datenschutz.FristenbereinigungAsync(gewaehlt, true);
        }
        // Builds a summary such as "Fristenbereinigung: 2 Vorgänge, 0 Fahrten, 1 Bankumsätze
        // gelöscht"; blocked customers appear only when at least one was deleted.
        var text = $"Fristenbereinigung: {ergebnis.Vorgaenge} Vorgänge, {ergebnis.Fahrten} Fahrten, {ergebnis.Bankumsaetze} Bankumsätze";
        if (ergebnis.KundenGeloescht > 0)
        {
            text += $", {ergebnis.KundenGeloescht} gesperrte Kunden";
        }
        text += " gelöscht";
        info.Zeige(text);
        // Remaining notes from the cleanup are listed in a separate dialog after the notice.
        if (ergebnis.Hinweise.Count > 0)
        {
            Dialoge.Hinweisliste("Fristenbereinigung", "Bitte beachten Sie (noch geöffnete Dateien löscht Josta beim nächsten Start):", ergebnis.Hinweise);
        }
    });

    /// <summary>außerhalb von Josta öffnen.</summary>
    [RelayCommand] private void DatenordnerOeffnen() => Extern.Ordner(pfade.Basis);
    /// <summary>
    /// Opens the backup folder outside the program, like DatenordnerOeffnen does for the data
    /// folder.
    /// </summary>
    [RelayCommand] private void SicherungsordnerOeffnen() => Extern.Ordner(pfade.Backups);

    // ---------- Verfahrensdokumentation (§ 146 Abs. 2a AO) ----------

    [ObservableProperty] public partial string DokuVerantwortlich { get; set; } = "";
    /// <summary>
    /// These fields mirror VerfahrensdokuAngaben one by one and are filled by DokuLadenAsync.
    /// </summary>
    [ObservableProperty] public partial string DokuZugriff { get; set; } = "";
    [ObservableProperty] public partial string DokuGeraet { get; set; } = "";
    [ObservableProperty] public partial string DokuPapierablage { get; set; } = "";
    [ObservableProperty] public partial bool DokuErsetzendesScannen { get; set; }
    [ObservableProperty] public partial string DokuWeitereSysteme { get; set; } = "";
    [ObservableProperty] public partial string DokuSteuerberatung { get; set; } = "";
    [ObservableProperty] public partial string DokuDatensicherung { get; set; } = "";
    [ObservableProperty] public partial string DokuSonstiges { get; set; } = "";
    /// <summary>
    /// Versions that have been created. DokuErstellenAsync reads index 0 as the version it has just
    /// produced.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<DokuVersion> DokuVersionen { get; set; } = [];

    /// <summary>
    /// Copies the stored details into the fields and loads the version list.
    /// </summary>
    private async Task DokuLadenAsync()
    {
        var a = await doku.AngabenAsync();
        DokuVerantwortlich = a.Verantwortlich;
        DokuZugriff = a.Zugriff;
        DokuGeraet = a.Geraet;
        DokuPapierablage = a.Papierablage;
        DokuErsetzendesScannen = a.ErsetzendesScannen;
        DokuWeitereSysteme = a.WeitereSysteme;
        DokuSteuerberatung = a.Steuerberatung;
        DokuDatensicherung = a.Datensicherung;
        DokuSonstiges = a.Sonstiges;
        DokuVersionen = await doku.VersionenAsync();
    }

    /// <summary>
    /// Takes a snapshot of the fields with all text values trimmed; it is saved before each preview
    /// or creation.
    /// </summary>
    private VerfahrensdokuAngaben DokuAngaben() => new()
    {
        Verantwortlich = DokuVerantwortlich.Trim(),
        Zugriff = DokuZugriff.Trim(),
        Geraet = DokuGeraet.Trim(),
        Papierablage = DokuPapierablage.Trim(),
        ErsetzendesScannen = DokuErsetzendesScannen,
        WeitereSysteme = DokuWeitereSysteme.Trim(),
        Steuerberatung = DokuSteuerberatung.Trim(),
        Datensicherung = DokuDatensicherung.Trim(),
        Sonstiges = DokuSonstiges.Trim(),
    };

    /// <summary>
    /// Saves the entered details first so the draft PDF reflects the current fields; null is passed
    /// where DokuErstellenAsync passes the returned path.
    /// </summary>
    [RelayCommand]
    private Task DokuVorschauAsync() => SicherAsync(async () =>
    {
        await doku.AngabenSpeichernAsync(DokuAngaben());
        Dialoge.PdfAnzeigen(await doku.VorschauAsync(), "Verfahrensdokumentation_Entwurf.pdf", null);
    });

    /// <summary>
    /// Saves the details, creates the document, reloads the version list and names the first
    /// version in the notice before showing the PDF.
    /// </summary>
    [RelayCommand]
    private Task DokuErstellenAsync() => SicherAsync(async () =>
    {
        await doku.AngabenSpeichernAsync(DokuAngaben());
        var (pdf, name, pfad) = await doku.ErstellenAsync();
        DokuVersionen = await doku.VersionenAsync();
        info.Zeige($"Verfahrensdokumentation {DokuVersionen[0].Version} erstellt und archiviert");
        Dialoge.PdfAnzeigen(pdf, name, pfad);
    });

    /// <summary>
    /// Loads an archived version by its ArchivId; a null row does nothing.
    /// </summary>
    [RelayCommand]
    private Task DokuOeffnenAsync(DokuVersion? version) => SicherAsync(async () =>
    {
        if (version == null)
        {
            return;
        }
        var (pdf, name, pfad) = await doku.LadenAsync(version.ArchivId);
        Dialoge.PdfAnzeigen(pdf, name, pfad);
    });

    // ---------- E-Mail / SMTP ----------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VersandOutlook))] public partial bool VersandSmtp { get; set; }
    /// <summary>
    /// Starts at 587 until EmailLadenAsync sets the stored port.
    /// </summary>
    [ObservableProperty] public partial string SmtpServer { get; set; } = "";
    [ObservableProperty] public partial int SmtpPort { get; set; } = 587;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(SmtpUnverschluesselt))]
    public partial SmtpSicherheit SmtpSicherheit { get; set; }

    /// <summary>Zuletzt gespeicherte Verschlüsselungsart.</summary>
    private SmtpSicherheit _gespeicherteSicherheit;
    [ObservableProperty] public partial string SmtpBenutzer { get; set; } = "";
    [ObservableProperty] public partial string SmtpAbsenderName { get; set; } = "";
    [ObservableProperty] public partial string SmtpAbsenderAdresse { get; set; } = "";
    /// <summary>Was als Absenderadresse angezeigt wird, wenn keine andere angegeben ist; der Wert oder „Absenderadresse“.</summary>
    [ObservableProperty] public partial string ProfilEmail { get; set; } = "";
    /// <summary>
    /// Copy-to-self defaults to on until the stored value is loaded.
    /// </summary>
    [ObservableProperty] public partial bool SmtpKopieAnMich { get; set; } = true;
    /// <summary>
    /// Only tells whether a password is stored; the password itself is never placed in a property.
    /// </summary>
    [ObservableProperty] public partial string SmtpPasswortStatus { get; set; } = "";

    /// <summary>
    /// Moves only the usual standard ports. SSL/TLS turns 25 or 587 into 465, and STARTTLS turns 25
    /// or 465 into 587. A custom port such as 2525, and the choices Automatisch and Keine, leave
    /// the port as it is. EmailLadenAsync sets the port before the security type, so this also runs
    /// on load.
    /// </summary>
    partial void OnSmtpSicherheitChanged(SmtpSicherheit value)
    {
        if (value == SmtpSicherheit.SslTls && SmtpPort is 25 or 587)
        {
            SmtpPort = 465;
        }
        else if (value == SmtpSicherheit.StartTls && SmtpPort is 25 or 465)
        {
            SmtpPort = 587;
        }
    }

    // ---------- Standardtexte für Versand-Mails ----------

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VorlagePlatzhalter))]
    public partial EmailVorlageArt VorlageArt { get; set; } = EmailVorlageArt.Rechnung;

    /// <summary>
    /// Subject and body shown for the selected template kind; the other kinds wait in _vorlagen.
    /// </summary>
    [ObservableProperty] public partial string VorlageBetreff { get; set; } = "";
    [ObservableProperty] public partial string VorlageText { get; set; } = "";

    /// <summary>
    /// While VorlageArt still holds the old kind, the texts being edited are stored under it, so
    /// switching kinds keeps unsaved edits.
    /// </summary>
    partial void OnVorlageArtChanging(EmailVorlageArt value)
    {
        _vorlagen[VorlageArt] = (VorlageBetreff, VorlageText);
    }

    /// <summary>
    /// Needs an entry for every kind in _vorlagen, which EmailLadenAsync fills; a missing key would
    /// make the dictionary indexer throw.
    /// </summary>
    partial void OnVorlageArtChanged(EmailVorlageArt value)
    {
        (VorlageBetreff, VorlageText) = _vorlagen[value];
    }

    /// <summary>
    /// A new list is built on each read. Keine is offered only when it is the saved choice, and
    /// EmailLadenAsync raises the change notice after updating that value.
    /// </summary>
    public IReadOnlyList<KeyValuePair<SmtpSicherheit, string>> SmtpSicherheiten
    {
        get
        {
            List<KeyValuePair<SmtpSicherheit, string>> alle =
            [
                new(SmtpSicherheit.Automatisch, "Automatisch (empfohlen)"),
                new(SmtpSicherheit.StartTls, "STARTTLS (meist Port 587)"),
                new(SmtpSicherheit.SslTls, "SSL/TLS (meist Port 465)"),
            ];
            // „Keine“ steht nur zur Wahl, wenn sie bereits gespeichert ist;
            // so lässt sich ein unverschlüsselter Server wenigstens unverändert speichern.
            if (_gespeicherteSicherheit is SmtpSicherheit.Keine)
            {
                alle.Add(new KeyValuePair<SmtpSicherheit, string>(SmtpSicherheit.Keine, "Keine – unverschlüsselt (nur im eigenen Netz)"));
            }
            return alle;
        }
    }

    /// <summary>
    /// One entry per template kind, labelled with Textvorlage.Bezeichnung.
    /// </summary>
    public IReadOnlyList<KeyValuePair<EmailVorlageArt, string>> VorlagenArten { get; } =
        Enum.GetValues<EmailVorlageArt>().Select(a => new KeyValuePair<EmailVorlageArt, string>(a, Textvorlage.Bezeichnung(a))).ToList();

    /// <summary>
    /// Recomputed for the view through NotifyPropertyChangedFor on SmtpSicherheit.
    /// </summary>
    public bool SmtpUnverschluesselt => SmtpSicherheit == SmtpSicherheit.Keine;

    /// <summary>Vom Anwender eingetragenes Passwort (wird beim Speichern verschlüsselt); null = unverändert.</summary>
    public string? NeuesSmtpPasswort { get; set; }

    /// <summary>Ein Passwort wird nur gespeichert, wenn etwas eingetragen wurde; nach dem Speichern leert die Oberfläche das Feld.</summary>
    public event EventHandler? PasswortfeldLeeren;

    /// <summary>Bearbeitete Vorlagen je Art (Betreff, Text) bis zum Speichern.</summary>
    private readonly Dictionary<EmailVorlageArt, (string Betreff, string Text)> _vorlagen = [];

    /// <summary>Gegenstück zu <see cref="VersandSmtp"/> für die Auswahl in der Oberfläche.</summary>
    public bool VersandOutlook
    {
        // Always the opposite of VersandSmtp; NotifyPropertyChangedFor on VersandSmtp keeps the
        // view in step.
        get => !VersandSmtp;
        // Only true is acted on, by switching SMTP off; false is ignored, because selecting the
        // SMTP option sets VersandSmtp itself.
        set { if (value) VersandSmtp = false; }
    }

    /// <summary>
    /// Lists the placeholders for the selected kind and changes with VorlageArt.
    /// </summary>
    public string VorlagePlatzhalter => "Platzhalter: " + Textvorlage.Platzhalter(VorlageArt);

    /// <summary>
    /// Loads the e-mail section from the profile.
    /// </summary>
    private async Task EmailLadenAsync()
    {
        var p = await profil.LadenAsync();
        VersandSmtp = p.EmailVersandweg == EmailVersandweg.Smtp;
        SmtpServer = p.SmtpServer;
        SmtpPort = p.SmtpPort;
        // The saved security and the option list are updated before the selection is assigned, so
        // Keine is already in the list when it becomes the selected value.
        _gespeicherteSicherheit = p.SmtpSicherheit;
        OnPropertyChanged(nameof(SmtpSicherheiten));
        SmtpSicherheit = p.SmtpSicherheit;
        SmtpBenutzer = p.SmtpBenutzer;
        SmtpAbsenderName = p.SmtpAbsenderName;
        SmtpAbsenderAdresse = p.SmtpAbsenderAdresse;
        // Without a profile e-mail address the word "Absenderadresse" is shown instead.
        ProfilEmail = string.IsNullOrWhiteSpace(p.Email) ? "Absenderadresse" : p.Email;
        SmtpKopieAnMich = p.SmtpKopieAnMich;
        SmtpPasswortStatus = p.SmtpPasswort == null ? "Kein Passwort gespeichert."
            : "Passwort gespeichert (verschlüsselt). Zum Ändern neu eingeben.";
        // Fills the buffer for every kind, then shows the current kind directly; assigning the
        // texts does not trigger the Changing handler, which only runs when VorlageArt changes.
        foreach (var art in Enum.GetValues<EmailVorlageArt>())
        {
            _vorlagen[art] = p.EmailVorlage(art);
        }
        (VorlageBetreff, VorlageText) = _vorlagen[VorlageArt];
    }

    /// <summary>Ohne Verschlüsselung gehen Passwort und Mail im Klartext durchs Netz – warnen, solange die gespeicherte Einstellung noch verschlüsselt ist.</summary>
    private bool UnverschluesseltBestaetigt()
        => !VersandSmtp || SmtpSicherheit != SmtpSicherheit.Keine || _gespeicherteSicherheit == SmtpSicherheit.Keine
           || Dialoge.Bestaetigen("Ohne Verschlüsselung senden?",
               "Ohne Verschlüsselung gehen Ihr SMTP-Passwort und alle E-Mails samt Anhängen im Klartext durchs Netz. " +
               "Wählen Sie das nur für einen Mailserver im eigenen, vertrauenswürdigen Netz – nie für einen Anbieter im Internet.",
               "Ohne Verschlüsselung speichern", "Abbrechen", true);

    /// <summary>
    /// Copies the displayed template into the buffer first, because only a change of kind does that
    /// otherwise. It then writes the SMTP fields and all buffered templates into the profile.
    /// </summary>
    private Task EmailEinstellungenSpeichernAsync()
    {
        _vorlagen[VorlageArt] = (VorlageBetreff, VorlageText);
        // Read into a local before the lambda runs; null keeps the stored password, and any other
        // value is protected by the mailing service before it is stored.
        var neuesPasswort = NeuesSmtpPasswort;
        return profil.SpeichernAsync(p =>
        {
            // Anything other than SMTP is stored as sending through software.
            p.EmailVersandweg = VersandSmtp ? EmailVersandweg.Smtp : EmailVersandweg.Outlook;
            p.SmtpServer = SmtpServer.Trim();
            p.SmtpPort = SmtpPort;
            p.SmtpSicherheit = SmtpSicherheit;
            p.SmtpBenutzer = SmtpBenutzer.Trim();
            p.SmtpAbsenderName = SmtpAbsenderName.Trim();
            p.SmtpAbsenderAdresse = SmtpAbsenderAdresse.Trim();
            p.SmtpKopieAnMich = SmtpKopieAnMich;
            if (neuesPasswort != null)
            {
                p.SmtpPasswort = versand.PasswortSchuetzen(neuesPasswort);
            }
            foreach (var (art, (betreff, text)) in _vorlagen)
            {
                p.SetzeEmailVorlage(art, betreff, text);
            }
        });
    }

    /// <summary>
    /// Saves after the check for unencrypted sending, clears the password in the model and in the
    /// view, and reloads so the status line and the security options show the stored state.
    /// </summary>
    [RelayCommand]
    private Task EmailSpeichernAsync() => SicherAsync(async () =>
    {
        if (!UnverschluesseltBestaetigt())
        {
            return;
        }
        await EmailEinstellungenSpeichernAsync();
        NeuesSmtpPasswort = null;
        PasswortfeldLeeren?.Invoke(this, EventArgs.Empty);
        await EmailLadenAsync();
        info.Zeige("E-Mail-Einstellungen gespeichert");
    });

    /// <summary>
    /// Saves exactly like EmailSpeichern before sending, so the test uses the stored settings. The
    /// success dialog is reached only if TestmailAsync returns without throwing, and it names the
    /// address returned.
    /// </summary>
    [RelayCommand]
    private Task TestmailAsync() => SicherAsync(async () =>
    {
        if (!UnverschluesseltBestaetigt())
        {
            return;
        }
        await EmailEinstellungenSpeichernAsync();
        NeuesSmtpPasswort = null;
        PasswortfeldLeeren?.Invoke(this, EventArgs.Empty);
        await EmailLadenAsync();
        var ziel = await versand.TestmailAsync();
        Dialoge.Hinweis("Testmail gesendet", $"Die Verbindung funktioniert. Eine Testnachricht wurde an {ziel} gesendet.");
    });

    /// <summary>
    /// Resets only the displayed kind to its default texts. The buffer takes them at the next
    /// switch of kind or on save, and nothing is stored before that.
    /// </summary>
    [RelayCommand]
    private void VorlageZuruecksetzen()
    {
        if (!Dialoge.Bestaetigen("Standardtext wiederherstellen?",
            $"Betreff und Text der Vorlage „{Textvorlage.Bezeichnung(VorlageArt)}“ werden auf den Standard zurückgesetzt (noch nicht gespeichert).",
            "Zurücksetzen", "Abbrechen", false))
        {
            return;
        }
        (VorlageBetreff, VorlageText) = Textvorlage.Standard(VorlageArt);
    }

    // ---------- Sicherheit: Passwortschutz & Schreibschutz ----------

    /// <summary>Was der Passwortschutz nicht umfasst – den Wortlaut gibt der Kern vor.</summary>
    public IReadOnlyList<string> SchutzGrenzen => Schutzumfang.NichtGeschuetzt;

    /// <summary>Wartezeiten der automatischen Programmsperre als Auswahl.</summary>
    public IReadOnlyList<KeyValuePair<int, string>> SperreStufen { get; } =
        Leerlaufsperre.Stufen.Select(m => KeyValuePair.Create(m, m == 0 ? "Nie" : $"nach {m} Minuten ohne Eingabe")).ToList();

    /// <summary>Automatische Programmsperre bei Untätigkeit.</summary>
    public int SperreNachMinuten
    {
        // Read directly from the settings file object, with no copy in the view model.
        get => einstellungen.SperreNachMinuten;
        set
        {
            // Only a real change writes the file and raises the change notice.
            if (einstellungen.SperreNachMinuten == value)
            {
                return;
            }
            einstellungen.SperreNachMinuten = value;
            einstellungen.Speichern(pfade.Einstellungen);
            OnPropertyChanged();
        }
    }

    [ObservableProperty] public partial bool IstVerschluesselt { get; set; }
    [ObservableProperty] public partial string SicherheitText { get; set; } = "";
    /// <summary>
    /// Count of unencrypted backups plus old pre-restore data states; it stays 0 while encryption
    /// is off.
    /// </summary>
    [ObservableProperty] public partial int UnverschluesselteSicherungen { get; set; }

    /// <summary>
    /// Number of old pre-restore data states alone, kept so the delete dialog can report them apart
    /// from the backups.
    /// </summary>
    private int _unverschluesselteAltstaende;

    /// <summary>
    /// Reads whether the vault is active and counts what is still unencrypted. For example, 2
    /// unencrypted backups and 1 old state give 3 here, and the delete dialog later reports 2
    /// backups plus 1 data state.
    /// </summary>
    private void SicherheitLaden()
    {
        IstVerschluesselt = tresor.Aktiv;
        _unverschluesselteAltstaende = IstVerschluesselt ? backup.UnverschluesselteAltstaende().Count : 0;
        // Verschluesselt is nullable; only an explicit false is counted.
        UnverschluesselteSicherungen = IstVerschluesselt ? backup.Liste().Count(b => b.Verschluesselt == false) + _unverschluesselteAltstaende : 0;
        SicherheitText = IstVerschluesselt
            ? "Der Passwortschutz ist eingeschaltet; Josta fragt beim Start nach dem Passwort. Mit Passwortschutz verschlüsselt Josta "
              + "die Datenbank, das Archiv (Rechnungen, Belege und Kontoauszüge – ohne lesbare Dateinamen), die Dateien zu Anliegen und im Belegeingang, das Logo und "
              + "jede neue Sicherung."
              + (UnverschluesselteSicherungen > 0
                    ? $" Achtung: {UnverschluesselteSicherungen} ältere Sicherung(en) bzw. Datenstände sind noch unverschlüsselt."
                    : "")
            : "Ihre Daten sind nicht verschlüsselt. Mit Passwortschutz verschlüsselt Josta die "
              + "Datenbank, das Archiv (Rechnungen, Belege und Kontoauszüge – ohne lesbare Dateinamen), die Dateien zu Anliegen und im Belegeingang, das Logo und jede neue Sicherung. "
              + "Dann sind sie geschützt, wenn Notebook, USB-Stick oder Sicherung in fremde Hände geraten.";
    }

    /// <summary>
    /// Opens the setup dialog. If it is confirmed, the vault is set up with the password and
    /// recovery data, and the program restarts; this command does not go through SicherAsync.
    /// </summary>
    [RelayCommand]
    private void VerschluesselungEinschalten()
    {
        var eingabe = Dialoge.Verschluesselung(VerschluesselungModus.Einrichten, tresor, pfade.Basis);
        if (eingabe == null)
        {
            return;
        }
        tresor.Einrichten(eingabe.Passwort, eingabe.Wiederherstellung);
        Neustart.Ausfuehren();
    }

    [RelayCommand]
    private Task PasswortAendernAsync() => SicherAsync(async () =>
    {
        var eingabe = Dialoge.Verschluesselung(VerschluesselungModus.PasswortAendern, tresor, pfade.Basis);
        if (eingabe == null)
        {
            return;
        }
        // Changes the password on a worker thread without a restart. Bisherig is asserted non-null
        // for this dialog mode.
        await Task.Run(() => tresor.PasswortAendern(eingabe.Bisherig!, eingabe.Passwort));
        Log.Information("Passwort geändert");
        info.Zeige("Das Passwort wurde geändert");
    });

    [RelayCommand]
    private Task SchluesselErneuernAsync() => SicherAsync(async () =>
    {
        var eingabe = Dialoge.Verschluesselung(VerschluesselungModus.SchluesselErneuern, tresor, pfade.Basis);
        if (eingabe == null)
        {
            return;
        }
        // Only schedules the key renewal with the old and new password and the recovery data; the
        // restart carries it out.
        await Task.Run(() => tresor.SchluesselErneuernVormerken(eingabe.Bisherig!, eingabe.Passwort, eingabe.Wiederherstellung));
        Log.Information("Schlüsselwechsel vorgemerkt");
        Neustart.Ausfuehren();
    });

    [RelayCommand]
    private Task VerschluesselungAusschaltenAsync() => SicherAsync(async () =>
    {
        var eingabe = Dialoge.Verschluesselung(VerschluesselungModus.Ausschalten, tresor, pfade.Basis);
        if (eingabe == null)
        {
            return;
        }
        // Schedules decryption with the current password, then restarts.
        await Task.Run(() => tresor.EntschluesselnVormerken(eingabe.Bisherig!));
        Neustart.Ausfuehren();
    });

    /// <summary>Löscht alle Sicherungen ohne Verschlüsselung (sinnvoll nach der Einrichtung).</summary>
    [RelayCommand]
    private void UnverschluesselteSicherungenLoeschen()
    {
        // The extra sentence appears only when old data states exist; the backup count in the
        // question is the total minus those states.
        var altDazu = _unverschluesselteAltstaende > 0
            ? $" Dazu kommen {_unverschluesselteAltstaende} alte(r) Datenstand/Datenstände („_vor-wiederherstellung_…“) im Datenordner." : "";
        if (!Dialoge.Bestaetigen("Unverschlüsselte Sicherungen löschen",
            $"{UnverschluesselteSicherungen - _unverschluesselteAltstaende} Sicherung(en) aus der Zeit vor der Verschlüsselung löschen?{altDazu} Kopien am zweiten Sicherungsort löschen Sie bitte selbst.",
            "Löschen", "Abbrechen", true))
        {
            return;
        }
        // Adds the numbers deleted by both calls, then reloads the list and the security state so
        // the warning text and the counts drop.
        var n = backup.UnverschluesselteLoeschen() + backup.UnverschluesselteAltstaendeLoeschen();
        Sicherungen = backup.Liste();
        SicherheitLaden();
        info.Zeige($"{n} unverschlüsselte Sicherung(en) bzw. Datenstände gelöscht");
    }

}
