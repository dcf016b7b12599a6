using System.Diagnostics;
using System.Runtime.InteropServices;
using L4D2AntiCheat.Client.GameLaunch.Contracts;
using L4D2AntiCheat.Client.GameLaunch.Enums;
using L4D2AntiCheat.Client.GameLaunch.Native;
using L4D2AntiCheat.Client.GameLaunch.Results;
using L4D2AntiCheat.Client.Integrity.Contracts;
using L4D2AntiCheat.Client.MemoryScan;
using L4D2AntiCheat.Client.MemoryScan.Native;
using L4D2AntiCheat.Client.Steam;
using L4D2AntiCheat.Client.Steam.Models;
using L4D2AntiCheat.Client.Telemetry;
using L4D2AntiCheat.Client.Trust.Contracts;
using L4D2AntiCheat.Client.Trust.Enums;

namespace L4D2AntiCheat.Client.GameLaunch;

/// <summary>
/// Starts the game through a fresh Steam, then confirms that the game that appeared is the one
/// Steam started, from the verified install, under the selected account.
/// </summary>
public sealed class GameLauncher(
    string installRoot,
    SteamAccount account,
    ISessionIntegrityMonitor monitor,
    IUserProcessLauncher userProcessLauncher,
    IGameProcessLivenessChecker livenessChecker,
    IBinaryTrustPolicy trustPolicy,
    TimeSpan timeout) : IGameLauncher
{
    private const string GameProcessName = "left4dead2";

    public GameLaunchResult Launch(string connectAddress)
    {
        // Steam and the game must start from here, so that both are the ones this launch checks.
        if (IsRunning(GameProcessName)) return GameLaunchResult.Failed(GameLaunchFailureReason.L4D2AlreadyRunning);
        if (IsRunning("steam")) return GameLaunchResult.Failed(GameLaunchFailureReason.SteamAlreadyRunning);
        if (!monitor.IsReady || monitor.IsInvalidated) return GameLaunchResult.Failed(GameLaunchFailureReason.IntegrityCheckFailed);

        var steamPath = SteamRegistry.GetSteamPath();
        var steamExecutable = steamPath is null ? null : Path.Combine(steamPath, "steam.exe");
        if (steamExecutable is null || !File.Exists(steamExecutable))
            return GameLaunchResult.Failed(GameLaunchFailureReason.SteamExecutableNotFound);

        var steam = userProcessLauncher.Start(steamExecutable, $"-applaunch 550 -condebug +connect {connectAddress}", steamPath!);
        if (!steam.Success) return GameLaunchResult.Failed(steam.FailureReason ?? GameLaunchFailureReason.SteamExecutableNotFound);

        if (WaitForGame() is not { } gameProcessId) return GameLaunchResult.Failed(GameLaunchFailureReason.TimedOutWaitingForGame);
        if (ParentProcessId(gameProcessId) != steam.ProcessId) return GameLaunchResult.Failed(GameLaunchFailureReason.ParentProcessMismatch);

        var executablePath = Path.Combine(installRoot, "left4dead2.exe");
        if (!ProcessImageIdentity.Runs(gameProcessId, executablePath)
            || trustPolicy.CheckModule(executablePath, installRoot).Status is not TrustStatus.Approved)
            return GameLaunchResult.Failed(GameLaunchFailureReason.ExecutableIdentityMismatch);

        if (SteamRegistry.GetActiveUser() != SteamRegistry.AccountId(account.SteamId64))
            return GameLaunchResult.Failed(GameLaunchFailureReason.SteamAccountMismatch);
        if (!livenessChecker.Attach(gameProcessId, executablePath))
            return GameLaunchResult.Failed(GameLaunchFailureReason.ExecutableIdentityMismatch);

        TelemetryLog.Tagged("GameLaunched").Information("Game started as process {GameProcessId}", gameProcessId);
        return GameLaunchResult.Launched(gameProcessId, executablePath);
    }

    private static bool IsRunning(string processName) => FirstProcessId(processName) is not null;

    private int? WaitForGame()
    {
        var deadline = Stopwatch.StartNew();
        while (deadline.Elapsed < timeout)
        {
            if (FirstProcessId(GameProcessName) is { } processId) return processId;
            Thread.Sleep(500);
        }

        return null;
    }

    private static int? FirstProcessId(string processName)
    {
        var processes = Process.GetProcessesByName(processName);
        int? processId = processes.Length > 0 ? processes[0].Id : null;
        foreach (var process in processes) process.Dispose();
        return processId;
    }

    private static long? ParentProcessId(int processId)
    {
        var process = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero) return null;

        try
        {
            return GameLaunchNativeMethods.NtQueryInformationProcess(process, GameLaunchNativeMethods.ProcessBasicInformationClass,
                out var information, Marshal.SizeOf<ProcessBasicInformation>(), out _) == NativeMethods.STATUS_SUCCESS
                ? information.InheritedFromUniqueProcessId
                : null;
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }
}
