/*
 * Overall state of an open-handle scan: completed, incomplete, or failed.
 */
namespace L4D2AntiCheat.Client.MemoryScan.Enums;

public enum OpenHandleScanStatus { Completed, Incomplete, Failed }
