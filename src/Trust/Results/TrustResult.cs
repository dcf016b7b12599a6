using L4D2AntiCheat.Client.Trust.Enums;
namespace L4D2AntiCheat.Client.Trust.Results;

/// <summary>
/// Describes whether a resource belongs to the configured game installation.
/// </summary>
/// <param name="Status">Final trust classification.</param>
/// <param name="Detail">Normalized path or human-readable rejection reason.</param>
/// <param name="Publisher">Certificate subject when the module is Authenticode signed.</param>
public sealed record TrustResult(TrustStatus Status, string Detail, string? Publisher = null);
