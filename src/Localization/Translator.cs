using System.Reflection;
using System.Text.Json;
using L4D2AntiCheat.Client.Localization.Contracts;
using L4D2AntiCheat.Client.Localization.Models;

namespace L4D2AntiCheat.Client.Localization;

/// <summary>
/// Resolves UI strings from the language JSON files embedded in the assembly, falling back to the
/// default language and then to the key itself when a string is missing.
/// </summary>
public sealed class Translator : ITranslator
{
    private readonly Assembly _assembly = typeof(Translator).Assembly;
    private readonly Dictionary<string, string> _defaultStrings;
    private Dictionary<string, string> _strings;

    public Translator()
    {
        // _strings starts as the same dictionary as the defaults, so T resolves strings before any
        // Load call.
        _defaultStrings = LoadEmbedded(SupportedLanguage.Default.Code);
        _strings = _defaultStrings;
    }

    public void Load(string languageCode) => _strings = LoadEmbedded(languageCode);

    /// <summary>
    /// Lookup order is the selected language, then the default language, then the key itself, so T
    /// never returns null.
    /// </summary>
    public string T(string key) => _strings.TryGetValue(key, out var value) || _defaultStrings.TryGetValue(key, out value) ? value : key;

    private Dictionary<string, string> LoadEmbedded(string languageCode)
    {
        var name = _assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith($".{languageCode}.json", StringComparison.OrdinalIgnoreCase));
        // An unknown code yields an empty dictionary rather than an exception, leaving every
        // lookup to the default strings.
        if (name is null) return [];

        using var stream = _assembly.GetManifestResourceStream(name)!;
        return JsonSerializer.Deserialize(stream, LocalizationJsonContext.Default.DictionaryStringString) ?? [];
    }
}
