namespace L4D2AntiCheat.Client.Telemetry;

/// <summary>
/// Names here are matched ordinally, so they must equal the EventName values exactly, with the same
/// case.
/// </summary>
public static class TelemetryEvents
{
    /// <summary>
    /// Events that must never be throttled, no matter how noisy the client
    /// becomes.
    /// </summary>
    public static readonly IReadOnlySet<string> NeverThrottled = new HashSet<string>(StringComparer.Ordinal)
    {
        "SessionStarted",
        "IntegrityCheckPassed",
        "GameLaunched",
        "SessionInvalidated",
        "UnauthorizedMemoryHandle",
        "UnexpectedModule",
        "SessionEnded",
        "UnhandledException",
        "GameLaunchElevation",
        "GameProcessProtection",
    };
}
