using System.Text.Json;
using LegacyWorldLauncher.Services;

namespace LegacyWorldLauncher.Tests;

public class StartTests
{
    [Fact]
    public void FirstStart_WritesDefaultConfig_SignedOutSession_AndPage()
    {
        var root = StandIn.NewFolder();

        var config = LauncherConfig.Load(root);
        var session = LauncherSession.Load(root);
        var uiRoot = LauncherUiExtractor.ResolveWwwRoot(root);

        using var written = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "launcher.config.json")));
        Assert.Equal("http://127.0.0.1:5080/api", written.RootElement.GetProperty("apiUrl").GetString());
        Assert.Equal("http://127.0.0.1:5080/manifest.json", written.RootElement.GetProperty("manifestUrl").GetString());
        Assert.Equal("127.0.0.1:7777", written.RootElement.GetProperty("serverAddress").GetString());
        Assert.True(written.RootElement.GetProperty("requireLogin").GetBoolean());
        Assert.Equal("LegacyWorld.exe", Path.GetFileName(config.GameExePath));
        Assert.False(config.InstallPathConfirmed);
        Assert.False(session.IsSignedIn);
        Assert.Equal(Environment.UserName, session.PlatformId);
        Assert.Contains("postMessage", File.ReadAllText(Path.Combine(uiRoot, "index.html")));
    }

    [Fact]
    public void InstallFolder_AppliedAndConfirmed_HoldsAfterRestart_UntilReset()
    {
        var config = StandIn.NewLauncher(StandIn.DeadUrl());
        var chosen = Path.Combine(StandIn.NewFolder(), "Games", "LegacyWorld");

        config.ApplyInstallDir(chosen, out var error, confirmPath: true);
        var restarted = LauncherConfig.Load(Path.GetDirectoryName(config.GlobalStateDir)!);

        Assert.Null(error);
        Assert.Equal(chosen, restarted.InstallDir);
        Assert.True(restarted.InstallDirIsUserOverride);
        Assert.True(restarted.InstallPathConfirmed);
        Assert.Equal(Path.Combine(chosen, "LegacyWorld.exe"), restarted.GameExePath);

        restarted.ResetInstallDir();
        var afterReset = LauncherConfig.Load(Path.GetDirectoryName(config.GlobalStateDir)!);
        Assert.Equal(afterReset.DefaultInstallDir, afterReset.InstallDir);
        Assert.False(afterReset.InstallDirIsUserOverride);
    }

    [Fact]
    public void InstallFolder_EmptyOrRelative_GivesError_AndKeepsFolder()
    {
        var config = StandIn.NewLauncher(StandIn.DeadUrl());
        foreach (var typed in new[] { "  ", Path.Combine("relative", "game") })
        {
            config.ApplyInstallDir(typed, out var error, confirmPath: true);

            Assert.NotNull(error);
            Assert.Equal(config.DefaultInstallDir, config.InstallDir);
            Assert.False(config.InstallPathConfirmed);
        }
    }
}
