/*
 * Describes one playable source as stored in settings: address, catalog labels, playback tuning
 * and optional credentials. JsonIgnore properties are computed on read from the stored ones and
 * are left out of serialized output. IsImageSource and IsLikelyLiveStream classify a source from
 * keywords in SourceType and from the URL's scheme or path. AmbientGlyph and AmbientLocation turn
 * names and URLs into short display text. Clone copies all stored fields including Id and the
 * password, and CloneWithoutCredentials then blanks the user name, password and authentication
 * mode.
 */
using System;
using System.IO;
using System.Text.Json.Serialization;

namespace DesktopStream.Models;

/// <summary>
/// AppSettings.PreferredVideoQuality uses this enum and defaults to AutoMonitor.
/// </summary>
public enum VideoQualityMode
{
    AutoMonitor,
    BestAvailable,
    FullHd1080,
    Hd720,
    Sd576,
    Qhd1440,
    Uhd4K2160,
    EightK4320
}

public sealed class StreamSource
{
    /// <summary>
    /// Defaults to a fresh GUID, while built-in sources use "embedded:"-prefixed keys. Clone keeps
    /// the Id, so a copy refers to the same source.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Nuevo stream";
    public string Url { get; set; } = "";
    public string Group { get; set; } = "General";
    public string Collection { get; set; } = "";
    public string Country { get; set; } = "";
    public string Region { get; set; } = "";
    public string Category { get; set; } = "";
    public string Provider { get; set; } = "";
    public string ProviderPageUrl { get; set; } = "";
    public string SourceType { get; set; } = "HLS";
    public string ExpectedResolution { get; set; } = "";
    public string Notes { get; set; } = "";
    public bool Favorite { get; set; } = false;

    public int DurationSeconds { get; set; } = 120;
    public bool Enabled { get; set; } = true;
    public bool RtspOverTcp { get; set; } = true;
    /// <summary>
    /// Defaults to 0; PublicCameraEntry.ToStreamSource fills it from the catalog entry's own
    /// NetworkCachingMs.
    /// </summary>
    public int NetworkCachingMsOverride { get; set; } = 0;
    public bool ForceMute { get; set; } = false;
    public bool LowLatency { get; set; } = false;
    public bool LoopIfFinite { get; set; } = false;
    public string HttpReferrer { get; set; } = "";

    public StreamAuthenticationMode AuthenticationMode { get; set; } = StreamAuthenticationMode.None;
    public string Username { get; set; } = "";
    /// <summary>
    /// HasStoredPassword only checks that this field is not blank; Clone copies it as is, and
    /// CloneWithoutCredentials clears it.
    /// </summary>
    public string ProtectedPassword { get; set; } = "";
    public bool IsPublicCatalogSource { get; set; }

    [JsonIgnore]
    public bool IsImageSource =>
        (SourceType ?? "").Contains("IMAGE", StringComparison.OrdinalIgnoreCase) ||
        (SourceType ?? "").Contains("JPEG", StringComparison.OrdinalIgnoreCase) ||
        (SourceType ?? "").Contains("SNAPSHOT", StringComparison.OrdinalIgnoreCase) ||
        Uri.TryCreate(Url, UriKind.Absolute, out var imageUri) &&
        (imageUri.AbsolutePath.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
         imageUri.AbsolutePath.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
         imageUri.AbsolutePath.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ||
         imageUri.AbsolutePath.EndsWith(".webp", StringComparison.OrdinalIgnoreCase));

    [JsonIgnore]
    public string FavoriteMark => Favorite ? "★" : "";

    public int RefreshSeconds { get; set; } = 60;
    public double PlaybackRate { get; set; } = 1.0;

    [JsonIgnore]
    public string PlaybackRateLabel => $"{PlaybackRate:0.##}×";

