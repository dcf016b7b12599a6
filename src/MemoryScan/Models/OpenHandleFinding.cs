/*
 * Describes one process found holding an open handle, with the handle's granted access mask.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Models;

public sealed record OpenHandleFinding(
    int OwnerProcessId,
    string? OwnerProcessName,
    uint GrantedAccess,
    string? OwnerExecutablePath = null,
    long OwnerStartedUtcTicks = 0);
