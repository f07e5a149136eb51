/*
 * Runs the settings window's language picker and its ambient-sources tab. A language change stores
 * the choice in _working.Language, applies the culture and then refreshes every localized view.
 * The ambient list is rebuilt from _working.Streams by chaining an ambient test, a category or
 * collection filter, a favourites check and a text search, then sorting and restoring the previous
 * selection by Id. Row actions find the stream by Id in _working.Streams and, after SaveSettings
 * succeeds, again in _controller.Settings.Streams, because the grid is filtered and sorted. The
 * flags _updatingAmbientUi and _updatingAmbientSpeedUi mute the selection handlers while code sets
 * combo indexes itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Xaml;
using DesktopStream.Models;
using DesktopStream.Services;
using System.Windows.Threading;
using System.Collections.ObjectModel;



namespace DesktopStream;

public partial class SettingsWindow : Window
{
    private void LanguageCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When _updatingLanguageUi is set, the change is ignored, so neither the stored language
        // nor any view is touched.
        if (_updatingLanguageUi)
        {
            return;
        }

        // The combo's item order must match this table. Index 0, and any other value such as -1
        // when nothing is selected, falls back to AppLanguage.System.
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
        // The culture is applied before the refreshes so that each one rebuilds its text in the
        // new language. The jump list and the state display come last.
        LocalizationService.ApplyCulture(_working.Language);
        ApplyLocalization();
        InitializePublicCatalog();
        RefreshStreamChoices();
        RefreshMonitorRows();
        RefreshAmbientSources();
        JumpListService.Apply(_working);
        Controller_StateChanged();
    }

    private void ApplyLocalization()
    {
        // ApplyToWindow gets the raw setting, which may be System, while resolved is used wherever
        // text must name a concrete language.
        LocalizationService.ApplyToWindow(this, _working.Language);
        HeaderVersionText.Text = AppInfoService.Version;
        AboutVersionText.Text = LocalizationService.T(_working.Language, "Versión") + " " + AppInfoService.Version;
        var resolved = LocalizationService.ResolveLanguage(_working.Language);
        // The mode label reads Automático while the setting follows the system and Manual
        // otherwise, translated into the resolved language.
        var mode = _working.Language == AppLanguage.System
            ? LocalizationService.T(resolved, "Automático")
            : LocalizationService.T(resolved, "Manual");
        // The first combo item is the automatic option, and its caption is rewritten in the
        // current language. The count check keeps an empty combo from throwing.
        if (LanguageCombo.Items.Count > 0 && LanguageCombo.Items[0] is ComboBoxItem auto)
        {
            auto.Content = LocalizationService.T(_working.Language, "Automático · idioma del sistema");
        }
        // For example, System resolving to French yields the translated "Idioma", then "Français",
        // then the automatic label.
        SystemLanguageText.Text = $"{LocalizationService.T(resolved, "Idioma")}: {LanguageNativeName(resolved)} · {mode}";
        Title = $"Desktop Stream {AppInfoService.Version} · {LocalizationService.T(_working.Language, "Creado por")} Alex Sample - sample.example";
        // The column toggle button and the selection summary also carry localized text, so they
        // are redrawn here.
        UpdateAmbientColumnMode();
        UpdateMonitorColumnMode();
        UpdateAmbientSelectionSummary();
    }

    /// <summary>
    /// System is resolved first. Spanish, and any language not listed, shows "Español".
    /// </summary>
    private static string LanguageNativeName(AppLanguage language) => LocalizationService.ResolveLanguage(language) switch
    {
        AppLanguage.English => "English",
        AppLanguage.French => "Français",
        AppLanguage.German => "Deutsch",
        AppLanguage.Italian => "Italiano",
        AppLanguage.Portuguese => "Português",
        _ => "Español"
    };

    /// <summary>
    /// A stream counts as ambient when its Group equals "Ambientes", its Collection contains that
    /// word, or its Category contains Relax, Espacio or Aurora, all ignoring case. A null
    /// Collection or Category counts as empty.
    /// </summary>
    private static bool IsAmbientSource(StreamSource stream)
    {
        if (string.Equals(stream.Group, "Ambientes", StringComparison.OrdinalIgnoreCase)) return true;
        if ((stream.Collection ?? "").Contains("Ambientes", StringComparison.OrdinalIgnoreCase)) return true;
        string category = stream.Category ?? "";
        return category.Contains("Relax", StringComparison.OrdinalIgnoreCase)
            || category.Contains("Espacio", StringComparison.OrdinalIgnoreCase)
            || category.Contains("Aurora", StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshAmbientSources(string? filter = null)
    {
        // Returns without effect when AmbientGrid is null.
        if (AmbientGrid is null) return;
        // A null argument keeps the last stored filter, while an empty string clears it. A
        // whitespace-only filter is also treated as no filter below.
        if (filter is not null) _ambientFilter = filter;

        // The selected Id is captured before AmbientSources is cleared, so the same stream can be
        // selected again afterwards.
        string? selectedId = (AmbientGrid.SelectedItem as StreamSource)?.Id;
        IEnumerable<StreamSource> source = _working.Streams.Where(IsAmbientSource);

        if (!string.IsNullOrWhiteSpace(_ambientFilter))
        {
            // The two named collections must match Collection exactly. Any other filter is a
            // substring test on Category, so "Espacio y estrellas" keeps a stream whose category
            // contains that phrase.
            if (string.Equals(_ambientFilter, "Ambientes personalizados", StringComparison.OrdinalIgnoreCase))
            {
                source = source.Where(x => string.Equals(x.Collection, "Ambientes personalizados", StringComparison.OrdinalIgnoreCase));
            }
            else if (string.Equals(_ambientFilter, "España · lugares espectaculares", StringComparison.OrdinalIgnoreCase))
            {
                source = source.Where(x => string.Equals(x.Collection, "España · lugares espectaculares", StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // The lambda reads _ambientFilter when the query runs, which happens at ToList
                // further down in this same call.
                source = source.Where(x => (x.Category ?? "").Contains(_ambientFilter, StringComparison.OrdinalIgnoreCase));
            }
        }
        // A missing checkbox, or a null IsChecked, is treated as unchecked.
        if (AmbientFavoritesOnlyCheck?.IsChecked == true)
        {
            source = source.Where(x => x.Favorite);
        }

        string search = AmbientSearchBox?.Text?.Trim() ?? "";
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search text is matched in name, category, source type, provider and collection,
            // with current-culture ignore-case. Null fields count as empty.
            source = source.Where(x =>
                (x.Name ?? "").Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                (x.Category ?? "").Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                (x.SourceType ?? "").Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                (x.Provider ?? "").Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                (x.Collection ?? "").Contains(search, StringComparison.CurrentCultureIgnoreCase));
        }

        // Favourites come first, then streams are ordered by category and then by name, both
        // ignoring case.
        var ordered = source
            .OrderByDescending(x => x.Favorite)
            .ThenBy(x => x.Category, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The same collection instance is refilled rather than replaced, then set again as the
        // grid's ItemsSource.
        AmbientSources.Clear();
        foreach (var ambient in ordered) AmbientSources.Add(ambient);
        AmbientGrid.ItemsSource = AmbientSources;
        AmbientCountText.Text = string.Format(
            CultureInfo.CurrentCulture,
            LocalizationService.T(_working.Language, "{0} ambiente(s)"),
            AmbientSources.Count);

        // If the previously selected stream was filtered out, the first row is selected instead.
        // An empty list leaves nothing selected.
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            var selected = AmbientSources.FirstOrDefault(x => string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            if (selected is not null) AmbientGrid.SelectedItem = selected;
        }
        if (AmbientGrid.SelectedItem is null && AmbientSources.Count > 0)
        {
            AmbientGrid.SelectedIndex = 0;
        }
        UpdateAmbientSelectionSummary();
    }

    private void OpenAmbientTab_Click(object sender, RoutedEventArgs e)
    {
        RefreshAmbientSources();
        // Index 8 is the tab that all three of these handlers open.
        NavigateToTab(8, forceLayout: true);
    }

    private void OpenSpainSpectacular_Click(object sender, RoutedEventArgs e)
    {
        // SelectAmbientFilter moves the combo without firing its handler, so the list is refreshed
        // explicitly here.
        SelectAmbientFilter("España · lugares espectaculares");
        RefreshAmbientSources();
        NavigateToTab(8, forceLayout: true);
        DetailText.Text = LocalizationService.T(_working.Language, "España espectacular · vídeos 4K/HD y directos públicos reproducibles dentro de Desktop Stream.");
    }

    private void OpenAmbientSpace_Click(object sender, RoutedEventArgs e)
    {
        SelectAmbientFilter("Espacio y estrellas");
        RefreshAmbientSources();
        NavigateToTab(8, forceLayout: true);
    }

    private void AmbientFilter_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag becomes the filter, and a missing Tag clears it. The filter
        // combo is not moved here.
        _ambientFilter = (sender as FrameworkElement)?.Tag?.ToString() ?? "";
        RefreshAmbientSources();
    }

    private void AmbientShowAll_Click(object sender, RoutedEventArgs e)
    {
        SelectAmbientFilter("");
        RefreshAmbientSources();
    }

    private void SelectAmbientFilter(string filter)
    {
        // Null becomes empty, which means no filter.
        _ambientFilter = filter ?? "";
        if (AmbientFilterCombo is null) return;

        _updatingAmbientUi = true;
        try
        {
            // If no item's Tag matches the filter, item 0 is selected. The flag makes
            // AmbientFilterCombo_SelectionChanged return early, and the finally block clears the
            // flag even if setting the index throws.
            int index = 0;
            for (int i = 0; i < AmbientFilterCombo.Items.Count; i++)
            {
                if (AmbientFilterCombo.Items[i] is ComboBoxItem item &&
                    string.Equals(item.Tag?.ToString() ?? "", _ambientFilter, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }
            AmbientFilterCombo.SelectedIndex = index;
        }
        finally
        {
            _updatingAmbientUi = false;
        }
    }

    private void AmbientFilterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Changes are ignored before the window has loaded, during code-driven updates, and when
        // the selection is not a ComboBoxItem.
        if (!IsLoaded || _updatingAmbientUi || AmbientFilterCombo?.SelectedItem is not ComboBoxItem item)
        {
            return;
        }
        _ambientFilter = item.Tag?.ToString() ?? "";
        RefreshAmbientSources();
    }

    private void AmbientSearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The list is rebuilt on every text change once the window has loaded.
        if (IsLoaded) RefreshAmbientSources();
    }

    private void AmbientSearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Escape clears a non-empty search, and the text change then refreshes the list. Escape on
        // an empty box is left unhandled, so it continues to other handlers.
        if (e.Key == Key.Escape && !string.IsNullOrWhiteSpace(AmbientSearchBox.Text))
        {
            AmbientSearchBox.Clear();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && AmbientGrid.SelectedItem is StreamSource)
        {
            PlayAmbientSelected_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void ClearAmbientSearch_Click(object sender, RoutedEventArgs e)
    {
        AmbientSearchBox.Clear();
        // Focus returns to the box so the user can type a new search straight away.
        AmbientSearchBox.Focus();
    }

    private void AmbientFavoritesOnlyCheck_Changed(object sender, RoutedEventArgs e)
    {
        if (IsLoaded) RefreshAmbientSources();
    }

    private void ToggleAmbientDetailedView_Click(object sender, RoutedEventArgs e)
    {
        _ambientDetailedView = !_ambientDetailedView;
        UpdateAmbientColumnMode();
    }

    private void UpdateAmbientColumnMode()
    {
        // Returns when the quality column does not exist yet. The three detail columns are shown
        // or hidden together.
        if (AmbientQualityColumn is null) return;
        Visibility detail = _ambientDetailedView ? Visibility.Visible : Visibility.Collapsed;
        AmbientQualityColumn.Visibility = detail;
        AmbientProviderColumn.Visibility = detail;
        AmbientLocationColumn.Visibility = detail;
        AmbientDetailedViewButton.Content = _ambientDetailedView
            ? "▤ " + LocalizationService.T(_working.Language, "Vista compacta")
            : "▦ " + LocalizationService.T(_working.Language, "Vista detallada");
    }

    private void AmbientGrid_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && AmbientGrid.SelectedItem is StreamSource)
        {
            PlayAmbientSelected_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (e.Key == Key.F && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            AmbientSearchBox.Focus();
            AmbientSearchBox.SelectAll();
            e.Handled = true;
        }
        else if (e.Key == Key.Delete && AmbientGrid.SelectedItem is StreamSource)
        {
            DeleteAmbientSelected_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void AmbientGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The summary and the speed combo both follow the selected row.
        UpdateAmbientSelectionSummary();
        SyncAmbientSpeedCombo();
    }

    private void SyncAmbientSpeedCombo()
    {
        if (AmbientSpeedCombo is null) return;
        _updatingAmbientSpeedUi = true;
        try
        {
            // A non-positive rate counts as 1, and the result is clamped to the range 0.1 to 2.0.
            // With no row selected, the rate is 1.0.
            double rate = AmbientGrid?.SelectedItem is StreamSource ambient
                ? Math.Clamp(ambient.PlaybackRate <= 0 ? 1 : ambient.PlaybackRate, 0.1, 2.0)
                : 1.0;
            // Selects the item whose Tag, parsed as an invariant number, is nearest the rate.
            // Index 3 is kept when no Tag parses. For a rate of 1.3 with tags 1.25 and 1.5, the
            // distances are 0.05 and 0.2, so 1.25 wins. On a tie the strict comparison keeps the
            // earlier item.
            int index = 3;
            double best = double.MaxValue;
            for (int i = 0; i < AmbientSpeedCombo.Items.Count; i++)
            {
                if (AmbientSpeedCombo.Items[i] is not ComboBoxItem item ||
                    !double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) continue;
                double distance = Math.Abs(value - rate);
                if (distance < best)
                {
                    best = distance;
                    index = i;
                }
            }
            AmbientSpeedCombo.SelectedIndex = index;
        }
        finally
        {
            _updatingAmbientSpeedUi = false;
        }
    }

    private void AmbientSpeedCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Does nothing before the window has loaded, while SyncAmbientSpeedCombo is setting the
        // index, or when no ambient row is selected.
        if (!IsLoaded || _updatingAmbientSpeedUi || AmbientGrid?.SelectedItem is not StreamSource ambient) return;
        if (AmbientSpeedCombo?.SelectedItem is not ComboBoxItem item ||
            !double.TryParse(item.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double rate)) return;

        // The rate is written straight into the selected StreamSource before saving.
        rate = Math.Clamp(rate, 0.1, 2.0);
        ambient.PlaybackRate = rate;
        UpdateAmbientSelectionSummary();

        // The Id is kept so the row can be found again in AmbientSources after saving, in case the
        // grid was repopulated.
        string selectedId = ambient.Id;
        if (!SaveSettings())
        {
            // If saving fails, the combo is re-synced from the selected row and no message is
            // shown.
            SyncAmbientSpeedCombo();
            return;
        }

        var refreshed = AmbientSources.FirstOrDefault(x => string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase));
        if (refreshed is not null) AmbientGrid.SelectedItem = refreshed;
        // The note depends on the kind of source: image webcams, likely live streams, and
        // everything else.
        string effectNote = ambient.IsImageSource
            ? LocalizationService.T(_working.Language, "en webcam IMAGE ajusta el intervalo de refresco")
            : ambient.IsLikelyLiveStream
                ? LocalizationService.T(_working.Language, "en LIVE depende de si el protocolo admite cambio de ritmo")
                : LocalizationService.T(_working.Language, "aplicada al vídeo y guardada para esta fuente");
        // The rate prints with at most two decimals, so 0.75 shows as "0.75×" and 1 shows as "1×",
        // using the current culture's separator.
        DetailText.Text = $"{LocalizationService.T(_working.Language, "Velocidad visual")}: {rate:0.##}× · {effectNote}.";
    }

    private void UpdateAmbientSelectionSummary()
    {
        if (AmbientSelectionSummaryText is null) return;
        // With no row selected, the summary shows the keyboard and mouse hints instead.
        if (AmbientGrid?.SelectedItem is not StreamSource ambient)
        {
            AmbientSelectionSummaryText.Text = LocalizationService.T(_working.Language, "Doble clic o Enter para reproducir · Ctrl+F para buscar");
            return;
        }

        string favorite = ambient.Favorite ? "★ · " : "";
        // Sources whose Url starts with "file:" are labelled as local files instead of showing
        // their SourceType.
        string sourceLabel = ambient.Url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            ? LocalizationService.T(_working.Language, "archivo local")
            : ambient.SourceType;
        AmbientSelectionSummaryText.Text = $"{favorite}{ambient.Name} · {ambient.Category} · {sourceLabel} · {ambient.PlaybackRate:0.##}×";
    }

    private void AmbientGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click takes the same path as the play button.
        PlayAmbientSelected_Click(sender, e);
    }

    private bool PlayAmbient(StreamSource? ambient)
    {
        if (ambient is null) return false;

        // El estado visible puede haber sido recargado, filtrado o reordenado. Localizamos
        // por Id en vez de confiar en un índice obsoleto antes de guardar o reproducir.
        int visibleIndex = _working.Streams.FindIndex(x => string.Equals(x.Id, ambient.Id, StringComparison.OrdinalIgnoreCase));
        // Returns false if the stream is no longer in _working.Streams.
        if (visibleIndex < 0) return false;

        // The row is selected in the main grid, and rotation is switched off with its group
        // cleared before saving, so the saved settings play this single source. Every failure
        // returns false, and the play button ignores the result.
        StreamsGrid.SelectedIndex = visibleIndex;
        RotationCheck.IsChecked = false;
        RotationGroupBox.Text = "";
        if (!SaveSettings()) return false;

        int controllerIndex = _controller.Settings.Streams.FindIndex(x => string.Equals(x.Id, ambient.Id, StringComparison.OrdinalIgnoreCase));
        if (controllerIndex < 0) return false;

        // The controller index is looked up in the controller's own settings, not in _working.
        _controller.PlayIndex(controllerIndex);
        DetailText.Text = $"{LocalizationService.T(_working.Language, "Ambiente activo")}: {ambient.Name} · {ambient.PlaybackRate:0.##}×";
        return true;
    }

    private void PlayAmbientSelected_Click(object sender, RoutedEventArgs e)
    {
        PlayAmbient(AmbientGrid.SelectedItem as StreamSource);
    }

    private void FavoriteAmbientSelected_Click(object sender, RoutedEventArgs e)
    {
        if (AmbientGrid.SelectedItem is not StreamSource ambient) return;
        // Toggles the favourite on the shared StreamSource and redraws both grids. Nothing is
        // saved here.
        ambient.Favorite = !ambient.Favorite;
        RefreshStreamsGrid(ambient);
        RefreshAmbientSources();
        DetailText.Text = ambient.Favorite
            ? LocalizationService.T(_working.Language, "Ambiente añadido a favoritos.")
            : LocalizationService.T(_working.Language, "Ambiente retirado de favoritos.");
    }

    private void OpenAmbientProvider_Click(object sender, RoutedEventArgs e)
    {
        if (AmbientGrid.SelectedItem is not StreamSource ambient) return;
        // Prefers the provider page and falls back to the stream's own Url. Empty URLs and local
        // "file:" URLs are not opened.
        string url = !string.IsNullOrWhiteSpace(ambient.ProviderPageUrl)
            ? ambient.ProviderPageUrl
            : ambient.Url;
        if (!string.IsNullOrWhiteSpace(url) && !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
        {
            OpenUrl(url);
        }
    }

    private void EditAmbientSelected_Click(object sender, RoutedEventArgs e)
    {
        if (AmbientGrid.SelectedItem is not StreamSource ambient) return;

        // Editing switches to tab 1, selects and scrolls to the stream in the main grid, and
        // expands the advanced source options.
        int index = _working.Streams.FindIndex(x => string.Equals(x.Id, ambient.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        NavigateToTab(1, forceLayout: true);
        StreamsGrid.SelectedIndex = index;
        StreamsGrid.ScrollIntoView(_working.Streams[index]);
        SourceAdvancedExpander.IsExpanded = true;
    }

    private void DeleteAmbientSelected_Click(object sender, RoutedEventArgs e)
    {
        if (AmbientGrid.SelectedItem is not StreamSource ambient) return;

        int index = _working.Streams.FindIndex(x => string.Equals(x.Id, ambient.Id, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        // Selecting the row in StreamsGrid is what makes DeleteStream_Click act on this stream.
        // The ambient list is rebuilt afterwards.
        StreamsGrid.SelectedIndex = index;
        DeleteStream_Click(sender, e);
        RefreshAmbientSources();
    }

    private void PlayAmbientCollection_Click(object sender, RoutedEventArgs e)
    {
        // Only an exact Group of "Ambientes" counts here, which is narrower than IsAmbientSource.
        // Streams matched only by collection or category are not used.
        StreamSource? first = _working.Streams.FirstOrDefault(x =>
            x.Enabled && string.Equals(x.Group, "Ambientes", StringComparison.OrdinalIgnoreCase));
        if (first is null)
        {
            DetailText.Text = LocalizationService.T(_working.Language, "No hay ambientes activos para rotar.");
            return;
        }

        // Before saving, rotation is set to the Ambientes group with mode index 1 and favourites
        // off. The confirmation is shown even when the controller cannot find the first stream.
        RotationCheck.IsChecked = true;
        RotationGroupBox.Text = "Ambientes";
        RotationModeCombo.SelectedIndex = 1;
        RotationFavoritesOnlyCheck.IsChecked = false;
        StreamsGrid.SelectedItem = first;

        if (!SaveSettings()) return;

        int controllerIndex = _controller.Settings.Streams.FindIndex(x => string.Equals(x.Id, first.Id, StringComparison.OrdinalIgnoreCase));
        if (controllerIndex >= 0)
        {
            _controller.PlayIndex(controllerIndex);
        }
        DetailText.Text = LocalizationService.T(_working.Language, "Rotación de ambientes activada.");
    }

    private string SelectedAmbientCategory()
    {
        // Falls back to "Personalizado" when no category item is selected.
        return (AmbientCategoryCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Personalizado";
    }

    private void PasteAmbientUrl_Click(object sender, RoutedEventArgs e)
    {
        // Reading the clipboard can throw. The failure is logged and the URL box is left
        // unchanged.
        try
        {
            if (Clipboard.ContainsText())
            {
                AmbientUrlBox.Text = Clipboard.GetText().Trim();
                // The caret moves to the end of the pasted text.
                AmbientUrlBox.CaretIndex = AmbientUrlBox.Text.Length;
                AmbientUrlBox.Focus();
            }
        }
        catch (Exception ex)
        {
            LoggingService.Warn("No se pudo leer el portapapeles para Ambientes: " + ex.Message);
        }
    }

    private void AmbientUrlBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Enter is marked handled before AddAmbientUrl_Click runs, so it goes no further.
        e.Handled = true;
        AddAmbientUrl_Click(sender, e);
    }
}
