/*
 * Wraps the NativeMethods calls that OpenHandleScanner needs behind IOpenHandleNativeApi. Each
 * wrapper reads the last error right after its native call, reports it through an out parameter,
 * and reports 0 on success. Handles returned by OpenProcess and DuplicateHandle belong to the
 * caller, who releases them through CloseHandle. EnableDebugPrivilege opens this process's own
 * token, looks up the privilege's LUID, enables it, and closes the token whatever the outcome.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using L4D2AntiCheat.Client.MemoryScan.Contracts;
using L4D2AntiCheat.Client.MemoryScan.Native;

namespace L4D2AntiCheat.Client.MemoryScan;

/// <summary>
/// The Windows calls behind <see cref="OpenHandleScanner"/>.
/// </summary>
internal sealed class OpenHandleNativeApi : IOpenHandleNativeApi
{
    public bool EnableDebugPrivilege(out int error)
    {
        if (!NativeMethods.OpenProcessToken(NativeMethods.GetCurrentProcess(),
                NativeMethods.TOKEN_ADJUST_PRIVILEGES | NativeMethods.TOKEN_QUERY, out nint token))
        {
            error = Marshal.GetLastWin32Error();
            return false;
        }

        try
        {
            // A null system name looks the privilege up on the local machine.
            if (!NativeMethods.LookupPrivilegeValue(null, "SeDebugPrivilege", out LuidStruct luid))
            {
                error = Marshal.GetLastWin32Error();
                return false;
            }

            TokenPrivileges privileges = new()
            {
                PrivilegeCount = 1,
                Privileges = new() { Luid = luid, Attributes = NativeMethods.SE_PRIVILEGE_ENABLED }
            };
            // AdjustTokenPrivileges succeeds with ERROR_NOT_ALL_ASSIGNED when the token lacks the
            // privilege, so the last error is read on success too.
            bool adjusted = NativeMethods.AdjustTokenPrivileges(token, false, ref privileges, 0, 0, 0);
            error = Marshal.GetLastWin32Error();
            // Success requires both a true return and a zero last error.
            return adjusted && error == 0;
        }
        finally
        {
            NativeMethods.CloseHandle(token);
        }
    }

    public nint OpenProcess(uint access, int processId, out int error)
    {
        nint handle = NativeMethods.OpenProcess(access, false, processId);
        // A zero handle means failure, and only then is an error code read.
        error = handle == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
        return handle;
    }

    public int QueryHandles(nint buffer, int size, out int requiredSize)
        => NativeMethods.NtQuerySystemInformation(NativeMethods.SystemExtendedHandleInformation, buffer, size, out requiredSize);

    public bool DuplicateHandle(nint owner, nint handle, out nint duplicate, out int error)
    {
        // The copy lands in this process with only the limited query right, whatever access the
        // source handle held. Options 0 means the requested mask applies.
        bool duplicated = NativeMethods.DuplicateHandle(owner, handle, NativeMethods.GetCurrentProcess(), out duplicate,
            NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, 0);
        error = duplicated ? 0 : Marshal.GetLastWin32Error();
        return duplicated;
    }

    public int GetProcessId(nint handle, out int error)
    {
        int processId = NativeMethods.GetProcessId(handle);
        // GetProcessId returns 0 on failure, and that is the only case that reads an error.
        error = processId == 0 ? Marshal.GetLastWin32Error() : 0;
        return processId;
    }

    public bool IsRunning(nint handle, out int error)
    {
        uint wait = NativeMethods.WaitForSingleObject(handle, 0);
        // A signalled process has exited, which is not an error.
        error = wait is NativeMethods.WAIT_TIMEOUT or NativeMethods.WAIT_OBJECT_0 ? 0 : Marshal.GetLastWin32Error();
        // Only a timeout means the process is running. A signalled handle returns false with error
        // 0, and any other wait result returns false with the last error.
        return wait == NativeMethods.WAIT_TIMEOUT;
    }

    public string GetProcessName(int processId)
    {
        using Process process = Process.GetProcessById(processId);
        return process.ProcessName;
    }

    public (string? Path, long StartTimeTicks) GetProcessIdentity(int processId)
        => ProcessImageIdentity.TryRead(processId) ?? default;

    public void CloseHandle(nint handle) => NativeMethods.CloseHandle(handle);
}
