/*
 * Player state kinds, plus an event record whose buffer, time and video-size fields default to
 * zero.
 */
namespace DesktopStream.Models;

public enum PlayerEventKind
{
    Opening,
    Buffering,
    Playing,
    Paused,
    Stopped,
    EndReached,
    Error,
    Progress,
    VideoInfo
}

public sealed record PlayerEvent(
    PlayerEventKind Kind,
    float BufferPercent = 0,
    long TimeMs = 0,
    uint VideoWidth = 0,
    uint VideoHeight = 0);
