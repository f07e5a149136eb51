/*
 * Detects whether the previous run ended cleanly by using a marker file under local application
 * data. MarkRunning writes the marker at startup, MarkCleanExit deletes it on exit, and
 * PreviousRunWasUnclean reports whether it is still present. The check must happen before
 * MarkRunning, or it will report the current run's marker.
 */
using System;
using System.IO;

namespace DesktopStream.Services;

public static class RuntimeSafetyService
{
    private static readonly string DirectoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DesktopStream");
    private static readonly string RunningMarkerPath = Path.Combine(DirectoryPath, "last-run.running");

    public static bool PreviousRunWasUnclean()
    {
        try
        {
            return File.Exists(RunningMarkerPath);
        }
        catch
        {
            // Any exception is treated as a clean previous run.
            return false;
        }
    }

    public static void MarkRunning()
    {
        try
        {
            Directory.CreateDirectory(DirectoryPath);
            // The file holds the version and an ISO 8601 timestamp, but this class only ever
            // checks whether the file exists.
            File.WriteAllText(RunningMarkerPath, $"Desktop Stream {AppInfoService.Version}{Environment.NewLine}{DateTimeOffset.Now:O}");
        }
        catch
        {
            // A failed marker must not prevent startup.
        }
    }

    public static void MarkCleanExit()
    {
        try
        {
            if (File.Exists(RunningMarkerPath))
            {
                File.Delete(RunningMarkerPath);
            }
        }
        catch
        {
            // Keep shutdown quiet; startup can still recover on the next run if the file remains.
        }
    }
}
