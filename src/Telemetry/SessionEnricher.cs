/*
 * Adds the session id, client version, OS description, elevation flag and, once known, the Steam
 * id to each log event. AddPropertyIfAbsent keeps any value the event already carries.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Serilog.Core;
using Serilog.Events;

namespace L4D2AntiCheat.Client.Telemetry;

/// <summary>
/// Stamps every log event with the session correlation and integrity fields
/// (session id, client version, OS, elevation).
/// </summary>
public sealed class SessionEnricher : ILogEventEnricher
{
    /// <summary>
    /// Computed once by the static initializer, so elevation is checked a single time and the
    /// result is reused for every event.
    /// </summary>
    internal static readonly bool IsElevated = DetectElevation();

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
            "SessionId",
            TelemetryContext.SessionId));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
            "ClientVersion",
            AppVersion.Current));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
            "OsVersion",
            RuntimeInformation.OSDescription));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
            "IsElevated",
            IsElevated));

        // Read on every call, so events logged before SetSteamId lack SteamId64 and later ones
        // carry it.
        if (TelemetryContext.SteamId64 is { } steamId)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(
                "SteamId64",
                steamId));
        }
    }

    private static bool DetectElevation()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }
}
