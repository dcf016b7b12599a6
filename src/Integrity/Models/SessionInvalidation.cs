using L4D2AntiCheat.Client.Integrity.Enums;

namespace L4D2AntiCheat.Client.Integrity.Models;

public sealed record SessionInvalidation(SessionInvalidationReason Reason, string? Detail);
