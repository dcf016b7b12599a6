/*
 * Fixed set of UI languages, each with a code, a name in its own language and a two-letter code;
 * English is the default.
 */
namespace L4D2AntiCheat.Client.Localization.Models;

public sealed record SupportedLanguage(string Code, string NativeName, string TwoLetterCode)
{
    public static readonly SupportedLanguage En = new("en", "English", "en");
    /// <summary>
    /// Code keeps the region, while TwoLetterCode drops it.
    /// </summary>
    public static readonly SupportedLanguage PtBr = new("pt-BR", "Português (Brasil)", "pt");
    public static readonly SupportedLanguage Es = new("es", "Español", "es");

    public static readonly IReadOnlyList<SupportedLanguage> All = [En, PtBr, Es];

    public static readonly SupportedLanguage Default = En;
}
