using System.IO;
using System.IO.Compression;
using System.Text.Json;
using DesktopStream.Models;

namespace DesktopStream.Services;

public static class PortableBackupService
{
    /// <summary>
    /// Used for both export and import; case-insensitive property names let settings.json load
    /// regardless of casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    private const string SettingsEntryName = "settings.json";
    private const string ManifestEntryName = "manifest.json";

    /// <summary>
    /// Works on a clone, so the caller's settings keep their original URLs. The archive is written
    /// to a .tmp path and moved over zipPath only after it is closed.
    /// </summary>
    public static void Export(string zipPath, AppSettings settings, bool includeLocalMedia)
    {
        var exported = settings.Clone();
        exported.Streams = exported.Streams
            .Select(x => x.CloneWithoutCredentials())
            .ToList();

        // Maps an absolute source path to its entry name, ignoring case, so streams sharing one
        // file share one entry, named after the first stream's Id.
        var mediaEntries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (includeLocalMedia)
        {
            foreach (var source in exported.Streams)
            {
                // Sources whose URL is not a local path, or whose file is missing, keep their
                // original URL.
                if (!TryGetLocalPath(source.Url, out var absolutePath) || !File.Exists(absolutePath))
                    continue;

                if (!mediaEntries.TryGetValue(absolutePath, out var entryName))
                {
                    var extension = Path.GetExtension(absolutePath);
                    entryName = $"media/{source.Id}{extension}";
                    mediaEntries[absolutePath] = entryName;
                }

                source.Url = "package://" + entryName.Replace('\\', '/');
            }

            // Ambient audio is bundled only when it is enabled; if a stream already bundled the
            // same file, that stream's entry is reused.
            if (exported.AmbientAudioEnabled
                && TryGetLocalPath(exported.AmbientAudioUrl, out var ambientPath)
                && File.Exists(ambientPath))
            {
                if (!mediaEntries.TryGetValue(ambientPath, out var entryName))
                {
                    var extension = Path.GetExtension(ambientPath);
                    entryName = $"media/ambient-audio{extension}";
                    mediaEntries[ambientPath] = entryName;
                }

                exported.AmbientAudioUrl = "package://" + entryName;
            }
        }

        // A leftover temp file is deleted first because ZipArchiveMode.Create cannot open an
        // existing file.
        var tempZipPath = zipPath + ".tmp";
        if (File.Exists(tempZipPath))
            File.Delete(tempZipPath);

        using (var archive = ZipFile.Open(tempZipPath, ZipArchiveMode.Create))
        {
            WriteText(archive, SettingsEntryName, JsonSerializer.Serialize(exported, JsonOptions));
            // The manifest is informational; Import never reads it.
            WriteText(archive, ManifestEntryName, JsonSerializer.Serialize(new
            {
                Application = "Desktop Stream",
                Version = AppInfoService.Version,
                CreatedAt = DateTimeOffset.UtcNow,
                IncludesLocalMedia = includeLocalMedia,
                MediaFileCount = mediaEntries.Count,
                IncludesCredentials = false
            }, JsonOptions));

            foreach (var media in mediaEntries)
            {
                // Each media file is streamed into its entry rather than loaded whole into memory.
                var entry = archive.CreateEntry(media.Value, CompressionLevel.Fastest);
                using var source = File.OpenRead(media.Key);
                using var target = entry.Open();
                source.CopyTo(target);
            }
        }

        File.Move(tempZipPath, zipPath, overwrite: true);
    }

    /// <summary>
    /// Throws InvalidDataException when settings.json is missing or deserializes to null. Media is
    /// extracted under destinationRoot/ImportedMedia/&lt;local timestamp&gt;, and that folder is
    /// created only when an entry is actually extracted.
    /// </summary>
    public static AppSettings Import(string zipPath, string destinationRoot)
    {
        Directory.CreateDirectory(destinationRoot);

        AppSettings settings;
        var importFolder = Path.Combine(destinationRoot, "ImportedMedia", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var restored = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        using (var archive = ZipFile.OpenRead(zipPath))
        {
            var settingsEntry = archive.GetEntry(SettingsEntryName)
                            ?? throw new InvalidDataException("El paquete no contiene settings.json.");
            using (var reader = new StreamReader(settingsEntry.Open()))
            {
                settings = JsonSerializer.Deserialize<AppSettings>(reader.ReadToEnd(), JsonOptions)
                           ?? throw new InvalidDataException("settings.json no es válido.");
            }

            // Streams may be null in the JSON, so URLs are restored before the list is defaulted
            // to empty.
            foreach (var source in settings.Streams ?? [])
                source.Url = RestorePackageUrl(archive, source.Url, importFolder, restored);

            settings.AmbientAudioUrl = RestorePackageUrl(archive, settings.AmbientAudioUrl, importFolder, restored);
            settings.Streams ??= [];
            // Credential fields are cleared on import regardless of what the package holds.
            foreach (var source in settings.Streams)
            {
                source.AuthenticationMode = StreamAuthenticationMode.None;
                source.Username = "";
                source.ProtectedPassword = "";
            }
        }

        return settings;
    }

    private static string RestorePackageUrl(
        ZipArchive archive,
        string value,
        string importFolder,
        Dictionary<string, string> restored)
    {
        value ??= "";
        if (!value.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
            return value;

        var entryName = value["package://".Length..].Replace('\\', '/');
        if (restored.TryGetValue(entryName, out var alreadyRestored))
            return alreadyRestored;

        var entry = archive.GetEntry(entryName);
        if (entry == null)
            return "";

        Directory.CreateDirectory(importFolder);
        var fileName = Path.GetFileName(entryName);
        var targetPath = Path.Combine(importFolder, fileName);
        var baseName = Path.GetFileNameWithoutExtension(targetPath);
        var extension = Path.GetExtension(targetPath);
        var counter = 2;
        // Avoids name clashes: if a.mp4 already exists, it tries a-2.mp4, then a-3.mp4, and so on.
        while (File.Exists(targetPath))
            targetPath = Path.Combine(importFolder, $"{baseName}-{counter++}{extension}");

        entry.ExtractToFile(targetPath);
        // Stored as a file URI, which TryGetLocalPath accepts on a later export.
        var uri = new Uri(targetPath).AbsoluteUri;
        restored[entryName] = uri;
        return uri;
    }

    private static void WriteText(ZipArchive archive, string name, string text)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var writer = new StreamWriter(entry.Open());
        writer.Write(text);
    }

    /// <summary>
    /// Accepts absolute file URIs and rooted paths; relative paths and other schemes return false
    /// with path set to "".
    /// </summary>
    private static bool TryGetLocalPath(string value, out string path)
    {
        path = "";
        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            path = uri.LocalPath;
            return true;
        }

        if (Path.IsPathRooted(value))
        {
            path = value;
            return true;
        }

        return false;
    }
}
