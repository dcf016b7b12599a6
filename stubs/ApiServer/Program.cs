// STAND-IN: the anti-cheat service and the telemetry ingestion service cannot be had here. This
// small in-memory program does their plain work, written from the client's calls: version,
// authentication with device binding, pending accounts and bans, challenges, signed heartbeats,
// and telemetry items, each printed on one line.
// Start: dotnet run --project stubs/ApiServer --urls http://localhost:5080
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
var latestVersion = Setting("LATEST_CLIENT_VERSION", "1.0.0");
var pendingSeconds = int.Parse(Setting("PENDING_SECONDS", "0"));
var heartbeatSeconds = int.Parse(Setting("HEARTBEAT_SECONDS", "5"));
var banned = Setting("BANNED_STEAM_IDS", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();

var accounts = new ConcurrentDictionary<string, (string DeviceId, DateTime FirstSeen)>();
var sessions = new ConcurrentDictionary<string, Session>();
var challenges = new ConcurrentDictionary<string, string>();

app.MapGet("/client/version", () => Results.Json(new { version = latestVersion }));

app.MapPost("/auth", (AuthBody body) =>
{
    if (body.SteamId64 is not { Length: 17 } steamId || !steamId.All(char.IsAsciiDigit) || banned.Contains(steamId))
        return Results.StatusCode(403);
    var account = accounts.GetOrAdd(steamId, _ => (body.DeviceId ?? "", DateTime.UtcNow));
    if (account.DeviceId != body.DeviceId) return Results.StatusCode(409);
    var secondsLeft = pendingSeconds - (DateTime.UtcNow - account.FirstSeen).TotalSeconds;
    if (secondsLeft > 0)
        return Results.Json(new { status = "pending", retryAfterSeconds = (int)Math.Ceiling(secondsLeft) }, statusCode: 202);

    var sessionId = Guid.NewGuid().ToString("N");
    var key = RandomNumberGenerator.GetBytes(32);
    sessions[sessionId] = new Session(steamId, key);
    Console.WriteLine($"auth steamId={steamId} session={sessionId}");
    return Results.Json(new { sessionId, sessionKey = Base64Url.EncodeToString(key), heartbeatIntervalSeconds = heartbeatSeconds });
});

// What a game server would print to the player's console as "[AC] challenge <token>".
app.MapGet("/challenge/{steamId64}", (string steamId64) =>
    challenges[steamId64] = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(12)));

app.MapPost("/heartbeat", (HttpRequest request, HeartbeatBody body) =>
{
    if (body.SessionId is null || !sessions.TryGetValue(body.SessionId, out var session)) return Results.StatusCode(404);
    var message = $"{body.SessionId}|{body.Counter}|{(body.Valid ? 1 : 0)}|{body.Version}|{body.Challenge}";
    var expected = Base64Url.EncodeToString(HMACSHA256.HashData(session.Key, Encoding.UTF8.GetBytes(message)));
    var signed = CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected),
        Encoding.ASCII.GetBytes(request.Headers["X-Signature"].ToString()));
    lock (session)
    {
        if (!signed || body.Counter <= session.LastCounter)
        {
            Console.WriteLine($"heartbeat session={body.SessionId} counter={body.Counter} refused signed={signed}");
            return Results.StatusCode(401);
        }
        session.LastCounter = body.Counter;
    }

    var accepted = challenges.TryGetValue(session.SteamId, out var challenge) && challenge == body.Challenge;
    Console.WriteLine($"heartbeat session={body.SessionId} counter={body.Counter} valid={body.Valid} accepted={accepted}");
    return Results.Json(new { challengeAccepted = accepted, nextHeartbeatSeconds = heartbeatSeconds });
});

app.MapPost("/v2/track", Track);
app.MapPost("/v2.1/track", Track);

app.Run();

// Telemetry arrives as one JSON item a line, gzip-compressed or plain.
static async Task<IResult> Track(HttpRequest request)
{
    var body = request.Headers.ContentEncoding.ToString() == "gzip"
        ? new GZipStream(request.Body, CompressionMode.Decompress)
        : request.Body;
    using var reader = new StreamReader(body);
    var count = 0;
    while (await reader.ReadLineAsync() is { } line)
    {
        if (string.IsNullOrWhiteSpace(line)) continue;
        using var item = JsonDocument.Parse(line);
        var data = item.RootElement.GetProperty("data");
        var baseData = data.GetProperty("baseData");
        var text = baseData.TryGetProperty("name", out var name) ? name.GetString()
            : baseData.TryGetProperty("message", out var message) ? message.GetString() : "";
        Console.WriteLine($"telemetry {data.GetProperty("baseType").GetString()} {text}");
        count++;
    }

    // Counts every parsed line as both received and accepted, reports no errors and reads no
    // instrumentation key. The Application Insights ingestion endpoint checks each item and
    // reports rejected ones through a lower itemsAccepted and entries in errors.
    return Results.Json(new { itemsReceived = count, itemsAccepted = count, errors = Array.Empty<object>() });
}

record AuthBody(string? SteamId64, string? DeviceId, string? ClientVersion);

record HeartbeatBody(string? SessionId, long Counter, bool Valid, string? Version, string? Challenge);

sealed class Session(string steamId, byte[] key)
{
    public string SteamId { get; } = steamId;
    public byte[] Key { get; } = key;
    public long LastCounter { get; set; }
}
