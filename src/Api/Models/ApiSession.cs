/*
 * Session state a heartbeat needs: its id, key bytes, and interval in seconds.
 */
namespace L4D2AntiCheat.Client.Api.Models;

public sealed record ApiSession(string SessionId, byte[] SessionKey, int HeartbeatIntervalSeconds);
