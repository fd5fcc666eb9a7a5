/*
 * Checks a document against its company profile and returns its findings as errors or warnings,
 * without throwing or changing anything. The checks run in a fixed order: profile, recipient,
 * positions, small-business rules, invoice and quote rules, then the document date. Findings come
 * back in that order. Two flags computed up front decide for several checks whether a gap counts
 * as an error or only as a warning: whether the document is an invoice or a cancellation invoice,
 * and whether it is a small-amount invoice.
 */
using Gewerbe.Core.Profil;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Prüft einen Beleg auf Vollständigkeit und gibt Hinweise.
///
/// § 14 Abs. 4 UStG – die Pflichtangaben einer Rechnung, § 19 UStG – Kleinunternehmer.
///
/// Read-only und ohne Datenbank – damit früh im Fluss einsetzbar.
/// </summary>
public static class PflichtangabenPruefer
{
    /// <summary>
    /// § 33 UStDV: Kleinbetragsrechnungen (Brutto bis 250 €) brauchen weniger Angaben –
    /// z.B. keine Steuernummer.
    /// </summary>
    public const decimal Kleinbetragsgrenze = 250m;

    /// <summary>
    /// heute is passed in rather than read from the clock, so the date checks depend only on the
    /// arguments.
    /// </summary>
    public static IReadOnlyList<Pruefhinweis> Pruefe(Beleg beleg, Firmenprofil profil, DateOnly heute)
    {
        // Both local helpers append to this one list; an empty result means nothing was found.
        var h = new List<Pruefhinweis>();
        void Fehler(string t) => h.Add(new Pruefhinweis(PruefSchwere.Fehler, t));
        void Warnung(string t) => h.Add(new Pruefhinweis(PruefSchwere.Warnung, t));

        var eigeneRechnung = beleg.Typ is BelegTyp.Rechnung or BelegTyp.Stornorechnung;
        // Only plain invoices qualify, never cancellation invoices or quotes: a gross of 250.00
        // counts as a small amount, 250.01 does not.
        var kleinbetrag = beleg.Typ == BelegTyp.Rechnung && beleg.SummeBrutto <= Kleinbetragsgrenze;   // § 33 UStDV

        // --- Profil: auf jeder Rechnung Pflicht ---
        if (string.IsNullOrWhiteSpace(profil.Anzeigename))
            Fehler("Im Profil fehlt Ihr Firmenname bzw. Ihr Name.");
        // One error covers street, postal code and town together, however many of them are blank.
        if (string.IsNullOrWhiteSpace(profil.Strasse) || string.IsNullOrWhiteSpace(profil.Plz) || string.IsNullOrWhiteSpace(profil.Ort))
            Fehler("Im Profil fehlt Ihre vollständige Anschrift (Straße, PLZ, Ort).");

        // § 33 UStDV – bei Kleinbetragsrechnungen bis 250 € nicht zwingend, daher dort nur ein Hinweis.
        if (eigeneRechnung && string.IsNullOrWhiteSpace(profil.Steuernummer) && string.IsNullOrWhiteSpace(profil.UstIdNr))
        {
            // Reached only when both the tax number and the VAT ID are blank, since either one is
            // enough. A cancellation invoice is never a small amount, so for it this is always an
            // error.
            if (kleinbetrag)
                Warnung("Im Profil fehlt Steuernummer bzw. USt-IdNr. (bei Kleinbetragsrechnungen bis 250 € nicht zwingend).");
            else
                Fehler("Im Profil fehlt die Steuernummer oder USt-IdNr.");
        }

        // --- Empfänger ---
        // § 14 Abs. 4 Satz 1 Nr. 1 UStG – Name und Anschrift des Leistungsempfängers
        var empf = beleg.Empfaenger;
        if (string.IsNullOrWhiteSpace(empf.Zeile1))
            Fehler("Beim Empfänger fehlt der Name.");
        // Die vollständige Anschrift ist nur auf Rechnungen über 250 € Pflicht, sonst ein Hinweis.
        if (string.IsNullOrWhiteSpace(empf.Strasse) || string.IsNullOrWhiteSpace(empf.Plz) || string.IsNullOrWhiteSpace(empf.Ort))
        {
            // Quotes and small-amount invoices only get a warning; a cancellation invoice with an
            // incomplete address always gets an error.
            if (!eigeneRechnung || kleinbetrag)
                Warnung("Die Anschrift des Empfängers ist unvollständig.");
            else
                Fehler("Die Anschrift des Empfängers ist unvollständig (Straße, PLZ, Ort). Bitte beim Kunden ergänzen.");
        }

        // --- Positionen ---
        if (beleg.Positionen.Count == 0)
            Fehler("Der Beleg enthält keine Positionen.");

        // Runs in addition to the empty check above; Reihenfolge labels each finding so the user
        // can find the line.
        foreach (var p in beleg.Positionen)
        {
            if (string.IsNullOrWhiteSpace(p.Bezeichnung))
                Fehler($"Position {p.Reihenfolge}: Die Bezeichnung der Leistung fehlt.");   // § 14 Abs. 4 Nr. 5 UStG
            // Only an exact zero is flagged; negative quantities pass this check.
            if (p.Menge == 0)
                Warnung($"Position {p.Reihenfolge} („{p.Bezeichnung}“) hat die Menge 0.");
            if (string.IsNullOrWhiteSpace(p.Einheit))
                Warnung($"Position {p.Reihenfolge} („{p.Bezeichnung}“) hat keine Einheit.");
        }

        // --- Kleinunternehmer-Logik ---
        // § 19 Abs. 1 UStG
        if (beleg.IstKleinunternehmer)
        {
            // One error for the whole document, raised as soon as any position has a category
            // other than E or a non-zero rate.
            if (beleg.Positionen.Any(p => p.UstKategorie != UstKategorie.E || p.UstSatz != 0))
                Fehler("Als Kleinunternehmer darf keine Umsatzsteuer ausgewiesen werden (§ 19 UStG). Bitte die Positionen prüfen.");
        }

        // Runs for every document type and independently of the check above, so a mismatch warns
        // even when all positions are correct.
        if (beleg.IstKleinunternehmer != profil.IstKleinunternehmer)
            Warnung("Der Steuermodus des Belegs weicht vom Profil ab (Kleinunternehmerregelung).");

        // --- Rechnungsspezifisches ---
        if (beleg.Typ == BelegTyp.Rechnung)
        {
            // Bei der Schlussrechnung kann der Saldo negativ sein – wenn dem Kunden
            // mehr berechnet wurde als die Gesamtleistung hergab. Dann stimmt etwas nicht.
            if (beleg.Rechnungsart == Rechnungsart.Schluss)
            {
                // A final invoice of exactly zero is accepted; only a negative balance is an
                // error.
                if (beleg.SummeBrutto < 0)
                    Fehler("Die gestellten Abschläge sind höher als die Gesamtleistung – bitte die Positionen der Schlussrechnung prüfen.");
            }
            else if (beleg.SummeBrutto <= 0)
            {
                // Every other invoice kind, a down-payment invoice included, must come to more
                // than zero.
                Fehler("Der Rechnungsbetrag muss größer als 0 sein.");
            }

            // § 14 Abs. 4 Satz 1 Nr. 6 UStG
            // Auf der Abschlagsrechnung steht das Leistungsdatum nicht – sie wird vor der
            // Leistung gestellt. Der Hinweis wäre dort überflüssig.
            if (beleg.LeistungVon is null && beleg.Rechnungsart != Rechnungsart.Abschlag)
                Warnung("Kein Leistungsdatum angegeben – es wird das Rechnungsdatum verwendet.");

            if (beleg.FaelligAm is null)
                Warnung("Kein Fälligkeitsdatum angegeben.");

            // Read from the profile, not the document, so every invoice warns while the profile
            // has no IBAN.
            if (string.IsNullOrWhiteSpace(profil.Iban))
                Warnung("Im Profil ist keine IBAN hinterlegt – die Rechnung enthält keine Bankverbindung und keinen GiroCode.");
        }

        // --- Angebot ---
        if (beleg.Typ == BelegTyp.Angebot && beleg.GueltigBis is { } gb && gb < beleg.Belegdatum)
            Fehler("Das Angebot ist bereits vor dem Angebotsdatum abgelaufen.");

        // --- Belegdatum: in der Zukunft oder mehr als 10 Tage zurück ---
        if (beleg.Belegdatum > heute.AddDays(1))
            Warnung($"Das Belegdatum {Allgemein.Geld.FormatDatum(beleg.Belegdatum)} liegt in der Zukunft.");
        // Together with the check above, this allows a window from ten days back to one day ahead.
        // With heute on day 20 of a month, days 10 to 21 pass, day 22 warns as future and day 9 as
        // too old.
        if (beleg.Belegdatum < heute.AddDays(-10))
            Warnung($"Das Belegdatum {Allgemein.Geld.FormatDatum(beleg.Belegdatum)} liegt mehr als 10 Tage zurück.");

        return h;
    }
}
