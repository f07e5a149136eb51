/*
 * Switches the application's colors at runtime. It picks a 19-color palette for the requested
 * AppTheme and writes each color into a named SolidColorBrush in the application resources. Apply
 * chooses the palette and pushes each entry through SetBrush, and Parse turns each hex string into
 * a WPF Color. Because it touches Application resources and brushes, it is meant to run on the
 * thread that owns the application.
 */
using System.Windows;
using System.Windows.Media;
using DesktopStream.Models;

namespace DesktopStream.Services;

public static class ThemeService
{
    /// <summary>
    /// Any theme value without its own arm gets the last, default palette.
    /// </summary>
    public static void Apply(AppTheme theme)
    {
        // The arguments are positional and must follow the record's field order, Bg first and
        // Danger last. A value in the wrong position would silently color the wrong brush.
        var palette = theme switch
        {
            AppTheme.LightWarm => new Palette("#F7F4EF", "#FFFFFF", "#F3EFE9", "#EDE7DF", "#FFFFFF", "#26231F", "#746D64", "#DED7CD", "#7C5CFA", "#6847E5", "#EEE9FF", "#E9E3F7", "#EEE9FF", "#F2EEF9", "#FAF8F5", "#E9E2D8", "#27885A", "#A66A16", "#C84545"),
            AppTheme.PalentinoLight => new Palette("#F7F7FB", "#FFFFFF", "#F5F1FA", "#ECE5F5", "#FFFFFF", "#211C29", "#6F6878", "#DED7E8", "#6E3AA8", "#8E67BD", "#EFE6F7", "#E8DDF3", "#EFE6F7", "#F4EEF9", "#FBFAFD", "#E9E4EF", "#27885A", "#A66A16", "#C84545"),
            AppTheme.DarkTechnical => new Palette("#100E15", "#191620", "#221D2B", "#2C2538", "#15111C", "#F7F4FB", "#AAA2B6", "#3D3549", "#8B5CF6", "#BDA7FA", "#302641", "#372E46", "#302641", "#26202F", "#1C1724", "#2B2435", "#52C788", "#E8B85A", "#E87979"),
            AppTheme.Graphite => new Palette("#151719", "#1D2023", "#25292D", "#2E3338", "#191C1F", "#F4F6F8", "#ADB5BD", "#3A4148", "#7E6BF2", "#A99AF7", "#302D47", "#353A40", "#302D47", "#292D32", "#22262A", "#30363C", "#50B982", "#D9AD55", "#E07171"),
            AppTheme.LightHighContrast => new Palette("#EEF2F7", "#FFFFFF", "#F7F9FC", "#E7EDF5", "#FFFFFF", "#111827", "#475569", "#C7D2E0", "#5B3FD0", "#4B32B8", "#EAE6FF", "#E2E8F0", "#EAE6FF", "#F1F4F9", "#F8FAFC", "#DDE5EF", "#167A4E", "#956000", "#B42318"),
            AppTheme.NeonNoir => new Palette("#080B10", "#0E141D", "#131C28", "#182434", "#0A111A", "#F1F8FF", "#9CAFC2", "#2A3A4E", "#00BFEA", "#FF9A3D", "#0B2A36", "#173140", "#102B37", "#142330", "#0B121B", "#203140", "#32D296", "#FFB454", "#FF6577"),
            _ => new Palette("#F4F6FA", "#FFFFFF", "#F7F8FA", "#EEF1F5", "#FFFFFF", "#20242B", "#667085", "#DDE2E8", "#7657E6", "#6E52CF", "#EEEAFE", "#ECE9F7", "#EEEAFE", "#F5F3FC", "#FAFBFC", "#E9EDF2", "#25865B", "#A56A16", "#C64545")
        };

        // Each Palette field goes to one resource key. AccentSoft feeds Accent2Brush, so the field
        // and key names do not always match.
        SetBrush("BgBrush", palette.Bg);
        SetBrush("PanelBrush", palette.Panel);
        SetBrush("Panel2Brush", palette.Panel2);
        SetBrush("Panel3Brush", palette.Panel3);
        SetBrush("InputBrush", palette.Input);
        SetBrush("TextBrush", palette.Text);
        SetBrush("MutedBrush", palette.Muted);
        SetBrush("BorderBrush", palette.Border);
        SetBrush("AccentBrush", palette.Accent);
        SetBrush("Accent2Brush", palette.AccentSoft);
        SetBrush("AccentTintBrush", palette.AccentTint);
        SetBrush("ButtonHoverBrush", palette.ButtonHover);
        SetBrush("TabSelectedBrush", palette.TabSelected);
        SetBrush("TabHoverBrush", palette.TabHover);
        SetBrush("GridAltBrush", palette.GridAlt);
        SetBrush("GridLineBrush", palette.GridLine);
        SetBrush("SuccessBrush", palette.Success);
        SetBrush("WarningBrush", palette.Warning);
        SetBrush("DangerBrush", palette.Danger);
    }


    private static void SetBrush(string key, string hex)
    {
        // With no current Application there are no resources to update, so the call does nothing.
        var app = Application.Current;
        if (app is null)
        {
            return;
        }
        // An unfrozen brush is recolored in place, so every holder of that same instance sees the
        // change. A frozen brush cannot be changed, so a new brush is stored under the key
        // instead.
        if (app.Resources[key] is SolidColorBrush brush)
        {
            // Algunos recursos son estáticos/congelados y WPF impide mutarlos.
            // Reemplazarlos por pinceles vivos siempre cambia el tema al instante,
            // incluso si el brush anterior estaba bloqueado para edición.
            if (brush.IsFrozen)
            {
                app.Resources[key] = new SolidColorBrush(Parse(hex));
            }
            else
            {
                brush.Color = Parse(hex);
            }
        }
        else
        {
            // A missing key, or a key holding something other than a SolidColorBrush, gets a new
            // brush.
            app.Resources[key] = new SolidColorBrush(Parse(hex));
        }
    }

    /// <summary>
    /// ColorConverter parses strings such as #RRGGBB. An unparseable string throws, and Apply stops
    /// partway with the earlier brushes already changed.
    /// </summary>
    private static System.Windows.Media.Color Parse(string value) => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(value);

    /// <summary>
    /// Holds one color string per themed resource, in the order the palettes in Apply supply them.
    /// </summary>
    private sealed record Palette(string Bg, string Panel, string Panel2, string Panel3, string Input, string Text, string Muted, string Border, string Accent, string AccentSoft, string AccentTint, string ButtonHover, string TabSelected, string TabHover, string GridAlt, string GridLine, string Success, string Warning, string Danger);
}
