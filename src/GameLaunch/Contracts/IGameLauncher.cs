/*
 * Performs one game launch toward a connect address and reports the result.
 */
using L4D2AntiCheat.Client.GameLaunch.Results;

namespace L4D2AntiCheat.Client.GameLaunch.Contracts;

public interface IGameLauncher
{
    GameLaunchResult Launch(string connectAddress);
}
