using System.Text.Json;
using System.Text.Json.Serialization;

namespace L4D2AntiCheat.Client.Settings;

/// <summary>
/// appsettings.json beside the executable: where the anti-cheat service and the telemetry
/// ingestion live. A blank connection string sends no telemetry.
/// </summary>
public sealed record ClientSettings(string ApiBaseUrl, string? ApplicationInsightsConnectionString)
{
    public static ClientSettings Load()
    {
        using var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
        return JsonSerializer.Deserialize(stream, ClientSettingsJsonContext.Default.ClientSettings)
            ?? throw new InvalidDataException("appsettings.json is empty.");
    }
}

[JsonSerializable(typeof(ClientSettings))]
internal sealed partial class ClientSettingsJsonContext : JsonSerializerContext;
