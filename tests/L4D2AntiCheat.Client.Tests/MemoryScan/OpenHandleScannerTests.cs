/*
 * Tests the scanner that finds other processes holding handles to a target process, with
 * FakeNativeApi standing in for the native calls. The fake keeps a handle table in memory.
 * QueryHandles writes a header and then the entries into the scanner's buffer, or reports a length
 * mismatch along with the size needed. The fake's other calls can be set to fail for chosen
 * owners, to deny the debug privilege, or to report the target as exited after a set number of
 * checks. Each test fills the table with Entry and checks the status, issues and findings that
 * Scan returns.
 */
using System.Runtime.InteropServices;
using L4D2AntiCheat.Client.MemoryScan;
using L4D2AntiCheat.Client.MemoryScan.Contracts;
using L4D2AntiCheat.Client.MemoryScan.Enums;
using L4D2AntiCheat.Client.MemoryScan.Models;
using L4D2AntiCheat.Client.MemoryScan.Native;

namespace L4D2AntiCheat.Client.Tests.MemoryScan;

public sealed class OpenHandleScannerTests
{
    private const int TargetId = 9000;
    private const nint TargetHandle = 0x100;
    private const nint TargetObject = 0x5000;
    private const uint VmRead = 0x10;

    /// <summary>A handle table kept in memory, written into the scanner's buffer on query.</summary>
    private sealed class FakeNativeApi : IOpenHandleNativeApi
    {
        /// <summary>
        /// The table starts with an entry owned by the test process for TargetHandle, the value
        /// OpenProcess returns for TargetId.
        /// </summary>
        public List<SystemHandleTableEntryInfoEx> Entries = [Entry(Environment.ProcessId, 0x1FFFFF, TargetHandle)];
        public int ExtraRequired;
        public int Queries;
        public int RunningChecksBeforeExit = int.MaxValue;
        public bool PrivilegeAvailable = true;
        public HashSet<int> DeniedOwners = [];
        public HashSet<int> UnduplicableOwners = [];

        /// <summary>
        /// The error is 1300 when the privilege is unavailable and 0 otherwise; the call succeeds
        /// only when the error is 0.
        /// </summary>
        public bool EnableDebugPrivilege(out int error) => (error = PrivilegeAvailable ? 0 : 1300) == 0;

        public nint OpenProcess(uint access, int processId, out int error)
        {
            error = DeniedOwners.Contains(processId) ? NativeMethods.ERROR_ACCESS_DENIED : 0;
            // TargetId always opens as TargetHandle. Any other owner gets 0x10000 plus its id, or
            // 0 when it is in DeniedOwners.
            return processId == TargetId ? TargetHandle : error == 0 ? 0x10000 + processId : 0;
        }

        public int QueryHandles(nint buffer, int size, out int requiredSize)
        {
            Queries++;
            int entrySize = Marshal.SizeOf<SystemHandleTableEntryInfoEx>();
            int headerSize = Marshal.SizeOf<SystemHandleInformationExHeader>();
            // ExtraRequired inflates the size needed, so a test can make the scanner's buffer too
            // small.
            requiredSize = headerSize + Entries.Count * entrySize + ExtraRequired;
            // Nothing is written when the buffer is short; the scanner must retry with
            // requiredSize.
            if (size < requiredSize) return NativeMethods.STATUS_INFO_LENGTH_MISMATCH;
            Marshal.StructureToPtr(new SystemHandleInformationExHeader { NumberOfHandles = (nuint)Entries.Count }, buffer, false);
            for (int i = 0; i < Entries.Count; i++) Marshal.StructureToPtr(Entries[i], buffer + headerSize + i * entrySize, false);
            return NativeMethods.STATUS_SUCCESS;
        }

        public bool DuplicateHandle(nint owner, nint handle, out nint duplicate, out int error)
        {
            // Subtracting 0x10000 turns an owner handle from OpenProcess back into the owner's
            // process id.
            bool refused = UnduplicableOwners.Contains((int)(owner - 0x10000));
            (duplicate, error) = refused ? (0, 6) : (0x20000, 0);
            return !refused;
        }

        /// <summary>
        /// Every handle resolves to TargetId, so every duplicated handle points at the target.
        /// </summary>
        public int GetProcessId(nint handle, out int error) => (error = 0) + TargetId;
        /// <summary>
        /// With the post-decrement, a value of 1 reports running on the first check and exited from
        /// the second on; the default never runs out in a test.
        /// </summary>
        public bool IsRunning(nint handle, out int error) => (error = 0) == 0 && RunningChecksBeforeExit-- > 0;
        public string GetProcessName(int processId) => $"tool{processId}";
        public (string? Path, long StartTimeTicks) GetProcessIdentity(int processId) => ($"C:/tools/tool{processId}.exe", 42);
        public void CloseHandle(nint handle) { }
    }

