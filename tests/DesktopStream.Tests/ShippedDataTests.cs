using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopStream.Services;

namespace DesktopStream.Tests;

/// <summary>
/// LocalizationService can't load here, and it swallows a map it can't read, so a broken file would
/// only show as Spanish text on Windows.
/// </summary>
public sealed class ShippedDataTests
{
    private static Dictionary<string, string> Map(string code) => JsonSerializer.Deserialize<Dictionary<string, string>>(
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Localization", $"strings.{code}.json")))!;

    [Theory]
    [InlineData("fr")]
    [InlineData("de")]
    [InlineData("it")]
    [InlineData("pt")]
    public void EveryLanguageTranslatesTheSameTextsAndKeepsThePlaceholders(string code)
    {
        Dictionary<string, string> english = Map("en"), map = Map(code);

        Assert.NotEmpty(map);
        Assert.Equal(english.Keys.Order(), map.Keys.Order());
        Assert.All(map, pair => Assert.Equal(
            Regex.Matches(pair.Key, @"\{\d+[^}]*\}").Select(m => m.Value).Order(),
            Regex.Matches(pair.Value, @"\{\d+[^}]*\}").Select(m => m.Value).Order()));
    }

    [Fact]
    public void TheLegalFilesTheAboutTabOpensShipBesideTheProgram()
    {
        Assert.True(File.Exists(AppInfoService.ThirdPartyPath));
        Assert.True(File.Exists(AppInfoService.ContentAttributionsPath));
        Assert.All(new[] { "es", "en", "fr", "de", "it", "pt" },
            code => Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(AppInfoService.ThirdPartyPath)!, $"LICENSE.{code}.txt"))));
    }
}
