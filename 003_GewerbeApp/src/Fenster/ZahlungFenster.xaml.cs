/*
 * Collects one payment for a document: date, amount, payment type and note, prefilled with the
 * given date, the suggested amount and bank transfer. Ok_Click validates the input, fills Ergebnis
 * and closes with a true dialog result; invalid input shows an error and keeps the dialog open.
 */
using System.Globalization;
using Gewerbe.App.Infrastruktur;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.App.Fenster;

public partial class ZahlungFenster : System.Windows.Window
{
    /// <summary>
    /// Stays null unless the dialog is confirmed with valid input.
    /// </summary>
    public ZahlungsEingabe? Ergebnis { get; private set; }

    public ZahlungFenster(string belegNummer, decimal vorschlag, DateOnly heute)
    {
        InitializeComponent();
        Ueberschrift.Text = "Zahlung zu " + belegNummer;
        Datum.SelectedDate = heute.ToDateTime(TimeOnly.MinValue);
        Betrag.Text = Geld.FormatOhneWaehrung(vorschlag);
        Art.ItemsSource = Anzeige.Zahlungsarten;
        Art.SelectedValue = Zahlungsart.Ueberweisung;
        // Selecting the whole amount lets the user overwrite the suggestion by just typing.
        Loaded += (_, _) => { Betrag.Focus(); Betrag.SelectAll(); };
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (Datum.SelectedDate is not { } am) { ZeigeFehler("Bitte ein Zahlungsdatum wählen."); return; }
        var betragText = Betrag.Text.Replace("€", "").Trim();
        // Parsed in the Geld.De format, so 1.234,56 becomes 1234.56 once the euro sign is
        // stripped; zero is rejected while negative amounts pass.
        if (!decimal.TryParse(betragText, NumberStyles.Number, Geld.De, out var betrag) || betrag == 0)
        { ZeigeFehler("Bitte einen gültigen Betrag eingeben, z. B. 1.234,56."); return; }
        // SelectedValue holds the Wert of the chosen Zahlungsarten entry and is cast directly.
        Ergebnis = new ZahlungsEingabe(DateOnly.FromDateTime(am), betrag, (Zahlungsart)Art.SelectedValue, Notiz.Text);
        DialogResult = true;
    }

    private void ZeigeFehler(string text)
    {
        Fehlertext.Text = text;
        Fehlertext.Visibility = System.Windows.Visibility.Visible;
    }
}
