/*
 * Describes one open-handle scan problem; the native error defaults to zero and the owner process
 * to null.
 */
using L4D2AntiCheat.Client.MemoryScan.Enums;

namespace L4D2AntiCheat.Client.MemoryScan.Models;

public sealed record OpenHandleScanIssue(OpenHandleScanIssueReason Reason, int NativeError = 0, int? OwnerProcessId = null);
