/*
 * Tracks whether a play session stays valid. Start takes the install root, the scan methods take
 * the game process id, and Invalidation holds the recorded reason once IsInvalidated is set.
 */
using L4D2AntiCheat.Client.Integrity.Models;

namespace L4D2AntiCheat.Client.Integrity.Contracts;

public interface ISessionIntegrityMonitor : IDisposable
{
    bool IsInvalidated { get; }
    bool IsReady { get; }
    SessionInvalidation? Invalidation { get; }
    SessionStatistics Statistics { get; }

    void InvalidateSteamIdentity();
    void Start(string installRoot);
    void StartMemoryScan(int gameProcessId);
    void StartModuleScan(int gameProcessId);
}
