/*
 * Stores receipt and document files under Archiv/<jahr>/<unterordner> and records each one in an
 * Archivdatei entry holding the SHA-256 of the plaintext and a retention date. Every later read
 * checks that hash again. An optional Tresor decides whether content is encrypted and whether the
 * name on disk is random. Klartext is the one place where disk bytes become plaintext: reading,
 * opening, checking and migrating all pass through it before comparing with Hash.
 * NamenNeutralisierenAsync moves existing files to encrypted files named by record id and tracks
 * each move with an Archivablage entry.
 */
using System.Security.Cryptography;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Belege.Druck;
using Gewerbe.Core.Protokoll;
using Gewerbe.Data.Infrastruktur;
using Microsoft.EntityFrameworkCore;

namespace Gewerbe.Data.Dienste;

/// <summary>
/// Ablage, Prüfung und Rücklesen der hinterlegten Dateien.
///
/// Beim Ablegen wird die Prüfsumme (SHA-256) festgehalten und beim
/// Lesen erneut geprüft. Eine veränderte Datei wird nicht stillschweigend
/// ausgeliefert, sondern gemeldet.
/// </summary>
public sealed class ArchivService
{
    /// <summary>
    /// Turns relative archive paths into absolute ones; PruefeAsync treats a
    /// GeschaeftsregelException from it as an invalid path.
    /// </summary>
    private readonly IDatenpfade _pfade;
    /// <summary>
    /// Supplies the UTC timestamps written into Archivdatei and Archivablage records.
    /// </summary>
    private readonly IUhr _uhr;

    /// <summary>
    /// Der Tresor ist optional: Ohne ihn wird im Klartext
    /// abgelegt, mit ihm verschlüsselt.
    /// </summary>
    private readonly Tresor? _tresor;

    /// <summary>Aufbewahrungspflicht für Buchungs- und Steuerunterlagen.</summary>
    public const int AufbewahrungJahre = 10;

    /// <summary>
    /// Der Tresor ist optional: Ohne ihn wird im Klartext
    /// abgelegt, mit ihm verschlüsselt.
    /// </summary>
    public ArchivService(IDatenpfade pfade, IUhr uhr, Tresor? tresor = null)
    {
        _pfade = pfade;
        _uhr = uhr;
        _tresor = tresor;
    }

