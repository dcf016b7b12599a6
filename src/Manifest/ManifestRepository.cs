/*
 * Reads the embedded file manifest once, in the constructor, and serves it both as the ordered
 * list and through a path lookup that ignores case. A missing resource or a JSON null document
 * gives an empty manifest rather than an error.
 */
using System.Reflection;
using System.Text.Json;
using L4D2AntiCheat.Client.Manifest.Contracts;
using L4D2AntiCheat.Client.Manifest.Models;

namespace L4D2AntiCheat.Client.Manifest;

public sealed class ManifestRepository : IManifestRepository
{
    private readonly List<ManifestEntry> _entries;
    private readonly Dictionary<string, ManifestEntry> _entriesByPath;

    public ManifestRepository()
    {
        _entries = LoadEmbedded();
        _entriesByPath = new Dictionary<string, ManifestEntry>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in _entries)
        {
            // Indexer assignment instead of Add means paths differing only in case don't throw;
            // the last one wins in the lookup while the list keeps both.
            _entriesByPath[entry.Path] = entry;
        }
    }

    public IReadOnlyList<ManifestEntry> GetEntries() => _entries;

    public bool TryGetEntry(string relativePath, out ManifestEntry entry)
        => _entriesByPath.TryGetValue(relativePath, out entry!);

    private static List<ManifestEntry> LoadEmbedded()
    {
        var assembly = typeof(ManifestRepository).Assembly;
        // Resource names are matched by suffix, and the first match is used if several qualify.
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.EndsWith("files-manifest.json", StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
        {
            return [];
        }

        using var stream = assembly.GetManifestResourceStream(resourceName);
        return JsonSerializer.Deserialize(stream!, ManifestJsonContext.Default.ListManifestEntry) ?? [];
    }
}
