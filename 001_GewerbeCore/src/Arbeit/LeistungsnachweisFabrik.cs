/*
 * Builds the print data of a service record from the record, its customer, its work entries sorted
 * by date and time, sender, logo, accent colour, signature and photos. LeistungsnachweisService
 * calls Druck while it prepares a record.
 */
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Core.Arbeit;

/// <summary>Baut aus einem Leistungsnachweis und seinen Arbeitseinträgen die fertigen Druckdaten.</summary>
public static class LeistungsnachweisFabrik
{
    public static LeistungsnachweisDruck Druck(Leistungsnachweis n, Kunde kunde, IReadOnlyList<Arbeitseintrag> eintraege,
        AbsenderDaten absender, byte[]? logo, string? akzentfarbe, byte[]? unterschrift, IReadOnlyList<NachweisFoto> fotos)
    {
        static string Zeit(Arbeitseintrag e) =>
            e.Von is { } von ? von.ToString("HH:mm") + (e.Bis is { } bis ? "–" + bis.ToString("HH:mm") : "") : "";
        return new LeistungsnachweisDruck
        {
            Absender = absender,
            Logo = logo,
            Akzentfarbe = string.IsNullOrWhiteSpace(akzentfarbe) ? BelegPalette.AkzentBlau : akzentfarbe,
            Titel = $"Leistungsnachweis {n.Nummer}",
            Kunde = kunde.ErzeugeAnschrift().Zeilen(),
            Infozeilen =
            [
                ("Nummer", n.Nummer), ("Datum", n.Datum.FormatDatum()),
                ("Zeitraum", Leistungsnachweis.Zeitraum(n.Von, n.Bis)), ("Kunden-Nr.", kunde.Kundennummer),
            ],
            Zeilen = eintraege.OrderBy(e => e.Datum).ThenBy(e => e.Von)
                .Select(e => new NachweisZeile(e.Datum.FormatDatum(), Zeit(e), e.Taetigkeit, e.Beschreibung ?? "",
                    e.Stunden.FormatMenge(), e.Kilometer == 0 ? "" : e.Kilometer.FormatMenge()))
                .ToList(),
            SummeStunden = n.Stunden.FormatMenge() + " h",
            SummeKilometer = n.Kilometer == 0 ? null : n.Kilometer.FormatMenge() + " km",
            Bemerkung = n.Bemerkung,
            Unterschrift = unterschrift,
            Unterzeichner = n.Unterzeichner,
            OrtUndDatum = n.UnterschriebenAm is null ? null : string.Join(", ", new[] { n.Ort, n.Datum.FormatDatum() }.Where(s => !string.IsNullOrWhiteSpace(s))),
            Fotos = fotos,
            Dateiname = Dateinamen.Bereinige($"Leistungsnachweis {n.Nummer} {kunde.Anzeigename}") + ".pdf",
        };
    }
}
