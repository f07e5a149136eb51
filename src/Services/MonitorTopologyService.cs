/*
 * Reads the current screens through Windows Forms and orders them primary first, then left to
 * right and top to bottom. Display names are numbered in that order.
 */
using DesktopStream.Models;
using System.Drawing;
using System.Windows.Forms;

namespace DesktopStream.Services;

public static class MonitorTopologyService
{
    public static IReadOnlyList<MonitorDescriptor> GetMonitors()
        => Screen.AllScreens
            .OrderByDescending(s => s.Primary)
            .ThenBy(s => s.Bounds.Left)
            .ThenBy(s => s.Bounds.Top)
            .Select((screen, index) => new MonitorDescriptor(
                screen.DeviceName,
                $"Monitor {index + 1}",
                screen.Bounds,
                screen.Primary))
            .ToList();

    public static Rectangle GetVirtualBounds() => SystemInformation.VirtualScreen;

    /// <summary>
    /// Changes whenever any monitor's device name, bounds or primary flag changes, so comparing two
    /// signatures detects a layout change.
    /// </summary>
    public static string GetTopologySignature()
    {
        return string.Join("|", GetMonitors().Select(m => $"{m.DeviceName}:{m.Bounds.Left},{m.Bounds.Top},{m.Bounds.Width},{m.Bounds.Height}:{m.Primary}"));
    }
}
