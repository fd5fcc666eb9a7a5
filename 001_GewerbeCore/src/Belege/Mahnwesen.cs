/*
 * Works out German dunning for a single invoice or a batch of invoices. Verzugsbeginn fixes the
 * day default starts, and Zinssatz and Verzugszinsen turn a list of dated base rates into
 * day-exact interest. Berechne combines these with level fees and the flat fee into a
 * MahnBerechnung for a chosen level. Vorschlaege checks open invoices against their stored
 * reminders to decide the next level and whether it is due yet, and StandardText supplies the
 * letter wording. The methods share no state: everything, including today's date, comes in through
 * parameters, and the base-rate list need not be sorted because each use filters and orders it.
 */
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Kunden;

namespace Gewerbe.Core.Belege;

/// <summary>
/// Mahnwesen + Verzugsgebühren für Privatkunden und Unternehmer (§ 286–288 BGB):
/// <para>
/// <b>Unternehmer (B2B)</b> kommen spätestens 30 Tage nach Fälligkeit in Verzug, früher mit Zugang einer Mahnung
/// (§ 286 Abs. 3 BGB), und schulden ab da die gesetzlichen Verzugszinsen – der übergebene Basiszinssatz
/// + 9 Prozentpunkte – sowie ab Verzug die Pauschale von 40 €.
/// <br/>
/// <b>Privatkunden (B2C)</b> kommen erst durch eine Mahnung in Verzug (§ 286 Abs. 2 BGB): nach Zugang der ersten Mahnung.
/// Verzugszinsen nach § 288 Abs. 1 BGB (Basiszinssatz + 5 Prozentpunkte); die Verzugspauschale darf hier nicht verlangt werden.
/// <br/>
/// Die Zinsen werden tagegenau mit dem je Zeitabschnitt gültigen Basiszinssatz berechnet.
/// </para>
/// </summary>
public static class Mahnwesen
{
    /// <summary>Pauschale nach § 288 Abs. 5 BGB (40 € – gilt nur gegenüber Unternehmern).</summary>
    public const decimal Verzugspauschale = 40.00m;

    /// <summary>Höchste vorgesehene Mahnstufe (0 = Zahlungserinnerung, 1 = 1. Mahnung, 2 = letzte Mahnung).</summary>
    public const int HoechsteStufe = 2;

    /// <summary>Tage Postlaufzeit bis zum Zugang einer Mahnung.</summary>
    public const int ZugangTage = 3;

    /// <summary>
    /// Any level other than 0 or 1, including out-of-range values, gets the final-reminder label.
    /// </summary>
    public static string Bezeichnung(int stufe) => stufe switch { 0 => "Zahlungserinnerung", 1 => "1. Mahnung", _ => "Letzte Mahnung" };

    /// <summary>
    /// Beginn des Verzugs: B2B mit Zugang der ersten Mahnung, spätestens 30 Tage nach Fälligkeit; B2C nach Zugang der ersten Mahnung.
    /// Liegt bei Privatkunden noch keine Mahnung vor, ist der Verzugsbeginn offen (null) – dann keine Gebühren und Zinsen.
    /// </summary>
    public static DateOnly? Verzugsbeginn(DateOnly faellig, DateOnly? ersteMahnung, bool verbraucher)
    {
        // Receipt is assumed ZugangTage after the later of reminder date and due date, so a
        // reminder sent early counts from the due date: reminder 5 March, due 10 March gives 13
        // March.
        var zugang = ersteMahnung is { } e ? Max(e, faellig).AddDays(ZugangTage) : (DateOnly?)null;
        if (verbraucher) return zugang;           // B2C: Verzug erst ab dem Zugang der Mahnung
        var spaetesterVerzug = faellig.AddDays(30);         // B2B: ... spätestens 30 Tage nach Fälligkeit
        // Businesses take whichever comes first: due 1 March gives 31 March, but a reminder on 10
        // March is received on 13 March and wins.
        return zugang is { } z && z < spaetesterVerzug ? z : spaetesterVerzug;
    }

    /// <summary>Verzugszinssatz zu einem Tag: zuletzt gültiger Basiszinssatz + 9 (Unternehmer) bzw. + 5 (Verbraucher) Prozentpunkte.</summary>
    public static decimal Zinssatz(DateOnly stichtag, IReadOnlyList<(DateOnly gueltigAb, decimal satz)> basis, bool verbraucher)
        => basis.Where(x => x.gueltigAb <= stichtag).OrderByDescending(x => x.gueltigAb).Select(x => (decimal?)x.satz).FirstOrDefault().GetValueOrDefault() + (verbraucher ? 5.0m : 9.0m);

