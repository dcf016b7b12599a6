using Serilog;

namespace L4D2AntiCheat.Client.Telemetry;

public static class TelemetrySetup
{
    private const int EventsPerMinute = 30;

    /// <summary>
    /// Sets <see cref="Log.Logger"/>: a local daily file without telemetry-only events, and the
    /// Application Insights sink, throttled, when a connection string is given.
    /// </summary>
    public static void Configure(string? connectionString)
    {
        var logFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "L4D2AntiCheat", "logs", "client-.log");
        var configuration = new LoggerConfiguration()
            .Enrich.With<SessionEnricher>()
            .WriteTo.Logger(local => local
                .Filter.ByExcluding(logEvent => logEvent.Properties.ContainsKey("TelemetryOnly"))
                .WriteTo.File(logFile, rollingInterval: RollingInterval.Day));
        if (!string.IsNullOrWhiteSpace(connectionString))
        {
            var throttle = new TelemetryThrottle(EventsPerMinute);
            configuration.WriteTo.Logger(remote => remote
                .Filter.ByIncludingOnly(throttle.Allow)
                .WriteTo.ApplicationInsights(connectionString, new SecurityEventTelemetryConverter()));
        }

        Log.Logger = configuration.CreateLogger();
        // The process ends right after this event, so the log is flushed here.
        AppDomain.CurrentDomain.UnhandledException += (_, unhandled) =>
        {
            LogUnhandled(unhandled.ExceptionObject as Exception);
            Log.CloseAndFlush();
        };
    }

    public static void LogUnhandled(Exception? exception)
        => TelemetryLog.Tagged("UnhandledException").Fatal(exception, "Unhandled exception");
}
