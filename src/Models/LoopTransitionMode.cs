/*
 * Ways to restart a looping video; AppSettings defaults to SmoothLoop.
 */
namespace DesktopStream.Models;

public enum LoopTransitionMode
{
    FastRestart,
    SmoothLoop,
    UltraSmoothLoop
}
