/*
 * Manifest entries are taken before some files are rewritten. The verifier therefore sees one
 * intact file, one resized file, one altered at the same length, and one entry with no file at
 * all.
 */
using L4D2AntiCheat.Client.Integrity;
using L4D2AntiCheat.Client.Integrity.Enums;
using L4D2AntiCheat.Client.Integrity.Models;
using L4D2AntiCheat.Client.Manifest.Models;

namespace L4D2AntiCheat.Client.Tests.Integrity;

public sealed class FileIntegrityVerifierTests : IDisposable
{
    private readonly TempInstall _install = new();
    private readonly FileIntegrityVerifier _verifier;

    public FileIntegrityVerifierTests()
    {
        var clean = _install.Add("left4dead2/clean.txt", "clean");
        var resized = _install.Add("left4dead2/resized.txt", "abc");
        var altered = _install.Add("left4dead2/altered.txt", "abc");
        _install.Write("left4dead2/resized.txt", "abcd");
        // 'xyz' keeps the length 3 of 'abc', so only the hash can differ.
        _install.Write("left4dead2/altered.txt", "xyz");
        _verifier = new(new TestManifest(clean, resized, altered, new ManifestEntry("left4dead2/gone.txt", 1, "00")));
    }

    public void Dispose() => _install.Dispose();

    [Fact]
    public void Verify_ReportsEveryViolation()
    {
        // Every violation is reported in manifest order, and clean.txt gives none.
        Assert.Equal(
        [
            new FileIntegrityViolation("left4dead2/resized.txt", FileIntegrityViolationReason.SizeMismatch),
            new FileIntegrityViolation("left4dead2/altered.txt", FileIntegrityViolationReason.HashMismatch),
            new FileIntegrityViolation("left4dead2/gone.txt", FileIntegrityViolationReason.Missing)
        ], _verifier.Verify(_install.Root));
    }

    [Fact]
    public async Task VerifyAsync_StopsAtTheFirstViolation()
    {
        // Only the first violation, resized.txt, is returned. The second argument is the rate that
        // the next test sets to 0.
        var violations = await _verifier.VerifyAsync(_install.Root, 1024 * 1024, CancellationToken.None);

        Assert.Equal([new FileIntegrityViolation("left4dead2/resized.txt", FileIntegrityViolationReason.SizeMismatch)], violations);
    }

    [Fact]
    public async Task VerifyAsync_RejectsABadRateEvenWithAnEmptyManifest()
    {
        // The rate is checked before any entry is read, so even an empty manifest throws.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(
            () => new FileIntegrityVerifier(new TestManifest()).VerifyAsync(_install.Root, 0, CancellationToken.None));
    }
}
