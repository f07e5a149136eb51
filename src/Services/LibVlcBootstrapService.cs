/*
 * Finds the bundled native LibVLC libraries and initializes LibVLCSharp from the first directory
 * that works, returning that directory. Candidates come first from a fixed list of known layouts
 * and then from a recursive search for libvlc.dll under the application directory, with duplicates
 * removed and other-architecture folders skipped. For each candidate holding both libvlc.dll and
 * libvlccore.dll, it sets VLC_PLUGIN_PATH, prepends the folder to the process PATH and calls
 * Core.Initialize. Each failure is recorded, and if no candidate succeeds a DllNotFoundException
 * lists every path checked plus up to eight failure reasons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LibVLCSharp.Shared;

namespace DesktopStream.Services;

internal static class LibVlcBootstrapService
{
    public static string Initialize()
    {
        string baseDirectory = Path.GetFullPath(AppContext.BaseDirectory);
        List<string> candidates = [.. BuildCandidates(baseDirectory)];
        List<string> failures = [];

        foreach (string candidate in candidates)
        {
            string libVlc = Path.Combine(candidate, "libvlc.dll");
            string libVlcCore = Path.Combine(candidate, "libvlccore.dll");
            // Both libraries are required; a folder with only one of them counts as incomplete and
            // is never passed to Core.Initialize.
            if (!File.Exists(libVlc) || !File.Exists(libVlcCore))
            {
                failures.Add("Incompleta: " + candidate);
                continue;
            }

            try
            {
                string? plugins = ResolvePluginsDirectory(candidate, baseDirectory);
                if (!string.IsNullOrWhiteSpace(plugins))
                {
                    // The plugin path is set before initialization so it is already in the process
                    // environment when the native library loads; it affects this process only.
                    Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", plugins, EnvironmentVariableTarget.Process);
                    LoggingService.Info("LibVLC plugins: " + plugins);
                }
                else
                {
                    LoggingService.Warn("LibVLC: no se localizó carpeta plugins junto a " + candidate + ".");
                }

                // Putting the folder first on PATH lets Windows resolve libvlccore.dll and other
                // dependencies from the same directory as libvlc.dll.
                PrependProcessPath(candidate);
                // If this throws, the variables set above stay; the next candidate overwrites
                // VLC_PLUGIN_PATH and prepends its own folder ahead of this one.
                Core.Initialize(candidate);
                LoggingService.Info("LibVLC nativo inicializado desde: " + candidate);
                return candidate;
            }
            catch (Exception ex)
            {
                failures.Add($"Error en {candidate}: {ex.GetType().Name}: {ex.Message}");
                LoggingService.Warn("No se pudo inicializar LibVLC desde '" + candidate + "': " + ex.Message);
            }
        }

        string checkedPaths = string.Join(Environment.NewLine, candidates.Select(x => " • " + x));
        // Failure details are capped at eight entries, while every checked path is listed.
        string failureText = failures.Count == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine + string.Join(Environment.NewLine, failures.Take(8));
        throw new DllNotFoundException(
            "No se pudieron cargar las librerías nativas de LibVLC incluidas con Desktop Stream." + Environment.NewLine + Environment.NewLine +
            "La instalación parece incompleta o las librerías quedaron en una ubicación no válida." + Environment.NewLine +
            "Reinstala Desktop Stream con el instalador completo. No es necesario instalar VLC por separado." + Environment.NewLine + Environment.NewLine +
            "Rutas comprobadas:" + Environment.NewLine + checkedPaths + failureText);
    }

    /// <summary>
    /// For a base of C:\App, the order is C:\App\libvlc\win-x64, C:\App\libvlc,
    /// C:\App\runtimes\win-x64\native, C:\App, then any other folders that contain libvlc.dll;
    /// Normalize strips trailing separators so "C:\App\" and "C:\App" count as one entry.
    /// </summary>
    private static IEnumerable<string> BuildCandidates(string baseDirectory)
    {
        string[] preferred =
        [
            Path.Combine(baseDirectory, "libvlc", "win-x64"),
            Path.Combine(baseDirectory, "libvlc"),
            Path.Combine(baseDirectory, "runtimes", "win-x64", "native"),
            baseDirectory
        ];

        List<string> result = [];
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string value in preferred)
        {
            string normalized = Normalize(value);
            if (seen.Add(normalized))
            {
                result.Add(normalized);
            }
        }

        try
        {
            // If the recursive scan fails, for example on an unreadable folder, the warning is
            // logged and the fixed candidates are still returned.
            foreach (string dll in Directory.EnumerateFiles(baseDirectory, "libvlc.dll", SearchOption.AllDirectories))
            {
                if (IsForeignArchitecturePath(dll))
                {
                    continue;
                }

                string? directory = Path.GetDirectoryName(dll);
                string normalized = Normalize(directory ?? baseDirectory);
                if (seen.Add(normalized))
                {
                    result.Add(normalized);
                }
            }
        }
        catch (Exception ex)
        {
            LoggingService.Warn("No se pudo explorar la instalación buscando LibVLC: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Returns the first existing folder in the fixed list, otherwise the first plugins folder
    /// found anywhere under the base that is not in another architecture's folder, otherwise null,
    /// including when that search throws.
    /// </summary>
    private static string? ResolvePluginsDirectory(string libDirectory, string baseDirectory)
    {
        string[] preferred =
        [
            Path.Combine(libDirectory, "plugins"),
            Path.Combine(baseDirectory, "libvlc", "win-x64", "plugins"),
            Path.Combine(baseDirectory, "libvlc", "plugins"),
            Path.Combine(baseDirectory, "runtimes", "win-x64", "native", "plugins"),
            Path.Combine(baseDirectory, "plugins")
        ];

        // Distinct removes exact repeats only, such as when libDirectory is base\libvlc\win-x64
        // and the first two entries coincide.
        foreach (string candidate in preferred.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (Directory.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        try
        {
            return Directory.EnumerateDirectories(baseDirectory, "plugins", SearchOption.AllDirectories)
                .Where(x => !IsForeignArchitecturePath(x))
                .Select(Path.GetFullPath)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Matches whole folder segments after turning backslashes into slashes, so
    /// C:\App\runtimes\win-x86\native\libvlc.dll is skipped while win-x64 paths pass; "/x86/" alone
    /// would not catch "/win-x86/", hence separate checks.
    /// </summary>
    private static bool IsForeignArchitecturePath(string path)
    {
        string normalized = path.Replace('\\', '/');
        return normalized.Contains("/win-arm64/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/win-x86/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/arm64/", StringComparison.OrdinalIgnoreCase)
            || normalized.Contains("/x86/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Skips the change when an existing PATH entry normalizes to the same folder, compared
    /// case-insensitively; an empty PATH becomes just the folder.
    /// </summary>
    private static void PrependProcessPath(string directory)
    {
        string current = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Process) ?? string.Empty;
        string[] parts = current.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Any(x => string.Equals(Normalize(x), Normalize(directory), StringComparison.OrdinalIgnoreCase)))
        {
            return;
        }

        Environment.SetEnvironmentVariable("PATH", string.IsNullOrWhiteSpace(current)
            ? directory
            : directory + ";" + current, EnvironmentVariableTarget.Process);
    }

    /// <summary>
    /// When GetFullPath rejects the path, for example for invalid characters, only the trailing
    /// separators are trimmed.
    /// </summary>
    private static string Normalize(string path)
    {
        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }
}
