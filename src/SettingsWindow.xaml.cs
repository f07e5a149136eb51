/*
 * Code-behind for the settings window. It edits a clone of the controller's settings and keeps two
 * background timers: one refreshes resource usage and the connection panel, the other refreshes
 * the live preview. The timers start and stop as the window is shown, hidden, activated or
 * deactivated. Closing normally hides the window so the same instance is reused. Shell requests
 * name a destination, which is stored until the window has loaded and then mapped to a tab index.
 * Tab changes, window size changes and the navigation toggle buttons are kept in step through
 * NavigateToTab, UpdateResponsiveLayout and SyncNavigationSelection.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

public partial class SettingsWindow : Window
{
    private readonly AppController _controller;
    /// <summary>
    /// Holds the result of controller.Settings.Clone(). Every read and write in this window goes
    /// through this copy, not the controller's Settings object.
    /// </summary>
    private AppSettings _working;
    private bool _updatingAuthUi;
    private bool _updatingLanguageUi;
    private bool _catalogVerifyInProgress;
    private bool _singleProbeInProgress;
    private bool _catalogAdvancedVisible;
    private bool _catalogDetailedView;
    private bool _updatingAmbientUi;
    private bool _updatingAmbientSpeedUi;
    private bool _ambientDetailedView;
    private bool _monitorDetailedView;
    private string? _pendingShellDestination;
    private ICollectionView? _streamsView;
    private readonly DispatcherTimer _resourceTimer;
    private readonly DispatcherTimer _previewTimer;
    private bool _previewBusy;
    private string? _lastPreviewPath;
    private bool _updatingWallpaperOpacityUi;

    /// <summary>
    /// Translates with _working.Language, so the text follows the language held in this window's
    /// working copy.
    /// </summary>
    private string L(string source) => LocalizationService.T(_working.Language, source);
    private string LF(string sourceFormat, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, L(sourceFormat), args);
    private readonly SettingsService _settingsService = new();
    /// <summary>
    /// The public camera catalog is read once, when the window is constructed.
    /// </summary>
    private readonly List<PublicCameraEntry> _catalogAll = PublicCameraCatalogService.GetCatalog().ToList();
    private bool _updatingCatalogUi = true;
    private string _ambientFilter = "";
    private readonly ProcessResourceSampler _resourceSampler = new();

    public ObservableCollection<StreamChoice> StreamChoices { get; } = [];
    public ObservableCollection<MonitorRow> MonitorRows { get; } = [];
    public ObservableCollection<MonitorChoice> AudioMonitorChoices { get; } = [];
    public ObservableCollection<StreamSource> AmbientSources { get; } = [];

    public SettingsWindow(AppController controller)
    {
        InitializeComponent();
        DataContext = this;
        MainTabs.SelectedIndex = 0;
        _controller = controller;
        // Settings edits here change the cloned object, not the instance held by the controller.
        _working = controller.Settings.Clone();
        _resourceTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // Fires every 2 seconds. Background priority lets input and rendering run ahead of these
        // refreshes.
        _resourceTimer.Tick += (_, _) =>
        {
            RefreshResourceUsage();
            RefreshConnectionPanel();
        };

        _previewTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(2.5)
        };
        _previewTimer.Tick += async (_, _) => await RefreshLivePreviewAsync();
        // A window being constructed has not been shown yet, so this branch normally does not run.
        // The IsVisibleChanged handler below starts the timers once the window appears.
        if (IsVisible)
        {
            _resourceTimer.Start();
            if (IsActive && _working.ShowLivePreviewInApp)
                _previewTimer.Start();
        }
        RefreshResourceUsage();
        LoadWorkingSettings();
        InitializePublicCatalog();
        // The Count check is needed because Math.Clamp throws when max is below min (here max
        // would be -1). With 3 streams, a LastStreamIndex of 7 becomes 2 and -1 becomes 0.
        if (_working.Streams.Count > 0)
            StreamsGrid.SelectedIndex = Math.Clamp(_working.LastStreamIndex, 0, _working.Streams.Count - 1);

        _controller.StateChanged += Controller_StateChanged;
        ApplyLocalization();
        MainTabs.SelectedIndex = 0;
        SyncNavigationSelection();
        // Called once directly so the window shows the controller's current state without waiting
        // for the next StateChanged event.
        Controller_StateChanged();
        Loaded += SettingsWindow_Loaded;
        SizeChanged += SettingsWindow_SizeChanged;
        // On show, the timers are started and everything is refreshed at once instead of waiting
        // for the first tick. The preview timer starts only if the window is active and the
        // preview is enabled. On hide, both timers stop, so nothing is sampled while the window is
        // hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                if (!_resourceTimer.IsEnabled)
                    _resourceTimer.Start();
                if (IsActive && _working.ShowLivePreviewInApp && !_previewTimer.IsEnabled)
                    _previewTimer.Start();
                RefreshResourceUsage();
                RefreshConnectionPanel();
                _ = RefreshLivePreviewAsync();
            }
            else
            {
                _resourceTimer.Stop();
                _previewTimer.Stop();
            }
        };
        Activated += (_, _) =>
        {
            if (IsVisible && _working.ShowLivePreviewInApp && !_previewTimer.IsEnabled)
                _previewTimer.Start();
            _ = RefreshLivePreviewAsync();
        };
        // Together with Activated, this means the preview timer runs only while the window has
        // focus.
        Deactivated += (_, _) => _previewTimer.Stop();
        // Unless App.IsExiting is true, closing is cancelled and the window is hidden. This also
        // happens when Application.Current is not an App, because the null result is not true.
        // Closed therefore runs only on the exiting path.
        Closing += (_, e) =>
        {
            if ((System.Windows.Application.Current as App)?.IsExiting != true)
            {
                e.Cancel = true;
                Hide();
            }
        };
        Closed += (_, _) =>
        {
            _previewTimer.Stop();
            if (!string.IsNullOrWhiteSpace(_lastPreviewPath))
            {
                // Removes the last preview file. Any exception from the delete is swallowed.
                try { File.Delete(_lastPreviewPath); } catch { }
                _lastPreviewPath = null;
            }
        };
    }

    public void ApplyExternalStartupSetting(bool enabled)
    {
        // Calls from other threads are re-posted to the UI thread with BeginInvoke. The caller
        // returns before the value is applied.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ApplyExternalStartupSetting(enabled));
            return;
        }

        _working.StartWithWindows = enabled;
        if (StartWithWindowsCheck is not null)
            StartWithWindowsCheck.IsChecked = enabled;
    }

    public void ApplyExternalMiniControllerSetting(bool enabled)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => ApplyExternalMiniControllerSetting(enabled));
            return;
        }

        _working.ShowMiniController = enabled;
        if (MiniControllerCheck is not null)
            MiniControllerCheck.IsChecked = enabled;
    }

    public void OpenFromShell(string? destination)
    {
        // If the window has not loaded yet, the stored destination is applied later by
        // SettingsWindow_Loaded.
        _pendingShellDestination = destination;
        if (!IsLoaded)
            return;
        ApplyShellDestination();
    }

    private void ApplyShellDestination()
    {
        var destination = _pendingShellDestination;
        // Cleared before use so each request is applied only once.
        _pendingShellDestination = null;
        // Matching ignores case and surrounding spaces, so " Monitors " selects tab 3. A null or
        // unknown destination falls back to tab 0. The indexes match the mapping in
        // SyncNavigationSelection.
        switch (destination?.Trim().ToLowerInvariant())
        {
            case "ambient":
                NavigateToTab(8, forceLayout: true);
                break;
            case "palencia":
                OpenCatalogCollection("Palencia en directo");
                break;
            case "space":
                NavigateToTab(8, forceLayout: true);
                SelectAmbientFilter("Espacio y estrellas");
                RefreshAmbientSources();
                break;
            case "add-url":
                NavigateToTab(1, forceLayout: true);
                QuickUrlBox.Focus();
                QuickUrlBox.SelectAll();
                break;
            case "open-local":
                NavigateToTab(1, forceLayout: true);
                AddLocalVideo_Click(this, new RoutedEventArgs());
                break;
            case "monitors":
                NavigateToTab(3, forceLayout: true);
                break;
            case "sources":
                NavigateToTab(1, forceLayout: true);
                StreamsSearchBox.Focus();
                break;
            default:
                NavigateToTab(0, forceLayout: true);
                break;
        }
    }

    private void SettingsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        RefreshResourceUsage();
        LivePreviewToggle.IsChecked = _working.ShowLivePreviewInApp;
        _ = RefreshLivePreviewAsync();
        // Posted at Loaded priority so navigation and the responsive layout run after the initial
        // layout pass has finished.
        Dispatcher.BeginInvoke(() =>
        {
            if (!string.IsNullOrWhiteSpace(_pendingShellDestination))
                ApplyShellDestination();
            else
                NavigateToTab(0, forceLayout: true);
            UpdateResponsiveLayout();
        }, DispatcherPriority.Loaded);
    }

    private void SettingsWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateResponsiveLayout();
    }

    private void NavigateToTab(int index, bool forceLayout = false)
    {
        // Indexes outside the tab range are ignored.
        if (index < 0 || index >= MainTabs.Items.Count)
            return;

        if (MainTabs.SelectedIndex != index)
            MainTabs.SelectedIndex = index;
        SyncNavigationSelection();

        // Forces a synchronous measure and arrange, so the new tab's content is laid out before
        // callers such as ApplyShellDestination focus controls inside it.
        if (forceLayout)
        {
            MainTabs.InvalidateMeasure();
            MainTabs.InvalidateArrange();
            MainTabs.UpdateLayout();
        }
    }

    private void UpdateResponsiveLayout()
    {
        if (!IsLoaded)
            return;

        // The size checks require a value above 0, so an unmeasured window is not treated as
        // compact. Example: at 1280×900 only compactHeight is true. The summary and subtitle are
        // hidden and the compact state text is shown, but the footer info stays visible.
        var compactHeight = ActualHeight > 0 && ActualHeight < 1000;
        var compactWidth = ActualWidth > 0 && ActualWidth < 1180;
        var compact = compactHeight || compactWidth;

        SummaryGrid.Visibility = compactHeight ? Visibility.Collapsed : Visibility.Visible;
        HeaderSubtitleText.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        CompactStateText.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        FooterInfoText.Visibility = compactWidth ? Visibility.Collapsed : Visibility.Visible;
        if (AmbientDetailedViewButton is not null)
            AmbientDetailedViewButton.Visibility = compactWidth ? Visibility.Collapsed : Visibility.Visible;
        HeaderGrid.Margin = compact ? new Thickness(20, 10, 20, 8) : new Thickness(20, 16, 20, 14);
        FooterPanel.Margin = compactHeight ? new Thickness(20, 7, 20, 7) : new Thickness(20, 14, 20, 14);

        // A narrow width switches both detailed views off and resets their columns. Widening the
        // window again does not switch them back on.
        if (compactWidth)
        {
            if (_ambientDetailedView)
            {
                _ambientDetailedView = false;
                UpdateAmbientColumnMode();
            }

            if (_monitorDetailedView)
            {
                _monitorDetailedView = false;
                UpdateMonitorColumnMode();
            }
        }
    }

    private void NavButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the tab index. A missing or non-numeric Tag does nothing.
        if (sender is not FrameworkElement fe || !int.TryParse(fe.Tag?.ToString(), out var index))
            return;

        NavigateToTab(index);
    }

    private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that bubbles up from selectors nested inside the
        // tabs, so only changes coming from MainTabs itself are handled.
        if (!ReferenceEquals(e.Source, MainTabs))
            return;

        SyncNavigationSelection();
        UpdateResponsiveLayout();
        // Returning to the home tab triggers an immediate preview refresh when the preview is
        // enabled and the window is active.
        if (MainTabs.SelectedIndex == 0 && IsActive && _working.ShowLivePreviewInApp)
            _ = RefreshLivePreviewAsync();
    }

    private void SyncNavigationSelection()
    {
        // Returns early while the navigation buttons are not yet assigned.
        if (NavHome is null)
            return;

        // Each tab index from 0 to 8 checks exactly one navigation button. Any other index leaves
        // all of them unchecked.
        var selectedIndex = MainTabs.SelectedIndex;
        NavHome.IsChecked = selectedIndex == 0;
        NavSources.IsChecked = selectedIndex == 1;
        NavCatalog.IsChecked = selectedIndex == 2;
        NavDisplays.IsChecked = selectedIndex == 3;
        NavPlayback.IsChecked = selectedIndex == 4;
        NavStability.IsChecked = selectedIndex == 5;
        NavBackup.IsChecked = selectedIndex == 6;
        NavAbout.IsChecked = selectedIndex == 7;
        NavAmbient.IsChecked = selectedIndex == 8;
    }
}
