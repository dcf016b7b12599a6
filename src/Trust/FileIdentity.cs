/*
 * Tells whether two open streams refer to the same file by comparing volume serial and file index
 * read from their handles, regardless of path.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using L4D2AntiCheat.Client.Trust.Native;
namespace L4D2AntiCheat.Client.Trust;

static class FileIdentity
{
    public static bool Same(FileStream left, FileStream right)
    {
        if (!FileNativeMethods.GetFileInformationByHandle(left.SafeFileHandle, out var l)
            || !FileNativeMethods.GetFileInformationByHandle(right.SafeFileHandle, out var r))
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        return l.Volume == r.Volume && l.IndexHigh == r.IndexHigh && l.IndexLow == r.IndexLow;
    }
}
