/*
 * Collects the data for an annual tax package in SteuerpaketAngaben and turns it, together with
 * the fixed folder and file names of Steuerpaket, into the plain-text contents sheet. Inhalt reads
 * the profit result, company data, file counts and the bookings lacking a document file. It writes
 * four blocks in fixed order: header fields, the profit summary, the enclosed files and folders,
 * and optional notes. The listed names come from the class's own constants and name methods.
 * Nothing here touches the file system; the caller writes the returned string.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Finanzen;

/// <summary>
/// Alles, was ins Steuerpaket wandert, das <b>nicht</b> die
/// EÜR <see cref="EuerErgebnis"/> selbst ist: Stammdaten des Betriebs,
/// Umfang der beigelegten Unterlagen und der Inhalt des DATEV-Exports –
/// fertig formatiert, damit die Inhaltsdatei
/// (<see cref="Steuerpaket.Inhaltsdatei"/>) den Kram nicht selbst bauen
/// muss, und damit der Umfang ohne Dateisystem unter Test läuft.
/// </summary>
public sealed record SteuerpaketAngaben
{
    /// <summary>die EÜR des Jahres, wird nur gelesen.</summary>
    public required EuerErgebnis Ergebnis { get; init; }

    public required string Unternehmen { get; init; }

    /// <summary>
    /// Owner, address and tax number default to empty; Feld skips blank values, so an empty one
    /// simply leaves its header line out.
    /// </summary>
    public string Inhaber { get; init; } = "";

    public string Anschrift { get; init; } = "";

    public string Steuernummer { get; init; } = "";

    /// <summary>der DATEV-Stapel, <c>null</c> wenn es keinen gibt
    /// (kein <c>Empfaengernummer</c> eingestellt) – dann steht kein
    /// DATEV-Stapel im Inhalt.</summary>
    public DatevEinstellungen? Datev { get; init; }

    /// <summary>
    /// File counts per subfolder; a count of zero or below leaves the folder line out in Inhalt,
    /// and Kontoauszuege equal to zero also adds a note asking for the bank statements.
    /// </summary>
    public int Ausgangsrechnungen { get; init; }

    public int Belege { get; init; }

    public int Kontoauszuege { get; init; }

    /// <summary>
    /// Each booking here gets one indented line under the notes, and a non-empty list also adds the
    /// note that introduces those lines.
    /// </summary>
    public IReadOnlyList<EuerBuchungszeile> OhneBelegdatei { get; init; } = [];

    /// <summary>
    /// Printed in the header as dd.MM.yyyy HH:mm with the Geld.De format provider, followed by
    /// Version.
    /// </summary>
    public required DateTime Erstellt { get; init; }

    public required string Version { get; init; }
}

/// <summary>
/// Bausteine, die das Steuerpaket über <c>SteuerM.Export</c> und den
/// DATEV-Export hinaus braucht: Dateinamen der PDF / CSV (damit Docs und
/// Code sich nie auseinander leben), die Unterordner und die Inhaltsdatei.
/// </summary>
public static class Steuerpaket
{
    /// <summary>Ordner für die Ausgangsrechnungen.</summary>
    public const string OrdnerAusgangsrechnungen = "Ausgangsrechnungen";

    /// <summary>Ordner für die Belege zu Eingangsrechnungen, Quittungen und
    /// sonstigen Einnahmen.</summary>
    public const string OrdnerBelege = "Belege";

    /// <summary>Ordner für die Kontoauszüge als Originaldatei.</summary>
    public const string OrdnerKontoauszuege = "Kontoauszuege";

    /// <summary>Die Inhaltsdatei im Steuerpaket-Wurzelordner: verbindliche
    /// Übersicht über Ergebnis, beigelegte Unterlagen und Hinweise.</summary>
    public const string Inhaltsdatei = "Inhalt.txt";

    /// <summary>Name der EÜR-PDF für ein Jahr (<c>SteuerM.Export</c>).</summary>
    public static string PdfName(int jahr) => $"EUER_{jahr}.pdf";

    /// <summary>Name der Buchungsliste (CSV) für ein Jahr.</summary>
    public static string CsvName(int jahr) => $"Buchungsliste_{jahr}.csv";

    /// <summary>Welcher Beleg gehört zu Ausgangsrechnungen? Die Rechnungsarten
    /// und die Korrekturen werden kopiert, alle anderen
    /// Belegtypen nicht.</summary>
    public static bool IstAusgangsrechnung(Belege.BelegTyp typ) =>
        typ is Belege.BelegTyp.Rechnung or Belege.BelegTyp.Rechnungskorrektur;

    /// <summary>Die Inhaltsdatei des Steuerpakets: verbindliche Übersicht
    /// über Ergebnis, beigelegte Unterlagen und das, was ggf. noch zu tun
    /// ist. Reiner Text, ohne Dateisystemzugriff – die
    /// Erstellung bleibt beim Aufrufer.</summary>
    public static string Inhalt(SteuerpaketAngaben a)
    {
        var e = a.Ergebnis;
        var sb = new System.Text.StringBuilder();

        // Header line with the label padded to 14 characters and the trimmed value; a null, empty
        // or whitespace value produces no line at all.
        void Feld(string name, string wert)
        {
            if (!string.IsNullOrWhiteSpace(wert))
                sb.AppendLine($"{name,-14}{wert.Trim()}");
        }

        // Amounts are right-aligned in a 14-character column after a 20-character label, so the
        // three result lines line up.
        void Summe(string name, decimal betrag)
            => sb.AppendLine($"  {name,-20}{Geld.Format(betrag),14}");

        void Datei(string name, string text)
            => sb.AppendLine($"  {name,-36}{text}");

        // A folder is listed only when it holds files; its label gets a trailing backslash and the
        // file count, e.g. 3 gives "Belege\ (3 Dateien)" and 1 gives "Belege\ (1 Datei)".
        void Ordner(string name, int anzahl, string text)
        {
            if (anzahl > 0) Datei(name + "\\ (" + Dateien(anzahl) + ")", text);
        }

        var titel = $"Steuerunterlagen {e.Jahr}";
        // The underline has exactly the title length, e.g. 21 equals signs for "Steuerunterlagen
        // 2024".
        sb.AppendLine(titel).AppendLine(new string('=', titel.Length)).AppendLine();
        Feld("Unternehmen", a.Unternehmen);
        // Hinter dem Unternehmensnamen steht oft derselbe (Inhaber-)Name: dann
        // nur einmal.
        if (!string.Equals(a.Inhaber.Trim(), a.Unternehmen.Trim(),
                           StringComparison.Ordinal))
            Feld("Inhaber/in", a.Inhaber);
        Feld("Anschrift", a.Anschrift);
        Feld("Steuernummer", a.Steuernummer);
        // The Kleinunternehmer flag of the result chooses between the two taxation texts.
        Feld("Besteuerung", e.Kleinunternehmer
            ? "Kleinunternehmer gemäß § 19 UStG (Rechnungen ohne Umsatzsteuer)"
            : "Regelbesteuerung");
        Feld("Zeitraum", $"01.01.{e.Jahr} – 31.12.{e.Jahr}");
        Feld("Erstellt", a.Erstellt.ToString("dd.MM.yyyy HH:mm", Geld.De)
                         + " mit Josta " + a.Version);
        sb.AppendLine();

        sb.AppendLine("Ergebnis der Einnahmen-Überschuss-Rechnung (§ 4 Abs. 3 EStG)");
        Summe("Betriebseinnahmen", e.SummeEinnahmen);
        Summe("Betriebsausgaben", e.SummeAusgaben);
        // Zero counts as Gewinn; a negative value is labelled Verlust, and the amount itself is
        // passed to Geld.Format unchanged.
        Summe(e.Gewinn >= 0.00m ? "Gewinn" : "Verlust", e.Gewinn);
        sb.AppendLine("  Einnahmen und Ausgaben sind nach dem Zahlungstag zugeordnet "
                      + "(§ 11 EStG).");
        // Both the depreciation hint and the longer PDF description in the contents block depend
        // on whether the result has any Anlagen.
        if (e.Anlagen.Count > 0)
            sb.AppendLine("  Abschreibungen siehe Anlagenverzeichnis im PDF.");
        sb.AppendLine();

        sb.AppendLine("Inhalt");
        Datei(PdfName(e.Jahr), e.Anlagen.Count > 0
            ? "Übersicht nach Bereichen der Anlage EÜR, Anlagenverzeichnis, Buchungsliste"
            : "Übersicht nach Bereichen der Anlage EÜR und Buchungsliste");
        Datei(CsvName(e.Jahr), "alle Buchungen für Excel (Semikolon-getrennt, UTF-8)");
        // The batch file is listed only when export settings are present, together with its chart
        // of accounts and both numbers; the same condition adds the first note below.
        if (a.Datev is { } d)
            Datei(DatevExport.Dateiname(e.Jahr), $"DATEV-Buchungsstapel ({d.Kontenrahmen}, "
                + $"Beraternummer {d.Beraternummer}, Mandantennummer {d.Mandantennummer})");
        Ordner(OrdnerAusgangsrechnungen, a.Ausgangsrechnungen,
               "Rechnungen, Stornorechnungen, Preisnachlässe (E-Rechnungen mit XML)");
        Ordner(OrdnerBelege, a.Belege,
               "Belege zu Ausgaben und sonstigen Einnahmen");
        Ordner(OrdnerKontoauszuege, a.Kontoauszuege,
               "importierte Kontoauszüge (Originaldateien der Bank)");
        sb.AppendLine();

        // Notes are collected first so the heading Hinweise is written only when at least one
        // applies.
        var hinweise = new List<string>();
        if (a.Datev is not null)
            hinweise.Add("Die Konten im DATEV-Stapel sind ein Vorschlag von Josta "
                         + "und lassen sich beim Einlesen anpassen.");
        if (a.Kontoauszuege == 0)
            hinweise.Add($"Für {e.Jahr} sind in Josta keine Kontoauszüge importiert – "
                         + "bitte die Auszüge des Geschäftskontos beilegen.");
        if (a.OhneBelegdatei.Count > 0)
            hinweise.Add($"Ohne Belegdatei in Josta ({a.OhneBelegdatei.Count}, "
                         + "Beleg ggf. auf Papier):");
        // Without notes the sheet ends after the blank line that follows the contents block.
        if (hinweise.Count == 0) return sb.ToString();

        sb.AppendLine("Hinweise");
        foreach (var h in hinweise) sb.AppendLine($"  - {h}");
        // The booking lines come after all bullet notes; because the note for missing document
        // files is always the last one added, they appear directly beneath it. Columns are number
        // 14, date 12, amount right-aligned in 14, then the shortened partner.
        foreach (var z in a.OhneBelegdatei)
            sb.AppendLine($"      {z.Nummer,-14}{Geld.FormatDatum(z.Datum),-12}"
                          + $"{Geld.Format(z.Betrag),14}   {Kurz(z.Partner)}");
        return sb.ToString();
    }

    private static string Dateien(int anzahl) => anzahl == 1 ? "1 Datei" : $"{anzahl} Dateien";

    /// <summary>Eine Hinweiszeile je Buchung – der Partner kann beliebig lang
    /// (und mehrzeilig) sein, die Übersicht soll lesbar bleiben.</summary>
    private static string Kurz(string text)
    {
        // Null becomes empty and line breaks become spaces so each booking stays on one line; text
        // over 50 characters goes through Grenzen.Kuerze with a limit of 49 and gets an ellipsis.
        var t = (text ?? "").ReplaceLineEndings(" ").Trim();
        return t.Length > 50 ? Grenzen.Kuerze(t, 49) + "…" : t;
    }
}
