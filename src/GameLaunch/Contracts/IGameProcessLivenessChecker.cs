/*
 * Binds to a game process by id and executable path, then answers whether it is alive.
 */
namespace L4D2AntiCheat.Client.GameLaunch.Contracts;

public interface IGameProcessLivenessChecker
{
    bool Attach(int processId, string executablePath);
    bool IsAlive(int processId);
}
