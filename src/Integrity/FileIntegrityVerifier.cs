/*
 * Checks each manifest entry against its file under the install root, in three steps of rising
 * cost: existence, then length, then SHA-256 digest. The asynchronous variant throttles hashing
 * and returns at the first failing entry as a one-item list. The synchronous variant hashes at
 * full speed and records one violation per failing entry.
 */
using L4D2AntiCheat.Client.Integrity.Contracts;
using L4D2AntiCheat.Client.Integrity.Enums;
using L4D2AntiCheat.Client.Integrity.Models;
using L4D2AntiCheat.Client.Manifest.Contracts;

namespace L4D2AntiCheat.Client.Integrity;

/// <summary>
/// Verifies manifest files against the installed game. Sizes are checked first because a size
/// mismatch proves tampering without having to read the whole file.
/// </summary>
public sealed class FileIntegrityVerifier(IManifestRepository manifestRepository) : IFileIntegrityVerifier
{
    public async Task<IReadOnlyList<FileIntegrityViolation>> VerifyAsync(string installRoot, long bytesPerSecond, CancellationToken cancellationToken)
    {
        // Checked up front so a bad rate fails before any file is touched, even when the manifest
        // is empty.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytesPerSecond);

        foreach (var entry in manifestRepository.GetEntries())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Manifest paths use '/' and are rewritten to the platform separator before being
            // joined with the root.
            var fullPath = Path.Combine(installRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(fullPath);

            if (!info.Exists)
            {
                return [new FileIntegrityViolation(entry.Path, FileIntegrityViolationReason.Missing)];
            }

            if (info.Length != entry.Length)
            {
                return [new FileIntegrityViolation(entry.Path, FileIntegrityViolationReason.SizeMismatch)];
            }

            var hash = await FileHasher.ComputeHashAsync(fullPath, bytesPerSecond, cancellationToken).ConfigureAwait(false);
            // Case is ignored, so an uppercase manifest digest still matches the hasher's
            // lowercase hex.
            if (!hash.Equals(entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                return [new FileIntegrityViolation(entry.Path, FileIntegrityViolationReason.HashMismatch)];
            }
        }

        // An empty list means every entry passed, which is also the result for an empty manifest.
        return [];
    }

    /// <summary>Synchronous full check that collects every violation instead of stopping at the first.</summary>
    public IReadOnlyList<FileIntegrityViolation> Verify(string installRoot)
    {
        var violations = new List<FileIntegrityViolation>();

        foreach (var entry in manifestRepository.GetEntries())
        {
            var fullPath = Path.Combine(installRoot, entry.Path.Replace('/', Path.DirectorySeparatorChar));
            var info = new FileInfo(fullPath);

            if (!info.Exists)
            {
                violations.Add(new FileIntegrityViolation(entry.Path, FileIntegrityViolationReason.Missing));
                // Skipping the later checks keeps one violation per entry, so a missing file is
                // not also reported for size or hash.
                continue;
            }

            if (info.Length != entry.Length)
            {
                violations.Add(new FileIntegrityViolation(entry.Path, FileIntegrityViolationReason.SizeMismatch));
                continue;
            }

            if (!FileHasher.ComputeHash(fullPath).Equals(entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                violations.Add(new FileIntegrityViolation(entry.Path, FileIntegrityViolationReason.HashMismatch));
            }
        }

        return violations;
    }
}
