using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace L4D2AntiCheat.Client.Trust.Native;

/// <summary>
/// Layout of BY_HANDLE_FILE_INFORMATION; the three file times are 64-bit FILETIME values,
/// which are two DWORDs and so aligned to 4 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 4)]
internal struct ByHandleFileInformation
{
    public uint FileAttributes;
    public long CreationTime;
    public long LastAccessTime;
    public long LastWriteTime;
    public uint Volume;
    public uint SizeHigh;
    public uint SizeLow;
    public uint NumberOfLinks;
    public uint IndexHigh;
    public uint IndexLow;
}

internal static class FileNativeMethods
{
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetFileInformationByHandle(SafeFileHandle file, out ByHandleFileInformation information);
}