    /// <summary>
    /// Verzugszinsen für <paramref name="betrag"/> von <paramref name="verzugsbeginn"/> (ausschließend) bis <paramref name="bis"/> (einschließend), tagegenau
    /// (365-Tage-Jahr) mit dem jeweils gültigen Basiszinssatz je Zeitabschnitt. Liefert die Zinsen und die Anzahl der Verzugstage.
    /// </summary>
    public static (decimal zinsen, int tage) Verzugszinsen(decimal betrag, DateOnly verzugsbeginn, DateOnly bis, IReadOnlyList<(DateOnly gueltigAb, decimal satz)> basis, bool verbraucher)
    {
        // Zero or negative amounts, and periods with no day after the start, yield no interest and
        // zero days.
        if (betrag <= 0 || bis <= verzugsbeginn) return (0m, 0);
        decimal summe = 0m; var von = verzugsbeginn;
        // A rate valid from date D ends a segment on D-1, and only changes strictly inside the
        // period count; the period end closes the last segment. Example: start 20 Dec, end 10 Jan,
        // new rate from 1 Jan gives 21–31 Dec (11 days, old rate) and 1–10 Jan (10 days, new
        // rate).
        foreach (var grenze in basis.Select(b => b.gueltigAb.AddDays(-1)).Where(d => d > verzugsbeginn && d < bis).Order().ToList().Append(bis))
        {
            var tage = grenze.DayNumber - von.DayNumber;
            // The rate is looked up on the segment's first day (von+1); a duplicate boundary gives
            // zero days and is skipped without moving von. Each segment adds amount × percent /
            // 100 × days / 365, e.g. 1000 € at 12 % for 10 days ≈ 3.29 €.
            if (tage > 0) { summe += betrag * Zinssatz(von.AddDays(1), basis, verbraucher) / 100m * tage / 365m; von = grenze; }
        }
        // Only the total is rounded, not each segment; the day count covers the whole period
        // regardless of segments.
        return (Geld.Runden(summe), bis.DayNumber - verzugsbeginn.DayNumber);
    }

    private static DateOnly Max(DateOnly a, DateOnly b) => a > b ? a : b;

