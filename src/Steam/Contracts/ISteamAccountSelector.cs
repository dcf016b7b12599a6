/*
 * Chooses one Steam account from a list of candidate local accounts.
 */
using L4D2AntiCheat.Client.Steam.Models;

namespace L4D2AntiCheat.Client.Steam.Contracts;

public interface ISteamAccountSelector
{
    SteamAccount SelectAccount(IReadOnlyList<SteamAccount> accounts);
}
