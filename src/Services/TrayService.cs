using System.Drawing;
using Forms = System.Windows.Forms;

namespace DesktopStream.Services;

/// <summary>
/// The notification-area icon and its menu; the program lives here while no window is open.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly AppController _controller;
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ToolStripMenuItem _settingsItem = new();
    private readonly Forms.ToolStripMenuItem _pauseItem = new();
    private readonly Forms.ToolStripMenuItem _nextItem = new();
    private readonly Forms.ToolStripMenuItem _stopItem = new();
    private readonly Forms.ToolStripMenuItem _startupItem = new();
    private readonly Forms.ToolStripMenuItem _exitItem = new();

    public event Action? OpenSettingsRequested;
    public event Action? ExitRequested;
    public event Action<bool>? StartupChanged;

    public TrayService(AppController controller)
    {
        _controller = controller;
        _settingsItem.Click += (_, _) => OpenSettingsRequested?.Invoke();
        _pauseItem.Click += (_, _) => _controller.TogglePause();
        _nextItem.Click += (_, _) => _controller.Next();
        _stopItem.Click += (_, _) => _controller.Stop();
        _startupItem.Click += (_, _) => ToggleStartup();
        _exitItem.Click += (_, _) => ExitRequested?.Invoke();
        var menu = new Forms.ContextMenuStrip();
        menu.Items.AddRange([_settingsItem, new Forms.ToolStripSeparator(), _pauseItem, _nextItem, _stopItem,
            new Forms.ToolStripSeparator(), _startupItem, new Forms.ToolStripSeparator(), _exitItem]);
        // Texts follow the state and the language, so they are refreshed each time the menu opens;
        // the registry is read only then, not at every state change.
        menu.Opening += (_, _) =>
        {
            _startupItem.Checked = StartupService.IsEnabled();
            UpdateMenu();
        };

        _icon = new Forms.NotifyIcon
        {
            // No icon file ships; the exe's own icon, else the system's application icon.
            Icon = (Environment.ProcessPath is { } exe ? Icon.ExtractAssociatedIcon(exe) : null) ?? SystemIcons.Application,
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => OpenSettingsRequested?.Invoke();
        // The controller raises StateChanged on the UI thread, which owns the icon.
        _controller.StateChanged += UpdateMenu;
        UpdateMenu();
    }

    private void UpdateMenu()
    {
        bool paused = string.Equals(_controller.StatusSource, "Pausado", StringComparison.OrdinalIgnoreCase) || !_controller.HasActivePlayback;
        var language = _controller.Settings.Language;
        _settingsItem.Text = LocalizationService.T(language, "Configuración");
        _pauseItem.Text = LocalizationService.T(language, paused ? "Reanudar" : "Pausar");
        _nextItem.Text = LocalizationService.T(language, "Siguiente");
        _stopItem.Text = LocalizationService.T(language, "Detener");
        _startupItem.Text = LocalizationService.T(language, "Iniciar con Windows");
        _exitItem.Text = LocalizationService.T(language, "Salir");
        // NotifyIcon.Text is limited to 127 characters.
        string tip = $"Desktop Stream · {_controller.StatusText} · {_controller.CurrentStreamName}";
        _icon.Text = tip.Length > 127 ? tip[..127] : tip;
    }

    private void ToggleStartup()
    {
        bool enabled = !StartupService.IsEnabled();
        try
        {
            StartupService.SetEnabled(enabled);
        }
        catch (Exception ex)
        {
            LoggingService.Error("No se pudo cambiar el inicio con Windows", ex);
            return;
        }
        // The controller's copy is kept in step so that a later ApplySettings doesn't undo it.
        _controller.Settings.StartWithWindows = enabled;
        _startupItem.Checked = enabled;
        StartupChanged?.Invoke(enabled);
    }

    public void Dispose()
    {
        _controller.StateChanged -= UpdateMenu;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
