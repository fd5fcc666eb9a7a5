/*
 * Checks an update source and installs a newer program version from it. The source can be an HTTPS
 * address, an HTTP address on the local machine, or a folder. PruefeAsync reads version.json,
 * checks it with the key and against the last directory time seen, stores the licence locks and
 * picks an offer. VorbereitenAsync downloads and verifies the package, then unpacks it into its
 * own version folder. Uebergeben writes the program state that makes the new version current on
 * probation. After the restart, Weiterleitung, ZurueckgenommeneVersion and Abschliessen read and
 * update that same state file. Network errors pass through Netz, which turns them into user-facing
 * GeschaeftsregelException messages.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using Gewerbe.Core.Aktualisierung;
using Gewerbe.Core.Allgemein;
using Gewerbe.Core.Lizenzierung;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>
/// Prüft eine Update-Quelle (HTTPS oder Ordner), lädt ein neueres Paket,
/// entpackt es in den Programmordner und übergibt an die neue Version.
/// </summary>
public sealed class UpdateDienst
{
    public const string VerzeichnisDatei = "version.json";

    /// <summary>
    /// 2 MiB, or 2,097,152 bytes, is the most the version directory response may buffer; a larger
    /// response makes the read fail instead of growing further.
    /// </summary>
    private const long MaxVerzeichnisGroesse = 2 * 1024 * 1024;

    private readonly Uri _quelle;
    private readonly string _schluessel;
    /// <summary>
    /// Called once per client, so every HttpClient gets a fresh handler that it disposes itself.
    /// </summary>
    private readonly Func<HttpMessageHandler> _handler;

    /// <summary>Die Lizenzsperren aus dem zuletzt gelesenen Verzeichnis.</summary>
    public IReadOnlyList<Lizenzsperre> Sperren { get; private set; } = Array.Empty<Lizenzsperre>();

    public UpdateDienst(
        Installation? installation,
        string installiert,
        string quelle,
        string schluessel,
        Func<HttpMessageHandler>? handler = null)
    {
        // A null installation leaves Moeglich false, and every method that needs folders either
        // throws or returns null.
        Installation = installation;
        Installiert = installiert;
        _quelle = Ordneradresse(quelle);
        _schluessel = schluessel;
        // The default handler accepts every compression method and gives up connecting after 15
        // seconds; a caller may pass its own handler factory instead.
        _handler = handler ?? (() => new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            ConnectTimeout = TimeSpan.FromSeconds(15)
        });
    }

    public Installation? Installation { get; }

    /// <summary>Die Version, die gerade läuft.</summary>
    public string Installiert { get; }

    public bool Moeglich => Installation is not null;

    /// <summary>Der Rechner bzw. Ordner, von dem Updates kommen – für die Anzeige.</summary>
    public string Server => _quelle.IsFile ? _quelle.LocalPath : _quelle.Host;

    private static Uri Ordneradresse(string quelle)
    {
        // Anything that is not an absolute URI is treated as a path and resolved against the
        // current directory into a file URI.
        var adresse = Uri.TryCreate(quelle, UriKind.Absolute, out var absolut)
            ? absolut
            : new Uri(Path.GetFullPath(quelle));

        if (!adresse.IsFile && adresse.Scheme != Uri.UriSchemeHttps &&
            !(adresse.Scheme == Uri.UriSchemeHttp && adresse.IsLoopback))
            throw new ArgumentException("Updates nur über HTTPS.", nameof(quelle));

        return adresse.AbsoluteUri.EndsWith('/') ? adresse : new Uri(adresse.AbsoluteUri + "/");
    }

    public async Task<UpdateAngebot?> PruefeAsync(CancellationToken ct = default)
    {
        // Downloading and parsing happen before any local state changes, so a failed read leaves
        // the stored time and Sperren untouched.
        var verzeichnis = Updates.Lese(await Netz(() => LeseVerzeichnisAsync(ct), ct), _schluessel);
        var standPfad = Installation?.VerzeichnisStandPfad;

        // The stored time is checked before it is advanced, so the directory is compared with the
        // newest one seen on an earlier check, not with itself.
        Updates.PruefeAktualitaet(verzeichnis, standPfad is null ? null : LeseZeitpunkt(standPfad));
        if (standPfad is not null && verzeichnis.Erstellt is { } erstellt)
            MerkeZeitpunkt(standPfad, erstellt);

        // A directory without locks resets Sperren to an empty list rather than keeping older
        // locks.
        Sperren = verzeichnis.Sperren ?? Array.Empty<Lizenzsperre>();
        return Updates.Waehle(verzeichnis, Installiert);
    }

    private static DateTimeOffset? LeseZeitpunkt(string pfad)
    {
        try
        {
            // A missing file, or one longer than 128 bytes, counts as no stored time; only the
            // round-trip "o" format is accepted.
            if (!File.Exists(pfad) || new FileInfo(pfad).Length > 128) return null;
            return DateTimeOffset.TryParseExact(File.ReadAllText(pfad).Trim(), "o",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var zeitpunkt)
                ? zeitpunkt
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static void MerkeZeitpunkt(string pfad, DateTimeOffset erstellt)
    {
        // The stored time only ever moves forward, so reading an older directory never lowers it.
        if (LeseZeitpunkt(pfad) is { } bisher && bisher >= erstellt) return;
        try
        {
            // Write failures are ignored, so the next check simply compares against the older
            // stored time.
            File.WriteAllText(pfad, erstellt.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    public async Task VorbereitenAsync(
        UpdatePaket paket,
        IProgress<UpdateFortschritt>? fortschritt = null,
        CancellationToken ct = default)
    {
        var inst = Installation
            ?? throw new GeschaeftsregelException("Updates sind in dieser Installation nicht möglich.");
        // Equal versions count as not newer, so reinstalling the running version is refused.
        if (Installation.Vergleiche(paket.Version, Installiert) <= 0)
            throw new GeschaeftsregelException(
                $"Version {paket.Version} ist nicht neuer als die installierte ({Installiert}).");

        Directory.CreateDirectory(inst.Downloads);
        var zip = Path.Combine(inst.Downloads, paket.Datei);
        // The download lands in a .part file, so an interrupted transfer never carries the package
        // name.
        var teil = zip + ".part";

        try
        {
            fortschritt?.Report(new UpdateFortschritt("Wird heruntergeladen…", 0d));
            await Netz(() => LadeAsync(paket, teil, fortschritt, ct), ct);

            fortschritt?.Report(new UpdateFortschritt("Wird geprüft…", null));
            // The && checks size first, so the SHA-256 is computed only when the length already
            // matches; hex case is ignored.
            var stimmt = await Task.Run(() =>
                new FileInfo(teil).Length == paket.Groesse &&
                Updates.Sha256(teil).Equals(paket.Sha256, StringComparison.OrdinalIgnoreCase), ct);
            if (!stimmt)
                throw new GeschaeftsregelException(
                    "Die heruntergeladene Datei ist beschädigt (Prüfsumme stimmt nicht). Bitte später noch einmal versuchen.");
            File.Move(teil, zip, overwrite: true);

            fortschritt?.Report(new UpdateFortschritt("Wird entpackt…", null));
            // Unpacking into a ".neu" folder and moving it afterwards means the version folder
            // appears only once it is complete; any leftover from an earlier attempt is removed
            // first.
            var neu = inst.Ordner(paket.Version) + ".neu";
            LoescheOrdner(neu);
            await Task.Run(() => Updatepaket.Entpacke(zip, paket.Version, neu), ct);

            var ziel = inst.Ordner(paket.Version);
            // An existing folder for the same version is replaced by the freshly unpacked one.
            LoescheOrdner(ziel);
            Directory.Move(neu, ziel);
        }
        catch (IOException ex)
        {
            // GeschaeftsregelException from the checks above passes through unchanged; only file
            // system errors are rewritten here.
            throw new GeschaeftsregelException("Das Update konnte nicht gespeichert werden: " + ex.Message);
        }
        catch (UnauthorizedAccessException)
        {
            throw new GeschaeftsregelException("Keine Schreibrechte im Programmordner „" + inst.Programme + "“.");
        }
        finally
        {
            // This also runs on success, because the package is no longer needed once it is
            // unpacked.
            TryDelete(teil);
            TryDelete(zip);
        }
    }

    /// <summary>
    /// Trägt die neue Version als aktuell ein – zur Probe, mit der bisherigen als
    /// Rückfall.
    /// </summary>
    public void Uebergeben(string version, string? sicherung, string? datenordner, bool fortsetzen)
    {
        var inst = Installation ?? throw new InvalidOperationException("Keine Installation.");
        // The executable of the target version must exist before the state may name it as current.
        if (!File.Exists(inst.Exe(version)))
            throw new GeschaeftsregelException("Version " + version + " ist nicht vollständig vorhanden.");

        // Vorher keeps the running version as the fallback. Sicherung, Daten and Fortsetzen stay
        // in the state until Abschliessen clears them after a successful start.
        new Programmstand
        {
            Aktuell = version,
            Vorher = Installiert,
            Probe = true,
            Sicherung = sicherung,
            Daten = datenordner,
            Fortsetzen = fortsetzen
        }.Schreiben(inst.StandPfad);
    }

    /// <summary>
    /// Der Starter, wenn eine andere vorhandene Version aktuell ist; sonst null.
    /// </summary>
    public string? Weiterleitung()
    {
        var inst = Installation;
        if (inst is null || !File.Exists(inst.Starter)) return null;

        var stand = Programmstand.Lesen(inst.StandPfad);
        // Forwarding happens only when the state names a different version and that version's
        // folder exists; otherwise the running version stays in charge.
        if (stand is null || stand.Aktuell == Installiert || !inst.IstVorhanden(stand.Aktuell))
            return null;
        return inst.Starter;
    }

    /// <summary>
    /// Die Version, die zurückgenommen wurde – nur einmal, danach ist der Eintrag gelöscht.
    /// </summary>
    public string? ZurueckgenommeneVersion()
    {
        var inst = Installation;
        if (inst is null) return null;
        var stand = Programmstand.Lesen(inst.StandPfad);
        if (stand is null) return null;

        var version = stand.Zurueckgenommen;
        // Only the version that is current may report the rollback, so an older copy still running
        // does not consume the entry.
        if (version is null || stand.Aktuell != Installiert) return null;

        // The entry is cleared before the check below, so even a value that IstVersion rejects is
        // dropped and never shown.
        stand.Zurueckgenommen = null;
        stand.Schreiben(inst.StandPfad);
        return Installation.IstVersion(version) ? version : null;
    }

    /// <summary>
    /// Schließt eine Probe ab, räumt alte Versionen weg und erneuert die Dateien
    /// im Hauptordner. Liefert den Abschluss, wenn diese Version gerade zur Probe lief.
    /// </summary>
    public UpdateAbschluss? Abschliessen(Action<string>? protokoll = null)
    {
        var inst = Installation;
        if (inst is null) return null;

        var stand = Programmstand.Lesen(inst.StandPfad);
        UpdateAbschluss? abschluss = null;
        // Without a state file, one is created naming the running version as current and not on
        // probation.
        if (stand is null)
        {
            stand = new Programmstand { Aktuell = Installiert };
            stand.Schreiben(inst.StandPfad);
        }
        else
        {
            // If another version is current, this process is not the one to finish up, and it
            // skips cleanup as well.
            if (stand.Aktuell != Installiert) return null;
            if (stand.Probe)
            {
                // Vorher can be null in a hand-written or old state, which yields an empty
                // previous version.
                abschluss = new UpdateAbschluss(stand.Vorher ?? "", stand.Fortsetzen);
                stand.Probe = false;
                stand.Fortsetzen = false;
                stand.Sicherung = null;
                stand.Daten = null;
                stand.Schreiben(inst.StandPfad);
            }
        }

        // Cleanup is driven by the state just written, so it runs both after a probation run and
        // after a normal start.
        foreach (var entfernt in inst.Aufraeumen(stand))
            protokoll?.Invoke(@"Entfernt: Programm\" + entfernt);

        try
        {
            // The starter is copied from the version folder's Starter subfolder; the older starter
            // name is refreshed only where it still exists.
            var starter = Path.Combine(inst.Ordner(Installiert), "Starter", "Josta.exe");
            ErneuereImHauptordner(starter, inst.Starter, true, protokoll);
            if (File.Exists(inst.StarterFrueher))
                ErneuereImHauptordner(starter, inst.StarterFrueher, true, protokoll);
            ErneuereImHauptordner(Path.Combine(inst.Ordner(Installiert), "LIESMICH.txt"),
                Path.Combine(inst.Wurzel, "LIESMICH.txt"), false, protokoll);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Failing to refresh the main folder is only logged, so the update itself still counts
            // as finished.
            protokoll?.Invoke("Hauptordner nicht aktualisiert: " + ex.Message);
        }

        return abschluss;
    }

    private static void ErneuereImHauptordner(string quelle, string ziel, bool ersetzbar, Action<string>? protokoll)
    {
        if (!File.Exists(quelle)) return;
        // Identical files are left alone, which avoids renaming a starter that may be running.
        if (File.Exists(ziel) && GleicherInhalt(quelle, ziel)) return;

        if (File.Exists(ziel))
        {
            if (ersetzbar)
            {
                // Eine laufende Datei lässt sich umbenennen, aber nicht überschreiben.
                var alt = ziel + ".alt";
                // File.Move throws when the target exists, so a .alt file left from an earlier
                // refresh is removed first.
                TryDelete(alt);
                File.Move(ziel, alt);
            }
            else
            {
                // Files that are not replaceable, such as the readme, are deleted and copied
                // fresh.
                File.Delete(ziel);
            }
        }
        File.Copy(quelle, ziel);
        protokoll?.Invoke("Erneuert: " + Path.GetFileName(ziel));
    }

    /// <summary>
    /// Lengths are compared first; only equal lengths lead to reading both files fully into memory
    /// for a byte comparison.
    /// </summary>
    private static bool GleicherInhalt(string a, string b) =>
        new FileInfo(a).Length == new FileInfo(b).Length &&
        File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));

    /// <summary>
    /// Each request identifies itself as Gewerbe with the running version and asks for an uncached
    /// answer.
    /// </summary>
    private HttpClient Client(TimeSpan timeout) => new(_handler(), disposeHandler: true)
    {
        Timeout = timeout,
        DefaultRequestHeaders =
        {
            UserAgent = { new ProductInfoHeaderValue("Gewerbe", Installiert) },
            CacheControl = new CacheControlHeaderValue { NoCache = true }
        }
    };

    private async Task<string> LeseVerzeichnisAsync(CancellationToken ct)
    {
        if (_quelle.IsFile)
        {
            var datei = Path.Combine(_quelle.LocalPath, VerzeichnisDatei);
            // A folder without version.json gets the same message as an HTTP 404.
            if (!File.Exists(datei))
                throw new GeschaeftsregelException("Auf dem Update-Server liegt noch keine Version.");
            return await File.ReadAllTextAsync(datei, ct);
        }

        using var http = Client(TimeSpan.FromSeconds(30));
        http.MaxResponseContentBufferSize = MaxVerzeichnisGroesse;
        using var antwort = await http.GetAsync(
            new Uri(_quelle, $"{VerzeichnisDatei}?t={DateTime.UtcNow.Ticks}"), ct);
        if (antwort.StatusCode == HttpStatusCode.NotFound)
            throw new GeschaeftsregelException("Auf dem Update-Server liegt noch keine Version.");
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadAsStringAsync(ct);
    }

    private async Task LadeAsync(
        UpdatePaket paket,
        string ziel,
        IProgress<UpdateFortschritt>? fortschritt,
        CancellationToken ct)
    {
        HttpClient? http = null;
        HttpResponseMessage? antwort = null;
        Stream quelle;
        if (_quelle.IsFile)
        {
            // For folder sources, a missing package raises FileNotFoundException, an IOException,
            // which VorbereitenAsync turns into its storage message.
            quelle = File.OpenRead(Path.Combine(_quelle.LocalPath, paket.Datei));
        }
        else
        {
            // No overall timeout applies, because large packages may take long; the stall timer
            // below limits waiting instead.
            http = Client(Timeout.InfiniteTimeSpan);
            try
            {
                // ResponseHeadersRead lets the body be streamed to disk rather than buffered in
                // memory.
                antwort = await http.GetAsync(new Uri(_quelle, paket.Datei),
                    HttpCompletionOption.ResponseHeadersRead, ct);
                if (antwort.StatusCode == HttpStatusCode.NotFound)
                    throw new GeschaeftsregelException("Das Paket „" + paket.Datei + "“ fehlt auf dem Update-Server.");
                antwort.EnsureSuccessStatusCode();
                quelle = await antwort.Content.ReadAsStreamAsync(ct);
            }
            catch
            {
                antwort?.Dispose();
                http.Dispose();
                throw;
            }
        }

        try
        {
            await using var datei = new FileStream(ziel, FileMode.Create, FileAccess.Write,
                FileShare.None, 81920, useAsync: true);
            var puffer = new byte[81920];
            long gelesen = 0;
            var zuletzt = -1;

            // Kommt eine Minute lang nichts an, gilt die Verbindung als stehengeblieben.
            using var stillstand = CancellationTokenSource.CreateLinkedTokenSource(ct);
            while (true)
            {
                // The timer restarts before every read, so only a 60-second gap without data
                // cancels. Netz reports that as an unresponsive server, because the caller's token
                // is not cancelled.
                stillstand.CancelAfter(TimeSpan.FromSeconds(60));
                int anzahl;
                try
                {
                    anzahl = await quelle.ReadAsync(puffer.AsMemory(), stillstand.Token);
                }
                catch (IOException ex) when (http is not null)
                {
                    throw new HttpRequestException(ex.Message, ex);
                }
                if (anzahl == 0) break;

                gelesen += anzahl;
                // Checking before writing stops a larger-than-announced stream as soon as it
                // passes the size from the directory.
                if (gelesen > paket.Groesse)
                    throw new GeschaeftsregelException(
                        "Die heruntergeladene Datei ist größer als angekündigt – das Update wird abgebrochen.");
                await datei.WriteAsync(puffer.AsMemory(0, anzahl), ct);

                // With Groesse 200,000,000 and 100,000,000 bytes read, prozent is 50 and the
                // report carries 0.5. Reports go out only when the whole percentage changes, so
                // there are at most about 101.
                var prozent = (int)(gelesen * 100 / paket.Groesse);
                if (prozent != zuletzt)
                {
                    zuletzt = prozent;
                    fortschritt?.Report(new UpdateFortschritt("Wird heruntergeladen…",
                        (double)gelesen / paket.Groesse));
                }
            }
        }
        finally
        {
            // The stream, response and client are disposed here because they were created outside
            // the try block.
            await quelle.DisposeAsync();
            antwort?.Dispose();
            http?.Dispose();
        }
    }

    /// <summary>Übersetzt Netzfehler in verständliche Meldungen.</summary>
    private static async Task<T> Netz<T>(Func<Task<T>> aktion, CancellationToken ct)
    {
        // Cancellation by the caller passes through unchanged; only timeouts, stalls and HTTP
        // errors are translated.
        try
        {
            return await aktion();
        }
        catch (HttpRequestException ex) when (ex.InnerException is AuthenticationException)
        {
            throw new GeschaeftsregelException(
                "Die Verbindung zum Update-Server ist nicht sicher (Zertifikat ungültig). Es wird nichts geladen.");
        }
        catch (HttpRequestException ex)
        {
            // A status code means the server answered with an error; without one, the connection
            // itself failed.
            throw new GeschaeftsregelException(ex.StatusCode is { } status
                ? $"Der Update-Server hat mit einem Fehler geantwortet ({(int)status}). Bitte später noch einmal versuchen."
                : "Der Update-Server ist nicht erreichbar. Bitte prüfen Sie die Internetverbindung und versuchen Sie es später noch einmal.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new GeschaeftsregelException("Der Update-Server antwortet nicht. Bitte später noch einmal versuchen.");
        }
    }

    private static async Task Netz(Func<Task> aktion, CancellationToken ct)
    {
        // Wraps the action in the generic version so both overloads share the same error mapping.
        await Netz<bool>(async () =>
        {
            await aktion();
            return true;
        }, ct);
    }

    private static void LoescheOrdner(string ordner)
    {
        if (!Directory.Exists(ordner)) return;
        // Attributes are reset, for example read-only ones, because Directory.Delete fails on
        // read-only files.
        foreach (var datei in Directory.GetFiles(ordner, "*", SearchOption.AllDirectories))
            File.SetAttributes(datei, FileAttributes.Normal);
        Directory.Delete(ordner, true);
    }

    private static void TryDelete(string pfad)
    {
        try
        {
            // Deletion is best effort; a locked or protected file is simply left behind.
            if (File.Exists(pfad)) File.Delete(pfad);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
