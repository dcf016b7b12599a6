namespace L4D2AntiCheat.Client.Integrity.Models;

public sealed record ProtectedPathViolation(string Category, string RelativePath);
