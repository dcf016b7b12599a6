using System.Runtime.InteropServices;
using System.Text;

namespace L4D2AntiCheat.Client.GameLaunch.Native;

/// <summary>
/// STARTUPINFOW; a zeroed structure with only its size set starts the process normally.
/// </summary>
internal struct StartupInfo
{
    public int Size;
    public nint Reserved;
    public nint Desktop;
    public nint Title;
    public int X;
    public int Y;
    public int XSize;
    public int YSize;
    public int XCountChars;
    public int YCountChars;
    public int FillAttribute;
    public int Flags;
    public short ShowWindow;
    public short Reserved2Size;
    public nint Reserved2;
    public nint StdInput;
    public nint StdOutput;
    public nint StdError;
}

internal static class GameLaunchNativeMethods
{
    public const int ProcessBasicInformationClass = 0;
    public const uint TOKEN_DUPLICATE = 0x0002;
    // TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY | TOKEN_ADJUST_DEFAULT | TOKEN_ADJUST_SESSIONID
    public const uint PrimaryTokenAccess = 0x018B;
    public const int SecurityImpersonation = 2;
    public const int TokenPrimary = 1;
    public const uint SYNCHRONIZE = 0x00100000;
    public const int ERROR_FILE_NOT_FOUND = 2;
    public const int ERROR_PATH_NOT_FOUND = 3;

    [DllImport("user32.dll")]
    public static extern nint GetShellWindow();

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(nint window, out int processId);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool DuplicateTokenEx(nint existingToken, uint desiredAccess, nint tokenAttributes,
        int impersonationLevel, int tokenType, out nint newToken);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool CreateProcessWithTokenW(nint token, uint logonFlags, string applicationName,
        StringBuilder commandLine, uint creationFlags, nint environment, string currentDirectory,
        ref StartupInfo startupInfo, out ProcessInformation processInformation);

    [DllImport("ntdll.dll")]
    public static extern int NtQueryInformationProcess(nint process, int informationClass,
        out ProcessBasicInformation information, int informationLength, out int returnLength);
}
