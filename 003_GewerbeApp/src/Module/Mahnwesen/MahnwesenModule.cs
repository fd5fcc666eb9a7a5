/*
 * Lists overdue invoices as selectable rows next to the reminders already created, and drives
 * creating, viewing and e-mailing reminders and opening invoices. LadenAsync fetches the
 * suggestions and the created list from MahnService, wraps each suggestion in a VorschlagZeile and
 * builds a summary line. Each command passes its work to SicherAsync. Both creating commands
 * reload before showing the PDF, so the lists already contain the new reminders. Batch creation
 * takes the rows that are both ticked and due, together with the interest and fee switches.
 */
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Module.Belege;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.Data.Dienste;

namespace Gewerbe.App.Module.Mahnwesen;

/// <summary>Eine Zeile der Vorschlagsliste – eine überfällige Rechnung.</summary>
public sealed partial class VorschlagZeile : ObservableObject
{
    /// <summary>
    /// Rows that are due start out ticked, so the batch preselects exactly the invoices to remind
    /// now.
    /// </summary>
    public VorschlagZeile(MahnVorschlag v) { Vorschlag = v; _gewaehlt = v.Faellig; }
    public MahnVorschlag Vorschlag { get; }
    public string Nummer => Vorschlag.Nummer;
    public string Kunde => Vorschlag.Kunde;
    public DateOnly FaelligAm => Vorschlag.FaelligAm;
    public string Ueberfaellig => $"{Vorschlag.TageUeberfaellig} Tage";
    public decimal Offen => Vorschlag.Offen;
    /// <summary>
    /// A negative level means no reminder has been sent yet, which shows as a dash.
    /// </summary>
    public string Bisher => Vorschlag.BisherigeStufe >= 0 ? Gewerbe.Core.Belege.Mahnwesen.Bezeichnung(Vorschlag.BisherigeStufe) : "–";
    /// <summary>
    /// Stays empty for rows that are not due, because no next level applies yet.
    /// </summary>
    public string Naechste => Vorschlag.Faellig ? Gewerbe.Core.Belege.Mahnwesen.Bezeichnung(Vorschlag.NaechsteStufe) : "";
    public string Hinweis => Vorschlag.Hinweis;
    public string StatusText => Vorschlag.Faellig ? "Mahnen" : "Abwarten";
    /// <summary>
    /// Due rows get the error style so they stand out from rows that can wait.
    /// </summary>
    public StatusArt StatusArt => Vorschlag.Faellig ? StatusArt.Fehler : StatusArt.Neutral;

    [ObservableProperty] private bool _gewaehlt;
}

/// <summary>Das Mahnwesen – Stapel, Ablage, Begleitmail je Mahnung. Der Kern liegt
/// in <see cref="MahnService"/>; hier sind nur Auswahl und Oberfläche.</summary>
public sealed partial class MahnwesenViewModel : SeiteViewModel
{
    private readonly MahnService _mahnungen;
    private readonly VersandService _versand;
    private readonly Infrastruktur.EmailVersand _email;
    private readonly BelegAktionen _belegAktionen;
    private readonly Benachrichtigung _info;

    [ObservableProperty] private IReadOnlyList<VorschlagZeile> _vorschlaege = [];
    [ObservableProperty] private IReadOnlyList<MahnungListenEintrag> _erstellt = [];
    [ObservableProperty] private MahnungListenEintrag? _ausgewaehlteMahnung;
    [ObservableProperty] private bool _mitZinsen = true;
    [ObservableProperty] private bool _mitPauschale = true;
    [ObservableProperty] private string _zusammenfassung = "";

    public MahnwesenViewModel(IDialogService dialoge, MahnService mahnungen, VersandService versand,
        Infrastruktur.EmailVersand email, BelegAktionen belegAktionen, Benachrichtigung info) : base(dialoge)
    { _mahnungen = mahnungen; _versand = versand; _email = email; _belegAktionen = belegAktionen; _info = info; }

    public override string Titel => "Mahnwesen";

