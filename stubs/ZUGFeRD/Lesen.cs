// Stand-in for the ZUGFeRD library (not served by this machine's package registry): reads an
// invoice back from UN/CEFACT Cross Industry Invoice XML (UBL: LesenUbl.cs).
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

public sealed partial class InvoiceDescriptor
{
    /// <summary>Liest eine CII-Rechnung; anderes XML führt zu einer Ausnahme.</summary>
    public static InvoiceDescriptor Load(Stream stream)
    {
        XDocument dok;
        using (var leser = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            dok = XDocument.Load(leser);
        var wurzel = dok.Root;
        if (wurzel is not null && (wurzel.Name == UblRechnung + "Invoice" || wurzel.Name == UblGutschrift + "CreditNote"))
            return LadeUbl(wurzel);
        if (wurzel is null || wurzel.Name != Rsm + "CrossIndustryInvoice")
            throw new InvalidDataException("Keine Cross Industry Invoice (rsm:CrossIndustryInvoice) und keine UBL-Rechnung.");

        var d = new InvoiceDescriptor();
        var kontext = wurzel.Element(Rsm + "ExchangedDocumentContext");
        d.BusinessProcess = kontext?.Element(Ram + "BusinessProcessSpecifiedDocumentContextParameter")?.Element(Ram + "ID")?.Value;
        d.Profile = ProfilZu(kontext?.Element(Ram + "GuidelineSpecifiedDocumentContextParameter")?.Element(Ram + "ID")?.Value.Trim());

        var kopf = wurzel.Element(Rsm + "ExchangedDocument");
        d.InvoiceNo = kopf?.Element(Ram + "ID")?.Value;
        d.InvoiceDate = LeseDatum(kopf?.Element(Ram + "IssueDateTime"));
        if (int.TryParse(kopf?.Element(Ram + "TypeCode")?.Value, out var art) && Enum.IsDefined(typeof(InvoiceType), art))
            d.Type = (InvoiceType)art;
        foreach (var n in kopf?.Elements(Ram + "IncludedNote") ?? [])
            d.Notes.Add(n.Element(Ram + "Content")?.Value ?? "");

        var vorgang = wurzel.Element(Rsm + "SupplyChainTradeTransaction");
        foreach (var p in vorgang?.Elements(Ram + "IncludedSupplyChainTradeLineItem") ?? [])
            d.TradeLineItems.Add(LesePosition(p));

        var vereinbarung = vorgang?.Element(Ram + "ApplicableHeaderTradeAgreement");
        d.ReferenceOrderNo = vereinbarung?.Element(Ram + "BuyerReference")?.Value;
        (d.Seller, d.SellerContact, d.SellerElectronicAddress) = LesePartei(vereinbarung?.Element(Ram + "SellerTradeParty"), d.SellerTaxRegistration);
        (d.Buyer, d.BuyerContact, d.BuyerElectronicAddress) = LesePartei(vereinbarung?.Element(Ram + "BuyerTradeParty"), d.BuyerTaxRegistration);

        d.ActualDeliveryDate = LeseDatum(vorgang?.Element(Ram + "ApplicableHeaderTradeDelivery")
            ?.Element(Ram + "ActualDeliverySupplyChainEvent")?.Element(Ram + "OccurrenceDateTime"));

        var abrechnung = vorgang?.Element(Ram + "ApplicableHeaderTradeSettlement");
        d.PaymentReference = abrechnung?.Element(Ram + "PaymentReference")?.Value;
        if (Enum.TryParse<CurrencyCodes>(abrechnung?.Element(Ram + "InvoiceCurrencyCode")?.Value, out var waehrung))
            d.Currency = waehrung;
        foreach (var m in abrechnung?.Elements(Ram + "SpecifiedTradeSettlementPaymentMeans") ?? [])
        {
            d.PaymentMeans ??= new PaymentMeans
            {
                TypeCode = int.TryParse(m.Element(Ram + "TypeCode")?.Value, out var tc) ? (PaymentMeansTypeCodes)tc : null,
                Information = m.Element(Ram + "Information")?.Value
            };
            var bic = m.Element(Ram + "PayeeSpecifiedCreditorFinancialInstitution")?.Element(Ram + "BICID")?.Value;
            foreach (var k in m.Elements(Ram + "PayeePartyCreditorFinancialAccount"))
                d.CreditorBankAccounts.Add(new BankAccount
                {
                    IBAN = k.Element(Ram + "IBANID")?.Value, Name = k.Element(Ram + "AccountName")?.Value,
                    ID = k.Element(Ram + "ProprietaryID")?.Value, BIC = bic
                });
        }
        foreach (var t in abrechnung?.Elements(Ram + "ApplicableTradeTax") ?? [])
            d.Taxes.Add(new Tax
            {
                TaxAmount = Zahl(t.Element(Ram + "CalculatedAmount")) ?? 0,
                BasisAmount = Zahl(t.Element(Ram + "BasisAmount")) ?? 0,
                Percent = Zahl(t.Element(Ram + "RateApplicablePercent")) ?? 0,
                CategoryCode = Enum.TryParse<TaxCategoryCodes>(t.Element(Ram + "CategoryCode")?.Value, out var k) ? k : null,
                ExemptionReason = t.Element(Ram + "ExemptionReason")?.Value,
                ExemptionReasonCode = t.Element(Ram + "ExemptionReasonCode")?.Value
            });
        var zeitraum = abrechnung?.Element(Ram + "BillingSpecifiedPeriod");
        d.BillingPeriodStart = LeseDatum(zeitraum?.Element(Ram + "StartDateTime"));
        d.BillingPeriodEnd = LeseDatum(zeitraum?.Element(Ram + "EndDateTime"));
        foreach (var z in abrechnung?.Elements(Ram + "SpecifiedTradePaymentTerms") ?? [])
            d.PaymentTerms.Add(new PaymentTerms { Description = z.Element(Ram + "Description")?.Value, DueDate = LeseDatum(z.Element(Ram + "DueDateDateTime")) });
        var summen = abrechnung?.Element(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation");
        d.LineTotalAmount = Zahl(summen?.Element(Ram + "LineTotalAmount"));
        d.ChargeTotalAmount = Zahl(summen?.Element(Ram + "ChargeTotalAmount"));
        d.AllowanceTotalAmount = Zahl(summen?.Element(Ram + "AllowanceTotalAmount"));
        d.TaxBasisAmount = Zahl(summen?.Element(Ram + "TaxBasisTotalAmount"));
        d.TaxTotalAmount = Zahl(summen?.Element(Ram + "TaxTotalAmount"));
        d.GrandTotalAmount = Zahl(summen?.Element(Ram + "GrandTotalAmount"));
        d.TotalPrepaidAmount = Zahl(summen?.Element(Ram + "TotalPrepaidAmount"));
        d.DuePayableAmount = Zahl(summen?.Element(Ram + "DuePayableAmount"));
        foreach (var r in abrechnung?.Elements(Ram + "InvoiceReferencedDocument") ?? [])
            d.AddInvoiceReferencedDocument(r.Element(Ram + "IssuerAssignedID")?.Value ?? "", LeseDatum(r.Element(Ram + "FormattedIssueDateTime")));
        return d;
    }

    /// <summary>Das Profil zur Spezifikationskennung (BT-24).</summary>
    private static Profile ProfilZu(string? kennung)
        => Kennungen.FirstOrDefault(k => k.Value == kennung) is { Value: not null } treffer ? treffer.Key
            : kennung is not null && kennung.Contains("xrechnung", StringComparison.OrdinalIgnoreCase) ? Profile.XRechnung
            : kennung is not null && kennung.StartsWith("urn:cen.eu:en16931:2017", StringComparison.Ordinal) ? Profile.Comfort
            : Profile.Basic;

    private static TradeLineItem LesePosition(XElement p)
    {
        var produkt = p.Element(Ram + "SpecifiedTradeProduct");
        var vereinbarung = p.Element(Ram + "SpecifiedLineTradeAgreement");
        var menge = p.Element(Ram + "SpecifiedLineTradeDelivery")?.Element(Ram + "BilledQuantity");
        var abrechnung = p.Element(Ram + "SpecifiedLineTradeSettlement");
        var steuer = abrechnung?.Element(Ram + "ApplicableTradeTax");
        var einheit = menge?.Attribute("unitCode")?.Value;
        var position = new TradeLineItem
        {
            LineID = p.Element(Ram + "AssociatedDocumentLineDocument")?.Element(Ram + "LineID")?.Value,
            Name = produkt?.Element(Ram + "Name")?.Value,
            Description = produkt?.Element(Ram + "Description")?.Value,
            NetUnitPrice = Zahl(vereinbarung?.Element(Ram + "NetPriceProductTradePrice")?.Element(Ram + "ChargeAmount")) ?? 0,
            GrossUnitPrice = Zahl(vereinbarung?.Element(Ram + "GrossPriceProductTradePrice")?.Element(Ram + "ChargeAmount")),
            UnitQuantity = Zahl(vereinbarung?.Element(Ram + "NetPriceProductTradePrice")?.Element(Ram + "BasisQuantity")),
            BilledQuantity = Zahl(menge) ?? 0,
            UnitCode = Enum.TryParse<QuantityCodes>(einheit, out var q) || Enum.TryParse("_" + einheit, out q) ? q : null,
            LineTotalAmount = Zahl(abrechnung?.Element(Ram + "SpecifiedTradeSettlementLineMonetarySummation")?.Element(Ram + "LineTotalAmount")),
            TaxCategoryCode = Enum.TryParse<TaxCategoryCodes>(steuer?.Element(Ram + "CategoryCode")?.Value, out var k) ? k : null,
            TaxPercent = Zahl(steuer?.Element(Ram + "RateApplicablePercent")) ?? 0,
        };
        foreach (var a in abrechnung?.Elements(Ram + "SpecifiedTradeAllowanceCharge") ?? [])
            position.AddSpecifiedTradeAllowance(CurrencyCodes.EUR, Zahl(a.Element(Ram + "BasisAmount")),
                Zahl(a.Element(Ram + "ActualAmount")) ?? 0, Zahl(a.Element(Ram + "CalculationPercent")), a.Element(Ram + "Reason")?.Value);
        return position;
    }

    private static (Party?, Contact?, ElectronicAddress?) LesePartei(XElement? e, List<TaxRegistration> steuer)
    {
        if (e is null) return (null, null, null);
        var anschrift = e.Element(Ram + "PostalTradeAddress");
        var id = e.Element(Ram + "ID");
        var gid = e.Element(Ram + "GlobalID");
        var partei = new Party
        {
            Name = e.Element(Ram + "Name")?.Value,
            Description = e.Element(Ram + "Description")?.Value,
            ID = id is null ? null : new GlobalID { ID = id.Value, SchemeID = id.Attribute("schemeID")?.Value },
            GlobalID = gid is null ? null : new GlobalID { ID = gid.Value, SchemeID = gid.Attribute("schemeID")?.Value },
            LegalOrganizationID = e.Element(Ram + "SpecifiedLegalOrganization")?.Element(Ram + "ID")?.Value,
            Postcode = anschrift?.Element(Ram + "PostcodeCode")?.Value,
            Street = anschrift?.Element(Ram + "LineOne")?.Value,
            City = anschrift?.Element(Ram + "CityName")?.Value,
            Country = Enum.TryParse<CountryCodes>(anschrift?.Element(Ram + "CountryID")?.Value, out var land) ? land : null,
        };
        var k = e.Element(Ram + "DefinedTradeContact");
        var kontakt = k is null ? null : new Contact
        {
            Name = k.Element(Ram + "PersonName")?.Value,
            OrgUnit = k.Element(Ram + "DepartmentName")?.Value,
            PhoneNo = k.Element(Ram + "TelephoneUniversalCommunication")?.Element(Ram + "CompleteNumber")?.Value,
            FaxNo = k.Element(Ram + "FaxUniversalCommunication")?.Element(Ram + "CompleteNumber")?.Value,
            EmailAddress = k.Element(Ram + "EmailURIUniversalCommunication")?.Element(Ram + "URIID")?.Value,
        };
        var uri = e.Element(Ram + "URIUniversalCommunication")?.Element(Ram + "URIID");
        var adresse = uri is null ? null : new ElectronicAddress
        {
            Address = uri.Value,
            ElectronicAddressSchemeID = Enum.TryParse<ElectronicAddressSchemeIdentifiers>(uri.Attribute("schemeID")?.Value, out var s) ? s : ElectronicAddressSchemeIdentifiers.EM
        };
        foreach (var t in e.Elements(Ram + "SpecifiedTaxRegistration").Select(r => r.Element(Ram + "ID")).OfType<XElement>())
            if (Enum.TryParse<TaxRegistrationSchemeID>(t.Attribute("schemeID")?.Value, out var schema))
                steuer.Add(new TaxRegistration { No = t.Value, SchemeID = schema });
        return (partei, kontakt, adresse);
    }

    private static decimal? Zahl(XElement? e)
        => e is not null && decimal.TryParse(e.Value.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var w) ? w : null;

    private static DateTime? LeseDatum(XElement? e)
    {
        var text = e?.Elements().FirstOrDefault(x => x.Name.LocalName == "DateTimeString")?.Value.Trim();
        return text is not null && DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
    }
}
