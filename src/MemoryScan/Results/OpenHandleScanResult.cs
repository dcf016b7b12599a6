/*
 * Carries an open-handle scan's status, the owners found holding sensitive handles, and the issues
 * recorded along the way.
 */
using L4D2AntiCheat.Client.MemoryScan.Enums;
using L4D2AntiCheat.Client.MemoryScan.Models;

namespace L4D2AntiCheat.Client.MemoryScan.Results;

public sealed record OpenHandleScanResult(
    OpenHandleScanStatus Status,
    IReadOnlyList<OpenHandleFinding> Findings,
    IReadOnlyList<OpenHandleScanIssue> Issues);
