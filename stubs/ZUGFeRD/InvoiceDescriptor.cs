// Stand-in for the ZUGFeRD library (not served by this machine's package registry): an invoice
// that is written as, and read back from, UN/CEFACT Cross Industry Invoice XML (D16B, as used by
// ZUGFeRD 2.x / Factur-X / XRechnung CII).
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

/// <summary>Eine Rechnung mit Kopf, Parteien, Positionen, Steuern, Summen und Zahlungsangaben.</summary>
public sealed partial class InvoiceDescriptor
{
    private static readonly XNamespace Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private static readonly XNamespace Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private static readonly XNamespace Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
    private static readonly XNamespace Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";

    /// <summary>Spezifikationskennung (BT-24) je Profil.</summary>
    private static readonly Dictionary<Profile, string> Kennungen = new()
    {
        [Profile.Minimum] = "urn:factur-x.eu:1p0:minimum",
        [Profile.BasicWL] = "urn:factur-x.eu:1p0:basicwl",
        [Profile.Basic] = "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic",
        [Profile.Comfort] = "urn:cen.eu:en16931:2017",
        [Profile.Extended] = "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended",
        [Profile.XRechnung1] = "urn:cen.eu:en16931:2017:compliant:xoev-de:kosit:standard:xrechnung_1.2",
        [Profile.XRechnung] = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0",
    };

    public string? InvoiceNo { get; set; }
    public DateTime? InvoiceDate { get; set; }
    public CurrencyCodes Currency { get; set; } = CurrencyCodes.EUR;
    public InvoiceType Type { get; set; } = InvoiceType.Invoice;
    public Profile Profile { get; set; } = Profile.Basic;
    public string? BusinessProcess { get; set; }
    public string? ReferenceOrderNo { get; set; }
    public string? PaymentReference { get; set; }
    public DateTime? ActualDeliveryDate { get; set; }
    public DateTime? BillingPeriodStart { get; set; }
    public DateTime? BillingPeriodEnd { get; set; }
    public List<string> Notes { get; } = [];

    public Party? Seller { get; set; }
    public Contact? SellerContact { get; set; }
    public ElectronicAddress? SellerElectronicAddress { get; set; }
    public List<TaxRegistration> SellerTaxRegistration { get; } = [];
    public Party? Buyer { get; set; }
    public Contact? BuyerContact { get; set; }
    public ElectronicAddress? BuyerElectronicAddress { get; set; }
    public List<TaxRegistration> BuyerTaxRegistration { get; } = [];

    public List<TradeLineItem> TradeLineItems { get; } = [];
    public List<Tax> Taxes { get; } = [];
    public List<PaymentTerms> PaymentTerms { get; } = [];
    public List<BankAccount> CreditorBankAccounts { get; } = [];
    public PaymentMeans? PaymentMeans { get; set; }
    public List<InvoiceReferencedDocument> InvoiceReferencedDocuments { get; } = [];

    public decimal? LineTotalAmount { get; set; }
    public decimal? ChargeTotalAmount { get; set; }
    public decimal? AllowanceTotalAmount { get; set; }
    public decimal? TaxBasisAmount { get; set; }
    public decimal? TaxTotalAmount { get; set; }
    public decimal? GrandTotalAmount { get; set; }
    public decimal? TotalPrepaidAmount { get; set; }
    public decimal? DuePayableAmount { get; set; }

    public static InvoiceDescriptor CreateInvoice(string invoiceNo, DateTime invoiceDate, CurrencyCodes currency)
        => new() { InvoiceNo = invoiceNo, InvoiceDate = invoiceDate, Currency = currency };

    public void AddInvoiceReferencedDocument(string id, DateTime? issueDateTime)
        => InvoiceReferencedDocuments.Add(new InvoiceReferencedDocument { ID = id, IssueDateTime = issueDateTime });

    public void SetSeller(string name, string? postcode, string? city, string? street, CountryCodes country,
        string? id = null, GlobalID? globalID = null, string? legalOrganizationID = null, string? description = null)
        => Seller = new Party
        {
            Name = name, Postcode = postcode, City = city, Street = street, Country = country,
            ID = id is null ? null : new GlobalID { ID = id }, GlobalID = globalID,
            LegalOrganizationID = legalOrganizationID, Description = description
        };

