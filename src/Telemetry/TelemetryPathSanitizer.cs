using System.Text.RegularExpressions;

namespace L4D2AntiCheat.Client.Telemetry;

/// <summary>
/// Replaces the user's profile folder in any text with %USERPROFILE%, so no user name leaves the
/// machine inside a path.
/// </summary>
public static class TelemetryPathSanitizer
{
    private static readonly Regex? ProfilePattern = CreatePattern(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    public static string Sanitize(string value)
        => ProfilePattern is null ? value : ProfilePattern.Replace(value, "%USERPROFILE%");

    private static Regex? CreatePattern(string profile)
    {
        profile = profile.TrimEnd('\\', '/');
        if (profile.Length == 0) return null;

        // Either slash matches either slash, and case is ignored, as Windows paths are.
        var parts = profile.Split('\\', '/').Select(Regex.Escape);
        return new Regex(string.Join(@"[\\/]", parts), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
