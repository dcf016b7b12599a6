/*
 * Reads the locally signed-in Steam accounts from loginusers.vdf, inside the Steam folder that the
 * registry names. It returns an empty list when there is no Steam path, no file, or no users
 * block.
 */
using L4D2AntiCheat.Client.Steam.Contracts;
using L4D2AntiCheat.Client.Steam.Models;

namespace L4D2AntiCheat.Client.Steam;

/// <summary>
/// The accounts that have signed in to Steam on this machine, from config/loginusers.vdf.
/// </summary>
public sealed class SteamAccountRepository : ISteamAccountRepository
{
    public IReadOnlyList<SteamAccount> GetLocalAccounts()
        => SteamRegistry.GetSteamPath() is { } steamPath ? ReadAccounts(steamPath) : [];

    public static IReadOnlyList<SteamAccount> ReadAccounts(string steamPath)
    {
        var path = Path.Combine(steamPath, "config", "loginusers.vdf");
        if (!File.Exists(path)) return [];

        // If the users block is missing, an empty dictionary is used, which yields no accounts.
        var users = VdfDocument.Parse(File.ReadAllText(path)).Block("users") ?? [];
        return
        [
            .. users.Where(user => user.Value is Dictionary<string, object>).Select(user =>
            {
                var fields = (Dictionary<string, object>)user.Value;
                // The entry's key is used as the SteamID64. Missing names become empty strings,
                // and MostRecent is true only for the exact value "1".
                return new SteamAccount(user.Key, fields.Value("AccountName") ?? "", fields.Value("PersonaName") ?? "",
                    fields.Value("MostRecent") == "1");
            })
        ];
    }
}
