/*
 * Applies protection to a running game process by id and reports the result.
 */
using L4D2AntiCheat.Client.GameProtection.Results;

namespace L4D2AntiCheat.Client.GameProtection.Contracts;

public interface IGameProcessProtector
{
    GameProtectionResult Protect(int processId);
}
