/*
 * Checks a file's Authenticode signature with WinVerifyTrust and the generic verify action, giving
 * it both the path and the open stream's handle. It then reads the signer's simple name from the
 * state that the verify call leaves behind. Unmanaged copies of the path and the file info are
 * allocated first and freed only after the close action has run.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using L4D2AntiCheat.Client.Trust.Contracts;
using L4D2AntiCheat.Client.Trust.Native;
using L4D2AntiCheat.Client.Trust.Results;

namespace L4D2AntiCheat.Client.Trust;

/// <summary>
/// Verifies the Authenticode signature of the already opened file through its handle, so the file
/// that is judged is the one that stays open.
/// </summary>
public sealed class SignatureVerifier : ISignatureVerifier
{
    public SignatureResult Verify(string path, FileStream file)
    {
        var filePath = Marshal.StringToHGlobalUni(path);
        var fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        var action = WinTrustNativeMethods.GenericVerifyV2;
        var data = new WinTrustData
        {
            Size = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = WinTrustNativeMethods.WTD_UI_NONE,
            RevocationChecks = WinTrustNativeMethods.WTD_REVOKE_NONE,
            UnionChoice = WinTrustNativeMethods.WTD_CHOICE_FILE,
            FileInfo = fileInfo,
            StateAction = WinTrustNativeMethods.WTD_STATEACTION_VERIFY
        };
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo
            {
                Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = filePath,
                File = file.SafeFileHandle.DangerousGetHandle()
            }, fileInfo, false);

            var status = WinTrustNativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            // ReadPublisher has to run here, before the finally block's close action frees the
            // state data it reads. It runs even when verification fails, and can then yield null.
            return new(status == 0, ReadPublisher(data.StateData), status);
        }
        finally
        {
            // The verify action leaves state behind that only the close action releases.
            data.StateAction = WinTrustNativeMethods.WTD_STATEACTION_CLOSE;
            WinTrustNativeMethods.WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
            // Keeps the stream and its handle from being finalized while native code held only the
            // raw handle.
            GC.KeepAlive(file);
        }
    }

    /// <summary>The simple name of the signer's own certificate, the first of its chain.</summary>
    private static string? ReadPublisher(nint stateData)
    {
        var providerData = WinTrustNativeMethods.WTHelperProvDataFromStateData(stateData);
        // Signer index 0 with no counter-signer is the primary signer. A zero provider pointer
        // skips the call.
        var signer = providerData == IntPtr.Zero ? IntPtr.Zero : WinTrustNativeMethods.WTHelperGetProvSignerFromChain(providerData, 0, false, 0);
        if (signer == IntPtr.Zero) return null;

        var chain = Marshal.PtrToStructure<CryptProviderSigner>(signer);
        if (chain.CertChainCount == 0 || chain.CertChain == IntPtr.Zero) return null;

        // Cert is the native certificate context. The managed copy is disposed, and GetNameInfo
        // with false reads the subject rather than the issuer.
        using var certificate = new X509Certificate2(Marshal.PtrToStructure<CryptProviderCert>(chain.CertChain).Cert);
        return certificate.GetNameInfo(X509NameType.SimpleName, false);
    }
}
