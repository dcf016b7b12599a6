/*
 * Holds the outcome of an auth attempt: a session only when authenticated, and a nonzero retry
 * delay only when pending.
 */
using L4D2AntiCheat.Client.Api.Enums;
using L4D2AntiCheat.Client.Api.Models;

namespace L4D2AntiCheat.Client.Api.Results;

public sealed record ApiAuthResult(
    ApiAuthStatus Status,
    ApiSession? Session,
    int RetryAfterSeconds)
{
    public static ApiAuthResult Authenticated(ApiSession session)
        => new(ApiAuthStatus.Authenticated, session, 0);

    /// <summary>
    /// Pending holds no session; the delay tells the caller how long to wait.
    /// </summary>
    public static ApiAuthResult Pending(int retryAfterSeconds)
        => new(ApiAuthStatus.Pending, null, retryAfterSeconds);

    public static ApiAuthResult Failed(ApiAuthStatus status)
        => new(status, null, 0);
}
