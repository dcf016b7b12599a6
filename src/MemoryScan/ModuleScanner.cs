/*
 * Lists the modules loaded in a target process and names each one by the file that is actually
 * mapped at its base address. Scan opens the process, and TryEnumerate collects the module base
 * addresses. Each base address is then passed to MappedFilePath.Resolve. If the process cannot be
 * opened or its modules cannot be listed, the result is Failed with a single issue. A module whose
 * file cannot be resolved adds an issue, and the other modules are still listed. The process
 * handle is closed in a finally block on every path after OpenProcess succeeds.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using L4D2AntiCheat.Client.MemoryScan.Contracts;
using L4D2AntiCheat.Client.MemoryScan.Enums;
using L4D2AntiCheat.Client.MemoryScan.Models;
using L4D2AntiCheat.Client.MemoryScan.Native;
using L4D2AntiCheat.Client.MemoryScan.Results;
using L4D2AntiCheat.Client.Trust;

namespace L4D2AntiCheat.Client.MemoryScan;

/// <summary>
/// Lists the modules of the target process by the files actually mapped at their base addresses,
/// not by the names the module list claims.
/// </summary>
public sealed class ModuleScanner : IModuleScanner
{
    // PROCESS_QUERY_INFORMATION | PROCESS_VM_READ | SYNCHRONIZE
    private const uint TargetProcessAccess = 0x00100410;

    public ModuleScanResult Scan(int targetProcessId)
    {
        nint process = NativeMethods.OpenProcess(TargetProcessAccess, false, targetProcessId);
        if (process == IntPtr.Zero)
        {
            // The last error is read straight after OpenProcess, before any other call can
            // overwrite it.
            return Failed(ModuleScanIssueReason.TargetUnavailable, Marshal.GetLastWin32Error());
        }

        try
        {
            if (!TryEnumerate(process, out nint[] modules, out int error))
            {
                // An exited process cannot be enumerated, which is no enumeration fault.
                bool exited = NativeMethods.WaitForSingleObject(process, 0) == NativeMethods.WAIT_OBJECT_0;
                // The zero timeout only polls the process and never blocks. The SYNCHRONIZE right
                // in the access mask is what lets this wait run on the handle.
                return Failed(exited ? ModuleScanIssueReason.TargetExited : ModuleScanIssueReason.ModuleEnumerationFailed, error);
            }

            List<LoadedModule> loaded = [];
            List<ModuleScanIssue> issues = [];
            foreach (nint module in modules)
            {
                try
                {
                    string path = MappedFilePath.Resolve(process, module);
                    loaded.Add(new(Path.GetFileName(path), path));
                }
                catch (Exception ex) when (ex is Win32Exception or IOException)
                {
                    // A Win32Exception carries a native error code, but an IOException does not,
                    // so its issue records 0.
                    issues.Add(new(ModuleScanIssueReason.ModuleFileUnavailable, (ex as Win32Exception)?.NativeErrorCode ?? 0));
                }
            }

            // The result is Completed only if every module resolved. For example, 120 modules with
            // 2 failures gives Incomplete, with 118 loaded modules and 2 issues.
            return new(issues.Count == 0 ? ModuleScanStatus.Completed : ModuleScanStatus.Incomplete, loaded, issues);
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }

    private static bool TryEnumerate(nint process, out nint[] modules, out int error)
    {
        modules = [];
        int needed = 0;
        // Modules can load between the calls, so the list is read until it fits the buffer.
        do
        {
            // The first pass has needed = 0, so the buffer holds 64 entries. If needed then
            // reports 1200 bytes on a 64-bit process, the next buffer holds 1200/8 + 64 = 214
            // entries.
            modules = new nint[needed / IntPtr.Size + 64];
            if (!NativeMethods.EnumProcessModulesEx(process, modules, modules.Length * IntPtr.Size, out needed, NativeMethods.LIST_MODULES_ALL))
            {
                error = Marshal.GetLastWin32Error();
                return false;
            }
        }
        while (needed > modules.Length * IntPtr.Size);

        // needed is a byte count, so the array is trimmed to the entries actually filled. For
        // example, 800 bytes on 64-bit keeps 100 handles.
        modules = modules[..(needed / IntPtr.Size)];
        error = 0;
        return true;
    }

    /// <summary>
    /// A failed scan carries no modules and exactly one issue.
    /// </summary>
    private static ModuleScanResult Failed(ModuleScanIssueReason reason, int error)
        => new(ModuleScanStatus.Failed, [], [new(reason, error)]);
}
