using System.Globalization;
using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream.Tests;

/// <summary>
/// One class, so its tests run one after another on the one data folder.
/// </summary>
public sealed class SettingsTests
{
    private const string AuroraId = "embedded:aurora-alaska";
    private readonly SettingsService _service = new();

    public SettingsTests()
    {
        if (Directory.Exists(_service.DirectoryPath)) Directory.Delete(_service.DirectoryPath, true);
    }

    [Fact]
    public void FreshLoadListsTheBuiltInSourcesOnceWithTheAuroraSelected()
    {
        AppSettings settings = _service.Load();

        var builtIn = new AppSettings().Streams.Select(s => s.Url).ToList();
        Assert.Equal(builtIn, settings.Streams.Select(s => s.Url));
        Assert.Equal(AuroraId, settings.Streams[settings.LastStreamIndex].Id);
        Assert.Equal(AuroraId, settings.FixedStreamId);
        Assert.Equal(231, settings.SettingsSchemaVersion);
        Assert.False(File.Exists(_service.SettingsPath));
    }

    [Fact]
    public void SaveThenLoadKeepsTheValues()
    {
        AppSettings settings = _service.Load();
        settings.Volume = 70;
        settings.DisplayLayoutMode = DisplayLayoutMode.MirrorAll;
        settings.Streams.Add(new StreamSource { Name = "Cámara del jardín", Url = "rtsp://127.0.0.1/garden" });
        settings.LastStreamIndex = settings.Streams.Count - 1;
        settings.DailyScheduleStart = "21:30";
        // A culture whose time separator is a dot, as in Finnish.
        CultureInfo culture = CultureInfo.CurrentCulture;
        var dotted = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        dotted.DateTimeFormat.TimeSeparator = ".";
        CultureInfo.CurrentCulture = dotted;
        try { _service.Save(settings); } finally { CultureInfo.CurrentCulture = culture; }

        AppSettings loaded = new SettingsService().Load();

        Assert.Equal(70, loaded.Volume);
        Assert.Equal("21:30", loaded.DailyScheduleStart);
        Assert.Equal(DisplayLayoutMode.MirrorAll, loaded.DisplayLayoutMode);
        Assert.Equal("rtsp://127.0.0.1/garden", loaded.Streams[loaded.LastStreamIndex].Url);
        Assert.Equal(settings.Streams.Select(s => s.Id), loaded.Streams.Select(s => s.Id));
    }

    [Fact]
    public void BrokenFileIsSetAsideAndTheBackupRead()
    {
        AppSettings settings = _service.Load();
        settings.Volume = 42;
        _service.Save(settings);
        File.WriteAllText(_service.SettingsPath, "{ \"Volume\": ");

        AppSettings loaded = _service.Load();

        Assert.Equal(42, loaded.Volume);
        string corrupt = Assert.Single(Directory.GetFiles(_service.DirectoryPath, "settings.corrupt-*.json"));
        Assert.Equal("{ \"Volume\": ", File.ReadAllText(corrupt));
    }

    [Fact]
    public void OldFileIsMigrated()
    {
        Directory.CreateDirectory(_service.DirectoryPath);
        File.WriteAllText(_service.SettingsPath, $$"""
            { "SettingsSchemaVersion": 0, "DisplayLayoutMode": {{(int)DisplayLayoutMode.Auto}}, "ShowMiniController": true,
              "Streams": [ { "Id": "mine", "Name": "Mi cámara", "Url": "http://127.0.0.1/cam.m3u8" } ] }
            """);

        AppSettings loaded = _service.Load();

        Assert.Equal(DisplayLayoutMode.PrimaryOnly, loaded.DisplayLayoutMode);
        Assert.Equal(231, loaded.SettingsSchemaVersion);
        Assert.False(loaded.ShowMiniController);
        Assert.Contains(loaded.Streams, s => s.Id == "mine");
        Assert.Contains(loaded.Streams, s => s.Id == AuroraId);
    }
}
