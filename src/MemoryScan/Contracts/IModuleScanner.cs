/*
 * Scans the modules of a target process by id and reports the result.
 */
using L4D2AntiCheat.Client.MemoryScan.Results;

namespace L4D2AntiCheat.Client.MemoryScan.Contracts;

public interface IModuleScanner
{
    ModuleScanResult Scan(int targetProcessId);
}
