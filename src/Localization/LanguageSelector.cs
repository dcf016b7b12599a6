/*
 * Maps the current UI culture to a supported language, falling back to the default when neither
 * the full culture name nor its two-letter code matches.
 */
using System.Globalization;
using L4D2AntiCheat.Client.Localization.Contracts;
using L4D2AntiCheat.Client.Localization.Models;

namespace L4D2AntiCheat.Client.Localization;

public sealed class LanguageSelector : ILanguageSelector
{
    public SupportedLanguage ResolveLanguage()
    {
        var cultureName = CultureInfo.CurrentUICulture.Name;
        var twoLetter = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

        // Both tests run per entry in one pass, so list order decides: an earlier two-letter match
        // beats a later exact culture match.
        return SupportedLanguage.All.FirstOrDefault(language =>
            string.Equals(language.Code, cultureName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(language.TwoLetterCode, twoLetter, StringComparison.OrdinalIgnoreCase))
            ?? SupportedLanguage.Default;
    }
}
