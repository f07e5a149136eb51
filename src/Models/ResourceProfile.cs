/*
 * Resource-use profiles from Quality to Eco; AppSettings defaults to Balanced.
 */
namespace DesktopStream.Models;

public enum ResourceProfile
{
    Quality,
    Balanced,
    Eco
}
