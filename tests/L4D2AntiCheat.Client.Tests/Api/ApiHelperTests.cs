/*
 * Checks HeartbeatSignature against an HMAC-SHA256 of the pipe-joined fields written as unpadded
 * base64url. Also checks VersionText.TryParse on plain, suffixed, empty, non-numeric and overlong
 * strings.
 */
using System.Security.Cryptography;
using System.Text;
using L4D2AntiCheat.Client.Api.Helpers;
using L4D2AntiCheat.Client.Api.Requests;

namespace L4D2AntiCheat.Client.Tests.Api;

public sealed class ApiHelperTests
{
    [Fact]
    public void HeartbeatSignature_IsBase64UrlHmacOfThePipeJoinedFields()
    {
        var key = Enumerable.Range(0, 32).Select(i => (byte)(i * 7)).ToArray();

        var signature = HeartbeatSignature.Compute(key, new HeartbeatRequest("session", 3, true, "1.0.0", "tok-1"));

        var expected = Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes("session|3|1|1.0.0|tok-1")))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(expected, signature);
        // 32 HMAC bytes give 44 base64 characters ending in one '=', and trimming it leaves 43.
        Assert.Equal(43, signature.Length);
        Assert.NotEqual(signature, HeartbeatSignature.Compute(key, new HeartbeatRequest("session", 3, false, "1.0.0", "tok-1")));
    }

    /// <summary>
    /// Text after '-' or '+' is dropped. On failure the out value is 0.0 where that is checked, and
    /// a null expectation skips the check.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", true, "1.2.3")]
    [InlineData("1.2.3-beta+abc", true, "1.2.3")]
    [InlineData("2.0+build", true, "2.0")]
    [InlineData("", false, "0.0")]
    [InlineData("banana", false, null)]
    [InlineData("1.0.0.0.0000000000000000000000000000000000000000000000000000000000", false, "0.0")]
    public void VersionText_TryParse(string text, bool parsed, string? expected)
    {
        Assert.Equal(parsed, VersionText.TryParse(text, out var version));
        if (expected is not null) Assert.Equal(Version.Parse(expected), version);
    }
}