    /// <summary>
    /// By default an entry refers to TargetObject with type index 7 and handle 0x44.
    /// </summary>
    private static SystemHandleTableEntryInfoEx Entry(int ownerId, uint access, nint handle = 0x44)
        => new() { Object = TargetObject, UniqueProcessId = (nuint)ownerId, HandleValue = handle, GrantedAccess = access, ObjectTypeIndex = 7 };

    [Fact]
    public void Scan_ReportsAnOwnerWithSensitiveAccess()
    {
        var native = new FakeNativeApi();
        native.Entries.Add(Entry(1234, VmRead));

        var result = new OpenHandleScanner(native).Scan(TargetId);

        Assert.Equal(OpenHandleScanStatus.Completed, result.Status);
        Assert.Equal(new OpenHandleFinding(1234, "tool1234", VmRead, "C:/tools/tool1234.exe", 42), Assert.Single(result.Findings));
    }

    [Fact]
    public void Scan_SkipsExpectedOwnersHarmlessAccessAndOtherObjects()
    {
        var native = new FakeNativeApi();
        // None of these counts: owners 0 and 4, the target, the test process itself, access
        // 0x1000, another object (0x6000) and type index 8.
        native.Entries.AddRange([Entry(0, VmRead), Entry(4, VmRead), Entry(TargetId, VmRead), Entry(Environment.ProcessId, VmRead),
            Entry(1234, 0x1000), Entry(1234, VmRead) with { Object = 0x6000 }, Entry(1234, VmRead) with { ObjectTypeIndex = 8 }]);

        var result = new OpenHandleScanner(native).Scan(TargetId);

        Assert.Equal(OpenHandleScanStatus.Completed, result.Status);
        Assert.Empty(result.Findings);
    }

    [Fact]
    public void Scan_IsIncompleteWhenAnOwnerCannotBeCheckedOrPrivilegeIsMissing()
    {
        // A missing privilege gives the first issue and owner 1234, whose handle cannot be
        // duplicated, gives the second. The denied owner 555 adds no issue.
        var native = new FakeNativeApi { PrivilegeAvailable = false, UnduplicableOwners = [1234], DeniedOwners = [555] };
        native.Entries.AddRange([Entry(1234, VmRead), Entry(555, VmRead)]);

        var result = new OpenHandleScanner(native).Scan(TargetId);

        Assert.Equal(OpenHandleScanStatus.Incomplete, result.Status);
        Assert.Equal([OpenHandleScanIssueReason.DebugPrivilegeUnavailable, OpenHandleScanIssueReason.HandleDuplicationFailed],
            result.Issues.Select(i => i.Reason));
        // An owner that refuses to be opened is still reported from its image identity.
        Assert.Equal(555, Assert.Single(result.Findings).OwnerProcessId);
    }

    [Fact]
    public void Scan_GrowsTheSnapshotBufferUpToItsLimit()
    {
        // 2 MiB extra makes the first query too short, and the retried buffer fits, so exactly two
        // queries run.
        var growing = new FakeNativeApi { ExtraRequired = 2 * 1024 * 1024 };
        Assert.Equal(OpenHandleScanStatus.Completed, new OpenHandleScanner(growing).Scan(TargetId).Status);
        Assert.Equal(2, growing.Queries);

        // 65 MiB extra goes past the largest buffer the scanner will try, so the scan stops with a
        // single limit issue.
        var endless = new FakeNativeApi { ExtraRequired = 65 * 1024 * 1024 };
        var result = new OpenHandleScanner(endless).Scan(TargetId);
        Assert.Equal(OpenHandleScanStatus.Failed, result.Status);
        Assert.Equal(OpenHandleScanIssueReason.SnapshotLimitExceeded, Assert.Single(result.Issues).Reason);
    }

    [Fact]
    public void Scan_FailsButKeepsFindingsWhenTheTargetExitsDuringTheScan()
    {
        // The target is reported running for one check and exited after that.
        var native = new FakeNativeApi { RunningChecksBeforeExit = 1 };
        native.Entries.Add(Entry(1234, VmRead));

        var result = new OpenHandleScanner(native).Scan(TargetId);

        Assert.Equal(OpenHandleScanStatus.Failed, result.Status);
        Assert.Equal(OpenHandleScanIssueReason.TargetExited, Assert.Single(result.Issues).Reason);
        Assert.Single(result.Findings);
    }
}
