namespace L4D2AntiCheat.Client.Api.Serialization;

using System.Text.Json.Serialization;
using L4D2AntiCheat.Client.Api.Requests;
using L4D2AntiCheat.Client.Api.Responses;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AuthRequest))]
[JsonSerializable(typeof(AuthResponse))]
[JsonSerializable(typeof(PendingResponse))]
[JsonSerializable(typeof(HeartbeatRequest))]
[JsonSerializable(typeof(HeartbeatResponse))]
[JsonSerializable(typeof(ClientVersionResponse))]
internal sealed partial class ApiJsonContext : JsonSerializerContext
{
}
