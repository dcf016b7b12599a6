using L4D2AntiCheat.Client.Integrity.Contracts;
using L4D2AntiCheat.Client.Integrity.Enums;
using L4D2AntiCheat.Client.Integrity.Models;
using L4D2AntiCheat.Client.Manifest.Contracts;
using L4D2AntiCheat.Client.MemoryScan.Contracts;
using L4D2AntiCheat.Client.MemoryScan.Enums;
using L4D2AntiCheat.Client.Telemetry;
using L4D2AntiCheat.Client.Trust.Contracts;
using L4D2AntiCheat.Client.Trust.Enums;
using L4D2AntiCheat.Client.Trust.Results;

namespace L4D2AntiCheat.Client.Integrity;

/// <summary>
/// Watches one game session: the game files from Start on, and the game process once its scans
/// start. The first reason recorded invalidates the session for good.
/// </summary>
public sealed class SessionIntegrityMonitor(
    IFileIntegrityVerifier verifier,
    IProtectedPathScanner protectedPathScanner,
    IManifestRepository manifest,
    IOpenHandleScanner openHandleScanner,
    IModuleScanner moduleScanner,
    IBinaryTrustPolicy trustPolicy,
    TimeSpan? memoryScanInterval = null,
    TimeSpan? moduleScanInterval = null,
    TimeSpan? periodicCheckInterval = null,
    long periodicCheckBytesPerSecond = 8 * 1024 * 1024) : ISessionIntegrityMonitor
{
    /// <summary>Incomplete cycles in a row that invalidate the session.</summary>
    private const int IncompleteCycleLimit = 3;

    private readonly CancellationTokenSource _stopping = new();
    private readonly List<FileStream> _heldFiles = [];
    private FileSystemWatcher? _watcher;
    private SessionInvalidation? _invalidation;
    private volatile bool _ready;
    private string _installRoot = "";
    private int _memoryScanCycles, _memoryScanIncompleteCycles, _moduleScanCycles, _moduleScanIncompleteCycles;
    private int _memoryIncompleteRun, _moduleIncompleteRun;

    public bool IsInvalidated => Invalidation is not null;
    public bool IsReady => _ready;
    public SessionInvalidation? Invalidation => Volatile.Read(ref _invalidation);

    public SessionStatistics Statistics => new(
        Volatile.Read(ref _memoryScanCycles),
        Volatile.Read(ref _memoryScanIncompleteCycles),
        Volatile.Read(ref _moduleScanCycles),
        Volatile.Read(ref _moduleScanIncompleteCycles));

    public void InvalidateSteamIdentity() => Invalidate(SessionInvalidationReason.SteamIdentityChanged, null);

    public void Start(string installRoot)
    {
        _installRoot = installRoot;
        try
        {
            var violations = verifier.Verify(installRoot);
            if (violations.Count > 0)
            {
                Invalidate(SessionInvalidationReason.InitialIntegrityCheckFailed, Describe(violations));
                return;
            }

            TelemetryLog.Tagged("IntegrityCheckPassed").Information("Integrity check passed for {FileCount} files", manifest.GetEntries().Count);
            if (!HoldManifestFiles(installRoot)) return;

            var pathViolations = protectedPathScanner.Scan(installRoot, cancellationToken: _stopping.Token);
            if (pathViolations.Count > 0)
            {
                Invalidate(SessionInvalidationReason.ProtectedPathCheckFailed, Describe(pathViolations));
                return;
            }

            StartWatcher(installRoot);
            Repeat(periodicCheckInterval ?? TimeSpan.FromMinutes(10), PeriodicCheckAsync, SessionInvalidationReason.PeriodicIntegrityCheckError);
        }
        catch (Exception exception)
        {
            Invalidate(SessionInvalidationReason.MonitoringStartFailed, exception.Message);
        }
        finally
        {
            _ready = true;
        }
    }

    public void StartMemoryScan(int gameProcessId)
        => Repeat(memoryScanInterval ?? TimeSpan.FromSeconds(5), _ => Task.Run(() => RunMemoryScanCycle(gameProcessId)), SessionInvalidationReason.MemoryScanFailed);

    public void StartModuleScan(int gameProcessId)
        => Repeat(moduleScanInterval ?? TimeSpan.FromSeconds(10), _ => Task.Run(() => RunModuleScanCycle(gameProcessId)), SessionInvalidationReason.ModuleScanFailed);

    public void Dispose()
    {
        _stopping.Cancel();
        _watcher?.Dispose();
        lock (_heldFiles)
        {
            foreach (var file in _heldFiles) file.Dispose();
            _heldFiles.Clear();
        }
    }

    /// <summary>
    /// Opening every manifest file with read-only sharing keeps it from being rewritten while the
    /// session runs.
    /// </summary>
    private bool HoldManifestFiles(string installRoot)
    {
        foreach (var entry in manifest.GetEntries())
        {
            try
            {
                var file = new FileStream(Path.Combine(installRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar)),
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                lock (_heldFiles) _heldFiles.Add(file);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                Invalidate(SessionInvalidationReason.ManifestFileLockFailed, entry.Path);
                return false;
            }
        }

        return true;
    }

    private void StartWatcher(string installRoot)
    {
        _watcher = new FileSystemWatcher(installRoot)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
        };
        _watcher.Created += (_, change) => OnFileChange(change.FullPath, false);
        _watcher.Changed += (_, change) => OnFileChange(change.FullPath, false);
        // Deleting or renaming a folder above a protected folder swaps the protected folder too.
        _watcher.Deleted += (_, change) => OnFileChange(change.FullPath, true);
        _watcher.Renamed += (_, change) =>
        {
            OnFileChange(change.OldFullPath, true);
            OnFileChange(change.FullPath, true);
        };
        _watcher.Error += (_, error) => Invalidate(SessionInvalidationReason.FileSystemWatcherFailed, error.GetException().Message);
        _watcher.EnableRaisingEvents = true;
    }

    private void OnFileChange(string fullPath, bool includeAncestors)
    {
        var relativePath = Path.GetRelativePath(_installRoot, fullPath).Replace(Path.DirectorySeparatorChar, '/');
        if (manifest.TryGetEntry(relativePath, out _))
            Invalidate(SessionInvalidationReason.ManifestFileModified, relativePath);
        else if (ProtectedPaths.IsAffected(relativePath, includeAncestors) || ProtectedPaths.IsPackage(relativePath))
            Invalidate(SessionInvalidationReason.UnexpectedFileInProtectedPath, relativePath);
    }

    private async Task PeriodicCheckAsync(CancellationToken cancellationToken)
    {
        var violations = await verifier.VerifyAsync(_installRoot, periodicCheckBytesPerSecond, cancellationToken).ConfigureAwait(false);
        if (violations.Count > 0) Invalidate(SessionInvalidationReason.PeriodicIntegrityCheckFailed, Describe(violations));

        var unexpected = protectedPathScanner.Scan(_installRoot, verifyKnownFiles: false, cancellationToken);
        if (unexpected.Count > 0) Invalidate(SessionInvalidationReason.UnexpectedFileInProtectedPath, Describe(unexpected));
    }

    private void RunMemoryScanCycle(int gameProcessId)
    {
        Interlocked.Increment(ref _memoryScanCycles);
        var result = openHandleScanner.Scan(gameProcessId);
        if (result.Status is OpenHandleScanStatus.Failed)
        {
            Invalidate(SessionInvalidationReason.MemoryScanFailed, string.Join(", ", result.Issues.Select(issue => issue.Reason)));
            return;
        }

        var outcome = Judge(result.Findings, result.Status is OpenHandleScanStatus.Incomplete, trustPolicy.CheckProcess, (finding, trust) =>
        {
            TelemetryLog.Tagged("UnauthorizedMemoryHandle").Warning(
                "{OwnerProcessName} ({OwnerProcessId}) holds a handle to the game with access {GrantedAccess}: {TrustDetail}",
                finding.OwnerProcessName, finding.OwnerProcessId, finding.GrantedAccess, trust.Detail);
            Invalidate(SessionInvalidationReason.UnauthorizedMemoryHandle, trust.Detail);
        });
        Count(outcome, ref _memoryScanIncompleteCycles, ref _memoryIncompleteRun, SessionInvalidationReason.MemoryScanIncomplete);
    }

    private void RunModuleScanCycle(int gameProcessId)
    {
        Interlocked.Increment(ref _moduleScanCycles);
        var result = moduleScanner.Scan(gameProcessId);
        if (result.Status is ModuleScanStatus.Failed)
        {
            Invalidate(SessionInvalidationReason.ModuleScanFailed, string.Join(", ", result.Issues.Select(issue => issue.Reason)));
            return;
        }

        var outcome = Judge(result.Modules, result.Status is ModuleScanStatus.Incomplete,
            module => trustPolicy.CheckModule(module.ModulePath, _installRoot), (module, trust) =>
            {
                TelemetryLog.Tagged("UnexpectedModule").Warning("Unexpected module {ModulePath} loaded: {TrustDetail}",
                    module.ModulePath, trust.Detail);
                Invalidate(SessionInvalidationReason.UnexpectedModuleLoaded, module.ModulePath);
            });
        Count(outcome, ref _moduleScanIncompleteCycles, ref _moduleIncompleteRun, SessionInvalidationReason.ModuleScanIncomplete);
    }

    /// <summary>
    /// Asks the trust policy about everything a scan found: a rejected item is reported, an
    /// undecided one leaves the cycle incomplete.
    /// </summary>
    private static ScanOutcome Judge<T>(IEnumerable<T> items, bool scanIncomplete, Func<T, TrustResult> check, Action<T, TrustResult> reject)
    {
        var outcome = scanIncomplete ? ScanOutcome.Incomplete : ScanOutcome.Clean;
        foreach (var item in items)
        {
            var trust = check(item);
            if (trust.Status is TrustStatus.Rejected)
            {
                reject(item, trust);
                outcome = ScanOutcome.Rejected;
            }
            else if (trust.Status is TrustStatus.Unavailable && outcome is ScanOutcome.Clean)
            {
                outcome = ScanOutcome.Incomplete;
            }
        }

        return outcome;
    }

    /// <summary>
    /// A scan's cycles run one after another, so the run of incomplete cycles needs no lock.
    /// </summary>
    private void Count(ScanOutcome outcome, ref int incompleteCycles, ref int incompleteRun, SessionInvalidationReason reason)
    {
        if (outcome is not ScanOutcome.Incomplete)
        {
            incompleteRun = 0;
            return;
        }

        Interlocked.Increment(ref incompleteCycles);
        if (++incompleteRun >= IncompleteCycleLimit)
            Invalidate(reason, $"{incompleteRun} incomplete scans in a row");
    }

    /// <summary>
    /// Runs a cycle every interval until Dispose; a cycle that throws invalidates with the given
    /// reason.
    /// </summary>
    private void Repeat(TimeSpan interval, Func<CancellationToken, Task> cycle, SessionInvalidationReason failureReason)
        => _ = Task.Run(async () =>
        {
            try
            {
                using var timer = new PeriodicTimer(interval);
                while (await timer.WaitForNextTickAsync(_stopping.Token).ConfigureAwait(false))
                    await cycle(_stopping.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                Invalidate(failureReason, exception.Message);
            }
        });

    private void Invalidate(SessionInvalidationReason reason, string? detail)
    {
        if (Interlocked.CompareExchange(ref _invalidation, new SessionInvalidation(reason, detail), null) is null)
            TelemetryLog.Tagged("SessionInvalidated").Warning("Session invalidated: {InvalidationReason} {InvalidationDetail}", reason, detail);
    }

    private static string Describe(IEnumerable<FileIntegrityViolation> violations)
        => string.Join(", ", violations.Select(violation => $"{violation.Path} ({violation.Reason})"));

    private static string Describe(IEnumerable<ProtectedPathViolation> violations)
        => string.Join(", ", violations.Select(violation => $"{violation.RelativePath} ({violation.Category})"));
}
