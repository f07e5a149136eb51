/*
 * Outcome of a stream probe, settable only at initialization: success, elapsed milliseconds,
 * message, resolution and authentication text.
 */
namespace DesktopStream.Models;

public sealed class StreamProbeResult
{
    public bool Success { get; init; }
    public int ElapsedMs { get; init; }
    public string Message { get; init; } = "";
    public string Resolution { get; init; } = "";
    public string Authentication { get; init; } = "";
}
