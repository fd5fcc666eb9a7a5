/*
 * Builds a draft mail as bytes: a header block marked unsent, then a multipart/mixed body with a
 * base64 text part and one base64 part per attachment. Adressen validates recipient text and
 * throws before anything is built. Kodiere turns other header text into RFC 2047 encoded words,
 * and Base64 wraps content at 76 characters, so the closing ASCII conversion loses nothing.
 */
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Core.Versand;

/// <summary>
/// Stellt eine .eml-Nachricht (RFC 5322 / MIME, UTF-8) her. Adressen, Betreff und Anhänge
/// werden dabei kodiert in die Datei geschrieben.
/// </summary>
public static class EmlErzeuger
{
    public static byte[] Erzeuge(EmailEntwurf mail, string? absender = null)
    {
        // A fresh GUID per call keeps the boundary distinct, and base64 lines never contain '-' or
        // '_', so the delimiter cannot occur inside an encoded part.
        var grenze = "----=_Gewerbe_" + Guid.NewGuid().ToString("N");
        var sb = new System.Text.StringBuilder();
        void Zeile(string s) => sb.Append(s).Append("\r\n");

        // "X-Unsent: 1" kennzeichnet die Nachricht als noch nicht versendeten Entwurf.
        Zeile("X-Unsent: 1");
        if (!string.IsNullOrWhiteSpace(absender))
            Zeile("From: " + Adressen(absender));
        Zeile("To: " + Adressen(mail.An));
        Zeile("Subject: " + Kodiere(mail.Betreff, falten: true));
        // With the invariant culture the offset from zzz starts at index 26, e.g. "+01:00", so
        // removing the character at 29 turns it into "+0100", the zone form RFC 5322 expects.
        Zeile("Date: " + DateTimeOffset.Now.ToString("ddd, dd MMM yyyy HH:mm:ss zzz",
            System.Globalization.CultureInfo.InvariantCulture).Remove(29, 1));
        Zeile("MIME-Version: 1.0");
        Zeile("Content-Type: multipart/mixed; boundary=\"" + grenze + "\"");
        Zeile("");
        Zeile("--" + grenze);
        Zeile("Content-Type: text/plain; charset=utf-8");
        Zeile("Content-Transfer-Encoding: base64");
        Zeile("");
        // Collapses CRLF to LF first and then expands every LF, so mixed line endings end up as
        // single CRLF pairs instead of doubled CRs.
        Base64(sb, System.Text.Encoding.UTF8.GetBytes(mail.Text.Replace("\r\n", "\n").Replace("\n", "\r\n")));
        foreach (var a in mail.Anhaenge)
        {
            Zeile("--" + grenze);
            // Encoded without folding because the name sits inside a quoted parameter; names with
            // quotes or backslashes are encoded too, since Kodiere passes through only plain ASCII
            // without them.
            var dn = Kodiere(a.Dateiname, false);
            Zeile($"Content-Type: {MimeTyp(a.Dateiname)}; name=\"{dn}\"");
            Zeile("Content-Disposition: attachment; filename=\"" + dn + "\"");
            Zeile("Content-Transfer-Encoding: base64");
            Zeile("");
            Base64(sb, a.Inhalt);
        }
        Zeile("--" + grenze + "--");
        return System.Text.Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>MIME-Typ des Anhangs nach seiner Dateiendung.</summary>
    private static string MimeTyp(string datei) => System.IO.Path.GetExtension(datei).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".xml" => "application/xml",
        _ => "application/octet-stream",
    };

    /// <summary>
    /// Prüft und normiert Empfängerangaben. Akzeptiert eine E-Mail-Adresse oder
    /// „Name &lt;Adresse&gt;“, auch mehrere mit Komma oder Semikolon getrennt.
    /// Fehler werden genannt, bevor eine Mail angelegt wird.
    /// </summary>
    public static string Adressen(string text)
    {
        var liste = new List<string>();
        foreach (var teil in Trenne(text))
        {
            string? name = null;
            var adresse = teil;
            var spitz = teil.LastIndexOf('<');
            if (spitz >= 0 && teil.EndsWith('>'))
            {
                name = teil[..spitz].Trim().Trim('"').Trim();
                adresse = teil[(spitz + 1)..^1].Trim();
            }
            if (!GueltigeAdresse(adresse))
                throw new GeschaeftsregelException($"Die E-Mail-Adresse „{Grenzen.Kuerze(OhneSteuerzeichen(teil), 80)}“ ist ungültig.");
            liste.Add(string.IsNullOrEmpty(name) ? adresse : $"{Anzeigename(name!)} <{adresse}>");
        }
        if (liste.Count == 0)
            throw new GeschaeftsregelException("Es ist keine E-Mail-Adresse angegeben.");
        return string.Join(", ", liste);
    }

