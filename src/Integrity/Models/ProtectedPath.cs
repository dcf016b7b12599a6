namespace L4D2AntiCheat.Client.Integrity.Models;

public sealed record ProtectedPath(string Category, string RelativeDirectory);
