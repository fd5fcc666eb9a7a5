/*
 * Reads a price reduction as an amount or a percentage of the invoice total, previewing the
 * remaining open amount while the user types. On OK it checks the amount, its limit and the reason
 * in that order, then hands back a PreisnachlassEingabe through Ergebnis.
 */
using System.Globalization;
using System.Windows;
using Gewerbe.Core.Allgemein;
using Gewerbe.App.Infrastruktur;

namespace Gewerbe.App.Fenster;

public partial class PreisnachlassFenster : Window
{
    private readonly decimal _rechnungsbetrag;
    private readonly decimal _offen;
    /// <summary>
    /// Set only when OK passes every check; callers read it after ShowDialog returns true.
    /// </summary>
    public PreisnachlassEingabe? Ergebnis { get; private set; }

    public PreisnachlassFenster(string belegNummer, decimal rechnungsbetrag, decimal offen)
    {
        InitializeComponent();
        _rechnungsbetrag = rechnungsbetrag;
        _offen = offen;
        Ueberschrift.Text = "Preisnachlass zu " + belegNummer;
        Vorschau.Text = "Rechnungsbetrag " + Geld.Format(rechnungsbetrag) + " · noch offen " + Geld.Format(offen);
        Loaded += (_, _) => Betrag.Focus();
    }

    /// <summary>Eingabe als Betrag („50,00“) oder Prozent („2,5 %“) – Prozent bezieht sich
    /// auf den Rechnungsbetrag.</summary>
    private decimal? Lese()
    {
        // The euro sign is removed wherever it appears, and percent only counts as a trailing
        // sign. Example: invoice total 240 and "2,5 %" gives 240 × 2,5 / 100 = 6; "50 €" gives 50;
        // zero, negative or unparsable input gives null.
        var roh = Betrag.Text.Replace("€", "").Trim();
        var alsProzent = roh.EndsWith('%');
        if (alsProzent)
            roh = roh.TrimEnd('%').Trim();
        if (!decimal.TryParse(roh, NumberStyles.Number, Geld.De, out var wert) || wert <= 0)
            return null;
        return Geld.Runden(alsProzent ? _rechnungsbetrag * wert / 100 : wert);
    }

    private void Betrag_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        var nachlass = Lese();
        // Invalid input falls back to the opening line; the remainder may show as negative here,
        // because the limit is only checked on OK.
        Vorschau.Text = nachlass is null
            ? "Rechnungsbetrag " + Geld.Format(_rechnungsbetrag) + " · noch offen " + Geld.Format(_offen)
            : "Nachlass " + Geld.Format(nachlass.Value) + " · danach noch offen " + Geld.Format(_offen - nachlass.Value);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var nachlass = Lese();
        if (nachlass is null)
        {
            ZeigeFehler("Bitte einen Betrag (z. B. 50,00) oder einen Prozentsatz (z. B. 10 %) eingeben.");
            return;
        }
        // A reduction equal to the open amount passes, so it may clear the balance entirely.
        if (nachlass > _offen)
        {
            ZeigeFehler("Der Nachlass darf höchstens den offenen Betrag von " + Geld.Format(_offen) + " erreichen.");
            return;
        }
        if (string.IsNullOrWhiteSpace(Grund.Text))
        {
            ZeigeFehler("Bitte den Grund angeben – er steht auf der Rechnungskorrektur.");
            return;
        }
        Ergebnis = new PreisnachlassEingabe(nachlass.Value, Grund.Text.Trim());
        // Setting DialogResult closes the dialog, so Ergebnis must be assigned first.
        DialogResult = true;
    }

    private void ZeigeFehler(string text)
    {
        // There is a single error line; each message replaces the previous one.
        Fehlertext.Text = text;
        Fehlertext.Visibility = Visibility.Visible;
    }
}
