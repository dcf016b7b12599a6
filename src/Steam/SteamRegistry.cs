using Microsoft.Win32;

namespace L4D2AntiCheat.Client.Steam;

/// <summary>
/// The values Steam keeps for the signed-in Windows user: its folder and the account it runs as.
/// </summary>
public static class SteamRegistry
{
    /// <summary>Offset between a SteamID64 and the 32-bit account id that ActiveUser holds.</summary>
    private const ulong SteamId64Base = 76561197960265728;

    /// <summary>The account id that ActiveUser holds for the given SteamID64.</summary>
    public static ulong AccountId(string steamId64) => ulong.Parse(steamId64) - SteamId64Base;

    public static string? GetSteamPath()
        => Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;

    /// <summary>0 when Steam runs with no account signed in.</summary>
    public static uint GetActiveUser()
        => Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", null) is int user ? (uint)user : 0;
}
