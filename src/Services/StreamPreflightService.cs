/*
 * Checks an HTTP(S) source before it goes to VLC, and returns every outcome as a result instead of
 * throwing. Sources that are not HTTP pass through as a success. For the UserPassword and
 * HttpDigest modes, a first request without credentials reads which schemes the server offers in
 * WWW-Authenticate. A second request then sends the credentials and the configured headers, and
 * its status code is mapped to a message. For .m3u8 paths, the first body line must carry the HLS
 * signature.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using DesktopStream.Models;

namespace DesktopStream.Services;

/// <summary>
/// StatusCode stays null when no HTTP response was obtained. Authentication holds a readable label
/// for the method used.
/// </summary>
public sealed record StreamPreflightResult(
    bool Success,
    string Message,
    int? StatusCode = null,
    string Authentication = "");

/// <summary>
/// Comprobación liviana previa a VLC. Cubre autenticación HTTP Basic/Digest y las
/// cabeceras User-Agent y Referer configuradas para la fuente.
/// Para fuentes no HTTP(S), no se falsea el resultado: se permite continuar al motor VLC.
/// </summary>
public static class StreamPreflightService
{
    public static async Task<StreamPreflightResult> CheckAsync(StreamSource stream, int timeoutSeconds = 8)
    {
        // A relative or malformed URL fails at once, with no network access.
        if (!Uri.TryCreate(stream.Url, UriKind.Absolute, out Uri? uri))
            return new StreamPreflightResult(false, "URL no válida.");

        // Schemes such as rtsp return Success true with no status code, so the caller goes on to
        // VLC.
        if (uri.Scheme is not ("http" or "https"))
            return new StreamPreflightResult(true,
                "La fuente no es HTTP; se probará directamente con VLC.",
                Authentication: stream.AuthenticationSummary);

        // The timeout is limited to the range 3 to 20 seconds. For example, 1 becomes 3, 60
        // becomes 20, and the default 8 stays 8. It applies separately to each of the two
        // requests.
        TimeSpan timeout = TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 3, 20));
        // The password is decrypted only when the source uses credentials. Otherwise it stays
        // empty.
        string password = stream.UsesCredentials ? CredentialService.Unprotect(stream.ProtectedPassword) : string.Empty;

        try
        {
            // This check sits inside the try block so that the finally block still runs when it
            // returns early.
            if (stream.UsesCredentials
                && (string.IsNullOrWhiteSpace(stream.Username) || string.IsNullOrEmpty(password)))
                return new StreamPreflightResult(false,
                    "La autenticación está activada, pero falta usuario o contraseña.",
                    Authentication: stream.AuthenticationSummary);

            List<string> advertisedSchemes = [];
            // This probe request carries no credentials, so a protected server answers with its
            // challenge.
            if (stream.AuthenticationMode is StreamAuthenticationMode.UserPassword or StreamAuthenticationMode.HttpDigest)
            {
                (HttpStatusCode challengeStatus, advertisedSchemes) =
                    await GetAdvertisedAuthenticationAsync(uri, stream, timeout).ConfigureAwait(false);
                // Digest mode fails here only when the probe got a 401 that does not offer Digest.
                // For example, a 401 offering only Basic produces "Ofrece: Basic.". A 200 from the
                // probe lets the check continue.
                if (stream.AuthenticationMode == StreamAuthenticationMode.HttpDigest
                    && challengeStatus == HttpStatusCode.Unauthorized
                    && !advertisedSchemes.Contains("Digest", StringComparer.OrdinalIgnoreCase))
                {
                    string advertised = advertisedSchemes.Count == 0
                        ? "ningún esquema reconocible"
                        : string.Join(", ", advertisedSchemes);
                    return new StreamPreflightResult(false,
                        "El servidor no anuncia HTTP Digest. Ofrece: " + advertised + ".",
                        401, "HTTP Digest");
                }
            }

            // With PreAuthenticate false, the handler sends credentials only after the server
            // issues a challenge.
            using var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.All,
                PreAuthenticate = false
            };

            if (stream.AuthenticationMode is StreamAuthenticationMode.UserPassword or StreamAuthenticationMode.HttpDigest)
            {
                // NetworkCredential lets the handler answer whichever challenge the server sends.
                // HttpBasic mode does not use it and sets its header below instead.
                handler.Credentials = new NetworkCredential(stream.Username, password);
            }

            using var client = new HttpClient(handler) { Timeout = timeout };
            ConfigureClientHeaders(client, stream);

            if (stream.AuthenticationMode == StreamAuthenticationMode.HttpBasic)
            {
                // In Basic mode the header goes out on the first request, without waiting for a
                // 401.
                ApplyBasicAuthorization(client.DefaultRequestHeaders, stream.Username, password);
            }

            using HttpResponseMessage response = await client
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);

            // Both GETs use ResponseHeadersRead, so they return once headers arrive and never
            // download a live body in full.
            string authentication = DescribeAuthentication(stream, response, advertisedSchemes);

            // A 401 after credentials were sent lists the schemes from this final response, so the
            // user can compare them with the chosen mode.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                List<string> schemes = GetAuthenticationSchemes(response.Headers.WwwAuthenticate);
                string advertised = schemes.Count > 0
                    ? " El servidor anuncia: " + string.Join(", ", schemes) + "."
                    : string.Empty;

                return new StreamPreflightResult(false,
                    "HTTP 401 · credenciales rechazadas o método de autenticación incorrecto." + advertised,
                    401,
                    authentication);
            }

            if (response.StatusCode == HttpStatusCode.Forbidden)
                return new StreamPreflightResult(false,
                    "HTTP 403 · el servidor ha rechazado el acceso a esta fuente.",
                    403,
                    authentication);

            // Any other non-success status, for example 404, becomes a message such as "HTTP 404
            // Not Found".
            if (!response.IsSuccessStatusCode)
                return new StreamPreflightResult(false,
                    $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}",
                    (int)response.StatusCode,
                    authentication);

            // Only the path is checked, so a query string after .m3u8 does not affect the match.
            if (uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase))
            {
                await using Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var reader = new StreamReader(body);
                string? firstLine = await reader.ReadLineAsync().ConfigureAwait(false);
                // Leading whitespace is tolerated. An empty body yields null and counts as an
                // invalid playlist.
                if (firstLine is null || !firstLine.TrimStart().StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
                    return new StreamPreflightResult(false,
                        "El servidor respondió, pero no devolvió una playlist HLS válida.",
                        (int)response.StatusCode,
                        authentication);

                return new StreamPreflightResult(true,
                    stream.UsesCredentials
                        ? "Playlist HLS accesible · " + authentication + "."
                        : "Playlist HLS accesible.",
                    (int)response.StatusCode,
                    authentication);
            }

            return new StreamPreflightResult(true,
                stream.UsesCredentials
                    ? $"HTTP {(int)response.StatusCode} accesible · {authentication}."
                    : $"HTTP {(int)response.StatusCode} accesible.",
                (int)response.StatusCode,
                authentication);
        }
        catch (TaskCanceledException)
        {
            // A timeout of the HttpClient reaches this handler as a TaskCanceledException. In this
            // case no status code is reported.
            return new StreamPreflightResult(false, "Tiempo de espera HTTP agotado.",
                Authentication: stream.AuthenticationSummary);
        }
        catch (HttpRequestException ex)
        {
            return new StreamPreflightResult(false, "Conexión HTTP: " + ex.Message,
                Authentication: stream.AuthenticationSummary);
        }
        catch (Exception ex)
        {
            return new StreamPreflightResult(false, "Preflight HTTP: " + ex.Message,
                Authentication: stream.AuthenticationSummary);
        }
        finally
        {
            password = string.Empty;
        }
    }

    /// <summary>
    /// Both requests use this method, so the probe and the real request carry the same User-Agent
    /// and Referer. A referrer that is not an absolute URI is skipped.
    /// </summary>
    private static void ConfigureClientHeaders(HttpClient client, StreamSource stream)
    {
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) DesktopStream/" + AppInfoService.Version);
        if (!string.IsNullOrWhiteSpace(stream.HttpReferrer)
            && Uri.TryCreate(stream.HttpReferrer, UriKind.Absolute, out Uri? referrer))
            client.DefaultRequestHeaders.Referrer = referrer;
    }

    /// <summary>
    /// Builds the standard Basic value: Base64 of the UTF-8 bytes of "user:password". For example,
    /// "a:b" gives "YTpi". The byte buffer is zeroed once it has been encoded.
    /// </summary>
    private static void ApplyBasicAuthorization(HttpRequestHeaders headers, string username, string password)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(username + ":" + password);
        try
        {
            headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(bytes));
        }
        finally
        {
            Array.Clear(bytes);
        }
    }

    /// <summary>
    /// Explicit modes name themselves. Any other mode prefers the schemes seen by the probe, then
    /// those in the final response, and otherwise uses a generic label. For example, a probe that
    /// saw Basic and Digest gives "Auto (Basic/Digest)".
    /// </summary>
    private static string DescribeAuthentication(StreamSource stream,
        HttpResponseMessage response,
        IReadOnlyCollection<string> advertisedSchemes)
    {
        if (!stream.UsesCredentials) return "Sin autenticación";

        return stream.AuthenticationMode switch
        {
            StreamAuthenticationMode.HttpBasic => "HTTP Basic",
            StreamAuthenticationMode.HttpDigest => "HTTP Digest",
            _ => advertisedSchemes.Count > 0
                ? "Auto (" + string.Join("/", advertisedSchemes) + ")"
                : GetAuthenticationSchemes(response.Headers.WwwAuthenticate) is { Count: > 0 } schemes
                    ? "Auto (" + string.Join("/", schemes) + ")"
                    : "Usuario/contraseña · Auto"
        };
    }

    /// <summary>
    /// There is no try block here, so network errors reach the catch blocks of CheckAsync.
    /// </summary>
    private static async Task<(HttpStatusCode StatusCode, List<string> Schemes)> GetAdvertisedAuthenticationAsync(
        Uri uri,
        StreamSource stream,
        TimeSpan timeout)
    {
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All
        };
        using var client = new HttpClient(handler) { Timeout = timeout };
        ConfigureClientHeaders(client, stream);
        using HttpResponseMessage response = await client
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);

        return (response.StatusCode, GetAuthenticationSchemes(response.Headers.WwwAuthenticate));
    }

    /// <summary>
    /// Trims the scheme names, drops blank ones and removes duplicates regardless of case, keeping
    /// the first spelling in order. For example, Digest, digest, Basic becomes Digest, Basic.
    /// </summary>
    private static List<string> GetAuthenticationSchemes(HttpHeaderValueCollection<AuthenticationHeaderValue> values)
    {
        return values
            .Select(x => x.Scheme?.Trim() ?? string.Empty)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
