/*
 * Posts a licence code and a data-set identifier as JSON to a licence server and returns the
 * parsed reply. Transport, status, parse and timeout failures become a GeschaeftsregelException
 * with a message for the user. The constructor fixes the address and accepts HTTPS, or plain HTTP
 * only to a loopback host. Each call builds a fresh HttpClient from the handler factory, so a test
 * can pass in its own handler. Cancellation requested by the caller passes through unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gewerbe.Core.Allgemein;

namespace Gewerbe.Data.Infrastruktur;

/// <summary>Die Antwort des Lizenzservers.</summary>
public sealed record FolgecodeAntwort(
    string Status,
    string? Code = null,
    DateOnly? GueltigBis = null,
    DateOnly? BezahltBis = null,
    DateOnly? GekuendigtZum = null,
    bool ZahlungOffen = false);

/// <summary>
/// Der Folgecode-Abruf beim Lizenzserver: der Aufruf der Gegenstelle über HTTPS, die Datenformen und eine
/// verständliche Meldung für jeden Fehlerfall, damit der Abruf nie stumm verstreicht.
/// </summary>
public sealed class Lizenzabruf
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, so a JSON "status" fills
    /// Status and the request body keeps lowercase keys.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Uri _adresse;
    private readonly string _version;
    private readonly Func<HttpMessageHandler> _handler;

    public Lizenzabruf(string adresse, string version, Func<HttpMessageHandler>? handler = null)
    {
        var uri = new Uri(adresse, UriKind.Absolute);
        // Plain HTTP to a loopback host passes this check. Plain HTTP to any other host throws
        // ArgumentException before any request is made.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            throw new ArgumentException("Der Lizenzserver nur über HTTPS.", nameof(adresse));
        _adresse = uri;
        _version = version;
        // The factory runs once per call and the client disposes the handler, so a supplied
        // factory must hand out a new handler every time. The 15-second connect limit sits inside
        // the 30-second overall timeout.
        _handler = handler ?? (() => new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(15) });
    }

    /// <summary>
    /// Fragt zum Lizenzcode und Datenbestand den Folgecode ab. Alte Lizenzen bringen nur Code und Gültigkeit
    /// mit – der Rest bleibt <see langword="null"/>.
    /// </summary>
    public async Task<FolgecodeAntwort> AbrufenAsync(string code, string datenbestand, CancellationToken ct = default)
    {
        try
        {
            using var http = new HttpClient(_handler(), disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };
            // This caps the buffered reply at 64 KiB. A larger reply makes the request fail
            // instead of being read.
            http.MaxResponseContentBufferSize = 64 * 1024;
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("Gewerbe", _version));
            using var antwort = await http.PostAsJsonAsync(_adresse, new { code, datenbestand }, Json, ct);
            // 429 is tested before EnsureSuccessStatusCode so that it gets its own wait-and-retry
            // message instead of the generic status message.
            if (antwort.StatusCode == HttpStatusCode.TooManyRequests)
                throw new GeschaeftsregelException("Es gab gerade zu viele Abrufe. Bitte versuchen Sie es in einigen Minuten noch einmal.");
            // Der ungültige Lizenzcode kommt als HTTP 400 mit einer erklärten Antwort.
            if (antwort.StatusCode != HttpStatusCode.BadRequest)
                antwort.EnsureSuccessStatusCode();
            // Both a success body and a 400 body are parsed into FolgecodeAntwort, so the caller
            // must tell them apart by Status. A null reply or an empty Status counts as
            // unexpected.
            var json = await antwort.Content.ReadFromJsonAsync<FolgecodeAntwort>(Json, ct);
            if (json is null || string.IsNullOrEmpty(json.Status))
                throw Unerwartet();
            return json;
        }
        catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException)
        {
            // A certificate failure arrives as an HttpRequestException that wraps an
            // AuthenticationException. The filter catches it here, before the general
            // HttpRequestException handler below.
            throw new GeschaeftsregelException("Die Verbindung zum Lizenzserver ist nicht sicher (Zertifikat ungültig). Es wird nichts abgerufen.");
        }
        catch (HttpRequestException e)
        {
            // StatusCode is set only when EnsureSuccessStatusCode rejected a reply; for example,
            // 503 yields "(503)". If it is null, no reply arrived, so the message points to the
            // connection.
            throw new GeschaeftsregelException(e.StatusCode is { } status
                ? $"Der Lizenzserver hat mit einem Fehler geantwortet ({(int)status}). Bitte später noch einmal versuchen."
                : "Der Lizenzserver ist nicht erreichbar. Bitte prüfen Sie die Internetverbindung und versuchen Sie es später noch einmal.");
        }
        catch (JsonException)
        {
            // Malformed JSON gets the same message as a reply without a Status.
            throw Unerwartet();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The HttpClient timeout surfaces as OperationCanceledException while ct is still
            // uncancelled. The filter keeps that case apart from the caller's own cancellation,
            // which is rethrown as is.
            throw new GeschaeftsregelException("Der Lizenzserver antwortet nicht. Bitte später noch einmal versuchen.");
        }
    }

    private static GeschaeftsregelException Unerwartet()
        => new("Der Lizenzserver hat unerwartet geantwortet. Bitte später noch einmal versuchen.");
}
