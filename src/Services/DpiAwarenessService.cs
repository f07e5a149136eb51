using System.Runtime.InteropServices;

namespace DesktopStream.Services;

/// <summary>
/// Makes the process per-monitor-v2 DPI aware before any window exists, so that Windows Forms'
/// Screen bounds, and the surfaces placed on them, are in physical pixels.
/// </summary>
public static class DpiAwarenessService
{
    private static readonly IntPtr PerMonitorAwareV2 = new(-4);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    public static void EnsurePerMonitorV2()
    {
        // Fails when the manifest or an earlier call already set the awareness, or on Windows
        // before 10 1703; playback still works then, only bounds may be scaled.
        try { SetProcessDpiAwarenessContext(PerMonitorAwareV2); }
        catch (Exception ex) { LoggingService.Warn("No se pudo activar DPI por monitor: " + ex.Message); }
    }
}
