/*
 * Returns the install root path of the game as a string.
 */
namespace L4D2AntiCheat.Client.GameInstall.Contracts;

public interface IL4D2InstallLocator
{
    string FindInstallRoot();
}
