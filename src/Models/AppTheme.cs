/*
 * Visual themes to choose from; AppSettings defaults to LightProfessional.
 */
namespace DesktopStream.Models;

public enum AppTheme
{
    LightProfessional,
    LightWarm,
    PalentinoLight,
    DarkTechnical,
    Graphite,
    LightHighContrast,
    NeonNoir
}
