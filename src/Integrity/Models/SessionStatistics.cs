namespace L4D2AntiCheat.Client.Integrity.Models;

/// <summary>
/// Scan cycle statistics for a gameplay session.
/// </summary>
public sealed record SessionStatistics(
    int MemoryScanCycles,
    int MemoryScanIncompleteCycles,
    int ModuleScanCycles,
    int ModuleScanIncompleteCycles);
