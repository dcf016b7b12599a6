/*
 * Scans protected install paths for violations; verifyKnownFiles defaults to true, cancellation to
 * none.
 */
using L4D2AntiCheat.Client.Integrity.Models;

namespace L4D2AntiCheat.Client.Integrity.Contracts;

public interface IProtectedPathScanner
{
    IReadOnlyList<ProtectedPathViolation> Scan(string installRoot, bool verifyKnownFiles = true,
        CancellationToken cancellationToken = default);
}