    /// <summary>
    /// Berechnet das nächste Mahnschreiben. <paramref name="bisher"/> sind alle bereits erstellten Mahnungen dieser
    /// Rechnung (unabhängig vom Status); <paramref name="stufe"/> die gewünschte neue Stufe (0..2).
    /// </summary>
    public static MahnBerechnung Berechne(Beleg rechnung, IReadOnlyList<Mahnung> bisher,
        Kundentyp kundentyp, MahnEinstellungen e, IReadOnlyList<(DateOnly gueltigAb, decimal satz)> basis, DateOnly heute, int stufe,
        bool mitZinsen, bool mitPauschale)
    {
        // The due date is required because both the default start and the interest depend on it.
        var faellig = rechnung.FaelligAm ?? throw new GeschaeftsregelException("Die Rechnung hat kein Fälligkeitsdatum.");
        bool verbraucher = kundentyp == Kundentyp.Privat;
        var hinweise = new List<string>();
        // Out-of-range levels are clamped rather than rejected, so 5 becomes 2 and -1 becomes 0.
        stufe = Math.Clamp(stufe, 0, HoechsteStufe);

        // Verzugsdaten: Beginn (null = noch nicht in Verzug) sowie Gebühren und Zinsen je nach Kundentyp.
        var ersteMahnung = bisher.Count > 0 ? bisher.Min(m => m.Datum) : (DateOnly?)null;   // Datum der ersten Mahnung
        // The earliest stored reminder starts default, whatever its level or status.
        var verzugsbeginn = Verzugsbeginn(faellig, ersteMahnung, verbraucher);
        // A start date still in the future counts as not in default, so fees, interest and the
        // flat fee wait until that day.
        bool inVerzug = verzugsbeginn.HasValue && verzugsbeginn <= heute;
        // For businesses the start is never null, which the null-forgiving access relies on.
        if (!inVerzug) hinweise.Add(verbraucher ? "Privatkunden kommen erst mit Zugang der ersten Mahnung in Verzug – Gebühren und Zinsen sind daher noch nicht möglich."
            : $"Verzug tritt spätestens am {Geld.FormatDatum(verzugsbeginn!.Value)} ein (30 Tage nach Fälligkeit) – vorher keine Gebühren und Zinsen.");

        // Only the fee for the new level is added here; a payment reminder (level 0) is always
        // free.
        decimal gebuehr = !inVerzug ? 0m : stufe switch { 0 => 0m, 1 => e.GebuehrStufe1, _ => e.GebuehrStufe2 };
        // Stored Gebuehren are treated as running totals: the largest earlier value plus the new
        // fee, so earlier 5 and 10 with a new fee of 5 gives 15. DefaultIfEmpty keeps Max from
        // failing when there are no reminders.
        decimal summeGebuehren = Geld.Runden((bisher.Select(m => m.Gebuehren).DefaultIfEmpty(0m).Max()) + gebuehr);

        decimal offen = rechnung.OffenerBetrag;
        decimal zinsen = 0m, satz = 0m; int zinsTage = 0;
        if (mitZinsen && inVerzug)            // Zinsen ab Verzugsbeginn
        {
            // Interest runs on the current open amount from default start to today; satz below is
            // only the rate valid today, while the interest itself uses each segment's rate.
            var (z, tage) = Verzugszinsen(offen, verzugsbeginn!.Value, heute, basis, verbraucher: verbraucher);
            zinsen = z; zinsTage = tage;
            satz = Zinssatz(heute, basis, verbraucher);
        }

        decimal pauschale = 0m;
        if (mitPauschale)
        {
            if (verbraucher) hinweise.Add("Die Verzugspauschale von 40 € gilt nur gegenüber Unternehmern.");
            else if (!inVerzug) hinweise.Add("Die Verzugspauschale kann erst ab Verzug verlangt werden.");
            else pauschale = Verzugspauschale;
        }
        // A flat fee charged on any earlier reminder is carried forward even when mitPauschale is
        // now false.
        if (bisher.Any(m => m.Pauschale > 0)) pauschale = Verzugspauschale;   // einmal erhoben, bleibt sie erhalten
        // Pauschale auf Mahngebühren anrechnen (§ 288 Abs. 5 Satz 3 BGB)
        if (pauschale > 0 && summeGebuehren > 0)
        {
            // Fees are offset against the flat fee: 40 € minus 15 € in fees leaves 25 €, and fees
            // of 50 € leave 0.
            pauschale = Math.Max(0m, pauschale - summeGebuehren);
            hinweise.Add(pauschale > 0 ? $"Die Mahngebühren werden auf die Verzugspauschale angerechnet (§ 288 Abs. 5 Satz 3 BGB) – es bleiben {Geld.Format(pauschale)} Pauschale."
                : "Die Mahngebühren übersteigen die Verzugspauschale – sie wird darauf angerechnet und entfällt (§ 288 Abs. 5 Satz 3 BGB).");
        }
        if (stufe == HoechsteStufe) hinweise.Add("Letzte Mahnung: Danach bleibt das gerichtliche Mahnverfahren (online über www.online-mahnantrag.de).");

        // The new deadline is at least one day after today, even if FristTage is zero or negative.
        var frist = heute.AddDays(Math.Max(1, e.FristTage));
        return new(stufe, heute, frist, offen, summeGebuehren, zinsen, satz, zinsTage, verzugsbeginn, pauschale, hinweise);
    }

    /// <summary>Der Mahntext für eine Stufe (0, 1, 2).</summary>
    public static string StandardText(int stufe, string rechnungsnummer, DateOnly rechnungsdatum, DateOnly faellig, DateOnly neueFrist)
    {
        // Levels 0 and 1 have their own wording; every other value gets the final text announcing
        // court action.
        return stufe switch
        {
            0 => $"sicher ist es Ihrer Aufmerksamkeit entgangen: Die Rechnung {rechnungsnummer} vom {Geld.FormatDatum(rechnungsdatum)} " +
                 $"war am {Geld.FormatDatum(faellig)} zur Zahlung fällig. Bis heute konnte ich keinen Zahlungseingang feststellen.\n\n" +
                 $"Bitte überweisen Sie den offenen Betrag bis zum {Geld.FormatDatum(neueFrist)}. " +
                 "Sollten Sie die Zahlung bereits veranlasst haben, betrachten Sie dieses Schreiben bitte als gegenstandslos.",
            1 => $"leider ist die Rechnung {rechnungsnummer} vom {Geld.FormatDatum(rechnungsdatum)} trotz meiner Zahlungserinnerung " +
                 $"noch nicht beglichen.\n\nBitte überweisen Sie den unten aufgeführten Betrag bis spätestens {Geld.FormatDatum(neueFrist)}.",
            _ => $"trotz meiner bisherigen Mahnungen ist die Rechnung {rechnungsnummer} vom {Geld.FormatDatum(rechnungsdatum)} weiterhin offen.\n\n" +
                 $"Ich fordere Sie letztmalig auf, den unten aufgeführten Gesamtbetrag bis zum {Geld.FormatDatum(neueFrist)} zu überweisen. " +
                 "Nach Ablauf dieser Frist werde ich ohne weitere Ankündigung gerichtliche Schritte einleiten (Mahnbescheid). Die dadurch entstehenden Kosten gehen zu Ihren Lasten.",
        };
    }

