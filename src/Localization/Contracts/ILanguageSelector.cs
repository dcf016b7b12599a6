/*
 * Picks which supported language the client uses for its text.
 */
using L4D2AntiCheat.Client.Localization.Models;

namespace L4D2AntiCheat.Client.Localization.Contracts;

public interface ILanguageSelector
{
    SupportedLanguage ResolveLanguage();
}
