/*
 * Builds UBL XRechnung documents by hand to check how ERechnungLeser reads invoices and credit
 * notes, including the sign reversal for credit notes. It also checks that once the trial period
 * is over, writes through the database are blocked with a message naming the trial period.
 */
using System.Xml.Linq;
using Gewerbe.Core.Lizenzierung;
using Gewerbe.Data.Dienste;
using Gewerbe.Data.Infrastruktur;
using Gewerbe.Documents;
using Gewerbe.Tests.Data;

namespace Gewerbe.Tests.Documents;

public class UblUndSchreibschutzTests
{
    /// <summary>
    /// The aggregate and basic component namespaces are the same for Invoice and CreditNote; only
    /// the root namespace depends on the kind of document.
    /// </summary>
    static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    /// <summary>Eine XRechnung in UBL über 2 Std. zu 50 € netto, 19 %; als Invoice oder CreditNote.</summary>
    static byte[] Ubl(string art)
    {
        // The root namespace follows the document kind, for example CreditNote-2 for a credit
        // note.
        XNamespace ns = $"urn:oasis:names:specification:ubl:schema:xsd:{art}-2";
        // Builds one party: an e-mail endpoint built from the postal code, the address, the VAT
        // number and the registered name. The reader is expected to join street, postal code and
        // city as Lieferweg 3, 10115 Berlin.
        XElement Partei(string name, string strasse, string plz, string ort, string ustId) =>
            new(Cac + "Party", new XElement(Cbc + "EndpointID", new XAttribute("schemeID", "EM"), "rechnung@" + plz + ".de"),
                new XElement(Cac + "PostalAddress", new XElement(Cbc + "StreetName", strasse), new XElement(Cbc + "CityName", ort),
                    new XElement(Cbc + "PostalZone", plz), new XElement(Cac + "Country", new XElement(Cbc + "IdentificationCode", "DE"))),
                new XElement(Cac + "PartyTaxScheme", new XElement(Cbc + "CompanyID", ustId), new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT"))),
                new XElement(Cac + "PartyLegalEntity", new XElement(Cbc + "RegistrationName", name)));
        // Invariant culture writes decimals with a dot as XML needs, for example 59.5, where a
        // German culture would write 59,5.
        XElement Betrag(string name, decimal wert) => new(Cbc + name, new XAttribute("currencyID", "EUR"), wert.ToString(System.Globalization.CultureInfo.InvariantCulture));
        var dok = new XElement(ns + art,
            new XElement(Cbc + "CustomizationID", "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0"),
            new XElement(Cbc + "ID", "L-4711"),
            new XElement(Cbc + "IssueDate", "2026-03-02"),
            art == "Invoice" ? new XElement(Cbc + "DueDate", "2026-03-16") : null,
            new XElement(Cbc + (art + "TypeCode"), art == "Invoice" ? "380" : "381"),
            new XElement(Cbc + "DocumentCurrencyCode", "EUR"),
            new XElement(Cbc + "BuyerReference", "04011000-12345-34"),
            new XElement(Cac + "AccountingSupplierParty", Partei("Lieferant AG", "Lieferweg 3", "10115", "Berlin", "DE123456789")),
            new XElement(Cac + "AccountingCustomerParty", Partei("Malerbetrieb Muster", "Hauptstraße 1", "12345", "Musterstadt", "DE987654321")),
            new XElement(Cac + "PaymentMeans", new XElement(Cbc + "PaymentMeansCode", "58"),
                art == "Invoice" ? null : new XElement(Cbc + "PaymentDueDate", "2026-03-16"),
                new XElement(Cac + "PayeeFinancialAccount", new XElement(Cbc + "ID", "DE89370400440532013000"))),
            new XElement(Cac + "PaymentTerms", new XElement(Cbc + "Note", "Zahlbar in 14 Tagen")),
            new XElement(Cac + "TaxTotal", Betrag("TaxAmount", 19m),
                new XElement(Cac + "TaxSubtotal", Betrag("TaxableAmount", 100m), Betrag("TaxAmount", 19m),
                    new XElement(Cac + "TaxCategory", new XElement(Cbc + "ID", "S"), new XElement(Cbc + "Percent", "19"),
                        new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT"))))),
            new XElement(Cac + "LegalMonetaryTotal", Betrag("LineExtensionAmount", 100m), Betrag("TaxExclusiveAmount", 100m),
                Betrag("TaxInclusiveAmount", 119m), Betrag("PayableAmount", 119m)),
            new XElement(Cac + (art + "Line"), new XElement(Cbc + "ID", "1"),
                new XElement(Cbc + (art == "Invoice" ? "InvoicedQuantity" : "CreditedQuantity"), new XAttribute("unitCode", "HUR"), "2"),
                Betrag("LineExtensionAmount", 100m),
                new XElement(Cac + "Item", new XElement(Cbc + "Name", "Beratung"),
                    new XElement(Cac + "ClassifiedTaxCategory", new XElement(Cbc + "ID", "S"), new XElement(Cbc + "Percent", "19"),
                        new XElement(Cac + "TaxScheme", new XElement(Cbc + "ID", "VAT")))),
                new XElement(Cac + "Price", Betrag("PriceAmount", 50m))));
        return System.Text.Encoding.UTF8.GetBytes(dok.ToString());
    }

    [Fact]
    public void UBL_Rechnung_wird_mit_Parteien_Summen_und_Position_gelesen()
    {
        var daten = new ERechnungLeser().Lese(Ubl("Invoice"), "xrechnung.xml")!;

        Assert.Equal("XRechnung (UBL)", daten.Format);
        Assert.Equal(("L-4711", new DateOnly(2026, 3, 2), new DateOnly(2026, 3, 16)), (daten.Rechnungsnummer, daten.Rechnungsdatum, daten.FaelligAm));
        Assert.Equal(("Lieferant AG", "Lieferweg 3, 10115 Berlin", "DE123456789"), (daten.Verkaeufer, daten.VerkaeuferAnschrift, daten.VerkaeuferUstIdNr));
        Assert.Equal(("Malerbetrieb Muster", "12345", "04011000-12345-34"), (daten.Kaeufer, daten.KaeuferPlz, daten.KaeuferReferenz));
        // UstSatz 19 is read from the Percent of the tax category.
        Assert.Equal((100m, 19m, 119m, 119m, 19m), (daten.Netto, daten.Steuer, daten.Brutto, daten.Zahlbetrag, daten.UstSatz));
        Assert.Equal("DE89370400440532013000", daten.Iban);
        var position = Assert.Single(daten.Positionen);
        Assert.Equal(("Beratung", 2m, 50m, 100m), (position.Bezeichnung, position.Menge, position.Einzelpreis, position.Gesamt));
        // With consistent sums, there are no review hints and the check accepts the document.
        Assert.Empty(daten.Pruefhinweise);
        Assert.True(daten.Pruefung!.Angenommen);
    }

    [Fact]
    public void UBL_Gutschrift_mindert_mit_umgekehrtem_Vorzeichen()
    {
        var daten = new ERechnungLeser().Lese(Ubl("CreditNote"), "gutschrift.xml")!;

        // The credit note's amounts come back negated, and the due date is read from
        // PaymentDueDate.
        Assert.Equal((-100m, -119m, new DateOnly(2026, 3, 16)), (daten.Netto, daten.Brutto, daten.FaelligAm));
        // Only the amounts change sign; the quantity stays at 2.
        Assert.Equal(2m, Assert.Single(daten.Positionen).Menge);
    }

    [Fact]
    public async Task Nach_dem_Testzeitraum_nennt_die_Meldung_den_Testzeitraum()
    {
        // One Schreibschutz instance is shared by the interceptor and LizenzService, so a lock the
        // licence check sets reaches every write through these contexts.
        var schutz = new Schreibschutz();
        // Each context the database hands out carries NurLesenSchutz as its interceptor.
        using var db = new TestDatenbank(new NurLesenSchutz(schutz));
        var uhr = new TestUhr(new DateOnly(2026, 3, 2));
        var lizenz = new LizenzService(db, uhr, schutz, []);
        // The first check runs on 2026-03-02 and the second seven days later; the test requires
        // the trial to have ended within those seven days.
        await lizenz.PruefenAsync();

        uhr.Heute = uhr.Heute.AddDays(7);
        await lizenz.PruefenAsync();

        // Creating a customer is a write, so it must fail with NurLesenException, and its message
        // must name the trial period as the reason.
        var fehler = await Assert.ThrowsAsync<NurLesenException>(() => new KundenService(db, uhr).AnlegenAsync(k => k.Firmenname = "Danach"));
        Assert.StartsWith("Der Testzeitraum ist abgelaufen", fehler.Message);
    }
}
