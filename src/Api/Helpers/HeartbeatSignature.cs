/*
 * Signs a heartbeat with HMAC-SHA256 under the session key over "SessionId|Counter|1 or
 * 0|Version|Challenge" and returns unpadded Base64Url text. Any change to field order, separators
 * or the 1/0 flag encoding changes every signature.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using L4D2AntiCheat.Client.Api.Requests;

namespace L4D2AntiCheat.Client.Api.Helpers;

public static class HeartbeatSignature
{
    public static string Compute(byte[] sessionKey, HeartbeatRequest request)
    {
        var message = $"{request.SessionId}|{request.Counter}|{(request.Valid ? 1 : 0)}|{request.Version}|{request.Challenge}";
        var digest = HMACSHA256.HashData(sessionKey, Encoding.UTF8.GetBytes(message));
        return Base64Url.EncodeToString(digest);
    }
}
