using L4D2AntiCheat.Client.GameLaunch.Contracts;
using L4D2AntiCheat.Client.GameLaunch.Enums;
using L4D2AntiCheat.Client.GameLaunch.Results;
using L4D2AntiCheat.Client.Localization.Contracts;

namespace L4D2AntiCheat.Client.GameLaunch;

/// <summary>
/// Steam or the game left open by the player is worth a few more attempts once the player has
/// been asked to close it; every other failure ends the launch at once.
/// </summary>
public sealed class GameLaunchOrchestrator(IGameLauncher launcher, ITranslator translator, TextWriter output, TimeSpan retryDelay)
    : IGameLaunchOrchestrator
{
    private const int MaxAttempts = 3;

    public GameLaunchResult LaunchOrRetry(string connectAddress)
    {
        for (var attempt = 1; ; attempt++)
        {
            var result = launcher.Launch(connectAddress);
            if (result.FailureReason is not (GameLaunchFailureReason.SteamAlreadyRunning or GameLaunchFailureReason.L4D2AlreadyRunning))
                return result;
            if (attempt == MaxAttempts) return GameLaunchResult.Failed(GameLaunchFailureReason.RetryLimitExceeded);

            output.WriteLine(translator.T(result.FailureReason is GameLaunchFailureReason.SteamAlreadyRunning ? "CloseSteam" : "CloseGame"));
            Thread.Sleep(retryDelay);
        }
    }
}
