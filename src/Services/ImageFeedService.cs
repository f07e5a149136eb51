/*
 * Downloads one still image from an HTTP or HTTPS source per call and returns it as a decoded
 * Bitmap. Anonymous and Basic-mode requests go through one shared long-lived HttpClient, while
 * other credentialed modes get a per-call client whose handler holds a NetworkCredential and is
 * disposed when the call ends. Each request carries a timestamp query parameter and no-cache
 * headers so caches hand back the newest frame. The timeout is applied through a linked
 * cancellation token, not the client's Timeout, and the response's status, content type and size
 * are checked before decoding.
 */
using System.Drawing;
using System.Net;
using DesktopStream.Models;

namespace DesktopStream.Services;

public static class ImageFeedService
{
    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        HttpClient client = new(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All
        });
        client.Timeout = Timeout.InfiniteTimeSpan; // latest-frame timeout supplied per request
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) DesktopStream/" + AppInfoService.Version);
        return client;
    }

    /// <summary>
    /// Builds a throwaway client whose handler answers server authentication challenges with the
    /// stream's username and password; with PreAuthenticate off, credentials are sent only in reply
    /// to a challenge, and the caller disposes the client.
    /// </summary>
    private static HttpClient CreateAuthenticatedClient(StreamSource stream, string password)
    {
        HttpClient client = new(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
            PreAuthenticate = false,
            Credentials = new NetworkCredential(stream.Username, password)
        });
        client.Timeout = Timeout.InfiniteTimeSpan; // latest-frame timeout supplied per request
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) DesktopStream/" + AppInfoService.Version);
        return client;
    }

    /// <summary>
    /// Adds a "_ds" parameter holding the current Unix time in milliseconds and keeps any existing
    /// query, so "snap.jpg?res=hd" becomes "snap.jpg?res=hd&amp;_ds=&lt;milliseconds&gt;" and
    /// "snap.jpg" becomes "snap.jpg?_ds=&lt;milliseconds&gt;".
    /// </summary>
    private static Uri BuildFreshImageUri(Uri uri)
    {
        UriBuilder builder = new(uri);
        // The Query getter includes the leading '?', which is stripped so the rebuilt query does
        // not carry it twice.
        string existing = builder.Query.TrimStart('?');
        string freshness = "_ds=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        builder.Query = string.IsNullOrWhiteSpace(existing) ? freshness : existing + "&" + freshness;
        return builder.Uri;
    }

    /// <summary>
    /// Cancellation by the caller or by the clamped timeout surfaces as an
    /// OperationCanceledException; HTTP and content checks throw InvalidOperationException or
    /// HttpRequestException.
    /// </summary>
    public static async Task<Bitmap> DownloadBitmapAsync(StreamSource stream, int timeoutSeconds, CancellationToken cancellationToken)
    {
        // Relative URLs and schemes such as file or ftp are rejected before any network work.
        if (!Uri.TryCreate(stream.Url, UriKind.Absolute, out Uri? uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("La fuente IMAGE debe usar una URL http:// o https://.");
        }

        uri = BuildFreshImageUri(uri);
        using HttpRequestMessage request = new(HttpMethod.Get, uri);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
            MaxAge = TimeSpan.Zero
        };
        request.Headers.Pragma.ParseAdd("no-cache");
        if (!string.IsNullOrWhiteSpace(stream.HttpReferrer) && Uri.TryCreate(stream.HttpReferrer, UriKind.Absolute, out Uri? referrer))
        {
            request.Headers.Referrer = referrer;
        }

        // The password is decrypted only when credentials are in use; otherwise it stays empty.
        string password = stream.UsesCredentials ? CredentialService.Unprotect(stream.ProtectedPassword) : "";
        HttpClient? authenticatedClient = null;
        try
        {
            // This check sits inside the try so the finally block still runs.
            if (stream.UsesCredentials && (string.IsNullOrWhiteSpace(stream.Username) || string.IsNullOrEmpty(password)))
            {
                throw new InvalidOperationException("La autenticación está activada, pero falta usuario o contraseña.");
            }

            HttpClient selectedClient;
            if (stream.AuthenticationMode == StreamAuthenticationMode.HttpBasic)
            {
                byte[] credentialBytes = System.Text.Encoding.UTF8.GetBytes(stream.Username + ":" + password);
                try
                {
                    request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                        "Basic",
                        Convert.ToBase64String(credentialBytes));
                }
                finally
                {
                    // Only the byte copy is wiped; the Base64 string stored in the header is not.
                    Array.Clear(credentialBytes, 0, credentialBytes.Length);
                }

                // Basic mode needs no special handler, because the header travels with this
                // request on the shared client.
                selectedClient = Client;
            }
            else if (stream.UsesCredentials)
            {
                authenticatedClient = CreateAuthenticatedClient(stream, password);
                selectedClient = authenticatedClient;
            }
            else
            {
                selectedClient = Client;
            }

            using CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Clamped to 3–30 seconds, so 1 becomes 3 and 60 becomes 30; the same linked token
            // also bounds the body read below.
            timeoutSource.CancelAfter(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 3, 30)));
            using HttpResponseMessage response = await selectedClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeoutSource.Token).ConfigureAwait(false);
            // 401 and 403 get specific messages; any other non-success status is left to
            // EnsureSuccessStatusCode.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new InvalidOperationException("HTTP 401 · credenciales rechazadas o método de autenticación incorrecto.");
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new InvalidOperationException("HTTP 403 · acceso denegado por el servidor.");
            }
            response.EnsureSuccessStatusCode();

            string mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            if (!string.IsNullOrWhiteSpace(mediaType) && !mediaType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) && mediaType != "application/octet-stream")
            {
                throw new InvalidOperationException("La fuente respondió como " + mediaType + ", no como imagen.");
            }

            byte[] bytes = await response.Content.ReadAsByteArrayAsync(timeoutSource.Token).ConfigureAwait(false);
            // Bodies under 64 bytes are treated as empty rather than handed to the decoder.
            if (bytes.Length < 64)
            {
                throw new InvalidOperationException("La imagen recibida está vacía o es demasiado pequeña.");
            }

            using MemoryStream memory = new(bytes, false);
            using Image decoded = Image.FromStream(memory, true, true);
            // Copying into a new Bitmap detaches the result from the MemoryStream, which GDI+
            // needs open for the decoded Image's lifetime, so both can be disposed here.
            return new Bitmap(decoded);
        }
        finally
        {
            password = string.Empty;
            // Only the per-call client is disposed; the shared one lives for the process.
            authenticatedClient?.Dispose();
        }
    }
}
