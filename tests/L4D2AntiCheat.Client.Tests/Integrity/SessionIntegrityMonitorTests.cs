/*
 * Tests a session integrity monitor that joins a file check and a protected-folder scan at start
 * with repeating handle and module scans, and records the first reason a session is invalidated.
 * One ProcessDoubles object stands in for the handle scanner, the module scanner and the trust
 * policy. It holds a reference back to the monitor, so each handle scan can record whether the
 * session was already invalidated before that scan ran. The constructor builds a two-file manifest
 * in a temp install and passes 5 ms intervals, so background cycles repeat quickly. Tests that
 * depend on those cycles poll with WaitUntil.
 */
using L4D2AntiCheat.Client.Integrity;
using L4D2AntiCheat.Client.Integrity.Enums;
using L4D2AntiCheat.Client.Integrity.Models;
using L4D2AntiCheat.Client.MemoryScan.Contracts;
using L4D2AntiCheat.Client.MemoryScan.Enums;
using L4D2AntiCheat.Client.MemoryScan.Models;
using L4D2AntiCheat.Client.MemoryScan.Results;
using L4D2AntiCheat.Client.Trust.Contracts;
using L4D2AntiCheat.Client.Trust.Enums;
using L4D2AntiCheat.Client.Trust.Results;

namespace L4D2AntiCheat.Client.Tests.Integrity;

public sealed class SessionIntegrityMonitorTests : IDisposable
{
    /// <summary>Process scans play back the given results, then report clean cycles.</summary>
    private sealed class ProcessDoubles : IOpenHandleScanner, IModuleScanner, IBinaryTrustPolicy
    {
        /// <summary>
        /// Each handle scan dequeues its status from here; once the queue is empty, every later
        /// scan reports Completed.
        /// </summary>
        public Queue<OpenHandleScanStatus> HandleScans = new();
        public ModuleScanStatus ModuleScan = ModuleScanStatus.Completed;
        public TrustStatus OwnerTrust = TrustStatus.Approved;
        /// <summary>
        /// The scan thread appends to this list while the test reads it, so both sides lock on the
        /// list.
        /// </summary>
        public List<bool> InvalidatedBeforeScan = [];
        public SessionIntegrityMonitor? Monitor;

        OpenHandleScanResult IOpenHandleScanner.Scan(int targetProcessId)
        {
            // IsInvalidated is read before this scan's result goes back, so each entry shows the
            // state that earlier cycles left.
            lock (InvalidatedBeforeScan) InvalidatedBeforeScan.Add(Monitor!.IsInvalidated);
            var status = HandleScans.TryDequeue(out var next) ? next : OpenHandleScanStatus.Completed;
            // Every scan reports the same finding, owner 77 with access 0x10. Whether it counts
            // against the session depends only on what CheckProcess returns for it.
            return new(status, [new OpenHandleFinding(77, "tool", 0x10)], []);
        }

        ModuleScanResult IModuleScanner.Scan(int targetProcessId) => new(ModuleScan, [], []);
        public TrustResult CheckModule(string path, string installRoot) => new(TrustStatus.Approved, path);
        /// <summary>
        /// The finding is ignored and OwnerTrust is returned, so setting OwnerTrust to Rejected
        /// makes the reported owner untrusted.
        /// </summary>
        public TrustResult CheckProcess(OpenHandleFinding finding) => new(OwnerTrust, "tool");
    }

    private readonly TempInstall _install = new();
    private readonly ProcessDoubles _process = new();
    private readonly SessionIntegrityMonitor _monitor;

    public SessionIntegrityMonitorTests()
    {
        // Add writes both files to disk and returns entries holding their clean size and hash, so
        // a fresh install matches the manifest.
        var manifest = new TestManifest(_install.Add("left4dead2/bin/client.dll", "client"),
            _install.Add("left4dead2/models/infected/boomer.mdl", "boomer"));
        // The same 5 ms span is passed as both interval arguments.
        var tick = TimeSpan.FromMilliseconds(5);
        _monitor = new(new FileIntegrityVerifier(manifest), new ProtectedPathScanner(manifest), manifest,
            _process, _process, _process, tick, tick);
        // Monitor has to be set before any memory scan starts, because Scan dereferences it.
        _process.Monitor = _monitor;
    }

