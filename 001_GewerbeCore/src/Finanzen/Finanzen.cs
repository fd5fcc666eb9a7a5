/*
 * Categories for bookkeeping and checking incoming documents: chart of accounts, booking
 * direction, depreciation kind, traffic-light status, the field a message refers to, duplicate
 * reason and message level. The file also holds the contracts for report PDFs and for reading
 * incoming e-invoices. Every enum here takes implicit values from 0 in declared order.
 */
namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Kontenrahmen für die EÜR-Posten.
/// </summary>
public enum Kontenrahmen
{
    /// <summary>Prozessgliederung — Dienstleistung/Handel.</summary>
    Skr03,

    /// <summary>Bilanziell/Abschlussorientiert.</summary>
    Skr04,
}

/// <summary>Buchungsart: Ausgabe (Betriebsausgabe) oder Einnahme (Betriebseinnahme).</summary>
public enum BuchungsArt
{
    /// <summary>
    /// Ausgabe is 0, so a BuchungsArt left at its default counts as an expense.
    /// </summary>
    Ausgabe,
    Einnahme,
}

/// <summary>
/// Abschreibungsart einer Ausgabe (§ 6 Abs. 2 und 2a EStG).
/// </summary>
public enum Abschreibungsart
{
    /// <summary>Keine Abschreibung — Betriebsausgabe im Zahlungsjahr (Regelfall).</summary>
    Keine,

    /// <summary>Geringwertiges Wirtschaftsgut (GWG) — im Anschaffungsjahr.</summary>
    Sofort,

    /// <summary>Lineare AfA über die Nutzungsdauer.</summary>
    Linear,
}

/// <summary>Ampelstatus einer Prüfmeldung.</summary>
public enum Ampel
{
    /// <summary>
    /// The numeric order runs Gruen 0, Gelb 1, Rot 2, so the maximum of several statuses is Rot if
    /// any one is Rot.
    /// </summary>
    Gruen,
    Gelb,
    Rot,
}

/// <summary>Feld eines Belegs, auf das sich eine Meldung bezieht.</summary>
public enum BelegFeld
{
    /// <summary>
    /// Seven fields, numbered from 0 (Lieferant) to 6 (Kategorie).
    /// </summary>
    Lieferant,
    Rechnungsnummer,
    Datum,
    Betrag,
    Ust,
    Faelligkeit,
    Kategorie,
}

/// <summary>Grund einer Dublettenmeldung.</summary>
public enum DublettenGrund
{
    /// <summary>Genau dieselbe Datei schon in einem anderen Ordner.</summary>
    GleicheDatei,

    /// <summary>Gleiche Nummer, Beträge weichen sichtbar ab.</summary>
    GleicheNummer,

    /// <summary>Gleiche Nummer und gleicher Betrag.</summary>
    GleicheNummerUndBetrag,

    /// <summary>Gleicher Anbieter, gleicher Tag und Betrag ohne Nummer.</summary>
    GleicherTagUndBetrag,
}

/// <summary>Stufe einer Prüfmeldung.</summary>
public enum PruefStufe
{
    /// <summary>
    /// This order runs the other way from Ampel: Fehler is 0 and Information 2, so an ascending
    /// sort lists Fehler first.
    /// </summary>
    Fehler,
    Warnung,
    Information,
    Fachfehler = Fehler,
    Hinweis = Warnung,
    Auskunft = Information,
}

/// <summary>Vertrag des Bericht-Bauwerks (EÜR-Übersicht, E-Rechnung-Lesekopie).</summary>
public interface IBerichtPdfErzeuger
{
    /// <summary>Erzeugt das PDF der eingehenden E-Rechnung (Lesekopie).</summary>
    byte[] ERechnungLesekopie(ERechnungDaten daten);

    /// <summary>Erzeugt die EÜR-Übersicht als PDF.</summary>
    byte[] EuerUebersicht(EuerErgebnis ergebnis, Belege.Druck.AbsenderDaten absender,
        IReadOnlyList<EuerBuchungszeile> buchungen);

    /// <summary>Erzeugt die Datenauskunft als PDF.</summary>
    byte[] Datenauskunft(Datenschutz.DatenauskunftDruck auskunft);

    /// <summary>Erzeugt die Verfahrensdokumentation als PDF.</summary>
    byte[] Verfahrensdokumentation(Verfahrensdoku.VerfahrensdokuDruck doku);

    /// <summary>Erzeugt das Fahrtenbuch als PDF.</summary>
    byte[] Fahrtenbuch(Fahrten.FahrtenbuchDruck druck);
}

/// <summary>
/// Eingehende E-Rechnung verstehen (XRechnung/ZUGFeRD, Eingang): XML finden und
/// lesen; Betrag/USt/Rechnungsnr. vorausfüllen.
/// </summary>
public interface IERechnungLeser
{
    /// <summary>Liest die E-Rechnung aus Dateiinhalt und -namen.</summary>
    ERechnungDaten Lese(byte[] inhalt, string dateiname);
}
