/*
 * Scans a temporary install whose manifest is taken before one file is rewritten and extra files
 * are added. It then checks which files are reported and under which category. The path rules of
 * ProtectedPaths are also tested directly.
 */
using L4D2AntiCheat.Client.Integrity;
using L4D2AntiCheat.Client.Integrity.Models;

namespace L4D2AntiCheat.Client.Tests.Integrity;

public sealed class ProtectedPathTests : IDisposable
{
    private readonly TempInstall _install = new();
    private readonly ProtectedPathScanner _scanner;

    public ProtectedPathTests()
    {
        var known = _install.Add("left4dead2/models/infected/known.mdl", "known");
        var changed = _install.Add("left4dead2/materials/nature/changed.vmt", "before");
        var package = _install.Add("left4dead2/pak01_dir.vpk", "vpk");
        _install.Write("left4dead2/materials/nature/changed.vmt", "after!");
        _install.Write("left4dead2/models/infected/sub/new.mdl", "new");
        // A file sitting where the protected props_foliage folder would be is itself reported.
        _install.Write("left4dead2/models/props_foliage", "a file in a folder's place");
        _install.Write("left4dead2/addon.vpk", "unknown package");
        // This file lies outside every protected folder, so it is never reported.
        _install.Write("left4dead2/models/other/free.mdl", "not protected");
        _scanner = new(new TestManifest(known, changed, package));
    }

    public void Dispose() => _install.Dispose();

    [Fact]
    public void Scan_ReportsUnknownChangedMisplacedAndPackageFiles()
    {
        var violations = _scanner.Scan(_install.Root);

        // The violations are sorted first because the scan's own order is not part of the check.
        Assert.Equal(
        [
            new ProtectedPathViolation("Infected", "left4dead2/models/infected/sub/new.mdl"),
            new ProtectedPathViolation("Package", "left4dead2/addon.vpk"),
            new ProtectedPathViolation("Vegetation", "left4dead2/materials/nature/changed.vmt"),
            new ProtectedPathViolation("Vegetation", "left4dead2/models/props_foliage")
        ], violations.OrderBy(v => v.Category).ThenBy(v => v.RelativePath));
    }

    [Fact]
    public void Scan_WithoutVerifyingKnownFiles_ReportsOnlyUnknownFiles()
    {
        var violations = _scanner.Scan(_install.Root, verifyKnownFiles: false);

        Assert.DoesNotContain(violations, v => v.RelativePath.EndsWith("changed.vmt"));
        // Without content checks, changed.vmt is no longer reported, which leaves the three files
        // the manifest lacks.
        Assert.Equal(3, violations.Count);
    }

    [Fact]
    public void For_PairsEveryModFolderWithEveryTarget()
    {
        // Adds a second mod folder next to left4dead2. Its Infected target lies under
        // materials/models/infected.
        Directory.CreateDirectory(Path.Combine(_install.Root, "update"));

        var paths = ProtectedPaths.For(_install.Root);

        Assert.Equal(12, paths.Count);
        Assert.Contains(new ProtectedPath("Infected", "update/materials/models/infected"), paths);
    }

    /// <summary>
    /// Matching ignores case and stops at folder boundaries, so infected2 fails. With ancestors
    /// included, a parent of a protected folder counts, but a path without a mod folder never does.
    /// </summary>
    [Theory]
    [InlineData("left4dead2/models/infected/a.mdl", false, true)]
    [InlineData("left4dead2/models/infected", false, true)]
    [InlineData("left4dead2/MODELS/Infected/a.mdl", false, true)]
    [InlineData("left4dead2/models/infected2/a.mdl", false, false)]
    [InlineData("left4dead2/models", false, false)]
    [InlineData("left4dead2/models", true, true)]
    [InlineData("left4dead2", true, true)]
    [InlineData("models/infected", true, false)]
    [InlineData("left4dead2/sound/a.wav", true, false)]
    public void IsAffected(string path, bool includeAncestors, bool expected)
        => Assert.Equal(expected, ProtectedPaths.IsAffected(path, includeAncestors));

    /// <summary>
    /// Only a .vpk file, in any letter case, placed directly inside left4dead2 is a package. One in
    /// addons, one at the root, or one with a further extension is not.
    /// </summary>
    [Theory]
    [InlineData("left4dead2/pak01.VPK", true)]
    [InlineData("left4dead2/addons/a.vpk", false)]
    [InlineData("a.vpk", false)]
    [InlineData("left4dead2/a.vpk.txt", false)]
    public void IsPackage(string path, bool expected) => Assert.Equal(expected, ProtectedPaths.IsPackage(path));
}
