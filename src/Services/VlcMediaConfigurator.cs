using DesktopStream.Models;
using LibVLCSharp.Shared;

namespace DesktopStream.Services;

/// <summary>
/// Turns a source's and the settings' playback fields into LibVLC media options, so the probe and
/// the desktop player open a source alike.
/// </summary>
public static class VlcMediaConfigurator
{
    public static void Configure(Media media, StreamSource stream, AppSettings settings)
    {
        int caching = stream.NetworkCachingMsOverride > 0 ? stream.NetworkCachingMsOverride : settings.NetworkCachingMs;
        media.AddOption($":network-caching={Math.Clamp(caching, 300, 10000)}");
        if (stream.RtspOverTcp) media.AddOption(":rtsp-tcp");
        if (!string.IsNullOrWhiteSpace(stream.HttpReferrer)) media.AddOption(":http-referrer=" + stream.HttpReferrer.Trim());
        if (stream.LowLatency)
        {
            media.AddOption(":clock-jitter=0");
            media.AddOption(":clock-synchro=0");
        }
        if (stream.ForceMute) media.AddOption(":no-audio");

        // Adaptive (HLS/DASH) streams pick the variant closest to this height; AutoMonitor and
        // BestAvailable leave the choice to LibVLC.
        int preferredHeight = settings.PreferredVideoQuality switch
        {
            VideoQualityMode.EightK4320 => 4320,
            VideoQualityMode.Uhd4K2160 => 2160,
            VideoQualityMode.Qhd1440 => 1440,
            VideoQualityMode.FullHd1080 => 1080,
            VideoQualityMode.Hd720 => 720,
            VideoQualityMode.Sd576 => 576,
            _ => -1
        };
        media.AddOption($":preferred-resolution={preferredHeight}");

        // Only a source marked to loop repeats; FastRestart lets it end, so AppController replays it
        // on EndReached.
        if (stream.LoopIfFinite && !stream.IsLikelyLiveStream && settings.LoopTransitionMode != LoopTransitionMode.FastRestart)
        {
            media.AddOption(":input-repeat=65535");
            if (settings.LoopTransitionMode == LoopTransitionMode.UltraSmoothLoop)
                media.AddOption(":file-caching=3000");
        }
    }
}
