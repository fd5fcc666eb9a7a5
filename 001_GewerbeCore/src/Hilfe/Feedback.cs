/*
 * Checks images picked for a feedback message, builds the mail draft, and strips personal details
 * from free text. PruefeBild is called once per image with the number already attached; it
 * enforces the limits, detects the format from the leading bytes and returns a FeedbackBild whose
 * name carries the detected extension. Entwurf takes those images, the text and an optional
 * report, and assembles subject, body and attachments. Bereinige is separate from Entwurf: it runs
 * its pattern replacements in a fixed order and uses OhneNamen to shrink paths. Every broken rule
 * raises a GeschaeftsregelException.
 */
using System.Text;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Versand;

namespace Gewerbe.Core.Hilfe;

/// <summary>Ein ins Feedback aufgenommenes Bild.</summary>
public sealed record FeedbackBild(string Dateiname, byte[] Inhalt);

/// <summary>
/// Verbesserungs-Rückmeldung aus Josta oder Gewerbe. Das Feedback wird nur auf ausdrückliche Handlung der
/// Nutzerin/des Nutzers hin als Entwurf im Mail-Programm erstellt.
/// </summary>
public static partial class Feedback
{
    /// <summary>Wie viele Bilder sich an ein Feedback hängen lassen.</summary>
    public const int MaxBilder = 3;

    /// <summary>Größe eines Bilds in Bytes.</summary>
    public const long MaxBildGroesse = 3 * 1024 * 1024;

    /// <summary>Obergrenze des Freitexts.</summary>
    public const int MaxTextLaenge = 5000;

    /// <summary>Dateiname des technischen Berichts im Entwurf.</summary>
    public const string BerichtDateiname = "bericht.txt";

    /// <summary>Bezeichnung der Art, wie sie im Mail-Entwurf erscheint.</summary>
    public static string Bezeichnung(FeedbackArt art) => art switch
    {
        FeedbackArt.Fehler => "Fehler melden",
        FeedbackArt.Vorschlag => "Verbesserungsvorschlag",
        FeedbackArt.Frage => "Frage",
        _ => "Lob",
    };

    /// <summary>Kurzform für den Betreff.</summary>
    private static string Kurz(FeedbackArt art) => art switch
    {
        FeedbackArt.Fehler => "Fehler",
        FeedbackArt.Vorschlag => "Vorschlag",
        FeedbackArt.Frage => "Frage",
        _ => "Lob",
    };

