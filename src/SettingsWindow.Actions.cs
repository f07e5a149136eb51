/*
 * Implements the settings window's button and menu actions, acting on the editable settings copy
 * `_working` and handing playback to `_controller`. Ambient sources are added from a URL, chosen
 * files or a folder; each path goes through `AddAmbientFromRaw`, which returns a success flag that
 * the callers count. Catalog shortcuts reset every catalog filter inside an `_updatingCatalogUi`
 * block, select one collection, category or quality, and then call `ApplyCatalogFilter` once. Play
 * actions pick an entry in `_working.Streams` and call `SaveSettings`. They then find the same
 * `Id` in `_controller.Settings.Streams` and play that runtime index.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Builds a source from `raw` with `TryCreateQuickStream`, tags it as a user ambient and adds
    /// it to `_working.Streams`. It returns true only when the entry was added. A parse failure
    /// shows a warning box. A duplicate only writes to `DetailText`. For batch imports, this means
    /// one warning box per unparseable file but no dialog per duplicate.
    /// </summary>
    private bool AddAmbientFromRaw(string raw, string? explicitName = null)
    {
        // Commits any pending edit in the streams grid before the list changes underneath it.
        FinishGridTransaction(StreamsGrid);
        if (!TryCreateQuickStream(raw, out var stream, out var failure))
        {
            MessageBox.Show(LocalizationService.T(_working.Language, failure), "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // URLs are compared ignoring case, so `C:\Videos\Sea.MP4` counts as a duplicate of
        // `c:\videos\sea.mp4`, and no second entry is added.
        if (_working.Streams.Any(x => string.Equals(x.Url, stream.Url, StringComparison.OrdinalIgnoreCase)))
        {
            DetailText.Text = LocalizationService.T(_working.Language, "Esa fuente ya está en tu lista.");
            return false;
        }

        var category = SelectedAmbientCategory();
        // A fresh GUID in "N" format (32 hex digits, no dashes) gives each added ambient its own
        // `Id`. Play actions later use this `Id` to find the entry in the runtime list.
        stream.Id = Guid.NewGuid().ToString("N");
        // A blank or whitespace-only `explicitName` keeps the name that `TryCreateQuickStream`
        // produced. Otherwise the trimmed text wins, so "  Rain  " becomes "Rain".
        stream.Name = string.IsNullOrWhiteSpace(explicitName) ? stream.Name : explicitName.Trim();
        stream.Group = "Ambientes";
        stream.Collection = "Ambientes personalizados";
        stream.Category = category;
        stream.Notes = "Ambiente personalizado por el usuario.";
        stream.ForceMute = AmbientMuteCheck.IsChecked == true;
        stream.Favorite = AmbientFavoriteCheck.IsChecked == true;
        // Only non-image sources get `LoopIfFinite`. Image sources keep the value
        // `TryCreateQuickStream` gave them.
        if (!stream.IsImageSource)
        {
            stream.LoopIfFinite = true;
        }
        _working.Streams.Add(stream);
        // Refreshes the streams grid, switches the ambient filter to the new entry's category, and
        // reloads the ambient list. This happens before selecting the entry, so the new item is
        // present in `AmbientGrid` when it is selected.
        RefreshStreamsGrid(stream);
        SelectAmbientFilter(category);
        RefreshAmbientSources();
        AmbientGrid.SelectedItem = stream;
        DetailText.Text = LocalizationService.T(_working.Language, "Ambiente añadido") + ": " + stream.Name;
        return true;
    }

    private void AddAmbientUrl_Click(object sender, RoutedEventArgs e)
    {
        // A null `Text` is treated as empty. Surrounding spaces are removed before validation and
        // before the value reaches `AddAmbientFromRaw`.
        var raw = AmbientUrlBox.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(raw))
        {
            AmbientUrlBox.Focus();
            DetailText.Text = LocalizationService.T(_working.Language, "Pega una URL directa o elige un vídeo local.");
            return;
        }
        // The URL and name boxes are cleared only on success, so a rejected or duplicate entry
        // stays in place for correction.
        if (AddAmbientFromRaw(raw, AmbientNameBox.Text))
        {
            AmbientUrlBox.Clear();
            AmbientNameBox.Clear();
        }
    }

    private void AddAmbientLocalVideo_Click(object sender, RoutedEventArgs e)
    {
        // Multiselect allows several files in one pass. The first filter lists the same extensions
        // that the folder import accepts.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = LocalizationService.T(_working.Language, "Elegir vídeo para ambiente"),
            Filter = L("Vídeo compatible") + "|*.mp4;*.mkv;*.mov;*.webm;*.avi;*.m4v;*.ts;*.m2ts|" + L("Todos los archivos") + "|*.*",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        var added = 0;
        // The name box applies only when exactly one file is chosen. With three files, each entry
        // keeps the name derived from its own path.
        var explicitName = dialog.FileNames.Length == 1 ? AmbientNameBox.Text : null;
        foreach (var selected in dialog.FileNames)
        {
            if (AddAmbientFromRaw(selected, explicitName))
            {
                added++;
            }
        }
        // The name box is cleared even if no file was added.
        AmbientNameBox.Clear();
        // The count message appears only for two or more additions. With a single addition, the
        // "added" text written by `AddAmbientFromRaw` stays visible.
        if (added > 1)
        {
            DetailText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                LocalizationService.T(_working.Language, "Se añadieron {0} ambientes locales."), added);
        }
    }

    private void AddAmbientFolder_Click(object sender, RoutedEventArgs e)
    {
        // Uses the WinForms folder picker; `using` disposes it when the method returns.
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = LocalizationService.T(_working.Language, "Elegir carpeta de vídeos para Ambientes"),
            ShowNewFolderButton = false,
            UseDescriptionForTitle = true
        };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }
        // The extension lookup ignores case, so "clip.MP4" and "clip.mp4" both match.
        var extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mkv", ".mov", ".webm", ".avi", ".m4v", ".ts", ".m2ts"
        };
        List<string> files;
        try
        {
            // Only the top level of the chosen folder is scanned, and the files are sorted
            // case-insensitively in the current culture so they are added in a stable order.
            // `EnumerateFiles` is lazy, so `ToList` must stay inside the try block for I/O and
            // access errors to be caught here.
            files = Directory.EnumerateFiles(dialog.SelectedPath, "*.*", SearchOption.TopDirectoryOnly)
                .Where(f => extensions.Contains(Path.GetExtension(f)))
                .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch (Exception ex)
        {
            // The exception detail goes to the log; the user sees only a generic localized
            // message.
            DesktopStream.Services.LoggingService.Warn("No se pudo importar la carpeta de Ambientes: " + ex.Message);
            MessageBox.Show(LocalizationService.T(_working.Language, "No se pudo leer la carpeta seleccionada."), "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (files.Count == 0)
        {
            DetailText.Text = LocalizationService.T(_working.Language, "La carpeta no contiene vídeos compatibles.");
            return;
        }
        var added = 0;
        foreach (var file in files)
        {
            // No explicit name is passed, so each entry is named from its file by
            // `TryCreateQuickStream`.
            if (AddAmbientFromRaw(file))
            {
                added++;
            }
        }
        // This overwrites the per-item messages. It can report 0 when every file was already in
        // the list or failed to parse.
        DetailText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            LocalizationService.T(_working.Language, "Se añadieron {0} ambientes desde la carpeta."), added);
    }

    private void RestoreAmbientDefaults_Click(object sender, RoutedEventArgs e)
    {
        FinishGridTransaction(StreamsGrid);
        // A newly constructed `AppSettings` supplies the built-in stream list. Only entries whose
        // `Collection` matches the relaxing-ambients name (ignoring case) are candidates.
        var defaults = new AppSettings().Streams.Where(x => string.Equals(x.Collection, "Ambientes relajantes", StringComparison.OrdinalIgnoreCase)).ToList();
        // The set is seeded with the URLs already present. `Add` returns false for those and for
        // repeats within the defaults, so each URL is restored at most once. Example: with 5
        // defaults, 2 of them already present, 3 are added.
        var existing = new HashSet<string>(_working.Streams.Select(x => x.Url), StringComparer.OrdinalIgnoreCase);
        var added = 0;
        foreach (var item in defaults)
        {
            if (!existing.Add(item.Url))
            {
                continue;
            }
            // Each restored entry is a clone with a new `Id`, so the built-in list's objects are
            // never added directly.
            var restored = item.Clone();
            restored.Id = Guid.NewGuid().ToString("N");
            _working.Streams.Add(restored);
            added++;
        }
        RefreshStreamsGrid();
        RefreshAmbientSources();
        DetailText.Text = added > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                LocalizationService.T(_working.Language, "Se restauraron {0} ambiente(s)."), added)
            : LocalizationService.T(_working.Language, "Los ambientes incluidos ya están disponibles.");
    }

    /// <summary>
    /// The `Tag` of the clicked button supplies a resource key. An untagged or non-`Button` sender
    /// does nothing.
    /// </summary>
    private void PlayOpenResource_Click(object sender, RoutedEventArgs e)
    {
        var key = (sender as Button)?.Tag?.ToString();
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }
        var identifierPrefix = "embedded:" + key + ":";
        // Lookup order, enabled entries only: an exact `Id` of "embedded:" plus the key; then an
        // `Id` starting with "embedded:key:"; then any URL containing the key, ignoring case.
        // Example: key "river" first tries `Id` "embedded:river", then "embedded:river:…", then a
        // URL with "river" anywhere in it.
        var index = _working.Streams.FindIndex(x => x.Enabled && x.Id.Equals("embedded:" + key, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = _working.Streams.FindIndex(x => x.Enabled && x.Id.StartsWith(identifierPrefix, StringComparison.OrdinalIgnoreCase));
        }

        if (index < 0)
        {
            index = _working.Streams.FindIndex(x => x.Enabled && !string.IsNullOrWhiteSpace(x.Url)
                && x.Url.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        if (index < 0)
        {
            DetailText.Text = LF("No se encontró el recurso abierto: {0}", key);
            return;
        }

        // Rotation is switched off and its group cleared before saving, so the saved settings no
        // longer carry rotation when the chosen resource starts.
        RotationCheck.IsChecked = false;
        RotationGroupBox.Text = "";
        StreamsGrid.SelectedIndex = index;
        if (!SaveSettings())
        {
            return;
        }
        // The `Id` is read from the working list after the save. It is then matched in
        // `_controller.Settings.Streams`, so the working and runtime lists need not share
        // positions. If no runtime entry has that `Id`, nothing plays, but the status text is
        // still updated.
        var id = _working.Streams[index].Id;
        var runtimeIndex = _controller.Settings.Streams.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (runtimeIndex >= 0)
        {
            _controller.PlayIndex(runtimeIndex);
        }
        DetailText.Text = LF("Recurso 4K abierto · {0}", key);
    }

    private void PlaySciFiShowcase_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the first enabled entry whose name contains the showcase title. Otherwise it
        // falls back to the first enabled entry of any kind.
        var index = _working.Streams.FindIndex(x => x.Enabled && x.Name.Contains("Tears of Steel", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = _working.Streams.FindIndex(x => x.Enabled);
        }
        if (index < 0)
        {
            DetailText.Text = L("No hay una fuente cinematográfica disponible.");
            return;
        }
        // Selects the entry in the grid before saving, then maps it by `Id` into the runtime list
        // for playback, as the other play actions do.
        StreamsGrid.SelectedIndex = index;
        if (!SaveSettings())
        {
            return;
        }
        var id = _working.Streams[index].Id;
        var runtimeIndex = _controller.Settings.Streams.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (runtimeIndex >= 0)
        {
            _controller.PlayIndex(runtimeIndex);
        }
    }

    private void OpenNightCityCatalog_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCollection("Grandes ciudades");
    }

    private void OpenPalenciaCatalog_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCollection("Palencia en directo");
    }

    private void OpenSpainLandmarksCatalog_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCollection("España · lugares emblemáticos");
    }

    private void PlayShowcase_Click(object sender, RoutedEventArgs e)
    {
        // The showcase match needs both name fragments, ignoring case. If no enabled entry has
        // both, the first enabled entry is used.
        var index = _working.Streams.FindIndex(x => x.Enabled && x.Name.Contains("Apple", StringComparison.OrdinalIgnoreCase)
            && x.Name.Contains("fMP4", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            index = _working.Streams.FindIndex(x => x.Enabled);
        }

        if (index < 0)
        {
            DetailText.Text = L("No hay una fuente de demostración disponible.");
            return;
        }

        StreamsGrid.SelectedIndex = index;
        if (!SaveSettings())
        {
            return;
        }

        // The index is clamped into the working list's range before its `Id` is read.
        var id = _working.Streams[Math.Clamp(index, 0, _working.Streams.Count - 1)].Id;
        var runtimeIndex = _controller.Settings.Streams.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (runtimeIndex >= 0)
        {
            _controller.PlayIndex(runtimeIndex);
        }
    }

    private void OpenSpainBeaches_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCollection("Playas de España");
    }

    private void OpenWorldBeaches_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCollection("Playas del mundo");
    }

    private void OpenMajorCities_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCollection("Grandes ciudades");
    }

    /// <summary>
    /// Clears every catalog filter and search, then selects the combo item whose text equals
    /// `collection` (ignoring case). If none matches, it selects item 0. The resets run with
    /// `_updatingCatalogUi` raised, and the `finally` lowers it even if a setter throws. The filter
    /// is applied once, afterwards.
    /// </summary>
    private void OpenCatalogCollection(string collection)
    {
        MainTabs.SelectedItem = PublicCatalogTab;
        _updatingCatalogUi = true;
        try
        {
            CatalogCollectionCombo.SelectedIndex = 0;
            CatalogContinentCombo.SelectedIndex = 0;
            CatalogCountryCombo.SelectedIndex = 0;
            CatalogCategoryCombo.SelectedIndex = 0;
            CatalogQualityCombo.SelectedIndex = 0;
            CatalogAvailableOnlyCheck.IsChecked = false;
            CatalogDirectOnlyCheck.IsChecked = false;
            CatalogSearchBox.Text = "";
            var currentIndex = -1;
            for (var candidate = 0; candidate < CatalogCollectionCombo.Items.Count; candidate++)
            {
                if (string.Equals(CatalogCollectionCombo.Items[candidate]?.ToString(), collection, StringComparison.OrdinalIgnoreCase))
                {
                    currentIndex = candidate;
                    break;
                }
            }
            CatalogCollectionCombo.SelectedIndex = currentIndex >= 0 ? currentIndex : 0;
        }
        finally
        {
            _updatingCatalogUi = false;
        }
        ApplyCatalogFilter();
    }

    private void OpenFascinatingCatalog_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCollection("Paisajes fascinantes");
    }

    private void OpenRecommendedCatalog_Click(object sender, RoutedEventArgs e)
    {
        // Same reset as the other catalog shortcuts, except quality is set to index 1 instead of 0
        // and the collection and category stay at item 0.
        MainTabs.SelectedItem = PublicCatalogTab;
        _updatingCatalogUi = true;
        try
        {
            CatalogCollectionCombo.SelectedIndex = 0;
            CatalogContinentCombo.SelectedIndex = 0;
            CatalogCountryCombo.SelectedIndex = 0;
            CatalogCategoryCombo.SelectedIndex = 0;
            CatalogQualityCombo.SelectedIndex = 1;
            CatalogAvailableOnlyCheck.IsChecked = false;
            CatalogDirectOnlyCheck.IsChecked = false;
            CatalogSearchBox.Text = "";
        }
        finally
        {
            _updatingCatalogUi = false;
        }
        ApplyCatalogFilter();
    }

    private void OpenBeachCatalog_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCategory("Playas y costa");
    }

    private void OpenNatureCatalog_Click(object sender, RoutedEventArgs e)
    {
        // The category combo is left out of the reset list here because the lookup below sets it.
        MainTabs.SelectedItem = PublicCatalogTab;
        _updatingCatalogUi = true;
        try
        {
            CatalogCollectionCombo.SelectedIndex = 0;
            CatalogContinentCombo.SelectedIndex = 0;
            CatalogCountryCombo.SelectedIndex = 0;
            CatalogQualityCombo.SelectedIndex = 0;
            CatalogAvailableOnlyCheck.IsChecked = false;
            CatalogDirectOnlyCheck.IsChecked = false;
            CatalogSearchBox.Text = "";
            // `FirstOrDefault` over indices returns 0 when nothing matches, so `selected > 0`
            // means a real match at a later position. A match sitting at index 0 also yields 0 and
            // falls to the second lookup. If that lookup also fails, item 0 is selected.
            var selected = Enumerable.Range(0, CatalogCategoryCombo.Items.Count)
                .FirstOrDefault(i => string.Equals(CatalogCategoryCombo.Items[i]?.ToString(), "Paisajes y naturaleza", StringComparison.OrdinalIgnoreCase));
            if (selected > 0)
            {
                CatalogCategoryCombo.SelectedIndex = selected;
            }
            else
            {
                selected = Enumerable.Range(0, CatalogCategoryCombo.Items.Count)
                    .FirstOrDefault(i => string.Equals(CatalogCategoryCombo.Items[i]?.ToString(), "Montaña y nieve", StringComparison.OrdinalIgnoreCase));
                CatalogCategoryCombo.SelectedIndex = selected;
            }
        }
        finally
        {
            _updatingCatalogUi = false;
        }
        ApplyCatalogFilter();
    }

    private void OpenCityCatalog_Click(object sender, RoutedEventArgs e)
    {
        OpenCatalogCategory("Ciudades y tráfico");
    }

    /// <summary>
    /// Counterpart of `OpenCatalogCollection` that selects a category instead. The collection goes
    /// back to item 0, and an unknown category name falls back to item 0.
    /// </summary>
    private void OpenCatalogCategory(string category)
    {
        MainTabs.SelectedItem = PublicCatalogTab;
        _updatingCatalogUi = true;
        try
        {
            CatalogCollectionCombo.SelectedIndex = 0;
            CatalogContinentCombo.SelectedIndex = 0;
            CatalogCountryCombo.SelectedIndex = 0;
            CatalogQualityCombo.SelectedIndex = 0;
            CatalogAvailableOnlyCheck.IsChecked = false;
            CatalogDirectOnlyCheck.IsChecked = false;
            CatalogSearchBox.Text = "";
            var currentIndex = -1;
            for (var candidate = 0; candidate < CatalogCategoryCombo.Items.Count; candidate++)
            {
                if (string.Equals(CatalogCategoryCombo.Items[candidate]?.ToString(), category, StringComparison.OrdinalIgnoreCase))
                {
                    currentIndex = candidate;
                    break;
                }
            }
            CatalogCategoryCombo.SelectedIndex = currentIndex >= 0 ? currentIndex : 0;
        }
        finally
        {
            _updatingCatalogUi = false;
        }
        ApplyCatalogFilter();
    }

    private void UsePrimaryDisplay_Click(object sender, RoutedEventArgs e)
    {
        // Layout index 0 is used for the primary display, 1 for the secondary and 2 for both.
        // `ApplyDisplays_Click` then applies the choice with the original event arguments.
        LayoutModeCombo.SelectedIndex = 0;
        ApplyDisplays_Click(sender, e);
    }

    private void UseSecondaryDisplay_Click(object sender, RoutedEventArgs e)
    {
        // The secondary and dual layouts are refused when fewer than two monitors are reported;
        // the layout combo is left unchanged.
        if (MonitorTopologyService.GetMonitors().Count < 2)
        {
            MessageBox.Show(L("Windows solo detecta una pantalla. Conecta una segunda pantalla y vuelve a intentarlo."), "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        LayoutModeCombo.SelectedIndex = 1;
        ApplyDisplays_Click(sender, e);
    }

    private void UseDualDisplays_Click(object sender, RoutedEventArgs e)
    {
        if (MonitorTopologyService.GetMonitors().Count < 2)
        {
            MessageBox.Show(L("Windows solo detecta una pantalla. Conecta una segunda pantalla y pulsa Detectar pantallas."), "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        LayoutModeCombo.SelectedIndex = 2;
        ApplyDisplays_Click(sender, e);
    }

    private void OpenDisplays_Click(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedItem = DisplaysTab;
    }

    private void ThemeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire while the window is still loading or before `_working` exists;
        // these are ignored.
        if (!IsLoaded || _working is null)
        {
            return;
        }
        // Maps combo positions 1–6 to themes. Position 0, -1 and any other unlisted index fall to
        // the default theme. The theme is stored in `_working` and applied at once, without
        // saving.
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
        ThemeService.Apply(_working.Theme);
    }

    private void DataGrid_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not DataGrid grid)
        {
            return;
        }
        // Walks up the visual tree from the clicked element until it reaches a `DataGridRow` or
        // runs out of parents. A right-click on a header or empty area leaves the selection
        // unchanged.
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
        {
            source = System.Windows.Media.VisualTreeHelper.GetParent(source);
        }
        if (source is DataGridRow row)
        {
            // The row under the pointer becomes the selected and focused item, so selection-based
            // menu actions apply to that row.
            row.IsSelected = true;
            grid.SelectedItem = row.Item;
            row.Focus();
        }
    }

    private void ToggleFavoriteSelected_Click(object sender, RoutedEventArgs e)
    {
        if (StreamsGrid.SelectedItem is not StreamSource source)
        {
            return;
        }
        // Any open cell edit is committed before the flag is flipped. The grid is then refreshed
        // around the same object.
        FinishGridTransaction(StreamsGrid);
        source.Favorite = !source.Favorite;
        RefreshStreamsGrid(source);
        DetailText.Text = source.Favorite ? "★ Favorito: " + source.Name : "Favorito desactivado: " + source.Name;
    }

    private void CopySelectedUrl_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when no stream is selected or its URL is blank.
        if (StreamsGrid.SelectedItem is not StreamSource source || string.IsNullOrWhiteSpace(source.Url))
        {
            return;
        }
        try
        {
            // Clipboard errors are only logged; the status text is not changed in that case.
            Clipboard.SetText(source.Url);
            DetailText.Text = L("URL copiada al portapapeles.");
        }
        catch (Exception ex) { LoggingService.Error("No se pudo copiar la URL", ex); }
    }

    private void CopyCatalogUrl_Click(object sender, RoutedEventArgs e)
    {
        if (CatalogGrid.SelectedItem is not PublicCameraEntry item)
        {
            return;
        }
        // Direct-play entries copy their stream URL; the rest copy the provider page. The message
        // is chosen separately from `ExternalOnly`.
        var text = item.CanPlayDirectly ? item.Url : item.ProviderPageUrl;
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        try
        {
            Clipboard.SetText(text);
            DetailText.Text = item.ExternalOnly ? L("Página del proveedor copiada al portapapeles.") : L("URL de la webcam copiada al portapapeles.");
        }
        catch (Exception ex) { LoggingService.Error("No se pudo copiar la URL", ex); }
    }

    private void OpenIpCameraWizard_Click(object sender, RoutedEventArgs e)
    {
        // The wizard receives `_working` and the language. Its `ResultSource` is used only when
        // the dialog returns true and that source is non-null.
        var wizard = new IpCameraWizardWindow(_working, _working.Language)
        {
            Owner = this
        };
        if (wizard.ShowDialog() != true || wizard.ResultSource is not { } created)
        {
            return;
        }

        // The new camera is added and selected before saving. If the save fails, it stays in the
        // working list and the method stops.
        _working.Streams.Add(created);
        RefreshStreamsGrid(created);
        StreamsGrid.SelectedItem = created;
        StreamsGrid.ScrollIntoView(created);
        var createdId = created.Id;
        if (!SaveSettings())
        {
            DetailText.Text = L("La cámara se ha añadido a la edición actual, pero todavía no se pudo guardar la configuración.");
            return;
        }

        // After a successful save, the camera is looked up again by `Id` in `_working` (only if
        // the runtime list has it). That entry, rather than the `created` reference, is reselected
        // and scrolled into view.
        if (_controller.Settings.Streams.Any(x => string.Equals(x.Id, createdId, StringComparison.OrdinalIgnoreCase)))
        {
            var savedSelection = _working.Streams.FirstOrDefault(x => string.Equals(x.Id, createdId, StringComparison.OrdinalIgnoreCase));
            if (savedSelection is not null)
            {
                StreamsGrid.SelectedItem = savedSelection;
                StreamsGrid.ScrollIntoView(savedSelection);
            }
        }

        DetailText.Text = LF("Cámara IP guardada · {0}", created.Name);
        // Playback starts only when the wizard's play-after-save option is set and the runtime
        // list contains the new `Id`.
        if (!wizard.PlayAfterSave)
        {
            return;
        }

        var index = _controller.Settings.Streams.FindIndex(x => string.Equals(x.Id, createdId, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
        {
            _controller.PlayIndex(index);
            DetailText.Text = LF("Cámara IP enviada al escritorio · {0}", created.Name);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // The confirmation is shown only when `SaveSettings` reports success.
        if (SaveSettings())
        {
            DetailText.Text = L("Configuración guardada de forma segura.");
        }
    }

    private void PlaySelected_Click(object sender, RoutedEventArgs e)
    {
        // Capture the user's explicit table selection before saving/refreshing anything.
        var selectedId = (StreamsGrid.SelectedItem as StreamSource)?.Id;
        if (!SaveSettings())
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            // The `Id` is resolved in the runtime list, because saving may leave that list with
            // different positions from the grid.
            var selectedIndex = _controller.Settings.Streams.FindIndex(s => string.Equals(s.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            if (selectedIndex >= 0)
            {
                _controller.PlayIndex(selectedIndex);
                return;
            }
        }

        // Fallback when the selection has no `Id` or cannot be found at runtime: replay the
        // controller's current index if it is inside the runtime list. Otherwise start the first
        // enabled stream.
        if (_controller.CurrentStreamIndex >= 0 && _controller.CurrentStreamIndex < _controller.Settings.Streams.Count)
        {
            _controller.PlayIndex(_controller.CurrentStreamIndex);
        }
        else
        {
            _controller.PlayFirstEnabled();
        }
    }

    /// <summary>
    /// These transport buttons forward straight to `_controller` without saving first, so any
    /// unsaved edits in `_working` do not affect them.
    /// </summary>
    private void Pause_Click(object sender, RoutedEventArgs e) => _controller.TogglePause();
    private void Previous_Click(object sender, RoutedEventArgs e) => _controller.Previous();
    private void Next_Click(object sender, RoutedEventArgs e) => _controller.Next();
    private void Restart_Click(object sender, RoutedEventArgs e) => _controller.RestartCurrent();
    private void Stop_Click(object sender, RoutedEventArgs e) => _controller.Stop();
    private void Reattach_Click(object sender, RoutedEventArgs e) => _controller.ReattachDesktop();
    private void ClearRecovery_Click(object sender, RoutedEventArgs e) => _controller.ClearRecoveryState();
}
