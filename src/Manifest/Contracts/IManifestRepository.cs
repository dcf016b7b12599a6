/*
 * Reads manifest entries, listing them all or looking one up by relative path.
 */
using L4D2AntiCheat.Client.Manifest.Models;

namespace L4D2AntiCheat.Client.Manifest.Contracts;

public interface IManifestRepository
{
    IReadOnlyList<ManifestEntry> GetEntries();
    bool TryGetEntry(string relativePath, out ManifestEntry entry);
}
