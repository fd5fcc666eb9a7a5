/*
 * Builds and checks signed license keys. Erzeuge serialises a Lizenz with Kodiere and signs the
 * fixed purpose bytes followed by that payload with ECDSA P-256 and SHA-256. It appends the
 * 64-byte signature and renders the result with Text as grouped Base32 behind the prefix. Lese
 * reverses the path: Bytes strips and decodes the text, the version byte is checked, and the last
 * 64 bytes are split off as the signature. The rest is verified against publisher keys first and
 * server keys second, and only then does Dekodiere rebuild the Lizenz. Kodiere and Dekodiere must
 * agree on the byte layout, Text and Bytes on bit order, and Tag and Dekodiere on Epoche.
 */
using Gewerbe.Core.Allgemein;
using System.Security.Cryptography;
using System.Text;

namespace Gewerbe.Core.Lizenzierung;

/// <summary>
/// Erzeugt und prüft <b>Offline-Lizenzschlüssel</b>, die das Programm prüft, ohne
/// je ins Internet zu müssen.
///
/// Der Schlüssel ist Base32-Text (großgeschrieben, mit Bindestrichen alle fünf
/// Zeichen) über die Nutzlast und die ECDSA-Signatur darüber, mit „JOSTA-“ davor.
/// </summary>
public static class Lizenzcode
{
    /// <summary>
    /// Steht vor jedem Schlüssel.
    /// </summary>
    public const string Praefix = "JOSTA-";
    /// <summary>
    /// Both limits stay below 256 because each length is stored in a single byte of the payload.
    /// </summary>
    public const int MaxLaengeKennung = 40;
    public const int MaxBytesInhaber = 120;

    /// <summary>
    /// Version des Lizenzcodes. Ein fremdes Byte liefert „gehört zu einer neueren
    /// Version“ statt „ungültig“.
    /// </summary>
    private const byte Format = 1;

    /// <summary>
    /// A P-256 signature in P1363 form is r and s, each 32 bytes, laid end to end. Lese relies on
    /// this fixed length to cut the signature off the end without any length field.
    /// </summary>
    private const int Signaturlaenge = 64; // P-256, IEEE P1363
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// Der Zweck geht in die Signatur ein, steht aber nicht im Code: so gilt eine
    /// Signatur, die für etwas anderes erstellt wurde, nicht als Lizenz.
    /// </summary>
    private static readonly byte[] Zweck = Encoding.ASCII.GetBytes("Josta-Lizenz\n");

