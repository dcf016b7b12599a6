/*
 * These mirror the Windows PROCESS_BASIC_INFORMATION and PROCESS_INFORMATION layouts, so field
 * order and the nint and int widths must stay as declared for native marshalling.
 */
namespace L4D2AntiCheat.Client.GameLaunch.Native;

internal struct ProcessBasicInformation
{
    public nint ExitStatus;
    public nint PebBaseAddress;
    public nint AffinityMask;
    public nint BasePriority;
    public nint UniqueProcessId;
    public nint InheritedFromUniqueProcessId;
}

internal struct ProcessInformation
{
    public nint Process;
    public nint Thread;
    public int ProcessId;
    public int ThreadId;
}
