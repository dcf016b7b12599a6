/*
 * Immutable positional record pairing a ChallengeAccepted flag with an integer
 * NextHeartbeatSeconds value.
 */
namespace L4D2AntiCheat.Client.Api.Responses
{
    public sealed record HeartbeatResponse(bool ChallengeAccepted, int NextHeartbeatSeconds);
}
