namespace L4D2AntiCheat.Client.Trust.Enums;

/// <summary>
/// Unavailable means trust could not be decided, not that the binary was refused.
/// </summary>
public enum TrustStatus { Approved, Rejected, Unavailable }
