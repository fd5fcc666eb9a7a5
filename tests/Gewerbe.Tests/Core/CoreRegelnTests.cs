/*
 * Each test checks one Gewerbe.Core rule on its own inputs: continuing an invoice number series,
 * ending the trial licence, splitting a DATEV payment by tax rate, rejecting an over-long booking
 * text, importing customers from the spreadsheet template, and reading a receipt that has no total
 * keyword. No test shares state with another.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Lizenzierung;

namespace Gewerbe.Tests.Core;

public class CoreRegelnTests
{
    [Fact]
    public void Nummernstart_folgt_auf_die_letzte_Rechnung_und_lehnt_ein_kuenftiges_Jahr_ab()
    {
        // A last number of 0042 in 2025 gives 0043 next, with the prefix, year and four-digit
        // width kept. A last number from 2027 is rejected because the reference date is in 2025.
        var start = Rechnungsnummernstart.Ableiten("RE-2025-0042", true, new DateOnly(2025, 6, 1));
        Assert.Equal("RE-2025-0043", start.Naechste);
        Assert.Equal(42, start.LetzteNummer);
        Assert.Throws<GeschaeftsregelException>(() => Rechnungsnummernstart.Ableiten("RE-2027-0001", true, new DateOnly(2025, 6, 1)));
    }

    [Fact]
    public void Test_endet_nach_sieben_Tagen_im_Nur_Lesen()
    {
        var beginn = new DateOnly(2025, 3, 1);
        // The trial starts on 1 March. On 7 March it is still in the trial state, and on 8 March
        // it is read-only, so the seventh day, counting the start day, is the last trial day.
        Assert.Equal(Lizenzzustand.Test, Lizenzregeln.Ermittle(null, beginn, new DateOnly(2025, 3, 7)).Zustand);
        Assert.True(Lizenzregeln.Ermittle(null, beginn, new DateOnly(2025, 3, 8)).NurLesen);
    }

    [Fact]
    public void Datev_teilt_eine_Zahlung_nach_Steuersaetzen()
    {
        // Each share times the amount gives back one gross part: 226 × 119/226 = 119 and 226 ×
        // 107/226 = 107. The export must produce these as two lines on the same account.
        var zahlung = new DatevZahlung(new DateOnly(2025, 5, 2), 226m, "RE-2025-0001", "Muster GmbH", false, false,
            [(19m, 119m / 226m), (7m, 107m / 226m)]);
        var zeilen = DatevExport.Buchungen(2025, [zahlung], [], false, Kontenrahmen.Skr03);
        Assert.Equal([119m, 107m], zeilen.Select(z => z.Umsatz));
        Assert.All(zeilen, z => Assert.Equal(1200, z.Konto));
    }

    [Fact]
    public void Buchung_mit_zu_langem_Infotext_bleibt_unveraendert()
    {
        var daten = new BuchungDaten(new DateOnly(2026, 3, 2), "Farbenhandel", "F-77", "Wandfarbe", "waren",
            59.50m, 19m, null, null, null, false, null, "");
        var buchung = new Buchung("A-1", BuchungsArt.Ausgabe, daten);

        // The 151-character text is rejected. The partner change in the same record must not be
        // applied either, so Setze checks the whole record before it assigns anything.
        Assert.Throws<GeschaeftsregelException>(() => buchung.Setze(daten with { Partner = "Baumarkt", Infotext = new string('x', 151) }));
        Assert.Equal("Farbenhandel", buchung.Partner);
    }

    [Fact]
    public void Ausgefuellte_Kundenvorlage_wird_gelesen_und_geprueft()
    {
        // Row 0 of the sheet read from the template is its header. The test rows are built by
        // column name, so they follow whatever column order the template uses.
        var kopf = Xlsx.Lese(KundenUebernahme.Vorlage(), KundenUebernahme.Blattname)[0];
        List<IReadOnlyList<string>> zeilen =
        [
            kopf.Select(s => s switch { "Firma" => "Muster Bau GmbH", "PLZ" => "12345", "E-Mail" => "info@muster-bau.de", _ => "" }).ToList(),
            kopf.Select(s => s switch { "Nachname" => "Beispiel", "PLZ" => "123", "E-Mail" => "kein-at-zeichen", _ => "" }).ToList(),
        ];
        var blatt = new XlsxBlatt(KundenUebernahme.Blattname, kopf.Select(s => new XlsxSpalte(s, 10)).ToList(), zeilen);
        // The rows are written to an xlsx file and read back before the analysis, so the data
        // passes through Xlsx in both directions.
        var analyse = KundenUebernahme.Analysiere(Xlsx.Lese(Xlsx.Schreibe([blatt]), KundenUebernahme.Blattname), []);

        Assert.Equal("Muster Bau GmbH", analyse.Zeilen[0].Daten.Firmenname);
        Assert.Empty(analyse.Zeilen[0].Fehler);
        // The second row has a three-digit postcode and an e-mail address without an at sign, and
        // exactly two errors are expected for it.
        Assert.Equal(2, analyse.Zeilen[1].Fehler.Count);
    }

    [Fact]
    public void Kassenbon_ohne_Summenwort_nimmt_Absender_und_Betrag_nicht_aus_Hotline_und_Datum()
    {
        // The hotline line comes before the company name, and the date line comes before the item
        // line. So neither the phone number nor the date may be taken as the sender or the amount.
        var erkennung = BelegTextAnalyse.Analysiere(
            "Service-Hotline 0800 123456\nFarbenhandel Schulz GmbH\nLindenweg 4, 12345 Musterstadt\n" +
            "Datum 24.02.2026\nWandfarbe weiß 10 l 18,90 €\n", new DateOnly(2026, 3, 2));

        Assert.Equal("Farbenhandel Schulz GmbH", erkennung.Lieferant);
        Assert.Equal(18.90m, erkennung.Brutto);
    }
}
