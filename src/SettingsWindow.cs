/*
 * Handles the settings window's button, key and menu events for display presets, the monitor
 * table, the stream list, ambient audio, quick profiles, diagnostics and backup import/export.
 * Most handlers edit the in-memory copy `_working` and the bound grids, then write a status line
 * to `DetailText`; nothing they change is kept until `SaveSettings` runs. The display-apply and
 * both export-configuration paths call `SaveSettings` first and stop if it fails, and they read
 * `_controller.Settings` rather than `_working`. Both restore paths replace `_working` with a
 * clone of the imported settings and reload every control through `LoadWorkingSettings`. Grid
 * edits are committed before the stream list is changed or exported.
 */
using Microsoft.Win32;
using DesktopStream.Models;
using DesktopStream.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace DesktopStream;

public partial class SettingsWindow
{
    /// <summary>
    /// Applies the layout preset whose number is stored in the clicked element's `Tag`. A missing
    /// or non-numeric tag ignores the click.
    /// </summary>
    private void DisplayPreset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || element.Tag?.ToString() is not { } tag ||
            !int.TryParse(tag, out var preset))
        {
            return;
        }

        // Presets 1, 2, 3, 5 and 6 need a second monitor, so they are refused while only one is
        // detected. Presets 0 and 4 are allowed on a single screen.
        if ((preset is 1 or 2 or 3 or 5 or 6) && MonitorTopologyService.GetMonitors().Count < 2)
        {
            MessageBox.Show(
                LocalizationService.T(_working.Language, "Windows solo detecta una pantalla. Conecta una segunda pantalla y vuelve a intentarlo."),
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // The preset number is used directly as the combo index, clamped to 0–6. For example, a
        // tag of "9" selects item 6.
        LayoutModeCombo.SelectedIndex = Math.Clamp(preset, 0, 6);
        // Reads the label back from the selected item, so the summary shows the visible combo text
        // and not the number. If nothing is selected, the summary ends with an empty name.
        var name = (LayoutModeCombo.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";
        DisplayPresetSummaryText.Text = LocalizationService.T(_working.Language, "Preset seleccionado") + ": " + name;
    }

    /// <summary>
    /// Switches between the compact and detailed monitor table. The flag is flipped first so that
    /// `UpdateMonitorColumnMode` shows the new state.
    /// </summary>
    private void ToggleMonitorDetails_Click(object sender, RoutedEventArgs e)
    {
        _monitorDetailedView = !_monitorDetailedView;
        UpdateMonitorColumnMode();
    }

    /// <summary>
    /// Shows or hides the device and primary-monitor columns together and relabels the toggle
    /// button to offer the opposite action.
    /// </summary>
    private void UpdateMonitorColumnMode()
    {
        // While `MonitorDeviceColumn` is still null the method does nothing, so it can be called
        // before the window's named elements are assigned.
        if (MonitorDeviceColumn is null)
        {
            return;
        }

        var visibility = _monitorDetailedView ? Visibility.Visible : Visibility.Collapsed;
        MonitorDeviceColumn.Visibility = visibility;
        MonitorPrimaryColumn.Visibility = visibility;
        MonitorDetailsButton.Content = _monitorDetailedView
            ? "▤ " + LocalizationService.T(_working.Language, "Ocultar detalles técnicos")
            : "▦ " + LocalizationService.T(_working.Language, "Mostrar detalles técnicos");
    }

    /// <summary>
    /// Rebuilds the monitor rows from the current detection. The status text reminds the user that
    /// the assignment is still unsaved.
    /// </summary>
    private void RefreshMonitors_Click(object sender, RoutedEventArgs e)
    {
        RefreshMonitorRows();
        DetailText.Text = L("Pantallas detectadas de nuevo. Guarda para conservar la asignación.");
    }

    /// <summary>
    /// Saves first and refreshes the live displays only when the save succeeds. A failed save
    /// leaves the running layout as it was.
    /// </summary>
    private void ApplyDisplays_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveSettings())
        {
            return;
        }

        _controller.RefreshDisplays();
        DetailText.Text = L("Distribución multimonitor aplicada.");
    }

    /// <summary>
    /// Opens the stream tab and puts the caret in the quick URL box.
    /// </summary>
    private void OpenQuickAddRemote_Click(object sender, RoutedEventArgs e)
    {
        NavigateToTab(1, true);

        // Focus is queued at Input priority rather than set directly, so it runs after the tab
        // switch has been processed by the dispatcher.
        Dispatcher.BeginInvoke(() =>
        {
            QuickUrlBox.Focus();
            QuickUrlBox.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Replaces the quick URL box with the trimmed clipboard text and moves the caret to its end.
    /// If the clipboard holds no text, nothing changes.
    /// </summary>
    private void PasteQuickUrl_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (Clipboard.ContainsText())
            {
                QuickUrlBox.Text = Clipboard.GetText().Trim();
                QuickUrlBox.CaretIndex = QuickUrlBox.Text.Length;
                QuickUrlBox.Focus();
            }
        }
        catch (Exception exception)
        {
            LoggingService.Warn("No se pudo leer el portapapeles: " + exception.Message);
        }
    }

    /// <summary>
    /// Enter in the quick URL box adds the stream exactly as the Add button would. Marking the
    /// event handled stops the key from being processed further.
    /// </summary>
    private void QuickUrlBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        e.Handled = true;
        AddStream_Click(sender, e);
    }

    private void AddStream_Click(object sender, RoutedEventArgs e)
    {
        // Commits any pending grid edit before the list changes, so a half-typed cell is not lost
        // when the grid is refreshed.
        FinishGridTransaction(StreamsGrid);

        var raw = QuickUrlBox.Text?.Trim() ?? "";

        // Blank input does not add anything; it returns the user to the stream tab with a hint
        // about the accepted inputs.
        if (string.IsNullOrWhiteSpace(raw))
        {
            NavigateToTab(1, true);
            QuickUrlBox.Focus();
            DetailText.Text = LocalizationService.T(
                _working.Language,
                "Pega una URL de vídeo, HLS/M3U8, RTSP o usa Vídeo local.");
            return;
        }

        if (!TryCreateQuickStream(raw, out var stream, out var error))
        {
            MessageBox.Show(
                LocalizationService.T(_working.Language, error),
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            QuickUrlBox.Focus();
            QuickUrlBox.SelectAll();
            return;
        }

        var exists = _working.Streams.Any(existing =>
            string.Equals(existing.Url, stream.Url, StringComparison.OrdinalIgnoreCase));

        if (exists)
        {
            DetailText.Text = LocalizationService.T(_working.Language, "Esa fuente ya está en tu lista.");
            return;
        }

        _working.Streams.Add(stream);
        // Passes the new stream so the grid can select it; the box is cleared only after a
        // successful add.
        RefreshStreamsGrid(stream);
        QuickUrlBox.Clear();
        DetailText.Text = LocalizationService.T(_working.Language, "Fuente añadida") + $": {stream.Name} · {stream.SourceType}";
    }

    /// <summary>
    /// Turns free text into a new `StreamSource` and returns false when the text is not a usable
    /// absolute URL or path. `stream` and `error` are set before any check, so both out values are
    /// defined on every return. On success `error` still holds the message and should be ignored.
    /// </summary>
    private static bool TryCreateQuickStream(
        string raw,
        out StreamSource stream,
        out string error)
    {
        stream = new StreamSource();
        error = "La URL o ruta no es válida. Usa HTTP(S), HLS/M3U8, RTSP o un archivo local.";

        // Strips surrounding spaces and then double quotes, so a quoted Windows path such as
        // "\"C:\\v\\a.mp4\"" is accepted.
        raw = raw.Trim().Trim('"');

        if (File.Exists(raw))
        {
            raw = new Uri(Path.GetFullPath(raw), UriKind.Absolute).AbsoluteUri;
        }
        else if (raw.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            raw = "https://" + raw;
        }

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("http" or "https" or "rtsp" or "file"))
        {
            return false;
        }

        // Local files use the decoded file-system path and remote URLs use the path part without
        // the query. The extension is taken from that path.
        var path = uri.IsFile ? uri.LocalPath : uri.AbsolutePath;
        var extension = Path.GetExtension(path).ToLowerInvariant();

        var isImage = extension is ".jpg" or ".jpeg" or ".png" or ".webp";

        var finiteVideo = extension is ".mp4" or ".mkv" or ".mov" or ".avi" or ".m4v" or ".webm" or ".m2ts" or ".ts";
        var hls = extension == ".m3u8" || raw.Contains(".m3u8", StringComparison.OrdinalIgnoreCase);
        var rtsp = uri.Scheme.Equals("rtsp", StringComparison.OrdinalIgnoreCase);

        var name = Path.GetFileNameWithoutExtension(path);
        if (string.IsNullOrWhiteSpace(name))
        {
            name = uri.IsFile ? Path.GetFileName(path) : uri.Host;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Stream remoto";
        }

        // Type precedence: local file, then image, then HLS, then RTSP, then finite remote video,
        // and otherwise a plain HTTP stream. An image extension therefore wins over a ".m3u8" in
        // the query.
        var type = uri.IsFile
            ? "Archivo local"
            : isImage
                ? "IMAGE/JPEG"
                : hls
                    ? "HLS"
                    : rtsp
                        ? "RTSP"
                        : finiteVideo
                            ? "Vídeo remoto"
                            : "Stream HTTP";

        // Each quick-added source gets a fresh 32-hex-digit Guid id, and the canonical
        // `AbsoluteUri` is stored so the duplicate check compares normalised text.
        stream = new StreamSource
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Url = uri.AbsoluteUri,
            Group = uri.IsFile ? "Vídeos locales" : "Personal",
            Category = uri.IsFile ? "Vídeo local" : "Fuente personalizada",
            Provider = uri.IsFile ? "Archivo local" : uri.Host,
            SourceType = type,
            ExpectedResolution = "Detectada por VLC",
            Notes = uri.IsFile
                ? "Archivo local. No depende de Internet."
                : "Fuente añadida por el usuario.",
            DurationSeconds = 120,
            Enabled = true,
            RtspOverTcp = true,
            LowLatency = rtsp,
            LoopIfFinite = uri.IsFile || finiteVideo,
            NetworkCachingMsOverride = rtsp ? 700 : hls ? 1800 : 1200,
            RefreshSeconds = isImage ? 30 : 60
        };

        return true;
    }

    /// <summary>
    /// Adds one local video chosen in a file dialog as an enabled, looping source with a 180 s
    /// duration. A cancelled dialog changes nothing.
    /// </summary>
    private void AddLocalVideo_Click(object sender, RoutedEventArgs e)
    {
        FinishGridTransaction(StreamsGrid);

        var dialog = new OpenFileDialog
        {
            Title = L("Añadir vídeo local"),
            Filter = L("Vídeo compatible") + "|*.mp4;*.mkv;*.mov;*.webm;*.avi;*.m4v;*.ts;*.m2ts|" + L("Todos los archivos") + "|*.*",
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var uri = new Uri(dialog.FileName, UriKind.Absolute);
            var stream = new StreamSource
            {
                Name = Path.GetFileNameWithoutExtension(dialog.FileName),
                Url = uri.AbsoluteUri,
                Group = "Vídeos locales",
                Category = "Vídeo local",
                Provider = "Archivo local",
                SourceType = "Archivo local",
                ExpectedResolution = "Detectada por VLC",
                Notes = "Archivo local. No depende de Internet.",
                DurationSeconds = 180,
                Enabled = true,
                LoopIfFinite = true,
                LowLatency = false,
                NetworkCachingMsOverride = 1000
            };

            _working.Streams.Add(stream);
            RefreshStreamsGrid(stream);
            DetailText.Text = LocalizationService.T(_working.Language, "Vídeo local añadido") + ": " + stream.Name;
        }
        catch (Exception exception)
        {
            MessageBox.Show(L("No se pudo añadir el vídeo local.") + "\n\n" + exception.Message, "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Merges the built-in default stream list into the user's list, skipping blank URLs and any
    /// URL already present.
    /// </summary>
    private void AddRecommendedCatalog_Click(object sender, RoutedEventArgs e)
    {
        FinishGridTransaction(StreamsGrid);

        var defaults = new AppSettings().Streams;
        // The set starts with the current URLs. `Add` returning false skips both sources already
        // in the list and repeats within the defaults.
        var existing = new HashSet<string>(_working.Streams.Select(x => x.Url), StringComparer.OrdinalIgnoreCase);
        var added = 0;

        foreach (var source in defaults)
        {
            if (string.IsNullOrWhiteSpace(source.Url) || !existing.Add(source.Url))
            {
                continue;
            }

            // Each added default is cloned and given a new id, so it does not share identity with
            // the template list.
            var copy = source.Clone();
            copy.Id = Guid.NewGuid().ToString("N");
            _working.Streams.Add(copy);
            added++;
        }

        RefreshStreamsGrid(null);
        // The count drives the message. For example, three new sources report 3; if all are
        // already present, the "already in your list" text is shown.
        DetailText.Text = added > 0
            ? LF("Catálogo recomendado añadido: {0} fuente(s).", added)
            : L("El catálogo recomendado ya está en tu lista.");
    }

    private void DeleteStream_Click(object sender, RoutedEventArgs e)
    {
        // The selection is read before the grid transaction is finished. With nothing selected the
        // click is ignored.
        var selected = StreamsGrid.SelectedItem as StreamSource;
        if (selected is null)
        {
            return;
        }

        FinishGridTransaction(StreamsGrid);

        if (MessageBox.Show(
                LocalizationService.T(_working.Language, "¿Eliminar esta fuente?") + "\n\n" + selected.Name,
                "Desktop Stream",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // Removes the stream only after confirmation.
        _working.Streams.Remove(selected);

        // Monitors that pointed at the removed stream are cleared and set back to follow the
        // global choice, so no row keeps the id of a deleted source.
        foreach (var monitor in MonitorRows.Where(r => r.StreamId == selected.Id))
        {
            monitor.StreamId = "";
            monitor.FollowGlobal = true;
        }

        RefreshStreamsGrid(null);
        // Rows were changed in place, so the monitor grid is told to re-read them. Passing null
        // also clears the authentication editor.
        MonitorsGrid.Items.Refresh();
        LoadAuthenticationEditor(null);
        DetailText.Text = LocalizationService.T(_working.Language, "Fuente eliminada.");
    }

    /// <summary>
    /// Copies the selected stream under a new id with " (copia)" appended to its name and selects
    /// the copy.
    /// </summary>
    private void DuplicateStream_Click(object sender, RoutedEventArgs e)
    {
        if (StreamsGrid.SelectedItem is not StreamSource selected)
        {
            return;
        }

        FinishGridTransaction(StreamsGrid);

        var copy = selected.Clone();
        copy.Id = Guid.NewGuid().ToString("N");
        copy.Name += " (copia)";
        _working.Streams.Add(copy);
        RefreshStreamsGrid(copy);
    }

    private void ExportStreams_Click(object sender, RoutedEventArgs e)
    {
        // Commits the open cell and then its row, so the values being typed are written into the
        // stream objects before they are exported.
        StreamsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Cell, true);
        StreamsGrid.CommitEdit(System.Windows.Controls.DataGridEditingUnit.Row, true);

        var dialog = new SaveFileDialog
        {
            Title = L("Exportar lista de streams"),
            Filter = "Desktop Stream JSON (*.json)|*.json",
            FileName = $"DesktopStream-streams-{DateTime.Now:yyyyMMdd}.json"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _settingsService.ExportStreams(dialog.FileName, _working.Streams);
            DetailText.Text = L("Lista exportada correctamente · credenciales omitidas por seguridad.");
        }
        catch (Exception exception)
        {
            MessageBox.Show(L("No se pudo exportar.") + "\n\n" + exception.Message, "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Loads streams from a JSON file and asks whether to add them to the list or replace it.
    /// </summary>
    private void ImportStreams_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L("Importar lista de streams"),
            Filter = "Desktop Stream JSON (*.json)|*.json"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            var imported = _settingsService.ImportStreams(dialog.FileName);
            // An empty import stops here without touching the current list.
            if (imported.Count == 0)
            {
                MessageBox.Show(L("El archivo no contiene streams."), "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var answer = MessageBox.Show(
                LF("Se han encontrado {0} streams.\n\nSí = añadir a la lista actual\nNo = sustituir la lista actual", imported.Count),
                L("Importar streams"),
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (answer == MessageBoxResult.Cancel)
            {
                return;
            }

            // "No" means replace: the list is emptied, and every monitor is reset to follow the
            // global choice, because their stream ids no longer exist.
            if (answer == MessageBoxResult.No)
            {
                _working.Streams.Clear();
                foreach (var row in MonitorRows)
                {
                    row.StreamId = "";
                    row.FollowGlobal = true;
                }
            }

            // Imported items are added as they come back from `ImportStreams`; on "Yes" they
            // follow the existing entries.
            _working.Streams.AddRange(imported);
            RefreshStreamsGrid(null);
            MonitorsGrid.Items.Refresh();
            DetailText.Text = LF("Importados {0} streams.", imported.Count);
        }
        catch (Exception exception)
        {
            MessageBox.Show(L("No se pudo importar la lista.") + "\n\n" + exception.Message, "Desktop Stream", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BrowseAmbientAudio_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.T(_working.Language, "Elegir audio ambiental"),
            Filter = "Audio (*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg;*.opus)|*.mp3;*.wav;*.flac;*.m4a;*.aac;*.ogg;*.opus|"
                     + L("Todos los archivos") + " (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            AmbientAudioUrlBox.Text = new Uri(dialog.FileName).AbsoluteUri;
        }
    }

    /// <summary>
    /// Clearing the URL also unticks the enable box, so ambient audio is not left switched on with
    /// no source.
    /// </summary>
    private void ClearAmbientAudio_Click(object sender, RoutedEventArgs e)
    {
        AmbientAudioUrlBox.Clear();
        AmbientAudioEnabledCheck.IsChecked = false;
    }

    /// <summary>
    /// The quick profiles only set controls on the form and are kept only on Save. This profile
    /// uses resource index 2, fit index 1, and turns audio and rotation off.
    /// </summary>
    private void ApplyFocusPreset_Click(object sender, RoutedEventArgs e)
    {
        ResourceProfileCombo.SelectedIndex = 2;
        FitModeCombo.SelectedIndex = 1;
        AudioCheck.IsChecked = false;
        RotationCheck.IsChecked = false;
        DetailText.Text = LocalizationService.T(
            _working.Language,
            "Perfil Concentración aplicado. Pulsa Guardar cambios para conservarlo.");
    }

    /// <summary>
    /// Relax turns rotation on for the "Ambientes" group and turns off audio and the fixed stream,
    /// using resource index 1.
    /// </summary>
    private void ApplyRelaxPreset_Click(object sender, RoutedEventArgs e)
    {
        ResourceProfileCombo.SelectedIndex = 1;
        FitModeCombo.SelectedIndex = 1;
        AudioCheck.IsChecked = false;
        FixedStreamEnabledCheck.IsChecked = false;
        RotationCheck.IsChecked = true;
        RotationGroupBox.Text = "Ambientes";
        DetailText.Text = LocalizationService.T(
            _working.Language,
            "Perfil Relajación aplicado. Pulsa Guardar cambios para conservarlo.");
    }

    private void ApplyNightPreset_Click(object sender, RoutedEventArgs e)
    {
        ResourceProfileCombo.SelectedIndex = 2;
        FitModeCombo.SelectedIndex = 1;
        AudioCheck.IsChecked = false;
        FixedStreamEnabledCheck.IsChecked = false;
        RotationCheck.IsChecked = true;
        RotationGroupBox.Text = "Ambientes";
        // Unlike the other profiles, Night also applies the Graphite theme immediately, so the
        // window changes look even before the profile is saved.
        ThemeCombo.SelectedIndex = 4;
        ThemeService.Apply(AppTheme.Graphite);
        DetailText.Text = LocalizationService.T(
            _working.Language,
            "Perfil Noche aplicado. Pulsa Guardar cambios para conservarlo.");
    }

    /// <summary>
    /// Regenerates the diagnostics report into the text box. A failure to build it is shown in the
    /// box instead of being thrown. The null check covers calls made before the box exists.
    /// </summary>
    private void RefreshDiagnosticsView()
    {
        if (DiagnosticsTextBox is null)
        {
            return;
        }

        try
        {
            DiagnosticsTextBox.Text = SystemDiagnosticsService.BuildReport(_controller, _working);
        }
        catch (Exception exception)
        {
            DiagnosticsTextBox.Text = L("No se pudo generar el diagnóstico:") + " " + exception.Message;
        }
    }

    private void RefreshDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        RefreshDiagnosticsView();
    }

    private void CopyDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        // The report is rebuilt before copying, so the clipboard gets the current state and not a
        // stale one.
        RefreshDiagnosticsView();
        try
        {
            Clipboard.SetText(DiagnosticsTextBox.Text ?? "");
            DetailText.Text = LocalizationService.T(_working.Language, "Diagnóstico copiado al portapapeles.");
        }
        catch (Exception exception)
        {
            LoggingService.Warn("No se pudo copiar el diagnóstico: " + exception.Message);
        }
    }

    private void ExportPortablePackage_Click(object sender, RoutedEventArgs e)
    {
        // The package is built from `_controller.Settings`, not `_working`. Export is attempted
        // only after `SaveSettings` succeeds.
        if (!SaveSettings())
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = LocalizationService.T(_working.Language, "Exportar paquete portable"),
            Filter = "Desktop Stream portable (*.dsbackup.zip)|*.dsbackup.zip|ZIP (*.zip)|*.zip",
            FileName = $"DesktopStream-{AppInfoService.Version}-{DateTime.Now:yyyyMMdd}.dsbackup.zip"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            PortableBackupService.Export(
                dialog.FileName,
                _controller.Settings,
                IncludeLocalMediaCheck.IsChecked == true);
            DetailText.Text = LocalizationService.T(
                _working.Language,
                "Paquete portable exportado. Las credenciales privadas se han omitido.");
        }
        catch (Exception exception)
        {
            LoggingService.Error("No se pudo exportar el paquete portable", exception);
            MessageBox.Show(
                L("No se pudo exportar el paquete portable.") + "\n\n" + exception.Message,
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Restores a portable package into the form without applying it.
    /// </summary>
    private void ImportPortablePackage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LocalizationService.T(_working.Language, "Restaurar paquete portable"),
            Filter = "Desktop Stream portable (*.dsbackup.zip;*.zip)|*.dsbackup.zip;*.zip"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // `Import` receives the settings directory and runs before the confirmation. Whatever
            // it writes there has already happened even if the user answers No. Its result is then
            // normalised.
            var imported = _settingsService.NormalizeImported(
                PortableBackupService.Import(dialog.FileName, _settingsService.DirectoryPath));
            var answer = MessageBox.Show(
                L("El paquete se ha validado. Los medios locales incluidos se han restaurado en la carpeta de datos.\n\nLa configuración se cargará en la interfaz y no se aplicará hasta pulsar Guardar cambios. ¿Continuar?"),
                L("Restaurar paquete portable"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            // A clone replaces `_working`, and `LoadWorkingSettings` pushes every value into the
            // controls. The running configuration changes only when the user saves.
            _working = imported.Clone();
            LoadWorkingSettings();
            DetailText.Text = LocalizationService.T(
                _working.Language,
                "Paquete portable cargado. Pulsa Guardar cambios para aplicarlo.");
        }
        catch (Exception exception)
        {
            LoggingService.Error("No se pudo restaurar el paquete portable", exception);
            MessageBox.Show(
                L("No se pudo restaurar el paquete portable.") + "\n\n" + exception.Message,
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Opens the log folder in the shell. The folder is created first, so the open works even
    /// before any log has been written.
    /// </summary>
    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(LoggingService.LogDirectory);
            Process.Start(new ProcessStartInfo
            {
                FileName = LoggingService.LogDirectory,
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                L("No se pudo abrir la carpeta de logs.") + "\n\n" + exception.Message,
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Saves first and exports `_controller.Settings` as JSON. A failed save exports nothing.
    /// </summary>
    private void ExportConfig_Click(object sender, RoutedEventArgs e)
    {
        if (!SaveSettings())
        {
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = L("Exportar configuración completa"),
            Filter = "Desktop Stream configuración (*.json)|*.json",
            FileName = $"DesktopStream-config-{AppInfoService.Version}-{DateTime.Now:yyyyMMdd}.json"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            _settingsService.ExportConfiguration(dialog.FileName, _controller.Settings);
            DetailText.Text = L("Configuración exportada · credenciales omitidas por seguridad.");
        }
        catch (Exception exception)
        {
            LoggingService.Error("No se pudo exportar la configuración completa", exception);
            MessageBox.Show(
                L("No se pudo exportar la configuración.") + "\n\n" + exception.Message,
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads and checks a full configuration file, then loads it into the form only after
    /// confirmation. As with the portable package, it takes effect only when saved.
    /// </summary>
    private void ImportConfig_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = L("Restaurar configuración completa"),
            Filter = "Desktop Stream configuración (*.json)|*.json"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Any read or validation failure thrown here is logged and shown, and `_working` stays
            // unchanged.
            var imported = _settingsService.ImportConfiguration(dialog.FileName);
            var answer = MessageBox.Show(
                L("La configuración se ha validado correctamente.\n\nSe cargará en la interfaz, pero no se aplicará hasta pulsar Guardar cambios. ¿Continuar?"),
                L("Restaurar configuración"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            _working = imported.Clone();
            LoadWorkingSettings();
            DetailText.Text = L("Copia cargada. Pulsa Guardar cambios para aplicarla.");
        }
        catch (Exception exception)
        {
            LoggingService.Error("No se pudo importar la configuración completa", exception);
            MessageBox.Show(
                L("No se pudo restaurar la configuración.") + "\n\n" + exception.Message,
                "Desktop Stream",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
