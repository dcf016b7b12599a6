/*
 * Declares the WinTrust layouts and entry points that SignatureVerifier uses. It fills
 * WinTrustFileInfo and WinTrustData, calls WinVerifyTrust with the verify state action and then
 * the close one, and between those calls follows the state data to the signer and its first
 * certificate. The structs rely on C#'s default sequential layout, so their field order must match
 * the native headers.
 */
using System.Runtime.InteropServices;

namespace L4D2AntiCheat.Client.Trust.Native;

/// <summary>WINTRUST_FILE_INFO.</summary>
internal struct WinTrustFileInfo
{
    public uint Size;
    public nint FilePath;
    /// <summary>
    /// Handle of the already opened file, so the check reads that open file rather than whatever
    /// FilePath names later.
    /// </summary>
    public nint File;
    public nint KnownSubject;
}

/// <summary>WINTRUST_DATA with the file choice of its union.</summary>
internal struct WinTrustData
{
    public uint Size;
    public nint PolicyCallbackData;
    public nint SipClientData;
    public uint UiChoice;
    public uint RevocationChecks;
    public uint UnionChoice;
    public nint FileInfo;
    public uint StateAction;
    /// <summary>
    /// The verify action fills this, and the close action needs it passed back to release that
    /// state.
    /// </summary>
    public nint StateData;
    public nint UrlReference;
    public uint ProvFlags;
    public uint UiContext;
    public nint SignatureSettings;
}

/// <summary>The leading fields of CRYPT_PROVIDER_SGNR; the FILETIME is two DWORDs.</summary>
internal struct CryptProviderSigner
{
    public uint Size;
    public uint VerifyAsOfLow;
    public uint VerifyAsOfHigh;
    public uint CertChainCount;
    /// <summary>
    /// Points at the first CryptProviderCert. These partial structs are only read from native
    /// memory, never written to it.
    /// </summary>
    public nint CertChain;
}

/// <summary>The leading fields of CRYPT_PROVIDER_CERT.</summary>
internal struct CryptProviderCert
{
    public uint Size;
    public nint Cert;
}

internal static class WinTrustNativeMethods
{
    public static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    public const uint WTD_UI_NONE = 2;
    public const uint WTD_REVOKE_NONE = 0;
    public const uint WTD_CHOICE_FILE = 1;
    public const uint WTD_STATEACTION_VERIFY = 1;
    public const uint WTD_STATEACTION_CLOSE = 2;

    [DllImport("wintrust.dll", SetLastError = true)]
    public static extern int WinVerifyTrust(nint window, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll")]
    public static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll")]
    public static extern nint WTHelperGetProvSignerFromChain(nint providerData, int signerIndex, bool counterSigner, int counterSignerIndex);
}
