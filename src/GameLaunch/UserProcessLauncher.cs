using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using L4D2AntiCheat.Client.GameLaunch.Contracts;
using L4D2AntiCheat.Client.GameLaunch.Enums;
using L4D2AntiCheat.Client.GameLaunch.Native;
using L4D2AntiCheat.Client.GameLaunch.Results;
using L4D2AntiCheat.Client.MemoryScan.Native;
using L4D2AntiCheat.Client.Telemetry;

namespace L4D2AntiCheat.Client.GameLaunch;

/// <summary>
/// Starts a program as the signed-in user. The client runs elevated, so a plain start would hand
/// the game administrator rights; the desktop shell's token starts it un-elevated instead.
/// </summary>
public sealed class UserProcessLauncher : IUserProcessLauncher
{
    public UserProcessLaunchResult Start(string executablePath, string arguments, string workingDirectory)
    {
        TelemetryLog.Tagged("GameLaunchElevation").Information("Starting {ExecutableName} with the {TokenSource} token",
            Path.GetFileName(executablePath), SessionEnricher.IsElevated ? "shell" : "current");
        if (!File.Exists(executablePath))
            return UserProcessLaunchResult.Failed(GameLaunchFailureReason.SteamExecutableNotFound, GameLaunchNativeMethods.ERROR_FILE_NOT_FOUND);

        return SessionEnricher.IsElevated
            ? StartWithShellToken(executablePath, arguments, workingDirectory)
            : StartOrdinary(executablePath, arguments, workingDirectory);
    }

    private static UserProcessLaunchResult StartOrdinary(string executablePath, string arguments, string workingDirectory)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(executablePath, arguments) { WorkingDirectory = workingDirectory })!;
            return UserProcessLaunchResult.Started(process.Id);
        }
        catch (Win32Exception exception)
        {
            return UserProcessLaunchResult.Failed(GameLaunchFailureReason.SteamExecutableNotFound, exception.NativeErrorCode);
        }
    }

    private static UserProcessLaunchResult StartWithShellToken(string executablePath, string arguments, string workingDirectory)
    {
        var shell = GameLaunchNativeMethods.GetShellWindow();
        if (shell == IntPtr.Zero || GameLaunchNativeMethods.GetWindowThreadProcessId(shell, out var shellProcessId) == 0)
            return UserProcessLaunchResult.Failed(GameLaunchFailureReason.UserTokenUnavailable);

        var shellProcess = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, shellProcessId);
        if (shellProcess == IntPtr.Zero)
            return UserProcessLaunchResult.Failed(GameLaunchFailureReason.UserTokenUnavailable, Marshal.GetLastWin32Error());

        nint shellToken = 0, primaryToken = 0;
        try
        {
            if (!NativeMethods.OpenProcessToken(shellProcess, GameLaunchNativeMethods.TOKEN_DUPLICATE, out shellToken)
                || !GameLaunchNativeMethods.DuplicateTokenEx(shellToken, GameLaunchNativeMethods.PrimaryTokenAccess, 0,
                    GameLaunchNativeMethods.SecurityImpersonation, GameLaunchNativeMethods.TokenPrimary, out primaryToken))
                return UserProcessLaunchResult.Failed(GameLaunchFailureReason.UserTokenUnavailable, Marshal.GetLastWin32Error());

            var startupInfo = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>() };
            // The command line buffer may be written to, so it is passed as a StringBuilder.
            if (!GameLaunchNativeMethods.CreateProcessWithTokenW(primaryToken, 0, executablePath,
                    new StringBuilder($"\"{executablePath}\" {arguments}"), 0, 0, workingDirectory, ref startupInfo,
                    out ProcessInformation information))
            {
                var error = Marshal.GetLastWin32Error();
                return UserProcessLaunchResult.Failed(error is GameLaunchNativeMethods.ERROR_FILE_NOT_FOUND or GameLaunchNativeMethods.ERROR_PATH_NOT_FOUND
                    ? GameLaunchFailureReason.SteamExecutableNotFound
                    : GameLaunchFailureReason.UserTokenUnavailable, error);
            }

            NativeMethods.CloseHandle(information.Thread);
            NativeMethods.CloseHandle(information.Process);
            return UserProcessLaunchResult.Started(information.ProcessId);
        }
        finally
        {
            if (primaryToken != 0) NativeMethods.CloseHandle(primaryToken);
            if (shellToken != 0) NativeMethods.CloseHandle(shellToken);
            NativeMethods.CloseHandle(shellProcess);
        }
    }
}
