/*
 * Tests the converter that turns Serilog events into Application Insights telemetry. An event with
 * an EventName property becomes named event telemetry, with paths under the user profile rewritten
 * as %USERPROFILE%. An event without one becomes a trace, with long text cut to 2000 characters.
 */
using L4D2AntiCheat.Client.Telemetry;
using Microsoft.ApplicationInsights.DataContracts;
using Serilog.Events;
using Serilog.Parsing;

namespace L4D2AntiCheat.Client.Tests.Telemetry;

public sealed class TelemetryConverterTests
{
    private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Builds a Warning-level event from a parsed template, with each pair as a scalar property.
    /// </summary>
    private static LogEvent Event(string template, params (string Name, object Value)[] properties)
        => new(DateTimeOffset.UtcNow, LogEventLevel.Warning, null, new MessageTemplateParser().Parse(template),
            properties.Select(p => new LogEventProperty(p.Name, new ScalarValue(p.Value))));

    [Fact]
    public void Convert_TaggedEventBecomesEventTelemetryWithSanitizedPaths()
    {
        // The profile path is upper-cased and uses backslashes, so the match on the profile prefix
        // must ignore case.
        var path = Profile.ToUpperInvariant().Replace('/', '\\') + "\\game\\x.dll";
        var logEvent = Event("Loaded {Module}", ("EventName", "UnexpectedModule"), ("Module", path), ("SessionId", "s1"));

        var telemetry = Assert.IsType<EventTelemetry>(Assert.Single(new SecurityEventTelemetryConverter().Convert(logEvent, null)));

        Assert.Equal("UnexpectedModule", telemetry.Name);
        Assert.Equal("%USERPROFILE%\\game\\x.dll", telemetry.Properties["Module"]);
        // The rendered message is sanitized as well as the property it draws on.
        Assert.Equal("Loaded %USERPROFILE%\\game\\x.dll", telemetry.Properties["Message"]);
        Assert.Equal("Warning", telemetry.Properties["Level"]);
        // SessionId moves into the session context, and EventName is dropped from the properties
        // once it has become the telemetry name.
        Assert.Equal("s1", telemetry.Context.Session.Id);
        Assert.False(telemetry.Properties.ContainsKey("EventName"));
    }

    [Fact]
    public void Convert_UntaggedEventBecomesATraceCappedAt2000Characters()
    {
        var logEvent = Event("{Text}", ("Text", new string('a', 3000)));

        var trace = Assert.IsType<TraceTelemetry>(Assert.Single(new SecurityEventTelemetryConverter().Convert(logEvent, null)));

        Assert.Equal(SeverityLevel.Warning, trace.SeverityLevel);
        // The cap applies to both the rendered message and the 3000-character property.
        Assert.Equal(2000, trace.Message.Length);
        Assert.Equal(2000, trace.Properties["Text"]!.Length);
    }
}
