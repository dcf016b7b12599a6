/*
 * Immutable positional record bundling the SteamId64, DeviceId and ClientVersion strings;
 * instances compare by value.
 */
namespace L4D2AntiCheat.Client.Api.Requests
{
    public sealed record AuthRequest(string SteamId64, string DeviceId, string ClientVersion);
}
