/*
 * Turns launch at sign-in on or off through a named value under the current user's Run registry
 * key.
 */
using Microsoft.Win32;

namespace DesktopStream.Services;

public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DesktopStream";

    public static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        // Counts as enabled only when the value exists and is a non-blank string.
        return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    public static void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                                ?? Registry.CurrentUser.CreateSubKey(RunKey, true);

        if (enabled)
        {
            string exe = Environment.ProcessPath ?? throw new InvalidOperationException("No se pudo determinar la ruta del ejecutable.");
            // The path is quoted so that spaces in it survive, and --autostart marks launches
            // started this way.
            key.SetValue(ValueName, $"\"{exe}\" --autostart", RegistryValueKind.String);
        }
        else
        {
            // A missing value raises no error, so disabling twice does no harm.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
