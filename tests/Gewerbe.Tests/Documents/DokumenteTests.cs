/*
 * Renders invoices, e-invoice XML, the EÜR report and a work record through the services, then
 * inspects the results. PDF text is extracted with PdfPig, and e-invoice data is read back with
 * ERechnungLeser. One test edits the generated XML first, so the validator has to report exactly
 * the rules the edits break.
 */
using System.Xml.Linq;
using Gewerbe.Core.Arbeit;
using Gewerbe.Data.Dienste;
using Gewerbe.Documents;
using Gewerbe.Documents.Pruefung;
using Gewerbe.Tests.Data;
using UglyToad.PdfPig;

namespace Gewerbe.Tests.Documents;

public class DokumenteTests
{
    /// <summary>
    /// Joins the words of every page with single spaces, so a multi-word phrase matches only if
    /// PdfPig returns its words in that order.
    /// </summary>
    static string Text(byte[] pdf)
    {
        using var dokument = PdfDocument.Open(pdf);
        return string.Join(" ", dokument.GetPages().SelectMany(s => s.GetWords()).Select(w => w.Text));
    }

    [Fact]
    public async Task Rechnungs_PDF_zeigt_Nummer_Kunde_Summe_und_traegt_die_gepruefte_E_Rechnung()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        var (pdf, name, _) = await b.Belege.PdfAsync(rechnung.Id);

        var text = Text(pdf);
        Assert.Contains("RE-2026-0001", text);
        Assert.Contains("Kunde GmbH", text);
        Assert.Contains("119,00", text);
        // The reader must find e-invoice data inside the PDF itself, reported as ZUGFeRD/Factur-X
        // Comfort, and its built-in check must accept it.
        var daten = new ERechnungLeser().Lese(pdf, name)!;
        Assert.Equal(("RE-2026-0001", 119m), (daten.Rechnungsnummer, daten.Brutto));
        Assert.True(daten.Pruefung!.Angenommen);
        Assert.Equal("ZUGFeRD/Factur-X (Profil Comfort)", daten.Format);
    }

    [Fact]
    public async Task E_Rechnung_XML_wird_mit_denselben_Summen_zurueckgelesen()
    {
        using var b = new Betrieb();
        var rechnung = await b.RechnungAsync();
        var (xml, name) = await b.Belege.ERechnungXmlAsync(rechnung.Id);

        var daten = new ERechnungLeser().Lese(xml, name)!;
        // Net and gross read from the XML must equal the invoice's stored sums; the payable amount
        // is the full 119 because no payment was recorded.
        Assert.Equal((rechnung.SummeNetto, rechnung.SummeBrutto, 119m), (daten.Netto, daten.Brutto, daten.Zahlbetrag));
        Assert.Equal(("Kunde GmbH", "Malerbetrieb Muster"), (daten.Kaeufer, daten.Verkaeufer));
    }

    [Fact]
    public async Task Pruefung_meldet_fehlenden_Kaeufernamen_und_falsche_Summe()
    {
        using var b = new Betrieb();
        var (xml, _) = await b.Belege.ERechnungXmlAsync((await b.RechnungAsync()).Id);
        var dokument = XDocument.Parse(System.Text.Encoding.UTF8.GetString(xml));
        XNamespace ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        // BR-07 requires a buyer name, so removing it breaks that rule.
        dokument.Descendants(ram + "BuyerTradeParty").Elements(ram + "Name").Remove();
        // BR-CO-15 ties the grand total to net plus tax (100 + 19 = 119), and BR-CO-16 ties the
        // amount due to the grand total, so the single edit to 120.00 breaks both.
        dokument.Descendants(ram + "GrandTotalAmount").Single().Value = "120.00";

        var pruefung = ERechnungPruefer.Standard!.Pruefe(System.Text.Encoding.UTF8.GetBytes(dokument.ToString()));

        Assert.False(pruefung.Angenommen);
        // The codes are sorted so the order in which the validator reports them does not matter.
        Assert.Equal(["BR-07", "BR-CO-15", "BR-CO-16"], pruefung.Meldungen.Select(m => m.Code).Order());
    }

    [Fact]
    public async Task EUER_Bericht_ist_ein_PDF_mit_Jahr_und_Firma()
    {
        using var b = new Betrieb();
        await b.RechnungAsync();
        var euer = new EuerService(b.Db, new BerichtPdfErzeuger(), b.Archiv, b.Uhr);

        var text = Text(await euer.PdfAsync(2026));

        // Year and company name must appear as text, which makes the report checkable by its
        // words.
        Assert.Contains("Einnahmen-Überschuss-Rechnung 2026", text);
        Assert.Contains("Malerbetrieb Muster", text);
    }

    [Fact]
    public async Task Leistungsnachweis_wird_nummeriert_archiviert_und_zeigt_die_Arbeit()
    {
        using var b = new Betrieb();
        var arbeit = new ArbeitService(b.Db, b.Uhr);
        // A single work entry for the customer dated today carries the description Fassade
        // grundiert.
        var eintrag = await arbeit.AnlegenAsync(new ArbeitDaten(b.KundeId, null, b.Uhr.Heute, null, null, 0, 2.5m,
            "Fassade grundiert", null, 50m, 0m, true));
        var nachweise = new LeistungsnachweisService(b.Db, new LeistungsnachweisPdfErzeuger(), b.Archiv, b.Profil, b.Uhr);

        var (id, pdf, _) = await nachweise.ErstellenAsync(new NachweisAnfrage([eintrag], null, null, null, null, []));

        var text = Text(pdf);
        // The first record of 2026 gets LN-2026-0001.
        Assert.Contains("LN-2026-0001", text);
        Assert.Contains("Fassade grundiert", text);
        // Loading by id must return the identical bytes, so the record is archived as created.
        Assert.Equal(pdf, (await nachweise.PdfAsync(id)).Pdf);
    }
}
