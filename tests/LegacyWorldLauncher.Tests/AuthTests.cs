using LegacyWorldLauncher.Services;

namespace LegacyWorldLauncher.Tests;

public class AuthTests(StandIn server) : IClassFixture<StandIn>
{
    [Fact]
    public async Task Register_SignIn_ReadsUnpaidProfile_UntilTheTestGrantsIt()
    {
        var config = StandIn.NewLauncher(server.Url);

        var registered = await LauncherAuth.RegisterAsync(config, "Aldric", "oak", CancellationToken.None);
        var signedIn = await LauncherAuth.SignInAsync(config, "Aldric", "oak", CancellationToken.None);
        var session = signedIn.Session!;
        await LauncherAuth.RefreshAccountProfileAsync(config, session, CancellationToken.None);

        Assert.True(registered.Success);
        Assert.True(signedIn.Success);
        Assert.True(LauncherSession.Load(config.GlobalStateDir).IsSignedIn);
        Assert.Equal("Aldric", session.DisplayName);
        Assert.Equal(["password"], session.Providers);
        Assert.False(session.CanPlayEntitlement);
        Assert.False(session.SteamOwnsApp);

        server.Accounts.Grant("Aldric", canPlay: true, steamOwnsApp: false);
        await LauncherAuth.RefreshAccountProfileAsync(config, session, CancellationToken.None);

        Assert.True(session.CanPlayEntitlement);
        Assert.False(LauncherSession.Load(config.GlobalStateDir).CanPlayEntitlement);
    }

    [Fact]
    public async Task Refusals_GiveTheirErrors()
    {
        var config = StandIn.NewLauncher(server.Url);
        await LauncherAuth.RegisterAsync(config, "Brenna", "pine", CancellationToken.None);

        var wrongPassword = await LauncherAuth.SignInAsync(config, "Brenna", "elm", CancellationToken.None);
        var taken = await LauncherAuth.RegisterAsync(config, "Brenna", "ash", CancellationToken.None);
        var empty = await LauncherAuth.SignInAsync(StandIn.NewLauncher(StandIn.DeadUrl()), " ", "pine", CancellationToken.None);

        Assert.Equal("Wrong username or password.", wrongPassword.Error);
        Assert.Equal("The name Brenna is taken.", taken.Error);
        Assert.Equal("Enter a username.", empty.Error);
        Assert.All([wrongPassword, taken, empty], r => Assert.False(r.Success));
    }

    [Fact]
    public void OfflineName_SignsInWithoutEntitlement()
    {
        var config = StandIn.NewLauncher(server.Url, withApi: false);

        var result = LauncherAuth.SignInOffline(config, "Cedric");
        var refused = LauncherAuth.SignInOffline(config, "");

        Assert.True(result.Session!.IsSignedIn);
        Assert.Equal("Cedric", LauncherSession.Load(config.GlobalStateDir).DisplayName);
        Assert.False(result.Session.CanPlayEntitlement);
        Assert.False(refused.Success);
    }

    [Fact]
    public async Task SignOut_RemovesSavedSession()
    {
        var config = StandIn.NewLauncher(server.Url);
        await LauncherAuth.RegisterAsync(config, "Dara", "birch", CancellationToken.None);

        LauncherAuth.SignOut(config);

        Assert.False(LauncherSession.Load(config.GlobalStateDir).IsSignedIn);
    }

    [Fact]
    public async Task Refresh_KeepsSessionWhenApiIsDown_SignsOutOnUnknownToken()
    {
        var down = StandIn.NewLauncher(StandIn.DeadUrl());
        var kept = LauncherAuth.SignInOffline(down, "Edda").Session!;
        var up = StandIn.NewLauncher(server.Url);
        var stale = LauncherAuth.SignInOffline(up, "Edda").Session!;

        await LauncherAuth.RefreshAccountProfileAsync(down, kept, CancellationToken.None);
        await LauncherAuth.RefreshAccountProfileAsync(up, stale, CancellationToken.None);

        Assert.True(kept.IsSignedIn);
        Assert.True(LauncherSession.Load(down.GlobalStateDir).IsSignedIn);
        Assert.False(stale.IsSignedIn);
        Assert.False(LauncherSession.Load(up.GlobalStateDir).IsSignedIn);
    }
}
