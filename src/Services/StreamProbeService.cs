/*
 * Tests a source from start to finish with its own temporary objects. Image sources are downloaded
 * and measured. Other sources first pass the HTTP preflight. A short-lived LibVLC instance then
 * plays the runtime URI and waits for either Playing or EncounteredError. After that it reads the
 * video size. Every outcome becomes a StreamProbeResult with the milliseconds elapsed since the
 * start, preflight included.
 */
using System.Diagnostics;
using DesktopStream.Models;
using LibVLCSharp.Shared;

namespace DesktopStream.Services;

/// <summary>
/// Prueba de conexión y reproducción independiente de la ventana principal.
/// Solo prepara una instancia temporal de VLC; no altera el estado activo.
/// </summary>
public static class StreamProbeService
{
    /// <summary>
    /// timeoutSeconds is divided among the stages: the image download is capped at 12 s and the
    /// preflight at 8 s, while the VLC wait is kept between 3 and 30 s. With the default 10, these
    /// come to 10, 8 and 10 seconds.
    /// </summary>
    public static async Task<StreamProbeResult> ProbeAsync(StreamSource stream, AppSettings settings, int timeoutSeconds = 10)
    {
        var sw = Stopwatch.StartNew();
        // Image sources skip both the preflight and VLC.
        if (stream.IsImageSource)
        {
            try
            {
                using var bitmap = await ImageFeedService.DownloadBitmapAsync(stream,
                    Math.Min(timeoutSeconds, 12), CancellationToken.None);
                return new StreamProbeResult
                {
                    Success = true,
                    Message = "Imagen LIVE accesible.",
                    Resolution = $"{bitmap.Width} × {bitmap.Height} · IMAGE",
                    Authentication = stream.UsesCredentials ? stream.AuthenticationSummary : "Sin autenticación",
                    ElapsedMs = (int)sw.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                return new StreamProbeResult
                {
                    Success = false,
                    Message = "Fuente IMAGE: " + ex.Message,
                    Authentication = stream.UsesCredentials ? stream.AuthenticationSummary : "Sin autenticación",
                    ElapsedMs = (int)sw.ElapsedMilliseconds
                };
            }
        }
        StreamPreflightResult preflight = await StreamPreflightService.CheckAsync(stream,
            Math.Min(timeoutSeconds, 8));
        // A failed preflight returns before any VLC object is created, and its message and label
        // are passed on unchanged.
        if (!preflight.Success)
        {
            return new StreamProbeResult
            {
                Success = false,
                Message = preflight.Message,
                Authentication = preflight.Authentication,
                ElapsedMs = (int)sw.ElapsedMilliseconds
            };
        }

        // LibVLC setup and playback run on a pool thread, away from the caller's thread.
        return await Task.Run(async () =>
        {
            try
            {
                // The using declarations dispose the player, the media and LibVLC on every return
                // path, which stops playback when the probe ends.
                using var libVlc = new LibVLC(
                    "--quiet",
                    "--no-video-title-show",
                    "--no-snapshot-preview");
                libVlc.SetUserAgent("Desktop Stream " + AppInfoService.Version, "Mozilla/5.0 (Windows NT 10.0; Win64; x64) DesktopStream/" + AppInfoService.Version);

                using var player = new MediaPlayer(libVlc);
                using var media = new Media(libVlc, CredentialService.BuildRuntimeUri(stream));
                ConfigureMedia(media, stream, settings);

                // RunContinuationsAsynchronously keeps the awaiting code off the VLC event thread.
                // Because TrySetResult is used, whichever event fires first decides the result,
                // and later events are ignored.
                var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                player.Playing += (_, _) => tcs.TrySetResult(true);
                player.EncounteredError += (_, _) => tcs.TrySetResult(false);

                // A false return from Play means playback could not even start, so no event will
                // come.
                if (!player.Play(media))
                {
                    return new StreamProbeResult
                    {
                        Success = false,
                        Message = "LibVLC no pudo iniciar la fuente.",
                        Authentication = preflight.Authentication,
                        ElapsedMs = (int)sw.ElapsedMilliseconds
                    };
                }

                // If the delay finishes first, the probe reports a timeout, and disposal then
                // stops the player.
                Task completed = await Task.WhenAny(
                    tcs.Task,
                    Task.Delay(TimeSpan.FromSeconds(Math.Clamp(timeoutSeconds, 3, 30))));
                if (completed != tcs.Task)
                {
                    return new StreamProbeResult
                    {
                        Success = false,
                        Message = "Tiempo de espera agotado.",
                        Authentication = preflight.Authentication,
                        ElapsedMs = (int)sw.ElapsedMilliseconds
                    };
                }

                if (!await tcs.Task)
                {
                    return new StreamProbeResult
                    {
                        Success = false,
                        Message = "El servidor respondió, pero VLC informó de un error de reproducción.",
                        Authentication = preflight.Authentication,
                        ElapsedMs = (int)sw.ElapsedMilliseconds
                    };
                }

                // After Playing, VLC may not have reported the frame size yet. The pause gives it
                // time, and a size that is still zero leads to the fallback message.
                await Task.Delay(650);
                uint width = 0, height = 0;
                // Index 0 asks for the size of the first video output.
                string? resolution = player.Size(0, ref width, ref height) && width > 0 && height > 0
                    ? $"{width} × {height}"
                    : "Vídeo iniciado · resolución aún no informada";

                return new StreamProbeResult
                {
                    Success = true,
                    Message = "Conexión correcta y vídeo iniciado.",
                    Resolution = resolution,
                    Authentication = preflight.Authentication,
                    ElapsedMs = (int)sw.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Errors from creating LibVLC, the media or the player end up here with their own
                // message.
                return new StreamProbeResult
                {
                    Success = false,
                    Message = ex.Message,
                    Authentication = preflight.Authentication,
                    ElapsedMs = (int)sw.ElapsedMilliseconds
                };
            }
        });
    }

    private static void ConfigureMedia(Media media, StreamSource stream, AppSettings settings)
    {
        // The media options are applied by VlcMediaConfigurator, based on the source and the
        // application settings.
        VlcMediaConfigurator.Configure(media, stream, settings);
    }
}
