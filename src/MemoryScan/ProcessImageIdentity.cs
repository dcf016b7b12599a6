/*
 * Reads a process's full executable path and creation time through Win32 calls, returning null
 * when the process cannot be opened or either query fails. Runs builds on TryRead to compare the
 * running image against an expected path.
 */
using L4D2AntiCheat.Client.MemoryScan.Native;

namespace L4D2AntiCheat.Client.MemoryScan;

internal static class ProcessImageIdentity
{
    /// <summary>Whether the process runs the given executable, compared as Windows compares paths.</summary>
    public static bool Runs(int processId, string executablePath)
        => TryRead(processId) is { } identity
           && string.Equals(Path.GetFullPath(identity.Path), Path.GetFullPath(executablePath), StringComparison.OrdinalIgnoreCase);

    public static (string Path, long StartTimeTicks)? TryRead(int processId)
    {
        // Limited query rights are enough for both the image name and the process times.
        nint process = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // 32768 characters covers the longest extended-length Windows path. The length goes in
            // as the buffer size and comes back as the number of characters written, and flag 0
            // asks for the Win32 path form.
            char[] buffer = new char[32768];
            uint length = (uint)buffer.Length;
            if (!NativeMethods.QueryFullProcessImageName(process, 0, buffer, ref length))
            {
                return null;
            }

            if (!NativeMethods.GetProcessTimes(process, out long created, out _, out _, out _))
            {
                return null;
            }

            // The creation FILETIME is converted to UTC DateTime ticks.
            return (new string(buffer, 0, (int)length), DateTime.FromFileTimeUtc(created).Ticks);
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }
}
