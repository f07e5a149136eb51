using System.Runtime.InteropServices;
using System.Text;

namespace DesktopStream;

/// <summary>
/// Hides any top-level window LibVLC opens in this process (a video output that lost its host
/// window), so no VLC window ever covers the desktop.
/// </summary>
public static class VlcPopupGuard
{
    private delegate void WinEventProc(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);

    private const uint EventObjectShow = 0x8002;
    // Out of context, so the callback runs on the thread that called Start, which pumps messages;
    // the UI thread's own windows are skipped.
    private const uint WinEventOutOfContextSkipOwnThread = 0x0001;

    // Held in a static field so the GC never collects the delegate the hook calls.
    private static readonly WinEventProc Callback = OnWinEvent;
    private static IntPtr _hook;

    public static void Start()
    {
        if (_hook == IntPtr.Zero)
            _hook = SetWinEventHook(EventObjectShow, EventObjectShow, IntPtr.Zero, Callback, (uint)Environment.ProcessId, 0, WinEventOutOfContextSkipOwnThread);
    }

    public static void Stop()
    {
        if (_hook == IntPtr.Zero) return;
        UnhookWinEvent(_hook);
        _hook = IntPtr.Zero;
    }

    private static void OnWinEvent(IntPtr hook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // Only whole windows at the top level: VLC's windows inside a surface are children and stay.
        if (idObject != 0 || hwnd == IntPtr.Zero || GetAncestor(hwnd, 1) != GetDesktopWindow()) return;
        var className = new StringBuilder(64);
        if (GetClassName(hwnd, className, className.Capacity) > 0 && className.ToString().StartsWith("VLC", StringComparison.Ordinal))
            ShowWindow(hwnd, 0);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventProc callback, uint processId, uint threadId, uint flags);

    [DllImport("user32.dll")]
    private static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDesktopWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(IntPtr hwnd, StringBuilder className, int maxCount);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);
}
