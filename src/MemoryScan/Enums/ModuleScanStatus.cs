/*
 * Overall state of a module scan: completed, incomplete, or failed.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Enums;

public enum ModuleScanStatus { Completed, Incomplete, Failed }
