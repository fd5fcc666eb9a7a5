// Stand-in for the ZUGFeRD library (not served by this machine's package registry): reads an
// invoice back from OASIS UBL 2.1 Invoice or CreditNote XML (EN 16931 / XRechnung UBL) into the
// same members as the Cross Industry Invoice reader.
using System.Globalization;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

public sealed partial class InvoiceDescriptor
{
    private static readonly XNamespace UblRechnung = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private static readonly XNamespace UblGutschrift = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

    private static InvoiceDescriptor LadeUbl(XElement w)
    {
        var d = new InvoiceDescriptor
        {
            Profile = ProfilZu(w.Element(Cbc + "CustomizationID")?.Value.Trim()),
            BusinessProcess = w.Element(Cbc + "ProfileID")?.Value,
            InvoiceNo = w.Element(Cbc + "ID")?.Value,
            InvoiceDate = UblDatum(w.Element(Cbc + "IssueDate")),
            ReferenceOrderNo = w.Element(Cbc + "BuyerReference")?.Value,
            ActualDeliveryDate = UblDatum(w.Element(Cac + "Delivery")?.Element(Cbc + "ActualDeliveryDate")),
            BillingPeriodStart = UblDatum(w.Element(Cac + "InvoicePeriod")?.Element(Cbc + "StartDate")),
            BillingPeriodEnd = UblDatum(w.Element(Cac + "InvoicePeriod")?.Element(Cbc + "EndDate")),
        };
        if (int.TryParse((w.Element(Cbc + "InvoiceTypeCode") ?? w.Element(Cbc + "CreditNoteTypeCode"))?.Value, out var art)
            && Enum.IsDefined(typeof(InvoiceType), art))
            d.Type = (InvoiceType)art;
        if (Enum.TryParse<CurrencyCodes>(w.Element(Cbc + "DocumentCurrencyCode")?.Value, out var waehrung))
            d.Currency = waehrung;
        foreach (var n in w.Elements(Cbc + "Note"))
            d.Notes.Add(n.Value);
        foreach (var r in w.Elements(Cac + "BillingReference").Select(b => b.Element(Cac + "InvoiceDocumentReference")).OfType<XElement>())
            d.AddInvoiceReferencedDocument(r.Element(Cbc + "ID")?.Value ?? "", UblDatum(r.Element(Cbc + "IssueDate")));

        (d.Seller, d.SellerContact, d.SellerElectronicAddress) = UblPartei(w.Element(Cac + "AccountingSupplierParty")?.Element(Cac + "Party"), d.SellerTaxRegistration);
        (d.Buyer, d.BuyerContact, d.BuyerElectronicAddress) = UblPartei(w.Element(Cac + "AccountingCustomerParty")?.Element(Cac + "Party"), d.BuyerTaxRegistration);

        // The invoice carries its due date in the header, a credit note in the payment means.
        var faellig = UblDatum(w.Element(Cbc + "DueDate"));
        foreach (var m in w.Elements(Cac + "PaymentMeans"))
        {
            d.PaymentMeans ??= new PaymentMeans
            {
                TypeCode = int.TryParse(m.Element(Cbc + "PaymentMeansCode")?.Value, out var tc) ? (PaymentMeansTypeCodes)tc : null,
                Information = m.Element(Cbc + "PaymentMeansCode")?.Attribute("name")?.Value
            };
            d.PaymentReference ??= m.Element(Cbc + "PaymentID")?.Value;
            faellig ??= UblDatum(m.Element(Cbc + "PaymentDueDate"));
            foreach (var k in m.Elements(Cac + "PayeeFinancialAccount"))
                d.CreditorBankAccounts.Add(new BankAccount
                {
                    IBAN = k.Element(Cbc + "ID")?.Value, Name = k.Element(Cbc + "Name")?.Value,
                    BIC = k.Element(Cac + "FinancialInstitutionBranch")?.Element(Cbc + "ID")?.Value
                });
        }
        foreach (var z in w.Elements(Cac + "PaymentTerms"))
            d.PaymentTerms.Add(new PaymentTerms { Description = z.Element(Cbc + "Note")?.Value, DueDate = d.PaymentTerms.Count == 0 ? faellig : null });
        if (d.PaymentTerms.Count == 0 && faellig is not null)
            d.PaymentTerms.Add(new PaymentTerms { DueDate = faellig });

        // A second TaxTotal without subtotals holds the tax in accounting currency; the first is the document's.
        var steuer = w.Elements(Cac + "TaxTotal").FirstOrDefault();
        d.TaxTotalAmount = Zahl(steuer?.Element(Cbc + "TaxAmount"));
        foreach (var t in steuer?.Elements(Cac + "TaxSubtotal") ?? [])
        {
            var kategorie = t.Element(Cac + "TaxCategory");
            d.Taxes.Add(new Tax
            {
                TaxAmount = Zahl(t.Element(Cbc + "TaxAmount")) ?? 0,
                BasisAmount = Zahl(t.Element(Cbc + "TaxableAmount")) ?? 0,
                Percent = Zahl(kategorie?.Element(Cbc + "Percent")) ?? 0,
                CategoryCode = Enum.TryParse<TaxCategoryCodes>(kategorie?.Element(Cbc + "ID")?.Value, out var k) ? k : null,
                ExemptionReason = kategorie?.Element(Cbc + "TaxExemptionReason")?.Value,
                ExemptionReasonCode = kategorie?.Element(Cbc + "TaxExemptionReasonCode")?.Value
            });
        }
        var summen = w.Element(Cac + "LegalMonetaryTotal");
        d.LineTotalAmount = Zahl(summen?.Element(Cbc + "LineExtensionAmount"));
        d.ChargeTotalAmount = Zahl(summen?.Element(Cbc + "ChargeTotalAmount"));
        d.AllowanceTotalAmount = Zahl(summen?.Element(Cbc + "AllowanceTotalAmount"));
        d.TaxBasisAmount = Zahl(summen?.Element(Cbc + "TaxExclusiveAmount"));
        d.GrandTotalAmount = Zahl(summen?.Element(Cbc + "TaxInclusiveAmount"));
        d.TotalPrepaidAmount = Zahl(summen?.Element(Cbc + "PrepaidAmount"));
        d.DuePayableAmount = Zahl(summen?.Element(Cbc + "PayableAmount"));

        foreach (var p in w.Elements(Cac + "InvoiceLine").Concat(w.Elements(Cac + "CreditNoteLine")))
            d.TradeLineItems.Add(UblPosition(p));
        return d;
    }

