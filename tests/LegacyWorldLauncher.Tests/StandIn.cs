using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using LegacyWorldLauncher.Services;
using LegacyWorldServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace LegacyWorldLauncher.Tests;

/// <summary>The stand-in server, in-process on 127.0.0.1, serving a copy of stubs/game.</summary>
public sealed class StandIn : IAsyncLifetime
{
    public static readonly string Repo = FindRepo(AppContext.BaseDirectory);

    public WebApplication App { get; private set; } = null!;
    public string Url { get; private set; } = "";
    public string Content { get; } = NewFolder();
    public AccountStore Accounts => App.Services.GetRequiredService<AccountStore>();

    public async Task InitializeAsync()
    {
        var game = Path.Combine(Repo, "stubs", "game");
        foreach (var file in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(Content, Path.GetRelativePath(game, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }

        App = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--content", Content, "--build", "7", "--version", "0.7.0"]);
        await App.StartAsync();
        Url = App.Urls.Single();
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    /// <summary>A launcher folder whose launcher.config.json points at serverUrl, loaded as MainWindow loads it.</summary>
    public static LauncherConfig NewLauncher(string serverUrl, bool withApi = true)
    {
        var root = NewFolder();
        File.WriteAllText(Path.Combine(root, "launcher.config.json"), JsonSerializer.Serialize(new
        {
            apiUrl = withApi ? serverUrl + "/api" : "",
            manifestUrl = serverUrl + "/manifest.json",
            stateDir = Path.Combine(root, "state")
        }));
        return LauncherConfig.Load(root);
    }

    /// <summary>A loopback address where nothing listens.</summary>
    public static string DeadUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("legacyworld-").FullName;

    private static string FindRepo(string dir)
        => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir)!);
}
