/*
 * Runs an open-handle scan for a target process id and reports the result.
 */
using L4D2AntiCheat.Client.MemoryScan.Results;

namespace L4D2AntiCheat.Client.MemoryScan.Contracts;

public interface IOpenHandleScanner
{
    OpenHandleScanResult Scan(int targetProcessId);
}
