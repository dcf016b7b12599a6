/*
 * Internal three-way result of a scan: clean, incomplete, or rejected.
 */
namespace L4D2AntiCheat.Client.Integrity.Enums;

internal enum ScanOutcome { Clean, Incomplete, Rejected }
