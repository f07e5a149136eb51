using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream.Tests;

public sealed class TransferTests
{
    private static StreamSource Protected() => new()
    {
        Name = "Cámara del portal",
        Url = "http://127.0.0.1/portal.m3u8",
        AuthenticationMode = StreamAuthenticationMode.HttpBasic,
        Username = "vecino",
        ProtectedPassword = "Q2lmcmFkbw=="
    };

    [Fact]
    public void ExportedSourcesLoseTheirCredentialsAndImportWithNewIds()
    {
        string file = Path.Combine(TestEnvironment.NewTempFolder(), "streams.json");
        var sources = new[] { Protected(), new StreamSource { Name = "Con usuario en la URL", Url = "http://vecino:clave@127.0.0.1/cam.jpg" } };

        new SettingsService().ExportStreams(file, sources);
        List<StreamSource> imported = new SettingsService().ImportStreams(file);

        string json = File.ReadAllText(file);
        Assert.DoesNotContain("Q2lmcmFkbw==", json);
        Assert.DoesNotContain("\"vecino\"", json);
        Assert.Equal("vecino", sources[0].Username);
        Assert.Equal(2, imported.Count);
        Assert.All(imported, s => Assert.DoesNotContain(s.Id, sources.Select(x => x.Id)));
        Assert.All(imported, s => Assert.False(s.UsesCredentials || s.HasStoredPassword || s.Username != ""));
        Assert.Equal("http://127.0.0.1/cam.jpg", imported[1].Url);
    }

    [Fact]
    public void ExportedConfigurationLosesItsCredentials()
    {
        string file = Path.Combine(TestEnvironment.NewTempFolder(), "config.json");
        var settings = new AppSettings { Volume = 55 };
        settings.Streams.Add(Protected());

        new SettingsService().ExportConfiguration(file, settings);
        AppSettings imported = new SettingsService().ImportConfiguration(file);

        Assert.DoesNotContain("Q2lmcmFkbw==", File.ReadAllText(file));
        Assert.Equal(55, imported.Volume);
        StreamSource portal = Assert.Single(imported.Streams, s => s.Name == "Cámara del portal");
        Assert.False(portal.UsesCredentials || portal.HasStoredPassword || portal.Username != "");
    }

    [Fact]
    public void PortablePackageBringsTheLocalVideoAlong()
    {
        string folder = TestEnvironment.NewTempFolder();
        string video = Path.Combine(folder, "playa.webm");
        File.Copy(TestEnvironment.DataFile("clip.webm"), video);
        var settings = new AppSettings();
        settings.Streams.Add(new StreamSource { Name = "Mi playa", Url = new Uri(video).AbsoluteUri, SourceType = "Local" });
        string zip = Path.Combine(folder, "copia.dsbackup.zip");

        PortableBackupService.Export(zip, settings, includeLocalMedia: true);
        File.Delete(video);
        string destination = Path.Combine(folder, "restored");
        AppSettings imported = new SettingsService().NormalizeImported(PortableBackupService.Import(zip, destination));

        string restored = new Uri(Assert.Single(imported.Streams, s => s.Name == "Mi playa").Url).LocalPath;
        Assert.StartsWith(Path.Combine(destination, "ImportedMedia"), restored);
        Assert.Equal(File.ReadAllBytes(TestEnvironment.DataFile("clip.webm")), File.ReadAllBytes(restored));
    }

    [Fact]
    public void LoggedUrlsHideTheLoginAndSecretQueryValues()
    {
        string logged = CredentialService.SanitizeUrlForLog("rtsp://vecino:clave@127.0.0.1:554/live?channel=1&token=abc123&Password=x");

        Assert.DoesNotContain("vecino", logged);
        Assert.DoesNotContain("clave", logged);
        Assert.DoesNotContain("abc123", logged);
        Assert.DoesNotContain("Password=x", logged);
        Assert.Contains("127.0.0.1:554/live?channel=1", logged);
    }
}
