/*
 * Finds other processes that hold handles to a target process with thread-creation or memory
 * rights. Scan opens its own limited handle to the target and takes a system-wide handle snapshot
 * into a growing unmanaged buffer. It then finds its own entry for that handle to learn the kernel
 * object's address and type, and matches every other entry against that object and the sensitive
 * rights mask. Each matching owner is confirmed by duplicating its handle and checking the process
 * ID, or, when the owner denies access, reported from its image path alone. One issues list is
 * passed through every step and returned in the result: any entry in it turns a finished scan into
 * Incomplete, and Failed results keep what was already recorded.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using L4D2AntiCheat.Client.MemoryScan.Contracts;
using L4D2AntiCheat.Client.MemoryScan.Enums;
using L4D2AntiCheat.Client.MemoryScan.Models;
using L4D2AntiCheat.Client.MemoryScan.Native;
using L4D2AntiCheat.Client.MemoryScan.Results;

namespace L4D2AntiCheat.Client.MemoryScan;

public sealed class OpenHandleScanner : IOpenHandleScanner
{
    // PROCESS_QUERY_LIMITED_INFORMATION | SYNCHRONIZE
    private const uint TargetProcessAccess = 0x00101000;

    // PROCESS_CREATE_THREAD | PROCESS_VM_OPERATION | PROCESS_VM_READ | PROCESS_VM_WRITE
    private const uint SensitiveProcessAccess = 0x3A;

    private readonly IOpenHandleNativeApi _native;

    public OpenHandleScanner()
        : this(new OpenHandleNativeApi())
    {
    }

    /// <summary>
    /// Accepts any IOpenHandleNativeApi implementation; the public constructor passes the real one.
    /// </summary>
    internal OpenHandleScanner(IOpenHandleNativeApi native)
    {
        _native = native;
    }

    public OpenHandleScanResult Scan(int targetProcessId)
    {
        List<OpenHandleScanIssue> issues = [];
        // A missing debug privilege is only recorded, not fatal; the scan continues but can finish
        // as Incomplete at best.
        if (!_native.EnableDebugPrivilege(out int privilegeError))
        {
            issues.Add(new(OpenHandleScanIssueReason.DebugPrivilegeUnavailable, privilegeError));
        }

        // The value of this handle is also what FindTargetEntry later looks for among this
        // process's own snapshot entries.
        nint targetHandle = _native.OpenProcess(
            TargetProcessAccess,
            targetProcessId,
            out int targetOpenError);
        if (targetHandle == IntPtr.Zero)
        {
            return Failed(issues, OpenHandleScanIssueReason.TargetUnavailable, targetOpenError);
        }

        try
        {
            // Checking before the snapshot avoids scanning for a process that is already gone.
            if (!_native.IsRunning(targetHandle, out int waitError))
            {
                return Failed(
                    issues,
                    TargetStatusReason(waitError),
                    waitError);
            }

            return ScanSnapshots(targetProcessId, targetHandle, issues);
        }
        finally
        {
            // Closed only after ScanSnapshots returns, because the snapshot search depends on this
            // handle still being open in this process.
            _native.CloseHandle(targetHandle);
        }
    }

    private OpenHandleScanResult ScanSnapshots(
        int targetProcessId,
        nint targetHandle,
        List<OpenHandleScanIssue> issues)
    {
        // Starts at 1 MiB and retries while the call reports STATUS_INFO_LENGTH_MISMATCH.
        int size = 1024 * 1024;
        for (int attempt = 0; attempt < 8; attempt++)
        {
            nint buffer = Marshal.AllocHGlobal(size);
            try
            {
                int status = _native.QueryHandles(buffer, size, out int required);
                if (status == NativeMethods.STATUS_SUCCESS)
                {
                    // The return expression runs before the finally block, so parsing finishes
                    // while the buffer is still allocated.
                    return ParseWhileTargetRuns(buffer, size, targetProcessId, targetHandle, issues);
                }

                if (status != NativeMethods.STATUS_INFO_LENGTH_MISMATCH)
                {
                    return Failed(issues, OpenHandleScanIssueReason.SnapshotFailed, status);
                }

                // Grows to the larger of double the size and the reported size plus 64 KiB,
                // leaving headroom for handles opened before the retry. For example, size 1 MiB
                // with required 3 MiB gives 3 MiB + 64 KiB. Anything above 64 MiB stops the scan.
                long grown = Math.Max(size * 2L, required + 64L * 1024);
                if (grown > 64L * 1024 * 1024)
                {
                    return Failed(issues, OpenHandleScanIssueReason.SnapshotLimitExceeded, status);
                }

                // The 64 MiB cap keeps this cast within int range.
                size = (int)grown;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        return Failed(issues, OpenHandleScanIssueReason.SnapshotLimitExceeded);
    }

    private OpenHandleScanResult ParseWhileTargetRuns(
        nint buffer,
        int size,
        int targetProcessId,
        nint targetHandle,
        List<OpenHandleScanIssue> issues)
    {
        OpenHandleScanResult result = ParseHandles(buffer, size, targetProcessId, targetHandle, issues);
        // The target is checked again after parsing; if it stopped meanwhile, the findings are
        // kept but the result is Failed with the exit or status reason appended.
        if (!_native.IsRunning(targetHandle, out int waitError))
        {
            return Failed(
                issues,
                TargetStatusReason(waitError),
                waitError,
                result.Findings);
        }

        return result;
    }

    private OpenHandleScanResult ParseHandles(
        nint buffer,
        int size,
        int targetProcessId,
        nint targetHandle,
        List<OpenHandleScanIssue> issues)
    {
        int headerSize = Marshal.SizeOf<SystemHandleInformationExHeader>();
        int entrySize = Marshal.SizeOf<SystemHandleTableEntryInfoEx>();
        SystemHandleInformationExHeader header = Marshal.PtrToStructure<SystemHandleInformationExHeader>(buffer);
        ulong count = header.NumberOfHandles.ToUInt64();
        // Rejects a count that would read past the buffer: the count may be at most the space
        // after the header divided by the entry size. Dividing rather than multiplying keeps the
        // comparison free of overflow.
        if (count > (ulong)(size - headerSize) / (uint)entrySize)
        {
            return Failed(issues, OpenHandleScanIssueReason.InvalidSnapshot);
        }

        // The target's kernel object is identified through this process's own entry for
        // targetHandle, so later matches compare object address and type rather than process IDs.
        SystemHandleTableEntryInfoEx? target = FindTargetEntry(buffer + headerSize, entrySize, (int)count, targetHandle);
        if (target is null)
        {
            return Failed(issues, OpenHandleScanIssueReason.TargetNotInSnapshot);
        }

        // A zero address or type index would let unrelated entries that also report zero match, so
        // the scan stops instead.
        if (target.Value.Object == IntPtr.Zero || target.Value.ObjectTypeIndex == 0)
        {
            return Failed(issues, OpenHandleScanIssueReason.TargetIdentityUnavailable);
        }

        List<OpenHandleFinding> findings = [];
        for (int index = 0; index < (int)count; index++)
        {
            SystemHandleTableEntryInfoEx entry = Marshal.PtrToStructure<SystemHandleTableEntryInfoEx>(buffer + headerSize + index * entrySize);
            if (!IsSensitiveHandleToTarget(entry, target.Value))
            {
                continue;
            }

            ulong ownerIdValue = entry.UniqueProcessId.ToUInt64();
            // Handles owned by this scanner, by the target itself, by process ID 0 or by the
            // System process are not reported.
            if ((long)ownerIdValue == Environment.ProcessId ||
                (long)ownerIdValue == targetProcessId ||
                ownerIdValue is 0 or NativeMethods.SYSTEM_PROCESS_ID)
            {
                continue;
            }

            // An ID above int.MaxValue cannot be passed on as an int, so it is counted as an issue
            // without an owner ID.
            if (ownerIdValue > int.MaxValue)
            {
                issues.Add(new(OpenHandleScanIssueReason.HandleOwnerUnavailable, 0));
                continue;
            }

            int ownerId = (int)ownerIdValue;
            OpenHandleFinding? finding = InspectOwner(entry, ownerId, targetProcessId, issues);
            if (finding is not null)
            {
                findings.Add(finding);
            }
        }

        // Any recorded issue, including the debug privilege one, downgrades the result to Incomplete.
        return new(
            issues.Count == 0 ? OpenHandleScanStatus.Completed : OpenHandleScanStatus.Incomplete,
            findings,
            issues);
    }

    /// <summary>
    /// Linear search for the entry owned by the current process whose handle value equals
    /// targetHandle; returns null when the snapshot lacks it.
    /// </summary>
    private static SystemHandleTableEntryInfoEx? FindTargetEntry(
        nint entries,
        int entrySize,
        int count,
        nint targetHandle)
    {
        for (int index = 0; index < count; index++)
        {
            SystemHandleTableEntryInfoEx entry = Marshal.PtrToStructure<SystemHandleTableEntryInfoEx>(
                entries + index * entrySize);
            if ((long)entry.UniqueProcessId.ToUInt64() == Environment.ProcessId && entry.HandleValue == targetHandle)
            {
                return entry;
            }
        }

        return null;
    }

    /// <summary>
    /// Same object and type means the handle refers to the target process. Any single sensitive bit
    /// is enough: a handle granting only PROCESS_VM_READ matches.
    /// </summary>
    private static bool IsSensitiveHandleToTarget(
        SystemHandleTableEntryInfoEx entry,
        SystemHandleTableEntryInfoEx target)
    {
        return entry.ObjectTypeIndex == target.ObjectTypeIndex &&
               entry.Object == target.Object &&
               (entry.GrantedAccess & SensitiveProcessAccess) != 0;
    }

    /// <summary>
    /// If the owner cannot be opened for duplication, InspectProtectedOwner takes over. Otherwise
    /// the handle is duplicated to confirm that it still points at the target before a finding is
    /// built.
    /// </summary>
    private OpenHandleFinding? InspectOwner(
        SystemHandleTableEntryInfoEx entry,
        int ownerId,
        int targetProcessId,
        List<OpenHandleScanIssue> issues)
    {
        nint owner = _native.OpenProcess(
            NativeMethods.PROCESS_DUP_HANDLE,
            ownerId,
            out int openError);
        if (owner == IntPtr.Zero)
        {
            return InspectProtectedOwner(entry, ownerId, openError, issues);
        }

        try
        {
            if (!HandleTargetsProcess(owner, entry.HandleValue, ownerId, targetProcessId, issues))
            {
                return null;
            }

            return CreateFinding(entry, ownerId, issues);
        }
        finally
        {
            _native.CloseHandle(owner);
        }
    }

    /// <summary>
    /// Only an access-denied error leads to an identity lookup, and the finding then rests on the
    /// snapshot match alone, without the duplication check.
    /// </summary>
    private OpenHandleFinding? InspectProtectedOwner(
        SystemHandleTableEntryInfoEx entry,
        int ownerId,
        int openError,
        List<OpenHandleScanIssue> issues)
    {
        (string? ownerPath, long ownerStartTimeTicks)
            = openError == NativeMethods.ERROR_ACCESS_DENIED
                ? _native.GetProcessIdentity(ownerId)
                : default;

        // A null path means either a different open error or a failed identity lookup; the owner
        // is recorded as an issue and skipped.
        if (ownerPath is null)
        {
            issues.Add(new(OpenHandleScanIssueReason.HandleOwnerUnavailable, openError, ownerId));
            return null;
        }

        string? ownerName;
        try
        {
            ownerName = _native.GetProcessName(ownerId);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            // Falls back to the executable's file name; a path ending in tool.exe gives tool.
            ownerName = Path.GetFileNameWithoutExtension(ownerPath);
        }

        return new(
            ownerId,
            ownerName ?? "unknown",
            entry.GrantedAccess,
            ownerPath,
            ownerStartTimeTicks);
    }

    /// <summary>
    /// Between the snapshot and this call the owner may have closed the handle and reused its
    /// value, so the duplicate is asked which process it refers to.
    /// </summary>
    private bool HandleTargetsProcess(
        nint owner,
        nint handleValue,
        int ownerId,
        int targetProcessId,
        List<OpenHandleScanIssue> issues)
    {
        if (!_native.DuplicateHandle(owner, handleValue, out nint duplicate, out int duplicateError))
        {
            issues.Add(new(OpenHandleScanIssueReason.HandleDuplicationFailed, duplicateError, ownerId));
            return false;
        }

        try
        {
            int duplicatedTargetProcessId = _native.GetProcessId(duplicate, out int processIdError);
            if (duplicatedTargetProcessId == targetProcessId)
            {
                return true;
            }

            // A different ID, including a failed lookup, records HandleTargetChanged with whatever
            // error GetProcessId reported, possibly 0.
            issues.Add(new(OpenHandleScanIssueReason.HandleTargetChanged, processIdError, ownerId));
            return false;
        }
        finally
        {
            // The duplicate lives in this process and is closed whether or not the check passed.
            _native.CloseHandle(duplicate);
        }
    }

    private OpenHandleFinding CreateFinding(
        SystemHandleTableEntryInfoEx entry,
        int ownerId,
        List<OpenHandleScanIssue> issues)
    {
        string? ownerName;
        (string? ownerPath, long ownerStartTimeTicks) = (null, 0);
        try
        {
            // An exception from either call also discards the name, so the finding carries
            // "unknown", no path and a start time of 0.
            ownerName = _native.GetProcessName(ownerId);
            (ownerPath, ownerStartTimeTicks) = _native.GetProcessIdentity(ownerId);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            ownerName = null;
        }

        // A blank or missing name is recorded as an issue, but the finding is still returned.
        if (string.IsNullOrWhiteSpace(ownerName))
        {
            issues.Add(new(OpenHandleScanIssueReason.ProcessNameUnavailable, 0, ownerId));
        }

        return new(
            ownerId,
            ownerName ?? "unknown",
            entry.GrantedAccess,
            ownerPath,
            ownerStartTimeTicks);
    }

    /// <summary>
    /// An error of 0 means the running check itself worked, so the target is taken to have exited.
    /// </summary>
    private static OpenHandleScanIssueReason TargetStatusReason(int runningError)
    {
        return runningError == 0
            ? OpenHandleScanIssueReason.TargetExited
            : OpenHandleScanIssueReason.TargetStatusUnavailable;
    }

    /// <summary>
    /// Appends the reason to the shared issues list, so the result carries every earlier issue too;
    /// findings default to an empty list.
    /// </summary>
    private static OpenHandleScanResult Failed(
        List<OpenHandleScanIssue> issues,
        OpenHandleScanIssueReason reason,
        int error = 0,
        IReadOnlyList<OpenHandleFinding>? findings = null)
    {
        issues.Add(new(reason, error));
        return new(OpenHandleScanStatus.Failed, findings ?? [], issues);
    }
}
