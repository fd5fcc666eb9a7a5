/*
 * Maps an ERechnungQuelle (stored document, sender, customer and optional original) onto a ZUGFeRD
 * InvoiceDescriptor and writes it as CII XML, or embeds given XML into an already rendered
 * PDF/A-3. Beschreibung holds the whole mapping and needs no PDF rendering. Xml calls it and
 * chooses the profile from the source format. Credit notes and cancellation invoices share one
 * sign factor, so their quantities and amounts are written negated. Einbetten is separate from the
 * other two: the caller passes both the PDF and the XML bytes, and it works through a temporary
 * folder that is removed afterwards.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Finanzen;

using QuestPDF.Fluent;

using s2industries.ZUGFeRD;

using DocFile = QuestPDF.Fluent.DocumentOperation.DocumentAttachment;
using DocRelationship = QuestPDF.Fluent.DocumentOperation.DocumentAttachmentRelationship;

namespace Gewerbe.Documents;

/// <summary>
/// Erzeugt E-Rechnungen (ZUGFeRD/Factur-X 2.3, CII) für Rechnungen und Gutschriften und bettet
/// sie in ein PDF/A-3 ein.
/// </summary>
public sealed class ERechnungErzeuger : IERechnungErzeuger
{
	/// <summary>Attachment-Name innerhalb der hybriden PDF; PDF/A-3-Konvention.</summary>
	public const string ZugferdDateiname = "factur-x.xml";

	/// <summary>Geschäftsprozesskennung (BT-23).</summary>
	public const string Geschaeftsprozess = "urn:fdc:peppol.eu:2017:poacc:billing:01:1.0";

	/// <summary>
	/// XMP-Erweiterungsschema für die Factur-X-Kennzeichnung (Name, Version, Konformität) der
	/// hybriden PDF/A-3.
	/// </summary>
	private const string XmpZugferd =
		"""
		<rdf:Description xmlns:fx="urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#" rdf:about="">
		  <fx:DocumentType>INVOICE</fx:DocumentType>
		  <fx:DocumentFileName>factur-x.xml</fx:DocumentFileName>
		  <fx:Version>1.0</fx:Version>
		  <fx:ConformanceLevel>EN 16931</fx:ConformanceLevel>
		</rdf:Description>
		<rdf:Description xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/"
		                 xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#"
		                 xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#" rdf:about="">
		  <pdfaExtension:schemas>
		    <rdf:Bag>
		      <rdf:li rdf:parseType="Resource">
		        <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
		        <pdfaSchema:namespaceURI>urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#</pdfaSchema:namespaceURI>
		        <pdfaSchema:prefix>fx</pdfaSchema:prefix>
		        <pdfaSchema:property>
		          <rdf:Seq>
		            <rdf:li rdf:parseType="Resource">
		              <pdfaProperty:name>DocumentFileName</pdfaProperty:name>
		              <pdfaProperty:valueType>Text</pdfaProperty:valueType>
		              <pdfaProperty:category>external</pdfaProperty:category>
		              <pdfaProperty:description>name of the embedded XML invoice file</pdfaProperty:description>
		            </rdf:li>
		            <rdf:li rdf:parseType="Resource">
		              <pdfaProperty:name>DocumentType</pdfaProperty:name>
		              <pdfaProperty:valueType>Text</pdfaProperty:valueType>
		              <pdfaProperty:category>external</pdfaProperty:category>
		              <pdfaProperty:description>INVOICE</pdfaProperty:description>
		            </rdf:li>
		            <rdf:li rdf:parseType="Resource">
		              <pdfaProperty:name>Version</pdfaProperty:name>
		              <pdfaProperty:valueType>Text</pdfaProperty:valueType>
		              <pdfaProperty:category>external</pdfaProperty:category>
		              <pdfaProperty:description>The actual version of the Factur-X XML schema</pdfaProperty:description>
		            </rdf:li>
		            <rdf:li rdf:parseType="Resource">
		              <pdfaProperty:name>ConformanceLevel</pdfaProperty:name>
		              <pdfaProperty:valueType>Text</pdfaProperty:valueType>
		              <pdfaProperty:category>external</pdfaProperty:category>
		              <pdfaProperty:description>The conformance level of the embedded Factur-X data</pdfaProperty:description>
		            </rdf:li>
		          </rdf:Seq>
		        </pdfaSchema:property>
		      </rdf:li>
		    </rdf:Bag>
		  </pdfaExtension:schemas>
		</rdf:Description>
		""";

	public byte[] Xml(ERechnungQuelle q)
	{
		var d = Beschreibung(q);
		// Format XRechnung is saved with the XRechnung profile and any other format with
		// Comfort, the EN 16931 level that the embedded XMP declares; both use schema version 2.3.
		var profil = q.Format == ERechnungFormat.XRechnung ? Profile.XRechnung : Profile.Comfort;
		using var ms = new MemoryStream();
		d.Save(ms, ZUGFeRDVersion.Version23, profil);
		return ms.ToArray();
	}

	/// <summary>Erzeugung ohne QuestPDF.</summary>
	public static InvoiceDescriptor Beschreibung(ERechnungQuelle q)
	{
		var beleg = q.Beleg;
		var absender = q.Absender;
		// Nummer becomes the invoice ID and is used again in the payment reference, so a document
		// without one is refused before anything is built.
		if (beleg.Nummer is null)
		{
			throw new GeschaeftsregelException("E-Rechnungen werden nur für gestellte Rechnungen erzeugt.");
		}
		// Both credit types are sent as credit notes; vorzeichen is -1 for them, so a line of 2 units
		// totalling 100.00 is written as -2 and -100.00.
		var gutschrift = beleg.Typ is BelegTyp.Gutschrift or BelegTyp.Stornorechnung;
		var vorzeichen = gutschrift ? -1m : 1m;

		var d = InvoiceDescriptor.CreateInvoice(beleg.Nummer, Datum(beleg.Belegdatum), CurrencyCodes.EUR);
		d.Type = gutschrift
			? InvoiceType.CreditNote
			: beleg.Rechnungsart == Rechnungsart.Teilrechnung ? InvoiceType.PartialInvoice : InvoiceType.Invoice;
		// The original invoice is referenced only for credit types, and only when that original
		// carries a number.
		if (gutschrift && q.Original?.Nummer is { } vonNummer)
		{
			d.AddInvoiceReferencedDocument(vonNummer, Datum(q.Original.Belegdatum));
		}
		d.BusinessProcess = Geschaeftsprozess;

		// Verkäufer – volle Anschrift und Firmenname gehören in den strukturierten Teil.
		var pflicht = absender.Pflichtangaben;
		var pflichtText = pflicht.Count > 0 ? string.Join("; ", pflicht) : null;
		// The tax number fills the seller id only when no VAT id is given; with a VAT id that
		// argument stays null and the tax number appears only as the FC registration below.
		string? seller = string.IsNullOrWhiteSpace(absender.UstIdNr) && !string.IsNullOrWhiteSpace(absender.Steuernummer)
			? absender.Steuernummer.Trim() : null;
		d.SetSeller(
			absender.Firmenname,
			absender.Plz,
			absender.Ort,
			absender.Strasse,
			Land(absender.Land),
			seller,
			null,
			null,
			pflichtText);
		// Without a signatory, the company name is used as the contact person's name.
		d.SetSellerContact(string.IsNullOrWhiteSpace(absender.Unterzeichner) ? absender.Firmenname : absender.Unterzeichner,
			"", absender.Email, absender.Telefon);
		if (!string.IsNullOrWhiteSpace(absender.Email))
		{
			d.SetSellerElectronicAddress(absender.Email, ElectronicAddressSchemeIdentifiers.EM);
		}
		if (!string.IsNullOrWhiteSpace(absender.Steuernummer))
		{
			d.AddSellerTaxRegistration(absender.Steuernummer, TaxRegistrationSchemeID.FC);
		}
		if (!string.IsNullOrWhiteSpace(absender.UstIdNr))
		{
			// Spaces are stripped from VAT ids, here and for the buyer as well.
			d.AddSellerTaxRegistration(absender.UstIdNr.Replace(" ", ""), TaxRegistrationSchemeID.VA);
		}

		var empf = beleg.Empfaenger;
		// The first recipient line is the buyer name and the customer number the buyer id; a
		// non-blank second line becomes the buyer contact name.
		d.SetBuyer(empf.Zeile1, empf.Plz, empf.Ort, empf.Strasse, Land(empf.Land), q.Kunde.Kundennummer);
		if (!string.IsNullOrWhiteSpace(empf.Zeile2))
		{
			d.SetBuyerContact(empf.Zeile2, "", "", "", "");
		}
		if (!string.IsNullOrWhiteSpace(q.Kunde.Email))
		{
			d.SetBuyerElectronicAddress(q.Kunde.Email.Trim(), ElectronicAddressSchemeIdentifiers.EM);
		}
		if (!string.IsNullOrWhiteSpace(q.Kunde.UstIdNr))
		{
			d.AddBuyerTaxRegistration(q.Kunde.UstIdNr.Replace(" ", ""), TaxRegistrationSchemeID.VA);
		}

		d.ReferenceOrderNo = q.Kaeuferreferenz;
		// BG-14 Rechnungszeitraum (BT-73/74); das Leistungsdatum (BT-72) ist dann das Ende des Zeitraums,
		// sonst der Leistungsbeginn bzw. das Belegdatum.
		if (beleg.LeistungVon is { } von && beleg.LeistungBis is { } bis && bis != von)
		{
			d.SetBillingPeriod(Datum(von), Datum(bis));
			d.ActualDeliveryDate = Datum(bis);
		}
		else
		{
			d.ActualDeliveryDate = Datum(beleg.LeistungVon ?? beleg.Belegdatum);
		}

		if (!string.IsNullOrWhiteSpace(beleg.Betreff))
		{
			d.AddNote(beleg.Betreff);
		}
		if (beleg.Steuerhinweis is { } sh)
		{
			d.AddNote(sh);
		}

		// Lines are sorted by Reihenfolge and numbered from 1 for the line ids, so the ids follow
		// print order rather than list order.
		foreach (var (p, n) in beleg.Positionen.OrderBy(p => p.Reihenfolge).Select((p, i) => (p, i + 1)))
		{
			var menge = vorzeichen * p.Menge;
			var gesamt = vorzeichen * p.Gesamt;
			var zeile = d.AddTradeLineItem(
				n.ToString(),
				p.Bezeichnung,
				p.Einzelpreis,
				Einheit(p.Einheit),
				p.Beschreibung,
				null,
				null,
				menge,
				gesamt,
				TaxTypes.VAT,
				Kategorie(p.UstKategorie),
				p.UstKategorie == UstKategorie.Kleinunternehmer ? 0 : p.UstSatz);
			// A discount is detected by comparing the rounded undiscounted amount with the line
			// total: 3 units at 10.00 with a total of 27.00 give 30.00, so an allowance of 3.00 is
			// added. For credit types both values are negative and the allowance is -3.00. The
			// percentage is passed only when it is positive.
			var ohneRabatt = Geld.Runden(menge * p.Einzelpreis);
			if (ohneRabatt != gesamt)
			{
				// Rabatt als Positionsabschlag: Grundbetrag ohne Rabatt, Abschlag als Differenz zum Positionsbetrag.
				zeile.AddSpecifiedTradeAllowance(CurrencyCodes.EUR, ohneRabatt, ohneRabatt - gesamt,
					p.RabattProzent > 0 ? p.RabattProzent : null, "Rabatt " + Geld.FormatProzent(p.RabattProzent));
			}
		}

		// The tax breakdown and totals are recomputed from the positions by BelegSummenBerechnung
		// and then signed with vorzeichen, so they carry the same sign as the line amounts.
		var s = BelegSummenBerechnung.Berechne(beleg.Positionen);
		foreach (var z in s.SteuerZeilen)
		{
			// Small-business lines are written with rate 0, category O and an exemption reason.
			d.AddApplicableTradeTax(vorzeichen * z.Basis,
				z.Kategorie == UstKategorie.Kleinunternehmer ? 0 : z.Satz, vorzeichen * z.Steuer, TaxTypes.VAT,
				Kategorie(z.Kategorie), null,
				null,
				z.Kategorie == UstKategorie.Kleinunternehmer ? "Kleinunternehmer gemäß § 19 UStG" : null);
		}

		var brutto = vorzeichen * s.Brutto;
		// No document-level charges, allowances or prepayments are used, so the amount due equals
		// gross.
		d.SetTotals(vorzeichen * s.Netto, 0, 0, vorzeichen * s.Netto, vorzeichen * s.Steuer, brutto, 0, brutto);

		// Bank-transfer details are added only for invoices with an IBAN. Credit types get
		// clearing between partners as payment means instead.
		if (!gutschrift && !string.IsNullOrWhiteSpace(absender.Iban))
		{
			d.SetPaymentMeans(PaymentMeansTypeCodes.SEPACreditTransfer, "Überweisung");
			d.AddCreditorFinancialAccount(Iban.Normalisiere(absender.Iban),
				string.IsNullOrWhiteSpace(absender.Bic) ? null : absender.Bic,
				null, null,
				string.IsNullOrWhiteSpace(absender.Bankname) ? null : absender.Bankname,
				absender.Kontoinhaber);
			d.PaymentReference = "Rechnung " + beleg.Nummer;
		}
		if (gutschrift)
		{
			d.SetPaymentMeans(PaymentMeansTypeCodes.ClearingBetweenPartners, "Erstattung bzw. Verrechnung");
		}

		// Invoices state either the due date from FaelligAm or immediate payment. The due date
		// itself is passed only for non-credit documents.
		var zahlungstext = beleg.Typ switch
		{
			BelegTyp.Gutschrift => "Bereits gezahlte Beträge werden erstattet bzw. verrechnet.",
			BelegTyp.Stornorechnung => "Der Preisnachlass wird mit der Rechnung " + q.Original?.Nummer + " verrechnet.",
			_ => beleg.FaelligAm is { } f ? "Zahlbar bis " + Geld.FormatDatum(f) + " ohne Abzug." : "Zahlbar sofort ohne Abzug."
		};
		d.AddTradePaymentTerms(zahlungstext, gutschrift ? null : (beleg.FaelligAm is { } fa ? Datum(fa) : null));
		return d;
	}

	/// <summary>
	/// Bettet die XML in das fertig gerenderte PDF/A-3 ein (Factur-X-Konvention: Attachment
	/// <c>factur-x.xml</c>, Relationship <c>Alternative</c>) und ergänzt die XMP-Metadaten.
	/// </summary>
	public byte[] Einbetten(byte[] pdfA3, byte[] xml, DateTime zeitpunktUtc)
	{
		// DocumentOperation works on file paths, so the input PDF and the XML are written to a
		// fresh working folder first. The XML file name doubles as the attachment name and key.
		var dir = Arbeitsordner.Neu("zugferd");
		try
		{
			var eingabe = Path.Combine(dir, "rechnung.pdf");
			var xmlDatei = Path.Combine(dir, ZugferdDateiname);
			var ausgabe = Path.Combine(dir, "zugferd.pdf");
			File.WriteAllBytes(eingabe, pdfA3);
			File.WriteAllBytes(xmlDatei, xml);
			// The attachment uses the Alternative relationship, and the XMP block declares the
			// embedded file's name, type, version and conformance level.
			DocumentOperation.LoadFile(eingabe)
				.AddAttachment(new DocFile
				{
					Key = ZugferdDateiname,
					FilePath = xmlDatei,
					AttachmentName = ZugferdDateiname,
					MimeType = "text/xml",
					Description = "Factur-X/ZUGFeRD-Rechnung (EN 16931)",
					Relationship = DocRelationship.Alternative,
					CreationDate = zeitpunktUtc,
					ModificationDate = zeitpunktUtc
				})
				.ExtendMetadata(XmpZugferd)
				.Save(ausgabe);
			return File.ReadAllBytes(ausgabe);
		}
		finally
		{
			// The folder is deleted whether saving succeeded or threw.
			Arbeitsordner.Loeschen(dir);
		}
	}

	// --- Mapping-Hilfen ---

	private static DateTime Datum(DateOnly d) => d.ToDateTime(TimeOnly.MinValue);

	/// <summary>
	/// Blank codes become DE; others are trimmed and upper-cased, so " at" parses to AT, and values
	/// that are not enum members also fall back to DE.
	/// </summary>
	private static CountryCodes Land(string? code)
	{
		var c = string.IsNullOrWhiteSpace(code) ? "DE" : code.Trim().ToUpperInvariant();
		return Enum.TryParse<CountryCodes>(c, out var country) ? country : CountryCodes.DE;
	}

	/// <summary>
	/// Small-business lines map to category O and every other category to S.
	/// </summary>
	private static TaxCategoryCodes Kategorie(UstKategorie k) => k switch
	{
		UstKategorie.Kleinunternehmer => TaxCategoryCodes.O,
		_ => TaxCategoryCodes.S
	};

	/// <summary>
	/// UN/ECE-Einheitencode (<see cref="Einheiten.ZuCode"/>) zur ZUGFeRD-Aufzählung; ist der Code
	/// kein gültiger Name, wird er mit vorangestelltem Unterstrich gesucht. Unbekannte Kürzel: <c>C62</c>.
	/// </summary>
	internal static QuantityCodes Einheit(string? anzeige)
	{
		// Enum member names cannot begin with a digit, which is why the underscored form is tried
		// second. A null from ZuCode yields C62.
		var code = Einheiten.ZuCode(anzeige) ?? "C62";
		return Enum.TryParse<QuantityCodes>(code, out var q)
			|| Enum.TryParse<QuantityCodes>("_" + code, out q)
			? q : QuantityCodes.C62;
	}
}
