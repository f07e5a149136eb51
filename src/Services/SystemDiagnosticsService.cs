/*
 * Builds a plain-text diagnostic report about the running process, the operating system, the
 * controller's live playback state and the saved settings, and returns it as one string. Sections
 * go into a single StringBuilder in a fixed order: header, system, playback, configuration,
 * monitors and local paths. Blank lines separate the sections. The process-memory and power probes
 * are each wrapped in their own try block, so a failure there drops only that line and the rest of
 * the report is still produced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using DesktopStream.Models;

namespace DesktopStream.Services;

public static class SystemDiagnosticsService
{
    /// <summary>
    /// Both arguments are dereferenced without checks, so they must be non-null.
    /// </summary>
    public static string BuildReport(AppController controller, AppSettings settings)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Desktop Stream {AppInfoService.Version}");
        sb.AppendLine($"Fecha: {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Modo seguro: {(controller.IsSafeMode ? "SÍ" : "No")}");
        sb.AppendLine();
        sb.AppendLine("SISTEMA");
        sb.AppendLine($"Windows/OS: {RuntimeInformation.OSDescription}");
        sb.AppendLine($"Arquitectura: proceso {RuntimeInformation.ProcessArchitecture} · SO {RuntimeInformation.OSArchitecture}");
        sb.AppendLine($"Runtime: {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"CPU lógicos: {Environment.ProcessorCount}");
        // If anything in this block throws, the whole RAM line is left out.
        try
        {
            // The Process object is disposable, so the using declaration releases it at the end of
            // the block.
            using var process = Process.GetCurrentProcess();
            // Refresh makes the memory and thread figures current instead of the values cached
            // when the object was created.
            process.Refresh();
            // Bytes are divided by 1024 twice and printed with no decimals, so 157286400 bytes
            // shows as 150 MB.
            sb.AppendLine($"RAM proceso: {process.WorkingSet64 / 1024d / 1024d:0} MB · privada={process.PrivateMemorySize64 / 1024d / 1024d:0} MB · hilos={process.Threads.Count}");
        }
        catch { }
        sb.AppendLine($"64 bits: proceso={Environment.Is64BitProcess} · SO={Environment.Is64BitOperatingSystem}");
        sb.AppendLine($"Red disponible: {NetworkInterface.GetIsNetworkAvailable()}");
        try
        {
            var power = SystemInformation.PowerStatus;
            // P0 treats the value as a fraction, so 0.85 prints as 85 percent in the culture's
            // format; a negative value prints n/d.
            sb.AppendLine($"Alimentación: {power.PowerLineStatus} · batería {(power.BatteryLifePercent >= 0 ? $"{power.BatteryLifePercent:P0}" : "n/d")}");
        }
        catch { }
        sb.AppendLine();
        sb.AppendLine("REPRODUCCIÓN");
        sb.AppendLine($"Estado: {controller.StatusText}");
        sb.AppendLine($"Detalle: {controller.DetailText}");
        sb.AppendLine($"Fuente actual: {controller.CurrentStreamName}");
        // The bounds check keeps an index of -1, or one past the end of Streams, from throwing; in
        // those cases the rate line is skipped.
        if (controller.CurrentStreamIndex >= 0 && controller.CurrentStreamIndex < settings.Streams.Count)
        {
            // The format 0.## drops trailing zeros, so a rate of 1.5 prints 1.5x and a rate of 1
            // prints 1x.
            sb.AppendLine($"Velocidad visual solicitada: {settings.Streams[controller.CurrentStreamIndex].PlaybackRate:0.##}x");
        }
        sb.AppendLine($"Resolución vídeo: {(string.IsNullOrWhiteSpace(controller.CurrentVideoResolution) ? "n/d" : controller.CurrentVideoResolution)}");
        sb.AppendLine($"Pantallas: {controller.DisplaySummary}");
        sb.AppendLine($"Integración escritorio: {controller.DesktopIntegrationSummary}");
        sb.AppendLine($"Automatización: {controller.AutomationSummary}");
        sb.AppendLine();
        sb.AppendLine("CONFIGURACIÓN");
        sb.AppendLine($"Perfil: {settings.ResourceProfile}");
        sb.AppendLine($"Opacidad fondo: {settings.WallpaperOpacityPercent}%");
        sb.AppendLine($"Calidad: {settings.PreferredVideoQuality}");
        sb.AppendLine($"Layout: {settings.DisplayLayoutMode}");
        sb.AppendLine($"Caché global: {settings.NetworkCachingMs} ms");
        sb.AppendLine($"Reconexión: {settings.AutoReconnect} · intentos={settings.MaxReconnectAttempts}");
        // Ids are matched ignoring case and the first match wins. If no stream matches, or the
        // matched stream has a null Name, the line shows n/d.
        var fixedName = settings.Streams.FirstOrDefault(x => string.Equals(x.Id, settings.FixedStreamId, StringComparison.OrdinalIgnoreCase))?.Name ?? "n/d";
        sb.AppendLine($"Fuente fija: {settings.FixedStreamEnabled} · {fixedName}");
        sb.AppendLine($"Minicontrolador flotante: {settings.ShowMiniController}");
        sb.AppendLine($"Watchdog congelación: {settings.RecoverStalledPlayback} · {settings.PlaybackStallTimeoutSeconds}s");
        // Streams is walked three times: once for the total, once for the enabled count and once
        // for the favorite count.
        sb.AppendLine($"Fuentes: {settings.Streams.Count} · activas={settings.Streams.Count(x => x.Enabled)} · favoritas={settings.Streams.Count(x => x.Favorite)}");
        sb.AppendLine($"Audio vídeo: {settings.AudioEnabled} · volumen={settings.Volume}%");
        sb.AppendLine($"Audio ambiental: {settings.AmbientAudioEnabled} · volumen={settings.AmbientAudioVolume}%");
        sb.AppendLine($"Programación diaria: {settings.DailyScheduleEnabled} · {settings.DailyScheduleStart}–{settings.DailyScheduleStop}");
        sb.AppendLine();
        sb.AppendLine("MONITORES");
        // Monitors are queried at the moment the report is built; an empty result leaves only the
        // section header.
        foreach (var monitor in MonitorTopologyService.GetMonitors())
        {
            sb.AppendLine($"- {monitor.DeviceName} · {monitor.ResolutionText} · {monitor.PositionText} · principal={monitor.Primary}");
        }
        sb.AppendLine();
        sb.AppendLine("RUTAS LOCALES");
        // The SettingsService instance is created only to read its path properties.
        var paths = new SettingsService();
        sb.AppendLine($"Datos: {paths.DirectoryPath}");
        sb.AppendLine($"Settings: {paths.SettingsPath}");
        sb.AppendLine($"Logs: {LoggingService.LogDirectory}");
        return sb.ToString();
    }
}
