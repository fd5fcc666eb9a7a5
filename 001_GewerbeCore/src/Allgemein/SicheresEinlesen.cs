/*
 * Reads XML text, ZIP archives, streams and files under size and count limits, and throws
 * GeschaeftsregelException when a limit is exceeded. ZipOeffnen checks the entry count. Entpacke
 * checks an entry's recorded size and then copies it through LeseBegrenzt, which counts the bytes
 * actually read. Datei checks existence and size before reading the whole file.
 */
using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;

namespace Gewerbe.Core.Allgemein;

// Die Einlesepunkte für FREMDEN Inhalt: XML-Texte, ZIP-Auszüge und Dateien,
// die von außen kommen oder ausgetauscht worden sein können.
//   1. Xml: eine DTD ist VERBOTEN und es gibt KEINEN XmlResolver; externe
//      Entitaeten werden also weder erklaert noch nachgeladen.
//   2. Ein ZIP-Auszug darf nicht beliebig viele Eintraege haben, und ein
//      Eintrag wird nur bis zu einer Obergrenze entpackt.
//   3. Ein Strom wird nur bis zu einer Obergrenze gelesen.
//   4. Eine DATEI wird vor dem Lesen am Dateisystem gewogen: <see cref="Datei"/>.
public static class SicheresEinlesen
{
    /// <summary>Größte Datei, die hochgeladen bzw. eingelesen wird (50 MB).</summary>
    public const long MaximalgroesseUploadBytes = 50 * 1024 * 1024;

    /// <summary>
    /// XML-Leser OHNE DTD, ohne Resolver, ohne Entitaeten und mit einer Obergrenze fuer den Umfang.
    /// <paramref name="kommentareIgnorieren"/>: Kommentare werden beim Lesen ueberlesen.
    /// </summary>
    public static XmlReaderSettings XmlEinstellungen(bool kommentareIgnorieren = false) => new()
    {
        DtdProcessing = DtdProcessing.Prohibit,          // eine DTD wird abgelehnt
        XmlResolver = null,                              // nichts wird von außen nachgeladen
        MaxCharactersInDocument = 104_857_600,           // Obergrenze fuer den Dokumentumfang
        MaxCharactersFromEntities = 0,
        IgnoreComments = kommentareIgnorieren,
    };

    /// <summary>
    /// Der XML-Text als <see cref="XDocument"/>, gelesen mit den Einstellungen aus
    /// <see cref="XmlEinstellungen"/> (Kommentare bleiben erhalten).
    /// </summary>
    public static XDocument XmlAusText(string text)
    {
        // XDocument.Load reads the whole document before the reader is disposed. A DOCTYPE makes
        // the reader throw, since DTDs are prohibited.
        using var leser = XmlReader.Create(new StringReader(text), XmlEinstellungen());
        return XDocument.Load(leser);
    }

    /// <summary>Ein ZIP-Auszug, geprueft, bevor etwas entpackt wird.
    /// <paramref name="beschreibung"/> nennt in der Fehlermeldung, was gelesen wird.</summary>
    public static ZipArchive ZipOeffnen(byte[] inhalt, string beschreibung)
    {
        // Entries comes from the archive's directory, so counting them does not decompress
        // anything.
        var auszug = new ZipArchive(new MemoryStream(inhalt), ZipArchiveMode.Read);
        int eintraege = auszug.Entries.Count;
        // Up to 2000 entries are accepted. Above that, the archive is disposed here because the
        // caller never receives it; otherwise the caller owns it and must dispose it.
        if (eintraege > 2000) { auszug.Dispose(); throw new GeschaeftsregelException($"{beschreibung} enthält zu viele Dateien ({eintraege})."); }
        return auszug;
    }

    /// <summary>
    /// Die Bytes eines Eintrags: die angegebene Länge wird vorab geprueft, und
    /// beim Entpacken wird hoechstens <paramref name="max"/> gelesen.
    /// </summary>
    public static byte[] Entpacke(ZipArchiveEntry eintrag, long max, string beschreibung)
    {
        // Length is the uncompressed size recorded in the archive. It allows an early rejection,
        // and the limit is applied again to the bytes actually read.
        if (eintrag.Length > max) throw new GeschaeftsregelException(beschreibung + " ist zu groß.");
        using var datei = eintrag.Open();
        return LeseBegrenzt(datei, max, beschreibung);
    }

    /// <summary>Bytes aus dem Strom, mit AUFHÖREN, sobald es mehr als <paramref name="max"/> werden.</summary>
    public static byte[] LeseBegrenzt(Stream s, long max, string beschreibung)
    {
        using var ziel = new MemoryStream();
        byte[] puffer = new byte[81920];
        int n;
        while ((n = s.Read(puffer, 0, puffer.Length)) > 0)
        {
            // The check runs before writing, so exactly max bytes are accepted and the buffer
            // never holds more. With max 100000, two full 81920-byte reads reach 163840 and throw.
            if (ziel.Length + n > max) throw new GeschaeftsregelException(beschreibung + " ist zu groß.");
            ziel.Write(puffer, 0, n);
        }
        return ziel.ToArray();
    }

    /// <summary>
    /// Die Bytes einer Datei: Existenz und Größe werden aus demselben <see cref="FileInfo"/>
    /// geprueft; eine fehlende oder zu große Datei (über 50 MB) wird als Geschaeftsregel-Fehler gemeldet.
    /// </summary>
    public static byte[] Datei(string pfad, string beschreibung = "Die Datei")
    {
        var finfo = new FileInfo(pfad);
        if (!finfo.Exists) throw new GeschaeftsregelException("Die Datei „" + finfo.Name + "“ wurde nicht gefunden.");
        // The limit is 50 × 1024 × 1024 = 52428800 bytes, and a file of exactly that size is still
        // read. The not-found message above names only the file, not its folder.
        if (finfo.Length > 50 * 1024 * 1024) throw new GeschaeftsregelException($"{beschreibung} ist zu groß (über {50} MB).");
        return File.ReadAllBytes(pfad);
    }
}
