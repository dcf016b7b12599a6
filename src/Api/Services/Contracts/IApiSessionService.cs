/*
 * Runs the API session for an account and install root, with isValid supplying current validity.
 */
namespace L4D2AntiCheat.Client.Api.Services.Contracts;

public interface IApiSessionService
{
    Task RunAsync(string steamId64, string installRoot, Func<bool> isValid,
        CancellationToken cancellationToken);
}
