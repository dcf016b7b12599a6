/*
 * Parses version text after rejecting blank or over-64-character input and cutting at the first
 * '+' or '-', so "1.4.2-beta" parses as 1.4.2.
 */
namespace L4D2AntiCheat.Client.Api.Helpers;

public static class VersionText
{
    public static bool TryParse(string? value, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(value) || value.Length > 64) return false;
        var separator = value.IndexOfAny(new[] { '+', '-' });
        return Version.TryParse(separator < 0 ? value : value[..separator], out version!);
    }
}
