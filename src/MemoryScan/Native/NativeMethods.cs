/*
 * Gathers the Windows constants and P/Invoke signatures used by the memory scanning code. It also
 * defines a struct that mirrors one entry of the extended system handle snapshot. Functions from
 * kernel32, advapi32 and psapi set the thread's last error, so callers read it with
 * Marshal.GetLastWin32Error. The ntdll query returns an NTSTATUS value directly instead.
 */
using System.Runtime.InteropServices;

namespace L4D2AntiCheat.Client.MemoryScan.Native;

/// <summary>
/// One entry of the extended system handle snapshot, in native field order.
/// </summary>
internal struct SystemHandleTableEntryInfoEx
{
    /// <summary>
    /// nint and nuint follow the pointer size, so the size of the struct differs between 32-bit and
    /// 64-bit processes.
    /// </summary>
    public nint Object;
    public nuint UniqueProcessId;
    /// <summary>
    /// This is the handle's value inside its owning process, not in this one.
    /// </summary>
    public nint HandleValue;
    /// <summary>
    /// This is the access mask that was granted when the handle was opened.
    /// </summary>
    public uint GrantedAccess;
    public ushort CreatorBackTraceIndex;
    public ushort ObjectTypeIndex;
    public uint HandleAttributes;
    public uint Reserved;
}

internal static class NativeMethods
{
    public const int STATUS_SUCCESS = 0;
    /// <summary>
    /// NTSTATUS codes have the high bit set, so the value is cast unchecked to compare with the int
    /// that NtQuerySystemInformation returns.
    /// </summary>
    public const int STATUS_INFO_LENGTH_MISMATCH = unchecked((int)0xC0000004);
    /// <summary>
    /// This is passed as the information class argument to NtQuerySystemInformation.
    /// </summary>
    public const int SystemExtendedHandleInformation = 64;
    public const int SYSTEM_PROCESS_ID = 4;
    /// <summary>
    /// These Win32 error codes are compared against values read with Marshal.GetLastWin32Error.
    /// </summary>
    public const int ERROR_ACCESS_DENIED = 5;
    public const int ERROR_NOT_ALL_ASSIGNED = 1300;
    public const uint PROCESS_DUP_HANDLE = 0x0040;
    public const uint PROCESS_VM_READ = 0x0010;
    public const uint PROCESS_QUERY_INFORMATION = 0x0400;
    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
    public const uint TOKEN_QUERY = 0x0008;
    public const uint SE_PRIVILEGE_ENABLED = 0x00000002;
    /// <summary>
    /// These are the WaitForSingleObject results for a signalled handle and for an expired timeout.
    /// </summary>
    public const uint WAIT_OBJECT_0 = 0x00000000;
    public const uint WAIT_TIMEOUT = 0x00000102;
    /// <summary>
    /// This filter asks EnumProcessModulesEx for both 32-bit and 64-bit modules.
    /// </summary>
    public const uint LIST_MODULES_ALL = 0x03;

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    /// <summary>
    /// GetCurrentProcess returns a pseudo-handle that never has to be closed, so it does not set a
    /// last error.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int GetProcessId(nint process);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DuplicateHandle(nint sourceProcess, nint sourceHandle, nint targetProcess,
        out nint targetHandle, uint desiredAccess, bool inheritHandle, uint options);

    /// <summary>
    /// size is passed in as the buffer's length in characters and comes back as the number of
    /// characters written.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool QueryFullProcessImageName(nint process, uint flags, char[] exeName, ref uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetProcessTimes(nint process, out long creationTime, out long exitTime,
        out long kernelTime, out long userTime);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint process, uint desiredAccess, out nint token);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool LookupPrivilegeValue(string? systemName, string name, out LuidStruct luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool AdjustTokenPrivileges(nint token, bool disableAllPrivileges, ref TokenPrivileges newState,
        int bufferLength, nint previousState, nint returnLength);

    /// <summary>
    /// The NTSTATUS result is returned directly, so no SetLastError is declared.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQuerySystemInformation(int systemInformationClass, nint systemInformation,
        int systemInformationLength, out int returnLength);

    /// <summary>
    /// size and needed are byte counts, not entry counts.
    /// </summary>
    [DllImport("psapi.dll", SetLastError = true)]
    public static extern bool EnumProcessModulesEx(nint process, [Out] nint[]? modules, int size, out int needed,
        uint filterFlag);
}
