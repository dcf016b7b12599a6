using L4D2AntiCheat.Client.Integrity.Enums;

namespace L4D2AntiCheat.Client.Integrity.Models;

/// <summary>
/// Path is the manifest path, relative to the install root with '/'.
/// </summary>
public sealed record FileIntegrityViolation(string Path, FileIntegrityViolationReason Reason);
