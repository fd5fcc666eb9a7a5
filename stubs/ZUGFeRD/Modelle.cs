// Stand-in for the ZUGFeRD library (not served by this machine's package registry): the parts
// of an invoice as the Gewerbe documents fill and read them.
namespace s2industries.ZUGFeRD;

/// <summary>Kennung mit optionalem Schema.</summary>
public sealed class GlobalID
{
    public string? SchemeID { get; set; }
    public string? ID { get; set; }
}

/// <summary>Verkäufer oder Käufer.</summary>
public sealed class Party
{
    public string? Name { get; set; }
    public string? Postcode { get; set; }
    public string? City { get; set; }
    public string? Street { get; set; }
    public CountryCodes? Country { get; set; }
    public GlobalID? ID { get; set; }
    public GlobalID? GlobalID { get; set; }
    public string? LegalOrganizationID { get; set; }
    public string? Description { get; set; }
}

/// <summary>Ansprechpartner.</summary>
public sealed class Contact
{
    public string? Name { get; set; }
    public string? OrgUnit { get; set; }
    public string? EmailAddress { get; set; }
    public string? PhoneNo { get; set; }
    public string? FaxNo { get; set; }
}

/// <summary>Elektronische Adresse (BT-34/BT-49).</summary>
public sealed class ElectronicAddress
{
    public string? Address { get; set; }
    public ElectronicAddressSchemeIdentifiers ElectronicAddressSchemeID { get; set; }
}

/// <summary>Steuerregistrierung.</summary>
public sealed class TaxRegistration
{
    public string? No { get; set; }
    public TaxRegistrationSchemeID SchemeID { get; set; }
}

/// <summary>Umsatzsteueraufschlüsselung (BG-23).</summary>
public sealed class Tax
{
    public decimal BasisAmount { get; set; }
    public decimal Percent { get; set; }
    public decimal TaxAmount { get; set; }
    public TaxTypes TypeCode { get; set; }
    public TaxCategoryCodes? CategoryCode { get; set; }
    public string? ExemptionReasonCode { get; set; }
    public string? ExemptionReason { get; set; }
}

/// <summary>Zahlungsbedingung.</summary>
public sealed class PaymentTerms
{
    public string? Description { get; set; }
    public DateTime? DueDate { get; set; }
}

/// <summary>Bankverbindung des Zahlungsempfängers.</summary>
public sealed class BankAccount
{
    public string? IBAN { get; set; }
    public string? BIC { get; set; }
    public string? ID { get; set; }
    public string? Bankleitzahl { get; set; }
    public string? BankName { get; set; }
    public string? Name { get; set; }
}

/// <summary>Zahlungsart.</summary>
public sealed class PaymentMeans
{
    public PaymentMeansTypeCodes? TypeCode { get; set; }
    public string? Information { get; set; }
}

/// <summary>Verweis auf eine frühere Rechnung (BG-3).</summary>
public sealed class InvoiceReferencedDocument
{
    public string? ID { get; set; }
    public DateTime? IssueDateTime { get; set; }
}

/// <summary>Abschlag auf eine Position.</summary>
public sealed class TradeAllowance
{
    public CurrencyCodes Currency { get; set; }
    public decimal? BasisAmount { get; set; }
    public decimal ActualAmount { get; set; }
    public decimal? ChargePercentage { get; set; }
    public string? Reason { get; set; }
}

/// <summary>Rechnungsposition.</summary>
public sealed class TradeLineItem
{
    public string? LineID { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public decimal NetUnitPrice { get; set; }
    public decimal? GrossUnitPrice { get; set; }
    public decimal? UnitQuantity { get; set; }
    public QuantityCodes? UnitCode { get; set; }
    public decimal BilledQuantity { get; set; }
    public decimal? LineTotalAmount { get; set; }
    public TaxTypes TaxType { get; set; }
    public TaxCategoryCodes? TaxCategoryCode { get; set; }
    public decimal TaxPercent { get; set; }
    public List<TradeAllowance> TradeAllowances { get; } = [];

    public void AddSpecifiedTradeAllowance(CurrencyCodes currency, decimal? basisAmount, decimal actualAmount,
        decimal? chargePercentage, string? reason)
        => TradeAllowances.Add(new TradeAllowance
        {
            Currency = currency, BasisAmount = basisAmount, ActualAmount = actualAmount,
            ChargePercentage = chargePercentage, Reason = reason
        });
}
