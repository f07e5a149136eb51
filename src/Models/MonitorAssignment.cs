namespace DesktopStream.Models;

/// <summary>
/// How streams are laid out across monitors.
/// </summary>
public enum DisplayLayoutMode
{
    SpanAll,
    MirrorAll,
    Independent,
    PrimaryOnly,
    DualMirror,
    DualIndependent,
    SecondaryOnly,
    Auto
}

/// <summary>
/// Links a monitor, by device name, to a StreamSource Id; an Id with no matching source is not
/// checked here.
/// </summary>
public sealed class MonitorAssignment
{
    public string DeviceName { get; set; } = "";
    public string StreamId { get; set; } = "";
    /// <summary>
    /// True plays the global stream on this monitor and leaves StreamId unused.
    /// </summary>
    public bool FollowGlobal { get; set; } = true;

    public MonitorAssignment Clone()
    {
        return new MonitorAssignment
        {
            DeviceName = DeviceName,
            StreamId = StreamId,
            FollowGlobal = FollowGlobal
        };
    }
}
