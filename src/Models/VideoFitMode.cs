/*
 * Two ways of fitting video to the screen; AppSettings defaults to Contain.
 */
namespace DesktopStream.Models;

public enum VideoFitMode
{
    Contain,
    Cover
}
