using System.Text.Json.Serialization;

namespace L4D2AntiCheat.Client.Localization;

[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class LocalizationJsonContext : JsonSerializerContext
{
}
