/*
 * Tests that the trust policy judges binaries inside the install by their manifest hash, and pins
 * the native layout of the file information structure.
 */
using System.Runtime.InteropServices;
using L4D2AntiCheat.Client.Trust;
using L4D2AntiCheat.Client.Trust.Contracts;
using L4D2AntiCheat.Client.Trust.Enums;
using L4D2AntiCheat.Client.Trust.Native;
using L4D2AntiCheat.Client.Trust.Results;

namespace L4D2AntiCheat.Client.Tests.Trust;

public sealed class BinaryTrustPolicyTests
{
    private sealed class NoSignatures : ISignatureVerifier
    {
        /// <summary>
        /// Throws so that any test reaching signature checks fails; every case here must be decided
        /// from the manifest alone.
        /// </summary>
        public SignatureResult Verify(string path, FileStream file) => throw new InvalidOperationException("game binaries are hashed");
    }

    /// <summary>
    /// Cases: a matching hash is approved, a mismatched hash is rejected, and a dll that exists but
    /// has no manifest entry is rejected.
    /// </summary>
    [Theory]
    [InlineData("left4dead2.exe", true, TrustStatus.Approved)]
    [InlineData("left4dead2.exe", false, TrustStatus.Rejected)]
    [InlineData("bin/unlisted.dll", true, TrustStatus.Rejected)]
    public void CheckModule_JudgesGameBinariesByTheManifest(string module, bool cleanHash, TrustStatus expected)
    {
        using var install = new TempInstall();
        var entry = install.Add("left4dead2.exe", "MZ game");
        install.Write("bin/unlisted.dll", "MZ dll");
        // In the dirty case the entry keeps its path and size but carries a hash that does not
        // match the file.
        using var policy = new BinaryTrustPolicy(new TestManifest(cleanHash ? entry : entry with { Hash = new string('0', 64) }), new NoSignatures());

        var result = policy.CheckModule(Path.Combine(install.Root, module), install.Root);

        Assert.Equal(expected, result.Status);
        // The detail ends with the module path that was checked.
        Assert.EndsWith(module, result.Detail);
    }

    [Fact]
    public void FileInformation_HasTheNativeLayoutThatFileIdentityCompares()
    {
        // A size of 52, with Volume at offset 28 and IndexLow at offset 48, pins the layout that
        // marshalling depends on; adding or reordering a field breaks these numbers.
        Assert.Equal(52, Marshal.SizeOf<ByHandleFileInformation>());
        Assert.Equal(28, (int)Marshal.OffsetOf<ByHandleFileInformation>(nameof(ByHandleFileInformation.Volume)));
        Assert.Equal(48, (int)Marshal.OffsetOf<ByHandleFileInformation>(nameof(ByHandleFileInformation.IndexLow)));
    }
}
