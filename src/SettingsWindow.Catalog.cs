/*
 * Drives the settings window's public camera catalog tab and its per-stream authentication editor.
 * Toggle handlers flip window flags and then re-render the affected panels or grid columns.
 * Authentication edits are written into the selected StreamSource in memory, with passwords passed
 * through CredentialService.Protect, and they stay unsaved until the user saves settings. Catalog
 * playback takes entries either from the full _catalogAll list or from the rows the grid currently
 * shows, adds or reuses matching sources in _working.Streams, saves settings, and then asks
 * _controller to play by the index of a stream Id. UpdateCatalogPlaybackState then recomputes the
 * active and queued flags on every catalog entry from the controller's current URL and rotation
 * group.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream;

public partial class SettingsWindow
{
    /// <summary>
    /// Flips the advanced-filter flag, then re-renders the panel and calls UpdateCatalogFilterUi so
    /// the dependent filter controls follow the new state.
    /// </summary>
    private void ToggleCatalogAdvancedFilters_Click(object sender, RoutedEventArgs e)
    {
        _catalogAdvancedVisible = !_catalogAdvancedVisible;
        UpdateCatalogAdvancedPanel();
        UpdateCatalogFilterUi();
    }

    private void UpdateCatalogAdvancedPanel()
    {
        CatalogAdvancedFiltersPanel.Visibility = _catalogAdvancedVisible
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Help and the advanced filters are kept apart: opening help forces the advanced panel closed,
    /// and closing help leaves it closed until the user toggles it again.
    /// </summary>
    private void ToggleCatalogHelp_Click(object sender, RoutedEventArgs e)
    {
        CatalogHelpPanel.Visibility = CatalogHelpPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

        if (CatalogHelpPanel.Visibility == Visibility.Visible)
        {
            _catalogAdvancedVisible = false;
            UpdateCatalogAdvancedPanel();
            UpdateCatalogFilterUi();
        }
    }

    private void ToggleCatalogDetailedView_Click(object sender, RoutedEventArgs e)
    {
        _catalogDetailedView = !_catalogDetailedView;
        UpdateCatalogColumnMode();
    }

    /// <summary>
    /// CatalogCategoryColumn is used as the sign that the grid columns exist. Until it does, the
    /// method does nothing, and the other five columns are assumed to exist whenever that one does.
    /// </summary>
    private void UpdateCatalogColumnMode()
    {
        if (CatalogCategoryColumn is null)
            return;

        Visibility detailed = _catalogDetailedView ? Visibility.Visible : Visibility.Collapsed;

        CatalogCategoryColumn.Visibility = detailed;
        CatalogQualityColumn.Visibility = detailed;
        CatalogResolutionColumn.Visibility = detailed;
        CatalogReliabilityColumn.Visibility = detailed;
        CatalogAccessColumn.Visibility = detailed;
        CatalogUrlColumn.Visibility = detailed;
        // The button offers the mode the next click switches to, so the detailed view shows
        // "compact" and the compact view shows "detailed".
        CatalogDetailedViewButton.Content = _catalogDetailedView ? "▤ " + LocalizationService.T(_working.Language, "Vista compacta") : "▦ " + LocalizationService.T(_working.Language, "Vista detallada");
    }

    private void StreamsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        LoadAuthenticationEditor(StreamsGrid.SelectedItem as StreamSource);
    }

    /// <summary>
    /// _updatingAuthUi stays raised while the controls are filled, so
    /// AuthModeCombo_SelectionChanged ignores the programmatic SelectedIndex change; the finally
    /// block lowers it even if a setter throws.
    /// </summary>
    private void LoadAuthenticationEditor(StreamSource? stream)
    {
        _updatingAuthUi = true;
        try
        {
            // Index mapping: 0 means none, 1 user/password, 2 HTTP Basic and 3 HTTP Digest. A null
            // stream or any other mode lands on 0. SaveCredentialForSelected uses the reverse
            // mapping, so the two must change together.
            AuthModeCombo.SelectedIndex = stream?.AuthenticationMode switch
            {
                StreamAuthenticationMode.UserPassword => 1,
                StreamAuthenticationMode.HttpBasic => 2,
                StreamAuthenticationMode.HttpDigest => 3,
                _ => 0
            };

            AuthUserBox.Text = stream?.Username ?? "";
            // The stored password is never shown back; the box is always emptied, and only a
            // summary appears in AuthStoredText.
            AuthPasswordBox.Password = "";
            AuthStoredText.Text = stream is null
                ? L("Selecciona un stream")
                : stream.UsesCredentials
                    ? "🔒 " + LocalizationService.AuthenticationSummary(_working.Language, stream)
                    : L("Sin autenticación");

            // The credential fields are editable only when a stream is selected and a mode other
            // than none (index 0) is chosen.
            bool enabled = stream is not null && AuthModeCombo.SelectedIndex > 0;
            AuthUserBox.IsEnabled = enabled;
            AuthPasswordBox.IsEnabled = enabled;
        }
        finally
        {
            _updatingAuthUi = false;
        }
    }

    private void AuthModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips changes made while LoadAuthenticationEditor fills the controls. Otherwise it
        // applies the same enable rule when the user picks a mode.
        if (_updatingAuthUi)
            return;

        bool enabled = StreamsGrid.SelectedItem is StreamSource && AuthModeCombo.SelectedIndex > 0;
        AuthUserBox.IsEnabled = enabled;
        AuthPasswordBox.IsEnabled = enabled;
    }

    /// <summary>
    /// Copies the editor's contents into the selected StreamSource in memory and refreshes its grid
    /// row. It returns false only when no stream is selected. Persisting still needs the settings
    /// save, which the detail text tells the user.
    /// </summary>
    private bool SaveCredentialForSelected(bool showMessage)
    {
        if (StreamsGrid.SelectedItem is not StreamSource stream)
        {
            if (showMessage)
                MessageBox.Show(L("Selecciona primero un stream."), "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Information);

            return false;
        }

        // Index 0, or -1 when nothing is chosen, clears the mode, the username and the protected
        // password together.
        if (AuthModeCombo.SelectedIndex <= 0)
        {
            stream.AuthenticationMode = StreamAuthenticationMode.None;
            stream.Username = "";
            stream.ProtectedPassword = "";
        }
        else
        {
            // Index 1, and any index above 3, falls through to UserPassword.
            stream.AuthenticationMode = AuthModeCombo.SelectedIndex switch
            {
                2 => StreamAuthenticationMode.HttpBasic,
                3 => StreamAuthenticationMode.HttpDigest,
                _ => StreamAuthenticationMode.UserPassword
            };

            stream.Username = AuthUserBox.Text?.Trim() ?? "";

            // An empty password box keeps the previously stored ProtectedPassword, so the mode or
            // username can change without retyping the password. Only the result of
            // CredentialService.Protect is assigned to the stream.
            if (!string.IsNullOrEmpty(AuthPasswordBox.Password))
                stream.ProtectedPassword = CredentialService.Protect(AuthPasswordBox.Password);
        }

        // Emptying the box after a save means a later save with no new input leaves the stored
        // value as it is.
        AuthPasswordBox.Password = "";
        AuthStoredText.Text = stream.UsesCredentials
            ? "🔒 " + LocalizationService.AuthenticationSummary(_working.Language, stream)
            : L("Sin autenticación");

        RefreshStreamsGrid(stream);

        if (showMessage)
        {
            DetailText.Text = stream.UsesCredentials
                ? LocalizationService.AuthenticationSummary(_working.Language, stream) + ". " + L("Credencial protegida con Windows DPAPI. Pulsa Guardar cambios para persistirla.")
                : L("Autenticación desactivada. Pulsa Guardar cambios para persistir el cambio.");
        }

        return true;
    }

    private void SaveCredential_Click(object sender, RoutedEventArgs e)
    {
        SaveCredentialForSelected(showMessage: true);
    }

    /// <summary>
    /// Clears the credentials of the selected stream, then reloads the editor so the combo returns
    /// to index 0 and the fields are disabled. The change is in memory only until settings are
    /// saved.
    /// </summary>
    private void ClearCredential_Click(object sender, RoutedEventArgs e)
    {
        if (StreamsGrid.SelectedItem is not StreamSource stream)
            return;

        stream.AuthenticationMode = StreamAuthenticationMode.None;
        stream.Username = "";
        stream.ProtectedPassword = "";

        LoadAuthenticationEditor(stream);
        RefreshStreamsGrid(stream);
        DetailText.Text = L("Credencial eliminada en la edición actual. Pulsa Guardar cambios para persistirlo.");
    }

    /// <summary>
    /// The handler is async void, so _singleProbeInProgress is what stops a second probe from
    /// starting while the first is awaited. The finally block resets it so a failed probe does not
    /// block later ones.
    /// </summary>
    private async void ProbeSelected_Click(object sender, RoutedEventArgs e)
    {
        if (_singleProbeInProgress)
        {
            DetailText.Text = L("Ya hay una prueba de fuente en curso.");
            return;
        }

        if (StreamsGrid.SelectedItem is not StreamSource stream)
        {
            MessageBox.Show(
                L("Selecciona primero un stream."),
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return;
        }

        _singleProbeInProgress = true;

        try
        {
            // Applies the editor's current credentials before probing, so the probe uses unsaved
            // edits. The selection was checked above, so this call succeeds, and with showMessage
            // false it shows no message.
            SaveCredentialForSelected(showMessage: false);
            DetailText.Text = LF("Probando {0}…", stream.Name);

            // The probe gets stream.Clone() and the working settings, not the saved ones.
            StreamProbeResult result = await StreamProbeService.ProbeAsync(stream.Clone(), _working, 10);
            string authText = stream.UsesCredentials
                ? "\n" + L("Autenticación") + ": " + LocalizationService.AuthenticationSummary(_working.Language, stream)
                : "";

            string message = L(result.Message);

            MessageBox.Show(
                result.Success
                    ? $"✓ {message}\n{L("Resolución")}: {result.Resolution}\n{L("Inicio")}: {result.ElapsedMs} ms{authText}"
                    : $"{L("No se pudo validar la fuente.")}\n\n{message}\n{L("Tiempo")}: {result.ElapsedMs} ms{authText}",
                L("Prueba de conexión"),
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);

            DetailText.Text = result.Success
                ? LF("Prueba correcta · {0}", result.Resolution)
                : L("La prueba de conexión falló.");
        }
        catch (Exception ex)
        {
            // Any exception is logged and reported in DetailText, because an exception left to
            // escape an async void handler would not reach a caller.
            LoggingService.Error("Error inesperado al probar una fuente", ex);
            DetailText.Text = L("La prueba de conexión terminó con un error controlado.");
        }
        finally
        {
            _singleProbeInProgress = false;
        }
    }
    /// <summary>
    /// Needs a selected stream with a non-blank ProviderPageUrl. UseShellExecute hands the URL to
    /// the shell, and any failure to start is shown in a message box.
    /// </summary>
    private void OpenSelectedProvider_Click(object sender, RoutedEventArgs e)
    {
        if (StreamsGrid.SelectedItem is not StreamSource stream ||
            string.IsNullOrWhiteSpace(stream.ProviderPageUrl))
        {
            DetailText.Text = L("La fuente seleccionada no tiene página de origen registrada.");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = stream.ProviderPageUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                L("No se pudo abrir la página de origen.") + "\n\n" + ex.Message,
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void SelectCatalogTab_Click(object sender, RoutedEventArgs e)
    {
        MainTabs.SelectedItem = PublicCatalogTab;
    }

    private void FilterCatalog_Click(object sender, RoutedEventArgs e)
    {
        ApplyCatalogFilter();
    }

    /// <summary>
    /// Resets every filter control with _updatingCatalogUi raised, then lowers it and filters once
    /// at the end.
    /// </summary>
    private void ResetCatalog_Click(object sender, RoutedEventArgs e)
    {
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
        }
        finally
        {
            _updatingCatalogUi = false;
        }

        ApplyCatalogFilter();
    }

    private void CatalogGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateCatalogSelectionText();
    }

    private void CatalogGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (CatalogGrid.SelectedItem is not PublicCameraEntry entry)
            return;

        ActivateCatalogEntry(entry, sender);
        e.Handled = true;
    }

    /// <summary>
    /// A playable entry follows the same path as the play button. Any other entry only gets an
    /// explanation and a refreshed selection text.
    /// </summary>
    private void ActivateCatalogEntry(PublicCameraEntry entry, object sender)
    {
        if (entry.CanPlayDirectly)
        {
            PlayCatalogSelected_Click(sender, new RoutedEventArgs());
            return;
        }

        DetailText.Text = LocalizationService.T(_working.Language, "Esta fuente pública no expone una URL técnica reproducible para usarla como fondo dentro de Desktop Stream.");
        UpdateCatalogSelectionText();
    }

    /// <summary>
    /// The collection combo and CatalogDirectOnlyCheck are not counted here, so a collection with
    /// only the direct-only box ticked still counts as the whole collection.
    /// </summary>
    private bool HasSecondaryCatalogFilters()
    {
        return CatalogContinentCombo.SelectedIndex > 0
               || CatalogCountryCombo.SelectedIndex > 0
               || CatalogCategoryCombo.SelectedIndex > 0
               || CatalogQualityCombo.SelectedIndex > 0
               || CatalogAvailableOnlyCheck.IsChecked == true
               || !string.IsNullOrWhiteSpace(CatalogSearchBox.Text);
    }

    /// <summary>
    /// Example: with collection "X" selected and no other filter, the method returns every playable
    /// entry of X from _catalogAll, recommended ones first, then by city and name, with
    /// fullCollection true. If search text is added, it returns the playable rows the grid shows,
    /// and scopeName becomes "X · filtro actual".
    /// </summary>
    private IReadOnlyList<PublicCameraEntry> GetCatalogPlaybackEntries(out string scopeName, out bool fullCollection)
    {
        // Index 0 stands for no specific collection and yields null.
        string? collection = CatalogCollectionCombo.SelectedIndex > 0
            ? CatalogCollectionCombo.SelectedItem?.ToString()
            : null;

        fullCollection = !string.IsNullOrWhiteSpace(collection) && !HasSecondaryCatalogFilters();
        if (fullCollection)
        {
            scopeName = collection!;

            // Importante: una colección completa NO debe depender de lo que la CollectionView
            // haya filtrado todavía o de si el DataGrid viene de un catálogo remoto antiguo.
            // Reproduce toda la colección seleccionada y sus fuentes realmente disponibles.
            return _catalogAll
                .Where(x => string.Equals(x.Collection, collection, StringComparison.OrdinalIgnoreCase))
                .Where(x => x.CanPlayDirectly)
                .OrderByDescending(x => x.Recommended)
                .ThenBy(x => x.City)
                .ThenBy(x => x.Name)
                .ToList();
        }

        // CatalogGrid.Items holds only the rows left after filtering; Cast throws if an item is
        // not a PublicCameraEntry.
        List<PublicCameraEntry> visible = CatalogGrid.Items
            .Cast<PublicCameraEntry>()
            .Where(x => x.CanPlayDirectly)
            .ToList();

        scopeName = string.IsNullOrWhiteSpace(collection)
            ? "filtro actual"
            : $"{collection} · filtro actual";

        return visible;
    }

    /// <summary>
    /// Example: a collection of 10 sources with 7 direct shows "10 fuentes · 7 directas" and a
    /// button for the 7. If all 10 are direct, it shows "Toda la colección (10)". The button is
    /// hidden and disabled when no entry is direct.
    /// </summary>
    private void UpdateCatalogContext(IReadOnlyList<PublicCameraEntry>? visible = null)
    {
        // Without an argument, the method counts the rows the grid shows right now.
        visible ??= CatalogGrid.Items.Cast<PublicCameraEntry>().ToList();

        string? collection = CatalogCollectionCombo.SelectedIndex > 0
            ? CatalogCollectionCombo.SelectedItem?.ToString()
            : null;

        if (!string.IsNullOrWhiteSpace(collection) && !HasSecondaryCatalogFilters())
        {
            int total = _catalogAll.Count(x => string.Equals(x.Collection, collection, StringComparison.OrdinalIgnoreCase));
            int direct = _catalogAll.Count(x =>
                string.Equals(x.Collection, collection, StringComparison.OrdinalIgnoreCase)
                && x.CanPlayDirectly);

            CatalogContextText.Text = direct < total
                ? LocalizationService.Format("COLECCIÓN: {0} · {1} fuentes · {2} directas", collection, total, direct)
                : $"COLECCIÓN: {collection} · {total} fuentes";

            CatalogPlayGroupButton.Content = direct < total
                ? LocalizationService.Format("▶ Reproducir directas ({0})", direct)
                : $"▶ Toda la colección ({total})";

            CatalogPlayGroupButton.IsEnabled = direct > 0;
            CatalogPlayGroupButton.Visibility = direct > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            int direct = visible.Count(x => x.CanPlayDirectly);

            // With 1 visible row the label reads "fuente"; any other count reads "fuentes".
            CatalogContextText.Text = direct < visible.Count
                ? LocalizationService.Format("FILTRO ACTUAL · {0} fuentes · {1} directas", visible.Count, direct)
                : $"FILTRO ACTUAL · {visible.Count} fuente{(visible.Count == 1 ? "" : "s")}";

            CatalogPlayGroupButton.Content = LocalizationService.Format("▶ Reproducir directas ({0})", direct);
            CatalogPlayGroupButton.IsEnabled = direct > 0;
            CatalogPlayGroupButton.Visibility = direct > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        UpdateCatalogSelectionText();
        UpdateCatalogPlaybackState();
    }

    private void UpdateCatalogSelectionText()
    {
        if (CatalogGrid.SelectedItem is not PublicCameraEntry entry)
        {
            CatalogSelectionText.Text = LocalizationService.T(_working.Language, "Selecciona una cámara. Doble clic reproduce solo fuentes embebibles.");
            CatalogPlaySelectedButton.Content = LocalizationService.T(_working.Language, "▶ Reproducir en escritorio");
            CatalogPlaySelectedButton.IsEnabled = false;
            CatalogPlaySelectedButton.Visibility = Visibility.Collapsed;
            return;
        }

        CatalogPlaySelectedButton.Content = entry.CanPlayDirectly ? LocalizationService.T(_working.Language, "▶ Reproducir en escritorio") : LocalizationService.T(_working.Language, "No embebible");
        CatalogPlaySelectedButton.IsEnabled = entry.CanPlayDirectly;
        CatalogPlaySelectedButton.Visibility = entry.CanPlayDirectly ? Visibility.Visible : Visibility.Collapsed;

        CatalogSelectionText.Text = entry.ExternalOnly
            ? LocalizationService.Format("Seleccionada: {0} · {1} · FUENTE PÚBLICA · sin stream directo", entry.Name, entry.Country)
            : LocalizationService.Format("Seleccionada: {0} · {1} · FUENTE PÚBLICA · {2} · {3} · {4}", entry.Name, entry.Country, entry.DisplayFeedType, entry.QualityLabel, entry.ExpectedResolution);
    }

    /// <summary>
    /// An entry is active when it is playable and its trimmed URL equals the controller's current
    /// URL, ignoring case. It is queued when rotation is on, the rotation group starts with the
    /// "CATÁLOGO · " prefix used by PlayCatalogGroup_Click, and an enabled stream with the same URL
    /// belongs to that group.
    /// </summary>
    private void UpdateCatalogPlaybackState()
    {
        string currentUrl = _controller.CurrentStreamUrl ?? "";
        string queueGroup = _controller.Settings.RotationEnabled
            ? _controller.Settings.RotationGroup ?? ""
            : "";
        PublicCameraEntry? activeEntry = null;
        int queued = 0;

        foreach (var entry in _catalogAll)
        {
            entry.IsActive = entry.CanPlayDirectly
                             && !string.IsNullOrWhiteSpace(currentUrl)
                             && string.Equals(entry.Url?.Trim(), currentUrl.Trim(), StringComparison.OrdinalIgnoreCase);

            var source = entry.CanPlayDirectly
                ? _controller.Settings.Streams.FirstOrDefault(x => string.Equals(x.Url?.Trim(), entry.Url?.Trim(), StringComparison.OrdinalIgnoreCase))
                : null;
            entry.IsQueued = !string.IsNullOrWhiteSpace(queueGroup)
                && queueGroup.StartsWith("CATÁLOGO · ", StringComparison.OrdinalIgnoreCase)
                && source is not null
                && source.Enabled
                && string.Equals(source.Group, queueGroup, StringComparison.OrdinalIgnoreCase);
            // With rotation off, the active entry alone counts as queued, which the text below
            // reports as individual mode.
            if (!_controller.Settings.RotationEnabled && entry.IsActive)
                entry.IsQueued = true;

            if (entry.IsActive)
                activeEntry = entry;
            if (entry.IsQueued)
                queued++;
        }

        // The flags were set on the entries in place, so the grid is refreshed to redraw its rows
        // with them.
        CatalogGrid.Items.Refresh();

        // Example: 5 queued entries give the active-queue text, and 1 queued entry that is also
        // active gives individual mode. Anything else shows a preview of what group play would
        // start.
        if (queued > 1)
        {
            CatalogQueueText.Text = LF("COLA ACTIVA: {0} webcams · {1}", queued, _controller.Settings.RotationGroup);
        }
        else if (queued == 1 && activeEntry is not null)
        {
            CatalogQueueText.Text = LF("MODO INDIVIDUAL: solo {0}", activeEntry.Name);
        }
        else
        {
            IReadOnlyList<PublicCameraEntry> preview = GetCatalogPlaybackEntries(out string scopeName, out bool fullCollection);
            CatalogQueueText.Text = fullCollection
                ? LF("PREPARADO: «Toda la colección» reproducirá SOLO {0} fuentes de {1}.", preview.Count, scopeName)
                : LF("PREPARADO: se reproducirán {0} fuentes del {1}.", preview.Count, scopeName);
        }

        CatalogPlaybackText.Text = activeEntry is null
            ? L("ACTIVA AHORA: ninguna webcam del catálogo.")
            : LF("▶ ACTIVA AHORA: {0} · {1}, {2}", activeEntry.Name, activeEntry.City, activeEntry.Country);
    }

    /// <summary>
    /// Reuses a working stream whose trimmed URL matches, ignoring case, so repeated plays do not
    /// add duplicates. Otherwise it adds one built from the entry. It always enables the stream and
    /// sets the group only when one is given. It throws for entries that are not playable, so
    /// callers check CanPlayDirectly first.
    /// </summary>
    private StreamSource EnsureCatalogSource(PublicCameraEntry entry, string? groupOverride = null)
    {
        if (!entry.CanPlayDirectly)
            throw new InvalidOperationException("La fuente seleccionada se ofrece únicamente desde la página pública del proveedor.");

        StreamSource? existing = _working.Streams.FirstOrDefault(x =>
            string.Equals(x.Url?.Trim(), entry.Url?.Trim(), StringComparison.OrdinalIgnoreCase));

        if (existing is null)
        {
            existing = entry.ToStreamSource();
            _working.Streams.Add(existing);
        }

        existing.Enabled = true;

        if (!string.IsNullOrWhiteSpace(groupOverride))
            existing.Group = groupOverride;

        return existing;
    }

    private void PlayCatalogSelected_Click(object sender, RoutedEventArgs e)
    {
        if (CatalogGrid.SelectedItem is not PublicCameraEntry entry)
        {
            DetailText.Text = L("Selecciona una cámara del catálogo.");
            return;
        }

        if (!entry.CanPlayDirectly)
        {
            DetailText.Text = LocalizationService.T(_working.Language, "Esta fuente pública no expone una URL técnica reproducible para usarla como fondo dentro de Desktop Stream.");
            UpdateCatalogSelectionText();
            return;
        }

        // Playing a single camera turns rotation off and empties the rotation group.
        StreamSource selected = EnsureCatalogSource(entry);

        // Reproducir una webcam concreta implica salir de la cola automática.
        RotationCheck.IsChecked = false;
        RotationGroupBox.Text = "";

        // The Id is kept because, after the save, the stream is found in
        // _controller.Settings.Streams, the list PlayIndex indexes, not by reference in _working.
        string selectedId = selected.Id;

        // El cambio debe guardarse antes de reproducir. De lo contrario, el reproductor
        // usa la configuración ya cargada y el cambio se percibe como provisional.
        if (!SaveSettings())
            return;

        // An index of -1 means the saved list has no such stream, and then nothing plays.
        int index = _controller.Settings.Streams.FindIndex(x =>
            string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase));

        if (index < 0)
            return;

        _controller.PlayIndex(index);
        DetailText.Text = LF("MODO INDIVIDUAL · solo se reproducirá: {0}", entry.Name);
        UpdateCatalogPlaybackState();
    }

    private void PlayCatalogGroup_Click(object sender, RoutedEventArgs e)
    {
        // A copy of the list is taken before any sources are added or regrouped.
        List<PublicCameraEntry> entries = GetCatalogPlaybackEntries(out string scopeName, out bool fullCollection)
            .ToList();

        if (entries.Count == 0)
        {
            DetailText.Text = L("La colección o filtro actual no contiene cámaras.");
            return;
        }

        // Este grupo pertenece exclusivamente a la colección o filtro actual. Al poner
        // la rotación en cola, el reproductor ignora cualquier otro grupo edición.
        string group = "CATÁLOGO · " + scopeName;
        StreamSource? first = null;

        // Sources from an earlier play under this name leave the group, so the rotation holds
        // only the current scope.
        foreach (StreamSource stale in _working.Streams.Where(x => string.Equals(x.Group, group, StringComparison.OrdinalIgnoreCase)))
            stale.Group = "Catálogo público";

        // Every entry joins the group, and entries that share a URL map to the same source. first
        // keeps the first source in order, which for a whole collection is a recommended one when
        // any exists.
        foreach (PublicCameraEntry entry in entries)
        {
            StreamSource source = EnsureCatalogSource(entry, group);
            first ??= source;
        }

        // Rotation is turned on for the new group, with favorites-only cleared and mode index 0.
        RotationCheck.IsChecked = true;
        RotationModeCombo.SelectedIndex = 0;
        RotationFavoritesOnlyCheck.IsChecked = false;
        RotationGroupBox.Text = group;

        string? firstId = first?.Id;

        // Stops if the save fails or the first source has a blank Id. entries is not empty here,
        // so first is always set.
        if (!SaveSettings() || string.IsNullOrWhiteSpace(firstId))
            return;

        int index = _controller.Settings.Streams.FindIndex(x =>
            string.Equals(x.Id, firstId, StringComparison.OrdinalIgnoreCase));
        // If the saved list does not contain the first source, nothing starts playing, but the
        // message and the catalog state are still updated.
        if (index >= 0)
            _controller.PlayIndex(index);

        DetailText.Text = fullCollection
            ? LF("COLECCIÓN ACTIVA: {0} · {1} cámaras. No se mezclará con ninguna otra colección.", scopeName, entries.Count)
            : LF("FILTRO ACTIVO: {0} · {1} cámaras.", scopeName, entries.Count);
        UpdateCatalogPlaybackState();
    }
}
