using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;
using DesktopStream.Models;
using DesktopStream.Services;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using Rectangle = System.Drawing.Rectangle;
using WpfImage = System.Windows.Controls.Image;

namespace DesktopStream;

/// <summary>
/// One wallpaper surface: a borderless window parented to the desktop's wallpaper layer (the
/// WorkerW behind the icons), showing a LibVLC player in a native child window or, for image
/// sources, a picture downloaded again on every refresh.
/// </summary>
public sealed class DesktopSurfaceWindow : IDisposable
{
    private readonly LibVLC _libVlc;
    private readonly string _key;
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _watchTimer;
    private Rectangle _bounds;
    private Window? _window;
    private WpfImage? _image;
    private IntPtr _hwnd;
    private IntPtr _video;
    private IntPtr _layer;
    private MediaPlayer? _player;
    private Media? _media;
    private CancellationTokenSource? _imageCts;
    private BitmapSource? _imageSource;
    private bool _imagePaused;
    private StreamSource? _stream;
    private AppSettings? _settings;
    private bool _enableAudio;
    private bool _visibilityWanted;
    private bool _closed;
    // Set when the window was found destroyed, and kept until a source plays again, since the
    // desktop layer may only come back some ticks later.
    private bool _replayPending;
    private double _rate = 1;
    private int _opacity = 100;
    private VideoFitMode _fit = VideoFitMode.Contain;
    private string _status = "Pendiente de reproducir";
    private Task _cleanupTask = Task.CompletedTask;

    public event Action<DesktopSurfaceWindow, PlayerEvent>? PlayerEventReceived;
    public event Action<string>? DesktopStatusChanged;

    public string DeviceName { get; }
    public bool IsPlaying => _imageCts is not null ? !_imagePaused : _player?.IsPlaying == true;
    public bool IsWallpaperVisible => IsAttached && _window?.IsVisible == true;
    public string DesktopIntegrationSummary => LocalizationService.T(_status);

    private bool IsAlive => _hwnd != IntPtr.Zero && IsWindow(_hwnd);
    // GetParent reports the owner of a non-child window, so the real parent is read with GetAncestor.
    private bool IsAttached => IsAlive && IsWindow(_layer) && GetAncestor(_hwnd, 1) == _layer;

