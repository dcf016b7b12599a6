/*
 * Drives ApiClient, VersionChecker, ConsoleChallengeReader and ApiSessionService against
 * StubHandler, whose callback builds each HTTP reply. The tests check how each status code,
 * network failure and reply body maps onto a result enum. The last test scripts a whole session: a
 * pending auth and then a successful one, followed by heartbeats whose counters, validity,
 * signatures and challenges are recorded, a lost session on the fifth call and a refusal on the
 * eighth.
 */
using System.Net;
using System.Text.Json;
using L4D2AntiCheat.Client.Api.Enums;
using L4D2AntiCheat.Client.Api.Helpers;
using L4D2AntiCheat.Client.Api.Models;
using L4D2AntiCheat.Client.Api.Requests;
using L4D2AntiCheat.Client.Api.Services;
using L4D2AntiCheat.Client.Api.Services.Contracts;

namespace L4D2AntiCheat.Client.Tests.Api;

public sealed class ApiServiceTests
{
    /// <summary>
    /// Must decode to the same 32 bytes as Session's key, since the Authenticated case compares the
    /// two.
    /// </summary>
    private const string Key = "AAECAwQFBgcICQoLDA0ODxAREhMUFRYXGBkaGxwdHh8";
    private static readonly ApiSession Session = new("s1", Enumerable.Range(0, 32).Select(i => (byte)i).ToArray(), 0);

    /// <summary>
    /// 401 and 403 both map to Rejected. A 200 whose body is not JSON becomes Unavailable rather
    /// than throwing.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, $$"""{"sessionId":"s1","sessionKey":"{{Key}}","heartbeatIntervalSeconds":0}""", ApiAuthStatus.Authenticated)]
    [InlineData(HttpStatusCode.Accepted, """{"status":"pending","retryAfterSeconds":7}""", ApiAuthStatus.Pending)]
    [InlineData(HttpStatusCode.Conflict, "", ApiAuthStatus.DeviceMismatch)]
    [InlineData(HttpStatusCode.Unauthorized, "", ApiAuthStatus.Rejected)]
    [InlineData(HttpStatusCode.Forbidden, "", ApiAuthStatus.Rejected)]
    [InlineData(HttpStatusCode.InternalServerError, "", ApiAuthStatus.Unavailable)]
    [InlineData(HttpStatusCode.OK, "not json", ApiAuthStatus.Unavailable)]
    public async Task Authenticate_MapsEachReply(HttpStatusCode status, string body, ApiAuthStatus expected)
    {
        var client = new ApiClient(StubHandler.Client(_ => StubHandler.Json(status, body)));

        var result = await client.AuthenticateAsync("76561197960265729", "device", "1.0.0", CancellationToken.None);

        Assert.Equal(expected, result.Status);
        if (expected is ApiAuthStatus.Authenticated) Assert.Equal(Session.SessionKey, result.Session!.SessionKey);
        if (expected is ApiAuthStatus.Pending) Assert.Equal(7, result.RetryAfterSeconds);
    }

    /// <summary>
    /// 404 and 410 both mean the session is lost, which the last test shows leads to
    /// reauthentication. 403 maps to Rejected.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, ApiHeartbeatStatus.Accepted)]
    [InlineData(HttpStatusCode.NotFound, ApiHeartbeatStatus.SessionLost)]
    [InlineData(HttpStatusCode.Gone, ApiHeartbeatStatus.SessionLost)]
    [InlineData(HttpStatusCode.Forbidden, ApiHeartbeatStatus.Rejected)]
    [InlineData(HttpStatusCode.BadGateway, ApiHeartbeatStatus.Unavailable)]
    public async Task Heartbeat_MapsEachReplyAndSignsTheRequest(HttpStatusCode status, ApiHeartbeatStatus expected)
    {
        string? signature = null;
        var client = new ApiClient(StubHandler.Client(request =>
        {
            signature = request.Headers.GetValues("X-Signature").Single();
            return StubHandler.Json(status, """{"challengeAccepted":true,"nextHeartbeatSeconds":5}""");
        }));

        var result = await client.HeartbeatAsync(Session, 2, true, "1.0.0", "tok", CancellationToken.None);

        Assert.Equal(expected, result.Status);
        // ChallengeAccepted is true only on an Accepted result, even though every reply body here
        // says true.
        Assert.Equal(expected is ApiHeartbeatStatus.Accepted, result.ChallengeAccepted);
        // The header is checked for every status and must equal HeartbeatSignature.Compute over
        // the same fields.
        Assert.Equal(HeartbeatSignature.Compute(Session.SessionKey, new HeartbeatRequest("s1", 2, true, "1.0.0", "tok")), signature);
    }

