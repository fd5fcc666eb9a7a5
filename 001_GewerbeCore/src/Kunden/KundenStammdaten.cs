using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Kunden;

/// <summary>
/// Die veränderlichen Stammdaten eines Kunden – ohne Kundennummer, die bei
/// der Fortschreibung unangetastet bleibt.
/// </summary>
public sealed record KundenStammdaten
{
    /// <summary>
    /// Kundentyp, entscheidet über die sichtbaren Felder.
    /// </summary>
    public Kundentyp Typ { get; init; }

    /// <summary>
    /// Firmenname, bei juristischen Personen Pflicht.
    /// </summary>
    public string Firmenname { get; init; } = "";

    /// <summary>
    /// Anrede.
    /// </summary>
    public string Anrede { get; init; } = "";

    /// <summary>
    /// Vorname.
    /// </summary>
    public string Vorname { get; init; } = "";

    /// <summary>
    /// Nachname.
    /// </summary>
    public string Nachname { get; init; } = "";

    /// <summary>
    /// Zusatz zur Anschrift, z. B. „c/o“.
    /// </summary>
    public string Zusatz { get; init; } = "";

    /// <summary>
    /// Straße und Hausnummer.
    /// </summary>
    public string Strasse { get; init; } = "";

    /// <summary>
    /// Postleitzahl.
    /// </summary>
    public string Plz { get; init; } = "";

    /// <summary>
    /// Ort.
    /// </summary>
    public string Ort { get; init; } = "";

    /// <summary>
    /// Landescode, Standardwert Deutschland.
    /// </summary>
    public string Land { get; init; } = "DE";

    /// <summary>
    /// E-Mail-Adresse.
    /// </summary>
    public string Email { get; init; } = "";

    /// <summary>
    /// Telefonnummer.
    /// </summary>
    public string Telefon { get; init; } = "";

    /// <summary>
    /// Website.
    /// </summary>
    public string Website { get; init; } = "";

    /// <summary>
    /// USt-IdNr. des Kunden.
    /// </summary>
    public string UstIdNr { get; init; } = "";

    /// <summary>
    /// Leitweg-ID für Rechnungen an öffentliche Auftraggeber.
    /// </summary>
    public string LeitwegId { get; init; } = "";

    /// <summary>
    /// Zahlungsziel des Kunden in Tagen.
    /// </summary>
    public int? ZahlungszielTage { get; init; }

    /// <summary>
    /// Kundennummer aus dem Vorsystem bei Übernahme – die Herkunft steht
    /// damit im Datensatz und ist per Suche wiederzufinden.
    /// </summary>
    public string BisherigeNummer { get; init; } = "";

    /// <summary>
    /// Interner Hinweis, nie auf Belegen sichtbar.
    /// </summary>
    public string Notiz { get; init; } = "";

    /// <summary>
    /// Firmenname bzw., wenn er fehlt, die bekannte Person – für Anzeige
    /// und Suche.
    /// </summary>
    public string Anzeigename =>
        string.IsNullOrWhiteSpace(Firmenname)
            ? $"{Vorname} {Nachname}".Trim()
            : Firmenname;

    /// <summary>
    /// PLZ und Ort als Zeile für Anschrift, Übersicht und Liste.
    /// </summary>
    public string Ortszeile => $"{Plz} {Ort}".Trim();
}
