/*
 * Turns the device path of a file mapped at an address in another process into a drive-letter
 * path. It does this by matching each logical drive's device name as a prefix.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
namespace L4D2AntiCheat.Client.Trust;

static class MappedFilePath
{
    [DllImport("psapi.dll", EntryPoint = "GetMappedFileNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint GetMappedFileName(nint process, nint address, StringBuilder name, int size);

    [DllImport("kernel32.dll", EntryPoint = "QueryDosDeviceW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern uint QueryDosDevice(string device, StringBuilder target, int size);
    public static string Resolve(nint process, nint address)
    {
        var native = new StringBuilder(32768);
        if (GetMappedFileName(process, address, native, native.Capacity) == 0)
            throw new Win32Exception(Marshal.GetLastPInvokeError());
        var value = native.ToString();
        foreach (var drive in Environment.GetLogicalDrives())
        {
            native.Clear();
            // drive[..2] turns a root such as C:\ into C:; drives whose device name cannot be read
            // are skipped.
            if (QueryDosDevice(drive[..2], native, native.Capacity) == 0) continue;
            var device = native.ToString();
            // If C: maps to \Device\HarddiskVolume3, then \Device\HarddiskVolume3\a.dll becomes
            // C:\a.dll; the added backslash keeps Volume3 from matching Volume30.
            if (value.StartsWith(device + '\\', StringComparison.OrdinalIgnoreCase))
                return drive[..2] + value[device.Length..];
        }
        throw new IOException("Cannot resolve mapped module path: " + value);
    }
}
