/*
 * Stores a random 32-byte data key on disk only inside AES-GCM envelopes whose keys come from
 * PBKDF2 over a password or a recovery code, and uses the unlocked key to encrypt and decrypt
 * files. Files are stored as a 4-byte marker, a 12-byte nonce, a 16-byte tag and the ciphertext;
 * the GWX2 form also binds each file to its path relative to the data folder. A key rotation adds
 * a second key file that holds the new state plus both keys, each wrapped under the other. While
 * it exists, unlocking with either the old or the new secret loads both keys into memory, files
 * are moved across one at a time, and the new key becomes current when the rotation is completed.
 * Marker files in the data folder record pending whole-folder encryption or decryption, and
 * decrypted copies go to a Temp subfolder that is pruned by age.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>Was beim Schlüsselwechsel in der vorgemerkten neuen Datei „schluessel-neu.json“ liegt.</summary>
public sealed record Schluesselwechsel
{
    /// <summary>Der neue Zustand – mit neuem Passwort und der neuen Wiederherstellung.</summary>
    public Schluesseldatei Neu { get; init; } = new();

    /// <summary>Der neue Schlüssel, verschlossen mit dem alten.</summary>
    public string NeuMitAlt { get; init; } = "";

    /// <summary>Der alte Schlüssel, verschlossen mit dem neuen.</summary>
    public string AltMitNeu { get; init; } = "";
}

/// <summary>
/// Die Datenträger-Verschlüsselung – der Schlüssel, sein Schloss und die Hülle.
/// </summary>
/// <remarks>
/// Ein zufällig erzeugter <b>Schlüssel</b> sperrt alle Daten (AES-256-GCM). Damit ihn ein Passwort und ein
/// <b>Wiederherstellungsschlüssel</b> öffnen, liegt er in <i>zwei</i> <i>Hüllen</i> (AES-256-GCM) unter
/// PBKDF2-abgeleiteten Schlüsseln in der Schlüsseldatei. Ein Passwort-Wechsel fasst nur die Hülle neu ein;
/// der Schlüssel bleibt – alle Daten bleiben lesbar.
///
/// Der <b>Schlüsselwechsel</b> merkt einen neuen Schlüssel vor; die Dateien werden Datei für Datei
/// umgeschlüsselt (<see cref="FuerNeuenSchluessel"/>), erst <see cref="WechselAbschliessen"/> macht ihn zum
/// gültigen. Bis dahin liegen beide Schlüssel gegenseitig verschlossen in der Wechseldatei, sodass das alte
/// wie das neue Passwort beide Schlüssel öffnet.
///
/// Belege und Dokumente werden beim Schreiben verschlüsselt und beim Lesen entschlüsselt
/// (<see cref="LeseDatei"/>, <see cref="SchreibeDatei"/>); das Format GWX2 bindet jede Datei an ihren Platz
/// im Datenordner.
/// </remarks>
public sealed class Tresor
{
    /// <summary>Name der Schlüsseldatei im Datenordner.</summary>
    public const string Dateiname = "schluessel.json";

    /// <summary>Name der Datei eines vorgemerkten Schlüsselwechsels.</summary>
    public const string WechselDateiname = "schluessel-neu.json";

    /// <summary>Vorgemerkt, alles zu verschlüsseln.</summary>
    public const string MarkerVerschluesseln = "verschluesseln.vorgemerkt";

    /// <summary>Vorgemerkt, alles zu entschlüsseln (und die Schlüsseldatei zu entfernen).</summary>
    public const string MarkerEntschluesseln = "entschluesseln.vorgemerkt";

    /// <summary>Mindestlänge des Passworts in Zeichen.</summary>
    public const int MinPasswortLaenge = 10;

    /// <summary>PBKDF2-Iterationen für das Passwort.</summary>
    public const int IterationenPasswort = 600_000;

    /// <summary>PBKDF2-Iterationen für den Wiederherstellungsschlüssel.</summary>
    private const int IterationenWiederherstellung = 100_000;

    /// <summary>
    /// Root for every file path this class builds, and the base against which file paths are made
    /// relative when computing the GWX2 binding.
    /// </summary>
    private readonly string _datenordner;

    /// <summary>Der aktuelle offene Klartext-Schlüssel — oder null solange alles gesperrt ist.</summary>
    private byte[]? _schluessel;

    /// <summary>Der vorgemerkte neue Schlüssel während eines Schlüsselwechsels — sonst null.</summary>
    private byte[]? _neuerSchluessel;

    /// <summary>
    /// Shown whenever the main key file cannot be parsed or fails the field checks, and also when a
    /// salt or envelope string is not valid Base64 or has the wrong length.
    /// </summary>
    private const string Beschaedigt =
        "Die Schlüsseldatei „schluessel.json“ im Datenordner ist beschädigt. Bitte die Datei aus einer "
        + "Datensicherung wiederherstellen (sie liegt in jeder verschlüsselten Sicherung).";

    /// <summary>
    /// Shown when the pending rotation file cannot be parsed, lacks a field, or neither of its
    /// cross-wrapped keys opens with the key that was just recovered.
    /// </summary>
    private const string BeschaedigtWechsel =
        "Die Datei „schluessel-neu.json“ (vorgemerkter Schlüsselwechsel) ist beschädigt. Bitte die "
        + "Sicherung „vor-schluesselwechsel“ wiederherstellen oder die Datei löschen, um den Wechsel "
        + "abzubrechen.";

    /// <summary>
    /// Only stores the folder and does not touch the disk; every state property is read from the
    /// file system each time it is queried.
    /// </summary>
    public Tresor(string datenordner) => _datenordner = datenordner;

    /// <summary>Pfad der Schlüsseldatei.</summary>
    public string Pfad => Path.Combine(_datenordner, Dateiname);

    /// <summary>Pfad der Datei eines vorgemerkten Schlüsselwechsels.</summary>
    public string WechselPfad => Path.Combine(_datenordner, WechselDateiname);

    /// <summary>Der Ordner für entschlüsselte kurzlebige Dateien.</summary>
    public string TempOrdner => Path.Combine(_datenordner, "Temp");

    /// <summary>Ob die Verschlüsselung eingerichtet wurde — also eine Schlüsseldatei liegt.</summary>
    public bool Eingerichtet => File.Exists(Pfad);

    /// <summary>Ob der Schlüssel im Speicher liegt — also aus dem Passwort geborgen wurde.</summary>
    public bool Entsperrt => _schluessel is not null;

    /// <summary>Ob verschlüsselt wird: eingerichtet, entsperrt und kein Entschlüsseln vorgemerkt.</summary>
    public bool Aktiv => Eingerichtet && Entsperrt && !File.Exists(Path.Combine(_datenordner, MarkerEntschluesseln));

    /// <summary>Ob das Verschlüsseln vorgemerkt ist.</summary>
    public bool VerschluesselnVorgemerkt => File.Exists(Path.Combine(_datenordner, MarkerVerschluesseln));

    /// <summary>Ob das Entschlüsseln vorgemerkt ist.</summary>
    public bool EntschluesselnVorgemerkt => File.Exists(Path.Combine(_datenordner, MarkerEntschluesseln));

    /// <summary>Ob ein Schlüsselwechsel vorgemerkt ist.</summary>
    public bool SchluesselwechselVorgemerkt => File.Exists(WechselPfad);

    /// <summary>Das Datenbank-Passwort: der Klartext-Schlüssel als 64 Hex-Zeichen. Solange der Tresor
    /// gesperrt ist oder keine Verschlüsselung eingerichtet wurde, ist es null.
    ///
    /// Gilt bis <see cref="WechselAbschliessen"/> immer für den alten Schlüssel.
    /// </summary>
    public string? DatenbankPasswort => _schluessel is not null && Eingerichtet
        ? Convert.ToHexString(_schluessel)
        : null;

    /// <summary>Das Datenbank-Passwort zum vorgemerkten neuen Schlüssel — null ohne Schlüsselwechsel.</summary>
    internal string? NeuesDatenbankPasswort => _neuerSchluessel is not null
        ? Convert.ToHexString(_neuerSchluessel)
        : null;

    // --- Einrichten, Entsperren, Passwort ändern -------------------------------------------

    /// <summary>Richtet die Verschlüsselung ein: erzeugt den Schlüssel und merkt das Verschlüsseln vor.
    /// Gibt den Wiederherstellungsschlüssel zurück – das einzige, was nach dem Vergessen des Passworts hilft.
    /// </summary>
    public string Einrichten(string passwort) => Einrichten(passwort, NeuerWiederherstellungsschluessel());

    /// <summary>Wie <see cref="Einrichten(string)"/> – trägt aber einen bereits verteilten
    /// Wiederherstellungsschlüssel aus einem anderen Datenordner weiter.</summary>
    public string Einrichten(string passwort, string wiederherstellung)
    {
        // The password is validated before the existing-setup check, so a weak password is
        // reported even when encryption is already set up.
        PruefePasswort(passwort);
        if (Eingerichtet)
        {
            throw new GeschaeftsregelException("Die Verschlüsselung ist bereits eingerichtet.");
        }

        // 32 random bytes, which makes the data key an AES-256 key.
        var schluessel = RandomNumberGenerator.GetBytes(KeyLaenge);
        // The key file is written before the pending-encryption marker is created, so a marker
        // never exists without a key file to unlock.
        Speichere(Huelle(schluessel, passwort, wiederherstellung));
        // The content is only a round-trip UTC timestamp; the other members check only whether the
        // marker file exists.
        File.WriteAllText(Path.Combine(_datenordner, MarkerVerschluesseln), DateTime.UtcNow.ToString("O"));
        // The instance stays unlocked after setup, so the pending encryption can run without a
        // separate unlock.
        _schluessel = schluessel;
        return wiederherstellung;
    }

    /// <summary>Öffnet den Tresor mit dem Passwort. True bei Erfolg, False bei falschem Passwort.</summary>
    public bool Entsperren(string passwort)
    {
        // Throws if no key file exists. The password is tried first against the current file,
        // using that file's stored salt and iteration count.
        var datei = Lade();
        var altWert = Oeffne(datei.HuellePasswort, Ableiten(passwort, datei.SaltPasswort, datei.Iterationen));
        if (altWert is not null)
        {
            return Uebernehme(altWert);
        }

        // This fallback lets a password that was set for a pending rotation unlock the store
        // before the rotation is completed.
        var wechsel = LadeWechsel();
        if (wechsel is not null)
        {
            var neuWert = Oeffne(wechsel.Neu.HuellePasswort, Ableiten(passwort, wechsel.Neu.SaltPasswort, wechsel.Neu.Iterationen));
            if (neuWert is not null)
            {
                return Uebernehme(neuWert);
            }
        }
        // Reached only when no envelope opened. A damaged file makes the load or unwrap throw
        // instead of returning false.
        return false;
    }

    /// <summary>Öffnet den Tresor mit dem Wiederherstellungsschlüssel — auch mit dem eines vorgemerkten Wechsels.</summary>
    public bool EntsperrenMitWiederherstellung(string wiederherstellungsschluessel)
    {
        // Input is normalised inside the helper, so dashes, spaces and lowercase in the typed code
        // do not matter.
        var alt = OeffneMitWiederherstellung(Lade(), wiederherstellungsschluessel);
        if (alt is not null)
        {
            return Uebernehme(alt);
        }

        var wechsel = LadeWechsel();
        if (wechsel is not null)
        {
            var neu = OeffneMitWiederherstellung(wechsel.Neu, wiederherstellungsschluessel);
            if (neu is not null)
            {
                return Uebernehme(neu);
            }
        }
        return false;
    }

    /// <summary>Prüft einen Nachweis (Passwort oder Wiederherstellungsschlüssel) gegen die aktuelle Hülle —
    /// und solange ein Wechsel vorgemerkt ist auch gegen seine.</summary>
    public bool PruefeNachweis(string nachweis)
    {
        // A locked store never confirms a proof, because the recovered key is compared with the
        // key already in memory.
        if (_schluessel is null || string.IsNullOrEmpty(nachweis))
        {
            return false;
        }

        // The envelopes to check are the current key file and, while a rotation is pending, its
        // new state.
        var hüllen = new List<Schluesseldatei> { Lade() };
        var wechsel = LadeWechsel();
        if (wechsel is not null)
        {
            hüllen.Add(wechsel.Neu);
        }

        foreach (var huelle in hüllen)
        {
            // The password envelope is tried first. The recovery envelope is tried only if the
            // normalised input is exactly 40 characters, as a generated code is: 47 characters
            // with dashes become 40 after normalising.
            var gefunden = Oeffne(huelle.HuellePasswort, Ableiten(nachweis, huelle.SaltPasswort, huelle.Iterationen))
                           ?? (Normalisiere(nachweis).Length == 40 ? OeffneMitWiederherstellung(huelle, nachweis) : null);
            if (gefunden is null)
            {
                continue;
            }

            // The opened key must match a key that is already loaded, either the current one or
            // the pending new one. An envelope that opens to some other key does not count as
            // proof.
            if (CryptographicOperations.FixedTimeEquals(gefunden, _schluessel)
                || (_neuerSchluessel is not null && CryptographicOperations.FixedTimeEquals(gefunden, _neuerSchluessel)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Ändert das Passwort. Der Schlüssel bleibt — vorhandene Daten bleiben lesbar.</summary>
    public void PasswortAendern(string nachweis, string neuesPasswort)
    {
        // The new password is validated first, then the store must be unlocked, then the old proof
        // is checked. No file is written unless all three pass.
        PruefePasswort(neuesPasswort);
        var schluessel = _schluessel ?? throw new GeschaeftsregelException("Der Tresor ist gesperrt.");
        if (!PruefeNachweis(nachweis))
        {
            throw new GeschaeftsregelException("Das bisherige Passwort bzw. der Wiederherstellungsschlüssel stimmt nicht.");
        }

        // Only the password salt, the iteration count and the password envelope are replaced. The
        // recovery envelope and its salt are carried over unchanged by the record copy.
        Speichere(MitPasswort(Lade(), schluessel, neuesPasswort));
        var wechsel = LadeWechsel();
        // While a rotation is pending, the new state gets the same new password. This keeps the
        // old and new states accepting the same password.
        if (wechsel is not null && _neuerSchluessel is { } neuSchluessel)
        {
            SpeichereWechsel(wechsel with { Neu = MitPasswort(wechsel.Neu, neuSchluessel, neuesPasswort) });
        }
    }

    /// <summary>Merkt einen Wechsel des Schlüssels selbst vor – mit neuem Passwort und neuem
    /// Wiederherstellungsschlüssel. Nötig ist ein Nachweis (Passwort oder Wiederherstellungsschlüssel).</summary>
    public void SchluesselErneuernVormerken(string nachweis, string neuesPasswort, string neueWiederherstellung)
    {
        PruefePasswort(neuesPasswort);
        var schluessel = _schluessel ?? throw new GeschaeftsregelException("Der Tresor ist gesperrt.");
        // Only one rotation can be pending at a time, because the rotation file holds exactly one
        // new key.
        if (SchluesselwechselVorgemerkt)
        {
            throw new GeschaeftsregelException("Der Schlüsselwechsel ist schon vorgemerkt – bitte Josta neu starten.");
        }

        if (!PruefeNachweis(nachweis))
        {
            throw new GeschaeftsregelException("Das bisherige Passwort bzw. der Wiederherstellungsschlüssel stimmt nicht.");
        }

        // The new key is wrapped three ways: in the new password and recovery envelopes, inside
        // the old key (NeuMitAlt), and with the old key inside the new one (AltMitNeu). Either key
        // can then recover the other.
        var neu = RandomNumberGenerator.GetBytes(KeyLaenge);
        SpeichereWechsel(new Schluesselwechsel
        {
            Neu = Huelle(neu, neuesPasswort, neueWiederherstellung),
            NeuMitAlt = Schliesse(neu, schluessel),
            AltMitNeu = Schliesse(schluessel, neu)
        });
        // Set only after the rotation file has been saved, so an exception while writing leaves no
        // pending key in memory.
        _neuerSchluessel = neu;
    }

    /// <summary>Schließt einen vorgemerkten Schlüsselwechsel ab: die neue Schlüsseldatei ersetzt die alte,
    /// der neue Schlüssel wird der gültige.</summary>
    internal void WechselAbschliessen()
    {
        // Does nothing unless both the rotation file and the pending key in memory are present.
        var wechsel = LadeWechsel();
        if (wechsel is null || _neuerSchluessel is null)
        {
            return;
        }

        // The new state replaces the main key file before the rotation file is deleted, so at
        // every moment one of the two files holds the new state.
        Speichere(wechsel.Neu);
        File.Delete(WechselPfad);
        if (_schluessel is not null)
        {
            // The old key bytes are wiped before the reference is dropped. From here on the
            // database password is derived from the new key.
            CryptographicOperations.ZeroMemory(_schluessel);
        }

        _schluessel = _neuerSchluessel;
        _neuerSchluessel = null;
    }

    /// <summary>Sperrt den Tresor und löscht den Schlüssel aus dem Speicher.</summary>
    public void Sperren()
    {
        // Both keys are overwritten with zeros before the references are cleared, so no key bytes
        // stay in the released arrays.
        if (_schluessel is not null)
        {
            CryptographicOperations.ZeroMemory(_schluessel);
        }
        if (_neuerSchluessel is not null)
        {
            CryptographicOperations.ZeroMemory(_neuerSchluessel);
        }
        _schluessel = null;
        _neuerSchluessel = null;
    }

    /// <summary>Merkt das Entschlüsseln vor. Nötig ist ein Nachweis (Passwort oder Wiederherstellungsschlüssel);
    /// während eines vorgemerkten Schlüsselwechsels geht es nicht.</summary>
    public void EntschluesselnVormerken(string nachweis)
    {
        // Checks run in order: unlocked, then no rotation pending, then a valid proof. Only after
        // all three is the marker written.
        if (!Entsperrt)
        {
            throw new GeschaeftsregelException("Der Tresor ist gesperrt.");
        }
        if (SchluesselwechselVorgemerkt)
        {
            throw new GeschaeftsregelException("Der Schlüsselwechsel ist vorgemerkt – bitte Josta zuerst neu starten.");
        }
        if (!PruefeNachweis(nachweis))
        {
            throw new GeschaeftsregelException("Das Passwort bzw. der Wiederherstellungsschlüssel stimmt nicht.");
        }
        File.WriteAllText(Path.Combine(_datenordner, MarkerEntschluesseln), DateTime.UtcNow.ToString("O"));
    }

    /// <summary>Hebt die Verschlüsselung auf: Schlüsseldatei und Vormerkung weg, Tresor gesperrt.</summary>
    public void Aufheben()
    {
        // Deleting a file that does not exist does not throw in .NET, so this also works when no
        // marker was set.
        File.Delete(Pfad);
        File.Delete(Path.Combine(_datenordner, MarkerEntschluesseln));
        Sperren();
    }

    /// <summary>Das Verschlüsseln ist abgeschlossen — die Vormerkung entfällt.</summary>
    public void VerschluesselnAbgeschlossen() => File.Delete(Path.Combine(_datenordner, MarkerVerschluesseln));

    // --- PRÜFUNGEN ------------------------------------------------------------------------

    /// <summary>Prüft das Passwort: mindestens <see cref="MinPasswortLaenge"/> Zeichen und keines der
    /// geläufigsten Passwörter (<see cref="Passwortregeln"/>).</summary>
    public static void PruefePasswort(string passwort)
    {
        // A null or empty password is rejected here with the same rule message as a short one.
        if (string.IsNullOrEmpty(passwort) || passwort.Length < MinPasswortLaenge)
        {
            throw new GeschaeftsregelException(
                $"Das Passwort muss mindestens {MinPasswortLaenge} Zeichen lang sein.");
        }

        // The common-password check is delegated to Passwortregeln, which is not shown here.
        if (Passwortregeln.IstHaeufig(passwort))
        {
            throw new GeschaeftsregelException(
                "Dieses Passwort ist zu bekannt bzw. zu leicht zu erraten. Bitte ein anderes wählen.");
        }
    }

    /// <summary>Ein Hinweis zum Passwort nach <see cref="Passwortregeln"/>.</summary>
    public static string? PasswortHinweis(string passwort) => Passwortregeln.Hinweis(passwort, MinPasswortLaenge);

    /// <summary>Ob diese Daten verschlüsselt sind (Format GWX1 oder GWX2).</summary>
    public static bool IstVerschluesselt(ReadOnlySpan<byte> daten) =>
        daten.Length >= 32 && (daten[..4].SequenceEqual(KennungV1) || daten[..4].SequenceEqual(KennungV2));

    /// <summary>Ob diese Daten im alten Format <c>GWX1</c> verschlüsselt sind.</summary>
    public static bool IstAltesFormat(ReadOnlySpan<byte> daten) =>
        daten.Length >= 32 && daten[..4].SequenceEqual(KennungV1);

    // --- Datei-Aufbewahrung ---------------------------------------------------------------

    /// <summary>Verschlüsselt Klartext mit dem Schlüssel — wenn die Verschlüsselung aktiv ist.
    /// Der Pfad bindet die Daten an ihren Platz.</summary>
    public byte[] Verschluesseln(byte[] klartext, string pfad) => Aktiv ? VerschluesselnImmer(klartext, pfad) : klartext;

    /// <summary>Verschlüsselt Klartext mit dem Schlüssel — unabhängig vom Zustand, gebunden an den Pfad (GWX2).</summary>
    internal byte[] VerschluesselnImmer(byte[] klartext, string pfad) => Verschluessele(klartext, Kontext(pfad));

    /// <summary>Verschlüsselt Klartext mit dem Schlüssel — ohne Bindung an einen Pfad (GWX1).</summary>
    internal byte[] VerschluesselnWert(byte[] klartext) => Verschluessele(klartext, null);

    /// <summary>
    /// Encrypting while locked throws a business-rule exception rather than failing inside AES.
    /// </summary>
    private byte[] Verschluessele(byte[] klartext, byte[]? zusatz)
        => Verschluessele(klartext, zusatz, _schluessel ?? throw new GeschaeftsregelException("Der Tresor ist gesperrt."));

    private static byte[] Verschluessele(byte[] klartext, byte[]? zusatz, byte[] schluessel)
    {
        // Header layout: bytes 0–3 marker, 4–15 nonce, 16–31 tag, then ciphertext. For example,
        // 100 bytes of plaintext become 132 bytes.
        var daten = new byte[32 + klartext.Length];
        (zusatz is null ? KennungV1 : KennungV2).CopyTo(daten, 0);
        var nonce = daten.AsSpan(4, NonceLaenge);
        // A fresh random nonce is drawn on every call, so encrypting the same plaintext twice
        // gives different output.
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(schluessel, TagLaenge);
        // The path binding, if present, is passed as associated data. It is authenticated but not
        // stored, so decryption must supply the same binding.
        aes.Encrypt(nonce, klartext, daten.AsSpan(32), daten.AsSpan(16, TagLaenge), zusatz);
        return daten;
    }

    /// <summary>Entschlüsselt — nicht verschlüsselte Daten kommen unverändert zurück. Stimmt etwas nicht
    /// (falscher Schlüssel, verändert, falscher Platz), wird eine Ausnahme geworfen.</summary>
    /// <remarks>
    /// <c>pfad</c>: der Ablageort der Datei — für das Format GWX2 Pflicht.
    /// </remarks>
    public byte[] Entschluesseln(byte[] daten, string? pfad = null)
    {
        // Data without a recognised header is returned unchanged, which lets encrypted and plain
        // files sit side by side.
        if (!IstVerschluesselt(daten))
        {
            return daten;
        }

        var schluessel = _schluessel ?? throw new GeschaeftsregelException(
            "Die Datei ist verschlüsselt, aber Josta ist nicht entsperrt.");
        // Both a wrong key and a wrong path show up as the same authentication failure, so they
        // produce the same message.
        return Versuche(daten, pfad, schluessel)
               ?? throw new GeschaeftsregelException(
                "Eine verschlüsselte Datei ist beschädigt, wurde verändert oder liegt nicht an ihrem Platz.");
    }

    /// <summary>
    /// Returns null instead of throwing on a tag mismatch, so callers can try one key and then
    /// another.
    /// </summary>
    private byte[]? Versuche(byte[] daten, string? pfad, byte[] schluessel)
    {
        byte[]? kontext = null;
        // GWX1 data was encrypted without associated data, so the path is ignored for it. GWX2
        // data requires the path.
        if (!IstAltesFormat(daten))
        {
            kontext = Kontext(pfad ?? throw new ArgumentNullException(nameof(pfad), "Für Dateien im Format GWX2 ist der Ablageort nötig."));
        }

        // The ciphertext length equals the data length minus the 32-byte header.
        var klartext = new byte[daten.Length - 32];
        try
        {
            using var aes = new AesGcm(schluessel, TagLaenge);
            aes.Decrypt(daten.AsSpan(4, NonceLaenge), daten.AsSpan(32), daten.AsSpan(16, TagLaenge), klartext, kontext);
            return klartext;
        }
        catch (AuthenticationTagMismatchException)
        {
            // A tag mismatch covers a wrong key, altered bytes and a different path binding alike.
            return null;
        }
    }

    /// <summary>Schlüsselt Daten für den vorgemerkten neuen Schlüssel um. Gibt null zurück, wenn nichts zu tun
    /// ist: die Daten liegen schon unter dem neuen Schlüssel und nicht im alten Format, oder sie sind
    /// unverschlüsselt und haben keinen Pfad.</summary>
    internal byte[]? FuerNeuenSchluessel(byte[] daten, string pfad)
    {
        // A rotation needs both keys in memory. Being locked and having no pending rotation are
        // reported as different exceptions.
        var alt = _schluessel ?? throw new GeschaeftsregelException("Der Tresor ist gesperrt.");
        var neu = _neuerSchluessel ?? throw new InvalidOperationException("Es ist kein Schlüsselwechsel vorgemerkt.");
        var kontext = pfad is null ? null : Kontext(pfad);

        // Plain data is encrypted straight under the new key in GWX2, so it goes through the new
        // key only and never the old one.
        if (!IstVerschluesselt(daten))
        {
            // Unverschlüsselte Daten mit Pfad gleich unter dem neuen Schlüssel ablegen.
            return pfad is null ? null : Verschluessele(daten, kontext, neu);
        }

        // Schon unter dem neuen Schlüssel? Dann nur das alte Format neu schreiben.
        var imNeuenFormat = Versuche(daten, pfad, neu);
        // If the new key already opens the data, this file was handled earlier. It is rewritten
        // only to move GWX1 to GWX2, which makes repeated runs over the same files harmless.
        if (imNeuenFormat is not null)
        {
            return pfad is not null && IstAltesFormat(daten)
                ? Verschluessele(imNeuenFormat, kontext, neu)
                : null;
        }

        // Data that opens under neither key is treated as damaged or misplaced, and the rotation
        // stops at this file.
        var imAlten = Versuche(daten, pfad, alt)
                      ?? throw new GeschaeftsregelException(
                          "Eine verschlüsselte Datei ist beschädigt, wurde verändert oder liegt nicht an ihrem Platz.");

        // Unter dem alten Schlüssel: neu verschlüsseln – mit Pfad im Format GWX2.
        return Verschluessele(imAlten, kontext, neu);
    }

    /// <summary>Liest entschlüsselt eine Datei von der Platte.</summary>
    public byte[] LeseDatei(string pfad) => Entschluesseln(File.ReadAllBytes(pfad), pfad);

    /// <summary>Schreibt eine Datei verschlüsselt auf die Platte — erst in eine Hilfsdatei, dann umbenannt,
    /// damit niemand je eine halbe Datei liest.</summary>
    public void SchreibeDatei(string pfad, byte[] klartext)
    {
        // Encrypted bytes go to a sibling ".tmp" file and then replace the target by a move with
        // overwrite, so the target never holds a partly written file.
        var voruebergehend = pfad + ".tmp";
        // When encryption is not active the plaintext is written as is, still by the same
        // temp-and-move steps.
        File.WriteAllBytes(voruebergehend, Verschluesseln(klartext, pfad));
        File.Move(voruebergehend, pfad, true);
    }

    /// <summary>Gibt einen Pfad zum Klartext: den Pfad selbst, wenn die Datei nicht verschlüsselt ist,
    /// sonst eine entschlüsselte Kopie im Temp-Ordner.</summary>
    public string Klartextpfad(string pfad, string? dateiname = null)
    {
        // The whole file is read once. The same bytes serve for both the header check and
        // decryption.
        var roh = File.ReadAllBytes(pfad);
        // For a plain file the original path is returned and no copy is made. The caller must
        // therefore not delete the returned path as if it were temporary.
        return !IstVerschluesselt(roh)
            ? pfad
            : Temporaer(dateiname ?? Path.GetFileName(pfad), Entschluesseln(roh, pfad));
    }

    /// <summary>Der Zusatz einer verschlüsselten Datei: ihr Pfad relativ zum Datenordner in Großbuchstaben,
    /// mit „GWX2:“ davor — bindet die Datei an ihren Platz (GWX2).</summary>
    private byte[] Kontext(string pfad)
    {
        // Both paths are made absolute first, so relative or differently written inputs give the
        // same binding.
        var relativ = Path.GetRelativePath(Path.GetFullPath(_datenordner), Path.GetFullPath(pfad));
        // Separators become '/' and letters are uppercased, so the binding ignores separator style
        // and case. For example, data folder C:\Daten with file C:\Daten\Belege\a.pdf gives
        // "GWX2:BELEGE/A.PDF". Moving or renaming the file breaks decryption.
        var binde = "GWX2:" + relativ.Replace('\\', '/').ToUpperInvariant();
        return Encoding.UTF8.GetBytes(binde);
    }

    // --- Temp -----------------------------------------------------------------------------

    /// <summary>Legt Klartext in einem eigenen Unterordner des Temp-Ordners ab und gibt den vollen Pfad zurück.
    /// Vorher werden Einträge entfernt, die älter als ein Tag sind.</summary>
    public string Temporaer(string dateiname, byte[] inhalt)
    {
        // Copies older than one day are pruned on every call, which limits how long decrypted
        // copies stay behind.
        TempAufraeumen(TimeSpan.FromDays(1));
        // Each copy gets its own folder named by the first 8 hex characters of a new GUID, so two
        // copies with the same file name do not collide.
        var ordner = Path.Combine(TempOrdner, Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(ordner);
        var ziel = Path.Combine(ordner, Belegname(dateiname));
        File.WriteAllBytes(ziel, inhalt);
        return ziel;
    }

    /// <summary>Räumt den Temp-Ordner auf: entfernt jeden Eintrag, der älter ist als das übergebene Alter.
    /// Was sich nicht löschen lässt, bleibt liegen.</summary>
    public void TempAufraeumen(TimeSpan alter)
    {
        // A missing Temp folder means nothing to clean, and no exception is raised.
        if (!Directory.Exists(TempOrdner))
        {
            return;
        }

        // Entries are compared by last write time in UTC against now minus the given age. An age
        // of zero removes every entry older than the call.
        var grenze = DateTime.UtcNow - alter;
        foreach (var eintrag in new DirectoryInfo(TempOrdner).EnumerateFileSystemInfos())
        {
            try
            {
                if (eintrag.LastWriteTimeUtc < grenze)
                {
                    if (eintrag is DirectoryInfo ordner)
                    {
                        // Subfolders are deleted recursively, because Temporaer places each copy
                        // inside one.
                        ordner.Delete(true);
                    }
                    else
                    {
                        // The try block covers each entry separately, so one locked entry does not
                        // stop the cleanup of the others.
                        eintrag.Delete();
                    }
                }
            }
            catch (IOException)
            {
                // Eine gerade offene Klartext-Datei lässt sich nicht löschen — sie bleibt bis zum
                // nächsten Aufräumen liegen.
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>Löscht den Temp-Ordner mit allen entschlüsselten Dateien.</summary>
    /// <remarks>Hält ein anderes Programm eine Datei offen, bleibt der Ordner liegen.</remarks>
    public void TempLeeren()
    {
        // Deletion is best effort. A file held open elsewhere leaves the whole folder in place,
        // and no error is reported to the caller.
        try
        {
            if (Directory.Exists(TempOrdner))
            {
                Directory.Delete(TempOrdner, true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    private static string Belegname(string name)
    {
        // Each character that is invalid in a file name on this platform is replaced with '_'.
        var ungueltig = Path.GetInvalidFileNameChars();
        var bereinigt = new string(name.Select(c => ungueltig.Contains(c) ? '_' : c).ToArray());
        // A name that is empty or whitespace after cleaning falls back to "datei".
        return string.IsNullOrWhiteSpace(bereinigt) ? "datei" : bereinigt;
    }

    /// <summary>
    /// Reads the file fresh on every call, so changes on disk are seen without a restart.
    /// </summary>
    private Schluesseldatei Lade()
    {
        if (!Eingerichtet)
        {
            throw new GeschaeftsregelException("Es ist keine Verschlüsselung eingerichtet.");
        }

        try
        {
            var d = JsonSerializer.Deserialize<Schluesseldatei>(File.ReadAllText(Pfad))
                    ?? throw new GeschaeftsregelException(Beschaedigt);
            // Non-positive iterations or a missing salt or password envelope count as damage. A
            // missing recovery envelope is allowed here and simply cannot be used.
            if (d.Iterationen <= 0 || string.IsNullOrEmpty(d.HuellePasswort) || string.IsNullOrEmpty(d.SaltPasswort))
            {
                throw new GeschaeftsregelException(Beschaedigt);
            }
            return d;
        }
        catch (JsonException e)
        {
            throw new GeschaeftsregelException(Beschaedigt, e);
        }
    }

    /// <summary>
    /// Same temp-file-and-move pattern as SchreibeDatei, so the key file is replaced as a whole or
    /// not at all.
    /// </summary>
    private void Speichere(Schluesseldatei d)
    {
        var voruebergehend = Pfad + ".tmp";
        File.WriteAllText(voruebergehend, JsonSerializer.Serialize(d, Json));
        File.Move(voruebergehend, Pfad, true);
    }

    /// <summary>
    /// A missing rotation file means no rotation is pending and returns null. A file that exists
    /// but is damaged throws instead.
    /// </summary>
    private Schluesselwechsel? LadeWechsel()
    {
        if (!File.Exists(WechselPfad))
        {
            return null;
        }

        try
        {
            var w = JsonSerializer.Deserialize<Schluesselwechsel>(File.ReadAllText(WechselPfad))
                    ?? throw new GeschaeftsregelException(BeschaedigtWechsel);
            // Both cross-wrapped keys and a positive iteration count are required for the file to
            // count as valid.
            if (string.IsNullOrEmpty(w.NeuMitAlt) || string.IsNullOrEmpty(w.AltMitNeu) || w.Neu.Iterationen <= 0)
            {
                throw new GeschaeftsregelException(BeschaedigtWechsel);
            }
            return w;
        }
        catch (JsonException e)
        {
            throw new GeschaeftsregelException(BeschaedigtWechsel, e);
        }
    }

    /// <summary>
    /// Written with the same temp-and-move steps, so readers see the old rotation file or the new
    /// one, never a mix.
    /// </summary>
    private void SpeichereWechsel(Schluesselwechsel w)
    {
        var voruebergehend = WechselPfad + ".tmp";
        File.WriteAllText(voruebergehend, JsonSerializer.Serialize(w, Json));
        File.Move(voruebergehend, WechselPfad, true);
    }

    /// <summary>Übernimmt einen geöffneten Schlüssel. Ist ein Wechsel vorgemerkt, wird mit ihm der jeweils
    /// andere Schlüssel geöffnet; passt keiner, ist die Wechseldatei beschädigt.</summary>
    private bool Uebernehme(byte[] schluessel)
    {
        // Returns true or throws. A false result from the unlock methods therefore only ever comes
        // from a wrong secret.
        byte[] alt;
        byte[]? neu = null;
        var wechsel = LadeWechsel();
        if (wechsel is not null)
        {
            // If the recovered key opens NeuMitAlt, it is the old key and the pending key comes
            // out of the envelope.
            var neuerSchluessel = Oeffne(wechsel.NeuMitAlt, schluessel);
            if (neuerSchluessel is not null)
            {
                alt = schluessel;
                neu = neuerSchluessel;
            }
            else
            {
                // Otherwise the recovered key should be the new one, and it must open AltMitNeu to
                // give back the old key.
                if (Oeffne(wechsel.AltMitNeu, schluessel) is { } alterSchluessel)
                {
                    alt = alterSchluessel;
                    neu = schluessel;
                }
                else
                {
                    // Neither cross envelope opened with a key that did open one of the password
                    // or recovery envelopes, so the files contradict each other.
                    throw new GeschaeftsregelException(BeschaedigtWechsel);
                }
            }
        }
        else
        {
            alt = schluessel;
        }

        // Behalte keeps the array already held when the key is unchanged and wipes whichever copy
        // is dropped.
        _schluessel = Behalte(_schluessel, alt);
        if (neu is not null)
        {
            // Only keys from a pending rotation reach this field.
            _neuerSchluessel = Behalte(_neuerSchluessel, neu);
        }
        else if (_neuerSchluessel is not null)
        {
            // Es ist kein Wechsel (mehr) – ein vorgemerkter Schlüssel bleibt nicht im Speicher.
            CryptographicOperations.ZeroMemory(_neuerSchluessel);
            _neuerSchluessel = null;
        }
        return true;
    }

    /// <summary>Behält den bisherigen Schlüssel, wenn er gleich ist; sonst wird der bisherige im Speicher
    /// gelöscht und der neue übernommen.</summary>
    private static byte[] Behalte(byte[]? bisher, byte[] neu)
    {
        // With no previous key, the new array is taken as it is.
        if (bisher is null || CryptographicOperations.FixedTimeEquals(bisher, neu))
        {
            if (bisher is not null)
            {
                // If the keys are equal, the duplicate is wiped and the existing array is kept.
                // The caller's array is therefore zeroed, and callers must not use it after this
                // call.
                CryptographicOperations.ZeroMemory(neu);
                return bisher;
            }
            return neu;
        }
        // A different key replaces the old one, and the old bytes are wiped before being dropped.
        CryptographicOperations.ZeroMemory(bisher);
        return neu;
    }

    // --- plumbing -----------------------------------------------------------------------------

    private static byte[]? OeffneMitWiederherstellung(Schluesseldatei d, string wiederherstellungsschluessel)
    {
        // A file without a recovery envelope gives null here, the same as a wrong code. The code
        // is normalised before derivation, so the exact form typed does not matter.
        return string.IsNullOrEmpty(d.HuelleWiederherstellung)
            ? null
            : Oeffne(d.HuelleWiederherstellung,
                Ableiten(Normalisiere(wiederherstellungsschluessel), d.SaltWiederherstellung, IterationenWiederherstellung));
    }

    /// <summary>
    /// A new 16-byte salt is drawn on each password change. The current iteration count is also
    /// written, which replaces any older count stored in the file.
    /// </summary>
    private static Schluesseldatei MitPasswort(Schluesseldatei d, byte[] schluessel, string passwort)
    {
        var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        // Only the password fields are replaced; the recovery fields and the setup timestamp keep
        // their values.
        return d with
        {
            Iterationen = IterationenPasswort,
            SaltPasswort = salt,
            HuellePasswort = Schliesse(schluessel, Ableiten(passwort, salt, IterationenPasswort))
        };
    }

    /// <summary>
    /// The password and recovery envelopes get separate random salts. A recovery code uses 100,000
    /// PBKDF2 iterations and a password 600,000.
    /// </summary>
    private static Schluesseldatei Huelle(byte[] schluessel, string passwort, string wiederherstellung)
    {
        var saltPasswort = RandomNumberGenerator.GetBytes(16);
        var saltWiederherstellung = RandomNumberGenerator.GetBytes(16);
        // The setup time is stamped in UTC.
        return new Schluesseldatei
        {
            Iterationen = IterationenPasswort,
            SaltPasswort = Convert.ToBase64String(saltPasswort),
            HuellePasswort = Schliesse(schluessel, Ableiten(passwort, Convert.ToBase64String(saltPasswort), IterationenPasswort)),
            SaltWiederherstellung = Convert.ToBase64String(saltWiederherstellung),
            HuelleWiederherstellung = Schliesse(schluessel,
                Ableiten(Normalisiere(wiederherstellung), Convert.ToBase64String(saltWiederherstellung),
                    IterationenWiederherstellung)),
            Eingerichtet = DateTime.UtcNow
        };
    }

    /// <summary>Leitet den Schlüssel einer Hülle aus einem Geheimnis ab (PBKDF2-SHA256).</summary>
    private static byte[] Ableiten(string geheimnis, string saltBase64, int iterationen)
    {
        // Salts are stored as Base64 in the JSON. A malformed salt is reported as a damaged key
        // file, not as a format error.
        byte[] salt;
        try
        {
            salt = Convert.FromBase64String(saltBase64);
        }
        catch (FormatException e)
        {
            throw new GeschaeftsregelException(Beschaedigt, e);
        }

        // PBKDF2 with HMAC-SHA256 yields a 32-byte key-encryption key for AES-256-GCM.
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(geheimnis), salt, iterationen,
            HashAlgorithmName.SHA256, 32);
    }

    /// <summary>
    /// Each wrap uses a fresh 12-byte nonce, so wrapping the same key twice gives different
    /// strings.
    /// </summary>
    private static string Schliesse(byte[] schluessel, byte[] kek)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceLaenge);
        var tag = new byte[TagLaenge];
        var verschluesselt = new byte[schluessel.Length];
        using var aes = new AesGcm(kek, TagLaenge);
        aes.Encrypt(nonce, schluessel, verschluesselt, tag);
        // Stored order is nonce, tag, ciphertext. For a 32-byte key that is 60 bytes, which is 80
        // Base64 characters.
        return Convert.ToBase64String([..nonce, ..tag, ..verschluesselt]);
    }

    /// <summary>Öffnet eine Schlüsselhülle (Nonce, Tag, verschlüsselter Schlüssel) und gibt den Schlüssel zurück;</summary>
    /// <remarks>andernfalls null (falscher Schlüssel).</remarks>
    private static byte[]? Oeffne(string huelleBase64, byte[] kek)
    {
        // Bad Base64 or a wrong length is treated as file damage and throws. Only an
        // authentication failure returns null.
        byte[] huelle;
        try
        {
            huelle = Convert.FromBase64String(huelleBase64);
        }
        catch (FormatException e)
        {
            throw new GeschaeftsregelException(Beschaedigt, e);
        }
        // Every envelope must be exactly 12 + 32 + 16 = 60 bytes, matching what Schliesse
        // produces.
        if (huelle.Length != NonceLaenge + KeyLaenge + TagLaenge)
        {
            throw new GeschaeftsregelException(Beschaedigt);
        }

        // With the 60-byte length fixed above, the key buffer is always 32 bytes.
        var schluessel = new byte[huelle.Length - NonceLaenge - TagLaenge];
        try
        {
            using var aes = new AesGcm(kek, TagLaenge);
            // Reads the layout written by Schliesse: nonce at 0, tag at 12, and the wrapped key
            // from offset 28.
            aes.Decrypt(huelle.AsSpan(0, NonceLaenge), huelle.AsSpan(NonceLaenge + TagLaenge), huelle.AsSpan(NonceLaenge, TagLaenge), schluessel);
            return schluessel;
        }
        catch (AuthenticationTagMismatchException)
        {
            // A wrong password or code gives null, which the callers treat as "did not match" and
            // move on.
            return null;
        }
    }

    /// <summary>Erzeugt den Wiederherstellungsschlüssel: 40 Zeichen in acht Fünferblöcken,
    /// ohne verwechselbare Zeichen (kein 0/O, 1/I).</summary>
    public static string NeuerWiederherstellungsschluessel()
    {
        // Each of the 40 random bytes picks one character by modulo 32. Since 256 is a multiple of
        // 32, every character is equally likely.
        var rohe = RandomNumberGenerator.GetBytes(40);
        var zeichen = rohe.Select(b => ZeichenWiederherstellung[b % ZeichenWiederherstellung.Length]).ToArray();
        // Eight groups of five characters joined by dashes give 47 characters, which normalise
        // back to the 40 used for derivation.
        return string.Join("-", Enumerable.Range(0, 8).Select(i => new string(zeichen, i * 5, 5)));
    }

    /// <summary>Nur Großbuchstaben und Ziffern – ohne Bindestriche und Leerzeichen.</summary>
    private static string Normalisiere(string s) => new(s.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// AES-GCM nonce length in bytes. It also sets the nonce's position within the file header.
    /// </summary>
    private const int NonceLaenge = 12;

    /// <summary>
    /// AES-GCM tag length in bytes, used for both file encryption and key envelopes.
    /// </summary>
    private const int TagLaenge = 16;

    /// <summary>
    /// Data key length in bytes, used for new data keys and to check the envelope length.
    /// </summary>
    private const int KeyLaenge = 32;

    /// <summary>
    /// 32 characters, so the modulo in NeuerWiederherstellungsschluessel maps byte values evenly
    /// onto them.
    /// </summary>
    private const string ZeichenWiederherstellung = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// Header marker for files encrypted without a path binding.
    /// </summary>
    private static readonly byte[] KennungV1 = "GWX1"u8.ToArray();

    /// <summary>
    /// Header marker for files whose path is authenticated as associated data.
    /// </summary>
    private static readonly byte[] KennungV2 = "GWX2"u8.ToArray();

    /// <summary>
    /// Indented JSON is used for the key file and the rotation file alike. Reading them uses
    /// default options, which is enough to parse the indented output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
