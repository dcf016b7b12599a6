using System.Net.Http.Json;
using L4D2AntiCheat.Client.Api.Enums;
using L4D2AntiCheat.Client.Api.Helpers;
using L4D2AntiCheat.Client.Api.Results;
using L4D2AntiCheat.Client.Api.Serialization;
using L4D2AntiCheat.Client.Api.Services.Contracts;

namespace L4D2AntiCheat.Client.Api.Services;

public sealed class VersionChecker(HttpClient httpClient) : IVersionChecker
{
    public async Task<VersionCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken)
    {
        try
        {
            var latest = (await httpClient.GetFromJsonAsync("client/version", ApiJsonContext.Default.ClientVersionResponse,
                cancellationToken).ConfigureAwait(false))?.Version;
            if (!VersionText.TryParse(latest, out var latestVersion) || !VersionText.TryParse(currentVersion, out var current))
                return new(VersionCheckStatus.Unavailable, latest);

            return new(latestVersion > current ? VersionCheckStatus.Outdated : VersionCheckStatus.UpToDate, latest);
        }
        catch (Exception exception) when (ApiClient.IsUnavailable(exception, cancellationToken))
        {
            return new(VersionCheckStatus.Unavailable, null);
        }
    }
}
