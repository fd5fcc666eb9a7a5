/*
 * Builds and checks hash-chained audit entries. The service creates an entry with the public
 * constructor and then calls Verkette with the previous entry's hash. Verkette draws a fresh salt,
 * hashes the salt and the value JSONs into InhaltHash, and then hashes the descriptive fields plus
 * InhaltHash into Hash. IstUnversehrt later recomputes both hashes and compares them with the
 * stored ones, choosing the format by Version.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Gewerbe.Core.Protokoll;

/// <summary>
/// Ein unveränderbarer Eintrag im Audit-Protokoll.
///
/// Löschen oder Ändern bestehender Einträge ist nicht vorgesehen. Jeder Eintrag enthält einen
/// Hash über seinen Inhalt und den Hash des Vorgängers; ein nachträglich geänderter Eintrag
/// fällt damit bei <see cref="IstUnversehrt"/> auf (<c>ProtokollDienst.PruefeUnversehrtheit</c>).
/// </summary>
/// <remarks>
/// Ablauf beim Anlegen: Der Dienst ruft <see cref="Verkette"/> auf; dort werden Salz,
/// Inhalts-Hash und <see cref="Hash"/> gesetzt. Der Hash deckt alle fachlich relevanten Felder ab,
/// damit eine Manipulation jedes einzelnen Feldes erkennbar wird.
///
/// Transienter Zustand:
/// - <see cref="Id"/> ist <c>0</c>, solange der Eintrag nicht gespeichert ist. Der Repository-
///   Vertrag sagt dazu: bei <c>Id == 0</c> legt das Repository einen neuen Datensatz an und
///   setzt die echte Datenbank-ID auf diesem Objekt. Das einzige geduldete Durchschlagen der
///   Infrastruktur in den Kern — die ID ist reine Prozess-Identität ohne fachliche Bedeutung.
/// - <see cref="VorgaengerHash"/>, <see cref="Hash"/> sind per <c>Verkette</c> gesetzt;
///   ihre Integrität fällt bei Manipulation durch <c>ProtokollDienst.PruefeUnversehrtheit</c> auf.
/// </remarks>
public sealed partial class AuditEintrag
{
    /// <summary>Aktuelle Hash-Revision. Neue Einträge schreibt der Dienst immer mit dieser Version.</summary>
    public const int AktuelleVersion = 2;

    public string Benutzer { get; private set; } = "";

    public string Aktion { get; private set; } = "";

    public string EntitaetTyp { get; private set; } = "";

    public string EntitaetId { get; private set; } = "";

    /// <summary>
    /// The property starts as an empty string, but Verkette may store null. Version 1 hashing
    /// treats the two the same, while Felder keeps them apart ("-1:;" versus "0:;").
    /// </summary>
    public string? VorgaengerHash { get; private set; } = "";

    public string Hash { get; private set; } = "";

    private AuditEintrag() { }

    /// <summary>
    /// The constructor only copies values. The entry stays at Version 1, with no salt or hashes,
    /// until Verkette runs.
    /// </summary>
    public AuditEintrag(
        DateTime zeitpunktUtc,
        string benutzer,
        string aktion,
        string entitaetTyp,
        string entitaetId,
        string? alteWerteJson,
        string? neueWerteJson)
    {
        // Zeit writes no DateTimeKind into the hash, so the caller has to pass UTC as the
        // parameter name requires.
        Zeitpunkt = zeitpunktUtc;
        Benutzer = benutzer;
        Aktion = aktion;
        EntitaetTyp = entitaetTyp;
        EntitaetId = entitaetId;
        AlteWerteJson = alteWerteJson;
        NeueWerteJson = neueWerteJson;
    }

    /// <summary>0 = noch nicht gespeichert; das Repository befüllt die echte Datenbank-ID.</summary>
    public long Id { get; private set; }

    /// <summary>UTC.</summary>
    public DateTime Zeitpunkt { get; private set; }

    /// <remarks>JSON-Darstellung des alten Zustands. Darf NICHT direkt in den Hash eingehen (DSGVO-Löschung).</remarks>
    public string? AlteWerteJson { get; private set; }

    /// <remarks>JSON-Darstellung des neuen Zustands. Darf NICHT direkt in den Hash eingehen (DSGVO-Löschung).</remarks>
    public string? NeueWerteJson { get; private set; }

    /// <remarks>Version 2: Hash über <see cref="Salz"/> und die Werte-JSONs; er geht an ihrer Stelle in <see cref="Hash"/> ein. Für <c>IstGeschwaerzt == true</c> enthält dieses Feld <c>null</c>.</remarks>
    public string? InhaltHash { get; private set; }

    /// <remarks>Bis zu 32 Zeichen Zufalls-Hex (<c>Verkette</c> erzeugt 16 Bytes → 32 Zeichen). Für <c>IstGeschwaerzt == true</c> enthält dieses Feld <c>null</c>.</remarks>
    public string? Salz { get; private set; }

    /// <summary>Zeitpunkt (UTC) der Schwärzung. <c>null</c>, solange der Eintrag nicht geschwärzt ist.</summary>
    public DateTime? GeschwaerztAm { get; private set; }

    /// <summary>Wurde der Inhalt geschwärzt?</summary>
    public bool IstGeschwaerzt => GeschwaerztAm is not null;


    /// <remarks>Default <c>1</c>. Die DB-Migration (ALTER) kennt keinen Spaltendefault — bestehende Zeilen erhalten per SQL automatisch <c>1</c>; ein von C# frisch erzeugtes Objekt bekommt über diesen C#-Initialisierer dieselbe <c>1</c>, damit beide Pfade konsistent sind. <c>Verkette</c> setzt <c>2</c>. <c>IstUnversehrt</c> entscheidet danach.</remarks>
    public int Version { get; private set; } = 1;

    /// <summary>
    /// Übernimmt den Hash des Vorgängers und berechnet den eigenen Hash. Rufen Sie dies
    /// unmittelbar vor dem erstmaligen Speichern auf.
    /// </summary>
    /// <remarks>
    /// Nachher ist der Eintrag in einem gültigen Zustand: <see cref="Hash"/>,
    /// <see cref="Version"/> und <see cref="VorgaengerHash"/> sind gesetzt.
    /// </remarks>
    public void Verkette(string? vorgaengerHash)
    {
        VorgaengerHash = vorgaengerHash;
        // Version must be set before any hash is computed, because BerechneHash branches on it.
        // With the default of 1, the old format would be written.
        Version = AktuelleVersion;
        // 16 random bytes give 32 lowercase hex characters. Since every call draws a new salt,
        // calling Verkette twice yields different InhaltHash and Hash values.
        Salz = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        // InhaltHash must come before Hash, because the version 2 chain hash includes it. In the
        // reverse order, Hash would cover a stale or null content hash.
        InhaltHash = BerechneInhaltHash();
        Hash = BerechneHash();
    }


    /// <summary>
    /// Kanonischer Hash über alle Felder. Die Feldreihenfolge ist Teil des Formats und darf
    /// für Einträge ab <c>Version &gt;= 2</c> nicht, für Alt-Einträge (<c>Version &lt; 2</c>) nie geändert werden.
    /// </summary>
    public string BerechneHash()
    {
        if (Version < 2)
        {
            // Altformat (Version 1): bereits gespeicherte Einträge bleiben verifizierbar. <c>?? ""</c> erhält das
            // bisherige Hashing identisch (null und "" wurden seinerzeit ohnehin als "" konstruiert bzw. geprüft).
            const char feldTrenner = '|';
            // string.Join writes null elements as empty text, so a null VorgaengerHash joins
            // exactly like "". With previous hash "ab" and user "u1", the text starts
            // "ab|<time>|u1|".
            ReadOnlySpan<string?> alteFelder =
            [
                VorgaengerHash, Zeit(Zeitpunkt), Benutzer, Aktion,
                EntitaetTyp, EntitaetId, AlteWerteJson ?? "", NeueWerteJson ?? ""
            ];
            return Sha(string.Join(feldTrenner, alteFelder));
        }

        // The literal "2" leads the encoded fields as a format tag. The value JSONs enter only
        // through InhaltHash, so this hash can be recomputed without them.
        return Sha(Felder("2", VorgaengerHash, Zeit(Zeitpunkt), Benutzer, Aktion,
            EntitaetTyp, EntitaetId, InhaltHash));
    }

    /// <summary>
    /// Das Salz wird von <see cref="Verkette"/> gesetzt. Ist es noch nicht gesetzt, gibt es
    /// nichts zu hashen — <c>null</c> in diesem NICHT geschwärzten Zwischenzustand heißt
    /// daher "noch kein Salz", nicht "geschwärzt".
    /// </summary>
    public string? BerechneInhaltHash()
    {
        if (Salz == null)
            return null;

        // With salt "s", AlteWerteJson null and NeueWerteJson "{}", the hashed text is
        // "1:s;-1:;2:{};".
        return Sha(Felder(Salz, AlteWerteJson, NeueWerteJson));
    }


    /// <summary>
    /// Prüft, ob der Eintrag unverändert ist: lokal neu berechneter Hash gegen gespeicherten.
    /// Bei geschwärzten Einträgen (<see cref="IstGeschwaerzt"/> true) entfällt die Prüfung des Inhalts;
    /// Alt-Einträge (Version 1) gelten dann ohne Hash-Prüfung als unversehrt.
    /// </summary>
    public bool IstUnversehrt()
    {
        // For version 2, the chain hash must always match. The content hash must also match unless
        // the entry is redacted.
        if (Version >= 2)
            return BerechneHash() == Hash && (IstGeschwaerzt || BerechneInhaltHash() == InhaltHash);

        // A redacted version 1 entry passes without any hash check. Otherwise, the recomputed
        // old-format hash must equal the stored one.
        return IstGeschwaerzt || BerechneHash() == Hash;
    }

    /// <summary>
    /// Seven fractional digits keep the full 100-nanosecond tick precision of DateTime. The
    /// invariant culture fixes the separators whatever the machine settings are.
    /// </summary>
    private static string Zeit(DateTime t) => t.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Kanonische Kodierung mit Längenpräfix je Feld: <c>Länge + ":" + Inhalt + ";"</c>. Der
    /// Längenpräfix macht die Kodierung injektiv — kein Feldinhalt kann eine falsche Feldgrenze
    /// vortäuschen oder ein eigenes Feld unterwandern. <c>null</c> bekommt die Länge <c>-1</c>
    /// (ungültig für jedes echte Feld), damit es sich von einem leeren Feld unterscheidet.
    /// </summary>
    private static string Felder(params string?[] felder)
    {
        var sb = new StringBuilder();
        // The prefix counts UTF-8 bytes, not characters, so "ä" becomes "2:ä;". "a;b" becomes
        // "3:a;b;", and its inner semicolon cannot be taken as a field end.
        foreach (var feld in felder)
            sb.Append(feld is null ? "-1" : Encoding.UTF8.GetByteCount(feld).ToString(CultureInfo.InvariantCulture))
              .Append(':').Append(feld).Append(';');
        return sb.ToString();
    }

    /// <summary>
    /// Returns the SHA-256 digest of the UTF-8 text as 64 lowercase hex characters.
    /// </summary>
    private static string Sha(string inhalt) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(inhalt)));
}