    /// <summary>
    /// Legt die Datei im Archiv ab und trägt sie im übergebenen Kontext ein.
    ///
    /// Mit aktivem Tresor bekommt die Datei auf dem Datenträger einen
    /// bedeutungslosen Namen, der beschreibende Name steht nur im Datensatz.
    /// Im Klartext bleibt der beschreibende Name, weil er die Datei ohne das
    /// Programm auffindbar hält.
    /// </summary>
    public (Archivdatei Datei, string AbsoluterPfad) Speichere(GewerbeDbContext ctx,
                                                               byte[] inhalt,
                                                               int jahr,
                                                               string unterordner,
                                                               string dateiname,
                                                               string mimeType,
                                                               string bezugTyp,
                                                               Guid bezugId)
    {
        var relativerOrdner = Path.Combine("Archiv", jahr.ToString(), unterordner);
        var ordner = _pfade.Absolut(relativerOrdner);
        Directory.CreateDirectory(ordner);

        // Random names apply only with an active Tresor, so a Tresor that is present but inactive
        // keeps the descriptive name.
        var verschluesselt = _tresor is { Aktiv: true };
        var stammAlt = Dateinamen.Bereinige(dateiname);
        byte[] gespeichert;
        string stamm = verschluesselt
            ? Guid.NewGuid().ToString("N")
            : Path.GetFileNameWithoutExtension(stammAlt);
        // The extension comes from the original name, while the stem comes from the cleaned name.
        string endung = Dateinamen.Endung(dateiname);

        string datei = stamm + endung;
        // Collision suffixes start at 2: if rechnung.pdf exists, rechnung_2.pdf is tried, then
        // rechnung_3.pdf, and so on; IstNeutral accepts exactly this digits-only suffix after a
        // random stem.
        int laufend = 2;
        while (File.Exists(Path.Combine(ordner, datei)))
        {
            datei = $"{stamm}_{laufend}{endung}";
            laufend++;
        }

        string zielAbsolut = Path.Combine(ordner, datei);
        // The content goes to a .tmp file first and is then moved, so the final name only appears
        // once the content is complete.
        string tmp = zielAbsolut + ".tmp";

        // Verschluesseln is called whenever a Tresor object exists, even an inactive one; the
        // plaintext is written only when there is no Tresor or the call returns null.
        gespeichert = _tresor?.Verschluesseln(inhalt, zielAbsolut) ?? inhalt;
        File.WriteAllBytes(tmp, gespeichert);
        File.Move(tmp, zielAbsolut);
        // Because of this read-only attribute, Verwerfe and the migration clear the attributes
        // before deleting.
        File.SetAttributes(zielAbsolut, File.GetAttributes(zielAbsolut) | FileAttributes.ReadOnly);

        // With encryption the record keeps the cleaned descriptive name without any _2 suffix,
        // because the disk name means nothing; in plaintext it is the actual disk name, suffix
        // included.
        string gespeicherterName = verschluesselt
            ? Path.GetFileNameWithoutExtension(stammAlt) + endung
            : datei;
        // Size and hash describe the plaintext, not the bytes on disk, so every check decrypts
        // before hashing. Retention ends on the last day of year jahr + AufbewahrungJahre.
        var datensatz = new Archivdatei(
            bezugTyp, bezugId,
            Path.Combine(relativerOrdner, datei),
            gespeicherterName,
            mimeType,
            inhalt.Length,
            Hash(inhalt),
            _uhr.JetztUtc,
            ArchivArt.Original,
            new DateOnly(jahr + AufbewahrungJahre, 12, 31));

        // The entry is only added, not saved: the caller must save the context and, if that fails,
        // pass the returned absolute path to Verwerfe, or the written file stays on disk without a
        // record.
        ctx.Archivdateien.Add(datensatz);
        return (datensatz, zielAbsolut);
    }

    /// <summary>
    /// Entfernt eine frisch abgelegte Datei. Für den Fall, dass der
    /// Datenbankeintrag gar nicht erst geschrieben wird, damit keine
    /// verwaiste Datei auf dem Datenträger entsteht.
    /// </summary>
    public void Verwerfe(string absoluterPfad)
    {
        try
        {
            // A missing file is not an error, so a repeated call does nothing further.
            if (!File.Exists(absoluterPfad)) return;

            // Die Datei liegt schreibgeschützt im Archiv. Ohne diesen Schritt
            // schlüge das Löschen unter Windows fehl.
            File.SetAttributes(absoluterPfad, FileAttributes.Normal);
            File.Delete(absoluterPfad);
        }
        catch (IOException)
        {
            // Eine Datei, die sich nicht entfernen lässt, bleibt liegen.
        }
        catch (UnauthorizedAccessException)
        {
            // Fehlende Rechte lassen die Datei ebenfalls liegen.
        }
    }

    /// <summary>
    /// Liest den Inhalt eines Archiveintrags und prüft ihn.
    /// </summary>
    /// <exception cref="GeschaeftsregelException">Wenn die Datei verändert wurde oder verschlüsselt ist.</exception>
    public byte[] Lese(Archivdatei datei)
    {
        // The whole file is read, turned into plaintext and then hashed; without a Tresor,
        // Klartext already throws for an encrypted file before the hash check.
        string pfad = _pfade.Absolut(datei.AblagePfad);
        byte[] nutzbar = Klartext(File.ReadAllBytes(pfad), pfad);

        string hash = Hash(nutzbar);
        if (hash != datei.Sha256)
        {
            throw new Gewerbe.Core.Allgemein.GeschaeftsregelException(
                $"Die Archivdatei „{datei.Dateiname}“ wurde verändert (Prüfsumme stimmt nicht).");
        }
        return nutzbar;
    }

    /// <summary>
    /// Absoluter Pfad zur Anzeige im Dateimanager.
    /// </summary>
    public string AbsoluterPfad(Archivdatei datei)
        => _pfade.Absolut(datei.AblagePfad);

