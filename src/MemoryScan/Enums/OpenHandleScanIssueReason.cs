/*
 * Problems an open-handle scan can hit: privilege, the target's status and identity, snapshot
 * failures and limits, handle owners, duplication, and process names.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Enums;

public enum OpenHandleScanIssueReason
{
    DebugPrivilegeUnavailable,
    TargetUnavailable,
    TargetExited,
    TargetStatusUnavailable,
    SnapshotFailed,
    SnapshotLimitExceeded,
    InvalidSnapshot,
    TargetNotInSnapshot,
    TargetIdentityUnavailable,
    HandleOwnerUnavailable,
    HandleDuplicationFailed,
    HandleTargetChanged,
    ProcessNameUnavailable
}
