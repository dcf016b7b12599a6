/*
 * Reads Serilog event properties as text: string scalars come back unquoted, other values use
 * default rendering, and missing names give null.
 */
using Serilog.Events;

namespace L4D2AntiCheat.Client.Telemetry;

internal static class LogEventExtensions
{
    public static string? GetString(this LogEvent logEvent, string propertyName) =>
        logEvent.Properties.TryGetValue(propertyName, out var value) ? RenderValue(value) : null;

    public static string RenderValue(LogEventPropertyValue value) =>
        value is ScalarValue { Value: string text } ? text : value.ToString();
}