    /// <summary>Bildformat nach Signatur (nicht nach Endung).</summary>
    public static string? Bildformat(byte[] b)
    {
        // Checks run top to bottom and the first match wins. Each check first demands a minimum
        // length, so an empty or too short array falls through to null instead of indexing out of
        // range.
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47) return "png";
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "jpg";
        if (b.Length >= 6 && b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x38) return "gif";
        if (b.Length >= 2 && b[0] == (byte)'B' && b[1] == (byte)'M') return "bmp";
        // WebP needs two markers, at offsets 0–3 and 8–11, hence at least 12 bytes.
        if (b.Length >= 12 && b[0] == (byte)'R' && b[1] == (byte)'I' && b[2] == (byte)'F' && b[3] == (byte)'F' &&
            b[8] == (byte)'W' && b[9] == (byte)'E' && b[10] == (byte)'B' && b[11] == (byte)'P') return "webp";
        return null;
    }

    /// <summary>
    /// Ein gewähltes Bild prüfen (Anzahl/Größe/Format) und als Anhang ablegen. Der Dateiname bekommt die Endung des
    /// erkannten Formats – Dateiname und Inhalt passen zusammen.
    /// </summary>
    public static FeedbackBild PruefeBild(string dateiname, byte[] inhalt, int schonAngehaengt)
    {
        // The count is checked before size and format, so with schonAngehaengt = 3 even a valid
        // image is refused.
        if (schonAngehaengt >= MaxBilder)
            throw new GeschaeftsregelException($"Es lassen sich höchstens {MaxBilder} Bilder anhängen.");
        // Exactly MaxBildGroesse bytes (3 145 728) still passes. Groesse then formats the limit as
        // "3 MB", and sizes below 1 MiB as whole KB with at least 1.
        if (inhalt.Length > MaxBildGroesse)
            throw new GeschaeftsregelException($"„{dateiname}“ ist {Groesse(inhalt.Length)} groß – erlaubt sind höchstens {Groesse(MaxBildGroesse)} je Bild.");
        var fmt = Bildformat(inhalt) ?? throw new GeschaeftsregelException($"„{dateiname}“ ist kein Bild (PNG, JPG, GIF, BMP oder WebP).");
        var stamm = Path.GetFileNameWithoutExtension(dateiname);
        // The detected format replaces the extension: "scan.jpeg" holding PNG bytes becomes
        // "scan.png". A name without a stem, such as ".png", becomes "bild.png".
        return new FeedbackBild((stamm.Length == 0 ? "bild" : stamm) + "." + fmt, inhalt);
    }

    /// <summary>Bytes lesbar machen (1 024er-Einheiten).</summary>
    public static string Groesse(long bytes)
        => bytes < 1024 * 1024 ? $"{Math.Max(1, bytes / 1024)} KB" : $"{bytes / 1024.0 / 1024.0:0.#} MB".Replace('.', ',');

    /// <summary>
    /// Den Mail-Entwurf bauen: Betreff <c>[Produkt-Feedback] Art: …</c>, Text mit Absender (Version · Art · Bilderzahl)
    /// und – bei mitgeschicktem Bericht – Hinweis darauf. Bilder und der Bericht kommen als Anhänge mit.
    /// </summary>
    public static EmailEntwurf Entwurf(string an, string produkt, string version, FeedbackArt art, string text, IReadOnlyList<FeedbackBild> bilder, string? bericht)
    {
        // Null counts as empty. Trimming before the checks means whitespace-only text is rejected
        // and surrounding whitespace doesn't count toward the 5000 characters.
        text = (text ?? "").Trim();
        if (text.Length == 0) throw new GeschaeftsregelException("Bitte beschreiben Sie kurz Ihr Anliegen.");
        if (text.Length > MaxTextLaenge) throw new GeschaeftsregelException($"Der Text ist zu lang (höchstens {MaxTextLaenge} Zeichen).");
        // Repeats the image limit for lists that were not built through PruefeBild.
        if (bilder.Count > MaxBilder) throw new GeschaeftsregelException($"Es lassen sich höchstens {MaxBilder} Bilder anhängen.");
        // Betreff: der Text auf eine Zeile gebracht, gekürzt.
        var zeile = Regex.Replace(text, @"\s+", " ", RegexOptions.None, Grenzen.Regexzeit);
        // The collapsed line is cut to 57 characters, trailing spaces are dropped and "…" is
        // appended.
        if (zeile.Length > 60) zeile = Grenzen.Kuerze(zeile, 57).TrimEnd() + "…";
        var betreff = $"[{produkt}-Feedback] {Kurz(art)}: {zeile}";
        // The body keeps the trimmed text with its line breaks, not the collapsed subject line,
        // followed by a footer such as "Gewerbe <version> · Fehler melden · 2 Bild(er)".
        var absender = new StringBuilder(text)
            .Append("\n\n---\n").Append($"{produkt} {version} · {Bezeichnung(art)}");
        if (bilder.Count > 0) absender.Append($" · {bilder.Count} Bild(er)");
        if (bericht is not null) absender.Append("\nTechnischer Bericht: siehe Anhang bericht.txt");
        // Images keep their list order and the report goes last as UTF-8 bytes. A null report adds
        // neither the hint nor the attachment, but an empty string adds both.
        var anhang = bilder.Select(b => new EmailAnhang(b.Dateiname, b.Inhalt)).ToList();
        if (bericht is not null)
            anhang.Add(new EmailAnhang(BerichtDateiname, new UTF8Encoding(true).GetBytes(bericht)));
        return new EmailEntwurf(an, betreff, absender.ToString(), anhang);
    }

    /// <summary>
    /// Every generated pattern here has a 1000 ms timeout. The address needs at least one dot after
    /// the @.
    /// </summary>
    [GeneratedRegex(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+", RegexOptions.None, 1000)]
    private static partial Regex EmailRegex();

    /// <summary>
    /// Two capitals, two digits, then 3–7 four-character groups with optional single whitespace and
    /// an optional short tail: "DE12 3456 7890 1234 5678 90" matches as a whole.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b", RegexOptions.None, 1000)]
    private static partial Regex IbanRegex();

    /// <summary>
    /// Quoted paths may contain spaces inside segments, so they are handled before the unquoted
    /// pattern, which stops at whitespace.
    /// </summary>
    [GeneratedRegex(@"(?<auf>[""'„“])(?<pfad><[\w-]+>(?:[\\/][^""'„“”\r\n\\/]*)+)(?<zu>[""'“”])", RegexOptions.None, 1000)]
    private static partial Regex PfadInAnfuehrungRegex();

    /// <summary>
    /// The path must start with a word in angle brackets followed by at least one separator and
    /// segment.
    /// </summary>
    [GeneratedRegex(@"<[\w-]+>(?:[\\/][^\s""'„“”\\/<>|:]+)+", RegexOptions.None, 1000)]
    private static partial Regex PfadRegex();

    /// <summary>
    /// The name excludes angle brackets, so quoted paths already reduced to "&lt;Name&gt;/…" are
    /// not matched again. Example: 'Angebot Müller.pdf' becomes '&lt;Datei&gt;.pdf'.
    /// </summary>
    [GeneratedRegex(@"(?<auf>[""'])(?<pfad>[^""'\r\n<>|]{1,200}\.[A-Za-z0-9]{1,5})(?<zu>[""'])", RegexOptions.None, 1000)]
    private static partial Regex DateinameRegex();

    /// <summary>
    /// The lookahead skips „ directly followed by "&lt;", so reduced quoted paths survive. Other
    /// quotes up to 200 characters become „…“.
    /// </summary>
    [GeneratedRegex(@"„(?!<)[^“”\r\n]{1,200}[“”]", RegexOptions.None, 1000)]
    private static partial Regex ZitatRegex();

    /// <summary>
    /// Matched against a segment without its extension: four digits such as "1234", 8 or 32 hex
    /// digits, or a _vor-wiederherstellung_/_vor-umbenennung_ stamp made of digits, underscores and
    /// hyphens.
    /// </summary>
    [GeneratedRegex(@"^(\d{4}|[0-9a-fA-F]{8}|[0-9a-fA-F]{32}|_vor-(wiederherstellung|umbenennung)_[\d_-]+)$", RegexOptions.None, 1000)]
    private static partial Regex TechnischerTeilRegex();

    /// <summary>
    /// Vor dem Mail-Entwurf die erkennbar persönlichen Angaben ersetzen: die übergebenen Pfade (vom längsten zum
    /// kürzesten), E-Mail-Adressen, IBANs, mit <c>&lt;Name&gt;</c> beginnende Pfade, Dateinamen in Anführungszeichen
    /// und Zitate in „…“.
    /// </summary>
    public static string Bereinige(string text, IEnumerable<(string pfad, string ersatz)> ersetzungen)
    {
        // Entries under 3 characters after trimming are skipped. Longest first, so
        // "C:\Daten\Kunde" is replaced before "C:\Daten" could split it.
        foreach (var (pfad, ersatz) in ersetzungen.Where(e => e.pfad.Trim().Length >= 3).OrderByDescending(e => e.pfad.Length))
        {
            // Trailing separators are dropped so a path matches with or without them. The path is
            // escaped and "$" is doubled because Replace treats both as pattern and substitution
            // syntax. Matching ignores case.
            text = Regex.Replace(text, Regex.Escape(pfad.TrimEnd('\\', '/')), ersatz.Replace("$", "$$"), RegexOptions.IgnoreCase, Grenzen.Regexzeit);
        }
        // E-Mail und IBAN: erkennbar an der Form, nicht am Inhalt.
        text = EmailRegex().Replace(text, "<E-Mail>");
        text = IbanRegex().Replace(text, "<IBAN>");
        // Pfade in Anführungszeichen, die mit <Name> beginnen.
        text = PfadInAnfuehrungRegex().Replace(text, m => m.Groups["auf"].Value + OhneNamen(m.Groups["pfad"].Value) + m.Groups["zu"].Value);
        // Pfade ohne Anführungszeichen, die mit <Name> beginnen.
        text = PfadRegex().Replace(text, m => OhneNamen(m.Value));
        // Dateinamen in Anführungszeichen.
        text = DateinameRegex().Replace(text, m => m.Groups["auf"].Value + OhneNamen(m.Groups["pfad"].Value) + m.Groups["zu"].Value);
        // Zitate werden ersetzt.
        return ZitatRegex().Replace(text, "„…“");
    }

    /// <summary>
    /// Vom Pfad nur die Trennzeichen, Platzhalter in spitzen Klammern und technische Namen behalten; alle anderen Teile
    /// werden zu «…», der letzte Teil mit erkennbarer Endung zu <c>&lt;Datei&gt;.endung</c>. Aufeinanderfolgende «…»
    /// werden zusammengefasst.
    /// </summary>
    private static string OhneNamen(string pfad)
    {
        // The capture group keeps the separators: "<Name>/Kunden/Müller/Angebot.pdf" gives
        // "<Name>", "/", "Kunden", "/", "Müller", "/", "Angebot.pdf". Empty parts appear for
        // leading or doubled separators.
        var teile = Regex.Split(pfad, @"([\\/])", RegexOptions.None, Grenzen.Regexzeit);
        var b = new StringBuilder();
        for (var j = 0; j < teile.Length; j++)
        {
            var t = teile[j];
            // Separators, empty parts, bracketed placeholders and technical names (trimmed, case
            // ignored) are kept as written.
            var stand = t is "\\" or "/" || t.Length == 0 || t.StartsWith('<') && t.EndsWith('>') ||
                        TechnischeNamen.Contains(t.Trim()) || TechnischerTeilRegex().IsMatch(Path.GetFileNameWithoutExtension(t.Trim()));
            // Only the final part can become "<Datei>" plus its extension, and only if the
            // extension, dot included, has 2–6 characters. Every other part becomes "…".
            t = stand ? t : j == teile.Length - 1
                    ? (Path.GetExtension(t.Trim()) is { Length: > 1 and <= 6 } endung ? "<Datei>" + endung : "…")
                    : "…";
            // Collapsing removes the separator after a previous "…"; the next separator part in
            // the loop puts it back. "Kunden" and "Müller" therefore merge into a single "…".
            if (t == "…" && b.Length >= 2 && (b[^1] is '/' or '\\') && b[^2] == '…') b.Length -= 1;
            else b.Append(t);
        }
        // The example yields "<Name>/…/<Datei>.pdf".
        return b.ToString();
    }

    // Technische Ordner- und Dateinamen, die im Bericht stehen bleiben.
    private static readonly HashSet<string> TechnischeNamen = new(StringComparer.OrdinalIgnoreCase)
    {
        "Daten", "Archiv", "Dokumente", "Vorlagen", "Logs", "Temp", "Backups", "Programm", "Eingang", "Anliegen", "Pruefregeln", "Lizenzen", "Übernommen", "Versand",
        // Datenbanken und Programmdateien
        "josta.db", "josta.db-wal", "josta.db-shm", "gewerbe.db", "gewerbe.db-wal", "gewerbe.db-shm",
        "schluessel.json", "schluessel-neu.json", "einstellungen.json", "stand.ini", "version.json",
        "Gewerbe.exe", "Josta.exe", "testfoto.png",
    };
}