    public DesktopSurfaceWindow(LibVLC libVlc, string key, string deviceName, bool isPrimary, Rectangle bounds, int desktopWatchSeconds)
    {
        _libVlc = libVlc;
        _key = key;
        DeviceName = deviceName;
        _bounds = bounds;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _watchTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = TimeSpan.FromSeconds(Math.Max(1, desktopWatchSeconds))
        };
        _watchTimer.Tick += (_, _) => Reattach(force: false);
        Attach(automatic: false);
        _watchTimer.Start();
    }

    public void Play(StreamSource stream, AppSettings settings, bool enableAudio)
    {
        // StopFast clears _stream first, so showing the surface here never replays the old source.
        StopFast();
        EnsureWallpaperVisible();
        // A source started here answers any re-attach that was still waiting to replay.
        _replayPending = false;
        _stream = stream;
        _settings = settings;
        _enableAudio = enableAudio;
        _rate = stream.PlaybackRate;
        ApplyOpacity(settings.WallpaperOpacityPercent);

        bool image = stream.IsImageSource;
        if (_video != IntPtr.Zero) ShowWindow(_video, image ? 0 : 5);
        if (_image is not null) _image.Visibility = image ? Visibility.Visible : Visibility.Collapsed;
        if (image)
        {
            _imageCts = new CancellationTokenSource();
            ApplyFit(settings.FitMode);
            _ = RunImageFeedAsync(stream, settings.PlaybackStartTimeoutSeconds, _imageCts.Token);
            return;
        }

        var media = new Media(_libVlc, CredentialService.BuildRuntimeUri(stream));
        VlcMediaConfigurator.Configure(media, stream, settings);
        var player = new MediaPlayer(_libVlc)
        {
            Hwnd = _video,
            EnableHardwareDecoding = true,
            EnableKeyInput = false,
            EnableMouseInput = false
        };
        HookEvents(player);
        // Fields are set before Play, so a failed Play can still be released by StopFast.
        _player = player;
        _media = media;
        ApplyAudio(settings, enableAudio);
        ApplyFit(settings.FitMode);
        if (!player.Play(media))
            throw new InvalidOperationException("LibVLC no pudo iniciar la reproducción.");
        ApplyPlaybackRate(stream.PlaybackRate);
    }

    public void TogglePause()
    {
        if (_imageCts is not null)
        {
            _imagePaused = !_imagePaused;
            Raise(new PlayerEvent(_imagePaused ? PlayerEventKind.Paused : PlayerEventKind.Playing));
            return;
        }
        _player?.Pause();
    }

    public void StopFast()
    {
        _stream = null;
        _imageCts?.Cancel();
        _imageCts = null;
        _imagePaused = false;
        _imageSource = null;
        if (_image is not null) _image.Source = null;

        var player = _player;
        var media = _media;
        _player = null;
        _media = null;
        if (player is null && media is null) return;

        _cleanupTask = Task.WhenAll(_cleanupTask, ReleaseOffUiThread(player, media));
    }

    /// <summary>
    /// LibVLC's stop and release block (up to the network caching), so they run off the UI thread.
    /// </summary>
    internal static Task ReleaseOffUiThread(MediaPlayer? player, Media? media) => Task.Run(() =>
    {
        try { player?.Stop(); } catch { }
        try { player?.Dispose(); } catch { }
        try { media?.Dispose(); } catch { }
    });

    public Task GetPendingCleanupTask() => _cleanupTask;

    public void ConfigureBounds(Rectangle bounds, int watchSeconds)
    {
        _bounds = bounds;
        _watchTimer.Interval = TimeSpan.FromSeconds(Math.Max(1, watchSeconds));
        Place();
        ApplyFit(_fit);
    }

    public void ApplyAudio(AppSettings settings, bool enable)
    {
        _enableAudio = enable;
        if (_player is null) return;
        _player.Volume = Math.Clamp(settings.Volume, 0, 100);
        _player.Mute = !enable;
    }

    public void ApplyFit(VideoFitMode fitMode)
    {
        _fit = fitMode;
        if (_image is not null) _image.Stretch = fitMode == VideoFitMode.Cover ? Stretch.UniformToFill : Stretch.Uniform;
        // Cover crops the frame to the surface's aspect ratio, so the scaled frame fills it.
        if (_player is not null)
            _player.CropGeometry = fitMode == VideoFitMode.Cover && _bounds.Height > 0 ? $"{_bounds.Width}:{_bounds.Height}" : "";
    }

    public bool ApplyOpacity(int opacityPercent)
    {
        _opacity = Math.Clamp(opacityPercent, 0, 100);
        if (_hwnd == IntPtr.Zero) return false;
        // The layered style is dropped at 100 % so full opacity draws the video without redirection.
        int exStyle = GetWindowLong(_hwnd, GwlExStyle);
        if (_opacity >= 100)
        {
            SetWindowLong(_hwnd, GwlExStyle, exStyle & ~WsExLayered);
            // Windows asks for a full repaint after the layered style is removed.
            RedrawWindow(_hwnd, IntPtr.Zero, IntPtr.Zero, RdwInvalidate | RdwErase | RdwAllChildren | RdwFrame);
            return true;
        }
        SetWindowLong(_hwnd, GwlExStyle, exStyle | WsExLayered);
        return SetLayeredWindowAttributes(_hwnd, 0, (byte)(_opacity * 255 / 100), 2);
    }

    public bool ApplyPlaybackRate(double rate)
    {
        _rate = rate;
        // Image sources read the rate at their next refresh.
        if (_imageCts is not null) return true;
        return _player?.SetRate((float)ClampRate(rate)) == 0;
    }

    public void HideWallpaper()
    {
        _visibilityWanted = false;
        if (IsAlive) _window?.Hide();
    }

    public bool EnsureWallpaperVisible()
    {
        _visibilityWanted = true;
        return Reattach(force: false);
    }

    public bool ReattachToDesktop() => Reattach(force: true);

    public bool TrySavePreviewSnapshot(string filePath, int width, int height)
    {
        try
        {
            if (_player is not null)
                return _player.TakeSnapshot(0, filePath, (uint)Math.Max(0, width), (uint)Math.Max(0, height));
            if (_imageSource is not { } source) return false;
            double scale = Math.Min((double)width / source.PixelWidth, (double)height / source.PixelHeight);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(new TransformedBitmap(source, new ScaleTransform(scale, scale))));
            using var file = File.Create(filePath);
            encoder.Save(file);
            return true;
        }
        catch (Exception ex)
        {
            LoggingService.Warn("Mini-previa: " + ex.Message);
            return false;
        }
    }

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        _watchTimer.Stop();
        StopFast();
        var window = _window;
        bool alive = IsAlive;
        _window = null;
        _hwnd = _video = IntPtr.Zero;
        if (window is null || !alive) return;
        window.Hide();
        // The window closes only once the players are released, so LibVLC never draws into a
        // destroyed window.
        _cleanupTask.ContinueWith(_ => window.Dispatcher.BeginInvoke(window.Close));
    }

    public void Dispose() => Close();

    private void Raise(PlayerEvent evt)
    {
        if (!_closed) PlayerEventReceived?.Invoke(this, evt);
    }

    private void HookEvents(MediaPlayer player)
    {
        // LibVLC raises these on its own threads. Events of a released player are dropped: its
        // late Stopped would mark the next source as stopped.
        void Post(PlayerEvent evt) => _dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(player, _player)) Raise(evt);
        });
        player.Opening += (_, _) => Post(new PlayerEvent(PlayerEventKind.Opening));
        player.Buffering += (_, e) => Post(new PlayerEvent(PlayerEventKind.Buffering, e.Cache));
        player.Playing += (_, _) => Post(new PlayerEvent(PlayerEventKind.Playing));
        player.Paused += (_, _) => Post(new PlayerEvent(PlayerEventKind.Paused));
        player.Stopped += (_, _) => Post(new PlayerEvent(PlayerEventKind.Stopped));
        player.EndReached += (_, _) => Post(new PlayerEvent(PlayerEventKind.EndReached));
        player.EncounteredError += (_, _) => Post(new PlayerEvent(PlayerEventKind.Error));
        player.TimeChanged += (_, e) => Post(new PlayerEvent(PlayerEventKind.Progress, TimeMs: e.Time));
        // The size is read on the UI thread, outside LibVLC's callback.
        player.Vout += (_, e) =>
        {
            if (e.Count <= 0) return;
            _dispatcher.BeginInvoke(() =>
            {
                uint w = 0, h = 0;
                if (ReferenceEquals(player, _player) && player.Size(0, ref w, ref h))
                    Raise(new PlayerEvent(PlayerEventKind.VideoInfo, VideoWidth: w, VideoHeight: h));
            });
        };
    }

    private async Task RunImageFeedAsync(StreamSource stream, int timeoutSeconds, CancellationToken token)
    {
        // Events start after Play returns, as LibVLC's do, so no handler re-enters Play.
        await Task.Yield();
        if (token.IsCancellationRequested) return;
        Raise(new PlayerEvent(PlayerEventKind.Opening));
        bool first = true;
        while (!token.IsCancellationRequested)
        {
            if (!_imagePaused)
            {
                try
                {
                    using var bitmap = await ImageFeedService.DownloadBitmapAsync(stream, timeoutSeconds, token);
                    if (token.IsCancellationRequested) return;
                    ShowBitmap(bitmap);
                    Raise(new PlayerEvent(first ? PlayerEventKind.Playing : PlayerEventKind.Progress));
                    first = false;
                }
                catch (Exception ex)
                {
                    if (token.IsCancellationRequested) return;
                    LoggingService.Warn($"Imagen no disponible ({_key}): {ex.Message}");
                    // Not cancelled, so the feed is still this one: it ends and no longer counts as playing.
                    _imageCts = null;
                    Raise(new PlayerEvent(PlayerEventKind.Error));
                    return;
                }
            }

            // Same period as AppController reports: RefreshSeconds divided by the rate, held to 2–3600 s.
            int seconds = Math.Clamp((int)Math.Round(stream.RefreshSeconds / ClampRate(_rate)), 2, 3600);
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private void ShowBitmap(System.Drawing.Bitmap bitmap)
    {
        IntPtr handle = bitmap.GetHbitmap();
        try
        {
            _imageSource = Imaging.CreateBitmapSourceFromHBitmap(handle, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        finally
        {
            DeleteObject(handle);
        }
        _imageSource.Freeze();
        if (_image is not null) _image.Source = _imageSource;
    }

    private static double ClampRate(double rate) => Math.Clamp(rate <= 0 ? 1 : rate, 0.1, 2.0);

    /// <summary>
    /// Explorer destroys the surface with its WorkerW when it restarts, so a lost window is built
    /// again, parented anew and the source it showed is replayed.
    /// </summary>
    private bool Reattach(bool force)
    {
        if (_closed) return false;
        if (force || !IsAttached)
        {
            _replayPending |= _hwnd != IntPtr.Zero && !IsAlive;
            if (!Attach(automatic: !force && _layer != IntPtr.Zero)) return false;
            if (_replayPending && _visibilityWanted && _stream is not null && _settings is not null)
            {
                _replayPending = false;
                Play(_stream, _settings, _enableAudio);
                return true;
            }
        }
        if (_visibilityWanted && _window is { IsVisible: false })
        {
            _window.Show();
            Place();
        }
        return true;
    }

    private bool Attach(bool automatic)
    {
        if (!IsAlive) CreateSurface();
        var layer = FindWallpaperLayer();
        if (layer == IntPtr.Zero)
        {
            // Unparented it would cover the other windows, so it waits hidden.
            _window?.Hide();
            SetStatus(FindWindow("Progman", null) == IntPtr.Zero ? ": esperando a Explorer" : ": esperando al escritorio de Windows…");
            return false;
        }
        if (GetAncestor(_hwnd, 1) != layer) SetParent(_hwnd, layer);
        _layer = layer;
        Place();
        SetStatus((automatic ? ": reintegrado automáticamente · " : ": integrado · ") + $"WorkerW · {_bounds.Width}×{_bounds.Height}");
        return true;
    }

    private void CreateSurface()
    {
        _image = new WpfImage { Source = _imageSource, Visibility = _imageSource is null ? Visibility.Collapsed : Visibility.Visible };
        _window = new Window
        {
            Title = "Desktop Stream",
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            Focusable = false,
            Background = Brushes.Black,
            Content = _image
        };
        // The handle exists without showing the window, so it is parented before it ever appears.
        _hwnd = new WindowInteropHelper(_window).EnsureHandle();
        // A tool window stays out of the taskbar and Alt+Tab; ShowInTaskbar = false would give it a
        // hidden owner instead.
        SetWindowLong(_hwnd, GwlExStyle, (GetWindowLong(_hwnd, GwlExStyle) | 0x80 | 0x08000000) & ~0x40000);
        SetWindowLong(_hwnd, GwlStyle, GetWindowLong(_hwnd, GwlStyle) | 0x02000000);
        // Static with SS_BLACKRECT: a black child window that LibVLC draws into.
        _video = CreateWindowEx(0, "Static", null, 0x50000000 | 0x04000000 | 0x4, 0, 0, _bounds.Width, _bounds.Height, _hwnd, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        ApplyFit(_fit);
        ApplyOpacity(_opacity);
    }

    private void Place()
    {
        if (_hwnd == IntPtr.Zero) return;
        // Bounds are physical screen pixels; a child is placed in its parent's client coordinates.
        var origin = new Point32 { X = _bounds.X, Y = _bounds.Y };
        var parent = GetAncestor(_hwnd, 1);
        if (parent != GetDesktopWindow()) ScreenToClient(parent, ref origin);
        SetWindowPos(_hwnd, IntPtr.Zero, origin.X, origin.Y, _bounds.Width, _bounds.Height, 0x0014);
        if (_video != IntPtr.Zero) SetWindowPos(_video, IntPtr.Zero, 0, 0, _bounds.Width, _bounds.Height, 0x0014);
    }

    private static IntPtr FindWallpaperLayer()
    {
        var progman = FindWindow("Progman", null);
        if (progman == IntPtr.Zero) return IntPtr.Zero;
        // 0x052C makes Progman create the WorkerW that paints the wallpaper behind the icons.
        SendMessageTimeout(progman, 0x052C, IntPtr.Zero, IntPtr.Zero, 0, 1000, out _);
        // Windows 11 24H2 and later keep that WorkerW inside Progman, under the icons.
        var worker = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
        if (worker != IntPtr.Zero) return worker;
        // Earlier builds: the top-level WorkerW right after the one holding SHELLDLL_DefView.
        EnumWindows((top, _) =>
        {
            if (FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
                worker = FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
            return worker == IntPtr.Zero;
        }, IntPtr.Zero);
        return worker;
    }

    private void SetStatus(string suffix)
    {
        var text = _key + suffix;
        if (text == _status) return;
        _status = text;
        DesktopStatusChanged?.Invoke(text);
    }

    private const int GwlStyle = -16;
    private const int GwlExStyle = -20;
    private const int WsExLayered = 0x80000;
    private const uint RdwInvalidate = 0x1, RdwErase = 0x4, RdwAllChildren = 0x80, RdwFrame = 0x400;

    [StructLayout(LayoutKind.Sequential)]
    private struct Point32 { public int X; public int Y; }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string? windowName);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll")]
    private static extern IntPtr SetParent(IntPtr child, IntPtr newParent);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool ScreenToClient(IntPtr hwnd, ref Point32 point);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr hwnd, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr hwnd, int index, int value);

    [DllImport("user32.dll")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint colorKey, byte alpha, uint flags);

    [DllImport("user32.dll")]
    private static extern bool RedrawWindow(IntPtr hwnd, IntPtr updateRect, IntPtr updateRegion, uint flags);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string? windowName, int style, int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr handle);
}
