using System.Text;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege;

namespace Gewerbe.Core.Finanzen;

/// <summary>DATEV-Buchungsstapel (ASCII-CSV) für den Datenaustausch mit dem Steuerbüro.
/// Spaltenstruktur und Kopfzeile nach dem DATEV-Format "Buchungsstapel";
/// in Windows-1252 codiert, mit CRLF-Zeilenenden.</summary>
public static class DatevExport
{
    /// <summary>Die 125 Spalten des Buchungsstapel-Formats, in der vorgeschriebenen Reihenfolge.</summary>
    public static readonly string[] Spalten = ErzeugeSpalten();

    private static string[] ErzeugeSpalten()
    {
        var spalten = new List<string>
        {
            "Umsatz (ohne Soll/Haben-Kz)", "Soll/Haben-Kennzeichen", "WKZ Umsatz", "Kurs", "Basis-Umsatz",
            "WKZ Basis-Umsatz", "Konto", "Gegenkonto (ohne BU-Schlüssel)", "BU-Schlüssel", "Belegdatum",
            "Belegfeld 1", "Belegfeld 2", "Skonto", "Buchungstext", "Postensperre", "Diverse Adressnummer",
            "Geschäftspartnerbank", "Sachverhalt", "Zinssperre", "Beleglink",
        };
        for (var i = 1; i <= 8; i++)
        {
            spalten.Add($"Beleginfo - Art {i}");
            spalten.Add($"Beleginfo - Inhalt {i}");
        }
        spalten.AddRange(new[]
        {
            "KOST1 - Kostenstelle", "KOST2 - Kostenstelle", "Kost-Menge", "EU-Land u. UStID (Bestimmung)",
            "EU-Steuersatz (Bestimmung)", "Abw. Versteuerungsart", "Sachverhalt L+L",
            "Funktionsergänzung L+L", "BU 49 Hauptfunktionstyp", "BU 49 Hauptfunktionsnummer",
            "BU 49 Funktionsergänzung",
        });
        for (var i = 1; i <= 20; i++)
        {
            spalten.Add($"Zusatzinformation - Art {i}");
            spalten.Add($"Zusatzinformation- Inhalt {i}");
        }
        spalten.AddRange(new[]
        {
            "Stück", "Gewicht", "Zahlweise", "Forderungsart", "Veranlagungsjahr", "Zugeordnete Fälligkeit",
            "Skontotyp", "Auftragsnummer", "Buchungstyp", "USt-Schlüssel (Anzahlungen)",
            "EU-Land (Anzahlungen)", "Sachverhalt L+L (Anzahlungen)", "EU-Steuersatz (Anzahlungen)",
            "Erlöskonto (Anzahlungen)", "Herkunft-Kz", "Buchungs GUID", "KOST-Datum",
            "SEPA-Mandatsreferenz", "Skontosperre", "Gesellschaftername", "Beteiligtennummer",
            "Identifikationsnummer", "Zeichnernummer", "Postensperre bis", "Bezeichnung SoBil-Sachverhalt",
            "Kennzeichen SoBil-Buchung", "Festschreibung", "Leistungsdatum", "Datum Zuord. Steuerperiode",
            "Fälligkeit", "Generalumkehr (GU)", "Steuersatz", "Land", "Abrechnungsreferenz", "BVV-Position",
            "EU-Mitgliedstaat u. UStID (Ursprung)", "EU-Steuersatz (Ursprung)", "Abw. Skontokonto",
        });
        return spalten.ToArray();
    }

