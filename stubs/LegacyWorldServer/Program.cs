// STAND-IN for LegacyWorld's servers, for trying and testing the launcher without them: the account API,
// Steam's browser sign-in and the game's download server. Accounts live in memory; it listens on 127.0.0.1 only.
// It sells nothing: canPlay and steamOwnsApp stay false unless a test calls AccountStore.Grant itself.
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;

LegacyWorldServer.StandInServer.Build(args).Run();

namespace LegacyWorldServer
{
    public static class StandInServer
    {
        /// <summary>
        /// Options: --urls (default http://127.0.0.1:5080), --content (default stubs/game: dotnet run starts
        /// the server in its project folder), --build, --version.
        /// </summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            if (builder.Configuration["urls"] is null)
                builder.WebHost.UseUrls("http://127.0.0.1:5080");
            builder.Services.AddSingleton<AccountStore>();
            var app = builder.Build();
            var content = Path.GetFullPath(app.Configuration["content"] ?? "../game");
            var build = int.Parse(app.Configuration["build"] ?? "1");
            var version = app.Configuration["version"] ?? "0.1.0";

            app.MapGet("/manifest.json", () => new
            {
                build,
                version,
                releaseNotes = $"Stand-in build {build} from {content}.",
                files = Directory.GetFiles(content, "*", SearchOption.AllDirectories).Order().Select(path => new
                {
                    path = Path.GetRelativePath(content, path).Replace('\\', '/'),
                    size = new FileInfo(path).Length,
                    sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path)))
                })
            });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(content), ServeUnknownFileTypes = true });

            app.MapPost("/api/auth/register", (Credentials c, AccountStore store) =>
            {
                if (string.IsNullOrWhiteSpace(c.Username) || string.IsNullOrWhiteSpace(c.Password))
                    return Refuse(400, "Enter a username and a password.");
                var account = store.Add(c.Username, c.Password, "password");
                return account is null ? Refuse(409, $"The name {c.Username} is taken.") : SignedIn(store, account);
            });
            app.MapPost("/api/auth/login", (Credentials c, AccountStore store) =>
            {
                var account = store.Find(c.Username);
                return account?.Password is { } password && password == c.Password
                    ? SignedIn(store, account)
                    : Refuse(401, "Wrong username or password.");
            });
            app.MapGet("/api/account/me", (HttpRequest request, AccountStore store) =>
                store.ByToken(request) is { } a
                    ? Results.Ok(new
                    {
                        displayName = a.Name,
                        platformId = a.Name,
                        providers = a.Providers,
                        hasSteamLinked = a.Providers.Contains("steam"),
                        canPlay = a.CanPlay,
                        steamOwnsApp = a.SteamOwnsApp
                    })
                    : Refuse(401, "Sign in again."));

            app.MapPost("/api/auth/steam/begin", (SteamBegin begin, HttpRequest request, AccountStore store) =>
            {
                var account = store.ByToken(request);
                if (begin.Mode == "link" && account is null)
                    return Refuse(401, "Sign in before linking Steam.");
                var ticket = store.BeginTicket(begin.Mode == "link" ? account : null);
                return Results.Ok(new { ticket, browserUrl = $"{request.Scheme}://{request.Host}/steam/login?ticket={ticket}" });
            });
            app.MapGet("/api/auth/steam/poll", (string ticket, AccountStore store) => store.Poll(ticket));
            app.MapGet("/steam/login", (string ticket, AccountStore store) =>
                Results.Content(store.CompleteTicket(ticket)
                    ? "<p>Steam sign-in complete. Return to the LegacyWorld launcher.</p>"
                    : "<p>This Steam sign-in link is unknown or used.</p>", "text/html"));
            return app;
        }

        private static IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);

        private static IResult SignedIn(AccountStore store, Account account)
            => Results.Ok(new { accessToken = store.IssueToken(account), displayName = account.Name, platformId = account.Name });
    }

    public sealed record Credentials(string? Username, string? Password);

    public sealed record SteamBegin(string? Mode);

    public sealed class Account(string name, string? password)
    {
        public string Name { get; } = name;
        public string? Password { get; } = password;
        public List<string> Providers { get; } = [];
        public bool CanPlay { get; set; }
        public bool SteamOwnsApp { get; set; }
    }

    /// <summary>Accounts, tokens and Steam tickets, in memory.</summary>
    public sealed class AccountStore
    {
        private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Account> _tokens = [];
        private readonly Dictionary<string, SteamTicket> _tickets = [];

        /// <summary>For tests only: what a purchase would do. No endpoint calls it.</summary>
        public void Grant(string name, bool canPlay, bool steamOwnsApp)
        {
            lock (_accounts)
            {
                _accounts[name].CanPlay = canPlay;
                _accounts[name].SteamOwnsApp = steamOwnsApp;
            }
        }

        internal Account? Add(string name, string? password, string provider)
        {
            lock (_accounts)
            {
                var account = new Account(name, password);
                if (!_accounts.TryAdd(name, account))
                    return null;
                account.Providers.Add(provider);
                return account;
            }
        }

        internal Account? Find(string? name)
        {
            lock (_accounts)
                return name is not null && _accounts.TryGetValue(name, out var account) ? account : null;
        }

        internal string IssueToken(Account account)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (_accounts)
                _tokens[token] = account;
            return token;
        }

        internal Account? ByToken(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            lock (_accounts)
                return header.StartsWith("Bearer ") && _tokens.TryGetValue(header[7..], out var account) ? account : null;
        }

        internal string BeginTicket(Account? linkTo)
        {
            var ticket = Guid.NewGuid().ToString("N");
            lock (_accounts)
                _tickets[ticket] = new SteamTicket(linkTo);
            return ticket;
        }

        /// <summary>What Steam's page does once the player signs in there: link the ticket's account, or sign in the Steam user.</summary>
        internal bool CompleteTicket(string ticket)
        {
            lock (_accounts)
            {
                if (!_tickets.TryGetValue(ticket, out var t) || t.Done)
                    return false;
                if (t.LinkTo is { } account)
                {
                    if (!account.Providers.Contains("steam"))
                        account.Providers.Add("steam");
                }
                else
                {
                    t.Token = IssueToken(_accounts.Values.FirstOrDefault(a => a.Providers.Contains("steam")) ?? Add("SteamPlayer", null, "steam")!);
                }

                t.Done = true;
                return true;
            }
        }

        internal object Poll(string ticket)
        {
            lock (_accounts)
            {
                if (!_tickets.TryGetValue(ticket, out var t))
                    return new { status = "failed", message = "Steam sign-in expired; try again." };
                return !t.Done ? new { status = "pending" } : new { status = "complete", accessToken = t.Token };
            }
        }
    }

    internal sealed class SteamTicket(Account? linkTo)
    {
        public Account? LinkTo { get; } = linkTo;
        public bool Done { get; set; }
        public string? Token { get; set; }
    }
}
