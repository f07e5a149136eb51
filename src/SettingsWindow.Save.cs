/*
 * Handles the settings window's stream search keys, form validation, saving, the two linked
 * wallpaper-opacity sliders, the connection status panel and the resource readout. Saving runs as
 * a pipeline. SaveSettings commits and normalizes the grids, range-checks every text box, and
 * copies each control into `_working`. It then hands a clone to `_controller` and rebuilds
 * `_working` and the bound controls from the controller's resulting settings. `_working` is the
 * editable settings object shared by every handler here. The slider handlers write to it
 * immediately and also preview the change through the controller, but nothing is persisted until
 * SaveSettings succeeds.
 */
using System.Drawing;
using DesktopStream.Models;
using DesktopStream.Services;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WpfColor = System.Windows.Media.Color;
using WpfColorConverter = System.Windows.Media.ColorConverter;

namespace DesktopStream;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Escape clears the filter and sends focus back to the grid. Enter jumps to the first row the
    /// filtered view still yields. Both keys are marked handled so the TextBox does not act on them
    /// further.
    /// </summary>
    private void StreamsSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            StreamsSearchBox.Clear();
            StreamsGrid.Focus();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // `_streamsView` may be null before the grid is bound. OfType drops any item that is
            // not a StreamSource, so nothing is selected when the view is empty.
            var first = _streamsView?.OfType<StreamSource>().FirstOrDefault();
            if (first != null)
            {
                StreamsGrid.SelectedItem = first;
                StreamsGrid.ScrollIntoView(first);
                StreamsGrid.Focus();
            }
            // Enter is consumed even when no row matches the filter.
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focus stays in the search box so the user can type a new filter straight away.
    /// </summary>
    private void ClearStreamsSearch_Click(object sender, RoutedEventArgs e)
    {
        StreamsSearchBox.Clear();
        StreamsSearchBox.Focus();
    }

    /// <summary>
    /// PreviewKeyDown tunnels from the window first, so Ctrl+F is caught whichever child has focus,
    /// but only while the Streams tab is the selected tab.
    /// </summary>
    private void SettingsWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && e.Key == Key.F && MainTabs.SelectedItem == StreamsTab)
        {
            StreamsSearchBox.Focus();
            StreamsSearchBox.SelectAll();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Commits any in-progress cell edits in both grids first, so typed but uncommitted values are
    /// included. It then normalizes every stream and checks the URLs of enabled ones. It returns
    /// false at the first bad URL, so streams before it are already normalized and later ones are
    /// untouched.
    /// </summary>
    private bool ValidateAndCommitGrid()
    {
        FinishGridTransaction(StreamsGrid);
        FinishGridTransaction(MonitorsGrid);

        foreach (var stream in _working.Streams)
        {
            // Blank Name, Group and SourceType get defaults, while the other text fields are only
            // trimmed, with null becoming an empty string.
            stream.Name = string.IsNullOrWhiteSpace(stream.Name) ? "Stream" : stream.Name.Trim();
            stream.Group = string.IsNullOrWhiteSpace(stream.Group) ? "General" : stream.Group.Trim();
            stream.Collection = stream.Collection?.Trim() ?? "";
            stream.SourceType = string.IsNullOrWhiteSpace(stream.SourceType) ? "Auto" : stream.SourceType.Trim();
            stream.ExpectedResolution = stream.ExpectedResolution?.Trim() ?? "";
            stream.Notes = stream.Notes?.Trim() ?? "";
            stream.HttpReferrer = stream.HttpReferrer?.Trim() ?? "";
            stream.Country = stream.Country?.Trim() ?? "";
            stream.Region = stream.Region?.Trim() ?? "";
            stream.Category = stream.Category?.Trim() ?? "";
            stream.Provider = stream.Provider?.Trim() ?? "";
            stream.ProviderPageUrl = stream.ProviderPageUrl?.Trim() ?? "";
            stream.Username = stream.Username?.Trim() ?? "";
            // Clamping examples: DurationSeconds 5 becomes 10 and 100000 becomes 86400.
            // PlaybackRate 0 or below becomes 1.0, and 3.0 becomes 2.0. RefreshSeconds 0 becomes
            // 60 and 1 becomes 2.
            stream.DurationSeconds = Math.Clamp(stream.DurationSeconds, 10, 86400);
            stream.PlaybackRate = Math.Clamp(stream.PlaybackRate <= 0 ? 1.0 : stream.PlaybackRate, 0.1, 2.0);
            stream.RefreshSeconds = Math.Clamp(stream.RefreshSeconds <= 0 ? 60 : stream.RefreshSeconds, 2, 900);
            // Values of zero or below are left as they are. Positive values are forced into
            // 300–10000, so 100 becomes 300.
            if (stream.NetworkCachingMsOverride > 0)
                stream.NetworkCachingMsOverride = Math.Clamp(stream.NetworkCachingMsOverride, 300, 10000);
            // A stream without an Id gets a new GUID in "N" format: 32 hex digits with no hyphens.
            if (string.IsNullOrWhiteSpace(stream.Id)) stream.Id = Guid.NewGuid().ToString("N");

            // Disabled streams skip URL validation, so they can be saved with any URL.
            if (!stream.Enabled) continue;
            if (!Uri.TryCreate(stream.Url, UriKind.Absolute, out var uri) ||
                uri.Scheme is not ("http" or "https" or "rtsp" or "file"))
            {
                MessageBox.Show(
                    LF("La URL de «{0}» no es válida.\n\nUsa http://, https://, rtsp:// o un archivo local.", stream.Name),
                    "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Range check is inclusive on both ends, so for 0–60, "60" passes and "61" or "abc" fails. On
    /// failure the localized label is shown, and the box is focused with its text selected so the
    /// user can retype.
    /// </summary>
    private bool TryReadInt(TextBox box, string label, int min, int max, out int value)
    {
        if (!int.TryParse(box.Text, out value) || value < min || value > max)
        {
            MessageBox.Show(LF("{0} debe ser un número entre {1} y {2}.", L(label), min, max), "Desktop Stream",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            box.Focus();
            box.SelectAll();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Requires exact two-digit 24-hour HH:mm after trimming, using the invariant culture, so
    /// "8:30" and "8.30" fail while "08:30" passes. The output is re-formatted the same way, so
    /// later string comparisons see one canonical form.
    /// </summary>
    private bool TryReadTime(TextBox box, string label, out string value)
    {
        if (!TimeOnly.TryParseExact(box.Text?.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var time))
        {
            MessageBox.Show(LF("{0} debe usar formato HH:mm, por ejemplo 08:30.", L(label)), "Desktop Stream",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            box.Focus();
            box.SelectAll();
            value = "";
            return false;
        }
        value = time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// Order matters. The selected row's credential step and grid validation run first, then each
    /// numeric and time box, stopping at the first failure. Only after all checks pass are the
    /// controls copied into `_working` and applied. Returns true only when the controller accepted
    /// the settings and the UI was rebuilt.
    /// </summary>
    private bool SaveSettings()
    {
        // Runs only when a stream row is selected, before validation touches the streams.
        if (StreamsGrid.SelectedItem is StreamSource)
            SaveCredentialForSelected(false);
        if (!ValidateAndCommitGrid()) return false;
        if (!TryReadInt(StartupDelayBox, "Retardo de inicio", 0, 60, out var startupDelay)) return false;
        if (!TryReadInt(NetworkCachingBox, "Caché de red", 300, 10000, out var networkCaching)) return false;
        if (!TryReadInt(MaxRetriesBox, "Reintentos máximos", 0, 20, out var maxRetries)) return false;
        if (!TryReadInt(RetryDelayBox, "Retardo base", 1, 60, out var retryDelay)) return false;
        if (!TryReadInt(StartTimeoutBox, "Timeout inicial", 5, 120, out var startTimeout)) return false;
        if (!TryReadInt(StallTimeoutBox, "Timeout sin progreso", 30, 900, out var stallTimeout)) return false;
        if (!TryReadInt(CooldownBox, "Cooldown", 10, 3600, out var cooldown)) return false;
        if (!TryReadInt(DesktopWatchBox, "Intervalo WorkerW", 2, 30, out var watchSeconds)) return false;
        if (!TryReadTime(DailyScheduleStartBox, "Hora de inicio", out var scheduleStart)) return false;
        if (!TryReadTime(DailyScheduleStopBox, "Hora de parada", out var scheduleStop)) return false;
        // Equal start and stop times are rejected only while the schedule is enabled. Both values
        // are canonical HH:mm strings, so an ordinal comparison is enough.
        if (DailyScheduleEnabledCheck.IsChecked == true && string.Equals(scheduleStart, scheduleStop, StringComparison.Ordinal))
        {
            MessageBox.Show(L("La hora de inicio y la hora de parada deben ser distintas."), "Desktop Stream",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            DailyScheduleStopBox.Focus();
            return false;
        }

        var fixedStreamEnabled = FixedStreamEnabledCheck.IsChecked == true;
        var fixedStreamId = FixedStreamCombo.SelectedValue as string ?? "";
        // A fixed stream must name an enabled stream in `_working`, matched by Id ignoring case. A
        // blank Id or a disabled target blocks the save.
        if (fixedStreamEnabled && (string.IsNullOrWhiteSpace(fixedStreamId) ||
            !_working.Streams.Any(x => x.Enabled && string.Equals(x.Id, fixedStreamId, StringComparison.OrdinalIgnoreCase))))
        {
            MessageBox.Show(L("Selecciona una fuente fija antes de guardar."), "Desktop Stream",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            FixedStreamCombo.Focus();
            return false;
        }

        _working.StartWithWindows = StartWithWindowsCheck.IsChecked == true;
        _working.AutoPlayOnLaunch = AutoPlayCheck.IsChecked == true;
        _working.StartHidden = StartHiddenCheck.IsChecked == true;
        _working.StartupDelaySeconds = startupDelay;
        _working.FixedStreamEnabled = fixedStreamEnabled;
        _working.FixedStreamId = fixedStreamId;
        // A fixed stream overrides rotation. Rotation is stored as off and the checkbox is cleared
        // so the form matches what is saved.
        _working.RotationEnabled = !fixedStreamEnabled && RotationCheck.IsChecked == true;
        if (fixedStreamEnabled) RotationCheck.IsChecked = false;
        _working.FavoritesFirst = FavoritesFirstCheck.IsChecked == true;
        _working.RotationFavoritesOnly = RotationFavoritesOnlyCheck.IsChecked == true;
        _working.RotationGroup = RotationGroupBox.Text?.Trim() ?? "";
        // Only index 1 selects Random. Index 0 or no selection (-1) gives Sequential.
        _working.RotationMode = RotationModeCombo.SelectedIndex == 1 ? RotationMode.Random : RotationMode.Sequential;
        _working.AudioEnabled = AudioCheck.IsChecked == true;
        _working.Volume = (int)Math.Round(VolumeSlider.Value);
        _working.AmbientAudioEnabled = AmbientAudioEnabledCheck.IsChecked == true;
        _working.AmbientAudioUrl = AmbientAudioUrlBox.Text?.Trim() ?? "";
        _working.AmbientAudioVolume = (int)Math.Round(AmbientAudioVolumeSlider.Value);
        _working.AmbientAudioLoop = AmbientAudioLoopCheck.IsChecked == true;
        _working.NetworkCachingMs = networkCaching;
        _working.RememberLastStream = RememberLastCheck.IsChecked == true;
        _working.RestoreWindowsWallpaperWhenStopped = RestoreWallpaperCheck.IsChecked == true;
        _working.FitMode = FitModeCombo.SelectedIndex == 1 ? VideoFitMode.Cover : VideoFitMode.Contain;
        // Same 10–100 range as the slider handlers, so a stray slider value cannot be stored out
        // of range.
        _working.WallpaperOpacityPercent = Math.Clamp((int)Math.Round(WallpaperOpacitySlider.Value), 10, 100);
        // Index 0 is Quality and 2 is Eco. Index 1, or no selection, falls back to Balanced.
        _working.ResourceProfile = ResourceProfileCombo.SelectedIndex switch
        {
            0 => ResourceProfile.Quality,
            2 => ResourceProfile.Eco,
            _ => ResourceProfile.Balanced
        };
        _working.ShowLivePreviewInApp = LivePreviewToggle.IsChecked == true;
        _working.ShowMiniController = MiniControllerCheck.IsChecked == true;
        // Any index outside 1–6, including 0 and -1, maps to LightProfessional.
        _working.Theme = ThemeCombo.SelectedIndex switch
        {
            1 => AppTheme.LightWarm,
            2 => AppTheme.PalentinoLight,
            3 => AppTheme.DarkTechnical,
            4 => AppTheme.Graphite,
            5 => AppTheme.LightHighContrast,
            6 => AppTheme.NeonNoir,
            _ => AppTheme.LightProfessional
        };
        // The theme is applied before the controller call, so it changes visibly even if applying
        // the settings later fails.
        ThemeService.Apply(_working.Theme);
        _working.PauseWhenSessionLocked = PauseLockedCheck.IsChecked == true;
        _working.ResumeAfterUnlock = ResumeUnlockCheck.IsChecked == true;
        _working.PauseWhenOnBattery = PauseOnBatteryCheck.IsChecked == true;
        _working.ResumeWhenBackOnAc = ResumeOnAcCheck.IsChecked == true;
        _working.AutoSafeModeAfterCrash = AutoSafeModeAfterCrashCheck.IsChecked == true;
        // Index 0 or an unknown index means PrimaryOnly.
        _working.DisplayLayoutMode = LayoutModeCombo.SelectedIndex switch
        {
            1 => DisplayLayoutMode.SecondaryOnly,
            2 => DisplayLayoutMode.DualMirror,
            3 => DisplayLayoutMode.DualIndependent,
            4 => DisplayLayoutMode.SpanAll,
            5 => DisplayLayoutMode.MirrorAll,
            6 => DisplayLayoutMode.Independent,
            _ => DisplayLayoutMode.PrimaryOnly
        };
        // Index 0 or an unknown index means AutoMonitor.
        _working.PreferredVideoQuality = VideoQualityCombo.SelectedIndex switch
        {
            1 => VideoQualityMode.BestAvailable,
            2 => VideoQualityMode.EightK4320,
            3 => VideoQualityMode.Uhd4K2160,
            4 => VideoQualityMode.Qhd1440,
            5 => VideoQualityMode.FullHd1080,
            6 => VideoQualityMode.Hd720,
            7 => VideoQualityMode.Sd576,
            _ => VideoQualityMode.AutoMonitor
        };
        // Index 1 or an unknown index gives SmoothLoop.
        _working.LoopTransitionMode = LoopTransitionCombo.SelectedIndex switch
        {
            0 => LoopTransitionMode.FastRestart,
            2 => LoopTransitionMode.UltraSmoothLoop,
            _ => LoopTransitionMode.SmoothLoop
        };
        // Index 0 or an unknown index means System language.
        _working.Language = LanguageCombo.SelectedIndex switch
        {
            1 => AppLanguage.Spanish,
            2 => AppLanguage.English,
            3 => AppLanguage.French,
            4 => AppLanguage.German,
            5 => AppLanguage.Italian,
            6 => AppLanguage.Portuguese,
            _ => AppLanguage.System
        };
        _working.AutoRebuildOnDisplayChange = AutoRebuildDisplaysCheck.IsChecked == true;
        _working.DailyScheduleEnabled = DailyScheduleEnabledCheck.IsChecked == true;
        _working.DailyScheduleStart = scheduleStart;
        _working.DailyScheduleStop = scheduleStop;
        _working.DailyScheduleStreamId = DailyScheduleStreamCombo.SelectedValue as string ?? "";
        _working.AudioMonitorDeviceName = AudioMonitorCombo.SelectedValue as string ?? "";
        // The assignment list is rebuilt from the visible monitor rows, with a null StreamId
        // stored as an empty string.
        _working.MonitorAssignments = MonitorRows.Select(row => new MonitorAssignment
        {
            DeviceName = row.DeviceName,
            FollowGlobal = row.FollowGlobal,
            StreamId = row.StreamId ?? ""
        }).ToList();
        _working.AutoReconnect = AutoReconnectCheck.IsChecked == true;
        _working.SkipFailedStream = SkipFailedCheck.IsChecked == true;
        _working.MaxReconnectAttempts = maxRetries;
        _working.RetryBaseDelaySeconds = retryDelay;
        _working.PlaybackStartTimeoutSeconds = startTimeout;
        _working.RecoverStalledPlayback = RecoverStalledCheck.IsChecked == true;
        _working.PlaybackStallTimeoutSeconds = stallTimeout;
        _working.FailedStreamCooldownSeconds = cooldown;
        _working.DesktopWatchSeconds = watchSeconds;

        try
        {
            // The selected Id is captured now because rebinding replaces the row objects, and the
            // selection is restored by Id afterwards.
            var selectedStreamId = (StreamsGrid.SelectedItem as StreamSource)?.Id;
            // The controller receives a clone rather than `_working` itself. `_working` is then
            // re-cloned from the controller's Settings, so the form edits whatever the controller
            // actually stored.
            _controller.ApplySettings(_working.Clone());
            _working = _controller.Settings.Clone();
            // Null when nothing was selected or the stream no longer exists. Otherwise it is the
            // new object with the same Id, ignoring case.
            var selectedAfterSave = string.IsNullOrWhiteSpace(selectedStreamId) ? null :
                _working.Streams.FirstOrDefault(x => string.Equals(x.Id, selectedStreamId, StringComparison.OrdinalIgnoreCase));
            BindStreamsGrid(selectedAfterSave);
            RefreshStreamChoices();
            FixedStreamEnabledCheck.IsChecked = _working.FixedStreamEnabled;
            FixedStreamCombo.SelectedValue = _working.FixedStreamId;
            DailyScheduleStreamCombo.SelectedValue = _working.DailyScheduleStreamId;
            RefreshMonitorRows();
            RefreshAmbientSources(null);

            // The index is looked up in the controller's list because PlayIndex and
            // CurrentStreamIndex refer to it. Playback switches only when the fixed stream is not
            // already playing.
            if (_working.FixedStreamEnabled)
            {
                var fixedIndex = _controller.Settings.Streams.FindIndex(x =>
                    x.Enabled && string.Equals(x.Id, _working.FixedStreamId, StringComparison.OrdinalIgnoreCase));
                if (fixedIndex >= 0 && fixedIndex != _controller.CurrentStreamIndex)
                    _controller.PlayIndex(fixedIndex);
            }
            Controller_StateChanged();
            RefreshDiagnosticsView();
            return true;
        }
        catch (Exception ex)
        {
            LoggingService.Error("No se pudieron aplicar los ajustes", ex);
            MessageBox.Show(L("No se pudieron guardar los ajustes.") + "\n\n" + ex.Message,
                "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }
    }

    /// <summary>
    /// Only sets the form controls. Nothing persists until SaveSettings, as the status text tells
    /// the user.
    /// </summary>
    private void UseCurrentAsFixed_Click(object sender, RoutedEventArgs e)
    {
        var index = _controller.CurrentStreamIndex;
        // Covers -1, meaning no active stream, and an index left stale after the list shrank.
        if (index < 0 || index >= _controller.Settings.Streams.Count)
        {
            DetailText.Text = L("Sin fuente activa");
            return;
        }

        var current = _controller.Settings.Streams[index];
        // The active stream is matched by Id in `_working` because the editable list can differ
        // from the controller's through unsaved edits.
        var choice = _working.Streams.FirstOrDefault(x => string.Equals(x.Id, current.Id, StringComparison.OrdinalIgnoreCase));
        if (choice == null || !choice.Enabled)
        {
            DetailText.Text = L("La fuente activa ya no está disponible en la lista editable.");
            return;
        }

        FixedStreamEnabledCheck.IsChecked = true;
        FixedStreamCombo.SelectedValue = choice.Id;
        RotationCheck.IsChecked = false;
        DetailText.Text = $"{L("Fuente fija configurada")}: {choice.Name}. {L("Pulsa Guardar cambios para conservarla.")}";
    }

    /// <summary>
    /// The two sliders mirror each other. Setting the other slider raises its own ValueChanged,
    /// which updates the labels and then returns at the flag check. For example, 57.6 becomes 58,
    /// both labels show "58 %", and the preview is sent only once.
    /// </summary>
    private void WallpaperOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // During XAML initialization ValueChanged can fire before the other named elements exist,
        // so the handler bails out.
        if (WallpaperOpacityValueText == null || QuickWallpaperOpacitySlider == null || QuickWallpaperOpacityValueText == null)
            return;
        var value = Math.Clamp((int)Math.Round(e.NewValue), 10, 100);
        WallpaperOpacityValueText.Text = $"{value} %";
        QuickWallpaperOpacityValueText.Text = $"{value} %";
        if (_updatingWallpaperOpacityUi) return;
        _updatingWallpaperOpacityUi = true;
        QuickWallpaperOpacitySlider.Value = value;
        _updatingWallpaperOpacityUi = false;
        // Written to `_working` and previewed live, but saved only with the rest of the settings.
        _working.WallpaperOpacityPercent = value;
        _controller.PreviewWallpaperOpacity(value);
    }

    /// <summary>
    /// Mirror of the main slider handler, with the same flag guarding against recursion.
    /// </summary>
    private void QuickWallpaperOpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (QuickWallpaperOpacityValueText == null || WallpaperOpacitySlider == null || WallpaperOpacityValueText == null)
            return;
        var value = Math.Clamp((int)Math.Round(e.NewValue), 10, 100);
        QuickWallpaperOpacityValueText.Text = $"{value} %";
        WallpaperOpacityValueText.Text = $"{value} %";
        if (_updatingWallpaperOpacityUi) return;
        _updatingWallpaperOpacityUi = true;
        WallpaperOpacitySlider.Value = value;
        _updatingWallpaperOpacityUi = false;
        _working.WallpaperOpacityPercent = value;
        _controller.PreviewWallpaperOpacity(value);
    }

    /// <summary>
    /// Setting the main slider triggers its handler, which syncs the quick slider and previews the
    /// value.
    /// </summary>
    private void ResetWallpaperOpacity_Click(object sender, RoutedEventArgs e)
        => WallpaperOpacitySlider.Value = 100;

    /// <summary>
    /// Compares the controller's untranslated status string to choose a colour. L is used only for
    /// the displayed text, so the switch keys stay in the source language.
    /// </summary>
    private void RefreshConnectionPanel()
    {
        // Can be called before the controls or controller exist. In that case it does nothing.
        if (ConnectionStatusText == null || _controller == null) return;
        ConnectionStatusText.Text = L(_controller.StatusSource);
        ConnectionDetailText.Text = string.IsNullOrWhiteSpace(_controller.DetailText)
            ? LocalizationService.T(_working.Language, "Sin fuente activa")
            : _controller.DetailText;
        ConnectionRetryText.Text = _controller.RetryCountdownSummary;
        var brushKey = _controller.StatusSource switch
        {
            "Vídeo LIVE" or "Foto LIVE" => "SuccessBrush",
            "Error" or "Sin red" => "DangerBrush",
            "Buffering" or "Abriendo…" or "Reconectando…" or "Conectando…" => "WarningBrush",
            _ => "MutedBrush"
        };
        // If the brush resource is missing, the dot keeps its previous colour.
        if (TryFindResource(brushKey) is System.Windows.Media.Brush brush)
            ConnectionDot.Foreground = brush;
    }

    private void ShowSourceAmbientHelp_Click(object sender, RoutedEventArgs e)
    {
        // Title and message are translated through the saved language, not the language currently
        // selected in the form.
        var title = LocalizationService.T(_working.Language, "Fuentes, Ambientes y conexión");
        var message = LocalizationService.T(_working.Language,
            "FUENTES = la biblioteca técnica: una webcam, URL HLS/RTSP, vídeo remoto o archivo local. Aquí añades, pruebas, editas y diagnosticas.\n\n" +
            "AMBIENTES = una vista pensada para trabajar: reutiliza esas fuentes como fondos tranquilos, agrupados por Espacio, Auroras, Océano, Naturaleza o Favoritos, con velocidad y rotación más accesibles. No es otra copia del vídeo: es una forma cómoda de usar tus fuentes.\n\n" +
            "ESTADO DE CONEXIÓN: arriba verás Abriendo → Conectando → Buffering → Vídeo/Foto LIVE. Si falla, Desktop Stream mostrará Reconectando, número de intento y cuándo volverá a probar.");
        MessageBox.Show(this, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Skipped while the window is hidden. Byte counts are divided by 1024 twice, so 157286400
    /// bytes shows as 150 MB. Any sampler exception leaves "--" placeholders instead.
    /// </summary>
    private void RefreshResourceUsage()
    {
        if (ResourceUsageText == null || !IsVisible) return;
        try
        {
            var snapshot = _resourceSampler.Sample();
            var ram = snapshot.WorkingSetBytes / 1024d / 1024d;
            var privateRam = snapshot.PrivateBytes / 1024d / 1024d;
            ResourceUsageText.Text = $"CPU {snapshot.CpuPercent:0.0}% · RAM {ram:0} MB";
            ResourceUsageText.ToolTip = $"{LocalizationService.T(_working.Language, "Uso de recursos de Desktop Stream")} · CPU {snapshot.CpuPercent:0.0}% · RAM {ram:0} MB · {LocalizationService.T(_working.Language, "Memoria privada")} {privateRam:0} MB · {LocalizationService.T(_working.Language, "Hilos")} {snapshot.ThreadCount}";
        }
        catch
        {
            ResourceUsageText.Text = "CPU -- · RAM --";
        }
    }
}