    /// <summary>
    /// Erzeugt einen Offline-Schlüssel.
    /// </summary>
    /// <param name="lizenz">Was der Schlüssel enthält.</param>
    /// <param name="geheimerSchluessel">Der PKCS#8-kodierte private P-256-Schlüssel.</param>
    public static string Erzeuge(Lizenz lizenz, byte[] geheimerSchluessel)
    {
        var nutzlast = Kodiere(lizenz);

        // The using disposes the key object when Erzeuge returns. The import throws if the bytes
        // are not a valid PKCS#8 key.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(geheimerSchluessel, out _);
        var signiert = Zweck.Concat(nutzlast).ToArray();
        var signatur = ecdsa.SignData(signiert, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        // Only payload and signature are encoded; the purpose bytes are left out and must be
        // prepended again when the key is verified.
        return Text(nutzlast.Concat(signatur).ToArray());
    }

    /// <summary>
    /// Liest den Schlüssel ein und prüft ihn.
    /// </summary>
    /// <param name="eingabe">Der Schlüssel, wie der Anwender ihn einträgt.</param>
    /// <param name="oeffentlicheSchluessel">Die gültigen Prüfschlüssel in
    /// DER-SubjectPublicKeyInfo-Kodierung (base64).</param>
    public static Lizenz Lese(string eingabe, IEnumerable<string> oeffentlicheSchluessel) =>
        Lese(eingabe, oeffentlicheSchluessel, []);

    /// <summary>
    /// Liest den Schlüssel ein und prüft ihn.
    /// </summary>
    /// <param name="herausgeber">Die Schlüssel, mit denen die <b>Herausgeberin</b>
    /// die unbeschränkt gültigen Schlüssel signiert.</param>
    /// <param name="server">Die Schlüssel, mit denen der <b>Lizenzserver</b> die
    /// <b>Jahres</b>-Lizenzen signiert – sie gelten nur, soweit
    /// <see cref="ServerDarf"/> es zulässt.</param>
    public static Lizenz Lese(
        string eingabe,
        IEnumerable<string> herausgeber,
        IEnumerable<string> server)
    {
        var alle = Bytes(eingabe);
        // 72 bytes is the 6-byte header, the two length bytes and the 64-byte signature. Anything
        // shorter cannot hold a payload, and the check also keeps the index and range accesses
        // below within bounds.
        if (alle.Length < 8 + Signaturlaenge)
            throw Unvollstaendig();

        // Erst das Version-Byte: ein Code einer anderen Fassung soll „neuer“
        // melden statt „ungültig“.
        if (alle[0] != Format)
            throw new GeschaeftsregelException(
                "Dieser Lizenzcode gehört zu einer neueren Version von Josta. " +
                "Bitte aktualisieren Sie Josta und geben Sie den Code dann erneut ein.");

        // The range operators copy: the signature is the last 64 bytes, and the payload is
        // everything before them, version byte included, matching what Erzeuge signed.
        var signatur = alle[^Signaturlaenge..];
        var nutzlast = alle[..^Signaturlaenge];
        var signiert = Zweck.Concat(nutzlast).ToArray();

        // A publisher signature accepts any license kind and term. If the signature holds but the
        // payload will not decode, the key counts as damaged rather than invalid.
        if (Signiert(signiert, signatur, herausgeber))
            return Dekodiere(nutzlast) ?? throw Unvollstaendig();
        // A server signature counts only when the payload decodes and passes ServerDarf. Otherwise
        // control falls through to the generic invalid-key error.
        if (Signiert(signiert, signatur, server)
            && Dekodiere(nutzlast) is { } jahres && ServerDarf(jahres))
            return jahres;

        throw new GeschaeftsregelException(
            "Der Lizenzcode ist ungültig. Bitte kopieren Sie ihn noch einmal vollständig " +
            "aus Ihrer Bestellbestätigung.");
    }

    /// <summary>
    /// Was der <b>Server-Schlüssel</b> signieren darf: nur eine Jahreslizenz mit
    /// Enddatum, höchstens 400 Tage nach der Ausstellung – so läuft, was einmal
    /// ausgeliefert ist, von selbst ab.
    /// </summary>
    public static bool ServerDarf(Lizenz l) =>
        l.Art == Lizenzart.Jahreslizenz
        && l.GueltigBis is { } bis
        && bis.DayNumber - l.Ausgestellt.DayNumber <= 400;

    /// <summary>
    /// Tries each base64 key in turn and returns true at the first one that verifies. An empty key
    /// list always yields false.
    /// </summary>
    private static bool Signiert(byte[] signiert, byte[] signatur, IEnumerable<string> schluessel)
    {
        foreach (var s in schluessel)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(s), out _);
            if (ecdsa.VerifyData(
                signiert, signatur, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return true;
        }
        return false;
    }

    /// <summary>Bringt einen eingegebenen Schlüssel in die einheitliche Schreibweise
    /// mit Großbuchstaben und Bindestrichen.</summary>
    public static string Normalisiere(string eingabe) => Text(Bytes(eingabe));

    private static GeschaeftsregelException Unvollstaendig() => new(
        "Der Lizenzcode ist unvollständig oder beschädigt. Bitte kopieren Sie ihn " +
        "vollständig – er beginnt mit „JOSTA-“.");

    private static readonly DateOnly Epoche = new(2025, 1, 1);

    // -------------------------------------------------------------- Nutzlast

    /// <summary>
    /// Die Nutzlast: Version, Art, Ausstellungs- und Enddatum als Tage seit der
    /// Epoche, dann die Kennung (ASCII) und der Inhaber (UTF-8), jeweils mit
    /// einem Längenbyte davor.
    /// </summary>
    private static unsafe byte[] Kodiere(Lizenz l)
    {
        // The identifier is trimmed before validation, so surrounding spaces do not make it
        // invalid, and the trimmed form is what gets stored.
        var kennung = l.Kennung.Trim();
        // Die Kennung wird als ASCII kodiert: nur druckbare Zeichen ohne Leerzeichen.
        if (kennung.Length is 0 or > MaxLaengeKennung ||
            kennung.Any(c => c is < '!' or > '~'))
            throw new GeschaeftsregelException(
                $"Die Kennung muss 1 bis {MaxLaengeKennung} Zeichen lang sein " +
                "(Buchstaben, Ziffern, Satzzeichen, keine Leerzeichen).");

        // The limit counts UTF-8 bytes, not characters. For example, 60 characters that each take
        // two bytes reach exactly 120 and are still accepted.
        var inhaber = Encoding.UTF8.GetBytes(l.Inhaber.Trim());
        if (inhaber.Length is 0 or > MaxBytesInhaber)
            throw new GeschaeftsregelException("Der Lizenzinhaber fehlt oder ist zu lang.");

        // An end date equal to the issue date is allowed; only an earlier one is rejected.
        if (l.GueltigBis is { } ende && ende < l.Ausgestellt)
            throw new GeschaeftsregelException("„Gültig bis“ liegt vor dem Ausstellungsdatum.");
        if (!Enum.IsDefined(l.Art))
            throw new GeschaeftsregelException("Unbekannte Lizenzart.");

        // The initial capacity is 6 header bytes plus 2 length bytes plus the identifier and owner
        // lengths, which is the exact payload size.
        var nutzlast = new List<byte>(8 + kennung.Length + inhaber.Length) { Format, (byte)l.Art };
        Span<byte> tag = stackalloc byte[2];
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(tag, Tag(l.Ausgestellt));
        nutzlast.AddRange(tag.ToArray());
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(
            tag, l.GueltigBis is { } b ? Tag(b) : (ushort)0);
        nutzlast.AddRange(tag.ToArray());
        nutzlast.Add((byte)kennung.Length);
        nutzlast.AddRange(Encoding.ASCII.GetBytes(kennung));
        nutzlast.Add((byte)inhaber.Length);
        nutzlast.AddRange(inhaber);

        return nutzlast.ToArray();
    }

    private static Lizenz? Dekodiere(byte[] d)
    {
        try
        {
            // Byte 0 was already checked by Lese. An unknown kind yields null, which Lese reports
            // as a damaged key.
            if (!Enum.IsDefined((Lizenzart)d[1]))
                return null;
            var ausgestellt = Epoche.AddDays(System.Buffers.Binary.BinaryPrimitives
                .ReadUInt16LittleEndian(d.AsSpan(2, 2)));
            // Dates are stored little-endian. For example, bytes 0A 00 give 10, meaning Epoche
            // plus ten days.
            var bis = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(4, 2));

            var pos = 6;
            var lk = d[pos++];
            var kennung = Encoding.ASCII.GetString(d, pos, lk);
            pos += lk;
            var li = d[pos++];
            // Decoding with throwOnInvalidBytes makes malformed UTF-8 throw
            // DecoderFallbackException. That exception derives from ArgumentException, so the
            // catch below turns it into null.
            var inhaber = new UTF8Encoding(false, true).GetString(d, pos, li);
            pos += li;

            // pos must land exactly on the end, so trailing bytes after the owner field are
            // rejected. Empty identifier or owner fields are rejected as well.
            if (pos != d.Length || lk == 0 || li == 0)
                return null;
            return new Lizenz((Lizenzart)d[1], inhaber, kennung, ausgestellt,
                bis == 0 ? null : Epoche.AddDays(bis));
        }
        catch (Exception ex) when (ex is ArgumentException or IndexOutOfRangeException)
        {
            return null;
        }
    }

