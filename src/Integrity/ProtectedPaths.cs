using L4D2AntiCheat.Client.Integrity.Models;

namespace L4D2AntiCheat.Client.Integrity;

/// <summary>
/// Game folders whose contents are checked for any added, modified, or removed file.
/// <para>
/// VPK packages directly inside a mod folder are handled separately by extension.
/// </para>
/// </summary>
public static class ProtectedPaths
{
    // Targets are relative to a mod folder; every immediate subdirectory of the install root
    // is treated as a mod folder.
    private static readonly (string Category, string Inner)[] Targets =
    [
        ("Infected", "models/infected"),
        ("Infected", "materials/models/infected"),
        ("Vegetation", "models/props_foliage"),
        ("Vegetation", "materials/props_foliage"),
        ("Vegetation", "models/props_plants"),
        ("Vegetation", "materials/nature")
    ];

    public static IReadOnlyList<ProtectedPath> For(string installRoot)
    {
        // Every immediate subdirectory is paired with every target, so 3 mod folders give 18
        // protected paths, each written with '/'.
        return
        [
            .. Directory.EnumerateDirectories(installRoot)
                .Select(directory => Path.GetFileName(directory))
                .SelectMany(modFolder => Targets.Select(target => new ProtectedPath(target.Category, $"{modFolder}/{target.Inner}")))
        ];
    }

    /// <summary>A VPK package lying directly inside a mod folder.</summary>
    public static bool IsPackage(string relativePath)
        => relativePath.Count(character => character is '/') is 1 && relativePath.EndsWith(".vpk", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether <paramref name="relativePath"/> lies inside a target, or with
    /// <paramref name="includeAncestors"/> is an ancestor of a target whose replacement would
    /// swap the target as well.
    /// </summary>
    public static bool IsAffected(string relativePath, bool includeAncestors)
    {
        var separator = relativePath.IndexOf('/');
        // A path with no '/' lies at the install root: outside any mod folder, or, with ancestors
        // included, a mod folder itself, whose replacement swaps every target inside it.
        if (separator < 0) return includeAncestors;

        // Strips the mod folder name: "left4dead2/models/infected/a.mdl" becomes
        // "models/infected/a.mdl".
        var inner = relativePath[(separator + 1)..];

        // The trailing '/' keeps "models/infected2" from matching "models/infected". With
        // ancestors included, "left4dead2/models" matches because "models/infected" lies under it.
        return Targets.Any(target => inner.Equals(target.Inner, StringComparison.OrdinalIgnoreCase)
            || inner.StartsWith($"{target.Inner}/", StringComparison.OrdinalIgnoreCase)
            || includeAncestors && target.Inner.StartsWith($"{inner}/", StringComparison.OrdinalIgnoreCase));
    }
}
