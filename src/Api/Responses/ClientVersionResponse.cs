/*
 * Immutable positional record wrapping one Version string; equal when both Version strings match.
 */
namespace L4D2AntiCheat.Client.Api.Responses
{
    public sealed record ClientVersionResponse(string Version);
}
