using L4D2AntiCheat.Client.Integrity.Contracts;
using L4D2AntiCheat.Client.Integrity.Models;
using L4D2AntiCheat.Client.Manifest.Contracts;

namespace L4D2AntiCheat.Client.Integrity;

/// <summary>
/// Walks the protected game folders and reports every file that does not match the manifest.
/// Unlike <see cref="FileIntegrityVerifier"/>, which iterates the manifest and stops at the first
/// violation, this walks the disk and collects everything, which is what exact violation reporting
/// requires: a new file has no entry in the manifest to verify against.
/// </summary>
public sealed class ProtectedPathScanner(IManifestRepository manifestRepository) : IProtectedPathScanner
{
    /// <summary>
    /// With verifyKnownFiles false, only files absent from the manifest are reported, and nothing
    /// is hashed.
    /// </summary>
    public IReadOnlyList<ProtectedPathViolation> Scan(string installRoot, bool verifyKnownFiles = true, CancellationToken cancellationToken = default)
    {
        List<ProtectedPathViolation> violations = [];
        var protectedPaths = ProtectedPaths.For(installRoot);

        foreach (var protectedPath in protectedPaths)
        {
            var fullPath = Path.Combine(installRoot, protectedPath.RelativeDirectory.Replace('/', Path.DirectorySeparatorChar));
            cancellationToken.ThrowIfCancellationRequested();

            // GetAttributes throws for an absent path, which the catches below turn into a skip.
            try
            {
                // A file placed where the folder should be cannot be enumerated and is itself
                // tampering: report it once as the folder and move on.
                if (!File.GetAttributes(fullPath).HasFlag(FileAttributes.Directory))
                {
                    violations.Add(new ProtectedPathViolation(protectedPath.Category, protectedPath.RelativeDirectory));
                    continue;
                }
            }
            catch (DirectoryNotFoundException)
            {
                // An absent protected folder is not tampering, so there is nothing to scan.
                continue;
            }
            catch (FileNotFoundException)
            {
                // Treated like a missing directory: nothing to scan.
                continue;
            }

            // Nested files are included, and each is reported under the category of the folder it
            // was found in.
            foreach (var file in Directory.EnumerateFiles(fullPath, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Manifest keys are relative to the install root and use '/', so the path is
                // normalized before lookup.
                var relativePath = Path.GetRelativePath(installRoot, file).Replace(Path.DirectorySeparatorChar, '/');

                // An unknown file is reported without hashing. A known file is hashed only when
                // verifyKnownFiles is set.
                if (!manifestRepository.TryGetEntry(relativePath, out var entry) || verifyKnownFiles && !IsUnchanged(file, entry))
                {
                    violations.Add(new ProtectedPathViolation(protectedPath.Category, relativePath));
                }
            }
        }

        // Packages sit directly in a mod folder, outside every target, so they need this separate
        // pass over top-level files only.
        foreach (var modFolder in Directory.EnumerateDirectories(installRoot))
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var file in Directory.EnumerateFiles(modFolder))
            {
                var relativePath = Path.GetRelativePath(installRoot, file).Replace(Path.DirectorySeparatorChar, '/');
                if (!ProtectedPaths.IsPackage(relativePath)) continue;

                if (!manifestRepository.TryGetEntry(relativePath, out var entry) || verifyKnownFiles && !IsUnchanged(file, entry))
                {
                    violations.Add(new ProtectedPathViolation("Package", relativePath));
                }
            }
        }

        return violations;
    }

    /// <summary>
    /// &amp;&amp; short-circuits, so the file is hashed only when its length already matches. The
    /// hash is unthrottled.
    /// </summary>
    private static bool IsUnchanged(string fullPath, Manifest.Models.ManifestEntry entry)
    {
        return new FileInfo(fullPath).Length == entry.Length && string.Equals(FileHasher.ComputeHash(fullPath), entry.Hash, StringComparison.OrdinalIgnoreCase);
    }
}