    public void Dispose()
    {
        _monitor.Dispose();
        _install.Dispose();
    }

    /// <summary>
    /// Polls every 10 ms for up to 10 seconds and returns quietly on timeout; the asserts that
    /// follow then report the failure.
    /// </summary>
    private void WaitUntil(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(10);
    }

    [Fact]
    public void Start_OnACleanInstallGetsReady_AndASteamChangeInvalidates()
    {
        _monitor.Start(_install.Root);
        Assert.True(_monitor.IsReady);
        Assert.False(_monitor.IsInvalidated);

        // The install was clean, so this call is the first invalidation and its reason is the one
        // recorded.
        _monitor.InvalidateSteamIdentity();

        Assert.Equal(SessionInvalidationReason.SteamIdentityChanged, _monitor.Invalidation!.Reason);
    }

    [Fact]
    public void Start_WithABadFileInvalidates()
    {
        // New content changes the file's size and hash, so the check made by Start fails.
        _install.Write("left4dead2/bin/client.dll", "cheat!");

        _monitor.Start(_install.Root);

        Assert.Equal(SessionInvalidationReason.InitialIntegrityCheckFailed, _monitor.Invalidation!.Reason);
    }

    [Fact]
    public void NewFileInAProtectedFolderInvalidates_AndTheFirstReasonStays()
    {
        _monitor.Start(_install.Root);

        // glow.mdl is not in the manifest but lies in the same folder as boomer.mdl, so the
        // background scan reports it.
        _install.Write("left4dead2/models/infected/glow.mdl", "glow");
        WaitUntil(() => _monitor.IsInvalidated);
        // A second invalidation comes after the file one and must not replace it; the first reason
        // and its path are kept.
        _monitor.InvalidateSteamIdentity();

        Assert.Equal(new SessionInvalidation(SessionInvalidationReason.UnexpectedFileInProtectedPath, "left4dead2/models/infected/glow.mdl"),
            _monitor.Invalidation);
    }

    [Fact]
    public void RejectedHandleOwnerInvalidates()
    {
        _process.OwnerTrust = TrustStatus.Rejected;

        _monitor.StartMemoryScan(1);
        WaitUntil(() => _monitor.IsInvalidated);

        Assert.Equal(SessionInvalidationReason.UnauthorizedMemoryHandle, _monitor.Invalidation!.Reason);
    }

    [Fact]
    public void ThreeIncompleteMemoryScansInARowInvalidate_FewerOnlyCount()
    {
        // Trace: scans 1 and 2 are Incomplete, scan 3 is Completed and breaks the run, and scans 4
        // to 6 are Incomplete, three in a row, so the session is invalidated before scan 7.
        _process.HandleScans = new([OpenHandleScanStatus.Incomplete, OpenHandleScanStatus.Incomplete, OpenHandleScanStatus.Completed,
            OpenHandleScanStatus.Incomplete, OpenHandleScanStatus.Incomplete, OpenHandleScanStatus.Incomplete]);

        _monitor.StartMemoryScan(1);
        WaitUntil(() => _process.InvalidatedBeforeScan.Count > 6);

        lock (_process.InvalidatedBeforeScan)
            Assert.Equal([false, false, false, false, false, false, true], _process.InvalidatedBeforeScan.Take(7));
        Assert.Equal(SessionInvalidationReason.MemoryScanIncomplete, _monitor.Invalidation!.Reason);
        // The count totals every incomplete cycle, the two before the break plus the three after
        // it, even though only the last run invalidated.
        Assert.Equal(5, _monitor.Statistics.MemoryScanIncompleteCycles);
    }

    [Fact]
    public void FailedModuleScanInvalidates()
    {
        _process.ModuleScan = ModuleScanStatus.Failed;

        _monitor.StartModuleScan(1);
        WaitUntil(() => _monitor.IsInvalidated);

        Assert.Equal(SessionInvalidationReason.ModuleScanFailed, _monitor.Invalidation!.Reason);
        // A failed cycle still counts as a module scan cycle.
        Assert.True(_monitor.Statistics.ModuleScanCycles > 0);
    }
}
