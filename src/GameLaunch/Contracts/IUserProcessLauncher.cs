/*
 * Starts an executable with arguments and a working directory, then reports a
 * UserProcessLaunchResult.
 */
using L4D2AntiCheat.Client.GameLaunch.Results;

namespace L4D2AntiCheat.Client.GameLaunch.Contracts;

public interface IUserProcessLauncher
{
    UserProcessLaunchResult Start(string executablePath, string arguments, string workingDirectory);
}
