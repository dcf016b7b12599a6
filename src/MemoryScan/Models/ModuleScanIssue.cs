/*
 * Describes one module scan problem: a reason, plus an optional native error code and module path.
 */
using L4D2AntiCheat.Client.MemoryScan.Enums;

namespace L4D2AntiCheat.Client.MemoryScan.Models;

public sealed record ModuleScanIssue(ModuleScanIssueReason Reason, int NativeError = 0, string? ModulePath = null);
