/*
 * View model of the company profile page with the details printed on every document: it tracks
 * missing required details, checks and saves the profile and renders a sample invoice PDF. The
 * menu opens it; EinrichtungViewModel uses it inside the setup assistant.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Profil;

/// <summary>„Mein Gewerbe“: die Angaben der eigenen Firma, die auf jedem Beleg stehen.</summary>
public sealed partial class ProfilViewModel(IDialogService dialoge, ProfilService profilService, IBelegPdfErzeuger pdf, IUhr uhr)
    : SeiteViewModel(dialoge)
{
    /// <summary>
    /// It is both the last loaded profile and the draft: Entwurf writes the form into this same
    /// object. Before LadenAsync it is an empty Firmenprofil.
    /// </summary>
    private Firmenprofil _geladen = new();

    [ObservableProperty] private string _firmenname = "";
    [ObservableProperty] private Rechtsform _rechtsform;
    [ObservableProperty] private Taetigkeitsart _taetigkeitsart;
    [ObservableProperty] private string _taetigkeit = "";
    [ObservableProperty] private string _gesellschafter = "";
    [ObservableProperty] private string _geschaeftsfuehrer = "";
    [ObservableProperty] private string _sitz = "";
    [ObservableProperty] private string _registergericht = "";
    [ObservableProperty] private string _registernummer = "";
    [ObservableProperty] private string _inhaberVorname = "";
    [ObservableProperty] private string _inhaberNachname = "";
    [ObservableProperty] private string _strasse = "";
    [ObservableProperty] private string _plz = "";
    [ObservableProperty] private string _ort = "";
    [ObservableProperty] private string _telefon = "";
    [ObservableProperty] private string _email = "";
    [ObservableProperty] private string _steuernummer = "";
    [ObservableProperty] private string _ustIdNr = "";
    [ObservableProperty] private bool _istKleinunternehmer = true;
    [ObservableProperty] private string _iban = "";
    [ObservableProperty] private string _bic = "";
    [ObservableProperty] private string _bankname = "";
    [ObservableProperty] private string? _logoPfad;
    [ObservableProperty] private string _akzentfarbe = "#2563EB";
    /// <summary>
    /// Recomputed on every change to another property; see OnPropertyChanged.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<Profilangabe> _fehlendeAngaben = [];

    /// <summary>
    /// Filled by UebernehmenAsync from the draft's Pruefe result.
    /// </summary>
    public Feldfehler Fehler { get; } = new();

    public IReadOnlyList<KeyValuePair<Rechtsform, string>> Rechtsformen => RechtsformRegeln.Auswahl;
    public IReadOnlyList<Taetigkeitsart> Taetigkeitsarten { get; } = Enum.GetValues<Taetigkeitsart>();

    public override string Titel => "Mein Gewerbe";

    public override async Task LadenAsync()
    {
        _geladen = await profilService.LadenAsync();
        var p = _geladen;
        // One assignment: every setter writes the form back into p (OnPropertyChanged), so all values are read first.
        (Firmenname, InhaberVorname, InhaberNachname, Strasse, Plz, Ort, Telefon, Email,
         Steuernummer, UstIdNr, IstKleinunternehmer, Iban, Bic, Bankname, LogoPfad, Akzentfarbe,
         Rechtsform, Taetigkeitsart, Taetigkeit, Gesellschafter, Geschaeftsfuehrer, Sitz, Registergericht, Registernummer) =
            (p.Firmenname, p.InhaberVorname, p.InhaberNachname, p.Strasse, p.Plz, p.Ort, p.Telefon, p.Email,
             p.Steuernummer, p.UstIdNr, p.IstKleinunternehmer, p.Iban, p.Bic, p.Bankname, p.LogoPfad, p.Akzentfarbe,
             p.Rechtsform, p.Taetigkeitsart, p.Taetigkeit, p.Gesellschafter, p.Geschaeftsfuehrer, p.Sitz, p.Registergericht, p.Registernummer);
        // The tuple assignment above has run OnPropertyChanged for each field, which set
        // HatAenderungen to true. A freshly loaded profile counts as unchanged only because of
        // this reset.
        HatAenderungen = false;
    }

    /// <summary>Jede Eingabe hält die Liste der fehlenden Angaben aktuell.</summary>
    protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The base call comes first, so bindings see the change before the derived values are
        // updated.
        base.OnPropertyChanged(e);
        // FehlendeAngaben and HatAenderungen are set right below, so reacting to them would
        // recurse without end. The other two names are not form fields either.
        if (e.PropertyName is nameof(FehlendeAngaben) or nameof(HatAenderungen) or nameof(Beschaeftigt) or nameof(Gesperrt)) return;
        // Each keystroke copies every form field into _geladen through Entwurf before the required
        // details are checked.
        FehlendeAngaben = Entwurf().FehlendePflichtangaben();
        HatAenderungen = true;
    }

    /// <summary>Das geladene Profil mit den noch nicht gespeicherten Eingaben.</summary>
    public Firmenprofil Entwurf()
    {
        // Changes _geladen in place and returns that same instance. Callers such as
        // MusterrechnungPdf get the live draft, not a copy.
        Uebertrage(_geladen);
        return _geladen;
    }

    /// <summary>
    /// Used for the draft and as the SpeichernAsync callback, so the same field list feeds both. A
    /// new field must be added here and in the tuple in LadenAsync.
    /// </summary>
    private void Uebertrage(Firmenprofil p)
    {
        (p.Firmenname, p.InhaberVorname, p.InhaberNachname, p.Strasse, p.Plz, p.Ort, p.Telefon, p.Email) = (Firmenname, InhaberVorname, InhaberNachname, Strasse, Plz, Ort, Telefon, Email);
        (p.Steuernummer, p.UstIdNr, p.IstKleinunternehmer, p.Iban, p.Bic, p.Bankname, p.LogoPfad, p.Akzentfarbe) = (Steuernummer, UstIdNr, IstKleinunternehmer, Iban, Bic, Bankname, LogoPfad, Akzentfarbe);
        (p.Rechtsform, p.Taetigkeitsart, p.Taetigkeit, p.Gesellschafter, p.Geschaeftsfuehrer, p.Sitz, p.Registergericht, p.Registernummer) = (Rechtsform, Taetigkeitsart, Taetigkeit, Gesellschafter, Geschaeftsfuehrer, Sitz, Registergericht, Registernummer);
    }

    /// <summary>Prüft und speichert die Eingaben; false, wenn ein Feld ungültig ist (siehe <see cref="Fehler"/>).</summary>
    public async Task<bool> UebernehmenAsync()
    {
        // The messages are set from the draft's check. When any field fails, the method returns
        // false and nothing is stored.
        Fehler.Setze(Entwurf().Pruefe());
        if (Fehler.HatFehler) return false;
        // The service passes its profile to Uebertrage, which copies the current form values into
        // it.
        await profilService.SpeichernAsync(Uebertrage);
        HatAenderungen = false;
        return true;
    }

    /// <summary>Eine Musterrechnung mit den Angaben des Entwurfs.</summary>
    public byte[] MusterrechnungPdf(Firmenprofil entwurf)
    {
        // A fixed sample customer built only in memory here, so the preview needs no real
        // customer.
        var kunde = new Kunde("K-0000") { Firmenname = "Muster GmbH", Strasse = "Beispielweg 1", Plz = "12345", Ort = "Musterstadt" };
        var beleg = Beleg.NeueRechnung(kunde, entwurf, uhr.Heute);
        // The due date is today plus the draft's StandardZahlungszielTage; with 14 days, an
        // invoice dated the 1st is due on the 15th.
        beleg.SetzeKopf(new BelegKopf(uhr.Heute, uhr.Heute, uhr.Heute, uhr.Heute.AddDays(entwurf.StandardZahlungszielTage), null, "Musterrechnung", null, "", ""));
        // A single sample line of 2 Std. at 50. A Kleinunternehmer gets 0 % with category E;
        // otherwise the draft's StandardUstSatz with category S.
        beleg.SetzePositionen([(null, new PositionDaten("Beispielleistung", "", 2m, "Std.", 50m, 0m, entwurf.IstKleinunternehmer ? 0m : entwurf.StandardUstSatz,
            entwurf.IstKleinunternehmer ? UstKategorie.E : UstKategorie.S))]);
        // The logo is loaded for the draft's LogoPfad, so an unsaved logo choice also appears in
        // the sample.
        return pdf.Erzeuge(BelegDruckModellFabrik.Erzeuge(beleg, kunde, entwurf, profilService.LogoLaden(entwurf)));
    }

    [RelayCommand]
    private Task SpeichernAsync() => SicherAsync(async () =>
    {
        // Only a failed check shows the list of marked fields; a successful save shows nothing.
        if (!await UebernehmenAsync())
            Dialoge.Hinweisliste("Eingaben prüfen", "Bitte korrigieren Sie die rot markierten Angaben:", Fehler.Alle);
    });

    [RelayCommand]
    private void LogoWaehlen() => Sicher(() =>
    {
        // A cancelled dialog leaves LogoPfad unchanged. Otherwise LogoPfad gets the path returned
        // by LogoImportieren, not the picked file, and the change marks the form as edited.
        if (Dialoge.DateiOeffnen("Logo wählen", "Bilder (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg") is { } datei)
            LogoPfad = profilService.LogoImportieren(datei);
    });
}
