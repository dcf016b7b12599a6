/*
 * Reasons a game launch can fail: integrity and identity checks, already-running processes,
 * missing executables, timeouts, parent checks, retries and user tokens.
 */
namespace L4D2AntiCheat.Client.GameLaunch.Enums;

public enum GameLaunchFailureReason
{
    IntegrityCheckFailed,
    ExecutableIdentityMismatch,
    SteamAccountMismatch,
    SteamAlreadyRunning,
    L4D2AlreadyRunning,
    SteamExecutableNotFound,
    TimedOutWaitingForGame,
    ParentProcessMismatch,
    RetryLimitExceeded,
    UserTokenUnavailable
}
