using DesktopStream.Models;
using DesktopStream.Services;

namespace DesktopStream.Tests;

public sealed class ShellTests
{
    [Fact]
    public async Task SecondInstanceHandsItsCommandToTheRunningOne()
    {
        using var service = new SingleInstanceCommandService();
        var received = new TaskCompletionSource<string[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.CommandReceived += args => received.TrySetResult(args);
        service.Start();

        Assert.True(SingleInstanceCommandService.TrySendToRunningInstance(["--play", "Olas del mar\nlínea 2"], 5000));

        Assert.Equal(["--play", "Olas del mar\nlínea 2"], await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public void CatalogueImageEntryBecomesAnImageSourceAndWebPagesDoNotPlay()
    {
        IReadOnlyList<PublicCameraEntry> catalog = PublicCameraCatalogService.GetCatalog();
        PublicCameraEntry image = catalog.First(e => e.IsImageFeed && e.CanPlayDirectly);

        StreamSource source = image.ToStreamSource();

        Assert.True(source.IsImageSource);
        Assert.Equal(image.RefreshSeconds, source.RefreshSeconds);
        Assert.Equal(image.Url, source.Url);
        Assert.True(source.IsPublicCatalogSource);
        Assert.All(catalog.Where(e => e.ExternalOnly), e => Assert.False(e.CanPlayDirectly));
        Assert.Contains(catalog, e => e.ExternalOnly);
    }

    [Fact]
    public void RunNotMarkedCleanReadsAsUncleanAtTheNextStart()
    {
        RuntimeSafetyService.MarkRunning();
        Assert.True(RuntimeSafetyService.PreviousRunWasUnclean());

        RuntimeSafetyService.MarkCleanExit();
        Assert.False(RuntimeSafetyService.PreviousRunWasUnclean());
    }
}
