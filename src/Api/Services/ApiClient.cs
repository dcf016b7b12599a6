using System.Buffers.Text;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using L4D2AntiCheat.Client.Api.Enums;
using L4D2AntiCheat.Client.Api.Helpers;
using L4D2AntiCheat.Client.Api.Models;
using L4D2AntiCheat.Client.Api.Requests;
using L4D2AntiCheat.Client.Api.Results;
using L4D2AntiCheat.Client.Api.Serialization;
using L4D2AntiCheat.Client.Api.Services.Contracts;

namespace L4D2AntiCheat.Client.Api.Services;

/// <summary>
/// Talks to the anti-cheat service; the HttpClient carries the service's base address. A network
/// error, a time-out or an unreadable reply is reported as Unavailable, never thrown.
/// </summary>
public sealed class ApiClient(HttpClient httpClient) : IApiClient
{
    public async Task<ApiAuthResult> AuthenticateAsync(string steamId64, string deviceId, string clientVersion,
        CancellationToken cancellationToken)
    {
        try
        {
            using var response = await httpClient.PostAsJsonAsync("auth", new AuthRequest(steamId64, deviceId, clientVersion),
                ApiJsonContext.Default.AuthRequest, cancellationToken).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var auth = await response.Content.ReadFromJsonAsync(ApiJsonContext.Default.AuthResponse, cancellationToken).ConfigureAwait(false);
                    return auth is null
                        ? ApiAuthResult.Failed(ApiAuthStatus.Unavailable)
                        : ApiAuthResult.Authenticated(new ApiSession(auth.SessionId, Base64Url.DecodeFromChars(auth.SessionKey), auth.HeartbeatIntervalSeconds));
                case HttpStatusCode.Accepted:
                    var pending = await response.Content.ReadFromJsonAsync(ApiJsonContext.Default.PendingResponse, cancellationToken).ConfigureAwait(false);
                    return ApiAuthResult.Pending(pending?.RetryAfterSeconds ?? 0);
                case HttpStatusCode.Conflict:
                    return ApiAuthResult.Failed(ApiAuthStatus.DeviceMismatch);
                case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                    return ApiAuthResult.Failed(ApiAuthStatus.Rejected);
                default:
                    return ApiAuthResult.Failed(ApiAuthStatus.Unavailable);
            }
        }
        catch (Exception exception) when (IsUnavailable(exception, cancellationToken))
        {
            return ApiAuthResult.Failed(ApiAuthStatus.Unavailable);
        }
    }

    public async Task<ApiHeartbeatResult> HeartbeatAsync(ApiSession session, long counter, bool valid, string version,
        string challenge, CancellationToken cancellationToken)
    {
        var request = new HeartbeatRequest(session.SessionId, counter, valid, version, challenge);
        using var message = new HttpRequestMessage(HttpMethod.Post, "heartbeat")
        {
            Content = JsonContent.Create(request, ApiJsonContext.Default.HeartbeatRequest)
        };
        message.Headers.Add("X-Signature", HeartbeatSignature.Compute(session.SessionKey, request));

        try
        {
            using var response = await httpClient.SendAsync(message, cancellationToken).ConfigureAwait(false);
            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var heartbeat = await response.Content.ReadFromJsonAsync(ApiJsonContext.Default.HeartbeatResponse, cancellationToken).ConfigureAwait(false);
                    return ApiHeartbeatResult.Accepted(heartbeat?.ChallengeAccepted ?? false);
                case HttpStatusCode.NotFound or HttpStatusCode.Gone:
                    return ApiHeartbeatResult.Failed(ApiHeartbeatStatus.SessionLost);
                case HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                    return ApiHeartbeatResult.Failed(ApiHeartbeatStatus.Rejected);
                default:
                    return ApiHeartbeatResult.Failed(ApiHeartbeatStatus.Unavailable);
            }
        }
        catch (Exception exception) when (IsUnavailable(exception, cancellationToken))
        {
            return ApiHeartbeatResult.Failed(ApiHeartbeatStatus.Unavailable);
        }
    }

    /// <summary>
    /// HttpClient reports its own time-out as a cancellation, which is told apart from the
    /// caller's by the caller's token.
    /// </summary>
    internal static bool IsUnavailable(Exception exception, CancellationToken cancellationToken)
        => exception is HttpRequestException or JsonException or FormatException
           || exception is OperationCanceledException && !cancellationToken.IsCancellationRequested;
}
