using L4D2AntiCheat.Client.GameLaunch.Enums;

namespace L4D2AntiCheat.Client.GameLaunch.Results;

public sealed record GameLaunchResult(
    bool Success,
    int ProcessId,
    string? ExecutablePath,
    GameLaunchFailureReason? FailureReason)
{
    public static GameLaunchResult Launched(int processId, string executablePath)
        => new(true, processId, executablePath, null);

    public static GameLaunchResult Failed(GameLaunchFailureReason reason)
        => new(false, 0, null, reason);
}
