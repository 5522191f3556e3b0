using LegacyWorldLauncher.Services;

namespace LegacyWorldLauncher.Tests;

public class SteamTests : IClassFixture<StandIn>
{
    private readonly StandIn _server;

    public SteamTests(StandIn server)
    {
        _server = server;
        var browser = Path.Combine(StandIn.Repo, "stubs", "browser");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        if (!path.StartsWith(browser, StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + path);
    }

    [Fact]
    public async Task SteamSignIn_InBrowser_SignsInAndSavesSession()
    {
        var config = StandIn.NewLauncher(_server.Url);

        var result = await SteamBrowserAuth.SignInOrLinkAsync(config, "login", null, CancellationToken.None);
        await LauncherAuth.RefreshAccountProfileAsync(config, result.Session!, CancellationToken.None);

        Assert.Equal(SteamAuthOutcome.SignedIn, result.Outcome);
        Assert.True(LauncherSession.Load(config.GlobalStateDir).IsSignedIn);
        Assert.True(result.Session!.HasSteamLinked);
        Assert.False(result.Session.SteamOwnsApp);
    }

    [Fact]
    public async Task SteamLink_MarksSignedInAccountLinked()
    {
        var config = StandIn.NewLauncher(_server.Url);
        var session = (await LauncherAuth.RegisterAsync(config, "Faye", "yew", CancellationToken.None)).Session!;

        var result = await SteamBrowserAuth.SignInOrLinkAsync(config, "link", session.AccessToken, CancellationToken.None);
        await LauncherAuth.RefreshAccountProfileAsync(config, session, CancellationToken.None);

        Assert.Equal(SteamAuthOutcome.Linked, result.Outcome);
        Assert.True(session.HasSteamLinked);
        Assert.Contains("steam", session.Providers);
    }

    [Fact]
    public async Task SteamLink_WithBadToken_Fails()
    {
        var result = await SteamBrowserAuth.SignInOrLinkAsync(StandIn.NewLauncher(_server.Url), "link", "not-a-token", CancellationToken.None);

        Assert.Equal(SteamAuthOutcome.Failed, result.Outcome);
        Assert.Equal("Sign in before linking Steam.", result.Message);
    }

    [Fact]
    public async Task CancelledWait_EndsAsCancelled()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));

        var result = await SteamBrowserAuth.SignInOrLinkAsync(StandIn.NewLauncher(_server.Url), "login", null, cts.Token);

        Assert.Equal(SteamAuthOutcome.Cancelled, result.Outcome);
    }
}
