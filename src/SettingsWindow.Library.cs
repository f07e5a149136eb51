/*
 * Fills the settings window's controls from the `_working` settings object, and builds and filters
 * the public camera catalog grid from `_catalogAll`. `LoadWorkingSettings` copies each setting
 * into its control, turning enum values into combo positions with switches whose default arm
 * supplies a fallback index. `InitializePublicCatalog` rebuilds the filter combos while
 * `_updatingCatalogUi` is raised, then runs one filter pass. The search, combo, checkbox and key
 * handlers all lead to `ApplyCatalogFilter`. That method rebuilds the grid's item list, keeps the
 * selected entry by Id where it can, and refreshes the result count and the advanced-filter button
 * label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

public partial class SettingsWindow
{
    /// <summary>
    /// Pushes every value of `_working` into the UI; it only writes to controls and never changes
    /// `_working` itself. Each switch below maps an enum to a combo position, and any value not
    /// listed lands in the default arm.
    /// </summary>
    private void LoadWorkingSettings()
    {
        BindStreamsGrid(null);
        StartWithWindowsCheck.IsChecked = _working.StartWithWindows;
        AutoPlayCheck.IsChecked = _working.AutoPlayOnLaunch;
        StartHiddenCheck.IsChecked = _working.StartHidden;
        StartupDelayBox.Text = _working.StartupDelaySeconds.ToString();
        RotationCheck.IsChecked = _working.RotationEnabled;
        FavoritesFirstCheck.IsChecked = _working.FavoritesFirst;
        RotationFavoritesOnlyCheck.IsChecked = _working.RotationFavoritesOnly;
        RotationGroupBox.Text = _working.RotationGroup;
        // `Random` selects position 1; every other mode selects 0.
        RotationModeCombo.SelectedIndex = _working.RotationMode == DesktopStream.Models.RotationMode.Random ? 1 : 0;
        AudioCheck.IsChecked = _working.AudioEnabled;
        VolumeSlider.Value = _working.Volume;
        AmbientAudioEnabledCheck.IsChecked = _working.AmbientAudioEnabled;
        AmbientAudioUrlBox.Text = _working.AmbientAudioUrl;
        AmbientAudioVolumeSlider.Value = _working.AmbientAudioVolume;
        AmbientAudioLoopCheck.IsChecked = _working.AmbientAudioLoop;
        NetworkCachingBox.Text = _working.NetworkCachingMs.ToString();
        RememberLastCheck.IsChecked = _working.RememberLastStream;
        RestoreWallpaperCheck.IsChecked = _working.RestoreWindowsWallpaperWhenStopped;
        // `Cover` selects position 1; any other fit mode selects 0.
        FitModeCombo.SelectedIndex = _working.FitMode == DesktopStream.Models.VideoFitMode.Cover ? 1 : 0;

        // The flag stays raised while both opacity sliders and their labels are set together, and
        // drops once all four are written.
        _updatingWallpaperOpacityUi = true;
        // The value shown is clamped to 10–100, e.g. a stored 5 shows as 10 and 150 shows as 100,
        // but the stored value keeps its original number.
        var opacity = Math.Clamp(_working.WallpaperOpacityPercent, 10, 100);
        WallpaperOpacitySlider.Value = opacity;
        QuickWallpaperOpacitySlider.Value = opacity;
        WallpaperOpacityValueText.Text = $"{opacity} %";
        QuickWallpaperOpacityValueText.Text = $"{opacity} %";
        _updatingWallpaperOpacityUi = false;

        // The default arm sits in the middle: `Quality` is 0, `Eco` is 2, and any other profile is
        // 1.
        ResourceProfileCombo.SelectedIndex = _working.ResourceProfile switch
        {
            DesktopStream.Models.ResourceProfile.Quality => 0,
            DesktopStream.Models.ResourceProfile.Eco => 2,
            _ => 1
        };

        // Themes not listed, including the first combo entry's own theme, fall to position 0.
        ThemeCombo.SelectedIndex = _working.Theme switch
        {
            AppTheme.LightWarm => 1,
            AppTheme.PalentinoLight => 2,
            AppTheme.DarkTechnical => 3,
            AppTheme.Graphite => 4,
            AppTheme.LightHighContrast => 5,
            AppTheme.NeonNoir => 6,
            _ => 0
        };

        PauseLockedCheck.IsChecked = _working.PauseWhenSessionLocked;
        ResumeUnlockCheck.IsChecked = _working.ResumeAfterUnlock;
        PauseOnBatteryCheck.IsChecked = _working.PauseWhenOnBattery;
        ResumeOnAcCheck.IsChecked = _working.ResumeWhenBackOnAc;
        AutoSafeModeAfterCrashCheck.IsChecked = _working.AutoSafeModeAfterCrash;

        // Layout modes not listed map to position 0.
        LayoutModeCombo.SelectedIndex = _working.DisplayLayoutMode switch
        {
            DesktopStream.Models.DisplayLayoutMode.SecondaryOnly => 1,
            DesktopStream.Models.DisplayLayoutMode.DualMirror => 2,
            DesktopStream.Models.DisplayLayoutMode.DualIndependent => 3,
            DesktopStream.Models.DisplayLayoutMode.SpanAll => 4,
            DesktopStream.Models.DisplayLayoutMode.MirrorAll => 5,
            DesktopStream.Models.DisplayLayoutMode.Independent => 6,
            _ => 0
        };

        // Quality modes not listed map to position 0, so `BestAvailable` is 1 and `Sd576` is 7.
        VideoQualityCombo.SelectedIndex = _working.PreferredVideoQuality switch
        {
            VideoQualityMode.BestAvailable => 1,
            VideoQualityMode.EightK4320 => 2,
            VideoQualityMode.Uhd4K2160 => 3,
            VideoQualityMode.Qhd1440 => 4,
            VideoQualityMode.FullHd1080 => 5,
            VideoQualityMode.Hd720 => 6,
            VideoQualityMode.Sd576 => 7,
            _ => 0
        };

        // `FastRestart` is 0 and `UltraSmoothLoop` is 2; every other transition mode takes the
        // middle position 1.
        LoopTransitionCombo.SelectedIndex = _working.LoopTransitionMode switch
        {
            DesktopStream.Models.LoopTransitionMode.FastRestart => 0,
            DesktopStream.Models.LoopTransitionMode.UltraSmoothLoop => 2,
            _ => 1
        };

        // `_updatingLanguageUi` is held true only while the language combo's index is assigned.
        _updatingLanguageUi = true;
        LanguageCombo.SelectedIndex = _working.Language switch
        {
            AppLanguage.Spanish => 1,
            AppLanguage.English => 2,
            AppLanguage.French => 3,
            AppLanguage.German => 4,
            AppLanguage.Italian => 5,
            AppLanguage.Portuguese => 6,
            _ => 0
        };
        _updatingLanguageUi = false;

        AutoRebuildDisplaysCheck.IsChecked = _working.AutoRebuildOnDisplayChange;
        // Runs before the two `SelectedValue` assignments below, because a WPF combo can only
        // select a value that matches one of its items at that moment.
        RefreshStreamChoices();
        FixedStreamEnabledCheck.IsChecked = _working.FixedStreamEnabled;
        FixedStreamCombo.SelectedValue = _working.FixedStreamId;
        DailyScheduleEnabledCheck.IsChecked = _working.DailyScheduleEnabled;
        DailyScheduleStartBox.Text = _working.DailyScheduleStart;
        DailyScheduleStopBox.Text = _working.DailyScheduleStop;
        DailyScheduleStreamCombo.SelectedValue = _working.DailyScheduleStreamId;
        RefreshMonitorRows();

        AutoReconnectCheck.IsChecked = _working.AutoReconnect;
        SkipFailedCheck.IsChecked = _working.SkipFailedStream;
        MaxRetriesBox.Text = _working.MaxReconnectAttempts.ToString();
        RetryDelayBox.Text = _working.RetryBaseDelaySeconds.ToString();
        StartTimeoutBox.Text = _working.PlaybackStartTimeoutSeconds.ToString();
        RecoverStalledCheck.IsChecked = _working.RecoverStalledPlayback;
        StallTimeoutBox.Text = _working.PlaybackStallTimeoutSeconds.ToString();
        CooldownBox.Text = _working.FailedStreamCooldownSeconds.ToString();
        DesktopWatchBox.Text = _working.DesktopWatchSeconds.ToString();

        HeaderVersionText.Text = AppInfoService.Version;
        // The word is localized for the current language, then the plain version string is
        // appended after a space.
        AboutVersionText.Text = LocalizationService.T(_working.Language, "Versión") + " " + AppInfoService.Version;

        // Only these two controls are null-checked before use; every other control here is used
        // directly.
        if (LivePreviewToggle != null)
            LivePreviewToggle.IsChecked = _working.ShowLivePreviewInApp;
        if (MiniControllerCheck != null)
            MiniControllerCheck.IsChecked = _working.ShowMiniController;

        RefreshAmbientSources(null);
        RefreshDiagnosticsView();
    }

    /// <summary>
    /// Each filter combo is refilled with a localized "all" entry at position 0, followed by the
    /// distinct non-blank values of one field. Those values are compared ignoring case and sorted,
    /// e.g. "Europe" and "europe" collapse into whichever comes first in `_catalogAll`.
    /// </summary>
    private void InitializePublicCatalog()
    {
        // While this flag is set, `ApplyCatalogFilter` and the change handlers return at once, so
        // clearing and reselecting the combos triggers no filter passes. The `finally` block
        // lowers the flag even if a step throws.
        _updatingCatalogUi = true;
        try
        {
            CatalogCollectionCombo.Items.Clear();
            CatalogCollectionCombo.Items.Add(LocalizationService.T(_working.Language, "Todas las colecciones"));
            foreach (var collection in _catalogAll
                         .Select(x => x.Collection)
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x))
            {
                CatalogCollectionCombo.Items.Add(collection);
            }
            CatalogCollectionCombo.SelectedIndex = 0;

            CatalogContinentCombo.Items.Clear();
            CatalogContinentCombo.Items.Add(LocalizationService.T(_working.Language, "Todos los continentes"));
            foreach (var continent in _catalogAll
                         .Select(x => x.Continent)
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x))
            {
                CatalogContinentCombo.Items.Add(continent);
            }
            CatalogContinentCombo.SelectedIndex = 0;

            CatalogCountryCombo.Items.Clear();
            CatalogCountryCombo.Items.Add(LocalizationService.T(_working.Language, "Todos los países"));
            foreach (var country in _catalogAll
                         .Select(x => x.Country)
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x))
            {
                CatalogCountryCombo.Items.Add(country);
            }
            CatalogCountryCombo.SelectedIndex = 0;

            CatalogCategoryCombo.Items.Clear();
            CatalogCategoryCombo.Items.Add(LocalizationService.T(_working.Language, "Todas las categorías"));
            foreach (var category in _catalogAll
                         .Select(x => x.Category)
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(x => x))
            {
                CatalogCategoryCombo.Items.Add(category);
            }
            CatalogCategoryCombo.SelectedIndex = 0;

            // The quality combo holds five fixed entries, and their positions 0–4 are exactly what
            // the quality switch in `ApplyCatalogFilter` tests.
            CatalogQualityCombo.Items.Clear();
            CatalogQualityCombo.Items.Add(LocalizationService.T(_working.Language, "Todas"));
            CatalogQualityCombo.Items.Add(LocalizationService.T(_working.Language, "Solo recomendadas"));
            CatalogQualityCombo.Items.Add(LocalizationService.T(_working.Language, "Alta calidad"));
            CatalogQualityCombo.Items.Add(LocalizationService.T(_working.Language, "Calidad media"));
            CatalogQualityCombo.Items.Add(LocalizationService.T(_working.Language, "Calidad básica"));
            CatalogQualityCombo.SelectedIndex = 0;

            CatalogSearchBox.Text = "";
            CatalogAvailableOnlyCheck.IsChecked = false;
            CatalogDirectOnlyCheck.IsChecked = false;
            // Both view flags are reset before the two update calls so those calls see the
            // collapsed panel and the compact column mode.
            _catalogAdvancedVisible = false;
            _catalogDetailedView = false;
            UpdateCatalogAdvancedPanel();
            UpdateCatalogColumnMode();
        }
        finally
        {
            _updatingCatalogUi = false;
        }

        // Called after the guard drops; inside the `try` it would return immediately without
        // filling the grid.
        ApplyCatalogFilter();
    }

    /// <summary>
    /// Builds a lazy query over `_catalogAll`, narrowing it with one `Where` per active filter,
    /// then sorts and materializes it into the grid. It also restores the previous selection and
    /// updates the count, the clear button and the context views.
    /// </summary>
    private void ApplyCatalogFilter()
    {
        if (_updatingCatalogUi)
            return;

        // The selected Id is captured before `ItemsSource` is replaced, because replacing it drops
        // the grid's current selection.
        var selectedId = (CatalogGrid.SelectedItem as PublicCameraEntry)?.Id;
        // Position 0 is the "all" entry, so only a positive index yields a filter value; otherwise
        // the value is null and that filter is skipped.
        var collection = CatalogCollectionCombo.SelectedIndex > 0 ? CatalogCollectionCombo.SelectedItem as string : null;
        var continent = CatalogContinentCombo.SelectedIndex > 0 ? CatalogContinentCombo.SelectedItem as string : null;
        var country = CatalogCountryCombo.SelectedIndex > 0 ? CatalogCountryCombo.SelectedItem as string : null;
        var category = CatalogCategoryCombo.SelectedIndex > 0 ? CatalogCategoryCombo.SelectedItem as string : null;
        // A null text becomes an empty string, and the text is trimmed, so a search of only spaces
        // applies no search filter.
        var search = CatalogSearchBox.Text?.Trim() ?? "";

        IEnumerable<PublicCameraEntry> query = _catalogAll;
        if (!string.IsNullOrWhiteSpace(collection))
            query = query.Where(x => string.Equals(x.Collection, collection, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(continent))
            query = query.Where(x => string.Equals(x.Continent, continent, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(country))
            query = query.Where(x => string.Equals(x.Country, country, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(category))
            query = query.Where(x => string.Equals(x.Category, category, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrWhiteSpace(search))
        {
            // A case-insensitive substring match on any of seven fields is enough, e.g. "port"
            // keeps an entry whose `Name` is "Portland" or whose `Provider` contains "Port".
            query = query.Where(x =>
                x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.City.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Region.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Country.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Collection.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.FeedType.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                x.Provider.Contains(search, StringComparison.OrdinalIgnoreCase));
        }

        // Position 1 keeps only recommended entries, 2 keeps scores of 4 or more, 3 keeps exactly
        // 3, and 4 keeps 2 or less. For example, a score-3 entry is visible only under positions 0
        // and 3.
        query = CatalogQualityCombo.SelectedIndex switch
        {
            1 => query.Where(x => x.Recommended),
            2 => query.Where(x => x.QualityScore >= 4),
            3 => query.Where(x => x.QualityScore == 3),
            4 => query.Where(x => x.QualityScore <= 2),
            _ => query
        };

        // `IsChecked` is a nullable bool, so a null (indeterminate) state counts as unchecked.
        if (CatalogAvailableOnlyCheck.IsChecked == true)
            query = query.Where(x => x.IsAvailableNow);
        if (CatalogDirectOnlyCheck.IsChecked == true)
            query = query.Where(x => x.CanPlayDirectly);

        // Descending order on bools puts true first, so the order is: directly playable entries,
        // then non-image feeds, then recommended entries, then higher scores, then ascending
        // country and name. `ToList` runs the deferred chain once for the grid, the count and the
        // Id lookup.
        var filtered = query
            .OrderByDescending(x => x.CanPlayDirectly)
            .ThenByDescending(x => !x.IsImageFeed)
            .ThenByDescending(x => x.Recommended)
            .ThenByDescending(x => x.QualityScore)
            .ThenBy(x => x.Country)
            .ThenBy(x => x.Name)
            .ToList();

        CatalogGrid.ItemsSource = filtered;

        // The previous entry is found again by a case-insensitive Id match. If the filters removed
        // it, the block below falls back to the first row.
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            var selectedItem = filtered.FirstOrDefault(x => string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            if (selectedItem != null)
                CatalogGrid.SelectedItem = selectedItem;
        }

        // When the list is empty, the grid is left with no selection.
        if (CatalogGrid.SelectedItem == null && filtered.Count > 0)
        {
            CatalogGrid.SelectedIndex = 0;
        }

        CatalogResultsText.Text = LocalizationService.Format("{0} resultado(s)", filtered.Count);
        // The clear button is shown only while the trimmed search text is non-blank.
        CatalogClearSearchButton.Visibility = string.IsNullOrWhiteSpace(search)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Both helpers run after the grid and count are updated; `UpdateCatalogContext` receives
        // the same filtered list the grid shows.
        UpdateCatalogFilterUi();
        UpdateCatalogContext(filtered);
    }

    /// <summary>
    /// Uses the same guard as the other filter handlers, so programmatic text resets during
    /// initialization do not trigger a filter pass.
    /// </summary>
    private void CatalogSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_updatingCatalogUi)
            return;

        ApplyCatalogFilter();
    }

    /// <summary>
    /// There are two `CatalogFilter_Changed` overloads, one taking `RoutedEventArgs` and one taking
    /// `SelectionChangedEventArgs`, so both kinds of events can use the same handler name.
    /// </summary>
    private void CatalogFilter_Changed(object sender, RoutedEventArgs e)
    {
        if (_updatingCatalogUi)
            return;

        ApplyCatalogFilter();
    }

    private void CatalogFilter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_updatingCatalogUi)
            return;

        ApplyCatalogFilter();
    }

    /// <summary>
    /// Escape clears only a non-blank search and marks the key handled; on a blank search, Escape
    /// falls through unhandled.
    /// </summary>
    private void CatalogSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && !string.IsNullOrWhiteSpace(CatalogSearchBox.Text))
        {
            CatalogSearchBox.Clear();
            e.Handled = true;
            return;
        }

        // Enter activates the selected grid entry from the search box, so the user need not move
        // focus to the grid.
        if (e.Key == Key.Enter && CatalogGrid.SelectedItem is PublicCameraEntry entry)
        {
            ActivateCatalogEntry(entry, sender);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter activates the selected entry and returns before the copy check. The Ctrl test masks
    /// the modifiers, so Ctrl+Shift+C also copies the URL through the copy button's click handler.
    /// </summary>
    private void CatalogGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && CatalogGrid.SelectedItem is PublicCameraEntry entry)
        {
            ActivateCatalogEntry(entry, sender);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0 && CatalogGrid.SelectedItem is PublicCameraEntry)
        {
            CopyCatalogUrl_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void ClearCatalogSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the text and then focusing the box lets the user type a new search straight
        // away.
        CatalogSearchBox.Clear();
        CatalogSearchBox.Focus();
    }

    /// <summary>
    /// Counts only the continent, country, category and quality filters; the collection combo, the
    /// search text and the checkboxes are not counted. For example, a chosen continent plus a
    /// quality filter gives 2.
    /// </summary>
    private int ActiveAdvancedCatalogFilterCount()
    {
        var count = 0;
        if (CatalogContinentCombo.SelectedIndex > 0) count++;
        if (CatalogCountryCombo.SelectedIndex > 0) count++;
        if (CatalogCategoryCombo.SelectedIndex > 0) count++;
        if (CatalogQualityCombo.SelectedIndex > 0) count++;
        return count;
    }

    /// <summary>
    /// The button shows "▴" with the hide text while the panel is visible, and "⚙" with the show
    /// text otherwise. A " (n)" suffix is added only when n is above zero, e.g. " (2)".
    /// </summary>
    private void UpdateCatalogFilterUi()
    {
        var count = ActiveAdvancedCatalogFilterCount();
        var activeText = count > 0 ? $" ({count})" : "";
        CatalogAdvancedFiltersButton.Content = _catalogAdvancedVisible
            ? "▴ " + LocalizationService.T(_working.Language, "Ocultar filtros") + activeText
            : "⚙ " + LocalizationService.T(_working.Language, "Filtros avanzados") + activeText;
    }
}
