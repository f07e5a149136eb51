/*
 * Translates Spanish interface text into the chosen language and sets the thread cultures to
 * match. A string is first looked up in a per-language JSON map, loaded once from the Localization
 * folder beside the executable. If that fails, pattern rules handle composed status strings.
 * Otherwise the Spanish source is returned and the miss is logged once. Window translation walks
 * the element tree and records each element's Spanish text the first time it is seen. It then
 * translates from that record, so a later language switch starts again from Spanish. Spanish is
 * the source language and passes through untouched.
 */
using DesktopStream.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace DesktopStream.Services;

public static class LocalizationService
{
    /// <summary>
    /// Keyed weakly on the element, so recorded text does not keep closed windows alive. An entry
    /// is created on the first visit and is not updated afterwards.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, OriginalState> Originals = new();
    /// <summary>
    /// Holds the loaded map for each language, including an empty map when the file could not be
    /// read, so a failing file is only tried once.
    /// </summary>
    private static readonly Dictionary<AppLanguage, Dictionary<string, string>> Cache = new();
    /// <summary>
    /// Holds the language code plus source text of each string already reported missing, so each
    /// gap is logged once. It is guarded by MissingLock.
    /// </summary>
    private static readonly HashSet<string> MissingLogged = new(StringComparer.Ordinal);
    private static readonly object MissingLock = new();
    /// <summary>
    /// Computed once from the installed UI culture. FromCultureCore never yields System, so
    /// resolving System always gives a concrete language.
    /// </summary>
    private static readonly AppLanguage DetectedSystemLanguage = DetectSystemLanguage();

    public static AppLanguage SystemLanguage => DetectedSystemLanguage;

    public static AppLanguage CurrentLanguage { get; private set; } = DetectedSystemLanguage;

    /// <summary>
    /// Resolves System first. It then sets both the defaults for new threads and the cultures of
    /// the calling thread, so Format and threads started later use the same language.
    /// </summary>
    public static void ApplyCulture(AppLanguage language)
    {
        var resolved = ResolveLanguage(language);
        CurrentLanguage = resolved;
        var culture = new CultureInfo(LanguageCode(resolved));
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
    }

    private static AppLanguage DetectSystemLanguage()
        => FromCultureCore(CultureInfo.InstalledUICulture);

    public static AppLanguage ResolveLanguage(AppLanguage language)
        => language == AppLanguage.System ? DetectedSystemLanguage : language;

    public static AppLanguage FromCulture(CultureInfo culture)
        => FromCultureCore(culture);

    /// <summary>
    /// Only the two-letter code counts, so every regional variant maps the same way. A null culture
    /// or an unlisted language falls back to English.
    /// </summary>
    private static AppLanguage FromCultureCore(CultureInfo? culture)
        => culture?.TwoLetterISOLanguageName.ToLowerInvariant() switch
        {
            "es" => AppLanguage.Spanish,
            "en" => AppLanguage.English,
            "fr" => AppLanguage.French,
            "de" => AppLanguage.German,
            "it" => AppLanguage.Italian,
            "pt" => AppLanguage.Portuguese,
            _ => AppLanguage.English
        };

    /// <summary>
    /// Spanish, and System when it resolves to Spanish, take the default "es".
    /// </summary>
    public static string LanguageCode(AppLanguage language)
        => ResolveLanguage(language) switch
        {
            AppLanguage.English => "en",
            AppLanguage.French => "fr",
            AppLanguage.German => "de",
            AppLanguage.Italian => "it",
            AppLanguage.Portuguese => "pt",
            _ => "es"
        };

    public static string T(string source)
        => T(CurrentLanguage, source);

    /// <summary>
    /// Spanish or empty input is returned as is. Otherwise an exact map entry wins, then the
    /// composed-string rules apply. If neither changes the text, the Spanish source is shown.
    /// Example: German with no entry for "Stream: Cam" goes to TranslateDynamic, which returns
    /// T("Stream") + ": Cam".
    /// </summary>
    public static string T(AppLanguage language, string source)
    {
        language = ResolveLanguage(language);
        if (string.IsNullOrEmpty(source) || language == AppLanguage.Spanish)
            return source;
        if (GetMap(language).TryGetValue(source, out var translated))
            return translated;
        var dynamicTranslated = TranslateDynamic(language, source);
        if (!string.Equals(dynamicTranslated, source, StringComparison.Ordinal))
            return dynamicTranslated;
        var key = LanguageCode(language) + "|" + source;
        lock (MissingLock)
        {
            if (MissingLogged.Add(key))
                LoggingService.Warn($"Traducción no encontrada [{LanguageCode(language)}]: {source}");
        }
        return source;
    }

