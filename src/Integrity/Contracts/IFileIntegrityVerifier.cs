/*
 * Returns file integrity violations for an install root, either synchronously or asynchronously
 * with a bytes-per-second limit and cancellation.
 */
using L4D2AntiCheat.Client.Integrity.Models;

namespace L4D2AntiCheat.Client.Integrity.Contracts;

public interface IFileIntegrityVerifier
{
    IReadOnlyList<FileIntegrityViolation> Verify(string installRoot);
    Task<IReadOnlyList<FileIntegrityViolation>> VerifyAsync(string installRoot, long bytesPerSecond,
        CancellationToken cancellationToken);
}
