using Serilog;

namespace L4D2AntiCheat.Client.Telemetry;

public static class TelemetryLog
{
    /// <summary>
    /// Returns a logger tagged with a telemetry event name. With
    /// <see cref="Only"/>, the event is additionally marked as telemetry-only.
    /// </summary>
    public static ILogger Tagged(string eventName) =>
        Serilog.Log.ForContext("EventName", eventName);

    /// <summary>
    /// TelemetryOnly is copied to no property by the converter; it acts only as a marker for other
    /// pipeline stages.
    /// </summary>
    public static ILogger Only(string eventName) =>
        Tagged(eventName).ForContext("TelemetryOnly", true);
}