    public override async Task LadenAsync()
    {
        var v = await _mahnungen.VorschlaegeAsync();
        Vorschlaege = v.Select(x => new VorschlagZeile(x)).ToList();
        Erstellt = await _mahnungen.ListeAsync();

        // The open total sums every overdue row, due or not. For example, 3 rows with 2 due read
        // "3 überfällige Rechnungen · … offen · 2 jetzt zu mahnen".
        var faellig = Vorschlaege.Where(x => x.Vorschlag.Faellig).ToList();
        Zusammenfassung = Vorschlaege.Count == 0
            ? "Keine überfälligen Rechnungen"
            : $"{Vorschlaege.Count} überfällige Rechnungen · {Geld.Format(Vorschlaege.Sum(x => x.Offen))} offen · {faellig.Count} jetzt zu mahnen";
    }

    [RelayCommand]
    private Task EinzelnAsync(VorschlagZeile? zeile) => SicherAsync(async () =>
    {
        if (zeile is null) return;
        // If the dialog yields no id, the command ends without reloading or showing a PDF.
        if (Dialoge.Mahnung(_mahnungen, zeile.Vorschlag.RechnungId) is not { } id) return;

        // Reloading first moves the invoice's new reminder into the created list before the PDF
        // opens.
        await LadenAsync();
        _info.Zeige("Mahnung erstellt und archiviert");

        var (pdf, dateiname, titel) = await _mahnungen.PdfAsync(id);
        Dialoge.PdfAnzeigen(pdf, dateiname, titel);
    });

    [RelayCommand]
    private Task StapelAsync() => SicherAsync(async () =>
    {
        // A ticked row that is not due is ignored, so unticking is the only way to leave a due
        // invoice out.
        var auswahl = Vorschlaege.Where(v => v.Gewaehlt && v.Vorschlag.Faellig).ToList();
        if (auswahl.Count == 0)
        {
            Dialoge.Hinweis("Nichts ausgewählt", "Bitte wählen Sie die Rechnungen aus, die jetzt gemahnt werden sollen.");
            return;
        }

        var zeilen = auswahl.Select(v => $"{v.Naechste} zu {v.Nummer} – {v.Kunde} ({Geld.Format(v.Offen)})").ToList();
        // With interest off and the fee on, this reads "ohne Zinsen und 40-€-Pauschale (…)".
        var zusatz = (MitZinsen ? "mit Verzugszinsen" : "ohne Zinsen")
                   + (MitPauschale ? " und 40-€-Pauschale (nur Unternehmer, ab Verzug)" : "");
        if (!Dialoge.BestaetigenMitListe("Mahnungen erstellen?",
                $"Folgende Mahnungen werden erstellt, nummeriert und archiviert ({zusatz}):", zeilen, "Erstellen", "Abbrechen"))
            return;

        // All chosen invoices go in one call, which returns the new ids and a single combined PDF.
        var (ids, pdf) = await _mahnungen.StapelErstellenAsync(
            [.. auswahl.Select(v => v.Vorschlag.RechnungId)], MitZinsen, MitPauschale);

        await LadenAsync();
        _info.Zeige($"{ids.Count} Mahnungen erstellt");
        // The file name carries today's date, and no title is passed because the PDF holds several
        // reminders.
        Dialoge.PdfAnzeigen(pdf, $"Mahnungen_{DateTime.Today:yyyy-MM-dd}.pdf", null);
    });

    [RelayCommand]
    private Task AnzeigenAsync(MahnungListenEintrag? m) => SicherAsync(async () =>
    {
        if (m is null) return;
        var (pdf, dateiname, titel) = await _mahnungen.PdfAsync(m.Id);
        Dialoge.PdfAnzeigen(pdf, dateiname, titel);
    });

    [RelayCommand]
    private Task SendenAsync(MahnungListenEintrag? m) => SicherAsync(async () =>
    {
        if (m is null) return;
        var entwurf = await _versand.MahnungAsync(m.Id);
        // A null result from sending shows no notification.
        if (await _email.VersendenAsync(entwurf, m.Id) is { } methode)
            _info.Zeige(Infrastruktur.EmailVersand.Meldung(methode, entwurf.An));
    });

    [RelayCommand]
    private Task RechnungOeffnenAsync(Guid rechnungId) => SicherAsync(() => _belegAktionen.OeffnenAsync(rechnungId));

    [RelayCommand]
    private Task VorschlagRechnungOeffnenAsync(VorschlagZeile? v)
        => v is null ? Task.CompletedTask : SicherAsync(() => _belegAktionen.OeffnenAsync(v.Vorschlag.RechnungId));
}
