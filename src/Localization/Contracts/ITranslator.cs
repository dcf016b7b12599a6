/*
 * Loads strings for a language code; T returns the text for a key.
 */
namespace L4D2AntiCheat.Client.Localization.Contracts;

public interface ITranslator
{
    void Load(string languageCode);
    string T(string key);
}
