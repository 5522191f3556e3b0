using System.Diagnostics;
using System.Net.Http;

namespace LegacyWorldLauncher.Services;

public enum SteamAuthOutcome
{
    SignedIn,
    Linked,
    Failed,
    Cancelled
}

public sealed record SteamAuthResult(SteamAuthOutcome Outcome, LauncherSession? Session, string Message);

/// <summary>
/// Steam sign-in or link through the default browser: begin a ticket with the account API, open its page, poll until done.
/// </summary>
public static class SteamBrowserAuth
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan GiveUpAfter = TimeSpan.FromMinutes(5);

    public static async Task<SteamAuthResult> SignInOrLinkAsync(
        LauncherConfig config, string mode, string? accessToken, CancellationToken ct)
    {
        try
        {
            var (_, begin) = await LauncherAuth.SendAsync(config, HttpMethod.Post, "auth/steam/begin", accessToken, new { mode }, ct);
            if (begin.Error is not null)
                return new SteamAuthResult(SteamAuthOutcome.Failed, null, begin.Error);
            Process.Start(new ProcessStartInfo { FileName = begin.BrowserUrl, UseShellExecute = true });

            var waited = Stopwatch.StartNew();
            while (waited.Elapsed < GiveUpAfter)
            {
                await Task.Delay(PollInterval, ct);
                var (_, poll) = await LauncherAuth.SendAsync(
                    config, HttpMethod.Get, $"auth/steam/poll?ticket={Uri.EscapeDataString(begin.Ticket ?? "")}", null, null, ct);
                if (poll.Error is not null || poll.Status == "failed")
                    return new SteamAuthResult(SteamAuthOutcome.Failed, null, poll.Message ?? poll.Error ?? "Steam sign-in failed.");
                if (poll.Status != "complete")
                    continue;
                if (mode == "link")
                    return new SteamAuthResult(SteamAuthOutcome.Linked, null, "Steam is linked to your account.");

                var session = new LauncherSession { AccessToken = poll.AccessToken };
                session.Save(config.GlobalStateDir);
                return new SteamAuthResult(SteamAuthOutcome.SignedIn, session, "Signed in with Steam");
            }

            return new SteamAuthResult(SteamAuthOutcome.Failed, null, "Steam sign-in timed out: nothing came back from the browser in 5 minutes.");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return new SteamAuthResult(SteamAuthOutcome.Cancelled, null, "Steam sign-in cancelled.");
        }
        catch (HttpRequestException ex)
        {
            return new SteamAuthResult(SteamAuthOutcome.Failed, null, $"Cannot reach the account server: {ex.Message}");
        }
    }
}
