/*
 * Tests that TelemetryThrottle limits events by EventName within each minute, while some names are
 * never held back.
 */
using L4D2AntiCheat.Client.Telemetry;
using Serilog.Events;
using Serilog.Parsing;

namespace L4D2AntiCheat.Client.Tests.Telemetry;

public sealed class TelemetryThrottleTests
{
    private static readonly DateTimeOffset Start = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    private static LogEvent Named(string eventName, double seconds)
        => new(Start.AddSeconds(seconds), LogEventLevel.Information, null, new MessageTemplateParser().Parse("event"),
            [new LogEventProperty("EventName", new ScalarValue(eventName))]);

    [Fact]
    public void Allow_HoldsBackANoisyNameForTheRestOfItsMinute()
    {
        // Limit 2: Noisy passes at 0 s and 10 s and is held at 20 s. Other at 30 s is counted
        // apart and passes. Noisy at 60 s falls in a new minute and passes.
        var throttle = new TelemetryThrottle(2);

        Assert.Equal([true, true, false, true, true], new[] { 0, 10, 20, 30, 60 }.Select(s => throttle.Allow(Named(s == 30 ? "Other" : "Noisy", s))));
    }

    [Fact]
    public void Allow_NeverHoldsBackANeverThrottledName()
    {
        var throttle = new TelemetryThrottle(1);

        // Even at a limit of 1, all five SessionInvalidated events pass.
        Assert.All(Enumerable.Range(0, 5), s => Assert.True(throttle.Allow(Named("SessionInvalidated", s))));
    }
}
