/*
 * Checks a file's signature, given its path and an open stream.
 */
using L4D2AntiCheat.Client.Trust.Results;

namespace L4D2AntiCheat.Client.Trust.Contracts;

public interface ISignatureVerifier
{
    SignatureResult Verify(string path, FileStream file);
}
