namespace L4D2AntiCheat.Client.GameProtection.Results;

/// <summary>
/// Outcome of a <see cref="Contracts.IGameProcessProtector.Protect"/> call.
/// </summary>
public sealed record GameProtectionResult(bool Success, int NativeError)
{
    /// <summary>
    /// Success always carries NativeError 0, so callers should check Success rather than the error
    /// code.
    /// </summary>
    public static GameProtectionResult Protected() => new(true, 0);
    public static GameProtectionResult Failed(int nativeError) => new(false, nativeError);
}
