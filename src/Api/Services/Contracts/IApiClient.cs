/*
 * API calls: authenticate a Steam account and device for a client version, then send heartbeats on
 * that session with a counter, a validity flag and a challenge.
 */
using L4D2AntiCheat.Client.Api.Models;
using L4D2AntiCheat.Client.Api.Results;

namespace L4D2AntiCheat.Client.Api.Services.Contracts;

public interface IApiClient
{
    Task<ApiAuthResult> AuthenticateAsync(string steamId64, string deviceId, string clientVersion,
        CancellationToken cancellationToken);

    Task<ApiHeartbeatResult> HeartbeatAsync(ApiSession session, long counter, bool valid,
        string version, string challenge, CancellationToken cancellationToken);
}
