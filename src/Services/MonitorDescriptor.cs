/*
 * Describes one screen by device name, display label, pixel bounds and primary flag, plus
 * ready-made display text.
 */
using System.Drawing;

namespace DesktopStream.Services;

public sealed record MonitorDescriptor(string DeviceName, string DisplayName, Rectangle Bounds, bool Primary)
{
    public string ResolutionText => $"{Bounds.Width} × {Bounds.Height}";

    public string PositionText => $"X={Bounds.Left}, Y={Bounds.Top}";
}
