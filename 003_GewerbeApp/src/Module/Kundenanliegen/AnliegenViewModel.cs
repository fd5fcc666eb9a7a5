/*
 * View model behind the customer request screen. It loads every request once into _alle, filters
 * those rows in memory into Liste and a summary line, and loads one request at a time into the
 * form fields. Edits to the form fields set HatAenderungen, except while _laedt is set as stored
 * values are filled in. Actions that leave the form (quote, work, appointment, files) first go
 * through GespeichertAsync, so they always have a stored id, and a new request is created that
 * way. Each save reloads both the list and the form, so the form then shows the stored values.
 */
using System.ComponentModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Arbeit;
using Gewerbe.App.Module.Belege;
using Gewerbe.App.Module.Termine;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Kundenanliegen;
using Gewerbe.Core.Termine;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Kundenanliegen;

/// <summary>
/// Kundenanliegen: offene Punkte mit Quelle und Verlauf.
/// </summary>
public sealed partial class AnliegenViewModel(
    IDialogService dialoge, AnliegenService anliegen, KundenService kunden,
    TerminAktionen terminAktionen, BelegService belege, BelegAktionen belegAktionen, Navigation navigation,
    Benachrichtigung info, IUhr uhr) : SeiteViewModel(dialoge)
{
    public override string Titel => "Kundenanliegen";

    /// <summary>
    /// These values match the cases in Filtern's switch; any other value falls to the default case
    /// and shows every row.
    /// </summary>
    public IReadOnlyList<string> Filterwerte { get; } = ["Offen", "Alle", "Erledigt", "Abgelehnt"];

    [ObservableProperty]
    private string _filter = "Offen";

    /// <summary>
    /// Changing the filter or the search text only re-filters the rows already in _alle; the
    /// service is not called again.
    /// </summary>
    partial void OnFilterChanged(string value) => Filtern();

    [ObservableProperty]
    private string _suche = "";

    partial void OnSucheChanged(string value) => Filtern();

    [ObservableProperty]
    private IReadOnlyList<AnliegenZeile> _liste = [];

    [ObservableProperty]
    private AnliegenZeile? _ausgewaehlt;

    [ObservableProperty]
    private string _zusammenfassung = "";

    // --- Formular ---

    [ObservableProperty]
    private IReadOnlyList<KundeAuswahl> _kundenListe = [];

    [ObservableProperty]
    private bool _formularSichtbar;

    /// <summary>
    /// Null means the form holds a new, unsaved request; IstNeu, FormularTitel and the save path
    /// all branch on this.
    /// </summary>
    [ObservableProperty]
    private Guid? _bearbeitetId;

    [ObservableProperty]
    private string _nummer = "";

    [ObservableProperty]
    private AnliegenStatus _status;

    [ObservableProperty]
    private Guid _kundeId;

    [ObservableProperty]
    private string _titelText = "";

    [ObservableProperty]
    private string _beschreibung = "";

    [ObservableProperty]
    private Kanal _kanal;

    [ObservableProperty]
    private Prioritaet _prioritaet = Prioritaet.Normal;

    [ObservableProperty]
    private DateTime? _eingangAm;

    [ObservableProperty]
    private DateTime? _wunschtermin;

    [ObservableProperty]
    private DateTime? _wiedervorlage;

    [ObservableProperty]
    private string _notiz = "";

    /// <summary>
    /// Filled only when a stored request is loaded; a new form has no status buttons.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<StatusKnopf> _statusKnoepfe = [];

    [ObservableProperty]
    private IReadOnlyList<AnliegenVerknuepfung> _verknuepfungen = [];

    [ObservableProperty]
    private IReadOnlyList<AnliegenDatei> _dateien = [];

    public IReadOnlyList<KeyValuePair<Kanal, string>> Kanaele => Anzeige.Kanaele;

    public IReadOnlyList<KeyValuePair<Prioritaet, string>> Prioritaeten => Anzeige.Prioritaeten;

    public bool IstNeu => BearbeitetId is null;

    public string FormularTitel => BearbeitetId is not null ? $"Anliegen {Nummer}" : "Neues Anliegen";

    public string StatusText => Anzeige.Status(Status).Text;

    public StatusArt StatusArt => Anzeige.Status(Status).Art;

    /// <summary>
    /// Danach öffnet LadenAsync dieses Anliegen.
    /// </summary>
    private Guid? _oeffnen;

    /// <summary>
    /// Während Daten eingespielt werden, ändern sich Felder – das zählen wir nicht.
    /// </summary>
    private bool _laedt;

    /// <summary>
    /// Unfiltered rows from the last ListeLadenAsync; Filtern builds both Liste and the summary
    /// from it.
    /// </summary>
    private IReadOnlyList<AnliegenZeile> _alle = [];

    public override async Task LadenAsync()
    {
        // Customers are loaded first, so NeuesFormular can fall back to the first one.
        var kundenListe = await kunden.ListeAsync();
        KundenListe = kundenListe.Select(k => new KundeAuswahl(k.Id, k.Name)).ToList();

        await ListeLadenAsync();

        if (_oeffnen is { } id)
        {
            // Cleared before the awaits, so a later LadenAsync does not jump to this request
            // again.
            _oeffnen = null;
            // Setting "Alle" re-runs Filtern, so the target row is in Liste even if it is closed
            // or rejected.
            Filter = "Alle";
            await LadeFormularAsync(id);
            // LadeFormularAsync has already set BearbeitetId to id, so OnAusgewaehltChanged sees
            // the same id and neither asks nor loads again.
            Ausgewaehlt = Liste.FirstOrDefault(z => z.Id == id);
        }
        else if (BearbeitetId is { } bearbeitet)
        {
            // Returning to the page reloads the open request from the store, which replaces the
            // form's field values and clears HatAenderungen.
            await LadeFormularAsync(bearbeitet);
        }
    }

    /// <summary>
    /// Sprung von Übersicht, Kunde oder einem Beleg.
    /// </summary>
    public Task OeffneAsync(Guid id)
    {
        _oeffnen = id;

        return LadenAsync();
    }

    /// <summary>
    /// Neues Anliegen, das schon zu einem Kunden führt.
    /// </summary>
    public async Task NeuFuerAsync(Guid kundeId)
    {
        await LadenAsync();
        NeuesFormular();
        // With _laedt already false, setting the customer marks the form as changed.
        KundeId = kundeId;
        // That flag is cleared again, so the preselected customer does not count as an unsaved
        // edit.
        HatAenderungen = false;
    }

    private async Task ListeLadenAsync()
    {
        var alle = await anliegen.ListeAsync();
        _alle = alle.Select(AnliegenZeile.Aus).ToList();
        Filtern();
    }

    /// <summary>
    /// Die Liste ist klein, also wird im Speicher gefiltert.
    /// </summary>
    private void Filtern()
    {
        // A search of only spaces trims to empty and applies no text filter.
        var text = Suche.Trim();
        Liste = _alle.Where(z =>
        {
            // The row is dropped only when the text is in none of title, number or customer name,
            // compared case-insensitively in the current culture.
            if (text.Length > 0 &&
                !z.Titel.Contains(text, StringComparison.CurrentCultureIgnoreCase) &&
                !z.Nummer.Contains(text, StringComparison.CurrentCultureIgnoreCase) &&
                !z.Eintrag.Kunde.Contains(text, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            // "Offen" covers the three statuses Neu, InArbeit and WartetAufKunde.
            return Filter switch
            {
                "Offen" => z.Eintrag.Status is AnliegenStatus.Neu or AnliegenStatus.InBearbeitung or AnliegenStatus.WartetAufKunde,
                "Erledigt" => z.Eintrag.Status == AnliegenStatus.Erledigt,
                "Abgelehnt" => z.Eintrag.Status == AnliegenStatus.Abgelehnt,
                _ => true
            };
        }).ToList();

        // The summary counts all rows and ignores the filter and the search. For example, 5 open
        // rows, 2 of them Dringend and 1 waiting, give "5 offen · 2 mit hoher Priorität · 1 warten
        // auf Kunden".
        var offen = _alle.Where(z => z.Eintrag.Status is AnliegenStatus.Neu or AnliegenStatus.InBearbeitung or AnliegenStatus.WartetAufKunde).ToList();
        Zusammenfassung = offen.Count == 0
            ? "Keine offenen Anliegen"
            : $"{offen.Count} offen · {offen.Count(z => z.Dringend)} mit hoher Priorität · {offen.Count(z => z.Eintrag.Status == AnliegenStatus.WartetAufKunde)} warten auf Kunden";
    }

    private async Task LadeFormularAsync(Guid id)
    {
        // The service call comes before _laedt is set, so nothing in the form changes until the
        // data is there.
        var d = await anliegen.LadenAsync(id);
        var a = d.Anliegen;

        _laedt = true;
        BearbeitetId = a.Id;
        Nummer = a.Nummer;
        Status = a.Status;
        KundeId = a.KundeId;
        TitelText = a.Titel;
        Beschreibung = a.Beschreibung ?? "";
        Kanal = a.Kanal;
        Prioritaet = a.Prioritaet;
        // Stored dates are DateOnly; they become midnight DateTime values for the form, and AlsDatum
        // turns them back.
        EingangAm = a.EingangAm.ToDateTime(TimeOnly.MinValue);
        Wunschtermin = a.Wunschtermin?.ToDateTime(TimeOnly.MinValue);
        Wiedervorlage = a.Wiedervorlage?.ToDateTime(TimeOnly.MinValue);
        Notiz = a.Notiz ?? "";
        // One button per possible next status. For a request that is not open, every button is
        // labelled "Wieder öffnen" instead of the status name.
        StatusKnoepfe = Anliegen.Folgestatus(a.Status)
            .Select(s => new StatusKnopf(s, a.IstOffen ? Anliegen.Text(s) : "Wieder öffnen"))
            .ToList();
        Verknuepfungen = d.Verknuepfungen;
        Dateien = d.Dateien.Select(p => new AnliegenDatei(p)).ToList();
        FormularSichtbar = true;
        // _laedt is reset first, so clearing HatAenderungen afterwards is final.
        _laedt = false;
        HatAenderungen = false;
        // Called explicitly because reloading the same request changes no values, and the
        // generated setters then raise no notification.
        FormularGeaendert();
    }

    private void NeuesFormular()
    {
        _laedt = true;
        Ausgewaehlt = null;
        BearbeitetId = null;
        Nummer = "";
        Status = AnliegenStatus.Neu;
        // A customer from the previous form is kept. Only an empty one falls back to the first
        // customer, and with no customers at all it stays Guid.Empty.
        if (KundeId == Guid.Empty && KundenListe.Count > 0)
        {
            KundeId = KundenListe[0].Id;
        }

        TitelText = "";
        Beschreibung = "";
        Kanal = Kanal.Telefon;
        Prioritaet = Prioritaet.Normal;
        EingangAm = uhr.Heute.ToDateTime(TimeOnly.MinValue);
        Wunschtermin = null;
        Wiedervorlage = null;
        Notiz = "";
        StatusKnoepfe = [];
        Verknuepfungen = [];
        Dateien = [];
        FormularSichtbar = true;
        _laedt = false;
        HatAenderungen = false;
        FormularGeaendert();
    }

    /// <summary>
    /// Runs for every notification, including those raised by FormularGeaendert; their names are
    /// not in either condition, so there is no recursion.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.PropertyName is nameof(BearbeitetId) or nameof(Status) or nameof(Nummer))
        {
            FormularGeaendert();
        }

        // Only the nine names in Formularfelder count as edits; Status, Nummer, the lists and the
        // filter do not.
        if (!_laedt && e.PropertyName is not null && Formularfelder.Contains(e.PropertyName))
        {
            HatAenderungen = true;
        }
    }

    /// <summary>
    /// Meldet die vom Formular abgeleiteten Kopfangaben neu.
    /// </summary>
    private void FormularGeaendert()
    {
        OnPropertyChanged(nameof(IstNeu));
        OnPropertyChanged("IstVorhanden");
        OnPropertyChanged(nameof(FormularTitel));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(StatusArt));
    }

    private static readonly HashSet<string> Formularfelder =
    [
        nameof(KundeId), nameof(TitelText), nameof(Beschreibung), nameof(Kanal), nameof(Prioritaet),
        nameof(EingangAm), nameof(Wunschtermin), nameof(Wiedervorlage), nameof(Notiz)
    ];

    /// <summary>
    /// Drops the time of day; null stays null.
    /// </summary>
    private static DateOnly? AlsDatum(DateTime? d)
    {
        return d is { } datum ? DateOnly.FromDateTime(datum) : null;
    }

    private AnliegenDaten Daten()
    {
        // An empty receipt date is stored as today.
        return new AnliegenDaten(
            KundeId, TitelText, Beschreibung, Kanal, Prioritaet,
            AlsDatum(EingangAm) ?? uhr.Heute, AlsDatum(Wunschtermin), AlsDatum(Wiedervorlage), Notiz);
    }

    /// <summary>
    /// Speichert das offene Anliegen, falls es neu ist oder Änderungen hat, damit der geöffnete
    /// Beleg oder die geöffnete Arbeit nicht am Anliegen vorbeiläuft.
    /// </summary>
    /// <returns>Die Id, oder null, wenn gar keins gewählt ist.</returns>
    private async Task<Guid?> GespeichertAsync()
    {
        // A stored request without edits returns its id without saving. A changed or new request
        // is saved first; a new one is created.
        if (BearbeitetId is { } bestehend && !HatAenderungen)
        {
            return bestehend;
        }

        await SpeichereAsync();

        // SpeichereAsync has reloaded the form, so this is the stored id, including a newly
        // created one.
        return BearbeitetId;
    }

    private async Task SpeichereAsync()
    {
        // Taken before saving, from the form as it is now.
        var daten = Daten();
        Guid id;
        if (BearbeitetId is { } bestehend)
        {
            id = bestehend;
            await anliegen.SpeichernAsync(id, daten);
        }
        else
        {
            id = await anliegen.AnlegenAsync(daten);
        }

        // Cleared before reloading; the reload then shows the number and status the store
        // assigned.
        HatAenderungen = false;
        await ListeLadenAsync();
        await LadeFormularAsync(id);
        // Set after the form is loaded, so the selection handler sees the same id and does
        // nothing.
        Ausgewaehlt = Liste.FirstOrDefault(z => z.Id == id);
    }

    [RelayCommand]
    private void Neu()
    {
        NeuesFormular();
    }

    [RelayCommand]
    private Task SpeichernAsync()
    {
        return SicherAsync(async () =>
        {
            await SpeichereAsync();
            // Nummer is read after the reload, so a new request's message shows its newly assigned
            // number.
            info.Zeige($"Anliegen {Nummer} gespeichert");
        });
    }

    [RelayCommand]
    private Task StatusSetzenAsync(StatusKnopf? knopf)
    {
        return SicherAsync(async () =>
        {
            // A missing button does nothing; otherwise pending edits are saved first, so the
            // status change applies to the stored request.
            if (knopf is null || await GespeichertAsync() is not { } id)
            {
                return;
            }

            await anliegen.StatusSetzenAsync(id, knopf.Status);
            // Both are reloaded so the status buttons and the list match the new status.
            await ListeLadenAsync();
            await LadeFormularAsync(id);
            info.Zeige($"Anliegen {Nummer}: {Anliegen.Text(knopf.Status)}");
        });
    }

    /// <summary>
    /// Legt ein Angebot an, verknüpft es, übernimmt den Kunden und öffnet den Entwurf.
    /// </summary>
    [RelayCommand]
    private Task AngebotErstellenAsync()
    {
        return SicherAsync(async () =>
        {
            if (await GespeichertAsync() is not { } id)
            {
                return;
            }

            // A request still marked Neu moves to InArbeit when a quote is started from it.
            if (Status == AnliegenStatus.Neu)
            {
                await anliegen.StatusSetzenAsync(id, AnliegenStatus.InBearbeitung);
            }

            // The draft is created with the request's customer, the request id and its title.
            var belegId = await belege.NeuerEntwurfAsync(
                BelegTyp.Angebot,
                KundeId,
                id,
                TitelText);

            info.Zeige("Angebotsentwurf erstellt");
            await belegAktionen.OeffnenAsync(belegId);
        });
    }

    /// <summary>
    /// Öffnet die Arbeitserfassung für den Kunden und dieses Anliegen.
    /// </summary>
    [RelayCommand]
    private Task ArbeitErfassenAsync()
    {
        return SicherAsync(async () =>
        {
            if (await GespeichertAsync() is not { } id)
            {
                return;
            }

            if (Status == AnliegenStatus.Neu)
            {
                await anliegen.StatusSetzenAsync(id, AnliegenStatus.InBearbeitung);
            }

            // The customer is copied into a local before the lambda, so navigation uses the value
            // from this moment.
            var kunde = KundeId;
            await navigation.GeheZuAsync<ArbeitViewModel>(vm => vm.NeuFuerAsync(kunde, id, null));
        });
    }

    /// <summary>
    /// Legt einen Besuch mit Titel, Kunde und Anliegen-Bezug vor.
    /// </summary>
    [RelayCommand]
    private Task TerminAnlegenAsync()
    {
        return SicherAsync(async () =>
        {
            if (await GespeichertAsync() is not { } id)
            {
                return;
            }

            // The visit falls on the wish date, or on tomorrow if none is set.
            var tag = AlsDatum(Wunschtermin) ?? uhr.Heute.AddDays(1);
            var daten = new TerminDaten(
                tag,
                null,
                TitelText,
                null,
                TerminArt.Termin,
                KundeId,
                id,
                null,
                null,
                null,
                null);

            // A null result stops here without reloading; otherwise the reload shows the new link
            // in Verknuepfungen.
            if (await terminAktionen.NeuAsync(daten) is null)
            {
                return;
            }

            await LadeFormularAsync(id);
        });
    }

    /// <summary>
    /// Jede Art öffnet ihre eigene Ansicht.
    /// </summary>
    [RelayCommand]
    private Task VerknuepfungOeffnenAsync(AnliegenVerknuepfung? v)
    {
        return SicherAsync(async () =>
        {
            // A null link matches no case and nothing happens. "Arbeit" opens the work view
            // without passing the id.
            switch (v?.Art)
            {
                case "Beleg":
                    await belegAktionen.OeffnenAsync(v.Id);
                    break;
                case "Arbeit":
                    await navigation.GeheZuAsync<ArbeitViewModel>();
                    break;
                case "Termin":
                    // Pending edits to a loaded request are saved first, so the reload keeps them.
                    if (BearbeitetId is not null)
                    {
                        await GespeichertAsync();
                    }

                    // The form is reloaded only when editing returns true and a request is loaded.
                    if (await terminAktionen.BearbeitenAsync(v.Id))
                    {
                        if (BearbeitetId is { } id)
                        {
                            await LadeFormularAsync(id);
                        }
                    }

                    break;
            }
        });
    }

    [RelayCommand]
    private Task DateiHinzufuegenAsync()
    {
        return SicherAsync(async () =>
        {
            // The dialog offers every file type; programs and scripts are blocked in
            // DateienAblegenAsync.
            var pfad = Dialoge.DateiOeffnen("Datei zum Anliegen", "Alle Dateien (*.*)|*.*");
            if (pfad is not null)
            {
                await DateienAblegenAsync([pfad]);
            }
        });
    }

    /// <summary>
    /// Nimmt entweder Dateien, die aus der Freigabeliste kommen, oder Einzeldateien.
    /// </summary>
    public Task DateienAblegenAsync(IReadOnlyList<string> pfade)
    {
        return SicherAsync(async () =>
        {
            if (pfade.Count == 0)
            {
                return;
            }

            // Ausführbare Dateien und Verknüpfungen werden nie kopiert – das wäre ein
            // Weg für Schadcode, der sich erst später im Datenordner regt.
            var gesperrt = pfade.Where(Dateitypen.IstAusfuehrbar).ToList();
            // Except also removes duplicate paths, and paths that no longer exist are dropped
            // without a message.
            var dateien = pfade.Except(gesperrt).Where(File.Exists).ToList();

            if (dateien.Count > 0)
            {
                // Saving happens only when at least one file is acceptable, so a drop of only
                // blocked files creates no request.
                if (await GespeichertAsync() is not { } id)
                {
                    return;
                }

                foreach (var pfad in dateien)
                {
                    // Nummer comes from the reloaded form, so a request created just now already
                    // has one.
                    anliegen.DateiHinzufuegen(Nummer, pfad);
                }

                await LadeFormularAsync(id);
                info.Zeige($"{dateien.Count} Datei(en) abgelegt");
            }

            if (gesperrt.Count > 0)
            {
                // Shown after the accepted files are stored; only file names are listed.
                Dialoge.Hinweisliste(
                    "Nicht abgelegt",
                    "Diese Dateien sind Programme, Skripte oder Verknüpfungen. Obtelix legt sie aus Sicherheitsgründen nicht ab – sie könnten beim Öffnen Schadcode ausführen. Bitte als PDF oder Bild ablegen oder den Absender fragen.",
                    gesperrt.Select(Path.GetFileName).OfType<string>());
            }
        });
    }

    [RelayCommand]
    private void DateiOeffnen(AnliegenDatei? datei)
    {
        Sicher(() =>
        {
            // A missing file or a null entry is ignored.
            if (datei is not null && File.Exists(datei.Pfad))
            {
                Extern.Datei(anliegen.Klartextpfad(datei.Pfad), false);
            }
        });
    }

    [RelayCommand]
    private void OrdnerOeffnen()
    {
        // An unsaved request has no number, so there is no folder to open.
        if (string.IsNullOrEmpty(Nummer))
        {
            return;
        }

        var ordner = anliegen.Ordner(Nummer);
        // The folder is created if it is missing.
        Directory.CreateDirectory(ordner);
        Extern.Ordner(ordner);
    }

    [RelayCommand]
    private void Schliessen()
    {
        // Asks only when there are unsaved edits; cancelling leaves the form as it is.
        if (HatAenderungen && !Dialoge.Bestaetigen("Ungespeicherte Änderungen", "Änderungen verwerfen?", "Verwerfen", "Abbrechen", false))
        {
            return;
        }

        HatAenderungen = false;
        FormularSichtbar = false;
        // Clearing the id stops a later LadenAsync from reopening this request.
        BearbeitetId = null;
        Ausgewaehlt = null;
    }

    /// <summary>
    /// Ohne Wechsel auf ein anderes Anliegen bleibt das offene Formular unangetastet.
    /// </summary>
    partial void OnAusgewaehltChanged(AnliegenZeile? value)
    {
        // A cleared selection, or the row already in the form, is ignored; this lets code set
        // Ausgewaehlt after a load without loading twice.
        if (value is null || value.Id == BearbeitetId)
        {
            return;
        }

        if (HatAenderungen &&
            !Dialoge.Bestaetigen(
                "Ungespeicherte Änderungen",
                "Änderungen am aktuellen Anliegen verwerfen?",
                "Verwerfen",
                "Abbrechen",
                false))
        {
            // On cancel, the list stays on the clicked row while the form keeps the current
            // request.
            return;
        }

        // The setter cannot await, so the task runs on without being awaited.
        SicherAsync(() => LadeFormularAsync(value.Id));
    }
}