    /// <summary>
    /// The untranslated format string is the lookup key, so translations must keep its
    /// placeholders. Arguments are filled in with the current culture after translating.
    /// </summary>
    public static string Format(string sourceFormat, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(sourceFormat), args);

    /// <summary>
    /// The protocol names for HTTP Basic and Digest stay untranslated; other modes and the password
    /// state are translated. Example: Digest with a stored password gives "HTTP Digest · " plus the
    /// translation of "guardada".
    /// </summary>
    public static string AuthenticationSummary(AppLanguage language, StreamSource stream)
    {
        if (!stream.UsesCredentials) return T(language, "Sin autenticación");
        var mode = stream.AuthenticationMode switch
        {
            StreamAuthenticationMode.HttpBasic => "HTTP Basic",
            StreamAuthenticationMode.HttpDigest => "HTTP Digest",
            _ => T(language, "Usuario / contraseña · Auto"),
        };
        var storage = stream.HasStoredPassword ? T(language, "guardada") : T(language, "sin contraseña");
        return mode + " · " + storage;
    }

    /// <summary>
    /// The culture is set before the tree walk. The visited set compares by reference, so each
    /// element is handled once even when it is reached both as an item and as a logical child.
    /// </summary>
    public static void ApplyToWindow(Window window, AppLanguage language)
    {
        ApplyCulture(language);
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        ApplyObject(window, language, visited);
    }