    /// <summary>Mahnvorschläge für alle offenen, eingebuchten Rechnungen.</summary>
    public static IReadOnlyList<MahnVorschlag> Vorschlaege(IEnumerable<(Beleg Rechnung, string Kunde)> rechnungen,
        IReadOnlyList<Mahnung> mahnungen, MahnEinstellungen e, DateOnly heute)
    {
        var ergebnis = new List<MahnVorschlag>();
        foreach (var (r, kunde) in rechnungen)
        {
            // Only open documents of type Rechnung are considered; all other types and statuses
            // are skipped.
            if (r.Typ != BelegTyp.Rechnung || r.Status != BelegStatus.Offen) continue;
            // Invoices without a due date, not yet past due (due today is excluded) or with
            // nothing open get no proposal.
            if (r.FaelligAm is not { } faellig || faellig >= heute || r.OffenerBetrag <= 0) continue;
            // The latest reminder by date, with the higher level winning on the same day, decides
            // the next step.
            var letzte = mahnungen.Where(m => m.RechnungId == r.Id).OrderBy(m => m.Datum).ThenBy(m => m.Stufe).LastOrDefault();
            int tage = heute.DayNumber - faellig.DayNumber;
            int naechste; bool istFaellig; string hinweis;
            if (letzte is null)
            {
                // The first step is always a payment reminder, due once TageNachFaelligkeit days
                // have passed since the due date.
                naechste = 0; istFaellig = tage >= e.TageNachFaelligkeit;
                hinweis = istFaellig ? $"seit {tage} Tagen überfällig" : $"überfällig – Erinnerung ab {Geld.FormatDatum(faellig.AddDays(e.TageNachFaelligkeit))}";
            }
            else if (letzte.Stufe >= HoechsteStufe)
            {
                // At the final level no further reminder is proposed; only the hint changes once
                // its deadline has passed.
                naechste = HoechsteStufe; istFaellig = false;
                hinweis = heute > letzte.NeueFrist ? "Mahnstufen ausgeschöpft – gerichtliches Mahnverfahren prüfen" : $"letzte Mahnung läuft bis {Geld.FormatDatum(letzte.NeueFrist)}";
            }
            else
            {
                naechste = letzte.Stufe + 1;
                // The next level waits for the later of the day after the previous deadline and
                // AbstandTage after the previous reminder: reminder 1 March, deadline 15 March and
                // 10 days spacing gives 16 March.
                var moeglich = Max(letzte.NeueFrist.AddDays(1), letzte.Datum.AddDays(e.AbstandTage));
                istFaellig = heute >= moeglich;
                hinweis = istFaellig ? $"{letzte.Bezeichnung} vom {Geld.FormatDatum(letzte.Datum)} ohne Zahlung" : $"Frist der {letzte.Bezeichnung} läuft bis {Geld.FormatDatum(letzte.NeueFrist)}";
            }
            // -1 marks an invoice without reminders; a missing invoice number becomes an empty
            // string.
            ergebnis.Add(new(r.Id, r.Nummer ?? "", r.KundeId, kunde, faellig, r.OffenerBetrag, tage, letzte?.Stufe ?? -1, naechste, letzte?.Datum, letzte?.NeueFrist, istFaellig, hinweis));
        }
        // Proposals list the most recently due invoices first.
        return ergebnis.OrderByDescending(v => v.Faellig).ThenByDescending(v => v.TageUeberfaellig).ToList();
    }
}
