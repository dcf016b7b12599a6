using System.Threading;

namespace L4D2AntiCheat.Client.Telemetry;

/// <summary>
/// Per-process correlation identifiers. The session id is generated once per
/// client process and tags every telemetry event so a complete session can be
/// correlated.
/// </summary>
public static class TelemetryContext
{
    private static string? _steamId64;

    /// <summary>
    /// N format gives 32 hex digits without hyphens, created once when the type is first used.
    /// </summary>
    public static string SessionId { get; } = Guid.NewGuid().ToString("N");

    public static string? SteamId64 => Volatile.Read(ref _steamId64);

    /// <summary>
    /// Attaches the Steam identity to every subsequent telemetry event of the
    /// process.
    /// </summary>
    public static void SetSteamId(string steamId64)
    {
        // Volatile write pairs with the volatile read, so enrichers on other threads see the new
        // id; a later call replaces the earlier one.
        Volatile.Write(ref _steamId64, steamId64);
    }
}