    /// <summary>Die Buchungszeilen des Jahres nach der Vereinnahmungs-/Verausgabungsmethode
    /// (wie die EÜR) - Erlöse aus den Zahlungseingängen,
    /// sonstige Einnahmen, Ausgaben/Anlagen aus den Zahlungsausgängen - je mit Herkunftsbeleg.</summary>
    public static IReadOnlyList<DatevBuchung> Buchungen(
        int jahr, IEnumerable<DatevZahlung> zahlungen, IEnumerable<Buchung> buchungen,
        bool kleinunternehmer, Kontenrahmen r)
    {
        var liste = new List<DatevBuchung>();
        foreach (var z in zahlungen.Where(z => z.Datum.Year == jahr && z.Betrag != 0))
        {
            var bank = z.Bar ? DatevKonten.Kasse(r) : DatevKonten.Bank(r);
            var anteile = !z.Kleinunternehmer && z.Steueranteile.Count > 0
                ? z.Steueranteile
                : (IReadOnlyList<(decimal Satz, decimal Anteil)>)[(0m, 1m)];
            var rest = z.Betrag;
            for (var i = 0; i < anteile.Count; i++)
            {
                var betrag = i == anteile.Count - 1 ? rest : Geld.Runden(z.Betrag * anteile[i].Anteil);
                rest -= betrag;
                if (betrag == 0)
                {
                    continue;
                }
                liste.Add(DatevBuchung.Geld(betrag, true, bank,
                    DatevKonten.Erloes(z.Kleinunternehmer, anteile[i].Satz, r), null, z.Datum,
                    z.Rechnungsnummer, Kuerze(z.Kunde + " " + z.Rechnungsnummer)));
            }
        }
        foreach (var b in buchungen.Where(b => b.Kategorie != "grundsteuer" && b.Kategorie != "umsatzsteuer-zahlung"
                                               && b.Kategorie != "ust-zahlung" && b.Kategorie != "ust-erstattung"))
        {
            if ((b.Art == BuchungsArt.Einnahme ? EuerBerechnung.ZuflussJahr(b) : EuerBerechnung.AbflussJahr(b)) != jahr)
            {
                continue;
            }
            var datum = b.BezahltAm!.Value;
            if (datum.Year < jahr)
            {
                datum = new DateOnly(jahr, 1, 1);
            }
            else if (datum.Year > jahr)
            {
                datum = new DateOnly(jahr, 12, 31);
            }
            var bank = b.Zahlungsart == Zahlungsart.Bar ? DatevKonten.Kasse(r) : DatevKonten.Bank(r);
            var text = Kuerze(b.Partner + " " + b.Beschreibung);
            var beleg = string.IsNullOrWhiteSpace(b.Belegnummer) ? b.Nummer : b.Belegnummer;
            if (b.Art == BuchungsArt.Einnahme)
            {
                var erloes = DatevKonten.Erloes(kleinunternehmer, b.UstSatz, r, b.Kategorie == "einnahme-anlage");
                liste.Add(DatevBuchung.Geld(b.Brutto, true, bank, erloes, null, datum, beleg, text));
            }
            else
            {
                var konto = DatevKonten.Ausgabe(b.Kategorie, r);
                var bu = !kleinunternehmer && b.UstSatz > 0 && b.Kategorie != "ust-zahlung"
                    ? DatevKonten.BuVorsteuer(b.UstSatz) : null;
                var info = b.KategorieInfo;
                if (info.AbziehbarProzent < 100)
                {
                    var abziehbar = Geld.Runden(b.Brutto * info.AbziehbarProzent / 100m);
                    liste.Add(DatevBuchung.Geld(abziehbar, false, bank, konto, bu, datum, beleg, text));
                    liste.Add(DatevBuchung.Geld(b.Brutto - abziehbar, false, bank,
                        DatevKonten.BewirtungNichtAbziehbar(r), bu, datum, beleg, Kuerze(text + " (nicht abziehbar)")));
                }
                else
                {
                    liste.Add(DatevBuchung.Geld(b.Brutto, false, bank, konto, bu, datum, beleg, text));
                }
            }
        }
        return liste.OrderBy(b => b.Belegdatum).ThenBy(b => b.Belegfeld1).ToList();
    }

