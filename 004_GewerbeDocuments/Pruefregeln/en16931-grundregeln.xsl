<?xml version="1.0" encoding="UTF-8"?>
<!-- Grundregeln der EN 16931 (Pflichtangaben, Positionen, Summen) für CII und UBL, in der
     übersetzten Schematron-Form (XSLT mit svrl-Meldungen), die Gewerbe.Documents.Pruefung ausführt. -->
<xsl:stylesheet version="2.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:xs="http://www.w3.org/2001/XMLSchema" xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:schxslt="https://doi.org/10.5281/zenodo.1495494"
    xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
    xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
    xmlns:udt="urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"
    xmlns:inv="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
    xmlns:cn="urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2">
  <xsl:template match="/">
    <svrl:schematron-output title="EN 16931 Grundregeln"/>
  </xsl:template>
  <xsl:template match="rsm:CrossIndustryInvoice" mode="d7" priority="10">
    <xsl:choose>
      <xsl:when test="false()"/>
      <xsl:otherwise>
        <schxslt:rule pattern="cii-kopf">
          <xsl:if test="not(rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID)">
            <svrl:failed-assert id="BR-01" flag="fatal"><svrl:text>[BR-01] An Invoice shall have a Specification identifier (BT-24).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:ExchangedDocument/ram:ID)">
            <svrl:failed-assert id="BR-02" flag="fatal"><svrl:text>[BR-02] An Invoice shall have an Invoice number (BT-1).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString)">
            <svrl:failed-assert id="BR-03" flag="fatal"><svrl:text>[BR-03] An Invoice shall have an Invoice issue date (BT-2).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:ExchangedDocument/ram:TypeCode)">
            <svrl:failed-assert id="BR-04" flag="fatal"><svrl:text>[BR-04] An Invoice shall have an Invoice type code (BT-3).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:InvoiceCurrencyCode)">
            <svrl:failed-assert id="BR-05" flag="fatal"><svrl:text>[BR-05] An Invoice shall have an Invoice currency code (BT-5).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:Name)">
            <svrl:failed-assert id="BR-06" flag="fatal"><svrl:text>[BR-06] An Invoice shall contain the Seller name (BT-27).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:Name)">
            <svrl:failed-assert id="BR-07" flag="fatal"><svrl:text>[BR-07] An Invoice shall contain the Buyer name (BT-44).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:PostalTradeAddress)">
            <svrl:failed-assert id="BR-08" flag="fatal"><svrl:text>[BR-08] An Invoice shall contain the Seller postal address (BG-5).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:SellerTradeParty/ram:PostalTradeAddress/ram:CountryID)">
            <svrl:failed-assert id="BR-09" flag="fatal"><svrl:text>[BR-09] The Seller postal address shall contain a Seller country code (BT-40).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:PostalTradeAddress)">
            <svrl:failed-assert id="BR-10" flag="fatal"><svrl:text>[BR-10] An Invoice shall contain the Buyer postal address (BG-8).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/ram:BuyerTradeParty/ram:PostalTradeAddress/ram:CountryID)">
            <svrl:failed-assert id="BR-11" flag="fatal"><svrl:text>[BR-11] The Buyer postal address shall contain a Buyer country code (BT-55).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:LineTotalAmount)">
            <svrl:failed-assert id="BR-12" flag="fatal"><svrl:text>[BR-12] An Invoice shall have the Sum of Invoice line net amount (BT-106).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxBasisTotalAmount)">
            <svrl:failed-assert id="BR-13" flag="fatal"><svrl:text>[BR-13] An Invoice shall have the Invoice total amount without VAT (BT-109).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:GrandTotalAmount)">
            <svrl:failed-assert id="BR-14" flag="fatal"><svrl:text>[BR-14] An Invoice shall have the Invoice total amount with VAT (BT-112).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:DuePayableAmount)">
            <svrl:failed-assert id="BR-15" flag="fatal"><svrl:text>[BR-15] An Invoice shall have the Amount due for payment (BT-115).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem)">
            <svrl:failed-assert id="BR-16" flag="fatal"><svrl:text>[BR-16] An Invoice shall have at least one Invoice line (BG-25).</svrl:text></svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="ram:IncludedSupplyChainTradeLineItem" mode="d7" priority="10">
    <xsl:choose>
      <xsl:when test="false()"/>
      <xsl:otherwise>
        <schxslt:rule pattern="cii-position">
          <xsl:if test="not(ram:AssociatedDocumentLineDocument/ram:LineID)">
            <svrl:failed-assert id="BR-21" flag="fatal"><svrl:text>[BR-21] Each Invoice line shall have an Invoice line identifier (BT-126).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(ram:SpecifiedLineTradeDelivery/ram:BilledQuantity)">
            <svrl:failed-assert id="BR-22" flag="fatal"><svrl:text>[BR-22] Each Invoice line shall have an Invoiced quantity (BT-129).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(ram:SpecifiedLineTradeDelivery/ram:BilledQuantity/@unitCode)">
            <svrl:failed-assert id="BR-23" flag="fatal"><svrl:text>[BR-23] An Invoice line shall have an Invoiced quantity unit of measure code (BT-130).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount)">
            <svrl:failed-assert id="BR-24" flag="fatal"><svrl:text>[BR-24] Each Invoice line shall have an Invoice line net amount (BT-131).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(ram:SpecifiedTradeProduct/ram:Name)">
            <svrl:failed-assert id="BR-25" flag="fatal"><svrl:text>[BR-25] Each Invoice line shall contain the Item name (BT-153).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount)">
            <svrl:failed-assert id="BR-26" flag="fatal"><svrl:text>[BR-26] Each Invoice line shall contain the Item net price (BT-146).</svrl:text></svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="ram:SpecifiedTradeSettlementHeaderMonetarySummation" mode="d7" priority="10">
    <xsl:choose>
      <xsl:when test="false()"/>
      <xsl:otherwise>
        <schxslt:rule pattern="cii-summen">
          <xsl:if test="not(not(ram:LineTotalAmount) or sum(for $x in (ram:LineTotalAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (../../ram:IncludedSupplyChainTradeLineItem/ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-10" flag="fatal"><svrl:text>[BR-CO-10] Sum of Invoice line net amount (BT-106) = Σ Invoice line net amount (BT-131).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(not(ram:TaxBasisTotalAmount) or sum(for $x in (ram:TaxBasisTotalAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (ram:LineTotalAmount) return xs:decimal(normalize-space($x))) - sum(for $x in (ram:AllowanceTotalAmount) return xs:decimal(normalize-space($x))) + sum(for $x in (ram:ChargeTotalAmount) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-13" flag="fatal"><svrl:text>[BR-CO-13] Invoice total amount without VAT (BT-109) = Σ Invoice line net amount (BT-131) - Sum of allowances (BT-107) + Sum of charges (BT-108).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(not(ram:GrandTotalAmount) or sum(for $x in (ram:GrandTotalAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (ram:TaxBasisTotalAmount) return xs:decimal(normalize-space($x))) + sum(for $x in (ram:TaxTotalAmount[not(@currencyID) or @currencyID = ../../ram:InvoiceCurrencyCode]) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-15" flag="fatal"><svrl:text>[BR-CO-15] Invoice total amount with VAT (BT-112) = Invoice total amount without VAT (BT-109) + Invoice total VAT amount (BT-110).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(not(ram:DuePayableAmount) or sum(for $x in (ram:DuePayableAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (ram:GrandTotalAmount) return xs:decimal(normalize-space($x))) - sum(for $x in (ram:TotalPrepaidAmount) return xs:decimal(normalize-space($x))) + sum(for $x in (ram:RoundingAmount) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-16" flag="fatal"><svrl:text>[BR-CO-16] Amount due for payment (BT-115) = Invoice total amount with VAT (BT-112) - Paid amount (BT-113) + Rounding amount (BT-114).</svrl:text></svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="inv:Invoice | cn:CreditNote" mode="d7" priority="10">
    <xsl:choose>
      <xsl:when test="false()"/>
      <xsl:otherwise>
        <schxslt:rule pattern="ubl-kopf">
          <xsl:if test="not(cbc:CustomizationID)">
            <svrl:failed-assert id="BR-01" flag="fatal"><svrl:text>[BR-01] An Invoice shall have a Specification identifier (BT-24).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cbc:ID)">
            <svrl:failed-assert id="BR-02" flag="fatal"><svrl:text>[BR-02] An Invoice shall have an Invoice number (BT-1).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cbc:IssueDate)">
            <svrl:failed-assert id="BR-03" flag="fatal"><svrl:text>[BR-03] An Invoice shall have an Invoice issue date (BT-2).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cbc:InvoiceTypeCode | cbc:CreditNoteTypeCode)">
            <svrl:failed-assert id="BR-04" flag="fatal"><svrl:text>[BR-04] An Invoice shall have an Invoice type code (BT-3).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cbc:DocumentCurrencyCode)">
            <svrl:failed-assert id="BR-05" flag="fatal"><svrl:text>[BR-05] An Invoice shall have an Invoice currency code (BT-5).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName)">
            <svrl:failed-assert id="BR-06" flag="fatal"><svrl:text>[BR-06] An Invoice shall contain the Seller name (BT-27).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName)">
            <svrl:failed-assert id="BR-07" flag="fatal"><svrl:text>[BR-07] An Invoice shall contain the Buyer name (BT-44).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:AccountingSupplierParty/cac:Party/cac:PostalAddress)">
            <svrl:failed-assert id="BR-08" flag="fatal"><svrl:text>[BR-08] An Invoice shall contain the Seller postal address (BG-5).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:AccountingSupplierParty/cac:Party/cac:PostalAddress/cac:Country/cbc:IdentificationCode)">
            <svrl:failed-assert id="BR-09" flag="fatal"><svrl:text>[BR-09] The Seller postal address shall contain a Seller country code (BT-40).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:AccountingCustomerParty/cac:Party/cac:PostalAddress)">
            <svrl:failed-assert id="BR-10" flag="fatal"><svrl:text>[BR-10] An Invoice shall contain the Buyer postal address (BG-8).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:AccountingCustomerParty/cac:Party/cac:PostalAddress/cac:Country/cbc:IdentificationCode)">
            <svrl:failed-assert id="BR-11" flag="fatal"><svrl:text>[BR-11] The Buyer postal address shall contain a Buyer country code (BT-55).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:LegalMonetaryTotal/cbc:LineExtensionAmount)">
            <svrl:failed-assert id="BR-12" flag="fatal"><svrl:text>[BR-12] An Invoice shall have the Sum of Invoice line net amount (BT-106).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount)">
            <svrl:failed-assert id="BR-13" flag="fatal"><svrl:text>[BR-13] An Invoice shall have the Invoice total amount without VAT (BT-109).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount)">
            <svrl:failed-assert id="BR-14" flag="fatal"><svrl:text>[BR-14] An Invoice shall have the Invoice total amount with VAT (BT-112).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:LegalMonetaryTotal/cbc:PayableAmount)">
            <svrl:failed-assert id="BR-15" flag="fatal"><svrl:text>[BR-15] An Invoice shall have the Amount due for payment (BT-115).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:InvoiceLine | cac:CreditNoteLine)">
            <svrl:failed-assert id="BR-16" flag="fatal"><svrl:text>[BR-16] An Invoice shall have at least one Invoice line (BG-25).</svrl:text></svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="cac:InvoiceLine | cac:CreditNoteLine" mode="d7" priority="10">
    <xsl:choose>
      <xsl:when test="false()"/>
      <xsl:otherwise>
        <schxslt:rule pattern="ubl-position">
          <xsl:if test="not(cbc:ID)">
            <svrl:failed-assert id="BR-21" flag="fatal"><svrl:text>[BR-21] Each Invoice line shall have an Invoice line identifier (BT-126).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cbc:InvoicedQuantity | cbc:CreditedQuantity)">
            <svrl:failed-assert id="BR-22" flag="fatal"><svrl:text>[BR-22] Each Invoice line shall have an Invoiced quantity (BT-129).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not((cbc:InvoicedQuantity | cbc:CreditedQuantity)/@unitCode)">
            <svrl:failed-assert id="BR-23" flag="fatal"><svrl:text>[BR-23] An Invoice line shall have an Invoiced quantity unit of measure code (BT-130).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cbc:LineExtensionAmount)">
            <svrl:failed-assert id="BR-24" flag="fatal"><svrl:text>[BR-24] Each Invoice line shall have an Invoice line net amount (BT-131).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:Item/cbc:Name)">
            <svrl:failed-assert id="BR-25" flag="fatal"><svrl:text>[BR-25] Each Invoice line shall contain the Item name (BT-153).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(cac:Price/cbc:PriceAmount)">
            <svrl:failed-assert id="BR-26" flag="fatal"><svrl:text>[BR-26] Each Invoice line shall contain the Item net price (BT-146).</svrl:text></svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="inv:Invoice/cac:LegalMonetaryTotal | cn:CreditNote/cac:LegalMonetaryTotal" mode="d7" priority="10">
    <xsl:choose>
      <xsl:when test="false()"/>
      <xsl:otherwise>
        <schxslt:rule pattern="ubl-summen">
          <xsl:if test="not(not(cbc:LineExtensionAmount) or sum(for $x in (cbc:LineExtensionAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (../cac:InvoiceLine/cbc:LineExtensionAmount | ../cac:CreditNoteLine/cbc:LineExtensionAmount) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-10" flag="fatal"><svrl:text>[BR-CO-10] Sum of Invoice line net amount (BT-106) = Σ Invoice line net amount (BT-131).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(not(cbc:TaxExclusiveAmount) or sum(for $x in (cbc:TaxExclusiveAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (cbc:LineExtensionAmount) return xs:decimal(normalize-space($x))) - sum(for $x in (cbc:AllowanceTotalAmount) return xs:decimal(normalize-space($x))) + sum(for $x in (cbc:ChargeTotalAmount) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-13" flag="fatal"><svrl:text>[BR-CO-13] Invoice total amount without VAT (BT-109) = Σ Invoice line net amount (BT-131) - Sum of allowances (BT-107) + Sum of charges (BT-108).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(not(cbc:TaxInclusiveAmount) or sum(for $x in (cbc:TaxInclusiveAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (cbc:TaxExclusiveAmount) return xs:decimal(normalize-space($x))) + sum(for $x in (../cac:TaxTotal/cbc:TaxAmount[@currencyID = ../../cbc:DocumentCurrencyCode]) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-15" flag="fatal"><svrl:text>[BR-CO-15] Invoice total amount with VAT (BT-112) = Invoice total amount without VAT (BT-109) + Invoice total VAT amount (BT-110).</svrl:text></svrl:failed-assert>
          </xsl:if>
          <xsl:if test="not(not(cbc:PayableAmount) or sum(for $x in (cbc:PayableAmount) return xs:decimal(normalize-space($x))) = sum(for $x in (cbc:TaxInclusiveAmount) return xs:decimal(normalize-space($x))) - sum(for $x in (cbc:PrepaidAmount) return xs:decimal(normalize-space($x))) + sum(for $x in (cbc:PayableRoundingAmount) return xs:decimal(normalize-space($x))))">
            <svrl:failed-assert id="BR-CO-16" flag="fatal"><svrl:text>[BR-CO-16] Amount due for payment (BT-115) = Invoice total amount with VAT (BT-112) - Paid amount (BT-113) + Rounding amount (BT-114).</svrl:text></svrl:failed-assert>
          </xsl:if>
        </schxslt:rule>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>
</xsl:stylesheet>
