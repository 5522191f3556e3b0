using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace LegacyWorldLauncher.Services;

public sealed record AuthResult(bool Success, LauncherSession? Session, string? Error);

/// <summary>
/// Sign-in against the account API (apiUrl), and the account profile that decides whether the player may play.
/// </summary>
public static class LauncherAuth
{
    private static readonly HttpClient Http = new();

    public static Task<AuthResult> SignInAsync(LauncherConfig config, string username, string password, CancellationToken ct)
        => PostCredentialsAsync(config, "auth/login", username, password, ct);

    public static Task<AuthResult> RegisterAsync(LauncherConfig config, string username, string password, CancellationToken ct)
        => PostCredentialsAsync(config, "auth/register", username, password, ct);

    public static AuthResult SignInOffline(LauncherConfig config, string username)
    {
        if (string.IsNullOrWhiteSpace(username))
            return new AuthResult(false, null, "Enter a name to play under.");
        var name = username.Trim();
        var session = new LauncherSession { AccessToken = $"offline-{Guid.NewGuid():N}", DisplayName = name, PlatformId = name };
        session.Save(config.GlobalStateDir);
        return new AuthResult(true, session, null);
    }

    public static async Task RefreshAccountProfileAsync(LauncherConfig config, LauncherSession session, CancellationToken ct)
    {
        if (!session.IsSignedIn || string.IsNullOrWhiteSpace(config.ApiUrl))
            return;
        try
        {
            var (status, me) = await SendAsync(config, HttpMethod.Get, "account/me", session.AccessToken, null, ct);
            if (status == HttpStatusCode.Unauthorized)
            {
                session.AccessToken = null;
                SignOut(config);
                return;
            }

            if (me.Error is not null)
                return;
            session.DisplayName = me.DisplayName;
            session.PlatformId = me.PlatformId ?? session.PlatformId;
            session.Providers = me.Providers ?? [];
            session.HasSteamLinked = me.HasSteamLinked;
            session.CanPlayEntitlement = me.CanPlay;
            session.SteamOwnsApp = me.SteamOwnsApp;
            session.Save(config.GlobalStateDir);
        }
        catch (HttpRequestException)
        {
            /* account server unreachable: keep the session as it is */
        }
    }

    public static void SignOut(LauncherConfig config) => File.Delete(LauncherSession.PathIn(config.GlobalStateDir));

    private static async Task<AuthResult> PostCredentialsAsync(
        LauncherConfig config, string path, string username, string password, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(username))
            return new AuthResult(false, null, "Enter a username.");
        try
        {
            var (_, reply) = await SendAsync(config, HttpMethod.Post, path, null, new { username = username.Trim(), password }, ct);
            if (reply.Error is not null)
                return new AuthResult(false, null, reply.Error);
            var session = new LauncherSession
            {
                AccessToken = reply.AccessToken,
                DisplayName = reply.DisplayName,
                PlatformId = reply.PlatformId ?? username.Trim()
            };
            session.Save(config.GlobalStateDir);
            return new AuthResult(true, session, null);
        }
        catch (HttpRequestException ex)
        {
            return new AuthResult(false, null, $"Cannot reach the account server: {ex.Message}");
        }
    }

    /// <summary>Calls the account API; a refusal comes back with its error text in <see cref="ApiReply.Error"/>.</summary>
    internal static async Task<(HttpStatusCode Status, ApiReply Reply)> SendAsync(
        LauncherConfig config, HttpMethod method, string path, string? accessToken, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, $"{config.ApiUrl!.TrimEnd('/')}/{path}");
        if (!string.IsNullOrEmpty(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: LauncherConfig.Json);
        using var response = await Http.SendAsync(request, ct);
        ApiReply? reply = null;
        try
        {
            reply = await response.Content.ReadFromJsonAsync<ApiReply>(LauncherConfig.Json, ct);
        }
        catch (JsonException)
        {
        }

        reply ??= new ApiReply();
        if (!response.IsSuccessStatusCode)
            reply = reply with { Error = reply.Error ?? $"The account server answered {(int)response.StatusCode} {response.ReasonPhrase}." };
        return (response.StatusCode, reply);
    }
}

/// <summary>Any answer of the account API; each call fills its own fields.</summary>
internal sealed record ApiReply(
    string? AccessToken = null,
    string? DisplayName = null,
    string? PlatformId = null,
    List<string>? Providers = null,
    bool HasSteamLinked = false,
    bool CanPlay = false,
    bool SteamOwnsApp = false,
    string? Ticket = null,
    string? BrowserUrl = null,
    string? Status = null,
    string? Message = null,
    string? Error = null);
