/*
 * Turns uploaded bytes into structured invoice data. Lese checks whether the input is a PDF or
 * XML, takes the invoice XML from a PDF's embedded attachments if needed, and identifies the
 * syntax from the root element. The XML then goes to the validator and to ZUGFeRD-csharp's
 * InvoiceDescriptor. Amounts come from the document fields, with fallbacks derived from each other
 * or from the lines, and consistency checks collect readable notes. Unrecognised input yields
 * null, while XML that fails to load still returns a result marked invalid that carries the
 * validation outcome.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Finanzen;
using Gewerbe.Documents.Pruefung;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using s2industries.ZUGFeRD;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Gewerbe.Documents;

/// <summary>
/// Liest E-Rechnungen – reines PDF (ZUGFeRD/Factur-X mit eingebettetem XML), die XML-Datei allein (CII oder UBL: XRechnung oder EN 16931) –
/// auch Gutschriften/Rechnungskorrekturen (mit umgekehrten Vorzeichen).
/// </summary>
public sealed class ERechnungLeser : IERechnungLeser
{
   /// <summary>
   /// Validator used by Pruefe; if it is null, validation is skipped and results carry no Pruefung.
   /// </summary>
   private readonly ERechnungPruefer _pruefer;

   public ERechnungLeser()
   {
      _pruefer = ERechnungPruefer.Standard;
   }

   /// <summary>Prüft die E-Rechnung beim Einlesen nach EN 16931 mit dem angegebenen Prüfer.</summary>
   public ERechnungLeser(ERechnungPruefer pruefer)
   {
      _pruefer = pruefer;
   }

   /// <summary>
   /// Attachment names are lowercased before lookup, so the match ignores case; the first
   /// attachment matching any of these names wins.
   /// </summary>
   private static readonly string[] BekannteAnhaenge = { "factur-x.xml", "zugferd-invoice.xml", "xrechnung.xml", "zugferd.xml" };

   /// <summary>Liest das XML aus dem eingebetteten Anhang eines ZUGFeRD/Factur-X-PDF.</summary>
   private static byte[]? XmlAusPdf(byte[] pdf)
   {
#pragma warning disable CA1031 // beliebige Fehler beim Lesen des PDF → „kein XML gefunden" statt Absturz
      // Any failure while opening the PDF returns null, so Lese treats a damaged PDF like one
      // without invoice XML.
      try
      {
         using var dok = PdfDocument.Open(pdf);
         if (!dok.Advanced.TryGetEmbeddedFiles(out var anlagen) || anlagen.Count == 0)
            return null;
         // Prefers a known invoice file name, then falls back to the first attachment ending in
         // ".xml"; null if neither exists.
         var xml = anlagen.FirstOrDefault(f => BekannteAnhaenge.Contains(f.Name.ToLowerInvariant()))
                   ?? anlagen.FirstOrDefault(f => f.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
         return xml?.Bytes.ToArray();
      }
      catch { return null; }
#pragma warning restore CA1031
   }

   /// <summary>Stellt fest, ob das XML CII (Cross Industry Invoice) oder UBL ist – sonst <see langword="null"/>.</summary>
   private static string? Syntax(byte[] xml)
   {
      try
      {
         // With DTDs prohibited, a document containing a DOCTYPE throws XmlException and counts as
         // unknown syntax; only the root element is read.
         using var leser = XmlReader.Create(
            new MemoryStream(xml),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
         leser.MoveToContent();
         // CII is recognised by the root name alone, while UBL also needs a namespace containing
         // "oasis" in any case.
         return leser.LocalName switch
         {
            "CrossIndustryInvoice" or "CrossIndustryDocument" => "CII",
            "Invoice" or "CreditNote" when leser.NamespaceURI.Contains("oasis", StringComparison.OrdinalIgnoreCase) => "UBL",
            _ => null
         };
      }
      catch (XmlException) { return null; }
   }


   /// <summary>
   /// Requires more than four bytes starting with the "%PDF" header.
   /// </summary>
   private static bool IstPdf(byte[] b) =>
      b.Length > 4 && b[0] == '%' && b[1] == 'P' && b[2] == 'D' && b[3] == 'F';

   private static bool IstXml(byte[] b) =>
      Encoding.UTF8.GetString(b, 0, Math.Min(b.Length, 200)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<');

   public ERechnungDaten? Lese(byte[] inhalt, string dateiname)
   {
      byte[]? xml;
      bool pdf;
      if (IstPdf(inhalt))
      {
         xml = XmlAusPdf(inhalt);
         pdf = true;
      }
      else
      {
         xml = IstXml(inhalt) ? inhalt : null;
         pdf = false;
      }
      // Null here covers non-PDF, non-XML input and PDFs without a usable attachment.
      if (xml == null)
         return null;
      var syntax = Syntax(xml);
      if (syntax == null)
         return null;
      // Validation runs on the raw bytes before parsing, so its outcome is also available when
      // Load fails.
      var pruefung = Pruefe(xml);

      InvoiceDescriptor doc;
      try
      {
         doc = InvoiceDescriptor.Load(new MemoryStream(xml));
      }
      catch (Exception ex)
      {
         // A parse failure still returns the XML and the exception message, marked invalid,
         // instead of null.
         return new ERechnungDaten
         {
            Format = $"E-Rechnung ({syntax}) – nicht lesbar",
            IstGueltigeERechnung = false,
            Rechnungsnummer = "",
            Verkaeufer = "",
            Kaeufer = "",
            Xml = xml,
            Pruefhinweise = new[] { "Die E-Rechnung konnte nicht gelesen werden: " + ex.Message },
            Pruefung = pruefung
         };
      }

      var hinweise = new List<string>();
      // Minimum and BasicWL profiles are read but flagged as invalid.
      bool gueltig = doc.Profile is not (Profile.Minimum or Profile.BasicWL);
      if (!gueltig)
         hinweise.Add($"Profil {doc.Profile}: Das ist keine vollständige E-Rechnung im Sinne des UStG – beim Lieferanten eine korrekte Rechnung anfordern.");

      // Missing names fall back to the description, and a missing line total is quantity times net
      // price passed through Geld.Runden, e.g. 3 × 2.50 gives 7.50.
      var positionen = (doc.TradeLineItems ?? new List<TradeLineItem>()).Select(p => new ERechnungPosition(
         string.IsNullOrWhiteSpace(p.Name) ? p.Description ?? "" : p.Name,
         p.BilledQuantity,
         Einheiten.ZuAnzeige(p.UnitCode?.ToString()),
         p.NetUnitPrice,
         p.LineTotalAmount ?? Geld.Runden(p.BilledQuantity * p.NetUnitPrice),
         p.TaxPercent)).ToList();

      // Net falls back from the tax basis to the line total and then to the sum of the lines.
      // Gross falls back to net plus tax, and the amount due falls back to gross. With only lines
      // totalling 100 and no tax, all four amounts are 100.
      decimal netto = doc.TaxBasisAmount ?? doc.LineTotalAmount ?? positionen.Sum(p => p.Gesamt);
      decimal steuer = doc.TaxTotalAmount ?? 0m;
      decimal brutto = doc.GrandTotalAmount ?? netto + steuer;
      decimal zahlbetrag = doc.DuePayableAmount ?? brutto;

      // A credit note is detected by the invoice type's enum name containing "Credit".
      bool gutschrift = doc.Type.ToString().Contains("Credit", StringComparison.OrdinalIgnoreCase);
      if (gutschrift)
         hinweise.Add("Gutschrift/Rechnungskorrektur: Der Betrag wird als Minderung der Ausgaben erfasst.");

      // Checked only when a line total exists and lines are present; lines summing to 99.98
      // against 100.00 differ by 0.02 and add a note.
      if (doc.LineTotalAmount is { } summe
          && positionen.Count > 0
          && Math.Abs(positionen.Sum(p => p.Gesamt) - summe) > 0.01m)
         hinweise.Add($"Die Summe der Positionen ({Geld.Format(positionen.Sum(p => p.Gesamt))}) weicht von der Rechnungssumme ({Geld.Format(summe)}) ab.");

      // When gross was derived from net plus tax, this check always passes.
      if (Math.Abs(netto + steuer - brutto) > 0.01m)
         hinweise.Add($"Netto + Steuer ergibt nicht den Bruttobetrag ({Geld.Format(netto)} + {Geld.Format(steuer)} ≠ {Geld.Format(brutto)}).");

      if (string.IsNullOrWhiteSpace(doc.InvoiceNo))
         hinweise.Add("Die Rechnungsnummer fehlt.");
      if (doc.InvoiceDate == null)
         hinweise.Add("Das Rechnungsdatum fehlt.");
      if (string.IsNullOrWhiteSpace(doc.Seller?.Name))
         hinweise.Add("Der Name des Lieferanten fehlt.");

      var saetze = (doc.Taxes ?? new List<Tax>()).Select(t => t.Percent).Distinct().ToList();
      // A single distinct rate in the tax breakdown is used directly. Otherwise the highest line
      // rate is used, or 0 without lines; for breakdown rates 7 and 19 with matching lines, this
      // gives 19 plus a note.
      decimal ustSatz = saetze.Count == 1 ? saetze[0] : positionen.Select(p => p.UstSatz).DefaultIfEmpty(0).Max();
      if (saetze.Count > 1)
         hinweise.Add($"Die Rechnung enthält mehrere Steuersätze ({string.Join(", ", saetze.Select(Geld.FormatProzent))}).");

      // Takes the due date of the first payment term that has one.
      DateTime? faellig = doc.PaymentTerms?.Select(p => p.DueDate).FirstOrDefault(x => x != null);
      var bankKonto = doc.CreditorBankAccounts?.FirstOrDefault();

      // The sign applies only to Netto, Steuer, Brutto and Zahlbetrag; line items keep their
      // signs.
      decimal s = gutschrift ? -1m : 1m;
      // For PDFs the label omits the syntax; for plain XML it is appended, e.g. "XRechnung (UBL)"
      // or "E-Rechnung, Profil Comfort (CII)".
      string altXml = doc.Profile is Profile.XRechnung1 or Profile.XRechnung ? "XRechnung" : $"Profil {doc.Profile}";
      return new ERechnungDaten
      {
         Format = pdf ? $"ZUGFeRD/Factur-X ({altXml})" : (altXml == "XRechnung" ? "XRechnung" : $"E-Rechnung, {altXml}") + $" ({syntax})",
         IstGueltigeERechnung = gueltig,
         Rechnungsnummer = doc.InvoiceNo ?? "",
         Rechnungsdatum = doc.InvoiceDate is { } rd ? DateOnly.FromDateTime(rd) : null,
         FaelligAm = faellig is { } fa ? DateOnly.FromDateTime(fa) : null,
         Verkaeufer = doc.Seller?.Name ?? "",
         VerkaeuferAnschrift = string.Join(", ", new[] {
            doc.Seller?.Street,
            ((doc.Seller?.Postcode ?? "") + " " + (doc.Seller?.City ?? "")).Trim() }.Where(x => !string.IsNullOrWhiteSpace(x))),
         VerkaeuferUstIdNr = doc.SellerTaxRegistration?.FirstOrDefault(t => t.SchemeID == TaxRegistrationSchemeID.VA)?.No,
         VerkaeuferSteuernummer = doc.SellerTaxRegistration?.FirstOrDefault(t => t.SchemeID == TaxRegistrationSchemeID.FC)?.No,
         Iban = bankKonto?.IBAN,
         Bic = bankKonto?.BIC,
         Kaeufer = doc.Buyer?.Name ?? "",
         KaeuferStrasse = doc.Buyer?.Street ?? "",
         KaeuferPlz = doc.Buyer?.Postcode ?? "",
         KaeuferOrt = doc.Buyer?.City ?? "",
         KaeuferLand = doc.Buyer?.Country?.ToString() ?? "",
         KaeuferEmail = (doc.BuyerContact?.EmailAddress is { Length: > 0 } mail ? mail
            : doc.BuyerElectronicAddress?.Address is { } elAdr && elAdr.Contains('@') ? elAdr : null),
         KaeuferUstIdNr = doc.BuyerTaxRegistration?.FirstOrDefault(t => t.SchemeID == TaxRegistrationSchemeID.VA)?.No,
         KaeuferKennung = doc.Buyer?.ID?.ID is { Length: > 0 } kid ? kid : null,
         KaeuferReferenz = doc.ReferenceOrderNo is { Length: > 0 } kref ? kref : null,
         LeistungVon = doc.BillingPeriodStart is { } lv ? DateOnly.FromDateTime(lv) : doc.ActualDeliveryDate is { } lvd ? DateOnly.FromDateTime(lvd) : null,
         LeistungBis = doc.BillingPeriodEnd is { } lb ? DateOnly.FromDateTime(lb) : null,
         Waehrung = doc.Currency.ToString(),
         Netto = s * netto,
         Steuer = s * steuer,
         Brutto = s * brutto,
         Zahlbetrag = s * zahlbetrag,
         UstSatz = ustSatz,
         Zahlungsbedingungen = string.Join(" ", (doc.PaymentTerms ?? new List<PaymentTerms>())
            .Select(p => p.Description).Where(s => !string.IsNullOrWhiteSpace(s))),
         Positionen = positionen,
         Pruefhinweise = hinweise,
         Pruefung = pruefung,
         Xml = xml
      };
   }

   /// <summary>Prüft das XML nach EN 16931 – <see langword="null"/>, wenn kein Prüfer gesetzt ist.</summary>
   private ERechnungPruefung? Pruefe(byte[] xml)
   {
      // Without a validator, no validation result is attached.
      if (_pruefer == null)
         return null;
#pragma warning disable CA1031 // beliebige Fehler der Formatprüfung → als Hinweis der Prüfung, nicht als Absturz des Einlesens
      try
      {
         return _pruefer.Pruefe(xml);
      }
      catch (Exception ex)
      {
         // A validator exception becomes a failed result with one error message, so reading
         // continues.
         return new ERechnungPruefung(false, "–", "", new[]
            { new PruefMeldung("PRUEFUNG", PruefStufe.Fachfehler, "Die Formatprüfung konnte nicht ausgeführt werden: " + ex.Message) });
      }
#pragma warning restore CA1031
   }
}
