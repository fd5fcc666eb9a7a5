/*
 * Renders a receipt's pages and overlays a coloured box wherever a value from the form was found
 * in its text, then reports clicks on those boxes back to the form. ZeigeAsync loads the content
 * through the caller's delegate, renders it, and hands off to Markiere, which searches the text on
 * a worker thread and fills each page's markings and the legend. Two counters, _version for
 * loading and _markierung for marking, let a newer call discard the result of an older one that is
 * still awaiting. Leeren bumps _version, so an unfinished load is dropped. Clicks are resolved by
 * WerteAn, and a chosen value leaves through the Uebernehmen event.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gewerbe.App.Fenster;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Finanzen;
using Gewerbe.Data.Dienste;
using Serilog;

namespace Gewerbe.App.Oberflaeche;

/// <summary>
/// Vorschau für die Datei eines Belegs.
///
/// Das Bild wird gerendert, und jeder erkannte Wert — Lieferant, Rechnungsnummer, Datum, Betrag,
/// USt, Fälligkeit, Kategorie — wird an der Stelle, an der er im Text des Belegs steht, farbig
/// markiert. Ein Klick auf eine Stelle kann den Wert dort ins Formular übernehmen.
///
/// Bild und Markierungen werden getrennt berechnet und einzeln verworfen, wenn inzwischen eine
/// andere Datei gezeigt wird.
/// </summary>
public sealed partial class BelegVorschauModell : ObservableObject
{
    private readonly IDialogService _dialoge;

    /// <summary>DPI des gerenderten Bildes.</summary>
    private const double Dpi = 144;

    /// <summary>Höchstens so viele Seiten werden gerendert.</summary>
    private const int MaxSeiten = 10;

    /// <summary>DIP um jede Markierung, damit das letzte Zeichen darin ist.</summary>
    private const double Luft = 2;

    /// <summary>
    /// Set only after rendering finished for the current version. MarkiereAsync and WerteAn treat
    /// null as nothing to mark or click.
    /// </summary>
    private BelegAnsicht? _ansicht;
    private BelegWerte _werte;
    /// <summary>
    /// Incremented by each ZeigeAsync and Leeren; every await compares its captured copy against
    /// it, so only the latest load may change state.
    /// </summary>
    private int _version;
    private int _markierung;

    [ObservableProperty]
    private bool _sichtbar;

    [ObservableProperty]
    private bool _laedt;

    [ObservableProperty]
    private string _dateiname;

    [ObservableProperty]
    private string? _meldung;

    [ObservableProperty]
    private string _hinweis;

    [ObservableProperty]
    private IReadOnlyList<VorschauSeite> _seiten;

    [ObservableProperty]
    private IReadOnlyList<FeldLegende> _legende;

    /// <summary>Welches Feld gerade im Formular ausgewählt ist; markiert dessen Fläche besonders.</summary>
    [ObservableProperty]
    private BelegFeld? _aktivesFeld;

    [ObservableProperty]
    private bool _ganzeSeite;

    [ObservableProperty]
    private bool _kannUebernehmen;

    /// <summary>
    /// Every field passed to Farbe, Randfarbe or Fuellung needs an entry here, or the dictionary
    /// lookup throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<BelegFeld, Color> Farben = new()
    {
        [BelegFeld.Lieferant] = Color.FromRgb(106, 76, 226),
        [BelegFeld.Rechnungsnummer] = Color.FromRgb(238, 127, 172),
        [BelegFeld.Datum] = Color.FromRgb(37, 125, 224),
        [BelegFeld.Betrag] = Color.FromRgb(0, 138, 23),
        [BelegFeld.Ust] = Color.FromRgb(242, 166, 0),
        [BelegFeld.Faelligkeit] = Color.FromRgb(244, 114, 48),
        [BelegFeld.Kategorie] = Color.FromRgb(0, 184, 148),
    };

    /// <summary>
    /// Three brush sets are built from each colour: opaque text colour, an opaque border darkened
    /// to 70%, and a fill with alpha 80 of 255. For Betrag (0,138,23) the border becomes (0,96,16),
    /// because the byte cast truncates 96.6 and 16.1.
    /// </summary>
    private static readonly Dictionary<BelegFeld, Brush> Pinsel = Farben
        .ToDictionary(f => f.Key, f => (Brush)Eingefroren(f.Value, 255));
    private static readonly Dictionary<BelegFeld, Brush> Raender = Farben
        .ToDictionary(f => f.Key, f => (Brush)Eingefroren(f.Value, 255, 0.7));
    private static readonly Dictionary<BelegFeld, Brush> Flaechen = Farben
        .ToDictionary(f => f.Key, f => (Brush)Eingefroren(f.Value, 80));

    private static SolidColorBrush Eingefroren(Color c, byte alpha, double helligkeit = 1)
    {
        var b = new SolidColorBrush(Color.FromArgb(alpha,
            (byte)(c.R * helligkeit), (byte)(c.G * helligkeit), (byte)(c.B * helligkeit)));
        // Frozen brushes are immutable and usable from any thread, which these static brushes
        // shared by all instances need.
        b.Freeze();
        return b;
    }

    public static Brush Farbe(BelegFeld feld) => Pinsel[feld];
    public static Brush Randfarbe(BelegFeld feld) => Raender[feld];
    public static Brush Fuellung(BelegFeld feld) => Flaechen[feld];

    public static string Name(BelegFeld feld) => feld switch
    {
        BelegFeld.Lieferant => "Lieferant",
        BelegFeld.Rechnungsnummer => "Rechnungsnummer",
        BelegFeld.Datum => "Belegdatum",
        BelegFeld.Betrag => "Betrag",
        BelegFeld.Ust => "USt",
        BelegFeld.Faelligkeit => "Fällig am",
        BelegFeld.Kategorie => "Kategorie",
        _ => feld.ToString(),
    };

    public BelegVorschauModell(IDialogService dialoge)
    {
        _dialoge = dialoge;
        // All seven values are null, so Gesucht yields no field until real values arrive.
        _werte = new BelegWerte(null, null, null, null, null, null, null);
        _dateiname = "";
        _hinweis = "";
        _seiten = [];
        _legende = [];
        _ganzeSeite = true;
        _kannUebernehmen = true;
    }

    /// <summary>Was gerade gezeigt wird, damit mehrfaches Öffnen nichts neu lädt.</summary>
    public object? Quelle { get; private set; }

    /// <summary>Jemand hat auf eine markierte Stelle geklickt.</summary>
    public event EventHandler<VorschauUebernahme>? Uebernehmen;

    /// <summary>Zeigt die Vorschau gerade das, was gemeint ist?</summary>
    public bool Zeigt(object? quelle)
        => Quelle is string a
            ? quelle is string b && string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
            : Quelle is not null && Quelle.Equals(quelle);

    /// <summary>
    /// Lädt den Inhalt und rendert das Bild — für PDF wie für Bilddateien.
    ///
    /// Die Markierungen setzt danach <see cref="Markiere"/>; solange ist die Vorschau schon da.
    /// </summary>
    public async Task ZeigeAsync(object quelle, Func<Task<BelegAnsicht>> laden, BelegWerte werte)
    {
        // The version is taken before the first await, and all state is reset synchronously, so
        // the previous file's pages vanish at once.
        var version = ++_version;
        Quelle = quelle;
        _werte = werte;
        _ansicht = null;
        Dateiname = quelle is string datei ? Path.GetFileName(datei) : "";
        Seiten = [];
        Legende = [];
        Hinweis = "";
        Meldung = null;
        Laedt = true;
        Sichtbar = true;

        try
        {
            var ansicht = await laden();
            // A newer ZeigeAsync or Leeren ran while loading. Return without touching state; the
            // finally block then leaves Laedt to that newer call.
            if (version != _version) return;

            Dateiname = ansicht.Dateiname;

            if (!ansicht.HatSeiten)
            {
                Meldung = "Für diese Datei gibt es keine Vorschau.";
                return;
            }

            // PDFs are rendered at 144 DPI, with at most ten pages; any other file becomes a
            // single page.
            IReadOnlyList<PdfSeite> seiten = ansicht.IstPdf
                ? await PdfRenderer.RendereAsync(ansicht.Inhalt, Dpi, MaxSeiten, false)
                : [await PdfRenderer.BildAsync(ansicht.Inhalt, 2400u)];

            if (version != _version) return;

            // The view is stored only after the second version check, so marking never uses the
            // content of a superseded file.
            _ansicht = ansicht;
            Seiten = seiten.Select((s, i) => new VorschauSeite(i, s.Bild, s.BreiteDip, s.HoeheDip)).ToList();
            Markiere(_werte);
        }
        catch (Exception ex)
        {
            // Errors from a superseded load are dropped silently. A GeschaeftsregelException shows
            // its own message; anything else shows a generic text pointing to the external window.
            if (version != _version) return;
            Log.Warning(ex, "Belegvorschau fehlgeschlagen");
            Meldung = ex is GeschaeftsregelException
                ? ex.Message
                : "Die Vorschau konnte nicht angezeigt werden. Bitte „In eigenem Fenster öffnen“ verwenden.";
        }
        finally
        {
            if (version == _version) Laedt = false;
        }
    }

    /// <summary>
    /// Markiert die Werte neu, etwa wenn sie im Formular geändert wurden; eine ältere, noch
    /// laufende Markierung wird verworfen.
    /// </summary>
    public void Markiere(BelegWerte werte) => _ = MarkiereAsync(werte);

    private async Task MarkiereAsync(BelegWerte werte)
    {
        // Values are stored even when nothing is rendered yet, so the Markiere call at the end of
        // ZeigeAsync uses the latest form values.
        _werte = werte;
        var ansicht = _ansicht;
        if (ansicht is null || Seiten.Count == 0) return;

        // Eine neue Erkennung schlägt die alte — wer sich durch die Belege bewegt, lädt sie so schnell,
        // wie er aufs Formular tippt, und man will nicht auf den letzten Pfeilklick warten.
        var markierung = ++_markierung;
        var text = ansicht.Text;
        IReadOnlyList<Fundstelle> funde = Array.Empty<Fundstelle>();

        // Without position data there is nothing to place, so the search is skipped. A failing
        // search is logged and treated as no findings.
        if (text.HatLage)
        {
            try
            {
                funde = await Task.Run(() => BelegTextAnalyse.Fundstellen(text.Text, werte));
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Markierungen in der Belegvorschau fehlgeschlagen");
            }
        }

        // Discard if a newer marking started meanwhile or another file (or none, after Leeren) is
        // now shown.
        if (markierung != _markierung || !ReferenceEquals(_ansicht, ansicht)) return;

        // One list per rendered page. Findings on pages beyond the rendered ones are skipped by
        // TryGetValue.
        var proSeite = Seiten.ToDictionary(s => s.Index, _ => new List<VorschauMarkierung>());
        foreach (var fund in funde)
        {
            var fundText = text.Text.Substring(fund.Start, fund.Laenge);
            foreach (var bereich in text.Bereiche(fund.Start, fund.Laenge))
            {
                if (!proSeite.TryGetValue(bereich.Seite, out var list)) continue;
                // Indexing by page number works because each VorschauSeite's Index equals its list
                // position.
                var seite = Seiten[bereich.Seite];
                // Region coordinates are fractions of the page, scaled to DIP and widened by Luft
                // on every side. For a 600 DIP page with Links 0.1 and Rechts 0.3: x = 60 − 2 =
                // 58, width = 120 + 4 = 124.
                list.Add(new VorschauMarkierung(fund.Feld, fundText,
                    bereich.Links * seite.Breite - Luft, bereich.Oben * seite.Hoehe - Luft,
                    (bereich.Rechts - bereich.Links) * seite.Breite + Luft * 2,
                    (bereich.Unten - bereich.Oben) * seite.Hoehe + Luft * 2)
                {
                    Aktiv = fund.Feld == AktivesFeld,
                });
            }
        }

        // Whole lists are replaced, so markings from the previous run disappear even on pages with
        // no new findings.
        foreach (var seite in Seiten) seite.Markierungen = proSeite[seite.Index];

        var gefunden = funde.Select(f => f.Feld).ToHashSet();
        // The legend lists every field that has a value, flagged as found or not. UstSatz and
        // Kategorie appear only when found.
        Legende = Gesucht(werte)
            .Where(f => f is not (BelegFeld.Ust or BelegFeld.Kategorie) || gefunden.Contains(f))
            .Select(f => new FeldLegende(f, Name(f), Farbe(f), gefunden.Contains(f)))
            .ToList();
        // First match wins: no recognised text, then no position data, then the click hint, but
        // only when taking values over is enabled.
        Hinweis = text.Text.Trim().Length == 0
            ? "Auf diesem Beleg wurde kein Text erkannt – bitte die Angaben von Hand eintragen."
            : !text.HatLage
                ? "Für diesen Beleg sind keine Markierungen möglich."
                : KannUebernehmen
                    ? "Fehlt etwas oder stimmt nicht? Auf den Wert im Beleg klicken und übernehmen."
                    : "";
    }

    /// <summary>Die Felder, die im Formular einen Wert haben, in der Reihenfolge des Belegs.</summary>
    private static IEnumerable<BelegFeld> Gesucht(BelegWerte w)
    {
        if (!string.IsNullOrWhiteSpace(w.Lieferant)) yield return BelegFeld.Lieferant;
        if (!string.IsNullOrWhiteSpace(w.Rechnungsnummer)) yield return BelegFeld.Rechnungsnummer;
        if (w.Datum is not null) yield return BelegFeld.Datum;
        // An amount of zero counts as no value, like an empty text.
        if (w.Betrag is { } betrag && betrag != 0) yield return BelegFeld.Betrag;
        if (w.UstSatz is not null) yield return BelegFeld.Ust;
        if (w.FaelligAm is not null) yield return BelegFeld.Faelligkeit;
        // The category "sonstige" is treated like an empty one and is not searched.
        if (!string.IsNullOrEmpty(w.Kategorie) && w.Kategorie != "sonstige") yield return BelegFeld.Kategorie;
    }

    /// <summary>Was an einer Stelle des gerenderten Bildes steht, als Werte, die sich übernehmen lassen.</summary>
    public Stellenwerte? WerteAn(int seite, double x, double y)
    {
        // Without a view or position data there is nothing to hit. Otherwise the word at the point
        // is looked up, and values are parsed from that word's start offset in the text.
        var text = _ansicht?.Text;
        if (text is null || !text.HatLage) return null;

        var wort = text.WortAn(seite, x, y);
        return wort is null ? null : BelegTextAnalyse.WerteAn(text.Text, wort.Value.Start);
    }

    /// <summary>Was an einer Stelle steht, wird für das jeweilige Feld übernommen.</summary>
    public void Uebernimm(BelegFeld feld, object? wert)
        => Uebernehmen?.Invoke(this, new VorschauUebernahme(feld, wert));

    public void Leeren()
    {
        // Bumping the version makes any unfinished ZeigeAsync drop its result. An unfinished
        // marking fails its view check, because _ansicht is now null.
        _version++;
        _ansicht = null;
        Quelle = null;
        Sichtbar = false;
        Laedt = false;
        Seiten = [];
        Legende = [];
        Meldung = null;
        Hinweis = "";
        AktivesFeld = null;
    }

    [RelayCommand]
    private void Schliessen() => Leeren();

    [RelayCommand]
    private void Fenster()
    {
        // PDFs open in the app's own viewer. Executable files are refused with a notice. Any other
        // file is written to a temporary file and opened externally.
        if (_ansicht is not { } ansicht) return;

        if (ansicht.IstPdf)
            _dialoge.PdfAnzeigen(ansicht.Inhalt, ansicht.Dateiname, ansicht.ArchivPfad);
        else if (Dateitypen.IstAusfuehrbar(ansicht.Dateiname))
            _dialoge.Hinweis("Extern öffnen", Dateitypen.Gesperrt(ansicht.Dateiname));
        else
            Extern.Datei(Temporaer.Datei(ansicht.Dateiname, ansicht.Inhalt), true);
    }

    /// <summary>
    /// Existing markings are only re-flagged, not recomputed; markings created later take their
    /// flag from AktivesFeld when built.
    /// </summary>
    partial void OnAktivesFeldChanged(BelegFeld? value)
    {
        foreach (var seite in Seiten)
            foreach (var m in seite.Markierungen)
                m.Aktiv = m.Feld == value;
    }
}
