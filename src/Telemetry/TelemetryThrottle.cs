using Serilog.Events;

namespace L4D2AntiCheat.Client.Telemetry;

/// <summary>
/// Lets at most a fixed number of events a minute through for each event name, or message
/// template where there is no name, so a noisy loop cannot flood telemetry. Names in
/// <see cref="TelemetryEvents.NeverThrottled"/> always pass.
/// </summary>
public sealed class TelemetryThrottle(int eventsPerMinute)
{
    private readonly Dictionary<string, (DateTimeOffset Start, int Count)> _windows = new(StringComparer.Ordinal);

    public bool Allow(LogEvent logEvent)
    {
        var eventName = logEvent.GetString("EventName");
        if (eventName is not null && TelemetryEvents.NeverThrottled.Contains(eventName)) return true;

        var key = eventName ?? logEvent.MessageTemplate.Text;
        lock (_windows)
        {
            (DateTimeOffset Start, int Count) window = _windows.TryGetValue(key, out var current) && logEvent.Timestamp - current.Start < TimeSpan.FromMinutes(1)
                ? current with { Count = current.Count + 1 }
                : (logEvent.Timestamp, 1);
            _windows[key] = window;
            return window.Count <= eventsPerMinute;
        }
    }
}
