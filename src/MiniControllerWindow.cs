/*
 * Keeps a small playback panel in step with an AppController: the constructor subscribes to
 * StateChanged and OnClosed unsubscribes, and each state change redraws the stream name, status
 * and play/pause glyph. Button clicks call straight into the controller, while settings and
 * disable requests are raised as events for the owner. Closing only hides the window unless
 * ForceClose has run first.
 */
using System.Windows;
using System.Windows.Input;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

public partial class MiniControllerWindow : Window
{
    private readonly AppController _controller;
    /// <summary>
    /// Set only by ForceClose; while false, OnClosing cancels every close and hides the window
    /// instead.
    /// </summary>
    private bool _allowClose;
    private bool _positionInitialized;
    private AppLanguage _lastLanguage;

    public event Action? OpenSettingsRequested;
    public event Action? DisableRequested;

    public MiniControllerWindow(AppController controller)
    {
        InitializeComponent();
        _controller = controller;
        _controller.StateChanged += Controller_StateChanged;
        Loaded += MiniControllerWindow_Loaded;
        _lastLanguage = _controller.Settings.Language;
        LocalizationService.ApplyToWindow(this, _lastLanguage);
        UpdateState();
    }

    private void MiniControllerWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (!_positionInitialized)
        {
            var area = SystemParameters.WorkArea;
            // Places the window at the bottom-right of the work area with an 18-unit margin,
            // clamped to stay 12 units inside the top-left. Example: an area spanning 0 to 1920
            // and a 300-wide window give Left = max(12, 1602) = 1602.
            Left = Math.Max(area.Left + 12, area.Right - Width - 18);
            Top = Math.Max(area.Top + 12, area.Bottom - Height - 18);
            _positionInitialized = true;
        }

        _lastLanguage = _controller.Settings.Language;
        LocalizationService.ApplyToWindow(this, _lastLanguage);
        UpdateState();
    }

    private void Controller_StateChanged()
    {
        // When StateChanged arrives off the UI thread, the update is queued on the dispatcher,
        // because WPF controls may only be touched from their own thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(UpdateState);
            return;
        }

        UpdateState();
    }

    private void UpdateState()
    {
        // Localization is reapplied only when the language differs from the last one applied, not
        // on every state change.
        if (_lastLanguage != _controller.Settings.Language)
        {
            _lastLanguage = _controller.Settings.Language;
            LocalizationService.ApplyToWindow(this, _lastLanguage);
        }

        SourceText.Text = _controller.CurrentStreamName;
        StatusText.Text = _controller.StatusText;
        // The play glyph shows when the status source equals "Pausado", ignoring case, or nothing
        // is playing; PlayPause_Click then resumes a paused stream or restarts when nothing is
        // active.
        var paused = string.Equals(_controller.StatusSource, "Pausado", StringComparison.OrdinalIgnoreCase)
                     || !_controller.HasActivePlayback;
        PlayPauseButton.Content = paused ? "▶" : "⏸";
        PlayPauseButton.ToolTip = LocalizationService.T(_controller.Settings.Language, paused ? "Reanudar" : "Pausar");
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => _controller.Previous();

    private void PlayPause_Click(object sender, RoutedEventArgs e)
    {
        if (_controller.HasActivePlayback)
        {
            _controller.TogglePause();
            return;
        }

        _controller.RestartCurrent();
    }

    private void Next_Click(object sender, RoutedEventArgs e) => _controller.Next();
    private void Stop_Click(object sender, RoutedEventArgs e) => _controller.Stop();

    private void OpenSettings_Click(object sender, RoutedEventArgs e)
        => OpenSettingsRequested?.Invoke();

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DisableRequested?.Invoke();
        Hide();
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        try
        {
            DragMove();
        }
        catch
        {
            // El usuario pudo soltar el botón antes de que WPF iniciara el arrastre.
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        if (!_allowClose)
        {
            e.Cancel = true;
            DisableRequested?.Invoke();
            Hide();
            return;
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _controller.StateChanged -= Controller_StateChanged;
        base.OnClosed(e);
    }

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }
}
