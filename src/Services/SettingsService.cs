/*
 * Saves the application settings as indented JSON in a per-user local application data folder, and
 * imports and exports stream lists and whole configurations. Load and Save both pass through
 * Normalize. Normalize brings any settings object up to the current schema by running the
 * MigrateTo steps in ascending order, then clamps numeric ranges, trims text and repairs stream
 * IDs and the fixed-stream choice. Save writes through a temporary file and keeps the previous
 * settings as a backup, which Load uses when the main file cannot be read. Import paths clear
 * stream credentials, and export paths write copies from CloneWithoutCredentials.
 */
using System.IO;
using System.Text.Json;
using DesktopStream.Models;

namespace DesktopStream.Services;

public sealed class SettingsService
{
    /// <summary>
    /// Folder for the settings, backup, temporary and quarantined files. Load and Save create it on
    /// demand, so callers need not create it first.
    /// </summary>
    private readonly string _directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopStream");
    public string DirectoryPath => _directory;
    public string SettingsPath => Path.Combine(_directory, "settings.json");
    public string BackupPath => Path.Combine(_directory, "settings.backup.json");
    /// <summary>
    /// Shared by every read and write here: property names match regardless of case when reading,
    /// and output is indented when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Always returns normalized settings and does not throw for a missing or unreadable settings
    /// file. It tries the main file first, then the backup, then fresh defaults. Nothing is written
    /// to disk, even when defaults are returned.
    /// </summary>
    public AppSettings Load()
    {
        Directory.CreateDirectory(_directory);
        // A first run with no file gets defaults in memory only; the file appears on the next
        // Save.
        if (!File.Exists(SettingsPath)) return Normalize(CreateFreshSettings());
        try
        {
            // A JSON body of literally null deserializes to null and is replaced by fresh
            // settings. An exception from reading, parsing or Normalize itself jumps to the catch
            // below.
            var json = File.ReadAllText(SettingsPath); return Normalize(JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? CreateFreshSettings());
        }
        catch (Exception ex)
        {
            LoggingService.Error("settings.json no se pudo leer; intentando copia de respaldo", ex);
            // The broken file is copied aside before the backup is tried, so it can still be
            // inspected after a later Save overwrites settings.json.
            TryQuarantineBrokenSettings();
            try
            {
                // The backup gets the same Normalize pass as the main file, so an older-schema
                // backup is migrated as well.
                if (File.Exists(BackupPath)) { var backupJson = File.ReadAllText(BackupPath); var backup = JsonSerializer.Deserialize<AppSettings>(backupJson, JsonOptions); if (backup is not null) { LoggingService.Warn("Configuración recuperada desde settings.backup.json"); return Normalize(backup); } }
            }
            catch (Exception backupEx) { LoggingService.Error("La copia de respaldo de configuración tampoco se pudo leer", backupEx); }
            // Reached when the backup is missing, deserializes to null, or fails too.
            return Normalize(CreateFreshSettings());
        }
    }

    /// <summary>
    /// Normalize runs before serialization, so the stored file always carries the latest schema
    /// version and clamped values. Normalize changes the passed object in place, so the caller's
    /// instance is affected too.
    /// </summary>
    public void Save(AppSettings settings)
    {
        settings = Normalize(settings);
        Directory.CreateDirectory(_directory);
        // Writing to a sibling file first means a failure partway through leaves the existing
        // settings.json intact.
        var temp = SettingsPath + ".tmp";
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        try
        {
            File.WriteAllText(temp, json);
            // File.Replace swaps the new content into settings.json and moves the previous
            // settings.json to the backup path, so the backup always holds the version before this
            // save. On the very first save there is no previous file, so the backup starts as a
            // copy of the new one.
            if (File.Exists(SettingsPath)) File.Replace(temp, SettingsPath, BackupPath, true);
            else { File.Move(temp, SettingsPath); File.Copy(SettingsPath, BackupPath, true); }
        }
        catch { try { if (File.Exists(temp)) File.Delete(temp); } catch { } throw; }
    }

    /// <summary>
    /// Serializes the results of CloneWithoutCredentials rather than the passed stream objects.
    /// </summary>
    public void ExportStreams(string filePath, IEnumerable<StreamSource> streams)
    {
        // ToList forces every copy to be made before the file is opened for writing.
        var safeStreams = streams.Select(s => s.CloneWithoutCredentials()).ToList();
        File.WriteAllText(filePath, JsonSerializer.Serialize(safeStreams, JsonOptions));
    }

