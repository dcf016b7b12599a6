using System.Runtime.InteropServices;
using System.Security.Principal;
using L4D2AntiCheat.Client.GameProtection.Contracts;
using L4D2AntiCheat.Client.GameProtection.Native;
using L4D2AntiCheat.Client.GameProtection.Results;

namespace L4D2AntiCheat.Client.GameProtection;

/// <summary>
/// Applies an explicit DACL to the game process so that only SYSTEM and Administrators
/// can open it with access sufficient to write memory, create threads, or inject code.
/// </summary>
/// <remarks>
/// SDDL grants full rights to SYSTEM and Administrators, and only query, set-information,
/// terminate, synchronize and read-control rights to the process owner's SID.
/// </remarks>
public sealed class GameProcessProtector : IGameProcessProtector
{
    /// <summary>
    /// Rights needed to open the process and read its SID before applying the DACL:
    /// WRITE_DAC | READ_CONTROL | PROCESS_QUERY_LIMITED_INFORMATION.
    /// PROCESS_QUERY_LIMITED_INFORMATION is the minimum required to call OpenProcessToken(TOKEN_QUERY).
    /// </summary>
    private const uint OpenForSecurityMask = 0x00061000;

    public GameProtectionResult Protect(int processId)
    {
        var hProcess = ProtectionNativeMethods.OpenProcess(OpenForSecurityMask, false, processId);

        // GetLastWin32Error has to be read before any other native call, or the failure code would
        // be overwritten.
        if (hProcess == IntPtr.Zero)
            return GameProtectionResult.Failed(Marshal.GetLastWin32Error());

        try
        {
            // The owner SID has to be read before the DACL is applied, because the SDDL string
            // needs it to grant the owner its limited rights.
            var ownerSid = ReadOwnerSid(hProcess, out var tokenError);

            // A null SID also occurs when the token has no user SID, and then tokenError is 0, so
            // Failed can carry error 0.
            if (ownerSid is null)
                return GameProtectionResult.Failed(tokenError);

            return ApplyDacl(hProcess, ownerSid);
        }
        finally
        {
            ProtectionNativeMethods.CloseHandle(hProcess);
        }
    }

    /// <summary>
    /// Retrieves the string SID of the user who owns <paramref name="process"/>.
    /// </summary>
    /// <param name="process">Handle opened with PROCESS_QUERY_LIMITED_INFORMATION.</param>
    /// <param name="error">Win32 error code on failure.</param>
    /// <returns>String SID, or <see langword="null"/> on failure.</returns>
    private static string? ReadOwnerSid(IntPtr process, out int error)
    {
        if (!ProtectionNativeMethods.OpenProcessToken(process, ProtectionNativeMethods.TOKEN_QUERY, out var hToken))
        {
            error = Marshal.GetLastWin32Error();
            return null;
        }

        try
        {
            using var identity = new WindowsIdentity(hToken);
            error = 0;
            // The SID is returned as its string form, for example S-1-5-21-..., so it can be
            // inserted straight into the SDDL.
            return identity.User?.Value;
        }
        finally
        {
            ProtectionNativeMethods.CloseHandle(hToken);
        }
    }

    /// <summary>
    /// Builds an SDDL security descriptor that restricts the process to owner + elevated roles,
    /// then applies it via <c>SetKernelObjectSecurity</c>.
    /// </summary>
    /// <remarks>
    /// SDDL aces:
    /// <list type="bullet">
    ///   <item>SY — NT AUTHORITY\SYSTEM: full access (PROCESS_ALL_ACCESS)</item>
    ///   <item>BA — Local Administrators: full access (PROCESS_ALL_ACCESS)</item>
    ///   <item>Owner SID — process owner: query, set information, terminate, synchronize, read control (no memory write, no thread creation)</item>
    /// </list>
    /// </remarks>
    private static GameProtectionResult ApplyDacl(IntPtr process, string ownerSid)
    {
        // PROCESS_ALL_ACCESS covers every process-specific right plus the standard rights, so
        // SYSTEM and Administrators keep unrestricted access after the DACL is replaced.
        const uint fullAccess = ProtectionNativeMethods.PROCESS_ALL_ACCESS;
        // This mask excludes the memory-write, VM-operation and create-thread rights, which is
        // what keeps the owner from injecting into the process.
        const uint restrictedAccess = 0x00121601;

        // D:P  — DACL with SE_DACL_PROTECTED (no inheritance from parent)
        // A;;  — Allow ACE (flags empty, inheritance flags empty)
        var sddl = $"D:P(A;;0x{fullAccess:X};;;SY)(A;;0x{fullAccess:X};;;BA)(A;;0x{restrictedAccess:X};;;{ownerSid})";

        // The descriptor is allocated by the system and must be released with LocalFree, which is
        // why the success path frees it in the finally block.
        if (!ProtectionNativeMethods.ConvertStringSecurityDescriptorToSecurityDescriptor(
                sddl, ProtectionNativeMethods.SDDL_REVISION_1, out var pDescriptor, out _))
            return GameProtectionResult.Failed(Marshal.GetLastWin32Error());

        try
        {
            // Only the DACL is replaced; the owner, group and SACL of the process stay unchanged.
            return ProtectionNativeMethods.SetKernelObjectSecurity(
                process, ProtectionNativeMethods.DACL_SECURITY_INFORMATION, pDescriptor)
                ? GameProtectionResult.Protected()
                : GameProtectionResult.Failed(Marshal.GetLastWin32Error());
        }
        finally
        {
            ProtectionNativeMethods.LocalFree(pDescriptor);
        }
    }
}