    private static TradeLineItem UblPosition(XElement p)
    {
        var artikel = p.Element(Cac + "Item");
        var steuer = artikel?.Element(Cac + "ClassifiedTaxCategory");
        var preis = p.Element(Cac + "Price");
        var menge = p.Element(Cbc + "InvoicedQuantity") ?? p.Element(Cbc + "CreditedQuantity");
        var einheit = menge?.Attribute("unitCode")?.Value;
        var position = new TradeLineItem
        {
            LineID = p.Element(Cbc + "ID")?.Value,
            Name = artikel?.Element(Cbc + "Name")?.Value,
            Description = artikel?.Element(Cbc + "Description")?.Value,
            NetUnitPrice = Zahl(preis?.Element(Cbc + "PriceAmount")) ?? 0,
            GrossUnitPrice = Zahl(preis?.Element(Cac + "AllowanceCharge")?.Element(Cbc + "BaseAmount")),
            UnitQuantity = Zahl(preis?.Element(Cbc + "BaseQuantity")),
            BilledQuantity = Zahl(menge) ?? 0,
            UnitCode = Enum.TryParse<QuantityCodes>(einheit, out var q) || Enum.TryParse("_" + einheit, out q) ? q : null,
            LineTotalAmount = Zahl(p.Element(Cbc + "LineExtensionAmount")),
            TaxCategoryCode = Enum.TryParse<TaxCategoryCodes>(steuer?.Element(Cbc + "ID")?.Value, out var k) ? k : null,
            TaxPercent = Zahl(steuer?.Element(Cbc + "Percent")) ?? 0,
        };
        foreach (var a in p.Elements(Cac + "AllowanceCharge").Where(a => a.Element(Cbc + "ChargeIndicator")?.Value.Trim() == "false"))
            position.AddSpecifiedTradeAllowance(CurrencyCodes.EUR, Zahl(a.Element(Cbc + "BaseAmount")),
                Zahl(a.Element(Cbc + "Amount")) ?? 0, Zahl(a.Element(Cbc + "MultiplierFactorNumeric")), a.Element(Cbc + "AllowanceChargeReason")?.Value);
        return position;
    }