    private static void ApplyObject(DependencyObject obj, AppLanguage language, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(obj)) return;
        // The tag check returns before any children are visited, so the whole subtree of a
        // "NoTranslate" element is skipped.
        if (obj is FrameworkElement fe && string.Equals(fe.Tag as string, "NoTranslate", StringComparison.Ordinal)) return;
        // The first visit records the Spanish text and later calls reuse it. Translating an
        // English window into French therefore starts from Spanish, not from the English now
        // shown.
        var original = Originals.GetValue(obj, CaptureOriginal);
        if (obj is Window window && original.Title != null) window.Title = T(language, original.Title);
        if (obj is TextBlock text && original.Text != null) text.Text = T(language, original.Text);
        // Only content recorded as a string is replaced. Content that was an element keeps its
        // object and is reached through the logical children below.
        if (obj is ContentControl content && original.Content != null) content.Content = T(language, original.Content);
        if (obj is HeaderedContentControl headered && original.Header != null) headered.Header = T(language, original.Header);
        // MenuItem is a headered items control, not a HeaderedContentControl, so it needs its own
        // line.
        if (obj is MenuItem menuItem && original.Header != null) menuItem.Header = T(language, original.Header);
        if (obj is DataGridColumn column && original.Header != null) column.Header = T(language, original.Header);
        // A tooltip is replaced only if it was a plain string when first seen.
        if (original.ToolTip != null) ToolTipService.SetToolTip(obj, T(language, original.ToolTip));
        // Grid columns and context menus are visited explicitly here, in addition to the logical
        // children walked at the end.
        if (obj is DataGrid grid)
            foreach (var gridColumn in grid.Columns)
                ApplyObject(gridColumn, language, visited);
        if (obj is FrameworkElement frameworkElement && frameworkElement.ContextMenu is not null)
            ApplyObject(frameworkElement.ContextMenu, language, visited);
        // Items that are dependency objects are walked; data items of other types are left alone.
        if (obj is ItemsControl items)
            foreach (var item in items.Items)
                if (item is DependencyObject dependency) ApplyObject(dependency, language, visited);
        foreach (var child in LogicalTreeHelper.GetChildren(obj))
            if (child is DependencyObject dependencyChild) ApplyObject(dependencyChild, language, visited);
    }

    /// <summary>
    /// Only string values are recorded. Any other type leaves the field null, which ApplyObject
    /// reads as nothing to translate.
    /// </summary>
    private static OriginalState CaptureOriginal(DependencyObject obj)
    {
        var state = new OriginalState();
        if (obj is Window window) state.Title = window.Title;
        if (obj is TextBlock text) state.Text = text.Text;
        if (obj is ContentControl content && content.Content is string contentText) state.Content = contentText;
        if (obj is HeaderedContentControl headered && headered.Header is string headerText) state.Header = headerText;
        if (obj is MenuItem menuItem && menuItem.Header is string menuHeader) state.Header = menuHeader;
        if (obj is DataGridColumn column && column.Header is string columnHeader) state.Header = columnHeader;
        if (ToolTipService.GetToolTip(obj) is string toolTip) state.ToolTip = toolTip;
        return state;
    }

    /// <summary>
    /// A missing or malformed file is logged and cached as an empty map. After that, every lookup
    /// for that language falls through to the dynamic rules and the missing-text log.
    /// </summary>
    private static Dictionary<string, string> GetMap(AppLanguage language)
    {
        if (Cache.TryGetValue(language, out var existing)) return existing;
        var code = LanguageCode(language);
        var path = Path.Combine(AppContext.BaseDirectory, "Localization", $"strings.{code}.json");
        try
        {
            var json = File.ReadAllText(path);
            // A JSON null yields an empty map instead of a null cache entry.
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(StringComparer.Ordinal);
            Cache[language] = values;
            return values;
        }
        catch (Exception ex)
        {
            LoggingService.Warn($"No se pudo leer la traducción {path}: {ex.Message}");
            var empty = new Dictionary<string, string>(StringComparer.Ordinal);
            Cache[language] = empty;
            return empty;
        }
    }

    /// <summary>
    /// The rules run in a fixed order and the first match returns. A rule translates only its fixed
    /// words and copies variable parts, such as names, URLs and numbers, through unchanged.
    /// Returning the source unchanged tells T that no rule applied.
    /// </summary>
    private static string TranslateDynamic(AppLanguage language, string source)
    {
        const string versionPrefix = "Versión ";
        if (source.StartsWith(versionPrefix, StringComparison.Ordinal))
            return $"{T(language, "Versión")} {source.Substring(versionPrefix.Length)}";

        const string mainSuffix = " · principal";
        if (source.EndsWith(mainSuffix, StringComparison.Ordinal))
            return source[..^mainSuffix.Length] + " · " + T(language, "principal");

        const string streamPrefix = "Stream: ";
        if (source.StartsWith(streamPrefix, StringComparison.Ordinal))
            return $"{T(language, "Stream")}: {source[streamPrefix.Length..]}";

        const string testingPrefix = "Probando ";
        if (source.StartsWith(testingPrefix, StringComparison.Ordinal))
        {
            var url = source[testingPrefix.Length..];
            // These prefixes are fixed in code rather than read from the map. The URL after them
            // is copied as is.
            var prefix = language switch
            {
                AppLanguage.English => "Testing ",
                AppLanguage.French => "Test de ",
                AppLanguage.German => "Teste ",
                AppLanguage.Italian => "Test di ",
                AppLanguage.Portuguese => "A testar ",
                _ => "Probando "
            };
            return prefix + url;
        }

        const string startupDelayPrefix = "Inicio en ";
        if (source.StartsWith(startupDelayPrefix, StringComparison.Ordinal))
        {
            var value = source[startupDelayPrefix.Length..];
            // T returns early for Spanish, so the default arm returning the source only covers
            // languages not listed.
            return language switch
            {
                AppLanguage.English => "Starts in " + value,
                AppLanguage.French => "Démarrage dans " + value,
                AppLanguage.German => "Start in " + value,
                AppLanguage.Italian => "Avvio tra " + value,
                AppLanguage.Portuguese => "Arranque em " + value,
                _ => source
            };
        }

        // All three replacements are applied together, so a summary like "Usuario / contraseña ·
        // Auto · guardada" is translated in one pass. The parts are read from the map, not through
        // T, because T comes back here for a key the map lacks.
        var map = GetMap(language);
        var authTranslated = source
            .Replace("Usuario / contraseña · Auto", map.GetValueOrDefault("Usuario / contraseña · Auto", "Usuario / contraseña · Auto"), StringComparison.Ordinal)
            .Replace(" · guardada", " · " + map.GetValueOrDefault("guardada", "guardada"), StringComparison.Ordinal)
            .Replace(" · sin contraseña", " · " + map.GetValueOrDefault("sin contraseña", "sin contraseña"), StringComparison.Ordinal);
        if (!string.Equals(authTranslated, source, StringComparison.Ordinal)) return authTranslated;

        const string refreshPrefix = " · actualiza cada ";
        // Example: "Cam · actualiza cada 30s · ok" gives refreshIndex 3 and secondsStart 21, and
        // secondsEnd is the first 's' after that. "30" fills the translated format and " · ok"
        // follows unchanged.
        var refreshIndex = source.IndexOf(refreshPrefix, StringComparison.Ordinal);
        if (refreshIndex >= 0)
        {
            var secondsStart = refreshIndex + refreshPrefix.Length;
            var secondsEnd = source.IndexOf('s', secondsStart);
            // If no 's' follows the number, or one comes immediately, the text falls through to
            // the next rules.
            if (secondsEnd > secondsStart)
            {
                var seconds = source[secondsStart..secondsEnd];
                var localized = string.Format(CultureInfo.CurrentCulture, T(language, "actualiza cada {0}s"), seconds);
                return source[..refreshIndex] + " · " + localized + source[(secondsEnd + 1)..];
            }
        }

        const string retryPrefix = " · reintento ";
        var retryIndex = source.IndexOf(retryPrefix, StringComparison.Ordinal);
        // A non-empty status is required before the marker, and the status is translated by a
        // recursive T call. Example: "Conectando · reintento 2" becomes T("Conectando") ·
        // T("reintento") 2.
        if (retryIndex > 0)
        {
            var status = source[..retryIndex];
            var retryText = source[(retryIndex + retryPrefix.Length)..];
            return $"{T(language, status)} · {T(language, "reintento")} {retryText}";
        }

        const string cooldownPrefix = " · nuevo intento tras cooldown";
        var cooldownIndex = source.IndexOf(cooldownPrefix, StringComparison.Ordinal);
        // This has the same shape as the retry rule, but the text after the marker is appended
        // directly, with no space added.
        if (cooldownIndex > 0)
        {
            var status = source[..cooldownIndex];
            var suffix = source[(cooldownIndex + cooldownPrefix.Length)..];
            return T(language, status) + " · " + T(language, "nuevo intento tras cooldown") + suffix;
        }

        const string otherSuffix = " · probando otro";
        if (source.EndsWith(otherSuffix, StringComparison.Ordinal))
            return source[..^otherSuffix.Length] + " · " + T(language, "probando otro");

        // The key is the prefix with its trailing space trimmed; that space is put back before the
        // rest of the text.
        foreach (var prefix in new[] { "Pantallas activas: ", "Topología comprobada · ", "Topología actualizada · " })
        {
            if (source.StartsWith(prefix, StringComparison.Ordinal))
                return T(language, prefix.TrimEnd()) + " " + source[prefix.Length..];
        }


        // Each pair holds a marker and its key. The text before the colon, such as a monitor name,
        // stays untranslated, and " · " is restored only for markers that contain it. Example:
        // "Monitor 2: integrado · ok" becomes "Monitor 2: " + T("integrado") + " · ok".
        foreach (var pair in new[]
        {
            (": integrado · ", "integrado"),
            (": reintegrado automáticamente · ", "reintegrado automáticamente"),
            (": esperando a Explorer", "esperando a Explorer"),
            (": esperando al escritorio de Windows…", "esperando al escritorio de Windows…")
        })
        {
            var marker = pair.Item1;
            var key = pair.Item2;
            var markerIndex = source.IndexOf(marker, StringComparison.Ordinal);
            if (markerIndex < 0) continue;
            var status = source[..markerIndex];
            var suffix = source[(markerIndex + marker.Length)..];
            var separator = marker.Contains(" · ", StringComparison.Ordinal) ? " · " : "";
            return $"{status}: {T(language, key)}{separator}{suffix}";
        }

        return source;
    }

    /// <summary>
    /// Holds the Spanish text captured for an element. A null field means that property held no
    /// string when the element was first seen.
    /// </summary>
    private sealed class OriginalState
    {
        public string? Text { get; set; }
        public string? Content { get; set; }
        public string? Header { get; set; }
        public string? ToolTip { get; set; }
        public string? Title { get; set; }
    }
}
