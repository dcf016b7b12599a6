using System.Text.Json.Serialization;
using L4D2AntiCheat.Client.Manifest.Models;

namespace L4D2AntiCheat.Client.Manifest;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(List<ManifestEntry>))]
internal sealed partial class ManifestJsonContext : JsonSerializerContext;
