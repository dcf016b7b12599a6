/*
 * Picks which Steam account plays. A single account is returned without a prompt. With several, it
 * prints a numbered list and reads lines until it gets a blank answer or a valid number,
 * reprompting otherwise.
 */
using L4D2AntiCheat.Client.Localization.Contracts;
using L4D2AntiCheat.Client.Steam.Contracts;
using L4D2AntiCheat.Client.Steam.Models;

namespace L4D2AntiCheat.Client.Steam;

/// <summary>
/// Asks the player which account plays when several are known; Enter takes the most recent one.
/// </summary>
public sealed class SteamAccountSelector(ITranslator translator, TextReader input, TextWriter output) : ISteamAccountSelector
{
    public SteamAccount SelectAccount(IReadOnlyList<SteamAccount> accounts)
    {
        // Program.cs rejects an empty list before this is called.
        if (accounts.Count == 1) return accounts[0];

        output.WriteLine(translator.T("SelectAccount"));
        for (var index = 0; index < accounts.Count; index++)
        {
            var account = accounts[index];
            // Numbers shown to the player start at 1.
            output.WriteLine($"  {index + 1}. {account.PersonaName} ({account.AccountName}){(account.MostRecent ? " " + translator.T("MostRecentAccount") : "")}");
        }

        while (true)
        {
            output.Write(translator.T("AccountPrompt"));
            // ReadLine returns null at the end of input, which counts as blank. Closed input
            // therefore picks the default instead of looping forever.
            var answer = input.ReadLine();
            // The default is the first account marked MostRecent, or the first account if none is
            // marked.
            if (string.IsNullOrWhiteSpace(answer)) return accounts.FirstOrDefault(account => account.MostRecent) ?? accounts[0];
            // With 3 accounts, "2" selects accounts[1], while "0", "4" or "x" print the invalid
            // message and ask again.
            if (int.TryParse(answer, out var number) && number >= 1 && number <= accounts.Count) return accounts[number - 1];
            output.WriteLine(translator.T("InvalidAccountNumber"));
        }
    }
}
