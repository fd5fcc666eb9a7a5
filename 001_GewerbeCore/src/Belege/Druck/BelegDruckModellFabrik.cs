/*
 * Turns a stored document, its customer and the company profile into a BelegDruckModell. Erzeuge
 * adds header rows whose labels depend on the document type and numbers the service lines. It
 * computes totals with BelegSummenBerechnung and picks one of three total layouts, depending on
 * whether there are deductions and whether VAT is shown. It then collects tax and payment notes,
 * builds a payment code for payable invoices and assembles the result, and LeistungsText supplies
 * the optional service-date row.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Finanzen;
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;

namespace Gewerbe.Core.Belege.Druck;

public static class BelegDruckModellFabrik
{
    /// <summary>
    /// eRechnung takes precedence over the document's own format for the mandatory note, and quelle
    /// is the referenced earlier document used for reference rows and notes.
    /// </summary>
    public static BelegDruckModell Erzeuge(Beleg beleg, Kunde kunde, Firmenprofil profil, byte[]? logo, ERechnungFormat? eRechnung = null, Beleg? quelle = null)
    {
        var absender = AbsenderDaten.AusJson(beleg.AbsenderJson, profil);
        // Drives both IstEntwurf and PdfA.
        var entwurf = !beleg.Festgeschrieben;
        // An unnumbered draft shows "(Entwurf)" in the title and in the number row.
        var nummer = beleg.Nummer ?? "(Entwurf)";
        // Used only to decide on the note that the service date equals the invoice date.
        var ustAuftrag = beleg.Typ is BelegTyp.Rechnung or BelegTyp.Stornorechnung or BelegTyp.Rechnungskorrektur;
        var leistungdatum = LeistungsText(beleg);

        var infoKopf = new List<(string, string)>();
        // Every type not listed, including Rechnung and Stornorechnung, gets the invoice number
        // label.
        infoKopf.Add((beleg.Typ switch
        {
            BelegTyp.Angebot => "Angebots-Nr.",
            BelegTyp.Auftragsbestaetigung => "Auftrags-Nr.",
            BelegTyp.Rechnungskorrektur => "Korrektur-Nr.",
            _ => "Rechnungs-Nr.",
        }, nummer));
        infoKopf.Add((beleg.Typ switch
        {
            BelegTyp.Angebot => "Angebotsdatum",
            BelegTyp.Auftragsbestaetigung or BelegTyp.Rechnungskorrektur => "Datum",
            _ => "Rechnungsdatum",
        }, beleg.Belegdatum.FormatDatum()));
        infoKopf.Add(("Kunden-Nr.", kunde.Kundennummer));
        // A correction names the corrected invoice and its date. Other types except cancellations
        // name the offer or order. Without a numbered source, no reference row is added.
        if (beleg.Typ == BelegTyp.Rechnungskorrektur && quelle?.Nummer is { } rechnungsnummer)
            infoKopf.Add(("Zur Rechnung", rechnungsnummer + " vom " + quelle.Belegdatum.FormatDatum()));
        else if (quelle?.Nummer is { } quellnummer && beleg.Typ != BelegTyp.Stornorechnung)
            infoKopf.Add((quelle.Typ == BelegTyp.Angebot ? "Zum Angebot" : "Zum Auftrag", quellnummer));
        if (leistungdatum is { } ld)
            infoKopf.Add(ld);
        if (beleg.KundenReferenz is { } kref)
            infoKopf.Add(("Ihre Referenz", kref));
        if (beleg.Typ == BelegTyp.Angebot && beleg.GueltigBis is { } gueltig)
            infoKopf.Add(("Gültig bis", gueltig.FormatDatum()));
        if (beleg.Typ == BelegTyp.Rechnung && beleg.FaelligAm is { } faellig)
            infoKopf.Add(("Zahlbar bis", faellig.FormatDatum()));

        var zeigeUst = !beleg.IstKleinunternehmer;
        // Only service positions are listed and numbered from 1, so deductions appear only in the
        // totals. A discount adds a second line inside the price cell, starting with a Unicode
        // minus sign.
        var positionen = beleg.Leistungspositionen
            .Select((p, i) => new DruckPosition(
                (i + 1).ToString(),
                p.Bezeichnung,
                p.Beschreibung,
                p.Menge.FormatMenge(),
                p.Einheit,
                p.Einzelpreis.FormatOhneWaehrung() + (p.RabattProzent > 0 ? "\n−" + p.RabattProzent.FormatProzent() : ""),
                p.Gesamt.FormatOhneWaehrung(),
                zeigeUst ? p.UstSatz.FormatProzent() : null))
            .ToList();

        // Covers all positions including deductions, so these totals are the remaining amounts.
        var summen = BelegSummenBerechnung.Berechne(beleg.Positionen);
        var zeilen = new List<DruckSummenzeile>();
        var abzuege = beleg.Positionen.Where(p => p.IstAbzug).OrderBy(p => p.Reihenfolge).ToList();
        if (abzuege.Count > 0)
        {
            // Totals of the service positions alone, shown before the deductions: net when VAT is
            // shown, gross otherwise.
            var leistung = BelegSummenBerechnung.Berechne(beleg.Leistungspositionen);
            zeilen.Add(new(zeigeUst ? "Gesamtleistung netto" : "Gesamtleistung", (zeigeUst ? leistung.Netto : leistung.Brutto).Format()));
            foreach (var a in abzuege)
            {
                // Each deduction is computed on its own so that its amount, and its negated tax in
                // the label when that tax is nonzero, can be shown line by line.
                var s = BelegSummenBerechnung.Berechne([a]);
                zeilen.Add(new(zeigeUst && s.Steuer != 0 ? a.Bezeichnung + " (USt " + (-s.Steuer).Format() + ")" : a.Bezeichnung, (zeigeUst ? s.Netto : s.Brutto).Format()));
            }
            if (zeigeUst)
            {
                zeilen.Add(new("Restbetrag netto", summen.Netto.Format()));
                // Category E rows are labelled tax-free instead of showing a rate and base.
                foreach (var zeile in summen.SteuerZeilen)
                    zeilen.Add(new(zeile.Kategorie == UstKategorie.E ? "Steuerfrei" : $"zzgl. {zeile.Satz.FormatProzent()} USt auf {zeile.Basis.Format()}", zeile.Steuer.Format()));
            }
            zeilen.Add(new("Restbetrag", summen.Brutto.Format(), Hervorgehoben: true));
        }
        else if (zeigeUst)
        {
            zeilen.Add(new("Summe netto", summen.Netto.Format()));
            foreach (var zeile in summen.SteuerZeilen)
                zeilen.Add(new(zeile.Kategorie == UstKategorie.E ? "Steuerfrei" : $"zzgl. {zeile.Satz.FormatProzent()} USt auf {zeile.Basis.Format()}", zeile.Steuer.Format()));
            zeilen.Add(new("Gesamtbetrag", summen.Brutto.Format(), Hervorgehoben: true));
        }
        else
        {
            zeilen.Add(new("Gesamtbetrag", summen.Brutto.Format(), Hervorgehoben: true));
        }

        var hinweise = new List<string>();
        // An explicit note on the document replaces the default text, and a null default adds
        // nothing.
        var steuerhinweis = beleg.Steuerhinweis ?? Steuertexte.Hinweis(beleg.IstKleinunternehmer);
        if (steuerhinweis is not null)
            hinweise.Add(steuerhinweis);
        if (ustAuftrag && beleg.LeistungVon is null && beleg.Rechnungsart != Rechnungsart.Abschlag)
            hinweise.Add("Das Leistungsdatum entspricht dem Rechnungsdatum.");
        // TrimEnd removes the trailing space when the source has no number, giving
        // "Abschlagsrechnung zum Auftrag." in that case.
        if (beleg.Typ == BelegTyp.Rechnung && beleg.Rechnungsart == Rechnungsart.Abschlag)
            hinweise.Add(($"Abschlagsrechnung zum Auftrag {quelle?.Nummer}").TrimEnd() + ". Die Gesamtleistung wird mit der Schlussrechnung abgerechnet; dieser Abschlag wird dort abgezogen.");
        // The format is taken from the argument, then from the document, and otherwise defaults to
        // NurPdf.
        var pflichthinweis = ERechnungRegeln.HinweisImPdf(eRechnung ?? beleg.ERechnung ?? ERechnungFormat.NurPdf);
        // For cancellations and corrections, the ordinal replacement puts the document's own name
        // in place of the invoice wording.
        if (pflichthinweis is not null)
            hinweise.Add(beleg.Typ is BelegTyp.Stornorechnung or BelegTyp.Rechnungskorrektur
                ? pflichthinweis.Replace("Diese Rechnung", $"Diese {beleg.Bezeichnung}", StringComparison.Ordinal)
                : pflichthinweis);
        string? giroCode = null;
        // An invoice whose gross total is zero or negative gets the settled note and no payment
        // code.
        if (beleg.Typ == BelegTyp.Rechnung && summen.Brutto <= 0)
            hinweise.Add("Der Rechnungsbetrag ist durch die gestellten Abschlagsrechnungen vollständig ausgeglichen.");
        else if (beleg.Typ == BelegTyp.Rechnung)
        {
            // A draft without a number asks for the invoice number as a placeholder purpose.
            var verwendung = beleg.Nummer is null ? "Rechnungsnummer" : $"Rechnung {beleg.Nummer}";
            hinweise.Add(beleg.FaelligAm is { } zahlbarBis
                ? $"Bitte überweisen Sie den Betrag von {summen.Brutto.Format()} bis zum {zahlbarBis.FormatDatum()} ohne Abzug " +
                  $"auf das unten genannte Konto. Verwendungszweck: {verwendung}."
                : $"Bitte überweisen Sie den Betrag von {summen.Brutto.Format()} ohne Abzug auf das unten genannte Konto. " +
                  $"Verwendungszweck: {verwendung}.");
            // The code uses the sender's account details and the same gross amount and purpose as
            // the note text.
            giroCode = GiroCode.Erzeuge(absender.Kontoinhaber, absender.Iban, absender.Bic,
                summen.Brutto, verwendung);
        }
        else if (beleg.Typ == BelegTyp.Stornorechnung)
            hinweise.Add("Bereits gezahlte Beträge werden erstattet bzw. verrechnet.");
        else if (beleg.Typ == BelegTyp.Rechnungskorrektur)
            hinweise.Add($"Der Preisnachlass wird mit der Rechnung {quelle?.Nummer} verrechnet.");

        var titel = $"{beleg.Bezeichnung} {nummer}";
        // The signature falls back to the company name when no signer is set.
        return new BelegDruckModell
        {
            Typ = beleg.Typ,
            Titel = titel,
            IstEntwurf = entwurf,
            Absender = absender,
            Logo = logo,
            Akzentfarbe = string.IsNullOrWhiteSpace(profil.Akzentfarbe) ? "#2563EB" : profil.Akzentfarbe,
            Empfaenger = beleg.Empfaenger.Zeilen(),
            Infozeilen = infoKopf,
            Betreff = string.IsNullOrWhiteSpace(beleg.Betreff) ? null : beleg.Betreff,
            Anrede = kunde.Briefanrede,
            Einleitung = beleg.Einleitung,
            Positionen = positionen,
            ZeigeUst = zeigeUst,
            Summen = zeilen,
            Hinweise = hinweise,
            Schlusstext = beleg.Schlusstext,
            Unterschrift = string.IsNullOrWhiteSpace(absender.Unterzeichner) ? absender.Firmenname : absender.Unterzeichner,
            GiroCode = giroCode,
            Dateiname = Dateinamen.Fuer(beleg, kunde),
            PdfA = !entwurf, // PDF/A nur bei festgeschriebenen Belegen
        };
    }

    /// <summary>Leistungsdatum/-zeitraum; bei der Auftragsbestätigung als Ausführungstermin.</summary>
    private static (string, string)? LeistungsText(Beleg beleg)
    {
        // Offers never get a service-date row.
        if (beleg.Typ == BelegTyp.Angebot)
            return null;
        var praefix = beleg.Typ == BelegTyp.Auftragsbestaetigung ? "Ausführung" : "Leistungszeitraum";
        // A range is shown only when both dates exist and differ; equal dates or a missing end
        // date give a single date row, and a missing start date gives none even if an end date
        // exists.
        return beleg.LeistungVon is { } von && beleg.LeistungBis is { } bis && bis != von
            ? (praefix, $"{von.FormatDatum()} – {bis.FormatDatum()}")
            : beleg.LeistungVon is { } dat
                ? (beleg.Typ == BelegTyp.Auftragsbestaetigung ? "Ausführung am" : "Leistungsdatum", dat.FormatDatum())
                : null;
    }
}