    private static ushort Tag(DateOnly datum)
    {
        var tage = datum.DayNumber - Epoche.DayNumber;
        // The valid range is 1 to 65535 days after Epoche. 0 is excluded because it marks an open
        // end date, and the upper bound lets the value fit the two-byte field.
        if (tage is < 1 or > ushort.MaxValue)
            throw new GeschaeftsregelException(
                $"Das Datum {datum:dd.MM.yyyy} liegt außerhalb des gültigen Bereichs.");
        return (ushort)tage;
    }

    // ------------------------------------------------------------- Base32

    private static string Text(byte[] bytes)
    {
        // The capacity of two characters per byte is an estimate that covers 8/5 characters per
        // byte plus the hyphens.
        var sb = new StringBuilder(Praefix, Praefix.Length + bytes.Length * 2);
        int buf = 0, bits = 0, zeichen = 0;
        void Schreibe(int wert)
        {
            // Inserts a hyphen before every fifth character after the first, giving groups of five
            // after the prefix.
            if (zeichen > 0 && zeichen % 5 == 0)
                sb.Append('-');
            sb.Append(Alphabet[wert]);
            zeichen++;
        }
        foreach (var b in bytes)
        {
            // Bits are taken most-significant first. For example, byte FF gives 31 ('7') and
            // leaves 3 bits holding 7.
            buf = (buf << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                Schreibe((buf >> (bits - 5)) & 31);
                bits -= 5;
            }
            // Masking keeps only the 0 to 4 bits not yet written, so buf never grows past 12 bits.
            buf &= (1 << bits) - 1;
        }
        // Leftover bits are padded with zeros on the right. In the FF example, 7 shifted by 2
        // gives 28 ('4'), so the key is the prefix followed by "74".
        if (bits > 0)
            Schreibe((buf << (5 - bits)) & 31);
        return sb.ToString();
    }

