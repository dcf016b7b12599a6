/*
 * Fields of one heartbeat, which HeartbeatSignature joins in this order.
 */
namespace L4D2AntiCheat.Client.Api.Requests;

public sealed record HeartbeatRequest(string SessionId, long Counter, bool Valid, string Version, string Challenge);
