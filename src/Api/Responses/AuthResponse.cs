namespace L4D2AntiCheat.Client.Api.Responses;

/// <summary>
/// Response from auth exchange endpoint.
/// </summary>
public sealed record AuthResponse(
    string SessionId,
    string SessionKey,
    int HeartbeatIntervalSeconds);