    public void SetBuyer(string name, string? postcode, string? city, string? street, CountryCodes country, string? id = null)
        => Buyer = new Party
        {
            Name = name, Postcode = postcode, City = city, Street = street, Country = country,
            ID = string.IsNullOrEmpty(id) ? null : new GlobalID { ID = id }
        };

    public void SetSellerContact(string? name, string? orgunit, string? emailAddress, string? phoneno)
        => SellerContact = new Contact { Name = name, OrgUnit = orgunit, EmailAddress = emailAddress, PhoneNo = phoneno };

    public void SetBuyerContact(string? name, string? orgunit, string? emailAddress, string? phoneno, string? faxno)
        => BuyerContact = new Contact { Name = name, OrgUnit = orgunit, EmailAddress = emailAddress, PhoneNo = phoneno, FaxNo = faxno };

    public void SetSellerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme)
        => SellerElectronicAddress = new ElectronicAddress { Address = address, ElectronicAddressSchemeID = scheme };

    public void SetBuyerElectronicAddress(string address, ElectronicAddressSchemeIdentifiers scheme)
        => BuyerElectronicAddress = new ElectronicAddress { Address = address, ElectronicAddressSchemeID = scheme };

    public void AddSellerTaxRegistration(string no, TaxRegistrationSchemeID scheme)
        => SellerTaxRegistration.Add(new TaxRegistration { No = no, SchemeID = scheme });

    public void AddBuyerTaxRegistration(string no, TaxRegistrationSchemeID scheme)
        => BuyerTaxRegistration.Add(new TaxRegistration { No = no, SchemeID = scheme });

    public void SetBillingPeriod(DateTime start, DateTime end)
    {
        BillingPeriodStart = start;
        BillingPeriodEnd = end;
    }

    public void AddNote(string note) => Notes.Add(note);

    public TradeLineItem AddTradeLineItem(string lineID, string name, decimal netUnitPrice, QuantityCodes unitCode,
        string? description, decimal? grossUnitPrice, decimal? unitQuantity, decimal billedQuantity,
        decimal? lineTotalAmount, TaxTypes taxType, TaxCategoryCodes categoryCode, decimal taxPercent)
    {
        var p = new TradeLineItem
        {
            LineID = lineID, Name = name, NetUnitPrice = netUnitPrice, UnitCode = unitCode, Description = description,
            GrossUnitPrice = grossUnitPrice, UnitQuantity = unitQuantity, BilledQuantity = billedQuantity,
            LineTotalAmount = lineTotalAmount, TaxType = taxType, TaxCategoryCode = categoryCode, TaxPercent = taxPercent
        };
        TradeLineItems.Add(p);
        return p;
    }

    /// <summary>
    /// This stub accepts taxPointDate but drops it, so no tax point date ever reaches the Tax or
    /// the written XML, whereas the ZUGFeRD library records it on the tax and writes it out.
    /// </summary>
    public void AddApplicableTradeTax(decimal basisAmount, decimal percent, decimal taxAmount, TaxTypes typeCode,
        TaxCategoryCodes? categoryCode = null, string? exemptionReasonCode = null, DateTime? taxPointDate = null,
        string? exemptionReason = null)
        => Taxes.Add(new Tax
        {
            BasisAmount = basisAmount, Percent = percent, TaxAmount = taxAmount, TypeCode = typeCode,
            CategoryCode = categoryCode, ExemptionReasonCode = exemptionReasonCode, ExemptionReason = exemptionReason
        });

    public void SetTotals(decimal? lineTotalAmount, decimal? chargeTotalAmount, decimal? allowanceTotalAmount,
        decimal? taxBasisAmount, decimal? taxTotalAmount, decimal? grandTotalAmount, decimal? totalPrepaidAmount,
        decimal? duePayableAmount)
    {
        LineTotalAmount = lineTotalAmount;
        ChargeTotalAmount = chargeTotalAmount;
        AllowanceTotalAmount = allowanceTotalAmount;
        TaxBasisAmount = taxBasisAmount;
        TaxTotalAmount = taxTotalAmount;
        GrandTotalAmount = grandTotalAmount;
        TotalPrepaidAmount = totalPrepaidAmount;
        DuePayableAmount = duePayableAmount;
    }

    public void SetPaymentMeans(PaymentMeansTypeCodes typeCode, string? information)
        => PaymentMeans = new PaymentMeans { TypeCode = typeCode, Information = information };

    public void AddCreditorFinancialAccount(string iban, string? bic, string? id = null, string? bankleitzahl = null,
        string? bankName = null, string? name = null)
        => CreditorBankAccounts.Add(new BankAccount { IBAN = iban, BIC = bic, ID = id, Bankleitzahl = bankleitzahl, BankName = bankName, Name = name });

    public void AddTradePaymentTerms(string description, DateTime? dueDate = null)
        => PaymentTerms.Add(new PaymentTerms { Description = description, DueDate = dueDate });

    // ───────────────────────────────────────────── Schreiben

    /// <summary>Schreibt die Rechnung als CII-XML im angegebenen Profil.</summary>
    public void Save(Stream stream, ZUGFeRDVersion version, Profile profile)
    {
        // The version argument is never read in this stub; output is always the one CII layout
        // built below, whereas the ZUGFeRD library picks its writer by the requested version.
        Profile = profile;
        var wurzel = new XElement(Rsm + "CrossIndustryInvoice",
            new XAttribute(XNamespace.Xmlns + "rsm", Rsm), new XAttribute(XNamespace.Xmlns + "ram", Ram),
            new XAttribute(XNamespace.Xmlns + "qdt", Qdt), new XAttribute(XNamespace.Xmlns + "udt", Udt),
            new XElement(Rsm + "ExchangedDocumentContext",
                BusinessProcess is null ? null : new XElement(Ram + "BusinessProcessSpecifiedDocumentContextParameter", new XElement(Ram + "ID", BusinessProcess)),
                new XElement(Ram + "GuidelineSpecifiedDocumentContextParameter", new XElement(Ram + "ID", Kennungen[profile]))),
            new XElement(Rsm + "ExchangedDocument",
                new XElement(Ram + "ID", InvoiceNo),
                new XElement(Ram + "TypeCode", (int)Type),
                Datum(Ram + "IssueDateTime", InvoiceDate, Udt),
                Notes.Select(n => new XElement(Ram + "IncludedNote", new XElement(Ram + "Content", n)))),
            new XElement(Rsm + "SupplyChainTradeTransaction",
                TradeLineItems.Select(Position),
                new XElement(Ram + "ApplicableHeaderTradeAgreement",
                    Text(Ram + "BuyerReference", ReferenceOrderNo),
                    Partei(Ram + "SellerTradeParty", Seller, SellerContact, SellerElectronicAddress, SellerTaxRegistration),
                    Partei(Ram + "BuyerTradeParty", Buyer, BuyerContact, BuyerElectronicAddress, BuyerTaxRegistration)),
                new XElement(Ram + "ApplicableHeaderTradeDelivery",
                    ActualDeliveryDate is null ? null : new XElement(Ram + "ActualDeliverySupplyChainEvent",
                        Datum(Ram + "OccurrenceDateTime", ActualDeliveryDate, Udt))),
                Abrechnung()));
        using var schreiber = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true, Encoding = new System.Text.UTF8Encoding(false), CloseOutput = false });
        new XDocument(new XDeclaration("1.0", "UTF-8", null), wurzel).Save(schreiber);
    }

    private XElement Abrechnung()
    {
        var w = Currency.ToString();
        return new XElement(Ram + "ApplicableHeaderTradeSettlement",
            Text(Ram + "PaymentReference", PaymentReference),
            new XElement(Ram + "InvoiceCurrencyCode", w),
            PaymentMeans is null ? null : new XElement(Ram + "SpecifiedTradeSettlementPaymentMeans",
                PaymentMeans.TypeCode is { } tc ? new XElement(Ram + "TypeCode", (int)tc) : null,
                Text(Ram + "Information", PaymentMeans.Information),
                CreditorBankAccounts.Select(k => new XElement(Ram + "PayeePartyCreditorFinancialAccount",
                    Text(Ram + "IBANID", k.IBAN), Text(Ram + "AccountName", k.Name), Text(Ram + "ProprietaryID", k.ID)))
                .Concat(CreditorBankAccounts.Where(k => k.BIC is not null).Take(1).Select(k =>
                    new XElement(Ram + "PayeeSpecifiedCreditorFinancialInstitution", new XElement(Ram + "BICID", k.BIC))))),
            Taxes.Select(t => new XElement(Ram + "ApplicableTradeTax",
                Betrag(Ram + "CalculatedAmount", t.TaxAmount),
                new XElement(Ram + "TypeCode", t.TypeCode.ToString()),
                Text(Ram + "ExemptionReason", t.ExemptionReason),
                Betrag(Ram + "BasisAmount", t.BasisAmount),
                t.CategoryCode is { } k ? new XElement(Ram + "CategoryCode", k.ToString()) : null,
                Text(Ram + "ExemptionReasonCode", t.ExemptionReasonCode),
                Betrag(Ram + "RateApplicablePercent", t.Percent))),
            BillingPeriodStart is null && BillingPeriodEnd is null ? null : new XElement(Ram + "BillingSpecifiedPeriod",
                Datum(Ram + "StartDateTime", BillingPeriodStart, Udt), Datum(Ram + "EndDateTime", BillingPeriodEnd, Udt)),
            PaymentTerms.Select(p => new XElement(Ram + "SpecifiedTradePaymentTerms",
                Text(Ram + "Description", p.Description), Datum(Ram + "DueDateDateTime", p.DueDate, Udt))),
            new XElement(Ram + "SpecifiedTradeSettlementHeaderMonetarySummation",
                Betrag(Ram + "LineTotalAmount", LineTotalAmount),
                Betrag(Ram + "ChargeTotalAmount", ChargeTotalAmount),
                Betrag(Ram + "AllowanceTotalAmount", AllowanceTotalAmount),
                Betrag(Ram + "TaxBasisTotalAmount", TaxBasisAmount),
                TaxTotalAmount is { } steuer ? new XElement(Ram + "TaxTotalAmount", new XAttribute("currencyID", w), Zahl(steuer)) : null,
                Betrag(Ram + "GrandTotalAmount", GrandTotalAmount),
                Betrag(Ram + "TotalPrepaidAmount", TotalPrepaidAmount),
                Betrag(Ram + "DuePayableAmount", DuePayableAmount)),
            InvoiceReferencedDocuments.Select(r => new XElement(Ram + "InvoiceReferencedDocument",
                Text(Ram + "IssuerAssignedID", r.ID), Datum(Ram + "FormattedIssueDateTime", r.IssueDateTime, Qdt))));
    }

    private static XElement Position(TradeLineItem p) => new(Ram + "IncludedSupplyChainTradeLineItem",
        new XElement(Ram + "AssociatedDocumentLineDocument", new XElement(Ram + "LineID", p.LineID)),
        new XElement(Ram + "SpecifiedTradeProduct", Text(Ram + "Name", p.Name), Text(Ram + "Description", p.Description)),
        new XElement(Ram + "SpecifiedLineTradeAgreement",
            p.GrossUnitPrice is { } brutto ? new XElement(Ram + "GrossPriceProductTradePrice", new XElement(Ram + "ChargeAmount", Zahl(brutto))) : null,
            new XElement(Ram + "NetPriceProductTradePrice", new XElement(Ram + "ChargeAmount", Zahl(p.NetUnitPrice)),
                p.UnitQuantity is { } uq ? new XElement(Ram + "BasisQuantity", Zahl(uq)) : null)),
        new XElement(Ram + "SpecifiedLineTradeDelivery",
            new XElement(Ram + "BilledQuantity", p.UnitCode is { } e ? new XAttribute("unitCode", Code(e)) : null, Zahl(p.BilledQuantity))),
        new XElement(Ram + "SpecifiedLineTradeSettlement",
            new XElement(Ram + "ApplicableTradeTax",
                new XElement(Ram + "TypeCode", p.TaxType.ToString()),
                p.TaxCategoryCode is { } k ? new XElement(Ram + "CategoryCode", k.ToString()) : null,
                Betrag(Ram + "RateApplicablePercent", p.TaxPercent)),
            p.TradeAllowances.Select(a => new XElement(Ram + "SpecifiedTradeAllowanceCharge",
                new XElement(Ram + "ChargeIndicator", new XElement(Udt + "Indicator", "false")),
                a.ChargePercentage is { } pz ? new XElement(Ram + "CalculationPercent", Zahl(pz)) : null,
                Betrag(Ram + "BasisAmount", a.BasisAmount),
                Betrag(Ram + "ActualAmount", a.ActualAmount),
                Text(Ram + "Reason", a.Reason))),
            new XElement(Ram + "SpecifiedTradeSettlementLineMonetarySummation", Betrag(Ram + "LineTotalAmount", p.LineTotalAmount))));

    private static XElement Partei(XName name, Party? p, Contact? kontakt, ElectronicAddress? adresse, List<TaxRegistration> steuer)
        => new(name,
            p?.ID?.ID is { } id ? new XElement(Ram + "ID", p.ID.SchemeID is { } s ? new XAttribute("schemeID", s) : null, id) : null,
            p?.GlobalID?.ID is { } gid ? new XElement(Ram + "GlobalID", p.GlobalID.SchemeID is { } gs ? new XAttribute("schemeID", gs) : null, gid) : null,
            Text(Ram + "Name", p?.Name),
            Text(Ram + "Description", p?.Description),
            p?.LegalOrganizationID is { } lo ? new XElement(Ram + "SpecifiedLegalOrganization", new XElement(Ram + "ID", lo)) : null,
            kontakt is null ? null : new XElement(Ram + "DefinedTradeContact",
                Text(Ram + "PersonName", kontakt.Name),
                Text(Ram + "DepartmentName", kontakt.OrgUnit),
                string.IsNullOrEmpty(kontakt.PhoneNo) ? null : new XElement(Ram + "TelephoneUniversalCommunication", new XElement(Ram + "CompleteNumber", kontakt.PhoneNo)),
                string.IsNullOrEmpty(kontakt.FaxNo) ? null : new XElement(Ram + "FaxUniversalCommunication", new XElement(Ram + "CompleteNumber", kontakt.FaxNo)),
                string.IsNullOrEmpty(kontakt.EmailAddress) ? null : new XElement(Ram + "EmailURIUniversalCommunication", new XElement(Ram + "URIID", kontakt.EmailAddress))),
            p is null ? null : new XElement(Ram + "PostalTradeAddress",
                Text(Ram + "PostcodeCode", p.Postcode), Text(Ram + "LineOne", p.Street), Text(Ram + "CityName", p.City),
                p.Country is { } land ? new XElement(Ram + "CountryID", land.ToString()) : null),
            adresse?.Address is { } a ? new XElement(Ram + "URIUniversalCommunication",
                new XElement(Ram + "URIID", new XAttribute("schemeID", adresse.ElectronicAddressSchemeID.ToString()), a)) : null,
            steuer.Select(t => new XElement(Ram + "SpecifiedTaxRegistration", new XElement(Ram + "ID", new XAttribute("schemeID", t.SchemeID.ToString()), t.No))));

    /// <summary>Einheitencodes, die mit einer Ziffer beginnen, stehen in der Aufzählung mit Unterstrich.</summary>
    private static string Code(QuantityCodes e) => e.ToString().TrimStart('_');

    private static XElement? Text(XName name, string? wert) => string.IsNullOrEmpty(wert) ? null : new XElement(name, wert);

    private static string Zahl(decimal wert) => wert.ToString(CultureInfo.InvariantCulture);

    private static XElement? Betrag(XName name, decimal? wert)
        => wert is { } w ? new XElement(name, Math.Round(w, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture)) : null;

    private static XElement? Datum(XName name, DateTime? wert, XNamespace typ)
        => wert is { } d ? new XElement(name, new XElement(typ + "DateTimeString", new XAttribute("format", "102"), d.ToString("yyyyMMdd", CultureInfo.InvariantCulture))) : null;
}
