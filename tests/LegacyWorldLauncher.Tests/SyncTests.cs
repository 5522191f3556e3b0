using System.Runtime.Versioning;
using LegacyWorldLauncher.Services;

namespace LegacyWorldLauncher.Tests;

public class SyncTests(StandIn server) : IClassFixture<StandIn>
{
    [Fact]
    public async Task Verify_InstallsEveryFile_ThenIsUpToDate()
    {
        var config = StandIn.NewLauncher(server.Url);
        var progress = new Recorder();

        var first = await Sync(config, progress);
        var second = await Sync(config, new Recorder());

        Assert.False(first.UpToDate);
        Assert.Equal(2, first.Downloaded);
        Assert.Equal(File.ReadAllText(Path.Combine(server.Content, "data", "hold.txt")), File.ReadAllText(Path.Combine(config.InstallDir, "data", "hold.txt")));
        Assert.True(File.Exists(config.GameExePath));
        Assert.Equal(100, progress.Seen.Last().Percent);
        Assert.Equal(7, LauncherSync.ReadLocalBuild(config.LocalManifestPath));
        Assert.True(second.UpToDate);
        Assert.Equal(0, second.Downloaded);
    }

    [Fact]
    public async Task Verify_DownloadsDamagedLocalFileAgain()
    {
        var config = StandIn.NewLauncher(server.Url);
        await Sync(config, new Recorder());
        File.WriteAllText(Path.Combine(config.InstallDir, "data", "hold.txt"), "damaged");

        var result = await Sync(config, new Recorder());

        Assert.Equal(1, result.Downloaded);
        Assert.Equal(File.ReadAllText(Path.Combine(server.Content, "data", "hold.txt")), File.ReadAllText(Path.Combine(config.InstallDir, "data", "hold.txt")));
    }

    [Fact]
    public async Task Verify_FileChangedOnServerAfterManifest_FailsOnChecksum()
    {
        var config = StandIn.NewLauncher(server.Url);
        var manifest = await LauncherSync.FetchManifestAsync(config.ManifestUrl, CancellationToken.None);
        var served = Path.Combine(server.Content, "data", "hold.txt");
        var original = File.ReadAllText(served);
        File.WriteAllText(served, original.ToUpperInvariant());
        try
        {
            var error = await Assert.ThrowsAsync<InvalidDataException>(
                () => LauncherSync.SyncInstallAsync(config, manifest, new Recorder(), CancellationToken.None));

            Assert.Contains("data/hold.txt", error.Message);
            Assert.False(File.Exists(Path.Combine(config.InstallDir, "data", "hold.txt")));
        }
        finally
        {
            File.WriteAllText(served, original);
        }
    }

    [Fact]
    [SupportedOSPlatform("linux")]
    public async Task Play_StartsGameWithServerTokenAndName()
    {
        var config = StandIn.NewLauncher(server.Url);
        await Sync(config, new Recorder());
        File.SetUnixFileMode(config.GameExePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var session = new LauncherSession { AccessToken = "token-1", DisplayName = "Aldric" };

        using var game = LauncherSync.LaunchGame(config, session)!;
        await game.WaitForExitAsync();

        Assert.Equal("--server 127.0.0.1:7777 --token token-1 --name Aldric", File.ReadAllText(Path.Combine(config.InstallDir, "launched.txt")).Trim());
    }

    [Fact]
    public async Task FetchManifest_WithNothingBehindUrl_Throws()
    {
        await Assert.ThrowsAsync<HttpRequestException>(
            () => LauncherSync.FetchManifestAsync(StandIn.DeadUrl() + "/manifest.json", CancellationToken.None));
    }

    private static async Task<SyncResult> Sync(LauncherConfig config, IProgress<SyncProgress> progress)
    {
        var manifest = await LauncherSync.FetchManifestAsync(config.ManifestUrl, CancellationToken.None);
        return await LauncherSync.SyncInstallAsync(config, manifest, progress, CancellationToken.None);
    }

    private sealed class Recorder : IProgress<SyncProgress>
    {
        public List<SyncProgress> Seen { get; } = [];

        public void Report(SyncProgress value) => Seen.Add(value);
    }
}
