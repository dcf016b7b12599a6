/*
 * Bundles a module scan's status with the modules found and any issues recorded during the scan.
 */
using L4D2AntiCheat.Client.MemoryScan.Enums;
using L4D2AntiCheat.Client.MemoryScan.Models;

namespace L4D2AntiCheat.Client.MemoryScan.Results;

public sealed record ModuleScanResult(
    ModuleScanStatus Status,
    IReadOnlyList<LoadedModule> Modules,
    IReadOnlyList<ModuleScanIssue> Issues);
