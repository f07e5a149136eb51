/*
 * Holds every user preference with its default, from startup and rotation through playback
 * recovery, power handling and the daily schedule, plus the list of stream sources. A fresh
 * instance seeds Streams from BuiltInStreams, which builds six sources from Wikimedia Commons file
 * names through the Ambient, OpenMovie and Commons helpers. Clone makes an independent copy.
 * Scalars and strings are copied directly. MonitorAssignments and Streams are rebuilt item by item
 * with each item's own Clone, so editing the copy's lists or items leaves the original untouched.
 */
using System.Collections.Generic;
using System.Linq;

namespace DesktopStream.Models;

public sealed class AppSettings
{
    /// <summary>
    /// A new instance starts at 0, and nothing in this class reads or raises the value.
    /// </summary>
    public int SettingsSchemaVersion { get; set; } = 0;

    public bool StartWithWindows { get; set; } = false;
    public bool AutoPlayOnLaunch { get; set; } = true;
    public bool StartHidden { get; set; } = false;
    public int StartupDelaySeconds { get; set; } = 2;

    public bool RotationEnabled { get; set; } = false;
    public RotationMode RotationMode { get; set; } = RotationMode.Sequential;
    public bool FavoritesFirst { get; set; } = false;
    public bool RotationFavoritesOnly { get; set; } = false;
    public string RotationGroup { get; set; } = "";

    public bool AudioEnabled { get; set; } = false;
    /// <summary>
    /// The value is stored as given with no range check here; the default is 35.
    /// </summary>
    public int Volume { get; set; } = 35;
    public int LastStreamIndex { get; set; } = 0;
    public bool RememberLastStream { get; set; } = true;

    public bool FixedStreamEnabled { get; set; } = false;
    public string FixedStreamId { get; set; } = "";

    public VideoFitMode FitMode { get; set; } = VideoFitMode.Contain;
    /// <summary>
    /// The percentage is not clamped or validated in this class, so any int set here is kept.
    /// </summary>
    public int WallpaperOpacityPercent { get; set; } = 100;

    public ResourceProfile ResourceProfile { get; set; } = ResourceProfile.Balanced;
    public VideoQualityMode PreferredVideoQuality { get; set; } = VideoQualityMode.AutoMonitor;

    public AppTheme Theme { get; set; } = AppTheme.LightProfessional;
    public AppLanguage Language { get; set; } = AppLanguage.Spanish;
    public bool ShowLivePreviewInApp { get; set; } = false;
    public bool ShowMiniController { get; set; } = true;

    public DisplayLayoutMode DisplayLayoutMode { get; set; } = DisplayLayoutMode.SpanAll;
    public bool AutoRebuildOnDisplayChange { get; set; } = true;
    public string AudioMonitorDeviceName { get; set; } = "";
    /// <summary>
    /// Starts empty. Clone copies each entry, so a monitor's FollowGlobal or StreamId can be
    /// changed on a copy without touching this instance.
    /// </summary>
    public List<MonitorAssignment> MonitorAssignments { get; set; } = new();

    public bool AutoReconnect { get; set; } = true;
    public int MaxReconnectAttempts { get; set; } = 5;
    public int RetryBaseDelaySeconds { get; set; } = 5;
    /// <summary>
    /// Both timeouts are in seconds: 22 by default for playback to start and 16 for a stall.
    /// </summary>
    public int PlaybackStartTimeoutSeconds { get; set; } = 22;
    public bool RecoverStalledPlayback { get; set; } = true;
    public int PlaybackStallTimeoutSeconds { get; set; } = 16;

    public int FailedStreamCooldownSeconds { get; set; } = 90;
    public bool SkipFailedStream { get; set; } = true;

    /// <summary>
    /// This global value sits beside StreamSource.NetworkCachingMsOverride, which defaults to 0 on
    /// each source.
    /// </summary>
    public int NetworkCachingMs { get; set; } = 1500;
    public LoopTransitionMode LoopTransitionMode { get; set; } = LoopTransitionMode.SmoothLoop;

    public int DesktopWatchSeconds { get; set; } = 6;
    public bool RestoreWindowsWallpaperWhenStopped { get; set; } = true;
    public bool PauseWhenSessionLocked { get; set; } = true;
    public bool ResumeAfterUnlock { get; set; } = true;
    public bool PauseWhenOnBattery { get; set; } = false;
    public bool ResumeWhenBackOnAc { get; set; } = true;
    public bool AutoSafeModeAfterCrash { get; set; } = true;

