/*
 * Immutable positional record pairing a Status string with an integer RetryAfterSeconds value.
 */
namespace L4D2AntiCheat.Client.Api.Responses
{
    public sealed record PendingResponse(string Status, int RetryAfterSeconds);
}
