/*
 * Chooses which configured stream to show as the desktop wallpaper, passes it to the desktop
 * window, and reacts to the player events, timers and system events that come back. Public
 * commands, the five dispatcher timers and player events mostly lead into PlayIndexInternal to
 * open a stream, or into HandleFailure to retry, apply a cooldown or rotate. The current index,
 * the retry counter and target, the per-URL cooldown map and the lock and battery pause flags are
 * shared by all of these paths. Network and session events are marshalled to the dispatcher with
 * BeginInvoke before they touch that state. Status text is kept as untranslated source strings and
 * translated again whenever the language changes. Start must be called after construction so that
 * the watchdog and automation timers run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Threading;
using DesktopStream.Models;
using Microsoft.Win32;

namespace DesktopStream.Services;

/// <summary>
/// Subscribes to desktop window events and to static system events in its constructor; Dispose
/// removes the player event handler and the network and session handlers.
/// </summary>
public sealed class AppController : IDisposable
{
    private readonly SettingsService _settingsService;
    private readonly DesktopWindow _desktopWindow;
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// One-shot timer set to the current stream's duration. Its tick stops it, so rotation is only
    /// armed again by ScheduleRotation.
    /// </summary>
    private readonly DispatcherTimer _rotationTimer;
    /// <summary>
    /// Runs every second to check for a start timeout or a stall.
    /// </summary>
    private readonly DispatcherTimer _watchdogTimer;
    /// <summary>
    /// One-shot timer that reopens _retryForIndex after a backoff or cooldown delay.
    /// </summary>
    private readonly DispatcherTimer _retryTimer;
    /// <summary>
    /// One-shot timer for the startup delay before the first stream opens.
    /// </summary>
    private readonly DispatcherTimer _startupTimer;
    /// <summary>
    /// Runs every 20 s for battery pausing and the daily schedule.
    /// </summary>
    private readonly DispatcherTimer _automationTimer;
    private bool _disposed;
    /// <summary>
    /// True from a play request until Playing, EndReached, Error, a start timeout, Stop or a manual
    /// change. While it is true, the watchdog measures the start timeout instead of stalls.
    /// </summary>
    private bool _awaitingStart;
    private DateTimeOffset _playRequestedUtc;
    /// <summary>
    /// Refreshed by Buffering, Progress and Playing events. The watchdog's stall check measures
    /// from this time.
    /// </summary>
    private DateTimeOffset _lastProgressUtc;
    /// <summary>
    /// Counts consecutive failures for the current stream. It is reset on Playing, on non-retry
    /// opens, and once the cooldown has been applied.
    /// </summary>
    private int _retryAttempt;
    /// <summary>
    /// Used only for the countdown text. It is null when no retry is pending.
    /// </summary>
    private DateTimeOffset? _retryDueUtc;
    /// <summary>
    /// Set only when a session lock paused playback, so that unlock knows the pause was its own.
    /// </summary>
    private bool _pausedForSessionLock;
    /// <summary>
    /// Marks a pause made by the battery automation, so that only that pause is resumed when AC
    /// power returns.
    /// </summary>
    private bool _pausedForBattery;
    private bool _sessionLocked;
    /// <summary>
    /// These dates keep the daily schedule to at most one start per window and one stop per day.
    /// </summary>
    private DateOnly? _lastScheduleStartDate;
    private DateOnly? _lastScheduleStopDate;
    /// <summary>
    /// True while playback was started by the schedule. Any user-initiated open clears it, so the
    /// schedule never stops what the user chose.
    /// </summary>
    private bool _scheduleStartedPlayback;
    private readonly Random _random = new();
    /// <summary>
    /// Maps a stream URL to the time its cooldown ends. Keys compare case-insensitively, so URLs
    /// that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _failedUntil = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Index to reopen on the next retry or when the network returns; -1 means nothing is armed.
    /// </summary>
    private int _retryForIndex = -1;
    private string _lastFailure = "";

    public AppSettings Settings { get; private set; }
    public int CurrentStreamIndex { get; private set; } = -1;
    public string StatusSource => _statusSource;
    public string DetailSource => _detailSource;
    /// <summary>
    /// Untranslated sources are kept so that ApplySettings can translate the text again into a new
    /// language.
    /// </summary>
    private string _statusSource = "Preparado";
    private string _detailSource = "";
    public bool IsSafeMode { get; }
    public string StatusText { get; private set; } = "Preparado";
    public string DetailText { get; private set; } = "";
    /// <summary>
    /// Read once at construction, then kept current by NetworkAvailabilityChanged.
    /// </summary>
    public bool NetworkAvailable { get; private set; } = NetworkInterface.GetIsNetworkAvailable();
    public string CurrentVideoResolution { get; private set; } = "";
    public string AutomationSummary { get; private set; } = "Sin automatizaciones activas";
    public event Action? StateChanged;

    public AppController(
        SettingsService settingsService,
        AppSettings settings,
        DesktopWindow desktopWindow,
        bool safeMode = false)
    {
        _settingsService = settingsService;
        Settings = settings;
        _desktopWindow = desktopWindow;
        // Requires a running WPF Application, because Current is dereferenced without a null
        // check.
        _dispatcher = System.Windows.Application.Current!.Dispatcher;
        IsSafeMode = safeMode;
        _rotationTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher);
        _rotationTimer.Tick += (_, _) =>
        {
            _rotationTimer.Stop();
            NextAutomatic();
        };

        _watchdogTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _watchdogTimer.Tick += (_, _) => WatchdogTick();

        _retryTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher);
        // Reopens with preserveRetryCounter, so the exponential backoff keeps growing across
        // attempts. Manual actions set _retryForIndex to -1, which turns this tick into a no-op.
        _retryTimer.Tick += (_, _) =>
        {
            _retryTimer.Stop();
            if (_retryForIndex >= 0)
            {
                PlayIndexInternal(_retryForIndex, userInitiated: false, preserveRetryCounter: true);
            }
        };

        _startupTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher);
        _startupTimer.Tick += (_, _) =>
        {
            _startupTimer.Stop();
            StartPreferredStream();
        };

        _automationTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        _automationTimer.Tick += (_, _) => AutomationTick();

        _desktopWindow.PlayerEventReceived += OnPlayerEvent;
        // Desktop status messages replace only the detail line and leave the main status as it is.
        _desktopWindow.DesktopStatusChanged += status =>
        {
            LoggingService.Info(status);
            _detailSource = status;
            DetailText = LocalizationService.T(Settings.Language, _detailSource);
            RaiseStateChanged();
        };
        // These static events hold a reference to this controller until Dispose unsubscribes them.
        NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
    }

    /// <summary>
    /// Checks in this order: safe mode, then the daily schedule, then autoplay, then the startup
    /// delay. Each check that applies ends the method.
    /// </summary>
    public void Start()
    {
        LoggingService.Info("Desktop Stream iniciado");
        _watchdogTimer.Start();
        _automationTimer.Start();
        UpdateAutomationSummary();

        if (IsSafeMode)
        {
            SetStatus("Modo seguro", "Reproducción automática desactivada en esta ejecución. Revisa la configuración y pulsa Reproducir cuando quieras.");
            return;
        }

        // When the current time falls inside the schedule window, the scheduled stream wins over
        // autoplay and the remembered stream.
        if (TryApplyDailyScheduleWindow())
        {
            return;
        }

        if (!Settings.AutoPlayOnLaunch)
        {
            SetStatus("Preparado", "Reproducción automática desactivada");
            return;
        }

        // A delay of zero or less opens the stream immediately instead of arming the startup
        // timer.
        if (Settings.StartupDelaySeconds <= 0)
        {
            StartPreferredStream();
            return;
        }

        _startupTimer.Interval = TimeSpan.FromSeconds(Settings.StartupDelaySeconds);
        _startupTimer.Start();
        SetStatus("Esperando al escritorio…", $"Inicio en {Settings.StartupDelaySeconds} s");
    }

    /// <summary>
    /// Picks the startup stream in order of preference: the fixed stream, then the remembered last
    /// stream, then the first eligible one.
    /// </summary>
    private void StartPreferredStream()
    {
        if (Settings.Streams.Count == 0)
        {
            SetStatus("Sin streams", "Añade una URL desde Configuración");
            return;
        }

        if (Settings.FixedStreamEnabled && !string.IsNullOrWhiteSpace(Settings.FixedStreamId))
        {
            // The fixed stream is matched by Id and checked with cooldowns ignored.
            var fixedIndex = Settings.Streams.FindIndex(x =>
                string.Equals(x.Id, Settings.FixedStreamId, StringComparison.OrdinalIgnoreCase) && IsEligible(x, true));
            if (fixedIndex >= 0)
            {
                LoggingService.Info("Fuente fija al iniciar: " + Settings.Streams[fixedIndex].Name);
                PlayIndexInternal(fixedIndex, userInitiated: false, preserveRetryCounter: false);
                return;
            }
        }

        // Clamp keeps a stale saved index inside the list. With 3 streams, a saved 7 becomes 2 and
        // a saved -1 becomes 0. Count - 1 cannot be negative here because an empty list returned
        // above.
        var lastIndex = Settings.RememberLastStream
            ? Math.Clamp(Settings.LastStreamIndex, 0, Settings.Streams.Count - 1)
            : -1;
        if (lastIndex >= 0 && IsEligible(Settings.Streams[lastIndex], true))
        {
            // PlayIndex counts as user-initiated, so it also clears any cooldown on this URL.
            PlayIndex(lastIndex);
            return;
        }

        PlayFirstEnabled();
    }

    public void PlayFirstEnabled()
    {
        // Uses the rotation ordering, so group and favorites filters apply and cooldowns are
        // ignored. FirstOrDefault(-1) yields -1 for an empty list.
        var index = OrderedEligibleIndices(true).FirstOrDefault(-1);
        if (index >= 0)
        {
            PlayIndex(index);
            return;
        }

        SetStatus("No hay streams habilitados", "Revisa la lista de URLs");
    }

    public void PlayIndex(int index)
    {
        PlayIndexInternal(index, userInitiated: true, preserveRetryCounter: false);
    }

    /// <summary>
    /// Central open routine that every play path reaches. Out-of-range indices, disabled streams
    /// and unusable URLs return silently with nothing changed. userInitiated clears this URL's
    /// cooldown, the schedule's ownership and the battery pause. preserveRetryCounter keeps the
    /// backoff count for retries and loops.
    /// </summary>
    private void PlayIndexInternal(int index, bool userInitiated, bool preserveRetryCounter)
    {
        if (_disposed || index < 0 || index >= Settings.Streams.Count)
        {
            return;
        }

        var stream = Settings.Streams[index];
        if (!IsUsableUrl(stream.Url) || !stream.Enabled)
        {
            return;
        }

        if (userInitiated)
        {
            _failedUntil.Remove(stream.Url);
            _scheduleStartedPlayback = false;
            _pausedForBattery = false;
        }

        if (!preserveRetryCounter)
        {
            _retryAttempt = 0;
        }

        // Any pending start, retry or rotation is cancelled, so it cannot switch away from the
        // stream being opened.
        _startupTimer.Stop();
        _retryTimer.Stop();
        _retryDueUtc = null;
        _rotationTimer.Stop();
        _retryForIndex = -1;
        // Starts the start-timeout clock. Setting progress to the same instant means a later stall
        // check measures from this open.
        _awaitingStart = true;
        _playRequestedUtc = DateTimeOffset.UtcNow;
        _lastProgressUtc = _playRequestedUtc;
        CurrentVideoResolution = "";
        CurrentStreamIndex = index;
        // With RememberLastStream on, settings are saved on every open, including retries.
        if (Settings.RememberLastStream)
        {
            Settings.LastStreamIndex = index;
            TrySaveSettings();
        }

        SetStatus("Abriendo…", stream.UsesCredentials ? stream.Name + " · 🔒 " + stream.AuthenticationSummary : stream.Name);
        // The URL is passed through the sanitizer before logging, because streams may carry
        // credentials.
        LoggingService.Info($"Abriendo stream [{index}] {stream.Name} | {CredentialService.SanitizeUrlForLog(stream.Url)}");
        // Exceptions thrown synchronously by Play join the same failure path as asynchronous
        // player Error events.
        try
        {
            _desktopWindow.Play(stream, Settings);
        }
        catch (Exception exception)
        {
            LoggingService.Error("Fallo inmediato al abrir " + stream.Name, exception);
            HandleFailure("No se pudo abrir el stream");
        }
    }

    /// <summary>
    /// Clears the battery flag first, so AutomationTick no longer treats this pause as its own to
    /// resume.
    /// </summary>
    public void TogglePause()
    {
        _pausedForBattery = false;
        // With no current stream, a toggle starts the first eligible stream instead.
        if (CurrentStreamIndex < 0)
        {
            PlayFirstEnabled();
            return;
        }

        // After a stop every player is released, so there is nothing to resume: the current
        // stream is opened again, as the mini controller does.
        if (!HasActivePlayback)
        {
            RestartCurrent();
            return;
        }

        _desktopWindow.TogglePause();
    }

    /// <summary>
    /// Cancels every pending timer and flag but keeps CurrentStreamIndex. That lets TogglePause and
    /// RestartCurrent reopen the same stream later.
    /// </summary>
    public void Stop()
    {
        _rotationTimer.Stop();
        _retryTimer.Stop();
        _retryDueUtc = null;
        _startupTimer.Stop();
        _awaitingStart = false;
        _retryForIndex = -1;
        _scheduleStartedPlayback = false;
        _pausedForBattery = false;
        if (Settings.RestoreWindowsWallpaperWhenStopped)
        {
            _desktopWindow.HideWallpaper();
        }

        // Errors while releasing the players are logged only, so the status still changes to
        // stopped.
        try
        {
            _desktopWindow.Stop();
        }
        catch (Exception exception)
        {
            LoggingService.Error("Error al detener reproductores", exception);
        }

        CurrentVideoResolution = "";
        SetStatus("Detenido", Settings.RestoreWindowsWallpaperWhenStopped ? "Fondo de Windows visible" : "Reproductor detenido");
    }

    /// <summary>
    /// Reopens as user-initiated, which clears the cooldown. It falls back to the first eligible
    /// stream when the index is -1 or past the end of the list.
    /// </summary>
    public void RestartCurrent()
    {
        _retryTimer.Stop();
        _rotationTimer.Stop();
        _retryAttempt = 0;
        _retryForIndex = -1;
        if (CurrentStreamIndex >= 0 && CurrentStreamIndex < Settings.Streams.Count)
        {
            PlayIndexInternal(CurrentStreamIndex, userInitiated: true, preserveRetryCounter: false);
            return;
        }

        PlayFirstEnabled();
    }

    /// <summary>
    /// Keeps the main status line and replaces only the detail with the reset notice.
    /// </summary>
    public void ClearRecoveryState()
    {
        _failedUntil.Clear();
        _retryTimer.Stop();
        _retryDueUtc = null;
        _retryAttempt = 0;
        _retryForIndex = -1;
        _lastFailure = "";
        SetStatus(_statusSource, "Cooldowns y estado de recuperación reiniciados");
        LoggingService.Info("Estado de recuperación y cooldowns reiniciados manualmente");
    }

    /// <summary>
    /// Manual stepping uses ManualEligibleIndices, which ignores cooldowns, the rotation group, the
    /// favorites filter and favorites ordering. It walks in list order and wraps around.
    /// </summary>
    public void Next()
    {
        ResetRecoveryForManualChange();
        var index = FindManualNextIndex(CurrentStreamIndex, forward: true);
        if (index >= 0)
        {
            LoggingService.Info("Cambio manual al siguiente stream: " + Settings.Streams[index].Name);
            PlayIndex(index);
        }
    }

    public void Previous()
    {
        ResetRecoveryForManualChange();
        var index = FindManualNextIndex(CurrentStreamIndex, forward: false);
        if (index >= 0)
        {
            LoggingService.Info("Cambio manual al stream anterior: " + Settings.Streams[index].Name);
            PlayIndex(index);
        }
    }

    /// <summary>
    /// Respects cooldowns first: random mode picks randomly, otherwise it steps forward in order.
    /// When every candidate is cooling down, it falls back to sequential order with cooldowns
    /// ignored, so rotation continues. With two streams both in cooldown, the first pass gives -1
    /// and the second gives the other stream.
    /// </summary>
    private void NextAutomatic()
    {
        var index = Settings.RotationMode == RotationMode.Random
            ? FindRandomIndex(ignoreCooldown: false)
            : FindNextIndex(CurrentStreamIndex, forward: true, ignoreCooldown: false);
        if (index < 0)
        {
            index = FindNextIndex(CurrentStreamIndex, forward: true, ignoreCooldown: true);
            if (index < 0)
            {
                SetStatus("Sin streams disponibles", "Todos están desactivados o no son válidos");
                return;
            }
        }

        // Not user-initiated, so existing cooldown entries stay in place.
        PlayIndexInternal(index, userInitiated: false, preserveRetryCounter: false);
    }

    public void ApplySettings(AppSettings newSettings)
    {
        // A fixed stream forces rotation off on the incoming settings object before it is stored.
        if (newSettings.FixedStreamEnabled)
        {
            newSettings.RotationEnabled = false;
        }

        // Replaces the settings wholesale. Cooldowns, the retry state and the current index carry
        // over unchanged.
        Settings = newSettings;
        LocalizationService.ApplyCulture(Settings.Language);
        StatusText = LocalizationService.T(Settings.Language, _statusSource);
        DetailText = LocalizationService.T(Settings.Language, _detailSource);
        StartupService.SetEnabled(Settings.StartWithWindows);
        _desktopWindow.ApplyDisplaySettings(Settings);
        _desktopWindow.ApplyAudio(Settings);
        _desktopWindow.ApplyFit(Settings.FitMode);
        _desktopWindow.ApplyWallpaperOpacity(Settings.WallpaperOpacityPercent);
        _desktopWindow.ApplyPlaybackRates(Settings);
        _desktopWindow.SetDesktopWatchInterval(EffectiveDesktopWatchSeconds(Settings));
        TrySaveSettings();
        // When playing, rotation restarts with the full new duration, so time already spent on the
        // current stream is discarded.
        if (_desktopWindow.IsPlaying)
        {
            ScheduleRotation();
        }
        else
        {
            _rotationTimer.Stop();
        }

        UpdateAutomationSummary();
        JumpListService.Apply(Settings);
        RaiseStateChanged();
    }

    /// <summary>
    /// Preview only: nothing is saved, and the value is clamped to 10–100 %.
    /// </summary>
    public void PreviewWallpaperOpacity(int opacityPercent)
    {
        _desktopWindow.ApplyWallpaperOpacity(Math.Clamp(opacityPercent, 10, 100));
    }

    /// <summary>
    /// Returns early when nothing changes, which avoids a needless save and notification.
    /// </summary>
    public void SetMiniControllerEnabled(bool enabled)
    {
        if (Settings.ShowMiniController == enabled)
        {
            return;
        }

        Settings.ShowMiniController = enabled;
        TrySaveSettings();
        RaiseStateChanged();
    }

    public bool ReattachDesktop()
    {
        var reattached = _desktopWindow.ReattachToDesktop();
        SetStatus(reattached ? "Escritorio reintegrado" : "No se pudo reintegrar", CurrentStreamName);
        return reattached;
    }

    public bool HasActivePlayback => _desktopWindow.HasActivePlayback;

    /// <summary>
    /// While something is playing, the name comes from the window's playback summary rather than
    /// from the settings list.
    /// </summary>
    public string CurrentStreamName => !HasActivePlayback
        ? LocalizationService.T(Settings.Language, "Ninguno")
        : _desktopWindow.PlaybackSummary;

    /// <summary>
    /// Empty when nothing plays or when the index no longer fits the stream list.
    /// </summary>
    public string CurrentStreamUrl
    {
        get
        {
            if (!HasActivePlayback || CurrentStreamIndex < 0 || CurrentStreamIndex >= Settings.Streams.Count)
            {
                return "";
            }

            return Settings.Streams[CurrentStreamIndex].Url;
        }
    }

    public bool TrySavePreviewSnapshot(string filePath, int width = 480, int height = 270)
    {
        return _desktopWindow.TrySavePreviewSnapshot(filePath, width, height);
    }

    public string DisplaySummary => _desktopWindow.DisplaySummary;

    public string DesktopIntegrationSummary => _desktopWindow.DesktopIntegrationSummary;

    public void RefreshDisplays()
    {
        _desktopWindow.RefreshDisplays(Settings);
        SetStatus("Pantallas actualizadas", _desktopWindow.DisplaySummary);
    }

    /// <summary>
    /// Empty until the first failed attempt. With attempt 2 and a maximum of 5, it formats as 2/5.
    /// </summary>
    public string RecoverySummary
    {
        get
        {
            if (_retryAttempt <= 0)
            {
                return "";
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.T(Settings.Language, "Reintento {0}/{1}"),
                _retryAttempt,
                Settings.MaxReconnectAttempts);
        }
    }

    /// <summary>
    /// Ceiling rounds a fractional remainder up, so 0.3 s left shows as 1 s. At or past the due
    /// time, the retrying-now text is shown instead.
    /// </summary>
    public string RetryCountdownSummary
    {
        get
        {
            if (!_retryDueUtc.HasValue)
            {
                return "";
            }

            var seconds = (int)Math.Ceiling((_retryDueUtc.Value - DateTimeOffset.UtcNow).TotalSeconds);
            if (seconds <= 0)
            {
                return LocalizationService.T(Settings.Language, "Reintentando ahora…");
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                LocalizationService.T(Settings.Language, "Próximo intento en {0}s"),
                seconds);
        }
    }

    /// <summary>
    /// Drives the recovery state machine from player notifications. Events that arrive after
    /// Dispose are ignored.
    /// </summary>
    private void OnPlayerEvent(PlayerEvent evt)
    {
        if (_disposed)
        {
            return;
        }

        switch (evt.Kind)
        {
            case PlayerEventKind.Opening:
            {
                // A stale index yields null, and the status then shows the plain connecting text
                // without authentication details.
                var stream = CurrentStreamIndex >= 0 && CurrentStreamIndex < Settings.Streams.Count
                    ? Settings.Streams[CurrentStreamIndex]
                    : null;
                SetStatus(
                    stream?.UsesCredentials == true ? "Autenticando…" : "Conectando…",
                    stream?.UsesCredentials == true ? CurrentStreamName + " · 🔒 " + stream.AuthenticationSummary : CurrentStreamName);
                break;
            }
            case PlayerEventKind.Buffering:
                _lastProgressUtc = DateTimeOffset.UtcNow;
                // Progress from buffering counts as activity. Percentages of 99.5 and above are
                // not shown, so 99.7 leaves the previous status in place.
                if (evt.BufferPercent < 99.5f)
                {
                    SetStatus("Buffering", $"{evt.BufferPercent:0}% · {CurrentStreamName}");
                }
                break;
            // A successful start clears the whole retry state and lifts any cooldown on this URL.
            case PlayerEventKind.Playing:
                _awaitingStart = false;
                _retryDueUtc = null;
                _lastProgressUtc = DateTimeOffset.UtcNow;
                _retryAttempt = 0;
                _retryForIndex = -1;
                if (CurrentStreamIndex >= 0 && CurrentStreamIndex < Settings.Streams.Count)
                {
                    _failedUntil.Remove(Settings.Streams[CurrentStreamIndex].Url);
                }

                if (CurrentStreamIndex >= 0 &&
                    CurrentStreamIndex < Settings.Streams.Count &&
                    Settings.Streams[CurrentStreamIndex].IsImageSource)
                {
                    var imageStream = Settings.Streams[CurrentStreamIndex];
                    // Rates of zero or below count as 1, and the rest are clamped to 0.1–2. The
                    // refresh period is RefreshSeconds / rate, rounded and clamped to 2–3600 s.
                    // For example, 30 s at rate 2 gives 15 s, and 30 s at rate 0.1 gives 300 s.
                    var rate = Math.Clamp(imageStream.PlaybackRate <= 0 ? 1 : imageStream.PlaybackRate, 0.1, 2.0);
                    var refreshSeconds = Math.Clamp((int)Math.Round(imageStream.RefreshSeconds / rate), 2, 3600);
                    var refreshText = string.Format(CultureInfo.InvariantCulture, "actualiza cada {0}s", refreshSeconds);
                    SetStatus("Foto LIVE", $"{CurrentStreamName} · {refreshText} · {rate:0.##}×");
                }
                else
                {
                    var videoStream = CurrentStreamIndex >= 0 && CurrentStreamIndex < Settings.Streams.Count
                        ? Settings.Streams[CurrentStreamIndex]
                        : null;
                    var rate = videoStream == null
                        ? 1
                        : Math.Clamp(videoStream.PlaybackRate <= 0 ? 1 : videoStream.PlaybackRate, 0.1, 2.0);
                    // The rate is appended only when it differs from 1 by 0.001 or more.
                    SetStatus("Vídeo LIVE", Math.Abs(rate - 1) < 0.001 ? CurrentStreamName : $"{CurrentStreamName} · {rate:0.##}×");
                }

                // Each Playing event, including one after a resume, restarts the rotation
                // countdown from the full duration.
                ScheduleRotation();
                break;
            case PlayerEventKind.Progress:
                _lastProgressUtc = DateTimeOffset.UtcNow;
                break;
            case PlayerEventKind.Paused:
                // Pausing halts rotation. The Playing event on resume arms it again.
                _rotationTimer.Stop();
                SetStatus("Pausado", CurrentStreamName);
                break;
            case PlayerEventKind.Stopped:
                // A Stop that happens during a start, a pending retry or an armed retry is part of
                // switching streams, so it does not overwrite the status.
                if (!_awaitingStart && !_retryTimer.IsEnabled && _retryForIndex < 0)
                {
                    SetStatus("Detenido", CurrentStreamName);
                }
                break;
            case PlayerEventKind.EndReached:
                _awaitingStart = false;
                LoggingService.Warn("Fin de stream: " + CurrentStreamName);
                // When rotation is off, a looping stream or the fixed stream reopens at the same
                // index. The reopen is queued on the dispatcher, so it runs after this handler
                // returns. The retry counter is preserved.
                if (CurrentStreamIndex >= 0 &&
                    CurrentStreamIndex < Settings.Streams.Count &&
                    !Settings.RotationEnabled)
                {
                    var current = Settings.Streams[CurrentStreamIndex];
                    if (current.LoopIfFinite ||
                        (Settings.FixedStreamEnabled &&
                         string.Equals(current.Id, Settings.FixedStreamId, StringComparison.OrdinalIgnoreCase)))
                    {
                        var sameIndex = CurrentStreamIndex;
                        _dispatcher.BeginInvoke(() => PlayIndexInternal(sameIndex, userInitiated: false, preserveRetryCounter: true));
                        break;
                    }
                }

                // Otherwise the end leads to the next stream, to a failure-driven reconnect, or to
                // nothing, depending on the settings.
                if (Settings.RotationEnabled)
                {
                    NextAutomatic();
                }
                else if (Settings.AutoReconnect)
                {
                    HandleFailure("El stream finalizó");
                }
                break;
            case PlayerEventKind.VideoInfo:
                // Ignores reports with a zero dimension. The resolution replaces the detail line
                // without changing the main status.
                if (evt.VideoWidth > 0 && evt.VideoHeight > 0)
                {
                    CurrentVideoResolution = $"{evt.VideoWidth}×{evt.VideoHeight}";
                    _detailSource = CurrentStreamName + " · " + CurrentVideoResolution;
                    DetailText = LocalizationService.T(Settings.Language, _detailSource);
                    RaiseStateChanged();
                }
                break;
            case PlayerEventKind.Error:
                _awaitingStart = false;
                LoggingService.Warn("LibVLC informó de error: " + CurrentStreamName);
                HandleFailure("Error de reproducción");
                break;
        }
    }

    /// <summary>
    /// Works in two phases. While a start is pending, it enforces the start timeout. After that, it
    /// detects stalls by measuring how long it has been since the last progress.
    /// </summary>
    private void WatchdogTick()
    {
        if (_disposed || CurrentStreamIndex < 0)
        {
            return;
        }

        var now = DateTimeOffset.UtcNow;
        if (_awaitingStart)
        {
            var waited = now - _playRequestedUtc;
            // The start timeout is not clamped, so a value of 0 fails on the first tick after the
            // open.
            if (waited.TotalSeconds >= Settings.PlaybackStartTimeoutSeconds)
            {
                _awaitingStart = false;
                LoggingService.Warn($"Timeout de inicio tras {waited.TotalSeconds:0}s: {CurrentStreamName}");
                try
                {
                    // Exceptions from Stop are swallowed, so HandleFailure still runs.
                    _desktopWindow.Stop();
                }
                catch
                {
                }

                HandleFailure("Tiempo de conexión agotado");
            }

            return;
        }

        // Stall checks are skipped when recovery is off, when not playing (which includes paused),
        // or when paused for a session lock.
        if (!Settings.RecoverStalledPlayback || !_desktopWindow.IsPlaying || _pausedForSessionLock)
        {
            return;
        }

        if (CurrentStreamIndex >= Settings.Streams.Count)
        {
            return;
        }

        var stream = Settings.Streams[CurrentStreamIndex];
        // The stall timeout is clamped to 30–900 s for video.
        var stallTimeout = Math.Clamp(Settings.PlaybackStallTimeoutSeconds, 30, 900);
        if (stream.IsImageSource)
        {
            var rate = Math.Clamp(stream.PlaybackRate <= 0 ? 1 : stream.PlaybackRate, 0.1, 2.0);
            var refreshSeconds = Math.Clamp((int)Math.Round(stream.RefreshSeconds / rate), 2, 3600);
            // Image sources get at least twice their refresh period plus 20 s, clamped to 60–7200.
            // For example, a 300 s refresh gives 620, which replaces a 60 s setting.
            stallTimeout = Math.Max(stallTimeout, Math.Clamp(refreshSeconds * 2 + 20, 60, 7200));
        }

        var sinceProgress = now - _lastProgressUtc;
        if (sinceProgress.TotalSeconds < stallTimeout)
        {
            return;
        }

        // Resetting the clock makes the next stall check wait a full timeout again.
        _lastProgressUtc = now;
        LoggingService.Warn($"Watchdog: sin progreso durante {sinceProgress.TotalSeconds:0}s · {CurrentStreamName}");
        try
        {
            _desktopWindow.Stop();
        }
        catch
        {
        }

        HandleFailure("Reproducción congelada detectada");
    }

    /// <summary>
    /// Decides in order: an invalid index shows an error; no network arms a retry for when the
    /// connection returns, without counting an attempt; no AutoReconnect shows an error; attempts
    /// within the maximum back off; once attempts are exhausted, a cooldown is applied and the
    /// controller then skips to another stream or retries later.
    /// </summary>
    private void HandleFailure(string reason)
    {
        _rotationTimer.Stop();
        _lastFailure = reason;
        if (CurrentStreamIndex < 0 || CurrentStreamIndex >= Settings.Streams.Count)
        {
            SetStatus("Error", reason);
            return;
        }

        if (!NetworkAvailable)
        {
            SetStatus("Sin red", "Se reintentará al volver la conexión");
            _retryForIndex = CurrentStreamIndex;
            return;
        }

        if (!Settings.AutoReconnect)
        {
            SetStatus("Error", reason);
            return;
        }

        _retryAttempt++;
        if (_retryAttempt <= Settings.MaxReconnectAttempts)
        {
            // The delay is min(60, base × 2^(attempt−1)). With a base of 5, attempts 1 to 5 wait
            // 5, 10, 20, 40 and 60 s, because 80 is capped to 60.
            var exponent = Math.Max(0, _retryAttempt - 1);
            var delay = Math.Min(60, Settings.RetryBaseDelaySeconds * (int)Math.Pow(2, exponent));
            ScheduleRetry(CurrentStreamIndex, delay, $"{reason} · reintento {_retryAttempt}/{Settings.MaxReconnectAttempts}");
            return;
        }

        var stream = Settings.Streams[CurrentStreamIndex];
        // The cooldown is keyed by URL. It only affects automatic selection, because
        // PlayIndexInternal itself never checks it.
        _failedUntil[stream.Url] = DateTimeOffset.UtcNow.AddSeconds(Settings.FailedStreamCooldownSeconds);
        LoggingService.Warn($"Stream en cooldown {Settings.FailedStreamCooldownSeconds}s: {stream.Name}");
        // Reset so that the round of retries after the cooldown counts from 1 again.
        _retryAttempt = 0;
        var isFixedStream = Settings.FixedStreamEnabled &&
                            string.Equals(stream.Id, Settings.FixedStreamId, StringComparison.OrdinalIgnoreCase);
        // Skips ahead only for a non-fixed stream, with SkipFailedStream on, and when some other
        // stream outside cooldown passes the rotation filters.
        if (!isFixedStream &&
            Settings.SkipFailedStream &&
            OrderedEligibleIndices(false).Any(i => i != CurrentStreamIndex))
        {
            SetStatus("Stream omitido temporalmente", stream.Name + " · probando otro");
            NextAutomatic();
            return;
        }

        // Otherwise the same stream is retried once the cooldown period has passed.
        ScheduleRetry(
            CurrentStreamIndex,
            Settings.FailedStreamCooldownSeconds,
            isFixedStream
                ? reason + " · fuente fija, nuevo intento tras cooldown"
                : reason + " · nuevo intento tras cooldown");
    }

    /// <summary>
    /// Sets the retry target and due time together. The delay is clamped to 1–3600 s.
    /// </summary>
    private void ScheduleRetry(int index, int seconds, string detail)
    {
        _retryTimer.Stop();
        _retryForIndex = index;
        _retryTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(seconds, 1, 3600));
        _retryDueUtc = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(seconds, 1, 3600));
        _retryTimer.Start();
        SetStatus("Reconectando…", $"{detail} · {seconds}s");
    }

    /// <summary>
    /// Arms rotation only when no fixed stream is set, rotation is enabled, the index is valid and
    /// at least two streams are eligible with cooldowns ignored.
    /// </summary>
    private void ScheduleRotation()
    {
        _rotationTimer.Stop();
        if (Settings.FixedStreamEnabled ||
            !Settings.RotationEnabled ||
            CurrentStreamIndex < 0 ||
            CurrentStreamIndex >= Settings.Streams.Count)
        {
            return;
        }

        if (OrderedEligibleIndices(true).Count < 2)
        {
            return;
        }

        // The stream's duration is clamped to 10 s–24 h.
        var duration = Math.Clamp(Settings.Streams[CurrentStreamIndex].DurationSeconds, 10, 86400);
        _rotationTimer.Interval = TimeSpan.FromSeconds(duration);
        _rotationTimer.Start();
    }

    /// <summary>
    /// Filters by enabled state and usable URL, optional cooldown, rotation group and favorites.
    /// Results keep list order unless FavoritesFirst is set. With favorites at indices 2 and 0 of
    /// four streams, the order becomes 0, 2, 1, 3.
    /// </summary>
    private List<int> OrderedEligibleIndices(bool ignoreCooldown)
    {
        var candidates = Settings.Streams
            .Select((stream, index) => new { stream, index })
            .Where(x => IsEligible(x.stream, ignoreCooldown));

        if (!string.IsNullOrWhiteSpace(Settings.RotationGroup))
        {
            candidates = candidates.Where(x =>
                string.Equals(x.stream.Group, Settings.RotationGroup, StringComparison.OrdinalIgnoreCase));
        }

        if (Settings.RotationFavoritesOnly)
        {
            candidates = candidates.Where(x => x.stream.Favorite);
        }

        if (Settings.FavoritesFirst)
        {
            candidates = candidates
                .OrderByDescending(x => x.stream.Favorite)
                .ThenBy(x => x.index);
        }

        return candidates.Select(x => x.index).ToList();
    }

    /// <summary>
    /// Also removes expired cooldown entries as a side effect, so an expired entry is gone after
    /// this check.
    /// </summary>
    private bool IsEligible(StreamSource stream, bool ignoreCooldown)
    {
        if (!stream.Enabled || !IsUsableUrl(stream.Url))
        {
            return false;
        }

        if (ignoreCooldown)
        {
            return true;
        }

        if (!_failedUntil.TryGetValue(stream.Url, out var failedUntil))
        {
            return true;
        }

        if (failedUntil <= DateTimeOffset.UtcNow)
        {
            _failedUntil.Remove(stream.Url);
            return true;
        }

        return false;
    }

    private List<int> ManualEligibleIndices()
    {
        return Settings.Streams
            .Select((stream, index) => new { stream, index })
            .Where(x => x.stream.Enabled && IsUsableUrl(x.stream.Url))
            .Select(x => x.index)
            .ToList();
    }

    private int FindManualNextIndex(int current, bool forward)
    {
        return StepThrough(ManualEligibleIndices(), current, forward);
    }

    private int FindNextIndex(int current, bool forward, bool ignoreCooldown)
    {
        return StepThrough(OrderedEligibleIndices(ignoreCooldown), current, forward);
    }

    /// <summary>
    /// Steps through the indices and wraps around. With [1, 4, 6], forward from 6 gives 1 and
    /// backward from 1 gives 6. A current index that is not in the list yields the first entry, and
    /// a single-entry list always yields that entry.
    /// </summary>
    private static int StepThrough(List<int> indices, int current, bool forward)
    {
        if (indices.Count == 0)
        {
            return -1;
        }

        if (indices.Count == 1)
        {
            return indices[0];
        }

        var position = indices.IndexOf(current);
        if (position < 0)
        {
            return indices[0];
        }

        return forward
            ? indices[(position + 1) % indices.Count]
            : indices[(position - 1 + indices.Count) % indices.Count];
    }

    /// <summary>
    /// With two or more candidates, the current stream is excluded, so random rotation never
    /// repeats a stream back to back. The candidate list cannot be empty here because it holds
    /// distinct indices.
    /// </summary>
    private int FindRandomIndex(bool ignoreCooldown)
    {
        var indices = OrderedEligibleIndices(ignoreCooldown);
        if (indices.Count == 0)
        {
            return -1;
        }

        if (indices.Count == 1)
        {
            return indices[0];
        }

        var others = indices.Where(i => i != CurrentStreamIndex).ToList();
        return others[_random.Next(others.Count)];
    }

    /// <summary>
    /// Accepts only absolute http, https, rtsp and file URIs. Relative or unparsable strings fail.
    /// </summary>
    private static bool IsUsableUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttp ||
                uri.Scheme == Uri.UriSchemeHttps ||
                uri.Scheme == "rtsp" ||
                uri.Scheme == Uri.UriSchemeFile);
    }

    /// <summary>
    /// The handler is queued on the dispatcher before it touches any controller state. Losing the
    /// network cancels a pending retry and arms the current stream. Regaining it restarts the
    /// attempt count and retries after 1 s.
    /// </summary>
    private void NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        _dispatcher.BeginInvoke(() =>
        {
            NetworkAvailable = e.IsAvailable;
            LoggingService.Info(e.IsAvailable ? "Red disponible" : "Red no disponible");
            if (!e.IsAvailable)
            {
                _retryTimer.Stop();
                _retryDueUtc = null;
                // A stream the user stopped is not armed for a retry.
                if (CurrentStreamIndex >= 0 && HasActivePlayback)
                {
                    _retryForIndex = CurrentStreamIndex;
                }

                SetStatus("Sin red", "Esperando recuperación de conectividad");
                return;
            }

            if (_retryForIndex >= 0 && Settings.AutoReconnect)
            {
                _retryAttempt = 0;
                ScheduleRetry(_retryForIndex, 1, "Red recuperada");
                return;
            }

            RaiseStateChanged();
        });
    }

    /// <summary>
    /// Returns early after Dispose and marshals the rest to the dispatcher. It handles only lock
    /// and unlock reasons.
    /// </summary>
    private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _dispatcher.BeginInvoke(() =>
        {
            if (e.Reason == SessionSwitchReason.SessionLock)
            {
                _sessionLocked = true;
                // Pausing is done with TogglePause, so it happens only while the window reports
                // that it is playing.
                if (Settings.PauseWhenSessionLocked && _desktopWindow.IsPlaying)
                {
                    _pausedForSessionLock = true;
                    _rotationTimer.Stop();
                    _desktopWindow.TogglePause();
                    SetStatus("Pausado por bloqueo", "Ahorro de recursos mientras Windows está bloqueado");
                }
            }
            else if (e.Reason == SessionSwitchReason.SessionUnlock)
            {
                _sessionLocked = false;
                if (_pausedForSessionLock)
                {
                    // On unlock: if the machine is on battery and battery pausing is on, the pause
                    // becomes battery-owned; otherwise the stream resumes unless a battery pause
                    // is pending; with ResumeAfterUnlock off, it stays paused.
                    var resume = Settings.ResumeAfterUnlock;
                    _pausedForSessionLock = false;
                    if (resume && Settings.PauseWhenOnBattery && IsOnBattery())
                    {
                        _pausedForBattery = true;
                        SetStatus("Pausado por batería", "Windows desbloqueado · se mantiene el ahorro por batería");
                    }
                    else if (resume && !_pausedForBattery)
                    {
                        _desktopWindow.TogglePause();
                        SetStatus("Reanudando…", CurrentStreamName);
                        ScheduleRotation();
                    }
                    else if (!resume)
                    {
                        SetStatus("Pausado", "Windows desbloqueado · reanudación automática desactivada");
                    }
                }

                // Runs the automation immediately, so battery and schedule changes that happened
                // during the lock apply now.
                AutomationTick();
            }
        });
    }

    /// <summary>
    /// Handles battery pause and resume, then applies the daily schedule and refreshes the summary.
    /// </summary>
    private void AutomationTick()
    {
        if (_disposed)
        {
            return;
        }

        try
        {
            var onBattery = IsOnBattery();
            if (Settings.PauseWhenOnBattery && onBattery && !_pausedForBattery && _desktopWindow.IsPlaying)
            {
                _pausedForBattery = true;
                _rotationTimer.Stop();
                _desktopWindow.TogglePause();
                SetStatus("Pausado por batería", "Ahorro de recursos mientras el equipo funciona con batería");
            }
            else if (_pausedForBattery && !onBattery && !_sessionLocked)
            {
                var resume = Settings.ResumeWhenBackOnAc;
                _pausedForBattery = false;
                if (resume && !_pausedForSessionLock)
                {
                    _desktopWindow.TogglePause();
                    SetStatus("Reanudando…", CurrentStreamName);
                    ScheduleRotation();
                }
            }
        }
        catch
        {
        }

        TryApplyDailyScheduleWindow();
        UpdateAutomationSummary();
    }

    /// <summary>
    /// Only an Offline power line counts as battery. Unknown states or errors count as AC.
    /// </summary>
    private static bool IsOnBattery()
    {
        try
        {
            return System.Windows.Forms.SystemInformation.PowerStatus.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Starts the scheduled stream once per window and stops it once per day. It returns true only
    /// when it has just started playback.
    /// </summary>
    private bool TryApplyDailyScheduleWindow()
    {
        if (!Settings.DailyScheduleEnabled || IsSafeMode)
        {
            return false;
        }

        // Times must be HH:mm in invariant form. Unparsable times, or equal start and stop times,
        // leave the schedule inactive.
        if (!TimeOnly.TryParseExact(Settings.DailyScheduleStart, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start) ||
            !TimeOnly.TryParseExact(Settings.DailyScheduleStop, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var stop) ||
            start == stop)
        {
            return false;
        }

        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(now);
        var time = TimeOnly.FromDateTime(now);
        var crossesMidnight = start > stop;
        var insideWindow = crossesMidnight
            ? time >= start || time < stop
            : time >= start && time < stop;
        // For a window such as 22:00–06:00, 02:00 is inside and belongs to the previous day's
        // window. That way, one night produces a single start.
        var windowDate = crossesMidnight && time < stop ? today.AddDays(-1) : today;

        if (insideWindow && _lastScheduleStartDate != windowDate)
        {
            // Uses the enabled stream with the configured Id, otherwise the first enabled stream
            // with a usable URL.
            var index = Settings.Streams.FindIndex(x =>
                x.Enabled && string.Equals(x.Id, Settings.DailyScheduleStreamId, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                index = Settings.Streams.FindIndex(x => x.Enabled && IsUsableUrl(x.Url));
            }

            if (index < 0)
            {
                return false;
            }

            // The date is recorded before opening, so the stream is not restarted within the same
            // window even if the user stops it.
            _lastScheduleStartDate = windowDate;
            _scheduleStartedPlayback = true;
            LoggingService.Info("Programación diaria: inicio · " + Settings.Streams[index].Name);
            PlayIndexInternal(index, userInitiated: false, preserveRetryCounter: false);
            return true;
        }

        // Stops only playback that the schedule itself started, and at most once per calendar day.
        if (!insideWindow && _scheduleStartedPlayback && _lastScheduleStopDate != today)
        {
            _lastScheduleStopDate = today;
            _scheduleStartedPlayback = false;
            LoggingService.Info("Programación diaria: detener");
            Stop();
        }

        return false;
    }

    private void UpdateAutomationSummary()
    {
        var parts = new List<string>();
        if (Settings.DailyScheduleEnabled)
        {
            parts.Add($"{LocalizationService.T(Settings.Language, "Horario")} {Settings.DailyScheduleStart}–{Settings.DailyScheduleStop}");
        }

        if (Settings.FixedStreamEnabled)
        {
            var fixedName = Settings.Streams
                .FirstOrDefault(x => string.Equals(x.Id, Settings.FixedStreamId, StringComparison.OrdinalIgnoreCase))
                ?.Name;
            parts.Add(string.IsNullOrWhiteSpace(fixedName)
                ? LocalizationService.T(Settings.Language, "Fuente fija")
                : LocalizationService.T(Settings.Language, "Fuente fija") + ": " + fixedName);
        }

        if (Settings.PauseWhenOnBattery)
        {
            parts.Add("ahorro en batería");
        }

        if (Settings.AmbientAudioEnabled && !string.IsNullOrWhiteSpace(Settings.AmbientAudioUrl))
        {
            parts.Add("audio ambiental");
        }

        if (IsSafeMode)
        {
            parts.Add("modo seguro");
        }

        AutomationSummary = parts.Count == 0
            ? LocalizationService.T(Settings.Language, "Sin automatizaciones activas")
            : string.Join(" · ", parts.Select(p => LocalizationService.T(Settings.Language, p)));
    }

    /// <summary>
    /// The watch interval is clamped to 2–30 s. Quality caps it at 3 s and Eco raises it to at
    /// least 10 s. For example, 5 becomes 3, 10 or 5 respectively.
    /// </summary>
    private static int EffectiveDesktopWatchSeconds(AppSettings settings)
    {
        var seconds = Math.Clamp(settings.DesktopWatchSeconds, 2, 30);
        return settings.ResourceProfile switch
        {
            ResourceProfile.Quality => Math.Min(seconds, 3),
            ResourceProfile.Eco => Math.Max(seconds, 10),
            _ => seconds
        };
    }

    /// <summary>
    /// Clears the pending retry and the start timeout before a manual switch. Cooldowns are left as
    /// they are.
    /// </summary>
    private void ResetRecoveryForManualChange()
    {
        _retryTimer.Stop();
        _retryDueUtc = null;
        _retryAttempt = 0;
        _retryForIndex = -1;
        _awaitingStart = false;
    }

    private void SetStatus(string status, string detail = "")
    {
        _statusSource = status;
        _detailSource = detail;
        StatusText = LocalizationService.T(Settings.Language, _statusSource);
        DetailText = LocalizationService.T(Settings.Language, _detailSource);
        RaiseStateChanged();
    }

    /// <summary>
    /// Raises the event synchronously on the dispatcher thread and queues it from any other thread.
    /// </summary>
    private void RaiseStateChanged()
    {
        if (_dispatcher.CheckAccess())
        {
            StateChanged?.Invoke();
            return;
        }

        _dispatcher.BeginInvoke(() => StateChanged?.Invoke());
    }

    /// <summary>
    /// Save failures are logged and shown in the status instead of being thrown.
    /// </summary>
    private void TrySaveSettings()
    {
        try
        {
            _settingsService.Save(Settings);
        }
        catch (Exception exception)
        {
            LoggingService.Error("No se pudo guardar la configuración", exception);
            SetStatus("Aviso", "No se pudo guardar settings.json");
        }
    }

    /// <summary>
    /// Calling it again does nothing. It stops every timer and unsubscribes, but does not stop the
    /// players.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChanged;
        SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        _rotationTimer.Stop();
        _watchdogTimer.Stop();
        _retryTimer.Stop();
        _startupTimer.Stop();
        _automationTimer.Stop();
        _desktopWindow.PlayerEventReceived -= OnPlayerEvent;
    }
}
