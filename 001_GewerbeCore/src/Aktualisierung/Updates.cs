/*
 * Reads, checks and extends the catalogue of update packages, and picks the package to offer. Lese
 * hands the envelope to Updatesignatur.Oeffne first, then deserializes the catalogue and refuses
 * foreign products, newer formats, bad packages or bad licence locks. PruefeAktualitaet compares
 * the catalogue's creation time with the last one loaded. Waehle picks the newest package the
 * installed version can reach. Fortschreiben and MitSperren build the next catalogue with a
 * creation time later than the previous one's, so that check still passes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Hilfe;
using Gewerbe.Core.Lizenzierung;

namespace Gewerbe.Core.Aktualisierung;

/// <summary>
/// Anlegen, Lesen und Fortschreiben des Update-Verzeichnisses.
/// </summary>
public static partial class Updates
{
    /// <summary>
    /// Lese accepts a catalogue only if its Produkt equals this text ordinally, so case must match
    /// exactly. Fortschreiben and MitSperren write it in.
    /// </summary>
    public const string ProduktKennung = "Gewerbe";

    /// <summary>
    /// Serialisiere and Lese share these options, so a written catalogue reads back. Names are
    /// camel-cased and null properties are left out, so a Sperren set to null is absent from the
    /// output.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    // Der reine Dateiname eines Pakets (kein Pfad) — sonst liesse sich die
    // Datei aus dem Update-Ordner heraus lesen.
    [GeneratedRegex(@"^[A-Za-z0-9._-]+\.zip$", RegexOptions.None, 1000)]
    private static partial Regex DateinameRegex();

    /// <summary>
    /// Accepts a SHA-256 digest as exactly 64 hex digits in either case; Sha256 below produces the
    /// lower-case form. Matching stops after 1000 ms.
    /// </summary>
    [GeneratedRegex("^[0-9a-fA-F]{64}$", RegexOptions.None, 1000)]
    private static partial Regex Sha256Regex();

    public static byte[] Serialisiere(UpdateVerzeichnis verzeichnis) =>
        JsonSerializer.SerializeToUtf8Bytes(verzeichnis, Json);

    /// <summary>
    /// Liest das Verzeichnis aus seinem Umschlag.
    /// </summary>
    /// <exception cref="GeschaeftsregelException">Wenn die Signatur nicht passt oder der Inhalt ungültig ist.</exception>
    public static UpdateVerzeichnis Lese(string umschlag, string oeffentlicherSchluessel)
    {
        // Oeffne checks the signature before anything is parsed and throws if it fails, so
        // unsigned content never reaches the deserializer.
        var bytes = Updatesignatur.Oeffne(umschlag, oeffentlicherSchluessel);
        UpdateVerzeichnis? verzeichnis;
        try
        {
            verzeichnis = JsonSerializer.Deserialize<UpdateVerzeichnis>(bytes, Json);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like an empty result, so it ends in the same "incomplete"
            // error as a missing package list.
            verzeichnis = null;
        }
        if (verzeichnis is null || verzeichnis.Pakete is null)
            throw new GeschaeftsregelException("Die Update-Information ist unvollständig.");
        if (!string.Equals(verzeichnis.Produkt, ProduktKennung, StringComparison.Ordinal))
            throw new GeschaeftsregelException(
                "Die Update-Information gehört nicht zu Josta. Aus Sicherheitsgründen wird nichts installiert.");
        // Format 1 and lower pass; any higher number is refused.
        if (verzeichnis.Format > 1)
            throw new GeschaeftsregelException(
                "Für diese Version gibt es kein automatisches Update mehr. Bitte laden Sie " +
                "Josta neu herunter – der Ordner „Daten“ bleibt dabei erhalten.");
        foreach (var paket in verzeichnis.Pakete)
        {
            // Ein fehlendes Pflichtfeld schlaegt hier fehl, nicht beim
            // Vergleichen oder Laden.
            if (paket?.Version is null || paket.Datei is null || paket.Sha256 is null)
                throw new GeschaeftsregelException("Die Update-Information enthält ein unvollständiges Paket.");
            // A package is valid only if its version and optional minimum version pass
            // Installation.IstVersion, its file name is a bare .zip name, its hash is 64 hex
            // digits and its size is positive. The first invalid package rejects the whole
            // catalogue.
            var gueltig = paket.Version is not null && Installation.IstVersion(paket.Version)
                          && paket.Datei is not null && DateinameRegex().IsMatch(paket.Datei)
                          && paket.Sha256 is not null && Sha256Regex().IsMatch(paket.Sha256)
                          && paket.Groesse > 0
                          && (paket.Mindestversion is null || Installation.IstVersion(paket.Mindestversion));
            if (!gueltig)
                throw new GeschaeftsregelException(
                    $"Die Update-Information enthält ein ungültiges Paket ({paket.Version}).");
        }
        // Sperren may be absent, but every listed lock needs a Kennzeichen that
        // Lizenzsperren.IstKennzeichen accepts.
        foreach (var sperre in verzeichnis.Sperren ?? [])
            if (sperre?.Kennzeichen is null || !Lizenzsperren.IstKennzeichen(sperre.Kennzeichen))
                throw new GeschaeftsregelException("Die Update-Information enthält eine ungültige Lizenzsperre.");
        var hinweise = verzeichnis.Hinweise ?? [];
        // The result has Hinweise as an empty list instead of null, so Waehle can filter it
        // directly. It has Sperren as null instead of an empty list.
        return verzeichnis with
        {
            Hinweise = hinweise,
            Sperren = verzeichnis.Sperren is { Count: > 0 } ? verzeichnis.Sperren : null,
        };
    }

    /// <summary>
    /// Prüft, ob das Verzeichnis mindestens so aktuell ist wie jenes, das zuletzt
    /// geladen wurde. Ein Verzeichnis ohne Zeitstempel gilt dann als älter.
    /// </summary>
    public static void PruefeAktualitaet(UpdateVerzeichnis verzeichnis, DateTimeOffset? zuletzt)
    {
        if (zuletzt is not { } letzter) return;
        // An equal timestamp passes; an earlier or missing one fails. After loading 12:00:05, a
        // catalogue from 12:00:05 is accepted, but one from 12:00:04 or one without Erstellt is
        // not.
        if (verzeichnis.Erstellt is not { } erstellt || erstellt < letzter)
            throw new GeschaeftsregelException(
                "Der Update-Server liefert eine ältere Update-Information als beim letzten Mal. " +
                "Aus Sicherheitsgründen wird nichts geladen – bitte später noch einmal versuchen.");
    }

    /// <summary>Der gesiegelte Zeitstempel ist immer ganze Sekunden (wire-Format).</summary>
    private static DateTimeOffset Zeitstempel(UpdateVerzeichnis? bisher, DateTimeOffset? jetzt)
    {
        var zeit = (jetzt ?? DateTimeOffset.UtcNow).ToUniversalTime();
        zeit = new DateTimeOffset(new DateTime(zeit.Ticks - zeit.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc), TimeSpan.Zero);
        // The time is first cut to whole seconds in UTC. If that is not after the previous
        // catalogue's time, one second past the previous time is used instead. Example: previous
        // 12:00:05 and now 12:00:05.700 give 12:00:06.
        if (bisher?.Erstellt is { } erstellt && zeit <= erstellt)
            return erstellt.ToUniversalTime().AddSeconds(1);
        return zeit;
    }

    /// <summary>
    /// Sucht das jüngste passende Paket für die installierte Version.
    /// Liefert <c>null</c>, wenn nichts neuer ist; wirft, wenn kein neueres Paket
    /// von der installierten Version aus erreichbar ist.
    /// </summary>
    public static UpdateAngebot? Waehle(UpdateVerzeichnis verzeichnis, string installiert)
    {
        List<UpdatePaket> neue = verzeichnis.Pakete.Where(
            p => Installation.Vergleiche(p.Version, installiert) > 0).ToList();
        if (neue.Count == 0) return null;
        // This is the newest version overall, reachable or not. It caps the release notes and
        // names the target in the error message.
        var neueste = neue.MaxBy(p => Version.Parse(p.Version))!.Version;
        // Offers the newest of the newer packages whose minimum version the installed one meets.
        // Example: installed 1.2 with packages 1.5 (minimum 1.3) and 1.3 (no minimum) gives 1.3,
        // while neueste stays 1.5; the next run from 1.3 then reaches 1.5.
        var paket = neue
            .Where(p => p.Mindestversion is null
                        || Installation.Vergleiche(installiert, p.Mindestversion) >= 0)
            .MaxBy(p => Version.Parse(p.Version));
        if (paket is null)
            throw new GeschaeftsregelException(
                $"Version {installiert} lässt sich nicht automatisch auf {neueste} aktualisieren. " +
                "Bitte laden Sie Josta neu herunter – der Ordner „Daten“ bleibt dabei erhalten.");
        // Keeps release notes above the installed version and up to neueste, newest first. In the
        // example above, notes up to 1.5 are shown although 1.3 is offered.
        var hinweise = verzeichnis.Hinweise
            .Where(h => Installation.IstVersion(h.Version)
                        && Installation.Vergleiche(h.Version, installiert) > 0
                        && Installation.Vergleiche(h.Version, neueste) <= 0)
            .OrderByDescending(h => Version.Parse(h.Version))
            .ToList();
        return new UpdateAngebot(paket, neueste, hinweise);
    }

    /// <summary>
    /// Schreibt ein neues Paket in das Verzeichnis. Von den bisherigen Paketen bleiben
    /// nur jene, die über die Mindestversionen als Zwischenschritte zum neuen führen.
    /// </summary>
    public static UpdateVerzeichnis Fortschreiben(
        UpdateVerzeichnis? bisher,
        UpdatePaket neu,
        IReadOnlyList<Versionshinweis> hinweise,
        DateTimeOffset? jetzt = null)
    {
        // The new package is always kept. An earlier package with the same version string is
        // dropped, so publishing a version again replaces it.
        List<UpdatePaket> behalten = [neu];
        List<UpdatePaket> haengend = bisher?.Pakete.Where(p => p.Version != neu.Version).ToList() ?? [];
        // Die Kette der Mindestversionen bleibt erhalten, damit ältere Installationen
        // über Zwischenversionen ankommen.
        for (var i = 0; i < behalten.Count; i++)
        {
            // behalten grows inside the loop, so each added package's Mindestversion is followed
            // in turn. Example: new 1.5 (minimum 1.3) with old 1.3 (minimum 1.1), 1.1 and 1.4
            // keeps 1.5, 1.3 and 1.1 and drops 1.4. Versions must match as exact strings.
            var mindest = behalten[i].Mindestversion;
            if (mindest is null) continue;
            var zwischen = haengend.FirstOrDefault(p => p.Version == mindest);
            if (zwischen is not null && behalten.All(p => p.Version != zwischen.Version))
                behalten.Add(zwischen);
        }
        // The result has format 1, packages newest first, only notes with a valid version, and the
        // previous locks unless they were empty.
        return new UpdateVerzeichnis(
            1,
            ProduktKennung,
            behalten.OrderByDescending(p => Version.Parse(p.Version)).ToList(),
            hinweise.Where(h => Installation.IstVersion(h.Version)).ToList(),
            Zeitstempel(bisher, jetzt),
            bisher?.Sperren is { Count: > 0 } s ? s : null);
    }

    /// <summary>
    /// Übernimmt den bisherigen Inhalt — Versionen und Hinweise — unverändert und
    /// fügt nur die neue Sperrliste ein.
    /// </summary>
    public static UpdateVerzeichnis MitSperren(
        UpdateVerzeichnis bisher,
        IReadOnlyList<Lizenzsperre> sperren,
        DateTimeOffset? jetzt = null) =>
        bisher with
        {
            Produkt = ProduktKennung,
            Sperren = sperren.Count > 0 ? sperren : null,
            Erstellt = Zeitstempel(bisher, jetzt),
        };

    /// <summary>Die Prüfsumme der Datei als kleingeschriebenes Hex.</summary>
    public static string Sha256(string pfad)
    {
        using var strom = File.OpenRead(pfad);
        // Returns 64 lower-case hex characters, which Sha256Regex accepts.
        return Convert.ToHexStringLower(SHA256.HashData(strom));
    }

    /// <summary>Die Paketgröße lesbar in KB oder MB.</summary>
    public static string Groesse(long bytes) =>
        bytes < 1024 * 1024
            ? $"{Math.Max(1, bytes / 1024)} KB"
            : $"{bytes / 1024.0 / 1024.0:0.0} MB";
}
