using DesktopStream.Models;

namespace DesktopStream.Services;

/// <summary>
/// The program's version and the legal files shipped beside the executable.
/// </summary>
public static class AppInfoService
{
    public static string Version { get; } = typeof(AppInfoService).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

    private static string LegalDirectory => Path.Combine(AppContext.BaseDirectory, "Legal");

    public static string ThirdPartyPath => Path.Combine(LegalDirectory, "THIRD-PARTY-NOTICES.txt");

    public static string ContentAttributionsPath => Path.Combine(LegalDirectory, "CONTENT-ATTRIBUTIONS.txt");

    /// <summary>
    /// One licence file per interface language; System resolves to the Windows language first.
    /// </summary>
    public static string GetLicensePath(AppLanguage language)
        => Path.Combine(LegalDirectory, $"LICENSE.{LocalizationService.LanguageCode(language)}.txt");

    public static string GetAttribution(AppLanguage language)
        => $"Desktop Stream {Version} · " + LocalizationService.T(language,
            "Software bajo licencia MIT; documentación y recursos gráficos originales bajo CC BY-SA 4.0. Usa LibVLCSharp y LibVLC (LGPL-2.1 o posterior). Vídeos incluidos: Wikimedia Commons, NASA y Blender Foundation (CC BY 3.0).");
}
