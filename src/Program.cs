using L4D2AntiCheat.Client.Localization;

var translator = new Translator();
translator.Load(new LanguageSelector().ResolveLanguage().Code);

if (args.Length == 0 || string.IsNullOrWhiteSpace(args[0]))
{
    Console.WriteLine(translator.T("Usage"));
    return 2;
}

return 0;
