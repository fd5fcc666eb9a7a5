/*
 * Turns an e-invoice check result into a report window with a status icon and colours, a subtitle,
 * an explanation, one card per message, and a plain-text copy of the same report. Everything is
 * built once in the constructor from ERechnungPruefung; the copy button only reuses the stored
 * text. The cards show each message's Klartext, while the copied text prefers Regeltext and falls
 * back to Text.
 */
using System.Text;
using System.Windows;
using System.Windows.Media;
using Gewerbe.App.Infrastruktur;
using Gewerbe.App.Oberflaeche;
using Gewerbe.Core.Finanzen;

namespace Gewerbe.App.Fenster;

/// <summary>
/// Prüfbericht für empfangene E-Rechnungen – das Prüfergebnis als lesbare Übersicht.
/// </summary>
public partial class PruefberichtFenster : Window
{
    private readonly string _bericht;

    public PruefberichtFenster(ERechnungPruefung pruefung, string datei)
    {
        InitializeComponent();
        // Accepted with warnings gives Warnung, accepted without warnings gives Erfolg, and not
        // accepted gives Fehler.
        var status = pruefung is null ? StatusArt.Erfolg
            : pruefung.Angenommen ? (pruefung.Warnungen > 0 ? StatusArt.Warnung : StatusArt.Erfolg)
            : StatusArt.Fehler;
        // The glyph follows acceptance alone, while the colours follow the status: false yields
        // the foreground brush and true the background brush, a pairing reused for the message
        // badges.
        Symbol.Text = pruefung.Angenommen ? "\uE930" : "\uEA39";
        Symbol.Foreground = StatusPinselKonverter.Pinsel(status, false);
        Symbolgrund.Background = StatusPinselKonverter.Pinsel(status, true);
        Titel.Text = pruefung.Zusammenfassung;
        // Null or blank parts drop out before joining; with scenario "–" and no rules, the
        // subtitle is just the file name.
        Untertitel.Text = string.Join(" · ", new[]
        {
            datei,
            pruefung.Szenario != "–" ? "Prüfszenario: " + pruefung.Szenario : null,
            pruefung.Regelwerk != null && pruefung.Regelwerk.Length > 0 ? "Regeln: " + pruefung.Regelwerk + " (KoSIT)" : null,
        }.Where(t => !string.IsNullOrWhiteSpace(t)));
        // The XRechnung wording is added only when the scenario name contains "XRechnung", and the
        // warnings note only for accepted invoices that have warnings.
        Erklaerung.Text = pruefung.Angenommen
            ? "Die E-Rechnung entspricht der europäischen Norm EN 16931" +
              (pruefung.Szenario.Contains("XRechnung") ? " und den Regeln der XRechnung." : ".") +
              (pruefung.Warnungen > 0
                  ? " Warnungen sind Empfehlungen und machen die Rechnung nicht ungültig."
                  : "")
            : "Die E-Rechnung erfüllt die Formatvorgaben nicht. Als Beleg bleibt sie nutzbar, aber sie ist keine " +
              "ordnungsgemäße E-Rechnung. Fordern Sie beim Lieferanten eine korrigierte Rechnung an – " +
              "„Bericht kopieren“ liefert den Text für Ihre E-Mail.";

        var zeilen = pruefung.Meldungen.Select(m =>
        {
            // Any level other than Fehler or Warnung shows as "Hinweis" in neutral colours; a
            // missing Ort becomes an empty string.
            var stufe = m.Stufe == PruefStufe.Fehler ? StatusArt.Fehler
                : m.Stufe == PruefStufe.Warnung ? StatusArt.Warnung : StatusArt.Neutral;
            return new Zeile(
                m.Stufe == PruefStufe.Fehler ? "Fehler" : m.Stufe == PruefStufe.Warnung ? "Warnung" : "Hinweis",
                m.Code,
                m.Klartext,
                m.Ort ?? "",
                StatusPinselKonverter.Pinsel(stufe, false),
                StatusPinselKonverter.Pinsel(stufe, true));
        }).ToList();
        Meldungen.ItemsSource = zeilen;
        // Exactly one of the message list and the "Keine Meldungen." line is visible.
        Meldungsbereich.Visibility = zeilen.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        KeineMeldungen.Visibility = zeilen.Count > 0 ? Visibility.Collapsed : Visibility.Visible;

        var bericht = new StringBuilder();
        bericht.AppendLine($"Prüfbericht E-Rechnung: {datei}");
        bericht.AppendLine($"Ergebnis: {pruefung.Zusammenfassung}");
        // Same condition as the subtitle: the scenario line, which also names the rules, is
        // written only when the scenario is not "–".
        if (pruefung.Szenario != "–")
        {
            bericht.AppendLine(
                $"Prüfszenario: {pruefung.Szenario} – Regeln: {pruefung.Regelwerk} (Prüfkonfiguration der KoSIT)");
        }
        bericht.AppendLine();
        foreach (var m in pruefung.Meldungen)
        {
            // Writes one line per message as "[Code] Stufe: text", followed by an indented
            // Fundstelle line only when Ort is non-empty.
            bericht.AppendLine($"[{m.Code}] {(m.Stufe == PruefStufe.Fehler ? "Fehler" : m.Stufe == PruefStufe.Warnung ? "Warnung" : "Hinweis")}: {m.Regeltext ?? m.Text}");
            if (m.Ort is { Length: > 0 })
                bericht.AppendLine($"    Fundstelle: {m.Ort}");
        }
        _bericht = bericht.ToString();
    }

    private void Kopieren_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The clipboard can refuse access while another process holds it; the error then goes
            // to the label instead of a dialog.
            System.Windows.Clipboard.SetText(_bericht);
            Kopiert.Text = "In die Zwischenablage kopiert.";
        }
        catch (Exception ex)
        {
            Kopiert.Text = "Kopieren nicht möglich: " + ex.Message;
        }
    }

    /// <summary>Eine Meldung des Prüfers – fertig aufbereitet für die Darstellung.</summary>
    private sealed record Zeile(
        string Stufe,
        string Code, string Text, string Ort, Brush Farbe, Brush Grund);
}