    /// <summary>
    /// Splits on commas and semicolons outside double quotes, keeping the quote characters in the
    /// part. Empty parts are dropped, and after an unmatched quote the rest of the text stays one
    /// part.
    /// </summary>
    private static IEnumerable<string> Trenne(string text)
    {
        var aktuell = new System.Text.StringBuilder();
        var inAnfuehrung = false;
        foreach (var z in text)
        {
            if (z == '"') inAnfuehrung = !inAnfuehrung;   // Kommas in Anführungszeichen zählen nicht als Trenner
            if (!inAnfuehrung && (z == ',' || z == ';'))
            {
                var e = aktuell.ToString().Trim();
                if (e.Length > 0) yield return e;
                aktuell.Clear();
            }
            else aktuell.Append(z);
        }
        var rest = aktuell.ToString().Trim();
        if (rest.Length > 0) yield return rest;
    }

    private static bool GueltigeAdresse(string a)
    {
        var at = a.IndexOf('@');
        return a.Length is >= 3 and <= 254 && at > 0 && at == a.LastIndexOf('@') && at < a.Length - 1
            && a.All(c => c > ' ' && c < '\u007f' && c != '<' && c != '>' && c != '"' && c != '(' && c != ')'
                && c != ',' && c != ';' && c != ':' && c != '\\' && c != '[' && c != ']');
    }

    private static string Anzeigename(string name)
    {
        name = OhneSteuerzeichen(name);
        var ascii = name.All(c => c >= ' ' && c <= '~');
        // Printable ASCII names become a quoted string with backslash and quote escaped; any other
        // character sends the whole name through Kodiere unfolded.
        return ascii ? "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"" : Kodiere(name, false);
    }

    private static string OhneSteuerzeichen(string s)
        => new string(s.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();

    /// <summary>
    /// Kodiert Text mit Umlauten für Kopfzeilen nach RFC 2047 — in Codierwörtern zu höchstens
    /// 45 Byte, damit kein Multi-Byte-Zeichen zerschnitten wird.
    /// </summary>
    internal static string Kodiere(string s, bool falten)
    {
        s = OhneSteuerzeichen(s);
        // Printable ASCII without quote or backslash and at most 200 characters is returned as is,
        // which also covers the empty string.
        if (s.All(c => c >= ' ' && c <= '~') && !s.Contains('"') && !s.Contains('\\') && s.Length <= 200)
            return s;
        var woerter = new List<string>();
        var wort = new System.Text.StringBuilder();
        var laenge = 0;
        for (var i = 0; i < s.Length; i++)
        {
            var paar = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
            var zeichen = s.Substring(i, paar);
            var bytes = System.Text.Encoding.UTF8.GetByteCount(zeichen);
            // Caps each encoded word at 45 UTF-8 bytes, which is 60 base64 characters plus 12 for
            // the markers. With 'ä' at 2 bytes, 22 of them fit and the 23rd starts a new word; a
            // surrogate pair is measured and kept as one unit.
            if (laenge + bytes > 45)
            {
                woerter.Add("=?utf-8?B?" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(wort.ToString())) + "?=");
                wort.Clear();
                laenge = 0;
            }
            wort.Append(zeichen);
            laenge += bytes;
            i += paar - 1;
        }
        if (wort.Length > 0)
            woerter.Add("=?utf-8?B?" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(wort.ToString())) + "?=");
        return string.Join(falten ? "\r\n " : " ", woerter);
    }

    private static void Base64(System.Text.StringBuilder sb, byte[] daten)
    {
        var b64 = Convert.ToBase64String(daten);
        // Each line carries up to 76 characters plus CRLF; empty data writes nothing.
        for (var i = 0; i < b64.Length; i += 76)
            sb.Append(b64, i, Math.Min(76, b64.Length - i)).Append("\r\n");
    }
}