    private static byte[] Bytes(string eingabe)
    {
        if (string.IsNullOrWhiteSpace(eingabe))
            throw new GeschaeftsregelException("Bitte den Lizenzcode einfügen.");
        // Kein gültiger Code ist so lang; die Grenze hält eingefügte Fremdtexte klein.
        if (eingabe.Length > 2000)
            throw Unvollstaendig();

        var ziffern = new StringBuilder(eingabe.Length);
        foreach (var c in eingabe)
            if (!char.IsWhiteSpace(c) && c != '-')
                ziffern.Append(char.ToUpperInvariant(c));
        var text = ziffern.ToString();
        // The prefix is checked after hyphens and spaces have been stripped and the text
        // upper-cased, so lowercase or split prefixes are still accepted.
        if (text.StartsWith("JOSTA", StringComparison.Ordinal))
            text = text[5..];
        else
            throw new GeschaeftsregelException(
                "Das ist kein Josta-Lizenzcode. Ein Lizenzcode beginnt mit „JOSTA-“.");


        var ergebnis = new List<byte>(text.Length * 5 / 8);
        int buf = 0, bits = 0;
        foreach (var c in text)
        {
            // Ziffern, die leicht mit Buchstaben verwechselt werden, gelten als diese:
            // 0 als O, 1 als I, 8 als B.
            var wert = Alphabet.IndexOf(c switch { '0' => 'O', '1' => 'I', '8' => 'B', _ => c });
            if (wert < 0)
                throw Unvollstaendig();
            buf = (buf << 5) | wert;
            bits += 5;
            // A byte is emitted once 8 bits have gathered. In "74", 31 and 28 give 1020 over 10
            // bits, which yields 255 and leaves 2 zero bits.
            if (bits >= 8)
            {
                ergebnis.Add((byte)(buf >> (bits - 8)));
                bits -= 8;
                buf &= (1 << bits) - 1;
            }
        }
        // A valid encoding leaves fewer than 5 bits, and they must be zero. A whole extra
        // character, or non-zero padding as produced by a typo, counts as damaged.
        if (bits >= 5 || buf != 0)
            throw Unvollstaendig();
        return ergebnis.ToArray();
    }
}
