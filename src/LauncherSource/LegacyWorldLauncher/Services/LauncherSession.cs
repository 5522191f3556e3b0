using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LegacyWorldLauncher.Services;

/// <summary>
/// The signed-in player, kept in session.json. The entitlement flags come from the account API only and are never stored.
/// </summary>
public sealed class LauncherSession
{
    public string? AccessToken { get; set; }
    public string? DisplayName { get; set; }
    public string PlatformId { get; set; } = Environment.UserName;
    public List<string> Providers { get; set; } = [];
    public bool HasSteamLinked { get; set; }
    [JsonIgnore] public bool CanPlayEntitlement { get; set; }
    [JsonIgnore] public bool SteamOwnsApp { get; set; }
    [JsonIgnore] public bool IsSignedIn => !string.IsNullOrEmpty(AccessToken);

    internal static string PathIn(string stateDir) => Path.Combine(stateDir, "session.json");

    public static LauncherSession Load(string stateDir)
    {
        try
        {
            return JsonSerializer.Deserialize<LauncherSession>(File.ReadAllText(PathIn(stateDir)), LauncherConfig.Json) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new();
        }
    }

    public void Save(string stateDir)
    {
        Directory.CreateDirectory(stateDir);
        File.WriteAllText(PathIn(stateDir), JsonSerializer.Serialize(this, LauncherConfig.Json));
    }
}
