using L4D2AntiCheat.Client.GameLaunch.Enums;

namespace L4D2AntiCheat.Client.GameLaunch.Results;

public sealed record UserProcessLaunchResult(
    bool Success,
    int ProcessId,
    GameLaunchFailureReason? FailureReason,
    int NativeError)
{
    public static UserProcessLaunchResult Started(int processId)
        => new(true, processId, null, 0);

    public static UserProcessLaunchResult Failed(GameLaunchFailureReason reason, int nativeError = 0)
        => new(false, 0, reason, nativeError);
}
