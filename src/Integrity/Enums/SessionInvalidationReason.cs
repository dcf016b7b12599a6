/*
 * Reasons a session is invalidated, covering Steam identity, initial and periodic integrity
 * checks, manifest file locking and changes, watchers, protected paths, memory handles and module
 * scans.
 */
namespace L4D2AntiCheat.Client.Integrity.Enums;

public enum SessionInvalidationReason
{
    SteamIdentityChanged,
    InitialIntegrityCheckFailed,
    ManifestFileLockFailed,
    MonitoringStartFailed,
    FileSystemWatcherFailed,
    ProtectedPathCheckFailed,
    MemoryScanFailed,
    MemoryScanIncomplete,
    ManifestFileModified,
    UnexpectedFileInProtectedPath,
    PeriodicIntegrityCheckFailed,
    PeriodicIntegrityCheckError,
    UnauthorizedMemoryHandle,
    ModuleScanFailed,
    ModuleScanIncomplete,
    UnexpectedModuleLoaded
}