    /// <summary>
    /// Throws InvalidDataException when the file contains JSON null. Malformed JSON or a missing
    /// file surface as the usual serializer or IO exceptions.
    /// </summary>
    public List<StreamSource> ImportStreams(string filePath)
    {
        var json = File.ReadAllText(filePath);
        var streams = JsonSerializer.Deserialize<List<StreamSource>>(json, JsonOptions) ??
                      throw new InvalidDataException("El archivo no contiene una lista de streams válida.");
        foreach (var stream in streams)
        {
            // NormalizeStream may move user:password text from the URL into Username and
            // ProtectedPassword. The lines below then clear those fields, so an imported stream
            // keeps neither its credentials nor its URL userinfo.
            NormalizeStream(stream);
            // Every imported stream gets a fresh 32-character hex ID, so importing the same file
            // twice, or one built from current settings, cannot clash with existing IDs.
            stream.Id = Guid.NewGuid().ToString("N");
            stream.AuthenticationMode = StreamAuthenticationMode.None;
            stream.Username = "";
            stream.ProtectedPassword = "";
        }
        return streams;
    }

    public void ExportConfiguration(string filePath, AppSettings settings)
    {
        // Normalize rewrites whatever object it receives, so it runs on the Clone result instead
        // of on the caller's live settings.
        var snapshot = Normalize(settings.Clone());
        snapshot.Streams = snapshot.Streams.Select(s => s.CloneWithoutCredentials()).ToList();
        File.WriteAllText(filePath, JsonSerializer.Serialize(snapshot, JsonOptions));
    }

    /// <summary>
    /// For settings that were already deserialized elsewhere. It does the same post-parse work as
    /// ImportConfiguration. Stream IDs are kept here; only blank or duplicate IDs are replaced, by
    /// Normalize.
    /// </summary>
    public AppSettings NormalizeImported(AppSettings settings)
    {
        settings = Normalize(settings);
        foreach (var stream in settings.Streams)
        {
            stream.AuthenticationMode = StreamAuthenticationMode.None;
            stream.Username = "";
            stream.ProtectedPassword = "";
        }
        return settings;
    }

    public AppSettings ImportConfiguration(string filePath)
    {
        var json = File.ReadAllText(filePath);
        // The InvalidDataException covers only a JSON null body. After Normalize, every stream has
        // its authentication reset, but IDs and the rest of the configuration are kept.
        var settings = JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ??
                       throw new InvalidDataException("El archivo no contiene una configuración válida de Desktop Stream.");
        settings = Normalize(settings);
        foreach (var stream in settings.Streams)
        {
            stream.AuthenticationMode = StreamAuthenticationMode.None;
            stream.Username = "";
            stream.ProtectedPassword = "";
        }
        return settings;
    }

    /// <summary>
    /// Starts from the stream list a new AppSettings comes with. If that list contains the aurora
    /// URL, it makes that entry the remembered, fixed and autoplayed stream with rotation off.
    /// Otherwise the constructor's values stay as they are.
    /// </summary>
    private static AppSettings CreateFreshSettings()
    {
        var settings = new AppSettings();
        // Compares the trimmed URL case-insensitively. Url may be null, and Trim then yields null,
        // which never equals the literal.
        int defaultIndex = settings.Streams.FindIndex(x => string.Equals(x.Url?.Trim(),
            "https://commons.wikimedia.org/wiki/Special:Redirect/file/Alaskan_Aurora_Time_Lapse_(SVS15077).webm",
            StringComparison.OrdinalIgnoreCase));
        if (defaultIndex >= 0)
        {
            settings.LastStreamIndex = defaultIndex;
            settings.RememberLastStream = true;
            settings.FixedStreamEnabled = true;
            settings.FixedStreamId = settings.Streams[defaultIndex].Id;
            settings.RotationEnabled = false;
            settings.AutoPlayOnLaunch = true;
        }
        return settings;
    }

    private void TryQuarantineBrokenSettings()
    {
        // The file name uses local time to the second. Two quarantines in the same second
        // overwrite each other because overwrite is true.
        try { var target = Path.Combine(_directory, $"settings.corrupt-{DateTime.Now:yyyyMMdd-HHmmss}.json"); File.Copy(SettingsPath, target, true); }
        catch { }
    }

