// Stand-in for the Ixrivex authentication service, which is not to be had: a plain in-memory server of the calls in
// shared/api.md, with one application and its users from the "Ixrivex" settings (appsettings.json or the command line).
// Its console stands in for the user's phone: it prints each new request, and "approve <uuid>" / "deny <uuid>" answer it.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace IxrivexServer;

public class User
{
    public string Username { get; set; } = "";
    public string UserId { get; set; } = "";
    public string FullName { get; set; } = "";
    public string MainPhoneNumber { get; set; } = "";
    public string Email { get; set; } = "";
}

public class Settings
{
    public string AccessId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string LogoUri { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public int TokenLifetimeSeconds { get; set; } = 3600;
    public int KeyLifetimeSeconds { get; set; } = 86400;
    public List<User> Users { get; set; } = new();
}

public class AuthRequest
{
    public string Uuid { get; } = Guid.NewGuid().ToString();
    public required User User { get; init; }
    public string? Action { get; init; }
    public string? Description { get; init; }
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAt { get; init; }
    public string? ResponseType { get; set; }
    public string? KeyToken { get; set; }
    public bool Expired => ResponseType == null && DateTimeOffset.UtcNow >= ExpiresAt;
}

public record Key(string key_uuid, string pubkey, string? keytype, long expires, string user_id);

public class StandIn
{
    readonly Settings settings;
    readonly ConcurrentDictionary<string, AuthRequest> requests = new();
    readonly ConcurrentDictionary<string, long> tokens = new();
    readonly ConcurrentDictionary<string, Key> keys = new();
    readonly ConcurrentDictionary<string, Key> newestKeys = new();

    // The phone: told of each new request.
    public event Action<AuthRequest>? RequestCreated;

    StandIn(Settings settings) => this.settings = settings;

    public static void Main(string[] args)
    {
        var app = Build(args, out var standIn);
        standIn.RequestCreated += r => Console.WriteLine(
            $"Request {r.Uuid} to {r.User.Username}: {r.Action} ({r.Description}). Answer: approve {r.Uuid} | deny {r.Uuid}");
        app.Start();
        string? line;
        while ((line = Console.ReadLine()) != null)
            Console.WriteLine(standIn.Answer(line) ? "Answered." : "No open request for: " + line);
        app.WaitForShutdown();
    }

    // "approve <uuid>" or "deny <uuid>": false when no open request has that uuid.
    public bool Answer(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var type = words.FirstOrDefault() switch { "approve" => "ApproveRequest", "deny" => "DenyRequest", _ => null };
        if (type == null || words.Length != 2 || !requests.TryGetValue(words[1], out var r) || r.ResponseType != null || r.Expired)
            return false;
        r.KeyToken = type == "ApproveRequest" ? NewSecret() : null;
        r.ResponseType = type;
        return true;
    }

    public static WebApplication Build(string[] args, out StandIn standIn)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var s = standIn = new StandIn(app.Configuration.GetSection("Ixrivex").Get<Settings>() ?? new Settings());
        var application = new { access_id = s.settings.AccessId, display_name = s.settings.DisplayName, logo_uri = s.settings.LogoUri };
        var status = new Dictionary<string, string> { ["STATUS"] = "OK" };
        Func<string, IResult> readRequest = uuid => s.requests.TryGetValue(uuid, out var r) ? Results.Json(View(r)) : Results.NotFound();

        var api = app.MapGroup("/api");
        api.MapGet("/health", () => status);

        var v2 = api.MapGroup("/v2/application/{accessId}");
        v2.AddEndpointFilter((ctx, next) => ctx.HttpContext.Request.RouteValues["accessId"] as string == s.settings.AccessId ? next(ctx) : ValueTask.FromResult<object?>(Results.NotFound()));
        v2.MapGet("/", () => application);
        v2.MapPost("/application_user/{username}/auth_request", (string username, string? action, string? description, int? ttl_seconds) =>
            s.Create(username, action, description, ttl_seconds) is { } r ? Results.Json(View(r)) : Results.NotFound());
        v2.MapGet("/auth_request/{uuid}", readRequest);

        api.MapGet("/v3/health", () => status);
        api.MapPost("/v3/token", (string? grant_type, string? client_id, string? client_secret) =>
        {
            if (grant_type != "client_credentials" || client_id != s.settings.ClientId || client_secret != s.settings.ClientSecret)
                return Results.Unauthorized();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var token = NewSecret();
            s.tokens[token] = now + s.settings.TokenLifetimeSeconds;
            return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = s.settings.TokenLifetimeSeconds, created_at = now });
        });

        var v3 = api.MapGroup("/v3/service/{accessId}");
        v3.AddEndpointFilter((ctx, next) =>
        {
            var request = ctx.HttpContext.Request;
            var header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ") || !s.tokens.TryGetValue(header["Bearer ".Length..], out var validBefore) || validBefore <= DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return ValueTask.FromResult<object?>(Results.Unauthorized());
            return request.RouteValues["accessId"] as string == s.settings.AccessId ? next(ctx) : ValueTask.FromResult<object?>(Results.NotFound());
        });
        v3.MapGet("/", () => application);
        v3.MapPost("/auth", (string? username, string? action, string? description, int? ttl_seconds) =>
            s.Create(username, action, description, ttl_seconds) is { } r
                ? Results.Json(new { uuid = r.Uuid, created_at = r.CreatedAt.ToUnixTimeSeconds(), expires_at = r.ExpiresAt.ToUnixTimeSeconds(), expired = r.Expired })
                : Results.NotFound());
        v3.MapGet("/auth/{uuid}", readRequest);
        v3.MapPost("/keys", (string? pubkey, string? keytoken, string? keytype) =>
        {
            var owner = s.requests.Values.FirstOrDefault(r => keytoken != null && r.KeyToken == keytoken);
            if (owner == null || string.IsNullOrEmpty(pubkey))
                return Results.NotFound();
            var key = new Key(Guid.NewGuid().ToString(), pubkey, keytype, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + s.settings.KeyLifetimeSeconds, owner.User.UserId);
            s.keys[key.key_uuid] = s.newestKeys[key.user_id] = key;
            return Results.Json(new { uuid = key.key_uuid, key.expires });
        });
        v3.MapGet("/keys/{key_uuid}", (string key_uuid) => s.keys.TryGetValue(key_uuid, out var key) ? Results.Json(key) : Results.NotFound());
        v3.MapGet("/users/{user_id}/pubkey", (string user_id) =>
            s.newestKeys.TryGetValue(user_id, out var key) ? Results.Json(key) : Results.NotFound());
        return app;
    }

    AuthRequest? Create(string? username, string? action, string? description, int? ttlSeconds)
    {
        var user = settings.Users.FirstOrDefault(u => u.Username == username);
        if (user == null)
            return null;
        var r = new AuthRequest { User = user, Action = action, Description = description, ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(ttlSeconds ?? 300) };
        requests[r.Uuid] = r;
        RequestCreated?.Invoke(r);
        return r;
    }

    static object View(AuthRequest r) => new
    {
        uuid = r.Uuid, username = r.User.Username, user_id = r.User.UserId, full_name = r.User.FullName,
        main_phone_number = r.User.MainPhoneNumber, email = r.User.Email, action = r.Action, description = r.Description,
        expired = r.Expired, response_type = r.ResponseType,
        response_payload_base64 = r.ResponseType == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes($"{r.ResponseType} {r.Uuid}")),
        response_payload_type = r.ResponseType == null ? null : "text/plain",
        keytoken = r.KeyToken, kvs = new Dictionary<string, string>()
    };

    static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
}
