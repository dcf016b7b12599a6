/*
 * Lists the Steam accounts found locally on this machine for selection.
 */
using L4D2AntiCheat.Client.Steam.Models;

namespace L4D2AntiCheat.Client.Steam.Contracts;

public interface ISteamAccountRepository
{
    IReadOnlyList<SteamAccount> GetLocalAccounts();
}
