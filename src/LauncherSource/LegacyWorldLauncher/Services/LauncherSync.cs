using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace LegacyWorldLauncher.Services;

public sealed record SyncProgress(int Percent, string Label, string Detail);

public sealed record ManifestFile(string Path, long Size, string Sha256);

public sealed record RemoteManifest(int Build, string Version, string? ReleaseNotes, List<ManifestFile> Files);

public sealed record SyncResult(bool UpToDate, RemoteManifest Manifest, int Downloaded, long Bytes);

/// <summary>
/// Keeps the install folder equal to the download server's manifest, and starts the game.
/// </summary>
public static class LauncherSync
{
    private static readonly HttpClient Http = new();

    public static async Task<RemoteManifest> FetchManifestAsync(string manifestUrl, CancellationToken ct)
        => await Http.GetFromJsonAsync<RemoteManifest>(manifestUrl, LauncherConfig.Json, ct)
           ?? throw new InvalidDataException($"The download server sent no manifest at {manifestUrl}.");

    public static async Task<SyncResult> SyncInstallAsync(
        LauncherConfig config, RemoteManifest manifest, IProgress<SyncProgress> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(config.InstallDir);
        var baseUri = new Uri(config.ManifestUrl);
        var downloaded = 0;
        long bytes = 0;
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            var target = Path.Combine(config.InstallDir, file.Path);
            progress.Report(new SyncProgress(i * 100 / manifest.Files.Count, "Verifying files…", file.Path));
            if (await MatchesAsync(target, file, ct))
                continue;

            progress.Report(new SyncProgress(i * 100 / manifest.Files.Count, "Downloading…", file.Path));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var temp = target + ".download";
            using (var response = await Http.GetAsync(new Uri(baseUri, file.Path), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                await using var output = File.Create(temp);
                await response.Content.CopyToAsync(output, ct);
            }

            if (!await MatchesAsync(temp, file, ct))
            {
                File.Delete(temp);
                throw new InvalidDataException($"Checksum mismatch for {file.Path}: the download is damaged, try Verify again.");
            }

            File.Move(temp, target, overwrite: true);
            downloaded++;
            bytes += file.Size;
        }

        File.WriteAllText(config.LocalManifestPath, JsonSerializer.Serialize(manifest, LauncherConfig.Json));
        progress.Report(new SyncProgress(100, "Files verified", $"build {manifest.Build}"));
        return new SyncResult(downloaded == 0, manifest, downloaded, bytes);
    }

    public static int? ReadLocalBuild(string localManifestPath)
    {
        try
        {
            return JsonSerializer.Deserialize<RemoteManifest>(File.ReadAllText(localManifestPath), LauncherConfig.Json)?.Build;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static Process? LaunchGame(LauncherConfig config, LauncherSession session)
    {
        var start = new ProcessStartInfo(config.GameExePath) { WorkingDirectory = config.InstallDir };
        start.ArgumentList.Add("--server");
        start.ArgumentList.Add(config.ServerAddress);
        if (session.IsSignedIn)
        {
            start.ArgumentList.Add("--token");
            start.ArgumentList.Add(session.AccessToken!);
            start.ArgumentList.Add("--name");
            start.ArgumentList.Add(session.DisplayName ?? session.PlatformId);
        }

        return Process.Start(start);
    }

    private static async Task<bool> MatchesAsync(string path, ManifestFile file, CancellationToken ct)
    {
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
            return false;
        await using var stream = File.OpenRead(path);
        var hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
        return string.Equals(hash, file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
