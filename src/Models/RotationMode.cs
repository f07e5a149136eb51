/*
 * Order for rotating streams; AppSettings defaults to Sequential.
 */
namespace DesktopStream.Models;

public enum RotationMode
{
    Sequential,
    Random
}
