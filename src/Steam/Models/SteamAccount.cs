/*
 * Holds one Steam account found in loginusers.vdf on this machine.
 */
namespace L4D2AntiCheat.Client.Steam.Models;

public sealed record SteamAccount(string SteamId64, string AccountName, string PersonaName, bool MostRecent);
