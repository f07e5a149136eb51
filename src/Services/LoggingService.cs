/*
 * Appends timestamped lines to a per-day UTF-8 log file under the local application data folder,
 * with one lock serialising writers. Before each append, it deletes log files last written more
 * than 14 days ago. When today's file has reached the size limit, it moves that file into numbered
 * archives first. Every I/O failure is caught, so a failure to log does not reach callers.
 */
using System;
using System.IO;
using System.Text;

namespace DesktopStream.Services;

public static class LoggingService
{
    private static readonly object Sync = new();
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DesktopStream", "Logs");

    /// <summary>
    /// Uses the local date, so writes after midnight go to a new file.
    /// </summary>
    public static string CurrentLogPath => Path.Combine(DirectoryPath, $"DesktopStream-{DateTime.Now:yyyy-MM-dd}.log");
    public static string LogDirectory => DirectoryPath;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex == null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}");

    private static void Write(string level, string message)
    {
        try
        {
            lock (Sync)
            {
                Directory.CreateDirectory(DirectoryPath);
                // Cleanup and rotation run before every append, inside the lock, so no other writer can
                // touch the files while they are renamed.
                DeleteExpiredLogs();
                RotateBySizeIfNeeded();
                File.AppendAllText(CurrentLogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}", Encoding.UTF8);
            }
        }
        catch { }
    }

    /// <summary>
    /// 4 MiB, which is 4,194,304 bytes.
    /// </summary>
    private const long MaxLogBytes = 4L * 1024 * 1024;
    private const int MaxArchivesPerDay = 4;

    private static void RotateBySizeIfNeeded()
    {
        try
        {
            var current = CurrentLogPath;
            if (!File.Exists(current) || new FileInfo(current).Length < MaxLogBytes) return;
            var baseName = Path.GetFileNameWithoutExtension(current);
            // Example: .4 is deleted, .3 becomes .4, .2 becomes .3, .1 becomes .2, and then the
            // current file becomes .1. This keeps at most four archives per day.
            for (var i = MaxArchivesPerDay; i >= 1; i--)
            {
                var from = Path.Combine(DirectoryPath, $"{baseName}.{i}.log");
                var to = Path.Combine(DirectoryPath, $"{baseName}.{i + 1}.log");
                if (i == MaxArchivesPerDay) { if (File.Exists(from)) File.Delete(from); continue; }
                if (File.Exists(from)) File.Move(from, to, true);
            }
            File.Move(current, Path.Combine(DirectoryPath, baseName + ".1.log"), true);
        }
        catch { }
    }

    private static void DeleteExpiredLogs()
    {
        try
        {
            // The pattern also matches numbered archives, so each archive expires by its own write
            // time.
            foreach (var file in Directory.EnumerateFiles(DirectoryPath, "DesktopStream-*.log"))
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-14))
                    File.Delete(file);
        }
        catch { }
    }
}