    [Fact]
    public async Task NetworkErrorsAndTimeOutsAreUnavailable()
    {
        // Neither a refused connection nor a time-out thrown as TaskCanceledException escapes the
        // clients.
        var down = new ApiClient(StubHandler.Client(_ => throw new HttpRequestException("refused")));
        var slow = new ApiClient(StubHandler.Client(_ => throw new TaskCanceledException("time-out")));

        Assert.Equal(ApiAuthStatus.Unavailable, (await down.AuthenticateAsync("1", "d", "1", CancellationToken.None)).Status);
        Assert.Equal(ApiHeartbeatStatus.Unavailable, (await slow.HeartbeatAsync(Session, 1, true, "1", "", CancellationToken.None)).Status);
        Assert.Equal(VersionCheckStatus.Unavailable, (await new VersionChecker(StubHandler.Client(_ => throw new HttpRequestException())).CheckAsync("1.0.0", CancellationToken.None)).Status);
    }

    /// <summary>
    /// Compared with local 1.1.0, a newer release is Outdated. Build metadata is ignored, so
    /// 1.1.0+build is UpToDate, as is an older 1.0.9. Unparsable text gives Unavailable.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", VersionCheckStatus.Outdated)]
    [InlineData("1.1.0+build", VersionCheckStatus.UpToDate)]
    [InlineData("1.0.9", VersionCheckStatus.UpToDate)]
    [InlineData("soon", VersionCheckStatus.Unavailable)]
    public async Task VersionChecker_ComparesWithTheLatestRelease(string latest, VersionCheckStatus expected)
    {
        var checker = new VersionChecker(StubHandler.Client(_ => StubHandler.Json(HttpStatusCode.OK, $$"""{"version":"{{latest}}"}""")));

        var result = await checker.CheckAsync("1.1.0", CancellationToken.None);

        // The result keeps the latest version text exactly as received, suffix included.
        Assert.Equal(new(expected, latest), result);
    }

    [Fact]
    public void ChallengeReader_TakesTheLastChallengeOfTheGrowingConsoleLog()
    {
        using var install = new TempInstall();
        var reader = new ConsoleChallengeReader();
        // With no console log, the reader returns an empty string.
        Assert.Equal("", reader.ReadLatest(install.Root));

        // 'Second_2 ' loses its trailing space and '!bad' is skipped as not a valid token, so the
        // last valid challenge wins.
        var log = install.Write("left4dead2/console.log", "[AC] challenge first-1\nConnected.\n[AC] challenge Second_2 \n[AC] challenge !bad\n");
        // The log is held open for appending with ReadWrite sharing, as a running game would hold
        // it. The reader must therefore open the log with sharing that allows this.
        using var game = new FileStream(log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);

        Assert.Equal("Second_2", reader.ReadLatest(install.Root));
    }

    private sealed class FixedDevice : IDeviceIdProvider
    {
        public string GetDeviceId() => "device";
    }

    [Fact]
    public async Task SessionService_WaitsWhilePendingBeatsWithGrowingCountersReauthenticatesWhenLostAndStopsWhenRejected()
    {
        List<string> calls = [];
        var valid = true;
        var client = new ApiClient(StubHandler.Client(request =>
        {
            if (request.RequestUri!.AbsolutePath == "/auth")
            {
                calls.Add("auth");
                return calls.Count == 1
                    ? StubHandler.Json(HttpStatusCode.Accepted, """{"status":"pending","retryAfterSeconds":0}""")
                    : StubHandler.Json(HttpStatusCode.OK, $$"""{"sessionId":"s1","sessionKey":"{{Key}}","heartbeatIntervalSeconds":0}""");
            }

            var beat = JsonSerializer.Deserialize<HeartbeatRequest>(request.Content!.ReadAsStream(), JsonSerializerOptions.Web)!;
            var signed = request.Headers.GetValues("X-Signature").Single() == HeartbeatSignature.Compute(Session.SessionKey, beat);
            calls.Add($"beat {beat.Counter} {beat.Valid} {signed} {beat.Challenge}");
            // Flipped after each beat, so the next beat reports the opposite validity, which shows
            // that the callback is read anew each time.
            valid = !valid;
            // calls already includes this beat. The fifth call is the third beat and is answered
            // 404. The eighth is the second beat after reauthentication and is answered 403.
            return StubHandler.Json(calls.Count switch { 5 => HttpStatusCode.NotFound, 8 => HttpStatusCode.Forbidden, _ => HttpStatusCode.OK },
                """{"challengeAccepted":false,"nextHeartbeatSeconds":0}""");
        }));
        using var install = new TempInstall();
        install.Write("left4dead2/console.log", "[AC] challenge c-1\n");

        // The replies carry zero retry-after and heartbeat intervals, and the run returns after
        // the 403.
        await new ApiSessionService(client, new FixedDevice(), new ConsoleChallengeReader())
            .RunAsync("76561197960265729", install.Root, () => valid, CancellationToken.None);

        // The first auth is pending and the second succeeds. Counters run 1 to 3 until the 404, a
        // new auth restarts them at 1, and nothing follows the 403. Every beat is signed with the
        // decoded key and carries c-1 from the console log.
        Assert.Equal(["auth", "auth", "beat 1 True True c-1", "beat 2 False True c-1", "beat 3 True True c-1",
            "auth", "beat 1 False True c-1", "beat 2 True True c-1"], calls);
    }
}