    public bool AmbientAudioEnabled { get; set; } = false;
    /// <summary>
    /// The default is a local Windows file path rather than an http address.
    /// </summary>
    public string AmbientAudioUrl { get; set; } = @"C:\Windows\Media\Windows Ambient.wav";
    public int AmbientAudioVolume { get; set; } = 18;
    public bool AmbientAudioLoop { get; set; } = true;

    public bool DailyScheduleEnabled { get; set; } = false;
    /// <summary>
    /// Both times are kept as strings in hours:minutes form with no parsing here; the default stop,
    /// 00:00, is earlier on the clock than the default start, 20:00.
    /// </summary>
    public string DailyScheduleStart { get; set; } = "20:00";
    public string DailyScheduleStop { get; set; } = "00:00";
    public string DailyScheduleStreamId { get; set; } = "";
    /// <summary>
    /// The initializer calls BuiltInStreams for every construction, so two AppSettings objects
    /// never share one list object.
    /// </summary>
    public List<StreamSource> Streams { get; set; } = BuiltInStreams();

    /// <summary>
    /// The built-in sources, new each call; the migrations and the settings window copy them by
    /// URL, collection or group, and the stable ids let a button open one by key.
    /// </summary>
    private static List<StreamSource> BuiltInStreams() =>
    [
        Ambient("aurora-alaska", "Aurora boreal en Alaska · timelapse", "Alaskan_Aurora_Time_Lapse_(SVS15077).webm", "Auroras", "NASA SVS · Wikimedia Commons", 0.5,
            "Timelapse de auroras de NASA Scientific Visualization Studio. Copia de Wikimedia Commons; crédito: NASA."),
        Ambient("aurora-space-4k", "Aurora boreal desde el espacio · 4K", "Aurora_Borealis_from_Space_(4K).webm", "Espacio y estrellas", "NASA · Wikimedia Commons", 0.5,
            "Auroras vistas desde la Estación Espacial Internacional. Copia de Wikimedia Commons; crédito: NASA."),
        Ambient("waves-of-the-sea", "Olas del mar", "Waves_of_the_sea_(Video).webm", "Mar y olas", "Wikimedia Commons", 1.0,
            "Vídeo de Wikimedia Commons; autor y licencia en la página del archivo."),
        Ambient("ocean-waves", "Olas del océano", "Ocean_waves.webm", "Mar y olas", "Wikimedia Commons", 1.0,
            "Vídeo de Wikimedia Commons; autor y licencia en la página del archivo."),
        OpenMovie("tears-of-steel-4k", "Tears of Steel · 4K", "Tears_of_Steel_in_4k_-_Official_Blender_Foundation_release.webm", "Ciencia ficción",
            "Cortometraje de Blender Foundation. Copia de Wikimedia Commons bajo CC BY 3.0; atribución: Blender Foundation."),
        OpenMovie("sintel-4k", "Sintel · 4K", "Sintel_movie_4K.webm", "Animación",
            "Película abierta de Blender Foundation. Copia de Wikimedia Commons bajo CC BY 3.0.")
    ];

    /// <summary>
    /// Fixes group, collection and source type for the ambient entries; only the rate varies, with
    /// both aurora timelapses passing 0.5 and the two wave videos 1.0.
    /// </summary>
    private static StreamSource Ambient(string key, string name, string file, string category, string provider, double rate, string notes)
        => Commons(key, name, file, "Ambientes", "Ambientes relajantes", category, provider, "WEBM · vídeo", rate, notes);

    /// <summary>
    /// Fixes the provider label and source type and always passes a playback rate of 1.0.
    /// </summary>
    private static StreamSource OpenMovie(string key, string name, string file, string category, string notes)
        => Commons(key, name, file, "Cine abierto", "Recursos 4K abiertos", category, "Blender Foundation · Wikimedia Commons", "WEBM · 4K · CC BY 3.0", 1.0, notes);

