/*
 * Starts the tray-resident desktop streaming app and keeps it to one process per session with a
 * named mutex. A second launch forwards its arguments to the running instance and exits. The first
 * instance loads settings, decides on safe mode, then builds the desktop window, the controller
 * and the tray before starting playback. Shell commands that arrive before startup completes wait
 * in a queue and are replayed once the controller is ready. Shutdown goes through one guarded path
 * that tears down windows and services in a fixed order and records a clean exit only if startup
 * had finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole process lifetime and released in OnExit, so the name stays taken while
    /// this instance runs.
    /// </summary>
    private Mutex? _singleInstance;
    private SingleInstanceCommandService? _commandService;
    private SettingsWindow? _settingsWindow;
    private MiniControllerWindow? _miniControllerWindow;
    private AppController? _controller;
    private SettingsService? _settingsService;
    private DesktopWindow? _desktopWindow;
    private TrayService? _tray;
    private bool _startupCompleted;

    /// <summary>
    /// Filled and drained only on the dispatcher thread: forwarded commands are marshalled there by
    /// BeginInvoke and startup runs there, so a plain Queue is enough.
    /// </summary>
    private readonly Queue<(string[] Args, bool FromSecondaryInstance)> _pendingCommands = new();

    /// <summary>
    /// Set once by ExitApplication so repeated exit requests from the tray or a failed startup tear
    /// things down only once.
    /// </summary>
    public bool IsExiting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Runs before base.OnStartup so the DPI mode is set before any window exists.
        DpiAwarenessService.EnsurePerMonitorV2();

        base.OnStartup(e);

        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        DispatcherUnhandledException += App_DispatcherUnhandledException;
        TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

        // createdNew is false when another process in the same session already created this name;
        // in that case this process does not own the mutex.
        _singleInstance = new Mutex(true, @"Local\DesktopStream.SingleInstance", out bool createdNew);

        if (!createdNew)
        {
            // With no arguments "--show" is sent, so launching the app again brings the running
            // instance's settings window forward.
            var commandSent = SingleInstanceCommandService.TrySendToRunningInstance(e.Args.Length == 0 ? new[] { "--show" } : e.Args, 1500);

            if (!commandSent)
            {
                var language = LocalizationService.FromCulture(CultureInfo.CurrentUICulture);
                MessageBox.Show(
                    LocalizationService.T(language, "Desktop Stream ya está ejecutándose."),
                    "Desktop Stream",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Nothing else has been created yet, and _startupCompleted stays false, so OnExit will
            // not mark a clean exit for this process.
            Shutdown();
            return;
        }

        _commandService = new SingleInstanceCommandService();
        // The event may fire off the UI thread, so handling is posted to the dispatcher; true
        // marks the command as coming from another process.
        _commandService.CommandReceived += args => Dispatcher.BeginInvoke(() => HandleExternalCommand(args, true));
        _commandService.Start();

        // Closing the settings or mini controller window must not end the app; only
        // ExitApplication's Shutdown does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        LoggingService.Info($"=== Inicio de Desktop Stream {AppInfoService.Version} ===");
        try
        {
            _settingsService = new SettingsService();
            AppSettings settings = _settingsService.Load();
            // Replaces the saved value with what StartupService reports now, so the UI reflects
            // the real startup registration.
            settings.StartWithWindows = StartupService.IsEnabled();
            LocalizationService.ApplyCulture(settings.Language);
            ThemeService.Apply(settings.Theme);

            LibVlcBootstrapService.Initialize();
            // Must be read before MarkRunning, which would otherwise overwrite the marker left by
            // the previous run.
            bool previousRunWasUnclean = RuntimeSafetyService.PreviousRunWasUnclean();
            RuntimeSafetyService.MarkRunning();

            // Any of three triggers enables safe mode: the "--safe-mode" argument, holding Ctrl at
            // launch, or an unclean previous exit when AutoSafeModeAfterCrash is on.
            bool safeMode = e.Args.Any(a => string.Equals(a, "--safe-mode", StringComparison.OrdinalIgnoreCase)) ||
                            Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ||
                            (previousRunWasUnclean && settings.AutoSafeModeAfterCrash);

            if (previousRunWasUnclean)
            {
                LoggingService.Warn("Se detectó un cierre anterior no limpio.");
            }
            if (safeMode)
            {
                LoggingService.Warn("Inicio en modo seguro: reproducción automática desactivada para esta ejecución.");
            }

            _desktopWindow = new DesktopWindow();
            _controller = new AppController(_settingsService, settings, _desktopWindow, safeMode);
            _controller.StateChanged += Controller_StateChanged;

            _tray = new TrayService(_controller);
            _tray.OpenSettingsRequested += ShowSettings;
            _tray.ExitRequested += ExitApplication;
            _tray.StartupChanged += enabled => _settingsWindow?.ApplyExternalStartupSetting(enabled);

            // StateChanged events raised during Start are ignored because _startupCompleted is
            // still false; the explicit ReconcileMiniController call afterwards catches up on that
            // state.
            _controller.Start();
            _startupCompleted = true;
            ReconcileMiniController();
            JumpListService.Apply(_controller.Settings);
            // Runs after _startupCompleted is set, so replayed commands are executed instead of
            // being queued again.
            DrainPendingCommands();

            // A recognised shell command decides what to show; otherwise settings open in safe
            // mode, or when StartHidden is off and the launch is not an "--autostart".
            if (HasShellCommand(e.Args))
            { 
                HandleExternalCommand(e.Args, fromSecondaryInstance: false); 
            
            }

            else if (safeMode || (!settings.StartHidden && !e.Args.Any(a => string.Equals(a, "--autostart", StringComparison.OrdinalIgnoreCase))))
            {
                ShowSettings();
            }
        }
        catch (Exception ex)
        {
            LoggingService.Error("Fallo crítico durante el inicio", ex);
            MessageBox.Show(
                LocalizationService.T("Desktop Stream no pudo iniciarse.") + "\n\n" + ex.Message,
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // If the failure came before _startupCompleted was set, ExitApplication does not mark
            // a clean exit, so the next launch sees an unclean run.
            ExitApplication();
        }
    }

    /// <summary>
    /// The flags listed here must match the branches in HandleExternalCommand; "--safe-mode" and
    /// "--autostart" are deliberately not shell commands.
    /// </summary>
    private static bool HasShellCommand(string[] args)
    {
        return args.Any(a =>
            a.Equals("--show", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--ambient", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--palencia", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--space", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--add-url", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--open-local", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--monitors", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--sources", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--toggle-pause", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--next", StringComparison.OrdinalIgnoreCase) ||
            a.Equals("--stop", StringComparison.OrdinalIgnoreCase) ||
            a.StartsWith("--play-id=", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every argument is acted on in order, so "--next --show" both advances playback and opens
    /// settings.
    /// </summary>
    private void HandleExternalCommand(string[] args, bool fromSecondaryInstance)
    {
        if (_controller is null || !_startupCompleted)
        {
            // Commands arriving before the controller exists are held until DrainPendingCommands
            // replays them.
            _pendingCommands.Enqueue((args, fromSecondaryInstance));
            return;
        }
        bool handled = false;
        foreach (var arg in args)
        {
            if (arg.Equals("--show", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                handled = true;
            }
            else if (arg.Equals("--ambient", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                _settingsWindow?.OpenFromShell("ambient");
                handled = true;
            }
            else if (arg.Equals("--palencia", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                _settingsWindow?.OpenFromShell("palencia");
                handled = true;
            }
            else if (arg.Equals("--space", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                _settingsWindow?.OpenFromShell("space");
                handled = true;
            }
            else if (arg.Equals("--add-url", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                _settingsWindow?.OpenFromShell("add-url");
                handled = true;
            }
            else if (arg.Equals("--open-local", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                _settingsWindow?.OpenFromShell("open-local");
                handled = true;
            }
            else if (arg.Equals("--monitors", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                _settingsWindow?.OpenFromShell("monitors");
                handled = true;
            }
            else if (arg.Equals("--sources", StringComparison.OrdinalIgnoreCase))
            {
                ShowSettings();
                _settingsWindow?.OpenFromShell("sources");
                handled = true;
            }
            else if (arg.Equals("--toggle-pause", StringComparison.OrdinalIgnoreCase))
            {
                _controller.TogglePause();
                handled = true;
            }
            else if (arg.Equals("--next", StringComparison.OrdinalIgnoreCase))
            {
                _controller.Next();
                handled = true;
            }
            else if (arg.Equals("--stop", StringComparison.OrdinalIgnoreCase))
            {
                _controller.Stop();
                handled = true;
            }
            else if (arg.StartsWith("--play-id=", StringComparison.OrdinalIgnoreCase))
            {
                // Takes everything after the first '=' and trims it, so "--play-id= abc " yields
                // "abc".
                var id = arg[(arg.IndexOf('=') + 1)..].Trim();
                // The id match ignores case and only counts enabled streams; an unknown or
                // disabled id opens settings instead.
                var index = _controller.Settings.Streams.FindIndex(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase) && s.Enabled);
                if (index >= 0)
                {
                    _controller.PlayIndex(index);
                }
                else
                {
                    ShowSettings();
                }
                handled = true;
            }
        }

        // A running instance cannot restart in safe mode, so a second launch asking for it stops
        // playback and explains how to get a full safe start.
        if (fromSecondaryInstance && args.Any(a => a.Equals("--safe-mode", StringComparison.OrdinalIgnoreCase)))
        {
            _controller.Stop();
            ShowSettings();
            MessageBox.Show(
                LocalizationService.T(_controller.Settings.Language, "Desktop Stream ya estaba abierto. Se ha detenido la reproducción. Para un inicio seguro completo, cierra la aplicación y usa de nuevo «Iniciar en modo seguro»."),
                "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Information);
            handled = true;
        }

        // A second launch whose arguments matched nothing still opens settings, so the user gets
        // visible feedback.
        if (!handled && fromSecondaryInstance)
        {
            ShowSettings();
        }
    }

    /// <summary>
    /// Each call to HandleExternalCommand here runs the command, since startup has completed and
    /// nothing is queued again.
    /// </summary>
    private void DrainPendingCommands()
    {
        while (_pendingCommands.Count > 0)
        {
            var command = _pendingCommands.Dequeue();
            HandleExternalCommand(command.Args, command.FromSecondaryInstance);
        }
    }

    /// <summary>
    /// The event can be raised from a non-UI thread, so reconciling is posted to the dispatcher
    /// when needed.
    /// </summary>
    private void Controller_StateChanged()
    {
        if (!_startupCompleted)
        {
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            ReconcileMiniController();
        }
        else
        {
            Dispatcher.BeginInvoke(ReconcileMiniController);
        }
    }

    /// <summary>
    /// The mini controller window is created lazily once, then only shown or hidden to follow
    /// ShowMiniController.
    /// </summary>
    private void ReconcileMiniController()
    {
        if (_controller is null)
        {
            return;
        }

        if (_controller.Settings.ShowMiniController)
        {
            if (_miniControllerWindow is null)
            {
                _miniControllerWindow = new MiniControllerWindow(_controller);
                _miniControllerWindow.OpenSettingsRequested += ShowSettings;
                _miniControllerWindow.DisableRequested += DisableMiniController;
            }

            if (!_miniControllerWindow.IsVisible)
            {
                _miniControllerWindow.Show();
            }
        }
        else if (_miniControllerWindow?.IsVisible == true)
        {
            _miniControllerWindow.Hide();
        }
    }

    private void DisableMiniController()
    {
        // Returns early when the setting is already off, so repeated disable requests change
        // nothing.
        if (_controller is null ||
            !_controller.Settings.ShowMiniController)
        {
            return;
        }

        _controller.SetMiniControllerEnabled(enabled: false);
        // Keeps an open settings window's checkbox in step with the change made from the mini
        // controller.
        _settingsWindow?.ApplyExternalMiniControllerSetting(enabled: false);
    }

    private void ShowSettings()
    {
        // Invoke is synchronous, so callers on other threads return only after the window is
        // shown.
        Dispatcher.Invoke(() =>
        {
            if (_controller is null)
            {
                return;
            }

            // One settings window is created and reused on every later call.
            _settingsWindow ??= new SettingsWindow(_controller);

            _settingsWindow.Show();

            _settingsWindow.WindowState = WindowState.Normal;

            _settingsWindow.Activate();

            // Setting and clearing Topmost pulls the window in front of other apps without leaving
            // it pinned on top.
            _settingsWindow.Topmost = true;
            _settingsWindow.Topmost = false;

            _settingsWindow.Focus();
        });
    }

    private void ExitApplication()
    {
        // Each teardown step has its own try so one failing component does not stop the rest or
        // block Shutdown.
        Dispatcher.Invoke(() =>
        {
            if (IsExiting)
            {
                return;
            }

            IsExiting = true;
            LoggingService.Info("Cierre solicitado");

            try { _settingsWindow?.Close(); } catch { }
            try { _miniControllerWindow?.ForceClose(); } catch { }

            try
            {
                if (_controller is not null)
                {
                    // Unsubscribing before Stop keeps state changes during shutdown from showing
                    // the mini controller again.
                    _controller.StateChanged -= Controller_StateChanged;
                }
            }
            catch { }

            try { _controller?.Stop(); } catch { }
            try { _tray?.Dispose(); } catch { }
            try { _controller?.Dispose(); } catch { }
            // The desktop window is disposed before it is closed.
            try { _desktopWindow?.Dispose(); } catch { }
            try { _desktopWindow?.Close(); } catch { }

            if (_startupCompleted)
            {
                RuntimeSafetyService.MarkCleanExit();
            }

            Shutdown();
        });
    }

    private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        LoggingService.Error("Excepción WPF no controlada", e.Exception);
        // Marking the exception handled keeps the app running after a UI error instead of
        // terminating.
        e.Handled = true;
        MessageBox.Show(
            LocalizationService.T("Desktop Stream ha recuperado un error de interfaz. El detalle se ha guardado en Logs.") + "\n\n" + e.Exception.Message,
            "Desktop Stream",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    /// <summary>
    /// Only logs; this event cannot stop the process from terminating.
    /// </summary>
    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            LoggingService.Error("Excepción no controlada del dominio", ex);
        }
    }

    private static void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LoggingService.Error("Excepción de tarea no observada", e.Exception);
        // SetObserved keeps the unobserved task exception from being escalated after logging.
        e.SetObserved();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Also covers shutdowns that did not pass through ExitApplication.
        if (_startupCompleted)
        {
            RuntimeSafetyService.MarkCleanExit();
        }
        LoggingService.Info("=== Fin de Desktop Stream ===");
        try { _commandService?.Dispose(); } catch { }
        // ReleaseMutex throws when this thread does not own the mutex, as in a second instance
        // that exited early, so the call is wrapped in a try.
        try { _singleInstance?.ReleaseMutex(); } catch { }
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
