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
    SecondaryOnly
}

/// <summary>
/// Links a monitor, by device name, to a StreamSource Id; an Id with no matching source is not
/// checked here.
/// </summary>
public sealed class MonitorAssignment
{
    public string DeviceName { get; set; } = "";
    public string StreamId { get; set; } = "";

    public MonitorAssignment Clone()
    {
        return new MonitorAssignment
        {
            DeviceName = DeviceName,
            StreamId = StreamId
        };
    }
}