    /// <summary>
    /// Absoluter Pfad zum Öffnen. Liegt die Datei verschlüsselt, wird eine
    /// Klartextkopie über den Tresor bereitgestellt, sonst der Ablagepfad
    /// selbst geliefert.
    /// </summary>
    /// <exception cref="GeschaeftsregelException">Wenn der Hash nicht stimmt.</exception>
    public string Klartextpfad(Archivdatei datei)
    {
        string pfad = AbsoluterPfad(datei);
        // The raw bytes are kept so that the decision below between encrypted and plain rests on
        // the disk content.
        byte[] roh = File.ReadAllBytes(pfad);
        byte[] nutzbar = Klartext(roh, pfad);

        if (Hash(nutzbar) != datei.Sha256)
        {
            throw new GeschaeftsregelException(
                $"Die Archivdatei „{datei.Dateiname}“ wurde verändert (Prüfsumme stimmt nicht).");
        }

        // A temporary plaintext copy is made only when the disk bytes are encrypted and a Tresor
        // exists; encrypted bytes without a Tresor never get here, because Klartext has already
        // thrown.
        return Tresor.IstVerschluesselt(roh) && _tresor is not null
            ? _tresor.Temporaer(datei.Dateiname, nutzbar)
            : pfad;
    }

    /// <summary>
    /// Without a Tresor, bytes that IstVerschluesselt recognizes are rejected and anything else is
    /// returned as is; with a Tresor, all bytes go to Entschluesseln, whether or not they are
    /// recognized.
    /// </summary>
    private byte[] Klartext(byte[] roh, string pfad)
    {
        if (_tresor is null)
        {
            if (Tresor.IstVerschluesselt(roh))
            {
                throw new GeschaeftsregelException("Die Archivdatei ist verschlüsselt.");
            }
            return roh;
        }
        return _tresor.Entschluesseln(roh, pfad);
    }