    private static (Party?, Contact?, ElectronicAddress?) UblPartei(XElement? e, List<TaxRegistration> steuer)
    {
        if (e is null) return (null, null, null);
        var anschrift = e.Element(Cac + "PostalAddress");
        var rechtstraeger = e.Element(Cac + "PartyLegalEntity");
        var kennung = e.Element(Cac + "PartyIdentification")?.Element(Cbc + "ID");
        var schema = kennung?.Attribute("schemeID")?.Value;
        var partei = new Party
        {
            Name = rechtstraeger?.Element(Cbc + "RegistrationName")?.Value ?? e.Element(Cac + "PartyName")?.Element(Cbc + "Name")?.Value,
            Description = rechtstraeger?.Element(Cbc + "CompanyLegalForm")?.Value,
            ID = kennung is not null && schema is null ? new GlobalID { ID = kennung.Value } : null,
            GlobalID = kennung is not null && schema is not null ? new GlobalID { ID = kennung.Value, SchemeID = schema } : null,
            LegalOrganizationID = rechtstraeger?.Element(Cbc + "CompanyID")?.Value,
            Postcode = anschrift?.Element(Cbc + "PostalZone")?.Value,
            Street = anschrift?.Element(Cbc + "StreetName")?.Value,
            City = anschrift?.Element(Cbc + "CityName")?.Value,
            Country = Enum.TryParse<CountryCodes>(anschrift?.Element(Cac + "Country")?.Element(Cbc + "IdentificationCode")?.Value, out var land) ? land : null,
        };
        var k = e.Element(Cac + "Contact");
        var kontakt = k is null ? null : new Contact
        {
            Name = k.Element(Cbc + "Name")?.Value,
            PhoneNo = k.Element(Cbc + "Telephone")?.Value,
            EmailAddress = k.Element(Cbc + "ElectronicMail")?.Value,
        };
        var endpunkt = e.Element(Cbc + "EndpointID");
        var adresse = endpunkt is null ? null : new ElectronicAddress
        {
            Address = endpunkt.Value,
            ElectronicAddressSchemeID = Enum.TryParse<ElectronicAddressSchemeIdentifiers>(endpunkt.Attribute("schemeID")?.Value, out var s) ? s : ElectronicAddressSchemeIdentifiers.EM
        };
        // The VAT scheme holds the VAT ID (BT-31/BT-48); any other scheme holds the tax number (BT-32).
        foreach (var t in e.Elements(Cac + "PartyTaxScheme"))
            if (t.Element(Cbc + "CompanyID") is { } nr)
                steuer.Add(new TaxRegistration
                {
                    No = nr.Value,
                    SchemeID = t.Element(Cac + "TaxScheme")?.Element(Cbc + "ID")?.Value.Trim() == "VAT" ? TaxRegistrationSchemeID.VA : TaxRegistrationSchemeID.FC
                });
        return (partei, kontakt, adresse);
    }

    private static DateTime? UblDatum(XElement? e)
        => e is not null && DateTime.TryParseExact(e.Value.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
}
