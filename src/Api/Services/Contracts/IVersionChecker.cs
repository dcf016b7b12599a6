/*
 * Checks the given client version asynchronously and returns a VersionCheckResult.
 */
using L4D2AntiCheat.Client.Api.Results;

namespace L4D2AntiCheat.Client.Api.Services.Contracts;

public interface IVersionChecker
{
    Task<VersionCheckResult> CheckAsync(string currentVersion, CancellationToken cancellationToken);
}