    /// <summary>
    /// Prüft alle Archivdateien auf Vorhandensein und unveränderte Prüfsumme.
    /// </summary>
    /// <returns>Zahl der geprüften Dateien und gefundene Probleme.</returns>
    public async Task<(int Gepruept, IReadOnlyList<string> Probleme)> PruefeAsync(
        GewerbeDbContext ctx,
        CancellationToken ct = default)
    {
        // All records are loaded untracked because the check only reads; the returned count
        // includes the records that produced a problem.
        var dateien = await ctx.Archivdateien.AsNoTracking().ToListAsync(ct);
        var probleme = new List<string>();

        foreach (var d in dateien)
        {
            string pfad;
            try
            {
                pfad = _pfade.Absolut(d.AblagePfad);
            }
            catch (Gewerbe.Core.Allgemein.GeschaeftsregelException)
            {
                probleme.Add($"Ungültiger Pfad: {Bezeichnung(d)}");
                continue;
            }

            if (!File.Exists(pfad))
            {
                probleme.Add($"Fehlt: {Bezeichnung(d)}");
                continue;
            }

            // Read, access, decryption and rule errors are turned into a report here; exceptions
            // of other types from reading or decrypting end the whole check.
            try
            {
                byte[] inhalt = await File.ReadAllBytesAsync(pfad, ct);
                if (Hash(Klartext(inhalt, pfad)) != d.Sha256)
                {
                    probleme.Add($"Verändert: {Bezeichnung(d)}");
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                      or GeschaeftsregelException or CryptographicException)
            {
                probleme.Add($"Verändert oder nicht lesbar: {Bezeichnung(d)}");
            }
        }

        return (dateien.Count, probleme);
    }

    /// <summary>
    /// Anzeigename eines Archiveintrags, bei neutraler Ablage mit deren Dateinamen.
    /// </summary>
    private static string Bezeichnung(Archivdatei d)
        => d.Ablage is null
            ? d.RelativerPfad
            : $"{d.RelativerPfad} (abgelegt als {Path.GetFileName(d.Ablage.RelativerPfad)})";

    /// <summary>Ob eine Datei bereits unter einem bedeutungslosen Namen liegt.</summary>
    public static bool IstNeutral(string relativerPfad)
    {
        // 32 hex digits is the length of a Guid in N format, as Speichere and NeutralerPfad
        // produce it. Such a stem gives true, and so does the stem with _2 appended; with _ alone
        // or _a it gives false, and rechnung gives false.
        string stamm = Path.GetFileNameWithoutExtension(relativerPfad);
        // Only the first underscore splits the stem, so <32 hex>_2_3 fails the digit test.
        int trenner = stamm.IndexOf('_');
        string kern = trenner < 0 ? stamm : stamm[..trenner];

        if (kern.Length != 32 || !kern.All(Uri.IsHexDigit)) return false;
        if (trenner < 0) return true;

        // Hinter dem Trenner darf nur eine laufende Nummer stehen.
        return trenner < stamm.Length - 1 && stamm[(trenner + 1)..].All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Der neutrale Ablagepfad für einen bestehenden Eintrag: seine Kennung
    /// mit der Endung der Datei im selben Ordner.
    /// </summary>
    private static string NeutralerPfad(Archivdatei d)
        => Path.Combine(Path.GetDirectoryName(d.RelativerPfad) ?? "",
            d.Id.ToString("N") + Path.GetExtension(d.RelativerPfad).ToLowerInvariant());

    /// <summary>
    /// Zieht die Archivdateien auf bedeutungslose Namen um und verschlüsselt
    /// sie dabei. Für jede umgezogene Datei wird eine Ablage eingetragen.
    ///
    /// Liegt am Ziel schon eine gültige Datei aus einem früheren Lauf, wird
    /// nur der Datensatz nachgetragen. Lese-, Schreib-, Rechte-, Prüf-,
    /// Verschlüsselungs- und Speicherfehler werden je Datei gemeldet, andere
    /// Fehler brechen den Lauf ab.
    ///
    /// Ohne aktiven Tresor geschieht nichts.
    /// </summary>
    public async Task<(int Geaendert, IReadOnlyList<string> Probleme)> NamenNeutralisierenAsync(
        IDbContextFactory<GewerbeDbContext> fabrik,
        CancellationToken ct = default)
    {
        var probleme = new List<string>();
        // Every moved file gets encrypted, so nothing can be moved without an active Tresor.
        if (_tresor is not { Aktiv: true })
        {
            return (0, probleme);
        }

        // Die Auswahl läuft in einem eigenen Kontext, der endet, bevor die
        // erste Datei angefasst wird.
        GewerbeDbContext ctx = await fabrik.CreateDbContextAsync(ct);
        List<Archivdatei> dateien;
        try
        {
            dateien = await ctx.Archivdateien.AsNoTracking().ToListAsync(ct);
        }
        finally
        {
            await ctx.DisposeAsync();
        }

        // Counts only newly added Archivablage records, not files handled again for an existing
        // Ablage.
        int geaendert = 0;
        foreach (var d in dateien)
        {
            // A file under a neutral name and without an Ablage was stored that way by Speichere
            // and needs no move.
            if (d.Ablage is null && IstNeutral(d.RelativerPfad))
            {
                continue;
            }

            try
            {
                string altAbs = _pfade.Absolut(d.RelativerPfad);
                // An Ablage on record together with a missing old file means an earlier run
                // finished this entry completely.
                if (d.Ablage is not null && !File.Exists(altAbs))
                {
                    continue;
                }
                // An existing Ablage fixes the target, so a rerun continues under the same name
                // instead of choosing a new one.
                string ziel = d.Ablage?.RelativerPfad ?? NeutralerPfad(d);
                string zielAbs = _pfade.Absolut(ziel);

                // Liegt am Ziel bereits eine lesbare Datei mit passender
                // Prüfsumme, wird nicht erneut verschlüsselt.
                if (!IstGueltig(zielAbs, d))
                {

                    // Reached only when the target is not valid; without the old file there is
                    // nothing to encrypt.
                    if (!File.Exists(altAbs))
                    {
                        probleme.Add($"{d.Id}: Datei fehlt");
                        continue;
                    }

                    byte[] klar = Klartext(File.ReadAllBytes(altAbs), altAbs);
                    // A changed old file is reported and left where it is rather than encrypted
                    // under a new name.
                    if (Hash(klar) != d.Sha256)
                    {
                        probleme.Add($"{d.Id}: Prüfsumme stimmt nicht");
                        continue;
                    }

                    // VerschluesselnImmer is used here, and the ciphertext is decrypted again and
                    // compared byte for byte before anything is written.
                    byte[] chiffre = _tresor.VerschluesselnImmer(klar, zielAbs);
                    if (!_tresor.Entschluesseln(chiffre, zielAbs).AsSpan().SequenceEqual(klar))
                    {
                        throw new GeschaeftsregelException("Die Prüfung nach dem Verschlüsseln ist fehlgeschlagen.");
                    }

                    // Erst vollständig geschrieben, dann umbenannt: am Ziel
                    // liegt nie eine abgeschnittene Datei.
                    string tmp = zielAbs + ".tmp";
                    File.WriteAllBytes(tmp, chiffre);
                    Herkunftsmarke.Uebertrage(altAbs, tmp);

                    // A target left from an earlier attempt is read-only, so its protection is
                    // lifted before the overwriting move.
                    if (File.Exists(zielAbs)) File.SetAttributes(zielAbs, FileAttributes.Normal);
                    File.Move(tmp, zielAbs, true);
                    File.SetAttributes(zielAbs, File.GetAttributes(zielAbs) | FileAttributes.ReadOnly);

                    // The moved file is read back and hashed before the old file can be deleted,
                    // so an undecryptable result is reported while the original still exists.
                    if (!IstGueltig(zielAbs, d))
                    {
                        throw new GeschaeftsregelException("Die umgezogene Datei ließ sich nicht wieder lesen.");
                    }
                }

                // Der Datensatz wird vor dem Löschen der alten Datei
                // geschrieben: bricht das Löschen, bleibt nur eine
                // überzählige Datei liegen.
                if (d.Ablage is null)
                {
                    try
                    {
                        // Each record gets a fresh, short-lived context, so one failed save leaves
                        // no pending changes behind for the next record.
                        ctx = await fabrik.CreateDbContextAsync(ct);
                        try
                        {
                            ctx.Archivablagen.Add(new Archivablage(d.Id, ziel, _uhr.JetztUtc));
                            await ctx.SaveChangesAsync(ct);
                        }
                        finally
                        {
                            await ctx.DisposeAsync();
                        }
                    }
                    catch
                    {
                        // Die neu abgelegte Datei darf nicht ohne Datensatz
                        // zurückbleiben.
                        Verwerfe(zielAbs);
                        // The outer filter reports the rethrown exception for this file if it is
                        // one of the listed types; any other type stops the run.
                        throw;
                    }
                    geaendert++;
                }

                // This is reached both after a first move and after re-encrypting for an existing
                // Ablage whose target was invalid.
                if (File.Exists(altAbs))
                {
                    // Die Datei liegt schreibgeschützt im Archiv; ohne
                    // Aufheben des Schutzes schlüge das Löschen unter
                    // Windows fehl.
                    File.SetAttributes(altAbs, FileAttributes.Normal);
                    File.Delete(altAbs);
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or GeschaeftsregelException or CryptographicException or DbUpdateException)
            {
                // Only the exception type name is reported for each record id;
                // OperationCanceledException and other unlisted types are not caught and end the
                // run.
                probleme.Add($"{d.Id}: {e.GetType().Name}");
            }
        }

        return (geaendert, probleme);
    }

    /// <summary>
    /// Ob unter dem Pfad eine lesbare Datei mit der erwarteten Prüfsumme liegt.
    /// </summary>
    private bool IstGueltig(string pfad, Archivdatei d)
    {
        // Any read, decrypt or hash failure counts as not valid, so the caller treats an unusable
        // target like a missing one.
        if (!File.Exists(pfad)) return false;
        try
        {
            return Hash(Klartext(File.ReadAllBytes(pfad), pfad)) == d.Sha256;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or GeschaeftsregelException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Produces the SHA-256 as 64 lowercase hex characters; stored Sha256 values are compared with
    /// this output as ordinal strings, so they must be in the same form.
    /// </summary>
    public static string Hash(byte[] inhalt)
        => Convert.ToHexStringLower(SHA256.HashData(inhalt));
}
