using System.Net;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream.Tests;

public sealed class NetworkTests : IDisposable
{
    private readonly LoopbackServer _server = new(Serve);

    private static void Serve(HttpListenerContext c)
    {
        switch (c.Request.Url!.AbsolutePath)
        {
            case "/live.m3u8": LoopbackServer.Reply(c, 200, "application/vnd.apple.mpegurl", "#EXTM3U\n#EXT-X-VERSION:3\n"); break;
            case "/page.m3u8": LoopbackServer.Reply(c, 200, "text/html", "<html><body>Cámara fuera de servicio</body></html>"); break;
            case "/clip.webm": ServeVideo(c); break;
            case "/locked":
                c.Response.AddHeader("WWW-Authenticate", "Basic realm=\"cam\"");
                c.Response.AppendHeader("WWW-Authenticate", "Digest realm=\"cam\", nonce=\"4f1c\"");
                LoopbackServer.Reply(c, 401, "text/plain", "no");
                break;
            case "/forbidden": LoopbackServer.Reply(c, 403, "text/plain", "no"); break;
            case "/page.jpg": LoopbackServer.Reply(c, 200, "text/html", "<html><body>" + new string('x', 200) + "</body></html>"); break;
            default: LoopbackServer.Reply(c, 404, "text/plain", "no"); break;
        }
    }

    /// <summary>
    /// VLC's WebM reader seeks with "Range: bytes=N-", so the video is served in parts.
    /// </summary>
    private static void ServeVideo(HttpListenerContext c)
    {
        byte[] video = File.ReadAllBytes(TestEnvironment.DataFile("clip.webm"));
        int from = int.TryParse(c.Request.Headers["Range"]?.Replace("bytes=", "").TrimEnd('-'), out int start) ? start : 0;
        c.Response.AddHeader("Accept-Ranges", "bytes");
        if (from > 0) c.Response.AddHeader("Content-Range", $"bytes {from}-{video.Length - 1}/{video.Length}");
        LoopbackServer.Reply(c, from > 0 ? 206 : 200, "video/webm", video[from..]);
    }

    private StreamSource Source(string path) => new() { Name = path, Url = _server.Root + path };

    [Fact]
    public async Task PreflightAcceptsAPlaylist()
    {
        StreamPreflightResult result = await StreamPreflightService.CheckAsync(Source("live.m3u8"));

        Assert.True(result.Success, result.Message);
        Assert.Equal(200, result.StatusCode);
    }

    [Theory]
    [InlineData("locked", 401, "El servidor anuncia: Basic, Digest.")]
    [InlineData("forbidden", 403, "HTTP 403")]
    [InlineData("page.m3u8", 200, "no devolvió una playlist HLS válida")]
    public async Task PreflightRefuses(string path, int status, string message)
    {
        StreamPreflightResult result = await StreamPreflightService.CheckAsync(Source(path));

        Assert.False(result.Success);
        Assert.Equal(status, result.StatusCode);
        Assert.Contains(message, result.Message);
    }

    /// <summary>
    /// The stored password is DPAPI-protected, which reads as empty off Windows, so a credentialed
    /// source stops here at the missing password before any request.
    /// </summary>
    [Fact]
    public async Task PreflightWithoutAReadablePasswordSendsNothing()
    {
        StreamSource source = Source("locked");
        source.AuthenticationMode = StreamAuthenticationMode.HttpDigest;
        source.Username = "vecino";
        source.ProtectedPassword = "Q2lmcmFkbw==";

        StreamPreflightResult result = await StreamPreflightService.CheckAsync(source);

        Assert.False(result.Success);
        Assert.Contains("falta usuario o contraseña", result.Message);
        Assert.Equal(0, _server.Requests);
    }

    [Theory]
    [InlineData("locked", "HTTP 401")]
    [InlineData("forbidden", "HTTP 403")]
    [InlineData("page.jpg", "text/html, no como imagen")]
    public async Task ImageFeedRefuses(string path, string message)
    {
        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => ImageFeedService.DownloadBitmapAsync(Source(path), 5, CancellationToken.None));

        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task ProbePlaysAVideoAndReportsItsSize()
    {
        LibVLCSharp.Shared.Core.Initialize();

        StreamSource video = Source("clip.webm");
        video.SourceType = "WEBM · vídeo";
        video.LoopIfFinite = true;

        StreamProbeResult result = await StreamProbeService.ProbeAsync(video, new AppSettings());

        Assert.True(result.Success, result.Message);
        Assert.Equal("160 × 120", result.Resolution);
    }

    [Fact]
    public async Task ProbeStopsAtThePreflight()
    {
        StreamProbeResult result = await StreamProbeService.ProbeAsync(Source("missing"), new AppSettings());

        Assert.False(result.Success);
        Assert.StartsWith("HTTP 404", result.Message);
    }

    public void Dispose() => _server.Dispose();
}