    /// <summary>
    /// The migrations must stay in ascending order, since each one sets SettingsSchemaVersion to
    /// its own number and the next check reads it. For example, a file at version 125 skips
    /// everything up to MigrateTo125 and runs MigrateTo126 through MigrateTo231. A file at 0 or
    /// missing the field runs them all. Clamping and ID repair follow after the migrations, so they
    /// also cover entries the migrations added.
    /// </summary>
    private static AppSettings Normalize(AppSettings settings)
    {
        // Null lists from JSON become empty here, before any migration or loop touches them.
        settings.Streams ??= []; settings.MonitorAssignments ??= [];
        if (settings.SettingsSchemaVersion < 61) MigrateTo61(settings);
        if (settings.SettingsSchemaVersion < 63) MigrateTo63(settings);
        if (settings.SettingsSchemaVersion < 70) MigrateTo70(settings);
        if (settings.SettingsSchemaVersion < 80) MigrateTo80(settings);
        if (settings.SettingsSchemaVersion < 90) MigrateTo90(settings);
        if (settings.SettingsSchemaVersion < 100) MigrateTo100(settings);
        if (settings.SettingsSchemaVersion < 110) MigrateTo110(settings);
        if (settings.SettingsSchemaVersion < 120) MigrateTo120(settings);
        if (settings.SettingsSchemaVersion < 121) MigrateTo121(settings);
        if (settings.SettingsSchemaVersion < 122) MigrateTo122(settings);
        if (settings.SettingsSchemaVersion < 123) MigrateTo123(settings);
        if (settings.SettingsSchemaVersion < 125) MigrateTo125(settings);
        if (settings.SettingsSchemaVersion < 126) MigrateTo126(settings);
        if (settings.SettingsSchemaVersion < 129) MigrateTo129(settings);
        if (settings.SettingsSchemaVersion < 130) MigrateTo130(settings);
        if (settings.SettingsSchemaVersion < 140) MigrateTo140(settings);
        if (settings.SettingsSchemaVersion < 150) MigrateTo150(settings);
        if (settings.SettingsSchemaVersion < 160) MigrateTo160(settings);
        if (settings.SettingsSchemaVersion < 170) MigrateTo170(settings);
        if (settings.SettingsSchemaVersion < 180) MigrateTo180(settings);
        if (settings.SettingsSchemaVersion < 190) MigrateTo190(settings);
        if (settings.SettingsSchemaVersion < 200) MigrateTo200(settings);
        if (settings.SettingsSchemaVersion < 210) MigrateTo210(settings);
        if (settings.SettingsSchemaVersion < 220) MigrateTo220(settings);
        if (settings.SettingsSchemaVersion < 230) MigrateTo230(settings);
        if (settings.SettingsSchemaVersion < 231) MigrateTo231(settings);
        // Runs after the migrations. A catalog that still holds only the old test URLs is swapped
        // for clones of the default list.
        if (LooksLikeUntouchedLegacyCatalog(settings.Streams)) settings.Streams = new AppSettings().Streams.Select(x => x.Clone()).ToList();
        settings.Volume = Math.Clamp(settings.Volume, 0, 100);
        // Zero or below counts as unset and becomes 100. Other values are clamped, so 5 becomes 10
        // and 150 becomes 100.
        settings.WallpaperOpacityPercent = Math.Clamp(settings.WallpaperOpacityPercent <= 0 ? 100 : settings.WallpaperOpacityPercent, 10, 100);
        settings.StartupDelaySeconds = Math.Clamp(settings.StartupDelaySeconds, 0, 60);
        settings.MaxReconnectAttempts = Math.Clamp(settings.MaxReconnectAttempts, 0, 20);
        settings.RetryBaseDelaySeconds = Math.Clamp(settings.RetryBaseDelaySeconds, 1, 60);
        settings.PlaybackStartTimeoutSeconds = Math.Clamp(settings.PlaybackStartTimeoutSeconds, 5, 120);
        settings.PlaybackStallTimeoutSeconds = Math.Clamp(settings.PlaybackStallTimeoutSeconds, 30, 900);
        settings.FailedStreamCooldownSeconds = Math.Clamp(settings.FailedStreamCooldownSeconds, 10, 3600);
        settings.NetworkCachingMs = Math.Clamp(settings.NetworkCachingMs, 300, 10000);
        settings.DesktopWatchSeconds = Math.Clamp(settings.DesktopWatchSeconds, 2, 30);
        settings.AudioMonitorDeviceName = settings.AudioMonitorDeviceName?.Trim() ?? "";
        settings.RotationGroup = settings.RotationGroup?.Trim() ?? "";
        settings.AmbientAudioUrl = settings.AmbientAudioUrl?.Trim() ?? "";
        settings.AmbientAudioVolume = Math.Clamp(settings.AmbientAudioVolume, 0, 100);
        // A time that is missing or not in the exact HH:mm form falls back to the given default;
        // for example, "25:00" becomes "08:00".
        settings.DailyScheduleStart = NormalizeTime(settings.DailyScheduleStart, "08:00");
        settings.DailyScheduleStop = NormalizeTime(settings.DailyScheduleStop, "22:00");
        settings.DailyScheduleStreamId = settings.DailyScheduleStreamId?.Trim() ?? "";
        // Matching is case-insensitive, so "ABC" and "abc" count as the same ID. The first stream
        // keeps the ID, and each later duplicate or blank ID gets a new GUID.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var stream in settings.Streams)
        {
            NormalizeStream(stream);
            if (string.IsNullOrWhiteSpace(stream.Id) || !used.Add(stream.Id)) { stream.Id = Guid.NewGuid().ToString("N"); used.Add(stream.Id); }
        }
        settings.FixedStreamId = settings.FixedStreamId?.Trim() ?? "";
        // The fixed stream must point at an enabled stream. If it does not, the aurora URL entry
        // is used first, then the first enabled stream, and an empty ID when no stream is enabled.
        int fixedIndex = settings.Streams.FindIndex(x => x.Enabled && string.Equals(x.Id, settings.FixedStreamId, StringComparison.OrdinalIgnoreCase));
        if (fixedIndex < 0)
        {
            fixedIndex = settings.Streams.FindIndex(x => x.Enabled && (x.Url?.Contains("Alaskan_Aurora_Time_Lapse_(SVS15077).webm", StringComparison.OrdinalIgnoreCase) ?? false));
            if (fixedIndex < 0) fixedIndex = settings.Streams.FindIndex(x => x.Enabled);
            settings.FixedStreamId = fixedIndex >= 0 ? settings.Streams[fixedIndex].Id : "";
        }
        // A fixed stream and rotation cannot both be on; the fixed stream wins.
        if (settings.FixedStreamEnabled) settings.RotationEnabled = false;
        foreach (var assignment in settings.MonitorAssignments) { assignment.DeviceName = assignment.DeviceName?.Trim() ?? ""; assignment.StreamId = assignment.StreamId?.Trim() ?? ""; }
        // Assignments with a blank device name are dropped. For one device the last entry wins,
        // case-insensitively, so "DISPLAY1" followed by "display1" keeps only the second.
        settings.MonitorAssignments = settings.MonitorAssignments.Where(x => !string.IsNullOrWhiteSpace(x.DeviceName)).GroupBy(x => x.DeviceName, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();
        // Keeps the index inside the list. With 3 streams, 7 becomes 2 and -1 becomes 0. An empty
        // list gives 0.
        settings.LastStreamIndex = settings.Streams.Count == 0 ? 0 : Math.Clamp(settings.LastStreamIndex, 0, settings.Streams.Count - 1);
        return settings;
    }

    /// <summary>
    /// Disables public catalog sources, turns off their low-latency mode and raises any caching
    /// override below 1500 to 2000. It then makes sure the first default stream is present at the
    /// front.
    /// </summary>
    private static void MigrateTo61(AppSettings settings)
    {
        foreach (var stream in settings.Streams)
        {
            if (stream.IsPublicCatalogSource)
            {
                stream.Enabled = false;
                stream.LowLatency = false;
                if (stream.NetworkCachingMsOverride <= 0 || stream.NetworkCachingMsOverride < 1500) stream.NetworkCachingMsOverride = 2000;
            }
        }
        var first = new AppSettings().Streams[0];
        if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), first.Url, StringComparison.OrdinalIgnoreCase)))
        {
            settings.Streams.Insert(0, first.Clone());
            // The insertion at position 0 shifts every existing entry down by one, so the saved
            // index is moved with them.
            if (settings.LastStreamIndex >= 0) settings.LastStreamIndex++;
        }
        // An index that is out of range or points at a disabled stream falls back to the first
        // entry.
        if (settings.LastStreamIndex < 0 || settings.LastStreamIndex >= settings.Streams.Count || !settings.Streams[settings.LastStreamIndex].Enabled) settings.LastStreamIndex = 0;
        settings.SettingsSchemaVersion = 61;
    }

    private static void MigrateTo63(AppSettings settings)
    {
        // Only Auto is remapped; any layout chosen explicitly is kept.
        if (settings.DisplayLayoutMode == DisplayLayoutMode.Auto) settings.DisplayLayoutMode = DisplayLayoutMode.PrimaryOnly;
        var defaults = new AppSettings().Streams;
        string[] additions = ["https://cdn.bitmovin.com/content/assets/art-of-motion-dash-hls-progressive/m3u8s/f08e80da-bf1d-4e3d-8899-f0f6155f6efa.m3u8", "https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_fmp4/master.m3u8"];
        foreach (var url in additions)
        {
            // A URL is added only when the user lacks it and the defaults provide it. Additions go
            // at the end, so saved indexes are unaffected.
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase)) && defaults.FirstOrDefault(x => string.Equals(x.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase)) is { } candidate)
                settings.Streams.Add(candidate.Clone());
        }
        settings.SettingsSchemaVersion = 63;
    }
    private static void MigrateTo70(AppSettings settings) => settings.SettingsSchemaVersion = 70;
    private static void MigrateTo80(AppSettings settings)
    {
        settings.Language = AppLanguage.System;
        settings.StartHidden = false;
        settings.SettingsSchemaVersion = 80;
    }
    /// <summary>
    /// Each missing default is inserted at the front, so the final order is the reverse of the
    /// array. If all four are missing, the fourth URL's entry ends up first and LastStreamIndex
    /// grows by 4.
    /// </summary>
    private static void MigrateTo90(AppSettings settings)
    {
        var defaults = new AppSettings().Streams;
        string[] additions = [
            "https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8",
            "https://cdn.bitmovin.com/content/assets/art-of-motion-dash-hls-progressive/m3u8s/f08e80da-bf1d-4e3d-8899-f0f6155f6efa.m3u8",
            "https://bitmovin-a.akamaihd.net/content/sintel/hls/playlist.m3u8",
            "https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_fmp4/master.m3u8"
        ];
        foreach (var url in additions)
        {
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase)) &&
                defaults.FirstOrDefault(x => string.Equals(x.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase)) is { } candidate)
            {
                settings.Streams.Insert(0, candidate.Clone());
                // The saved selection moves with the entry it points to.
                if (settings.LastStreamIndex >= 0) settings.LastStreamIndex++;
            }
        }
        settings.SettingsSchemaVersion = 90;
    }
    private static void MigrateTo100(AppSettings settings)
    {
        // Only entries with both this URL and a provider containing "Bitmovin" are removed; the
        // same URL under another provider stays.
        settings.Streams.RemoveAll(x =>
            string.Equals(x.Url?.Trim(), "https://cdn.bitmovin.com/content/assets/art-of-motion-dash-hls-progressive/m3u8s/f08e80da-bf1d-4e3d-8899-f0f6155f6efa.m3u8", StringComparison.OrdinalIgnoreCase) &&
            x.Provider.Contains("Bitmovin", StringComparison.OrdinalIgnoreCase));
        settings.SettingsSchemaVersion = 100;
    }
    private static void MigrateTo110(AppSettings settings)
    {
        settings.SettingsSchemaVersion = 110;
    }
    /// <summary>
    /// Appends the default streams of one collection that the user does not have yet, matched by
    /// trimmed URL case-insensitively. MigrateTo121, MigrateTo129, MigrateTo210 and MigrateTo220
    /// follow the same pattern for their own collection or group.
    /// </summary>
    private static void MigrateTo120(AppSettings settings)
    {
        var defaults = new AppSettings().Streams;
        foreach (var source in defaults.Where(x => string.Equals(x.Collection, "Recursos 4K abiertos", StringComparison.OrdinalIgnoreCase)).ToList())
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), source.Url?.Trim(), StringComparison.OrdinalIgnoreCase)))
                settings.Streams.Add(source.Clone());
        settings.SettingsSchemaVersion = 120;
    }
    private static void MigrateTo121(AppSettings settings)
    {
        var defaults = new AppSettings().Streams;
        foreach (var source in defaults.Where(x => string.Equals(x.Group, "Acuarios abiertos", StringComparison.OrdinalIgnoreCase)).ToList())
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), source.Url?.Trim(), StringComparison.OrdinalIgnoreCase)))
                settings.Streams.Add(source.Clone());
        settings.SettingsSchemaVersion = 121;
    }
    private static void MigrateTo122(AppSettings settings)
    {
        // Set unconditionally, so any earlier choice of loop mode is overwritten once.
        settings.LoopTransitionMode = LoopTransitionMode.SmoothLoop;
        settings.SettingsSchemaVersion = 122;
    }
    private static void MigrateTo123(AppSettings settings)
    {
        settings.RecoverStalledPlayback = true;
        // A timeout already at 30 or above is kept. Lower values become 90, which sits inside the
        // 30–900 clamp Normalize applies later.
        if (settings.PlaybackStallTimeoutSeconds < 30) settings.PlaybackStallTimeoutSeconds = 90;
        settings.SettingsSchemaVersion = 123;
    }
    private static void MigrateTo125(AppSettings settings)
    {
        // An entry is removed only when both the name and the provider match.
        settings.Streams.RemoveAll(x =>
            x.Name.Contains("Londres Timelapse", StringComparison.OrdinalIgnoreCase) &&
            x.Provider.Contains("Wikimedia", StringComparison.OrdinalIgnoreCase));
        settings.SettingsSchemaVersion = 125;
    }
    private static void MigrateTo126(AppSettings settings) => settings.SettingsSchemaVersion = 126;
    private static void MigrateTo129(AppSettings settings)
    {
        var defaults = new AppSettings().Streams;
        foreach (var source in defaults.Where(x => string.Equals(x.Collection, "Ambientes relajantes", StringComparison.OrdinalIgnoreCase)).ToList())
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), source.Url?.Trim(), StringComparison.OrdinalIgnoreCase)))
                settings.Streams.Add(source.Clone());
        settings.SettingsSchemaVersion = 129;
    }
    private static void MigrateTo130(AppSettings settings) => settings.SettingsSchemaVersion = 130;
    private static void MigrateTo140(AppSettings settings) => settings.SettingsSchemaVersion = 140;
    /// <summary>
    /// Rates of zero or below become 1.0. Aurora entries in this one group, collection and
    /// category, from either provider, are set to half speed, even if the user had changed their
    /// rate.
    /// </summary>
    private static void MigrateTo150(AppSettings settings)
    {
        foreach (var stream in settings.Streams)
        {
            if (stream.PlaybackRate <= 0) stream.PlaybackRate = 1.0;
            if (string.Equals(stream.Group, "Ambientes", StringComparison.OrdinalIgnoreCase)
                && string.Equals(stream.Collection, "Ambientes relajantes", StringComparison.OrdinalIgnoreCase)
                && string.Equals(stream.Category, "Auroras", StringComparison.OrdinalIgnoreCase)
                && ((stream.Provider?.Contains("Wikimedia Commons", StringComparison.OrdinalIgnoreCase) ?? false)
                    || (stream.Provider?.Contains("NASA", StringComparison.OrdinalIgnoreCase) ?? false)))
            {
                stream.PlaybackRate = 0.5;
            }
        }
        settings.SettingsSchemaVersion = 150;
    }
    private static void MigrateTo160(AppSettings settings)
    {
        // Same treatment of zero or below as in Normalize, kept here so the migrated value is
        // explicit.
        if (settings.WallpaperOpacityPercent <= 0) settings.WallpaperOpacityPercent = 100;
        settings.SettingsSchemaVersion = 160;
    }
    private static void MigrateTo170(AppSettings settings)
    {
        var defaults = new AppSettings().Streams;
        string[] additions =
        [
            "https://commons.wikimedia.org/wiki/Special:Redirect/file/Aurora_Borealis_from_Space_(4K).webm",
            "https://commons.wikimedia.org/wiki/Special:Redirect/file/Waves_of_the_sea_(Video).webm",
            "https://commons.wikimedia.org/wiki/Special:Redirect/file/Ocean_waves.webm"
        ];
        foreach (var url in additions)
        {
            // Same rule as in MigrateTo63: only URLs the defaults provide and the user lacks are
            // appended.
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase))
                && defaults.FirstOrDefault(x => string.Equals(x.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase)) is { } candidate)
                settings.Streams.Add(candidate.Clone());
        }
        settings.SettingsSchemaVersion = 170;
    }
    private static string NormalizeTime(string? value, string fallback)
    {
        // Accepts only the exact 24-hour HH:mm pattern under the invariant culture, then writes it
        // back in that same form.
        if (TimeOnly.TryParseExact(value?.Trim(), "HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed))
            return parsed.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        return fallback;
    }
    private static void MigrateTo180(AppSettings settings) => settings.SettingsSchemaVersion = 180;
    private static void MigrateTo190(AppSettings settings)
    {
        // Turned on for every migrated configuration, regardless of its earlier value.
        settings.ShowLivePreviewInApp = true;
        settings.SettingsSchemaVersion = 190;
    }
    private static void MigrateTo200(AppSettings settings)
    {
        // Remove generated test/promotional sources. Keep the user's current stream when
        // possible; otherwise select the Alaska aurora movie without discarding custom entries.
        var selectedId = settings.LastStreamIndex >= 0 && settings.LastStreamIndex < settings.Streams.Count
            ? settings.Streams[settings.LastStreamIndex].Id
            : null;
        // Removes every entry that IsPublicCatalogSource marks, including entries MigrateTo61 had
        // only disabled.
        settings.Streams.RemoveAll(x => x.IsPublicCatalogSource);
        string[] retiredBuiltInTestUrls = [
            "https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_fmp4/master.m3u8",
            "https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_ts/master.m3u8",
            "https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8",
            "https://cph-p2p-msl.akamaized.net/hls/live/2000341/test/master.m3u8"
        ];
        settings.Streams.RemoveAll(x => retiredBuiltInTestUrls.Any(url => string.Equals(x.Url?.Trim(), url, StringComparison.OrdinalIgnoreCase)));

        // Convert the two HLS entries into direct WEBM sources, keeping the existing entries' IDs.
        foreach (var stream in settings.Streams)
        {
            if (string.Equals(stream.Url?.Trim(), "https://demo.unified-streaming.com/k8s/features/stable/video/tears-of-steel/tears-of-steel.ism/.m3u8", StringComparison.OrdinalIgnoreCase))
            {
                stream.Url = "https://commons.wikimedia.org/wiki/Special:Redirect/file/Tears_of_Steel_in_4k_-_Official_Blender_Foundation_release.webm";
                stream.Provider = "Blender Foundation · Wikimedia Commons";
                stream.ProviderPageUrl = "https://commons.wikimedia.org/wiki/File:Tears_of_Steel_in_4k_-_Official_Blender_Foundation_release.webm";
                stream.SourceType = "WEBM · 4K · CC BY 3.0";
                stream.Notes = "Cortometraje de Blender Foundation. Copia de Wikimedia Commons bajo CC BY 3.0; atribución: Blender Foundation.";
            }
            else if (string.Equals(stream.Url?.Trim(), "https://bitmovin-a.akamaihd.net/content/sintel/hls/playlist.m3u8", StringComparison.OrdinalIgnoreCase))
            {
                stream.Url = "https://commons.wikimedia.org/wiki/Special:Redirect/file/Sintel_movie_4K.webm";
                stream.Provider = "Blender Foundation · Wikimedia Commons";
                stream.ProviderPageUrl = "https://commons.wikimedia.org/wiki/File:Sintel_movie_4K.webm";
                stream.SourceType = "WEBM · 4K · CC BY 3.0";
                stream.Notes = "Película abierta de Blender Foundation. Copia de Wikimedia Commons bajo CC BY 3.0.";
            }
        }

        // If nothing is left, the defaults are restored. The old selection cannot exist among
        // them, so it is dropped.
        if (settings.Streams.Count == 0) { settings.Streams = new AppSettings().Streams.Select(x => x.Clone()).ToList(); selectedId = null; }
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            int preserved = settings.Streams.FindIndex(x => string.Equals(x.Id, selectedId, StringComparison.OrdinalIgnoreCase));
            if (preserved >= 0) settings.LastStreamIndex = preserved; else selectedId = null;
        }
        if (string.IsNullOrWhiteSpace(selectedId))
        {
            // Unlike Normalize's fixed-stream fallback, this lookup does not require the aurora
            // entry to be enabled.
            int auroraIndex = settings.Streams.FindIndex(x => x.Url?.Contains("Alaskan_Aurora_Time_Lapse_(SVS15077).webm", StringComparison.OrdinalIgnoreCase) ?? false);
            settings.LastStreamIndex = auroraIndex >= 0 ? auroraIndex : 0;
        }
        settings.SettingsSchemaVersion = 200;
    }
    private static void MigrateTo210(AppSettings settings)
    {
        var defaults = new AppSettings().Streams;
        var collections = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Iconos del mundo", "Naturaleza · mar y paisajes" };
        foreach (var source in defaults.Where(x => collections.Contains(x.Collection)))
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), source.Url?.Trim(), StringComparison.OrdinalIgnoreCase)))
                settings.Streams.Add(source.Clone());
        settings.SettingsSchemaVersion = 210;
    }
    private static void MigrateTo220(AppSettings settings)
    {
        var defaults = new AppSettings().Streams;
        foreach (var source in defaults.Where(x => string.Equals(x.Collection, "España · lugares espectaculares", StringComparison.OrdinalIgnoreCase)))
            if (!settings.Streams.Any(x => string.Equals(x.Url?.Trim(), source.Url?.Trim(), StringComparison.OrdinalIgnoreCase)))
                settings.Streams.Add(source.Clone());
        settings.SettingsSchemaVersion = 220;
    }
    private static void MigrateTo230(AppSettings settings)
    {
        // Fixed stream becomes opt-in; preselect a target stream for when it is enabled.
        settings.FixedStreamEnabled = false;
        // Same preference as Normalize uses: the enabled aurora entry first, then the first
        // enabled stream, then an empty ID.
        int fallback = settings.Streams.FindIndex(x => x.Enabled && (x.Url?.Contains("Alaskan_Aurora_Time_Lapse_(SVS15077).webm", StringComparison.OrdinalIgnoreCase) ?? false));
        if (fallback < 0) fallback = settings.Streams.FindIndex(x => x.Enabled);
        settings.FixedStreamId = fallback >= 0 ? settings.Streams[fallback].Id : "";
        settings.SettingsSchemaVersion = 230;
    }

    private static void MigrateTo231(AppSettings settings)
    {
        // Set unconditionally for every configuration migrated past this version.
        settings.ShowMiniController = false;
        settings.SettingsSchemaVersion = 231;
    }

    /// <summary>
    /// True only for a list of one to three streams in which every URL, trimmed and compared
    /// case-insensitively, is one of the legacy test URLs. An empty list or any other URL returns
    /// false.
    /// </summary>
    private static bool LooksLikeUntouchedLegacyCatalog(List<StreamSource> streams)
    {
        if (streams.Count == 0 || streams.Count > 3) return false;
        var legacy = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "https://test-streams.mux.dev/x36xhzz/x36xhzz.m3u8",
            "https://devstreaming-cdn.apple.com/videos/streaming/examples/img_bipbop_adv_example_ts/master.m3u8",
            "https://cph-p2p-msl.akamaized.net/hls/live/2000341/test/master.m3u8"
        };
        return streams.All(s => !string.IsNullOrWhiteSpace(s.Url) && legacy.Contains(s.Url.Trim()));
    }

    /// <summary>
    /// Does nothing unless the URL is absolute and carries userinfo. A URL without a user part
    /// keeps its current credentials.
    /// </summary>
    private static void ExtractEmbeddedCredentials(StreamSource stream)
    {
        if (string.IsNullOrWhiteSpace(stream.Url) || !Uri.TryCreate(stream.Url, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.UserInfo)) return;
        try
        {
            // The split is at the first colon only, so a secret may itself contain colons:
            // "user:a:b" gives the secret "a:b".
            var parts = uri.UserInfo.Split(':', 2);
            var username = Uri.UnescapeDataString(parts[0]);
            var secret = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
            // The URL is rebuilt without userinfo, so the stored URL no longer holds the name or
            // the secret.
            stream.Url = new UriBuilder(uri) { UserName = "", Password = "" }.Uri.ToString();
            stream.AuthenticationMode = StreamAuthenticationMode.UserPassword;
            stream.Username = username;
            // An empty secret leaves ProtectedPassword as it was. Only a non-empty secret is
            // passed to CredentialService.Protect.
            if (!string.IsNullOrEmpty(secret)) stream.ProtectedPassword = CredentialService.Protect(secret);
            secret = string.Empty;
        }
        catch { /* Keep playback usable if a site uses a non-standard userinfo segment. */ }
    }

    private static void NormalizeStream(StreamSource stream)
    {
        // Blank names become "Stream", and null ID and URL become empty strings. The ID repair
        // itself happens in Normalize.
        stream.Id = stream.Id?.Trim() ?? ""; stream.Name = string.IsNullOrWhiteSpace(stream.Name) ? "Stream" : stream.Name.Trim(); stream.Url = stream.Url?.Trim() ?? "";
        // This must come after the URL is trimmed and before the AuthenticationMode check below.
        // It sets AuthenticationMode to UserPassword, so the extracted username is not wiped there. For example,
        // "user:p%40ss" gives Username "user" and the secret "p@ss".
        ExtractEmbeddedCredentials(stream);
        // Blank Group becomes "General" and blank SourceType becomes "Auto". The other text fields
        // are only trimmed, with null becoming an empty string.
        stream.Group = string.IsNullOrWhiteSpace(stream.Group) ? "General" : stream.Group.Trim(); stream.Collection = stream.Collection?.Trim() ?? "";
        stream.SourceType = string.IsNullOrWhiteSpace(stream.SourceType) ? "Auto" : stream.SourceType.Trim(); stream.ExpectedResolution = stream.ExpectedResolution?.Trim() ?? "";
        stream.Notes = stream.Notes?.Trim() ?? ""; stream.HttpReferrer = stream.HttpReferrer?.Trim() ?? ""; stream.Country = stream.Country?.Trim() ?? ""; stream.Region = stream.Region?.Trim() ?? "";
        stream.Category = stream.Category?.Trim() ?? ""; stream.Provider = stream.Provider?.Trim() ?? ""; stream.ProviderPageUrl = stream.ProviderPageUrl?.Trim() ?? ""; stream.Username = stream.Username?.Trim() ?? "";
        // With no authentication, any username or protected password is cleared, so stray
        // credentials never remain on an open stream.
        if (stream.AuthenticationMode == StreamAuthenticationMode.None) { stream.Username = ""; stream.ProtectedPassword = ""; }
        // Keeps the duration between 10 seconds and one day; for example, 0 becomes 10.
        stream.DurationSeconds = Math.Clamp(stream.DurationSeconds, 10, 86400);
        // Zero or below becomes 1.0. Other values are clamped, so 3 becomes 2.0 and 0.05 becomes
        // 0.1.
        stream.PlaybackRate = Math.Clamp(stream.PlaybackRate <= 0 ? 1.0 : stream.PlaybackRate, 0.1, 2.0);
        // Values of zero or below are left as they are. Positive values are held between 300 and
        // 10000, so 100 becomes 300.
        if (stream.NetworkCachingMsOverride > 0) stream.NetworkCachingMsOverride = Math.Clamp(stream.NetworkCachingMsOverride, 300, 10000);
    }
}
