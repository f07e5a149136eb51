/*
 * Plays video wallpaper across monitors by building one surface window per target area, chosen by
 * the display layout mode. All surfaces share one LibVLC instance, and each surface is told which
 * stream to play and whether to play its audio. A surface that is not the control surface and
 * fails is reopened after an exponential backoff. Display-setting changes are debounced on the
 * dispatcher; if the topology is the same, the surfaces are only moved, otherwise the layout is
 * rebuilt. An optional audio-only player runs beside the surfaces, and Dispose waits a bounded
 * time for pending native releases before it frees LibVLC.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Drawing;
using WpfHorizontalAlignment = System.Windows.HorizontalAlignment;
using WpfVerticalAlignment = System.Windows.VerticalAlignment;
using LibVLCSharp.Shared;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

/// <summary>
/// Session orchestrator: multiple DesktopSurfaceWindow (one per monitor) sharing
/// the same LibVLC instance, each with its own MediaPlayer.
/// </summary>
public sealed class DesktopWindow : IDisposable
{
    /// <summary>
    /// Shared by every surface window and by the ambient audio player, so Dispose frees it only
    /// after their cleanup tasks have finished in time.
    /// </summary>
    private readonly LibVLC _libVlc;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// One-shot debounce timer that the display-change handler restarts, so a burst of changes
    /// leads to a single refresh.
    /// </summary>
    private readonly DispatcherTimer _topologyDebounceTimer;
    private MediaPlayer? _ambientAudioPlayer;
    private Media? _ambientAudioMedia;
    /// <summary>
    /// Loop mode the current ambient player was started with; SyncAmbientAudio compares it with the
    /// settings to decide whether to rebuild the player.
    /// </summary>
    private bool _ambientAudioLoopRuntime;
    private AppSettings? _settings;
    private StreamSource? _globalStream;
    private readonly List<SurfaceSession> _sessions = [];
    private bool _disposed;
    /// <summary>
    /// Raised while surfaces are torn down or stopped, so the error or end events they emit then do
    /// not schedule reconnect timers; checked in ScheduleSecondaryRecovery and in each retry tick.
    /// </summary>
    private bool _suppressRecovery;
    /// <summary>
    /// True after Play or after a rebuild that replays, and false after HideWallpaper or Stop; it
    /// gates ambient audio, snapshots, and whether ApplyDisplaySettings rebuilds.
    /// </summary>
    private bool _layoutActive;
    /// <summary>
    /// URL the live ambient player was built for, or empty when there is none.
    /// </summary>
    private string _ambientAudioRuntimeUrl = "";
    /// <summary>
    /// Chains every pending ambient release so Dispose can wait on all of them at once.
    /// </summary>
    private Task _ambientAudioCleanupTask = Task.CompletedTask;
    /// <summary>
    /// Topology and layout signatures recorded at the last rebuild; EnsureLayout and
    /// RefreshDisplays compare them with fresh values to skip needless rebuilds.
    /// </summary>
    private string _topologySignature = "";
    private string _layoutSignature = "";

    public event Action<PlayerEvent>? PlayerEventReceived;
    public event Action<string>? DesktopStatusChanged;

    public bool IsPlaying => _sessions.Any(s => s.Window.IsPlaying);
    public bool IsWallpaperVisible => _sessions.Any(s => s.Window.IsWallpaperVisible);
    public bool HasActivePlayback => _layoutActive && _globalStream is not null;
    /// <summary>
    /// Queries the monitors again on each read instead of using the cached topology.
    /// </summary>
    public int ConnectedMonitorCount => MonitorTopologyService.GetMonitors().Count;
    public string DesktopIntegrationSummary => _sessions.FirstOrDefault()?.Window.DesktopIntegrationSummary
        ?? LocalizationService.T("Pendiente de reproducir");

    public string DisplaySummary
    {
        get
        {
            // Falls back to PrimaryOnly when no settings are stored yet. Dual modes cap the count,
            // so three monitors in DualMirror report 2; SecondaryOnly on one monitor reports the
            // primary, matching RebuildLayout's fallback.
            var mode = _settings?.DisplayLayoutMode ?? DisplayLayoutMode.PrimaryOnly;
            var count = ConnectedMonitorCount;
            return mode switch
            {
                DisplayLayoutMode.PrimaryOnly => count <= 1
                    ? $"1 {LocalizationService.T("monitor")} · {LocalizationService.T("principal")}"
                    : $"1 / {count} {LocalizationService.T("monitores")} · {LocalizationService.T("principal")}",
                DisplayLayoutMode.SecondaryOnly => count <= 1
                    ? $"1 {LocalizationService.T("monitor")} · {LocalizationService.T("principal")}"
                    : $"1 / {count} {LocalizationService.T("monitores")} · {LocalizationService.T("segundo")}",
                DisplayLayoutMode.DualMirror => $"{Math.Min(2, count)} {LocalizationService.T("monitores")} · {LocalizationService.T("doble espejo")}",
                DisplayLayoutMode.DualIndependent => $"{Math.Min(2, count)} {LocalizationService.T("monitores")} · {LocalizationService.T("doble independiente")}",
                DisplayLayoutMode.SpanAll => $"{count} {LocalizationService.T(count == 1 ? "monitor" : "monitores")} · {LocalizationService.T("extendido")}",
                DisplayLayoutMode.MirrorAll => $"{count} {LocalizationService.T(count == 1 ? "monitor" : "monitores")} · {LocalizationService.T("espejo")}",
                DisplayLayoutMode.Independent => $"{count} {LocalizationService.T(count == 1 ? "monitor" : "monitores")} · {LocalizationService.T("independiente")}",
                _ => $"{count} {LocalizationService.T(count == 1 ? "monitor" : "monitores")}"
            };
        }
    }

    public string PlaybackSummary
    {
        get
        {
            if (!HasActivePlayback) return LocalizationService.T("Ninguno");
            // Independent layouts with several surfaces report a count, because the surfaces may
            // be playing different streams.
            if (_settings?.DisplayLayoutMode is DisplayLayoutMode.Independent or DisplayLayoutMode.DualIndependent && _sessions.Count > 1)
                return $"{_sessions.Count} {LocalizationService.T("pantallas independientes")}";
            return _globalStream?.Name ?? LocalizationService.T("Ninguno");
        }
    }

    public DesktopWindow()
    {
        // Requires a running WPF Application; its dispatcher later hosts every timer and
        // display-change callback.
        _dispatcher = Application.Current.Dispatcher;
        // Started before LibVLC is created and stopped as the last step of Dispose.
        VlcPopupGuard.Start();
        _libVlc = new LibVLC(
            "--quiet", "--embedded-video", "--no-video-title-show",
            "--no-osd", "--input-title-format=Desktop Stream", "--no-snapshot-preview");
        _libVlc.SetUserAgent(
            "Desktop Stream " + AppInfoService.Version,
            "Mozilla/5.0 (Windows NT 10.0; Win64; x64) DesktopStream/" + AppInfoService.Version);

        // Reacciona a cambios de monitores, RDP, TV o resolución sin rehacer sesión salvo topología distinta
        _topologyDebounceTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(1200)
        };
        // The tick stops its own timer first so it fires once per debounce, and it refreshes only
        // when automatic rebuild is enabled.
        _topologyDebounceTimer.Tick += (_, _) =>
        {
            _topologyDebounceTimer.Stop();
            if (_settings?.AutoRebuildOnDisplayChange == true)
                RefreshDisplays(_settings);
        };
        // A static event; it is removed in Dispose so it no longer reaches this instance.
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;
    }

    /// <summary>
    /// The system event can arrive off the UI thread, so the timer restart is marshalled to the
    /// dispatcher. Stop followed by Start resets the interval, so only the last of several quick
    /// changes triggers RefreshDisplays.
    /// </summary>
    private void SystemEvents_DisplaySettingsChanged(object? sender, EventArgs e)
    {
        if (_disposed) return;
        _dispatcher.BeginInvoke(() =>
        {
            _topologyDebounceTimer.Stop();
            _topologyDebounceTimer.Start();
        });
    }

    public void Play(StreamSource stream, AppSettings settings)
    {
        _settings = settings;
        _globalStream = stream;
        _suppressRecovery = false;

        // Rebuilds only if the surface count, topology or layout signature is stale; otherwise the
        // existing surfaces are reused.
        EnsureLayout(settings);
        // Set before SyncAmbientAudio, which starts audio only while the layout is active.
        _layoutActive = true;
        foreach (var session in _sessions)
        {
            var source = ResolveSourceForSession(session, stream, settings);
            if (source is not null)
                PlaySurface(session, source, settings);
        }

        SyncAmbientAudio(settings);

        DesktopStatusChanged?.Invoke("Pantallas activas: " + DisplaySummary);
    }

    /// <summary>
    /// Picks the control surface that has a stream, else any surface with a stream, else the first
    /// surface; returns false when inactive or when no surface exists.
    /// </summary>
    public bool TrySavePreviewSnapshot(string filePath, int width = 480, int height = 270)
    {
        if (_disposed || !_layoutActive)
            return false;
        var session = _sessions.FirstOrDefault(s => s.IsControl && s.CurrentStream is not null)
                      ?? _sessions.FirstOrDefault(s => s.CurrentStream is not null)
                      ?? _sessions.FirstOrDefault();
        return session is not null && session.Window.TrySavePreviewSnapshot(filePath, width, height);
    }

    public void ApplyDisplaySettings(AppSettings settings)
    {
        bool wasActive = _layoutActive;
        _settings = settings;

        // When inactive, only the settings are stored; the layout is built by the next Play
        // through EnsureLayout.
        if (!wasActive)
            return;

        // While active, it always rebuilds, even if nothing changed, and replays the global stream
        // when there is one.
        RebuildLayout(settings, replay: _globalStream is not null);
    }

    /// <summary>
    /// Re-lee Bounds de monitores sin reemplazarlos a ciegas. Si NO cambió la
    /// topología, solo mueve/redimensiona las surfaces existentes (preserva la
    /// reproducción sin negro). Si cambió, reconstruye.
    /// </summary>
    public void RefreshDisplays(AppSettings settings)
    {
        if (_disposed)
            return;
        _settings = settings;

        var topology = MonitorTopologyService.GetTopologySignature();
        // With the same topology and existing surfaces, only the bounds and watch interval are
        // pushed, so the players keep running without a black frame.
        if (topology == _topologySignature && _sessions.Count > 0)
        {
            // Solo bounds: las surfaces se mueven sin tocar MediaPlayer
            foreach (var session in _sessions)
                session.Window.ConfigureBounds(GetTargetBounds(session.Key, settings), EffectiveDesktopWatchSeconds(settings));
            DesktopStatusChanged?.Invoke("Topología comprobada · " + DisplaySummary);
            return;
        }

        // Replays only if playback was active before, so a hidden or stopped wallpaper stays
        // stopped after the rebuild.
        RebuildLayout(settings, replay: _layoutActive && _globalStream is not null);
        DesktopStatusChanged?.Invoke("Topología actualizada · " + DisplaySummary);
    }

    private void EnsureLayout(AppSettings settings)
    {
        var topology = MonitorTopologyService.GetTopologySignature();
        var layout = GetLayoutSignature(settings);
        var expected = ExpectedSurfaceCount(settings);
        // All three checks must hold to skip a rebuild; for example, DualIndependent on three
        // monitors expects 2 surfaces, so having 3 forces a rebuild.
        if (_sessions.Count == expected && topology == _topologySignature && layout == _layoutSignature)
            return;

        RebuildLayout(settings, replay: false);
    }

    private static string GetLayoutSignature(AppSettings settings)
    {
        // Assignments are sorted by device name, ignoring case, so their order in settings does
        // not change the signature; for example, "DualIndependent|A:True:|B:False:s2".
        var assignments = string.Join(
            "|",
            settings.MonitorAssignments
                .OrderBy(x => x.DeviceName, StringComparer.OrdinalIgnoreCase)
                .Select(x => $"{x.DeviceName}:{x.FollowGlobal}:{x.StreamId}"));

        return $"{settings.DisplayLayoutMode}|{assignments}";
    }

    private int ExpectedSurfaceCount(AppSettings settings)
    {
        // Counts at least one monitor, so an empty monitor list still expects one surface.
        var monitorCount = Math.Max(1, MonitorTopologyService.GetMonitors().Count);

        return settings.DisplayLayoutMode switch
        {
            DisplayLayoutMode.SpanAll or DisplayLayoutMode.PrimaryOnly or DisplayLayoutMode.SecondaryOnly => 1,
            DisplayLayoutMode.DualMirror or DisplayLayoutMode.DualIndependent => Math.Min(2, monitorCount),
            _ => monitorCount
        };
    }
    private void RebuildLayout(AppSettings settings, bool replay)
    {
        // Set before the old sessions are disposed so their closing events do not schedule retries
        // on windows that are about to go away.
        _suppressRecovery = true;
        DisposeSessions();

        var monitors = MonitorTopologyService.GetMonitors();
        var virtualBounds = MonitorTopologyService.GetVirtualBounds();
        // Signatures are recorded before the new sessions are created, so EnsureLayout treats this
        // layout as current.
        _topologySignature = MonitorTopologyService.GetTopologySignature();
        _layoutSignature = GetLayoutSignature(settings);

        if (settings.DisplayLayoutMode == DisplayLayoutMode.SpanAll)
        {
            // The "SPAN" key makes GetTargetBounds return the virtual desktop bounds when the
            // surfaces are later moved.
            CreateSession("SPAN", "VIRTUAL", true, virtualBounds, true, "", isControl: true, settings: settings);
        }
        else if (settings.DisplayLayoutMode == DisplayLayoutMode.PrimaryOnly)
        {
            // Falls back to the first monitor when none is flagged primary; with no monitors at
            // all, no session is created.
            var primary = monitors.FirstOrDefault(m => m.Primary) ?? monitors.FirstOrDefault();
            if (primary is not null)
                CreateSession(primary.DeviceName, primary.DeviceName, true, primary.Bounds, true, "", isControl: true, settings: settings);
        }
        else if (settings.DisplayLayoutMode == DisplayLayoutMode.SecondaryOnly)
        {
            // Prefers the first non-primary monitor, then the primary; its real primary flag is
            // passed on, so audio selection and the window know which monitor they are on.
            var target = monitors.FirstOrDefault(m => !m.Primary)
                         ?? monitors.FirstOrDefault(m => m.Primary)
                         ?? monitors.FirstOrDefault();
            if (target is not null)
                CreateSession(target.DeviceName, target.DeviceName, target.Primary, target.Bounds, true, "", isControl: true, settings: settings);
        }
        else
        {
            bool dualOnly = settings.DisplayLayoutMode is DisplayLayoutMode.DualMirror or DisplayLayoutMode.DualIndependent;
            bool independent = settings.DisplayLayoutMode is DisplayLayoutMode.Independent or DisplayLayoutMode.DualIndependent;
            bool mirrored = settings.DisplayLayoutMode is DisplayLayoutMode.MirrorAll or DisplayLayoutMode.DualMirror;
            // Dual modes keep the first two monitors in enumeration order; the other modes use
            // them all.
            var selected = dualOnly ? monitors.Take(2).ToList() : [.. monitors];
            // In independent modes, the control surface is the primary among the monitors that
            // follow the global stream, else the first such monitor, else the primary, else the
            // first monitor. For example, if the primary A has a fixed stream and B has no
            // assignment, B becomes the control surface.
            var controlKey = independent
                ? selected.Where(m =>
                {
                    var assignment = settings.MonitorAssignments.FirstOrDefault(a =>
                        string.Equals(a.DeviceName, m.DeviceName, StringComparison.OrdinalIgnoreCase));
                    return assignment is null || assignment.FollowGlobal;
                }).FirstOrDefault(m => m.Primary)?.DeviceName
                    ?? selected.Where(m =>
                    {
                        var assignment = settings.MonitorAssignments.FirstOrDefault(a =>
                            string.Equals(a.DeviceName, m.DeviceName, StringComparison.OrdinalIgnoreCase));
                        return assignment is null || assignment.FollowGlobal;
                    }).FirstOrDefault()?.DeviceName
                    ?? selected.FirstOrDefault(m => m.Primary)?.DeviceName
                    ?? selected.FirstOrDefault()?.DeviceName
                    ?? ""
                : selected.FirstOrDefault(m => m.Primary)?.DeviceName
                    ?? selected.FirstOrDefault()?.DeviceName
                    ?? "";

            foreach (var monitor in selected)
            {
                var assignment = settings.MonitorAssignments.FirstOrDefault(a => string.Equals(a.DeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase));
                // Mirrored modes force following; otherwise a monitor with no assignment also
                // follows, because a null FollowGlobal compares as not false.
                bool follows = mirrored || assignment?.FollowGlobal != false;
                // A fixed stream id is kept only for surfaces that do not follow the global
                // stream.
                string fixedStreamId = follows ? "" : assignment?.StreamId ?? "";
                bool isControl = string.Equals(monitor.DeviceName, controlKey, StringComparison.OrdinalIgnoreCase);
                CreateSession(monitor.DeviceName, monitor.DeviceName, monitor.Primary, monitor.Bounds, follows, fixedStreamId, isControl, settings);
            }
        }

        // Recovery is enabled again before the replay, so the new surfaces' failures can schedule
        // retries.
        _suppressRecovery = false;

        if (replay && _globalStream is not null)
        {
            _layoutActive = true;
            foreach (var session in _sessions)
            {
                var source = ResolveSourceForSession(session, _globalStream, settings);
                if (source is not null)
                    PlaySurface(session, source, settings);
            }
        }
    }

    /// <summary>
    /// Each session gets its own retry timer on the shared dispatcher; the window is created with
    /// the current effective watch interval.
    /// </summary>
    private void CreateSession(string key, string deviceName, bool isPrimary, Rectangle bounds, bool followsGlobal, string fixedStreamId, bool isControl, AppSettings settings)
    {
        var window = new DesktopSurfaceWindow(_libVlc, key, deviceName, isPrimary, bounds, EffectiveDesktopWatchSeconds(settings));
        // Declared before it is built so the retry lambda below can capture the finished session.
        SurfaceSession session = null!;
        var retryTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher);
        session = new SurfaceSession
        {
            Key = key,
            Window = window,
            FollowsGlobal = followsGlobal,
            FixedStreamId = fixedStreamId,
            IsControl = isControl,
            IsPrimaryMonitor = isPrimary,
            RetryTimer = retryTimer
        };

        retryTimer.Tick += (_, _) =>
        {
            retryTimer.Stop();
            // The retry is one-shot. It gives up if disposed, if recovery is suppressed, or if
            // there are no settings or stream. preserveRetry keeps RetryAttempt, so the backoff
            // keeps growing, and exceptions are swallowed so a failed reopen does not escape the
            // timer.
            if (_disposed || _suppressRecovery || _settings is null || session.CurrentStream is null) return;
            try { PlaySurface(session, session.CurrentStream, _settings, preserveRetry: true); } catch { }
        };

        // The handler finds the session by window reference; it is removed again in
        // DisposeSessions.
        window.PlayerEventReceived += Surface_PlayerEventReceived;
        window.DesktopStatusChanged += status => DesktopStatusChanged?.Invoke(status);
        _sessions.Add(session);
    }

    private StreamSource? ResolveSourceForSession(SurfaceSession session, StreamSource globalStream, AppSettings settings)
    {
        // Any non-independent layout, or a surface that follows the global stream, uses the global
        // stream whatever its assignment says.
        bool globalMode = session.FollowsGlobal || settings.DisplayLayoutMode is not DisplayLayoutMode.Independent and not DisplayLayoutMode.DualIndependent;
        if (globalMode) return globalStream;

        if (!string.IsNullOrWhiteSpace(session.FixedStreamId))
        {
            // A fixed stream must be enabled and match by id, ignoring case; a disabled or removed
            // stream falls through to the global stream.
            var fixedStream = settings.Streams.FirstOrDefault(s => s.Enabled && string.Equals(s.Id, session.FixedStreamId, StringComparison.OrdinalIgnoreCase));
            if (fixedStream is not null) return fixedStream;
        }

        // Sin stream fijo válido: usa el global antes que dejar la pantalla en negro.
        return globalStream;
    }

    private void PlaySurface(SurfaceSession session, StreamSource source, AppSettings settings, bool preserveRetry = false)
    {
        // A fresh play resets the backoff count; only retries from the timer keep it.
        if (!preserveRetry)
            session.RetryAttempt = 0;
        session.RetryTimer.Stop();
        // Recorded before opening so retries and ApplyPlaybackRates know what this surface should
        // be playing, even if opening throws.
        session.CurrentStream = source;
        // A stream's ForceMute wins over the audio monitor selection.
        bool enableAudio = ShouldEnableAudio(session, settings) && !source.ForceMute;
        try
        {
            session.Window.Play(source, settings, enableAudio);
        }
        catch (Exception ex)
        {
            LoggingService.Error("No se pudo abrir " + source.Name + " en " + session.Key, ex);
            // A surface that is not the control surface retries on its own; for the control
            // surface, an Error is raised to subscribers instead.
            if (!session.IsControl)
                ScheduleSecondaryRecovery(session, settings, "fallo inmediato");
            else
                PlayerEventReceived?.Invoke(new PlayerEvent(PlayerEventKind.Error));
        }
    }

    /// <summary>
    /// Single-surface modes play audio whenever audio is enabled. Multi-surface modes play it on
    /// the surface whose device name matches the configured audio monitor, else on the
    /// primary-monitor surface. A configured name that matches no surface leaves every surface
    /// silent.
    /// </summary>
    private bool ShouldEnableAudio(SurfaceSession session, AppSettings settings)
    {
        if (!settings.AudioEnabled) return false;
        if (settings.DisplayLayoutMode is DisplayLayoutMode.SpanAll or DisplayLayoutMode.PrimaryOnly or DisplayLayoutMode.SecondaryOnly)
            return true;

        if (!string.IsNullOrWhiteSpace(settings.AudioMonitorDeviceName))
            return string.Equals(session.Window.DeviceName, settings.AudioMonitorDeviceName, StringComparison.OrdinalIgnoreCase);

        return session.IsPrimaryMonitor;
    }

    private void Surface_PlayerEventReceived(DesktopSurfaceWindow window, PlayerEvent evt)
    {
        // Events from a window that no longer belongs to a session, such as one replaced by a
        // rebuild, are ignored.
        var session = _sessions.FirstOrDefault(s => ReferenceEquals(s.Window, window));
        if (session is null || _disposed)
            return;

        // Reaching Playing ends any backoff in progress for this surface.
        if (evt.Kind == PlayerEventKind.Playing)
        {
            session.RetryAttempt = 0;
            session.RetryTimer.Stop();
        }

        if (!_suppressRecovery && !session.IsControl
            && evt.Kind is PlayerEventKind.Error or PlayerEventKind.EndReached
            && _settings is not null)
        {
            // Both errors and end of stream on surfaces that are not the control surface lead to a
            // delayed reopen of the same stream.
            ScheduleSecondaryRecovery(session, _settings, evt.Kind == PlayerEventKind.Error ? "error" : "fin de stream");
        }

        // Only the control surface's events reach subscribers, so other surfaces cannot trigger
        // application-level reconnect logic.
        if (session.IsControl)
            PlayerEventReceived?.Invoke(evt);
    }

    private void ScheduleSecondaryRecovery(SurfaceSession session, AppSettings settings, string reason)
    {
        if (_suppressRecovery || !settings.AutoReconnect || session.CurrentStream is null) return;
        // Counting starts at 1, so the first retry uses exponent 0.
        session.RetryAttempt++;

        int delay;
        // With a base of 5 and a maximum of 3 attempts, the delays are 5, 10 and 20 s, each capped
        // at 60. The fourth failure waits the cooldown and resets the count, so the next failure
        // starts again at 5 s.
        if (session.RetryAttempt <= settings.MaxReconnectAttempts)
        {
            int exponent = Math.Max(0, session.RetryAttempt - 1);
            delay = Math.Min(60, settings.RetryBaseDelaySeconds * (int)Math.Pow(2, exponent));
        }
        else
        {
            session.RetryAttempt = 0;
            delay = settings.FailedStreamCooldownSeconds;
        }

        session.RetryTimer.Stop();
        // The timer interval is kept between 1 s and one hour whatever the settings hold.
        session.RetryTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(delay, 1, 3600));
        session.RetryTimer.Start();
        DesktopStatusChanged?.Invoke($"{session.Key}: reconexión en {delay}s ({reason})");
    }

    private Rectangle GetTargetBounds(string sessionKey, AppSettings settings)
    {
        // Span mode or the "SPAN" key uses the virtual desktop bounds; otherwise the monitor is
        // found by device name, ignoring case.
        if (settings.DisplayLayoutMode == DisplayLayoutMode.SpanAll || sessionKey == "SPAN")
            return MonitorTopologyService.GetVirtualBounds();
        // A monitor that has disappeared falls back to the virtual bounds instead of leaving the
        // surface without bounds.
        return MonitorTopologyService.GetMonitors().FirstOrDefault(m => string.Equals(m.DeviceName, sessionKey, StringComparison.OrdinalIgnoreCase))?.Bounds
               ?? MonitorTopologyService.GetVirtualBounds();
    }

    private static int EffectiveDesktopWatchSeconds(AppSettings settings)
    {
        // The setting is first kept within 2–30 s. Quality then caps it at 3 and Eco raises it to
        // at least 10; for example, 20 becomes 3 under Quality, and 5 becomes 10 under Eco.
        int watch = Math.Clamp(settings.DesktopWatchSeconds, 2, 30);
        return settings.ResourceProfile switch
        {
            ResourceProfile.Quality => Math.Min(watch, 3),
            ResourceProfile.Eco => Math.Max(watch, 10),
            _ => watch
        };
    }

    private void SyncAmbientAudio(AppSettings settings)
    {
        // Ambient audio needs the feature enabled, a URL and an active layout; otherwise any
        // running player is released.
        bool shouldPlay = settings.AmbientAudioEnabled
                          && !string.IsNullOrWhiteSpace(settings.AmbientAudioUrl)
                          && _layoutActive;
        if (!shouldPlay)
        {
            StopAmbientAudio();
            return;
        }

        var url = NormalizeAmbientAudioUrl(settings.AmbientAudioUrl);
        if (string.IsNullOrWhiteSpace(url))
        {
            StopAmbientAudio();
            return;
        }

        // The URL comparison ignores case; with the same URL and loop mode, only mute and volume
        // are updated, and the running stream is not reopened.
        if (_ambientAudioPlayer is not null
            && string.Equals(_ambientAudioRuntimeUrl, url, StringComparison.OrdinalIgnoreCase)
            && _ambientAudioLoopRuntime == settings.AmbientAudioLoop)
        {
            // Misma URL y modo: solo actualizar volumen, sin rearmar la red
            _ambientAudioPlayer.Mute = false;
            _ambientAudioPlayer.Volume = Math.Clamp(settings.AmbientAudioVolume, 0, 100);
            return;
        }

        StopAmbientAudio();

        try
        {
            // Throws for a URL that is not absolute; the catch below logs it and releases any
            // partial state.
            var uri = new Uri(url, UriKind.Absolute);
            var media = new Media(_libVlc, uri);

            // Audio-only explícito: sin video ni render visual, mínima carga
            media.AddOption(":no-video");
            media.AddOption(":no-video-title-show");
            // Network caching is kept within 300–10000 ms.
            media.AddOption($":network-caching={Math.Clamp(settings.NetworkCachingMs, 300, 10000)}");
            if (settings.AmbientAudioLoop)
                media.AddOption(":input-repeat=65535"); // loop continuo

            var player = new MediaPlayer(_libVlc)
            {
                Mute = false,
                Volume = Math.Clamp(settings.AmbientAudioVolume, 0, 100)
            };

            // Fields are assigned before Play, so a failed start reaches StopAmbientAudio through
            // the catch and the new player and media are released.
            _ambientAudioMedia = media;
            _ambientAudioPlayer = player;
            _ambientAudioRuntimeUrl = url;
            _ambientAudioLoopRuntime = settings.AmbientAudioLoop;

            if (!player.Play(media))
                throw new InvalidOperationException("LibVLC no pudo iniciar el audio ambiental.");

            LoggingService.Info($"Audio ambiental iniciado: {url}");
        }
        catch (Exception ex)
        {
            LoggingService.Warn("Audio ambiental no disponible: " + ex.Message);
            StopAmbientAudio();
        }
    }
    private static string NormalizeAmbientAudioUrl(string? value)
    {
        // Returns an empty string, meaning no ambient audio, for blank input, for a URI whose
        // scheme is not http, https or file, and for a path not already accepted as a URI unless
        // it is rooted and the file exists.
        value = value?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(value)) return "";

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" or "file")
            return uri.AbsoluteUri;

        // A rooted path that reaches this line is used only if the file exists, and is turned into
        // a file URI.
        if (Path.IsPathRooted(value) && File.Exists(value)) return new Uri(value).AbsoluteUri;
        return "";
    }

    private void StopAmbientAudio()
    {
        // Captura refs y limpia campos en el hilo UI
        var player = _ambientAudioPlayer;
        var media = _ambientAudioMedia;
        // Fields are cleared synchronously, so a SyncAmbientAudio call right after sees no player
        // and builds a new one.
        _ambientAudioPlayer = null;
        _ambientAudioMedia = null;
        _ambientAudioRuntimeUrl = "";
        _ambientAudioLoopRuntime = false;

        if (player is null && media is null) return;

        // Dispose del MediaPlayer de audio en background: libvlc_media_player_release/stop
        // bloquean (hasta ~4 s contra network-caching) y en el hilo UI dejaban la app sin respuesta.
        var releaseTask = DesktopSurfaceWindow.ReleaseOffUiThread(player, media);

        // Appended to the earlier releases instead of replacing them, so Dispose waits on every
        // release still pending.
        _ambientAudioCleanupTask = Task.WhenAll(_ambientAudioCleanupTask, releaseTask);
    }

    public void ApplyAudio(AppSettings settings)
    {
        _settings = settings;
        foreach (var session in _sessions)
            session.Window.ApplyAudio(settings, ShouldEnableAudio(session, settings) && session.CurrentStream?.ForceMute != true);

        SyncAmbientAudio(settings);
    }

    public int ApplyWallpaperOpacity(int opacityPercent)
    {
        var applied = 0;
        foreach (var session in _sessions)
        {
            // Returns how many surfaces accepted the opacity.
            if (session.Window.ApplyOpacity(opacityPercent)) applied++;
        }
        return applied;
    }

    public void ApplyFit(VideoFitMode fitMode)
    {
        foreach (var session in _sessions)
            session.Window.ApplyFit(fitMode);
    }
    public int ApplyPlaybackRates(AppSettings settings)
    {
        _settings = settings;
        var applied = 0;
        // Iterates over a copy of the list. Each surface's stream is replaced by the settings
        // entry with the same id, so later retries reopen the updated copy; surfaces whose stream
        // is gone are skipped.
        foreach (var session in _sessions.ToList())
        {
            if (session.CurrentStream is null) continue;
            var current = settings.Streams.FirstOrDefault(x => string.Equals(x.Id, session.CurrentStream.Id, StringComparison.OrdinalIgnoreCase));
            if (current is null) continue;
            session.CurrentStream = current;
            if (session.Window.ApplyPlaybackRate(current.PlaybackRate)) applied++;
        }

        if (_globalStream is not null)
        {
            // The global stream is refreshed the same way, so a later rebuild replays the updated
            // entry.
            var current = settings.Streams.FirstOrDefault(x => string.Equals(x.Id, _globalStream.Id, StringComparison.OrdinalIgnoreCase));
            if (current is not null) _globalStream = current;
        }

        return applied;
    }

    public void SetDesktopWatchInterval(int seconds)
    {
        foreach (var session in _sessions)
            session.Window.ConfigureBounds(GetTargetBounds(session.Key, _settings ?? new AppSettings()), seconds);
    }

    public bool EnsureWallpaperVisible()
    {
        bool ok = true;
        foreach (var session in _sessions)
            ok &= session.Window.EnsureWallpaperVisible();
        return ok;
    }

    public void HideWallpaper()
    {
        foreach (var session in _sessions)
            session.Window.HideWallpaper();
        // The players keep their state; only the surfaces are hidden, and the layout is marked
        // inactive so display changes no longer replay.
        _layoutActive = false;
    }

    public void TogglePause()
    {
        if (_sessions.Count == 0) return;
        // The direction is decided once: if any surface is playing, the playing ones are paused;
        // otherwise every surface is toggled to resume. The ambient player follows the same
        // decision.
        bool shouldPause = IsPlaying;
        foreach (var session in _sessions)
        {
            if (shouldPause && session.Window.IsPlaying) session.Window.TogglePause();
            else if (!shouldPause) session.Window.TogglePause();
        }
        if (_ambientAudioPlayer is not null)
        {
            try { if (shouldPause && _ambientAudioPlayer.IsPlaying) _ambientAudioPlayer.Pause(); else if (!shouldPause) _ambientAudioPlayer.SetPause(false); } catch { }
        }
    }

    public void Stop()
    {
        // Recovery is suppressed only while the players stop, so stop-induced events schedule no
        // retries; the sessions are kept for reuse by the next Play.
        _suppressRecovery = true;
        foreach (var session in _sessions)
        {
            session.RetryTimer.Stop();
            try { session.Window.StopFast(); } catch { }
        }
        _suppressRecovery = false;
        _layoutActive = false;
        StopAmbientAudio();
    }

    public bool ReattachToDesktop()
    {
        // Returns false when there are no surfaces; otherwise every surface is attempted.
        if (_sessions.Count == 0) return false;
        bool ok = true;
        foreach (var session in _sessions)
            ok &= session.Window.ReattachToDesktop();
        return ok;
    }

    /// <summary>
    /// Leaves recovery suppressed; the next Play clears it.
    /// </summary>
    public void Close() { _suppressRecovery = true; DisposeSessions(); }

    private void DisposeSessions()
    {
        // Iterates over a copy, and each handler is removed before its window is disposed, so late
        // events do not reach this orchestrator.
        foreach (var session in _sessions.ToList())
        {
            try { session.Window.PlayerEventReceived -= Surface_PlayerEventReceived; }
            catch { }
            session.Dispose();
        }
        _sessions.Clear();
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so the display handler and retry ticks that run during shutdown
        // do nothing.
        _disposed = true;
        _suppressRecovery = true;

        Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
        _topologyDebounceTimer.Stop();

        foreach (var session in _sessions)
        {
            try { session.Window.StopFast(); } catch { }
        }

        // Dispose de scope en threads de fondo + espera corta y acotada; LibVLC se libera solo
        // cuando todos los Stop/Dispose terminaron (evita libvlc_release con reentrada concurrente).
        StopAmbientAudio();

        var cleanupTasks = _sessions
            .Select(s => s.Window.GetPendingCleanupTask())
            .Append(_ambientAudioCleanupTask)
            .ToArray();

        // Wait returns false on timeout, and a faulted task throws; both leave this false.
        bool mediaPlayersDone = true;
        try
        {
            if (cleanupTasks.Length > 0)
                mediaPlayersDone = Task.WhenAll(cleanupTasks).Wait(TimeSpan.FromMilliseconds(1800));
        }
        catch
        {
            mediaPlayersDone = false;
        }

        DisposeSessions();

        // LibVLC is released only after every player release has finished; otherwise it is left
        // alive.
        if (mediaPlayersDone)
        {
            try { _libVlc.Dispose(); } catch { }
        }
        else
        {
            LoggingService.Warn("Cierre: algún MediaPlayer seguía liberándose; se omite Dispose de LibVLC para evitar carrera nativa.");
        }

        VlcPopupGuard.Stop();
    }

    /// <summary>
    /// Per-surface state: the window, its stream choice, whether it is the control surface, and its
    /// own retry timer and backoff count.
    /// </summary>
    private sealed class SurfaceSession : IDisposable
    {
        public required string Key { get; init; }
        public required DesktopSurfaceWindow Window { get; init; }
        public required bool FollowsGlobal { get; set; }
        public required bool IsControl { get; set; }
        public required bool IsPrimaryMonitor { get; init; }
        public string FixedStreamId { get; set; } = "";
        public StreamSource? CurrentStream { get; set; }
        public int RetryAttempt { get; set; }
        public required DispatcherTimer RetryTimer { get; init; }

        /// <summary>
        /// Stops the retry timer before closing the window, so no retry can fire on a closed
        /// window; close and dispose errors are each swallowed.
        /// </summary>
        public void Dispose()
        {
            RetryTimer.Stop();
            try { Window.Close(); } catch { }
            try { Window.Dispose(); } catch { }
        }
    }
}