    [JsonIgnore]
    public bool IsLikelyLiveStream
    {
        get
        {
            if (IsImageSource) return true;
            if (LoopIfFinite) return false;

            var type = SourceType ?? "";
            if (type.Contains("RTSP", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("HLS", StringComparison.OrdinalIgnoreCase) ||
                type.Contains("LIVE", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (Uri.TryCreate(Url, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase)) return true;
                if (uri.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)) return true;
            }

            return false;
        }
    }

    [JsonIgnore]
    public string AmbientGlyph
    {
        get
        {
            var text = $"{Category} {Collection} {Name}";
            if (text.Contains("espacio", StringComparison.OrdinalIgnoreCase) || text.Contains("estrella", StringComparison.OrdinalIgnoreCase)) return "✨";
            if (text.Contains("aurora", StringComparison.OrdinalIgnoreCase)) return "🌌";
            if (text.Contains("cascada", StringComparison.OrdinalIgnoreCase) || text.Contains("waterfall", StringComparison.OrdinalIgnoreCase)) return "💧";
            if (text.Contains("playa", StringComparison.OrdinalIgnoreCase) || text.Contains("ola", StringComparison.OrdinalIgnoreCase) || text.Contains("océano", StringComparison.OrdinalIgnoreCase) || text.Contains("oceano", StringComparison.OrdinalIgnoreCase) || text.Contains("mar", StringComparison.OrdinalIgnoreCase)) return "🌊";
            if (text.Contains("acuario", StringComparison.OrdinalIgnoreCase) || text.Contains("medusa", StringComparison.OrdinalIgnoreCase) || text.Contains("jelly", StringComparison.OrdinalIgnoreCase)) return "🪼";
            if (text.Contains("montaña", StringComparison.OrdinalIgnoreCase) || text.Contains("mountain", StringComparison.OrdinalIgnoreCase) || text.Contains("alpes", StringComparison.OrdinalIgnoreCase)) return "🏔️";
            if (text.Contains("naturaleza", StringComparison.OrdinalIgnoreCase) || text.Contains("bosque", StringComparison.OrdinalIgnoreCase)) return "🌿";
            if (text.Contains("ciudad", StringComparison.OrdinalIgnoreCase) || text.Contains("turismo", StringComparison.OrdinalIgnoreCase)) return "🌃";
            return Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? "🎞" : "✦";
        }
    }

    [JsonIgnore]
    public string AmbientLocation
    {
        get
        {
            if (Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                try { return Path.GetFileName(new Uri(Url).LocalPath); }
                catch { return "Archivo local"; }
            }
            return Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? uri.Host : Url;
        }
    }

    [JsonIgnore]
    public bool HasStoredPassword => !string.IsNullOrWhiteSpace(ProtectedPassword);

    [JsonIgnore]
    public bool UsesCredentials => AuthenticationMode != StreamAuthenticationMode.None;

    [JsonIgnore]
    public string AuthenticationSummary
    {
        get
        {
            if (!UsesCredentials) return "Sin autenticación";
            var protocol = AuthenticationMode switch
            {
                StreamAuthenticationMode.HttpBasic => "HTTP Basic",
                StreamAuthenticationMode.HttpDigest => "HTTP Digest",
                _ => "Usuario / contraseña · Auto"
            };
            return protocol + " · " + (HasStoredPassword ? "guardada" : "sin contraseña");
        }
    }

    /// <summary>
    /// Every stored property is listed by hand, so a newly added one must be copied here too or the
    /// copy gets its default. Derived JsonIgnore properties need no copying.
    /// </summary>
    public StreamSource Clone()
    {
        return new StreamSource
        {
            Id = Id,
            Name = Name,
            Url = Url,
            Group = Group,
            Collection = Collection,
            Country = Country,
            Region = Region,
            Category = Category,
            Provider = Provider,
            ProviderPageUrl = ProviderPageUrl,
            SourceType = SourceType,
            ExpectedResolution = ExpectedResolution,
            Notes = Notes,
            Favorite = Favorite,
            DurationSeconds = DurationSeconds,
            Enabled = Enabled,
            RtspOverTcp = RtspOverTcp,
            NetworkCachingMsOverride = NetworkCachingMsOverride,
            ForceMute = ForceMute,
            LowLatency = LowLatency,
            LoopIfFinite = LoopIfFinite,
            HttpReferrer = HttpReferrer,
            AuthenticationMode = AuthenticationMode,
            Username = Username,
            ProtectedPassword = ProtectedPassword,
            IsPublicCatalogSource = IsPublicCatalogSource,
            RefreshSeconds = RefreshSeconds,
            PlaybackRate = PlaybackRate
        };
    }

    /// <summary>
    /// Id and every other field stay the same; only the user name, the password and the mode are
    /// reset, so UsesCredentials is false on the result.
    /// </summary>
    public StreamSource CloneWithoutCredentials()
    {
        var clone = Clone();
        clone.Username = "";
        clone.ProtectedPassword = "";
        clone.AuthenticationMode = StreamAuthenticationMode.None;
        return clone;
    }

    public override string ToString() => Name;
}
