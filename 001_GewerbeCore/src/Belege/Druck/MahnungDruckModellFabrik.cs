/*
 * Builds the print model of a payment reminder: title by dunning level, claim with fees, interest
 * and flat charge, and the invoice reference; without a number it is a draft preview. MahnService
 * calls it for the preview PDF and for the archived PDF of a created reminder.
 */
using Gewerbe.Core.Kunden;
using Gewerbe.Core.Profil;

namespace Gewerbe.Core.Belege.Druck;

/// <summary>Baut das Druckmodell einer Mahnung: Mahntext, Forderungsaufstellung und Bezug zur Rechnung.</summary>
public static class MahnungDruckModellFabrik
{
    /// <param name="nummer">Die Mahnungsnummer; null für eine Vorschau (Entwurf).</param>
    /// <param name="absenderJson">Die mit der Mahnung gespeicherten Absenderdaten; null nimmt sie aus dem Profil.</param>
    public static BelegDruckModell Erzeuge(string? nummer, MahnBerechnung berechnung, string text, Beleg rechnung,
        Kunde kunde, Firmenprofil profil, byte[]? logo, string? absenderJson)
    {
        var absender = AbsenderDaten.AusJson(absenderJson, profil);
        var titel = Mahnwesen.Bezeichnung(berechnung.Stufe);
        var summen = new List<DruckSummenzeile> { new("Offener Rechnungsbetrag", berechnung.OffenerBetrag.Format()) };
        if (berechnung.Gebuehren != 0) summen.Add(new("Mahngebühren", berechnung.Gebuehren.Format()));
        if (berechnung.Zinsen != 0)
            summen.Add(new($"Verzugszinsen {berechnung.Zinssatz.FormatProzent()} p. a. für {berechnung.Zinstage} Tage", berechnung.Zinsen.Format()));
        if (berechnung.Pauschale != 0) summen.Add(new("Verzugspauschale (§ 288 Abs. 5 BGB)", berechnung.Pauschale.Format()));
        summen.Add(new("Gesamtforderung", berechnung.Gesamt.Format(), Hervorgehoben: true));
        return new BelegDruckModell
        {
            Typ = rechnung.Typ,
            Titel = nummer is null ? titel : $"{titel} {nummer}",
            IstEntwurf = nummer is null,
            Absender = absender,
            Logo = logo,
            Akzentfarbe = string.IsNullOrWhiteSpace(profil.Akzentfarbe) ? BelegPalette.AkzentBlau : profil.Akzentfarbe,
            Empfaenger = rechnung.Empfaenger.Zeilen(),
            Infozeilen =
            [
                ("Datum", berechnung.Datum.FormatDatum()), ("Rechnung", rechnung.Nummer ?? ""),
                ("Rechnungsdatum", rechnung.Belegdatum.FormatDatum()), ("Kunden-Nr.", kunde.Kundennummer),
                ("Zahlbar bis", berechnung.NeueFrist.FormatDatum()),
            ],
            Anrede = kunde.Briefanrede,
            Einleitung = text,
            Positionen = [],
            ZeigeUst = false,
            Summen = summen,
            Hinweise = berechnung.Hinweise,
            Schlusstext = "",
            Unterschrift = string.IsNullOrWhiteSpace(absender.Unterzeichner) ? absender.Firmenname : absender.Unterzeichner,
            Dateiname = Dateinamen.Bereinige($"{titel} {nummer ?? "Vorschau"} zu {rechnung.Nummer} {kunde.Anzeigename}") + ".pdf",
            PdfA = nummer is not null,
        };
    }
}
