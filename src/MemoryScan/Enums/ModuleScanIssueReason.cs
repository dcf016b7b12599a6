/*
 * Problems that can stop or weaken a module scan of a process.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Enums;

public enum ModuleScanIssueReason
{
    TargetUnavailable,
    TargetExited,
    ModuleEnumerationFailed,
    ModuleFileUnavailable
}
