namespace L4D2AntiCheat.Client.Trust.Results;

/// <summary>
/// Represents Authenticode verification outcome for a PE image.
/// </summary>
/// <param name="Valid">True when the native provider accepted the image.</param>
/// <param name="Publisher">Subject common name of the signing certificate.</param>
/// <param name="NativeError">Raw Windows Trust Verification status.</param>
public sealed record SignatureResult(bool Valid, string? Publisher, int NativeError);
