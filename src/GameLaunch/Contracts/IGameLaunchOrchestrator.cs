/*
 * Launches the game toward a connect address, retrying when needed, and reports the outcome.
 */
using L4D2AntiCheat.Client.GameLaunch.Results;

namespace L4D2AntiCheat.Client.GameLaunch.Contracts;

public interface IGameLaunchOrchestrator
{
    GameLaunchResult LaunchOrRetry(string connectAddress);
}
