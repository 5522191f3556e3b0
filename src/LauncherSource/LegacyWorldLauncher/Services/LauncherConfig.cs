using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LegacyWorldLauncher.Services;

/// <summary>
/// launcher.config.json beside the exe, plus the user's install folder kept in launcher.state.json.
/// </summary>
public sealed class LauncherConfig
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private InstallState _state = new(null, false);

    public string? ApiUrl { get; set; } = "http://127.0.0.1:5080/api";
    public string ManifestUrl { get; set; } = "http://127.0.0.1:5080/manifest.json";
    public string ServerAddress { get; set; } = "127.0.0.1:7777";
    public bool RequireLogin { get; set; } = true;
    public string GameExe { get; set; } = "LegacyWorld.exe";
    public string? StateDir { get; set; }

    [JsonIgnore]
    public string GlobalStateDir => string.IsNullOrWhiteSpace(StateDir)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LegacyWorld")
        : StateDir;

    [JsonIgnore] public string DefaultInstallDir => Path.Combine(GlobalStateDir, "Game");
    [JsonIgnore] public string InstallDir => _state.InstallDir ?? DefaultInstallDir;
    [JsonIgnore] public bool InstallDirIsUserOverride => _state.InstallDir is not null;
    [JsonIgnore] public bool InstallPathConfirmed => _state.InstallPathConfirmed;
    [JsonIgnore] public string GameExePath => Path.Combine(InstallDir, GameExe);
    [JsonIgnore] public string LocalManifestPath => Path.Combine(InstallDir, "manifest.local.json");

    private string StatePath => Path.Combine(GlobalStateDir, "launcher.state.json");

    public static LauncherConfig Load(string launcherRoot)
    {
        var path = Path.Combine(launcherRoot, "launcher.config.json");
        LauncherConfig config;
        if (File.Exists(path))
        {
            config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), Json) ?? new LauncherConfig();
        }
        else
        {
            config = new LauncherConfig();
            File.WriteAllText(path, JsonSerializer.Serialize(config, Json));
        }

        if (File.Exists(config.StatePath))
            config._state = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(config.StatePath), Json) ?? config._state;
        return config;
    }

    public void ApplyInstallDir(string installDir, out string? error, bool confirmPath)
    {
        if (string.IsNullOrWhiteSpace(installDir) || !Path.IsPathFullyQualified(installDir.Trim()))
        {
            error = "Enter a full folder path for the install, such as C:\\Games\\LegacyWorld.";
            return;
        }

        error = null;
        SaveState(new InstallState(Path.GetFullPath(installDir.Trim()), _state.InstallPathConfirmed || confirmPath));
    }

    public void ResetInstallDir() => SaveState(_state with { InstallDir = null });

    private void SaveState(InstallState state)
    {
        _state = state;
        Directory.CreateDirectory(GlobalStateDir);
        File.WriteAllText(StatePath, JsonSerializer.Serialize(state, Json));
    }

    private sealed record InstallState(string? InstallDir, bool InstallPathConfirmed);
}