    /// <summary>Erstellt den vollständigen Exportinhalt: Header-Zeile, Spaltenzeile, Buchungszeilen.</summary>
    /// <param name="erzeugtLokal">Zeitstempel der Erstellung (Ortszeit).</param>
    /// <param name="benutzer">Name im Export (auf 25 Zeichen gekürzt).</param>
    public static byte[] Erzeuge(
        DatevEinstellungen e, int jahr, IReadOnlyList<DatevBuchung> buchungen,
        DateTime erzeugtLokal, string benutzer)
    {
        if (!int.TryParse(e.Beraternummer, out var berater) || berater < 1001 || berater > 9999999)
        {
            throw new GeschaeftsregelException(
                "Bitte in den Einstellungen die DATEV-Beraternummer eintragen (4 bis 7 Ziffern, von der Steuerberatung).");
        }
        if (!int.TryParse(e.Mandantennummer, out var mandant) || mandant < 1 || mandant > 99999)
        {
            throw new GeschaeftsregelException(
                "Bitte in den Einstellungen die DATEV-Mandantennummer eintragen (1 bis 5 Ziffern, von der Steuerberatung).");
        }
        var c = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        // Header; Datenformatkategorie 21 = Buchungsstapel, Version 13.
        var header = new[]
        {
            Q("EXTF"), "700", "21", Q("Buchungsstapel"), "13", erzeugtLokal.ToString("yyyyMMddHHmmssfff", c),
            "", Q("RE"), Q(Kuerze(CsvText.Entschaerfe(benutzer), 25)), Q(""), berater.ToString(c),
            mandant.ToString(c), $"{jahr}0101", "4", $"{jahr}0101", $"{jahr}1231", Q($"Obtelix EÜR {jahr}"),
            Q(""), "1", "0", "0", Q("EUR"), "", Q(""), "", "",
            Q(e.Kontenrahmen == Kontenrahmen.Skr03 ? "03" : "04"), "", "", Q(""), Q(""),
        };
        sb.Append(string.Join(';', header)).Append("\r\n");
        sb.Append(string.Join(';', Spalten)).Append("\r\n");
        foreach (var b in buchungen)
        {
            var werte = new string[Spalten.Length];
            Array.Fill(werte, "");
            werte[0] = b.Umsatz.ToString("0.00", Geld.De);
            werte[1] = Q(b.Soll ? "S" : "H");
            werte[2] = Q("EUR");
            werte[6] = b.Konto.ToString(c);
            werte[7] = b.Gegenkonto.ToString(c);
            werte[8] = b.BuSchluessel == null ? "" : Q(b.BuSchluessel);
            werte[9] = b.Belegdatum.ToString("ddMM", c);
            werte[10] = Q(Belegfeld(b.Belegfeld1));
            werte[13] = Q(Kuerze(CsvText.Entschaerfe(b.Buchungstext)));
            sb.Append(string.Join(';', werte)).Append("\r\n");
        }
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252).GetBytes(sb.ToString());
    }

    /// <summary>Dateiname nach DATEV-Konvention.</summary>
    public static string Dateiname(int jahr) => $"EXTF_Buchungsstapel_{jahr}.csv";

    /// <summary>DATEV-Alphafelder sind in Anführungszeichen einzuschließen, innere werden verdoppelt.</summary>
    private static string Q(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>Einzelzeilig und begrenzt auf das DATEV-Feldmaß (60).</summary>
    private static string Kuerze(string s, int laenge = 60)
    {
        s = string.Join(' ', s.Split(new[] { ' ', '\r', '\n', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries));
        return Grenzen.Kuerze(s, laenge);
    }

    /// <summary>Belegfeld: nur unverwechselbare Zeichen (DATEV), höchstens 36 Zeichen.</summary>
    private static string Belegfeld(string s)
        => Grenzen.Kuerze(new string(s.Where(c => char.IsAsciiLetterOrDigit(c) || "$&%*+-/".Contains(c)).ToArray()), 36);
}
