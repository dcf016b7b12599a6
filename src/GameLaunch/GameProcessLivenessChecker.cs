using L4D2AntiCheat.Client.GameLaunch.Contracts;
using L4D2AntiCheat.Client.GameLaunch.Native;
using L4D2AntiCheat.Client.MemoryScan;
using L4D2AntiCheat.Client.MemoryScan.Native;

namespace L4D2AntiCheat.Client.GameLaunch;

/// <summary>
/// Holds a handle to the attached game, so its process id cannot be reused while it is watched.
/// </summary>
public sealed class GameProcessLivenessChecker : IGameProcessLivenessChecker, IDisposable
{
    private readonly Lock _sync = new();
    private readonly Dictionary<int, nint> _attached = [];

    public bool Attach(int processId, string executablePath)
    {
        var process = NativeMethods.OpenProcess(GameLaunchNativeMethods.SYNCHRONIZE | NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero) return false;

        // With the handle open, the id still names the process that was opened.
        if (!ProcessImageIdentity.Runs(processId, executablePath))
        {
            NativeMethods.CloseHandle(process);
            return false;
        }

        lock (_sync) _attached[processId] = process;
        return true;
    }

    public bool IsAlive(int processId)
    {
        lock (_sync)
            return _attached.TryGetValue(processId, out var process) && NativeMethods.WaitForSingleObject(process, 0) == NativeMethods.WAIT_TIMEOUT;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            foreach (var process in _attached.Values) NativeMethods.CloseHandle(process);
            _attached.Clear();
        }
    }
}
