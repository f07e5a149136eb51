/*
 * Describes one public camera in a browsable catalog and derives display text for it: playback
 * state, quality stars, resolution, feed type and the address to show. Several labels go through
 * LocalizationService.T or Format before display. IsAvailableNow and CanPlayDirectly split entries
 * between playable feeds and web-only ones. ToStreamSource turns an entry into a StreamSource the
 * user can keep, copying its location, provider and tuning fields.
 */
using System;
using DesktopStream.Services;

namespace DesktopStream.Models;

public sealed class PublicCameraEntry
{
    /// <summary>
    /// Each new entry gets a fresh GUID written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Collection { get; set; } = "Otras";
    public string Continent { get; set; } = "";
    public string Country { get; set; } = "";
    public string Region { get; set; } = "";
    public string City { get; set; } = "";
    public string Category { get; set; } = "Paisajes y naturaleza";

    public string Name { get; set; } = "";
    public string Url { get; set; } = "";

    public string Provider { get; set; } = "";
    public string ProviderPageUrl { get; set; } = "";
    public string HttpReferrer { get; set; } = "";

    public string FeedType { get; set; } = "HLS · LIVE";
    public int RefreshSeconds { get; set; } = 60;
    public string ExpectedResolution { get; set; } = "Variable · 16:9";

    public string Notes { get; set; } = "";
    public string LastVerified { get; set; } = "";
    public bool ForceMute { get; set; } = true;
    public bool LowLatency { get; set; }
    public int NetworkCachingMs { get; set; } = 2000;

    public int QualityScore { get; set; } = 3;
    public string QualityLabel { get; set; } = "Media";
    public string ReliabilityLabel { get; set; } = "Por comprobar";
    public string Status { get; set; } = "LIVE";
    public bool Recommended { get; set; }
    public bool ExternalOnly { get; set; }
    public string PublicAccessBasis { get; set; } = "";
    public string RuntimeStatus { get; set; } = "No probada en esta sesión";
    public string DetectedResolution { get; set; } = "";

    /// <summary>
    /// An external-only entry counts as available whatever its RuntimeStatus. Any other entry
    /// counts only once RuntimeStatus starts with the check mark, which the default text does not,
    /// so it is false until that field is set.
    /// </summary>
    public bool IsAvailableNow => ExternalOnly ||
        RuntimeStatus.StartsWith("✓", StringComparison.Ordinal);

    public bool CanPlayDirectly => !ExternalOnly && !string.IsNullOrWhiteSpace(Url);

    public bool IsActive { get; set; }

    public bool IsQueued { get; set; }

    /// <summary>
    /// The checks run in priority order: an entry that is both active and queued shows as active,
    /// and a web-only mark appears only when the entry is neither.
    /// </summary>
    public string PlaybackMark =>
        IsActive ? LocalizationService.T("▶ ACTIVA") :
        IsQueued ? LocalizationService.T("● EN COLA") :
        !CanPlayDirectly ? LocalizationService.T("↗ WEB") :
        LocalizationService.T("▶ ESCRITORIO");

    public string RecommendedMark => Recommended ? "★" : "";

    /// <summary>
    /// The score is clamped to 1..5, so five star characters always appear. A score of 3 gives
    /// three filled and two hollow stars, 0 gives one filled and four hollow, and 9 gives five
    /// filled and none hollow.
    /// </summary>
    public string DisplayQuality =>
        $"{QualityLabel} · {new string('★', System.Math.Clamp(QualityScore, 1, 5))}" +
        $"{new string('☆', 5 - System.Math.Clamp(QualityScore, 1, 5))}";

    public string DisplayResolution =>
        string.IsNullOrWhiteSpace(DetectedResolution)
            ? ExpectedResolution
            : DetectedResolution + " detectada";

    /// <summary>
    /// IMAGE must be a prefix, while JPEG and SNAPSHOT may appear anywhere. The default "HLS ·
    /// LIVE" matches none of them.
    /// </summary>
    public bool IsImageFeed =>
        FeedType.StartsWith("IMAGE", StringComparison.OrdinalIgnoreCase) ||
        FeedType.Contains("JPEG", StringComparison.OrdinalIgnoreCase) ||
        FeedType.Contains("SNAPSHOT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// External-only takes precedence over the image check, so an external image entry still shows
    /// the no-direct-stream label.
    /// </summary>
    public string DisplayFeedType =>
        ExternalOnly ? LocalizationService.T("SIN STREAM DIRECTO") :
        IsImageFeed ? LocalizationService.Format("FOTO · cada {0}s", RefreshSeconds) :
        LocalizationService.T("VÍDEO · continuo");

    public string DisplayOrigin => LocalizationService.T("Fuente pública");

    /// <summary>
    /// When PublicAccessBasis is set, its own text is passed to LocalizationService.T.
    /// </summary>
    public string DisplayPublicAccess =>
        !string.IsNullOrWhiteSpace(PublicAccessBasis)
            ? LocalizationService.T(PublicAccessBasis)
            : LocalizationService.T("Acceso público");

    /// <summary>
    /// For entries that cannot play directly, the provider page is shown instead of the feed
    /// address.
    /// </summary>
    public string DisplayUrl => CanPlayDirectly ? Url : ProviderPageUrl;

    /// <summary>
    /// Each call makes a new Id, so converting the same entry twice yields two sources with
    /// different ids. A blank Category falls back to a fixed group name. DurationSeconds is always
    /// 180 and RtspOverTcp always true. Continent, City and the runtime and quality fields are not
    /// copied, apart from the quality and reliability labels that are appended to Notes.
    /// </summary>
    public StreamSource ToStreamSource()
    {
        return new StreamSource
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = Name,
            Url = Url,
            Group = string.IsNullOrWhiteSpace(Category) ? "Catálogo público" : Category,
            Collection = Collection,
            Country = Country,
            Region = Region,
            Category = Category,
            Provider = Provider,
            ProviderPageUrl = ProviderPageUrl,
            HttpReferrer = HttpReferrer,
            SourceType = FeedType,
            RefreshSeconds = RefreshSeconds,
            ExpectedResolution = ExpectedResolution,
            Notes = $"{Notes} · Calidad catálogo: {QualityLabel}. Fiabilidad: {ReliabilityLabel}.",
            DurationSeconds = 180,
            Enabled = true,
            ForceMute = ForceMute,
            LowLatency = LowLatency,
            NetworkCachingMsOverride = NetworkCachingMs,
            RtspOverTcp = true,
            IsPublicCatalogSource = true
        };
    }
}
