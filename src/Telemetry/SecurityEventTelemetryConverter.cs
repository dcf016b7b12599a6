/*
 * Turns each Serilog event into one Application Insights item: an event with an EventName property
 * becomes a named event that stores the rendered message as a property, and any other event
 * becomes a trace whose severity follows the Serilog level. The message, the ordinary properties
 * and any exception text pass through TelemetryPathSanitizer and are cut to 2000 characters.
 * FillContext stamps fixed role, node and IP values and maps SessionId and SteamId64 onto the
 * session, operation and user fields.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Sinks.ApplicationInsights.TelemetryConverters;

namespace L4D2AntiCheat.Client.Telemetry;

/// <summary>
/// Converts Serilog events to Application Insights telemetry: events tagged
/// with an event name become <see cref="EventTelemetry"/>, everything else a
/// bounded <see cref="TraceTelemetry"/>.
/// </summary>
public sealed class SecurityEventTelemetryConverter : TelemetryConverterBase
{
    /// <summary>
    /// The generic copy loop skips these four names. EventName becomes the event name, SessionId
    /// and SteamId64 are added separately, and TelemetryOnly is dropped entirely.
    /// </summary>
    private static readonly HashSet<string> ContextProperties = new(StringComparer.Ordinal)
    {
        "EventName",
        "TelemetryOnly",
        "SessionId",
        "SteamId64",
    };

    /// <summary>
    /// The :lj format renders string values without quotes and structured values as JSON inside the
    /// message text.
    /// </summary>
    private static readonly MessageTemplateTextFormatter MessageFormatter = new(
        "{Message:lj}");

    public override IEnumerable<ITelemetry> Convert(
        LogEvent logEvent,
        IFormatProvider? formatProvider)
    {
        ITelemetry telemetry;
        IDictionary<string, string?> properties;
        // Sanitizing comes before truncation, so the 2000-character cut applies to the final text.
        var message = Limit(TelemetryPathSanitizer.Sanitize(RenderMessage(logEvent)));

        if (logEvent.GetString("EventName") is { } eventName)
        {
            var eventTelemetry = new EventTelemetry(eventName);
            telemetry = eventTelemetry;
            properties = eventTelemetry.Properties;
            eventTelemetry.Properties["Message"] = message;
        }
        else
        {
            var traceTelemetry = new TraceTelemetry(message, ToSeverity(logEvent.Level));
            telemetry = traceTelemetry;
            properties = traceTelemetry.Properties;
        }

        telemetry.Timestamp = logEvent.Timestamp;
        FillContext(telemetry, logEvent);
        FillProperties(properties, logEvent);

        return new[] { telemetry };
    }

    private static void FillContext(ITelemetry telemetry, LogEvent logEvent)
    {
        var sessionId = logEvent.GetString("SessionId");
        var steamId = logEvent.GetString("SteamId64");

        telemetry.Context.Cloud.RoleName = "l4d2-anticheat-client";
        telemetry.Context.Cloud.RoleInstance = "l4d2-anticheat-client";
        telemetry.Context.GetInternalContext().NodeName = "l4d2-anticheat-client";
        telemetry.Context.Component.Version = AppVersion.Current;
        telemetry.Context.Location.Ip = "0.0.0.0";

        if (sessionId is not null)
        {
            telemetry.Context.Session.Id = sessionId;
            // Reusing the session id as the operation id groups every item of one process under a
            // single operation.
            telemetry.Context.Operation.Id = sessionId;
        }

        if (steamId is not null)
        {
            telemetry.Context.User.AuthenticatedUserId = steamId;
        }
    }

    private static void FillProperties(
        IDictionary<string, string?> properties,
        LogEvent logEvent)
    {
        // Both kinds of item get Level as a property, because a named event has no severity field.
        properties["Level"] = logEvent.Level.ToString();

        if (logEvent.GetString("SessionId") is { } sessionId)
        {
            properties["SessionId"] = sessionId;
        }

        if (logEvent.GetString("SteamId64") is { } steamId)
        {
            properties["SteamId64"] = steamId;
        }

        foreach (var (name, value) in logEvent.Properties)
        {
            if (ContextProperties.Contains(name))
            {
                continue;
            }

            // The indexer overwrites earlier values, so a log property named Message replaces the
            // rendered message on a named event, and one named Level replaces the level.
            properties[name] = Limit(
                TelemetryPathSanitizer.Sanitize(LogEventExtensions.RenderValue(value)));
        }

        if (logEvent.Exception is not null)
        {
            properties["ExceptionType"] = logEvent.Exception.GetType().FullName ?? nameof(Exception);
            // ToString includes the stack trace and inner exceptions, which is why it is sanitized
            // and bounded.
            properties["Exception"] = Limit(
                TelemetryPathSanitizer.Sanitize(logEvent.Exception.ToString()));
        }
    }

    private static string RenderMessage(LogEvent logEvent)
    {
        using var writer = new StringWriter();
        MessageFormatter.Format(logEvent, writer);
        return writer.ToString();
    }

    /// <summary>
    /// Bounds freeform text so a single property never exceeds 2000 characters.
    /// </summary>
    private static string Limit(string value) =>
        value.Length <= 2000
            ? value
            : value[..2000];

    /// <summary>
    /// Serilog has six levels and Application Insights five, so Verbose and Debug share Verbose and
    /// the default arm takes Fatal.
    /// </summary>
    private static SeverityLevel ToSeverity(LogEventLevel level) => level switch
    {
        LogEventLevel.Verbose or LogEventLevel.Debug => SeverityLevel.Verbose,
        LogEventLevel.Information => SeverityLevel.Information,
        LogEventLevel.Warning => SeverityLevel.Warning,
        LogEventLevel.Error => SeverityLevel.Error,
        _ => SeverityLevel.Critical,
    };
}
