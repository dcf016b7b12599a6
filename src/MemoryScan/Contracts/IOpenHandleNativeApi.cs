/*
 * Wraps the native calls that open-handle scanning uses: enabling the debug privilege, opening
 * processes, querying and duplicating handles, and reading process ids, names, run state and
 * identity, plus closing handles. Failing calls return an error code through an out parameter.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Contracts;

internal interface IOpenHandleNativeApi
{
    bool EnableDebugPrivilege(out int error);
    nint OpenProcess(uint access, int processId, out int error);
    int QueryHandles(nint buffer, int size, out int requiredSize);
    bool DuplicateHandle(nint owner, nint handle, out nint duplicate, out int error);
    int GetProcessId(nint handle, out int error);
    bool IsRunning(nint handle, out int error);
    string GetProcessName(int processId);
    (string? Path, long StartTimeTicks) GetProcessIdentity(int processId);
    void CloseHandle(nint handle);
}
