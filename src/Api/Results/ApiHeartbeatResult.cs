/*
 * Holds a heartbeat outcome; the challenge flag is set only on acceptance, and failures always
 * report it as false.
 */
using L4D2AntiCheat.Client.Api.Enums;

namespace L4D2AntiCheat.Client.Api.Results;

public sealed record ApiHeartbeatResult(
    ApiHeartbeatStatus Status,
    bool ChallengeAccepted)
{
    public static ApiHeartbeatResult Accepted(bool challengeAccepted)
        => new(ApiHeartbeatStatus.Accepted, challengeAccepted);

    public static ApiHeartbeatResult Failed(ApiHeartbeatStatus status)
        => new(status, false);
}
