/*
 * Manages the settings window's public camera catalog, its own stream list, the per-monitor
 * assignments and the live status panel. Catalog handlers add a selected camera to the working
 * stream list, probe one entry or a throttled batch of entries, and open provider pages in the
 * shell. Edits to the stream list go through FinishGridTransaction before the shared collection
 * view is refreshed, and then the dependent stream combos and ambient sources are rebuilt.
 * Controller state changes are queued onto the dispatcher and copied into the status texts. A
 * busy-flagged async routine shows the current background as a temporary PNG snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DesktopStream.Models;
using DesktopStream.Services;
using Screen = System.Windows.Forms.Screen;

namespace DesktopStream
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Moves playback to the next enabled stream in the controller's current rotation group,
        /// wrapping at the end. With members [2, 5, 9] and current index 5, the position is 1, so
        /// (1 + 1) % 3 = 2 and index 9 plays. From 9 it wraps back to 2. If the current stream is
        /// outside the group, the first member plays.
        /// </summary>
        private void NextCatalogGroup_Click(object sender, RoutedEventArgs e)
        {
            string? group = _controller.Settings.RotationGroup;
            if (string.IsNullOrWhiteSpace(group))
            {
                DetailText.Text = L("No hay una colección en reproducción. Pulsa Toda la colección.");
                return;
            }

            // Indexes come from the controller's Settings.Streams, not the working copy, so the
            // same index is valid for PlayIndex and for the name lookup below. The group name is
            // matched ignoring case, and disabled streams are skipped.
            List<int> members = _controller.Settings.Streams.Select((stream, index) => new { stream, index })
                .Where(x => x.stream.Enabled && string.Equals(x.stream.Group, group, StringComparison.OrdinalIgnoreCase))
                .Select(x => x.index)
                .ToList();
            if (members.Count == 0)
            {
                DetailText.Text = L("El grupo activo no contiene streams disponibles.");
                return;
            }

            int currentPosition = members.IndexOf(_controller.CurrentStreamIndex);
            int nextIndex = currentPosition < 0 ? members[0] : members[(currentPosition + 1) % members.Count];
            _controller.PlayIndex(nextIndex);
            DetailText.Text = LF("Siguiente de la colección · {0}", _controller.Settings.Streams[nextIndex].Name);
        }

        /// <summary>
        /// Copies the selected catalog camera into the working stream list. It refuses entries that
        /// cannot play directly and URLs already present, compared ignoring case.
        /// </summary>
        private void AddCatalogSelected_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogGrid.SelectedItem is not PublicCameraEntry entry) return;
            if (!entry.CanPlayDirectly)
            {
                DetailText.Text = LocalizationService.T(_working.Language, "Esta fuente pública no expone una URL técnica reproducible para usarla como fondo dentro de Desktop Stream.");
                return;
            }
            if (_working.Streams.Any(x => string.Equals(x.Url, entry.Url, StringComparison.OrdinalIgnoreCase)))
            {
                DetailText.Text = L("Esa cámara ya está en tu lista.");
                return;
            }

            StreamSource stream = entry.ToStreamSource();
            // Pending grid edits are committed before the collection changes, because the refresh
            // that follows would fail while the grid is still in an edit or add transaction.
            FinishGridTransaction(StreamsGrid);
            _working.Streams.Add(stream);
            RefreshStreamsGrid(stream);
            DetailText.Text = $"{LocalizationService.T(_working.Language, "Fuente añadida")}: {entry.Country} · {entry.Name}";
        }

        /// <summary>
        /// Probes one catalog entry and reports the result both in the grid row and in a message
        /// box. The flag is set before the first await, so a second click on the UI thread is
        /// turned away until the finally block clears it.
        /// </summary>
        private async void ProbeCatalog_Click(object sender, RoutedEventArgs e)
        {
            if (_singleProbeInProgress)
            {
                DetailText.Text = L("Ya hay una prueba de fuente en curso.");
                return;
            }
            if (CatalogGrid.SelectedItem is not PublicCameraEntry entry) return;
            if (!entry.CanPlayDirectly)
            {
                DetailText.Text = LocalizationService.T(_working.Language, "Esta fuente pública no expone una URL técnica reproducible para usarla como fondo dentro de Desktop Stream.");
                return;
            }

            _singleProbeInProgress = true;
            try
            {
                DetailText.Text = LF("Probando {0}…", entry.Name);
                entry.RuntimeStatus = L("Probando…");
                // Re-reads the grid rows so the "testing" status shows before the probe starts
                // waiting.
                CatalogGrid.Items.Refresh();

                // Takes 10 as the third argument; the batch check below passes 8 for image feeds.
                StreamProbeResult result = await StreamProbeService.ProbeAsync(entry.ToStreamSource(), _working, 10);
                entry.RuntimeStatus = result.Success ? "✓ " + L("Disponible ahora") : "⚠ " + L("No disponible ahora");
                // The resolution is cleared on failure, so a value from an earlier successful
                // probe does not stay next to a failed status.
                entry.DetectedResolution = result.Success ? result.Resolution : "";
                CatalogGrid.Items.Refresh();

                MessageBox.Show(result.Success
                    ? $"✓ {L("Fuente disponible")}\n\n{entry.Country} · {entry.Name}\n{result.Resolution}\n{L("Inicio")}: {result.ElapsedMs} ms"
                    : $"{L("No se pudo abrir ahora mismo.")}\n\n{L(result.Message)}\n\n{L("Las webcams públicas pueden quedar temporalmente fuera de servicio.")}",
                    L("Catálogo público"),
                    MessageBoxButton.OK,
                    result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                DetailText.Text = result.Success ? LF("Fuente pública disponible · {0}", result.Resolution) : L("Fuente pública no disponible en esta prueba.");
            }
            catch (Exception ex)
            {
                // Any unexpected failure is logged and marked on the row. The finally block still
                // releases the single-probe flag, so later probes are not blocked.
                LoggingService.Error("Error inesperado al probar una webcam pública", ex);
                entry.RuntimeStatus = "⚠ " + L("Error de comprobación");
                CatalogGrid.Items.Refresh();
                DetailText.Text = L("La prueba terminó con un error controlado.");
            }
            finally
            {
                _singleProbeInProgress = false;
            }
        }

        /// <summary>
        /// Checks every directly playable catalog entry, at most three at a time, and updates each
        /// row and a running counter as each check ends. The flag and the disabled button together
        /// stop a second batch from starting.
        /// </summary>
        private async void VerifyCatalog_Click(object sender, RoutedEventArgs e)
        {
            if (_catalogVerifyInProgress)
            {
                DetailText.Text = L("La verificación del catálogo ya está en curso.");
                return;
            }

            // External-only entries are never probed. Their status just shows their public-access
            // label, and they are relabeled even when nothing is left to verify.
            foreach (PublicCameraEntry external in _catalogAll.Where(x => x.ExternalOnly))
                external.RuntimeStatus = "↗ " + external.DisplayPublicAccess;
            List<PublicCameraEntry> entries = _catalogAll.Where(x => x.CanPlayDirectly).ToList();
            if (entries.Count == 0)
            {
                CatalogGrid.Items.Refresh();
                DetailText.Text = L("No hay fuentes directas que verificar. Las cámaras de página pública se abren en su proveedor oficial.");
                return;
            }
            _catalogVerifyInProgress = true;
            CatalogVerifyButton.IsEnabled = false;
            try
            {
                DetailText.Text = LF("Verificando {0} fuentes HLS/IMAGE…", entries.Count);
                foreach (PublicCameraEntry entry in entries)
                    entry.RuntimeStatus = "… " + L("verificando");
                CatalogGrid.Items.Refresh();

                using SemaphoreSlim limiter = new(3);
                // Both counters are shared by the concurrent tasks, so they change only through
                // Interlocked.
                int completed = 0;
                int available = 0;
                await Task.WhenAll(entries.Select(async entry =>
                {
                    await limiter.WaitAsync();
                    try
                    {
                        StreamProbeResult result;
                        // Image feeds get a full probe, which can report a resolution. Other feeds
                        // get only the lighter preflight check, and it is wrapped in a result
                        // without a Resolution, so their detected resolution is left as it was.
                        if (entry.FeedType.StartsWith("IMAGE", StringComparison.OrdinalIgnoreCase))
                        {
                            result = await StreamProbeService.ProbeAsync(entry.ToStreamSource(), _working, 8);
                        }
                        else
                        {
                            StreamPreflightResult preflight = await StreamPreflightService.CheckAsync(entry.ToStreamSource(), 6);
                            result = new StreamProbeResult
                            {
                                Success = preflight.Success,
                                Message = preflight.Message
                            };
                        }
                        if (result.Success)
                        {
                            entry.RuntimeStatus = "✓ " + L("Accesible ahora");
                            if (!string.IsNullOrWhiteSpace(result.Resolution))
                                entry.DetectedResolution = result.Resolution.Replace(" · IMAGE", "");
                            Interlocked.Increment(ref available);
                        }
                        else
                        {
                            entry.RuntimeStatus = "⚠ " + L("No responde");
                        }
                    }
                    catch
                    {
                        // Swallowing the exception keeps one failing entry from faulting
                        // Task.WhenAll and stopping the batch summary.
                        entry.RuntimeStatus = "⚠ " + L("Error de comprobación");
                    }
                    finally
                    {
                        // The slot is released in finally, so a check that throws still lets a
                        // waiting entry start.
                        limiter.Release();
                        // Each task captures its own completion count for the progress text. The
                        // available count it shows may still grow as other checks finish.
                        int done = Interlocked.Increment(ref completed);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            CatalogGrid.Items.Refresh();
                            DetailText.Text = LF("Verificando catálogo · {0}/{1} · disponibles {2}", done, entries.Count, available);
                        });
                    }
                }));
                // The filter is reapplied only after every status is set, so status-based
                // filtering sees the final values.
                ApplyCatalogFilter();
                DetailText.Text = LF("Catálogo verificado · {0}/{1} accesibles ahora.", available, entries.Count);
            }
            finally
            {
                // Resetting in finally re-enables verification even if updating the grid or the
                // texts throws.
                _catalogVerifyInProgress = false;
                CatalogVerifyButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Opens a camera's provider page with the shell's default handler, which UseShellExecute
        /// makes possible for a URL. A missing URL gives a status message, and a failed launch
        /// gives an error box.
        /// </summary>
        private void OpenPublicCameraPage(PublicCameraEntry entry)
        {
            if (string.IsNullOrWhiteSpace(entry.ProviderPageUrl))
            {
                DetailText.Text = L("La cámara pública no tiene página de proveedor registrada.");
                return;
            }
            try
            {
                using Process? process = Process.Start(new ProcessStartInfo { FileName = entry.ProviderPageUrl, UseShellExecute = true });
                DetailText.Text = LocalizationService.T(
                    _working.Language,
                    "Se abrirá la página pública del proveedor o servicio de difusión. Desktop Stream no extrae, copia ni incrusta el feed del catálogo preinstalado.");
            }
            catch (Exception ex)
            {
                MessageBox.Show(L("No se pudo abrir la página pública de la cámara.") + "\n\n" + ex.Message, "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Same launch as OpenPublicCameraPage for the grid's selected entry, except that a missing
        /// selection or URL returns silently and a successful launch sets no status text.
        /// </summary>
        private void OpenCatalogProvider_Click(object sender, RoutedEventArgs e)
        {
            if (CatalogGrid.SelectedItem is not PublicCameraEntry entry || string.IsNullOrWhiteSpace(entry.ProviderPageUrl))
                return;
            try
            {
                using Process? process = Process.Start(new ProcessStartInfo { FileName = entry.ProviderPageUrl, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(L("No se pudo abrir la página del proveedor.") + "\n\n" + ex.Message, "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Rebuilds the stream choices shared by the fixed-stream, daily-schedule and monitor
        /// combos. Current selections are captured first, because clearing the list resets the
        /// bound selected values.
        /// </summary>
        private void RefreshStreamChoices()
        {
            // Falls back to the saved working value when the combo does not exist yet or holds no
            // string selection.
            string fixedId = (FixedStreamCombo?.SelectedValue as string) ?? _working.FixedStreamId;
            var scheduleId = (DailyScheduleStreamCombo?.SelectedValue as string) ?? _working.DailyScheduleStreamId;
            // The monitor rows' combos write null back when their choices are cleared.
            var monitorIds = MonitorRows.Select(row => row.StreamId).ToList();
            StreamChoices.Clear();
            // The empty Id is the first entry and stands for following the global selection.
            StreamChoices.Add(new StreamChoice { Id = "", Name = LocalizationService.T(_working.Language, "(usar selección global)") });
            foreach (var stream in _working.Streams.Where(s => s.Enabled))
                StreamChoices.Add(new StreamChoice { Id = stream.Id, Name = stream.Name });

            if (FixedStreamCombo != null) FixedStreamCombo.SelectedValue = fixedId;
            if (DailyScheduleStreamCombo != null) DailyScheduleStreamCombo.SelectedValue = scheduleId;
            // Restores values by position, which relies on MonitorRows keeping the same rows and
            // order between the capture and this loop.
            for (int i = 0; i < monitorIds.Count; i++) MonitorRows[i].StreamId = monitorIds[i];
            MonitorsGrid?.Items.Refresh();
        }

        /// <summary>
        /// Rebuilds one row per connected monitor and the audio monitor list. A row's values come
        /// first from the row it replaces, then from the saved assignment, and last from the
        /// defaults of following global with no stream. Device names are keyed ignoring case, so
        /// they must be unique in that sense, because ToDictionary rejects duplicate keys.
        /// </summary>
        private void RefreshMonitorRows()
        {
            Dictionary<string, MonitorRow> previous = MonitorRows.ToDictionary(x => x.DeviceName, StringComparer.OrdinalIgnoreCase);
            MonitorRows.Clear();
            AudioMonitorChoices.Clear();
            var monitors = MonitorTopologyService.GetMonitors();
            foreach (var monitor in monitors)
            {
                var assignment = _working.MonitorAssignments.FirstOrDefault(a => string.Equals(a.DeviceName, monitor.DeviceName, StringComparison.OrdinalIgnoreCase));
                previous.TryGetValue(monitor.DeviceName, out MonitorRow? old);
                MonitorRows.Add(new MonitorRow
                {
                    Label = monitor.Primary ? monitor.DisplayName + " · " + LocalizationService.T(_working.Language, "principal") : monitor.DisplayName,
                    DeviceName = monitor.DeviceName,
                    Geometry = monitor.ResolutionText + " · " + monitor.PositionText,
                    Primary = monitor.Primary,
                    FollowGlobal = old?.FollowGlobal ?? assignment?.FollowGlobal ?? true,
                    StreamId = old?.StreamId ?? assignment?.StreamId ?? ""
                });
                AudioMonitorChoices.Add(new MonitorChoice
                {
                    DeviceName = monitor.DeviceName,
                    Label = monitor.Primary ? monitor.DisplayName + " · " + LocalizationService.T(_working.Language, "principal") : monitor.DisplayName
                });
            }
            MonitorsGrid.ItemsSource = MonitorRows;
            AudioMonitorCombo.ItemsSource = AudioMonitorChoices;
            string desiredAudio = _working.AudioMonitorDeviceName;
            // The audio monitor keeps the saved device only if it is still connected, compared
            // exactly here unlike the rows. Otherwise it falls back to the primary monitor, then
            // the first monitor, then an empty name when none are found.
            if (string.IsNullOrWhiteSpace(desiredAudio)
                || !AudioMonitorChoices.Any(x => x.DeviceName == desiredAudio))
            {
                desiredAudio = AudioMonitorChoices.FirstOrDefault(x => monitors.FirstOrDefault(m => m.DeviceName == x.DeviceName)?.Primary == true)?.DeviceName
                    ?? AudioMonitorChoices.FirstOrDefault()?.DeviceName ?? "";
            }
            AudioMonitorCombo.SelectedValue = desiredAudio;
            var bounds = MonitorTopologyService.GetVirtualBounds();
            // Shows the monitor count, the virtual desktop size and the primary resolution, or
            // "--" if no monitor reports itself as primary.
            DisplaySummaryText.Text = LF("{0} monitor(es) · virtual {1} × {2} · principal {3}",
                monitors.Count, bounds.Width, bounds.Height, monitors.FirstOrDefault(m => m.Primary)?.ResolutionText ?? "--");
        }

        /// <summary>
        /// Queues the whole refresh on the window's dispatcher, so the event can be raised from
        /// another thread and the raiser does not wait for the UI work.
        /// </summary>
        private void Controller_StateChanged()
        {
            Dispatcher.BeginInvoke(() =>
            {
                StatusText.Text = L(_controller.StatusSource);
                DetailText.Text = string.IsNullOrWhiteSpace(_controller.DetailSource) ? L("Listo para trabajar en segundo plano") : L(_controller.DetailSource);
                CurrentStreamText.Text = string.IsNullOrWhiteSpace(_controller.CurrentVideoResolution)
                    ? _controller.CurrentStreamName
                    : _controller.CurrentStreamName + " · " + _controller.CurrentVideoResolution;
                DisplayStateText.Text = _controller.DisplaySummary;
                DesktopLayerText.Text = _controller.DesktopIntegrationSummary;
                NetworkStateText.Text = _controller.NetworkAvailable ? LocalizationService.T(_working.Language, "Disponible") : LocalizationService.T(_working.Language, "Sin conexión");
                RecoveryText.Text = string.IsNullOrWhiteSpace(_controller.RecoverySummary) ? L("Sin reintentos pendientes") : _controller.RecoverySummary;
                CompactStateText.Text = $"{L(_controller.StatusSource)} · {_controller.CurrentStreamName} · {_controller.DisplaySummary}";
                FooterPlaybackText.Text = _controller.HasActivePlayback
                    ? $"▶ {L("FONDO")}: {_controller.CurrentStreamName} · {L(_controller.StatusSource)}"
                    : L("▶ FONDO: ninguno");
                FooterPlaybackText.ToolTip = string.IsNullOrWhiteSpace(_controller.CurrentStreamUrl)
                    ? FooterPlaybackText.Text
                    : FooterPlaybackText.Text + "\n" + _controller.CurrentStreamUrl;
                RefreshConnectionPanel();
                RefreshLivePreviewState();
                UpdateCatalogPlaybackState();
            });
        }


        /// <summary>
        /// Updates only the preview captions and clears the image. Capturing a frame is left to
        /// RefreshLivePreviewAsync. The null checks cover calls made before the named controls
        /// exist.
        /// </summary>
        private void RefreshLivePreviewState()
        {
            if (LivePreviewFrame == null || LivePreviewSourceText == null || LivePreviewStatusText == null) return;
            // The preview needs both the saved setting and the checked toggle. When either is off,
            // the frame is dimmed to 0.45 opacity.
            bool enabled = _working.ShowLivePreviewInApp && LivePreviewToggle.IsChecked == true;
            LivePreviewFrame.Opacity = enabled ? 1 : 0.45;
            if (!enabled)
            {
                LivePreviewSourceText.Text = L("Mini-previa desactivada");
                LivePreviewStatusText.Text = L("Actívala para ver una miniatura del fondo actual.");
                LivePreviewImage.Source = null;
                return;
            }
            if (!_controller.HasActivePlayback)
            {
                LivePreviewSourceText.Text = L("Sin fondo activo");
                LivePreviewStatusText.Text = L("Reproduce una fuente y aparecerá aquí.");
                LivePreviewImage.Source = null;
                return;
            }
            LivePreviewSourceText.Text = _controller.CurrentStreamName;
            LivePreviewStatusText.Text = L(_controller.StatusSource);
        }

        /// <summary>
        /// Captures a 640×360 snapshot of the active background into a new temp PNG and shows it.
        /// It does nothing while a capture is running, when the window is hidden or inactive, when
        /// the first tab is not selected, or when the preview is off.
        /// </summary>
        private async Task RefreshLivePreviewAsync()
        {
            if (_previewBusy || !IsVisible || !IsActive || MainTabs.SelectedIndex != 0 || !_working.ShowLivePreviewInApp || LivePreviewToggle.IsChecked != true)
                return;
            RefreshLivePreviewState();
            if (!_controller.HasActivePlayback) return;

            _previewBusy = true;
            string? path = null;
            try
            {
                string folder = Path.Combine(Path.GetTempPath(), "DesktopStream", "preview");
                Directory.CreateDirectory(folder);
                // The process id and UTC ticks make each file name unique, so a new snapshot never
                // overwrites the bitmap that is still being shown.
                path = Path.Combine(folder, $"preview-{Environment.ProcessId}-{DateTime.UtcNow.Ticks}.png");
                if (!_controller.TrySavePreviewSnapshot(path, 640, 360))
                {
                    LivePreviewStatusText.Text = L("Esperando un fotograma de la fuente activa…");
                    return;
                }
                // Waits for a non-empty file for up to five tries of 40 ms each, about 200 ms.
                // Read errors while the file is still being written are ignored and retried.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try { if (File.Exists(path) && new FileInfo(path).Length > 0) break; } catch { }
                    await Task.Delay(40);
                }
                if (!File.Exists(path))
                {
                    LivePreviewStatusText.Text = L("Esperando un fotograma de la fuente activa…");
                    return;
                }
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not kept open and can
                // be deleted on the next capture. IgnoreImageCache forces a fresh read, and Freeze
                // makes the bitmap read-only.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                LivePreviewImage.Source = bitmap;
                LivePreviewSourceText.Text = _controller.CurrentStreamName;
                LivePreviewStatusText.Text = L(_controller.StatusSource) + " · " + L("mini-previa local");
            }
            catch (Exception ex)
            {
                LoggingService.Warn("Mini-previa: " + ex.Message);
                LivePreviewStatusText.Text = L("La mini-previa no está disponible temporalmente.");
            }
            finally
            {
                // The previous snapshot is deleted only after the new path is recorded. This runs
                // on every exit path, including the early returns, so at most the latest capture
                // file is kept.
                string? previous = _lastPreviewPath;
                _lastPreviewPath = path;
                if (!string.IsNullOrWhiteSpace(previous) && !string.Equals(previous, path, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(previous); } catch { }
                }
                _previewBusy = false;
            }
        }

        /// <summary>
        /// Saves the toggle in both the working settings and a clone applied to the controller. The
        /// timer runs only while the preview is enabled and the window is visible and active;
        /// otherwise it stops and the image is cleared.
        /// </summary>
        private void LivePreviewToggle_Click(object sender, RoutedEventArgs e)
        {
            bool enabled = LivePreviewToggle.IsChecked == true;
            _working.ShowLivePreviewInApp = enabled;
            AppSettings settings = _controller.Settings.Clone();
            settings.ShowLivePreviewInApp = enabled;
            _controller.ApplySettings(settings);
            if (enabled && IsVisible && IsActive)
            {
                if (!_previewTimer.IsEnabled) _previewTimer.Start();
                // The task is discarded, because RefreshLivePreviewAsync catches its own errors
                // and resets its busy flag.
                _ = RefreshLivePreviewAsync();
            }
            else
            {
                _previewTimer.Stop();
                LivePreviewImage.Source = null;
            }
            RefreshLivePreviewState();
        }

        

        /// <summary>
        /// Commits the cell edit, then the row edit, then any pending add or edit on the collection
        /// view, so that a later Refresh or filter change can run. If any commit throws, both edit
        /// levels are cancelled instead, and those cancel errors are ignored as well.
        /// </summary>
        private static void FinishGridTransaction(DataGrid grid)
        {
            try
            {
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);

                if (CollectionViewSource.GetDefaultView(grid.ItemsSource) is IEditableCollectionView view)
                {
                    if (view.IsAddingNew) view.CommitNew();
                    if (view.IsEditingItem) view.CommitEdit();
                }
            }
            catch
            {
                try { grid.CancelEdit(DataGridEditingUnit.Cell); } catch { }
                try { grid.CancelEdit(DataGridEditingUnit.Row); } catch { }
            }
        }

        /// <summary>
        /// Attaches the search filter to the default view of the working streams and sets it as the
        /// grid's source. The requested item is selected and scrolled to only if it is still in the
        /// list and passes the current search.
        /// </summary>
        private void BindStreamsGrid(StreamSource? selected = null)
        {
            _streamsView = CollectionViewSource.GetDefaultView(_working.Streams);
            _streamsView.Filter = StreamMatchesSearch;
            StreamsGrid.ItemsSource = _streamsView;
            _streamsView.Refresh();
            RefreshStreamsFilterCount();
            if (selected != null && _working.Streams.Contains(selected) && StreamMatchesSearch(selected))
            {
                StreamsGrid.SelectedItem = selected;
                StreamsGrid.ScrollIntoView(selected);
            }
        }

        /// <summary>
        /// A row passes when the trimmed search text appears, ignoring case under the current
        /// culture, in any of ten text fields. For example, "nev" matches a stream named "Nevada".
        /// An empty search lets every stream through, and any item that is not a StreamSource is
        /// hidden.
        /// </summary>
        private bool StreamMatchesSearch(object item)
        {
            if (item is not StreamSource stream) return false;
            string? query = StreamsSearchBox?.Text?.Trim();
            if (string.IsNullOrWhiteSpace(query)) return true;
            return Contains(stream.Name, query) ||
                   Contains(stream.Group, query) ||
                   Contains(stream.SourceType, query) ||
                   Contains(stream.Url, query) ||
                   Contains(stream.Collection, query) ||
                   Contains(stream.Country, query) ||
                   Contains(stream.Region, query) ||
                   Contains(stream.Category, query) ||
                   Contains(stream.Provider, query) ||
                   Contains(stream.Notes, query);
        }

        private static bool Contains(string? value, string query) =>
            !string.IsNullOrWhiteSpace(value) && value.Contains(query, StringComparison.CurrentCultureIgnoreCase);

        private void RefreshStreamsFilterCount()
        {
            if (StreamsFilterCountText == null) return;
            // Counts the items that pass the filter, falling back to the full count before a view
            // exists, and shows them as "visible / total", for example "3 / 12".
            int visible = _streamsView?.Cast<object>().Count() ?? _working.Streams.Count;
            int total = _working.Streams.Count;
            StreamsFilterCountText.Text = $"{visible} / {total}";
            StreamsClearSearchButton.Visibility = string.IsNullOrWhiteSpace(StreamsSearchBox?.Text)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// Unlike BindStreamsGrid, this keeps the existing grid source. After refiltering, it also
        /// rebuilds the stream combos and the ambient sources that depend on the list.
        /// </summary>
        private void RefreshStreamsGrid(StreamSource? selected = null)
        {
            FinishGridTransaction(StreamsGrid);
            if (_streamsView == null) _streamsView = CollectionViewSource.GetDefaultView(_working.Streams);
            _streamsView.Filter = StreamMatchesSearch;
            _streamsView.Refresh();
            RefreshStreamsFilterCount();
            RefreshStreamChoices();
            RefreshAmbientSources();
            if (selected != null && _working.Streams.Contains(selected) && StreamMatchesSearch(selected))
            {
                StreamsGrid.SelectedItem = selected;
                StreamsGrid.ScrollIntoView(selected);
            }
        }

        private void StreamsSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text changes raised while the window is still loading, before any view exists, are
            // ignored.
            if (!IsLoaded && _streamsView == null) return;
            FinishGridTransaction(StreamsGrid);
            _streamsView?.Refresh();
            RefreshStreamsFilterCount();
        }
    }
}
