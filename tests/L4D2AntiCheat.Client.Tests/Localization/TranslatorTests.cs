/*
 * Tests that lookups fall back from the loaded language to English and then to the key itself, and
 * that every embedded language file defines the same keys.
 */
using L4D2AntiCheat.Client.Localization;

namespace L4D2AntiCheat.Client.Tests.Localization;

public sealed class TranslatorTests
{
    [Fact]
    public void T_UsesTheLoadedLanguageThenEnglishThenTheKey()
    {
        var translator = new Translator();
        var english = translator.T("Usage");

        translator.Load("pt-BR");
        Assert.StartsWith("Uso:", translator.T("Usage"));

        // An unknown language gives the same text as before any Load, the English one.
        translator.Load("xx");
        Assert.Equal(english, translator.T("Usage"));
        Assert.Equal("NoSuchKey", translator.T("NoSuchKey"));
    }

    [Fact]
    public void LanguageFiles_HoldTheSameKeys()
    {
        var assembly = typeof(Translator).Assembly;
        // Resources whose name contains ".Languages." are the language files; their keys are
        // sorted so that the order inside each file does not matter.
        var keySets = assembly.GetManifestResourceNames().Where(n => n.Contains(".Languages.")).Select(name =>
        {
            using var stream = assembly.GetManifestResourceStream(name)!;
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!.Keys.Order();
        }).ToList();

        // Exactly three language files are expected.
        Assert.Equal(3, keySets.Count);
        Assert.All(keySets, keys => Assert.Equal(keySets[0], keys));
    }
}