    /// <summary>
    /// Builds both addresses from the same file name. For example, key "ocean-waves" with file
    /// "Ocean_waves.webm" gives Id "embedded:ocean-waves", a Url ending in
    /// Special:Redirect/file/Ocean_waves.webm and a ProviderPageUrl ending in
    /// File:Ocean_waves.webm. LoopIfFinite is set on every built-in source, so
    /// StreamSource.IsLikelyLiveStream returns false for all of them.
    /// </summary>
    private static StreamSource Commons(string key, string name, string file, string group, string collection, string category,
        string provider, string type, double rate, string notes) => new()
    {
        Id = "embedded:" + key,
        Name = name,
        Url = "https://commons.wikimedia.org/wiki/Special:Redirect/file/" + file,
        Group = group,
        Collection = collection,
        Category = category,
        Provider = provider,
        ProviderPageUrl = "https://commons.wikimedia.org/wiki/File:" + file,
        SourceType = type,
        Notes = notes,
        LoopIfFinite = true,
        PlaybackRate = rate
    };

    /// <summary>
    /// Every property is listed by hand. A property added to the class but not here silently falls
    /// back to its default on the copy. Streams keep their Ids, because StreamSource.Clone copies
    /// Id, so ids stored in FixedStreamId or MonitorAssignments still match within the copy.
    /// </summary>
    public AppSettings Clone()
    {
        return new AppSettings
        {
            SettingsSchemaVersion = SettingsSchemaVersion,
            StartWithWindows = StartWithWindows,
            AutoPlayOnLaunch = AutoPlayOnLaunch,
            StartHidden = StartHidden,
            StartupDelaySeconds = StartupDelaySeconds,
            RotationEnabled = RotationEnabled,
            RotationMode = RotationMode,
            FavoritesFirst = FavoritesFirst,
            RotationFavoritesOnly = RotationFavoritesOnly,
            RotationGroup = RotationGroup,
            AudioEnabled = AudioEnabled,
            Volume = Volume,
            LastStreamIndex = LastStreamIndex,
            RememberLastStream = RememberLastStream,
            FixedStreamEnabled = FixedStreamEnabled,
            FixedStreamId = FixedStreamId,
            FitMode = FitMode,
            WallpaperOpacityPercent = WallpaperOpacityPercent,
            ResourceProfile = ResourceProfile,
            PreferredVideoQuality = PreferredVideoQuality,
            Theme = Theme,
            Language = Language,
            ShowLivePreviewInApp = ShowLivePreviewInApp,
            ShowMiniController = ShowMiniController,
            DisplayLayoutMode = DisplayLayoutMode,
            AutoRebuildOnDisplayChange = AutoRebuildOnDisplayChange,
            AudioMonitorDeviceName = AudioMonitorDeviceName,
            MonitorAssignments = MonitorAssignments.Select(x => x.Clone()).ToList(),
            AutoReconnect = AutoReconnect,
            MaxReconnectAttempts = MaxReconnectAttempts,
            RetryBaseDelaySeconds = RetryBaseDelaySeconds,
            PlaybackStartTimeoutSeconds = PlaybackStartTimeoutSeconds,
            RecoverStalledPlayback = RecoverStalledPlayback,
            PlaybackStallTimeoutSeconds = PlaybackStallTimeoutSeconds,
            FailedStreamCooldownSeconds = FailedStreamCooldownSeconds,
            SkipFailedStream = SkipFailedStream,
            NetworkCachingMs = NetworkCachingMs,
            LoopTransitionMode = LoopTransitionMode,
            DesktopWatchSeconds = DesktopWatchSeconds,
            RestoreWindowsWallpaperWhenStopped = RestoreWindowsWallpaperWhenStopped,
            PauseWhenSessionLocked = PauseWhenSessionLocked,
            ResumeAfterUnlock = ResumeAfterUnlock,
            PauseWhenOnBattery = PauseWhenOnBattery,
            ResumeWhenBackOnAc = ResumeWhenBackOnAc,
            AutoSafeModeAfterCrash = AutoSafeModeAfterCrash,
            AmbientAudioEnabled = AmbientAudioEnabled,
            AmbientAudioUrl = AmbientAudioUrl,
            AmbientAudioVolume = AmbientAudioVolume,
            AmbientAudioLoop = AmbientAudioLoop,
            DailyScheduleEnabled = DailyScheduleEnabled,
            DailyScheduleStart = DailyScheduleStart,
            DailyScheduleStop = DailyScheduleStop,
            DailyScheduleStreamId = DailyScheduleStreamId,
            Streams = Streams.Select(s => s.Clone()).ToList()
        };
    }
}
