/*
 * Decides whether a loaded module, or the process that owns an open handle, may be trusted.
 * Modules under the install root must match a manifest entry by length and SHA-256. Other modules
 * need a valid signature plus an allowed publisher, location or file name. Processes are judged by
 * image name and signature after their identity is checked again. Each file goes through Inspect,
 * which caches the open stream, signature and hash under one lock until the file's identity
 * changes or the policy is disposed.
 */
using System.ComponentModel;
using L4D2AntiCheat.Client.Manifest.Contracts;
using L4D2AntiCheat.Client.MemoryScan;
using L4D2AntiCheat.Client.MemoryScan.Models;
using L4D2AntiCheat.Client.Trust.Contracts;
using L4D2AntiCheat.Client.Trust.Enums;
using L4D2AntiCheat.Client.Trust.Results;

namespace L4D2AntiCheat.Client.Trust;

/// <summary>
/// Verifies binaries when trust is established and keeps the accepted file images open.
/// </summary>
public sealed class BinaryTrustPolicy(
    IManifestRepository manifest,
    ISignatureVerifier signatures
) : IBinaryTrustPolicy, IDisposable
{
    /// <summary>
    /// Matched ordinally and case-sensitively, so a publisher name must match exactly; consulted
    /// only for modules under the Windows folder.
    /// </summary>
    static readonly HashSet<string> SystemPublishers = new(StringComparer.Ordinal)
    {
        "Microsoft Windows",
        "Microsoft Corporation",
        "Microsoft Windows Publisher",
        "Microsoft Windows Hardware Compatibility Publisher",
        "NVIDIA Corporation",
        "Advanced Micro Devices, Inc.",
        "Intel Corporation",
        "Intel(R) Software Development Products"
    };
    /// <summary>
    /// Image names without extension, matched case-insensitively; a match also requires the Windows
    /// folder and a Microsoft publisher.
    /// </summary>
    static readonly HashSet<string> WindowsSystemProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "csrss",
        "smss",
        "wininit",
        "winlogon",
        "services",
        "lsass",
        "svchost",
        "dwm",
        "conhost",
        "werfault"
    };
    readonly Lock _sync = new();
    /// <summary>
    /// Keyed by full path plus a "|signature" or "|hash" suffix, so one file can hold two entries.
    /// Each stream stays open with read-only sharing, which stops other handles from opening the
    /// file for writing while it is cached. The policy owns these streams and disposes them on
    /// replacement or Dispose.
    /// </summary>
    readonly Dictionary<string, (FileStream Stream, SignatureResult Signature, string Hash)> _verified = new(StringComparer.OrdinalIgnoreCase);
    bool _disposed;

    /// <inheritdoc />
    public TrustResult CheckModule(string path, string installRoot)
    {
        try
        {
            path = Path.GetFullPath(path);
            return Within(path, installRoot)
                ? CheckInstalledModule(path, installRoot)
                : CheckExternalModule(path);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or Win32Exception)
        {
            // Read and signature failures become Unavailable rather than Rejected; an
            // ObjectDisposedException from Inspect is not among these types and propagates.
            return new(TrustStatus.Unavailable, exc.Message);
        }
    }
    /// <inheritdoc />
    public TrustResult CheckProcess(OpenHandleFinding finding)
    {
        try
        {
            var identity = ProcessImageIdentity.TryRead(finding.OwnerProcessId);
            // Comparing the recorded start time guards against a reused process id; a recorded
            // value of zero is treated as an unknown identity.
            if (identity == null || finding.OwnerStartedUtcTicks == 0 || identity.Value.StartTimeTicks != finding.OwnerStartedUtcTicks)
                return new(TrustStatus.Unavailable, "Handle owner identity changed");
            var path = identity.Value.Path;
            if (!string.Equals(path, finding.OwnerExecutablePath, StringComparison.OrdinalIgnoreCase))
                return new(TrustStatus.Unavailable, "Handle owner executable changed");
            var (_, signature, _) = Inspect(path, true);
            var allowed = IsProcessAllowed(path, signature);
            // The owner is read again after verification, so a process that exited meanwhile
            // yields Unavailable rather than a verdict.
            return ProcessImageIdentity.TryRead(finding.OwnerProcessId) == null
                ? new(TrustStatus.Unavailable, "Handle owner exited")
                : new(allowed ? TrustStatus.Approved : TrustStatus.Rejected, path, signature.Publisher);
        }
        catch (Exception exc) when (exc is ArgumentException or InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException)
        {
            return new(TrustStatus.Unavailable, exc.Message);
        }
    }
    /// <inheritdoc />
    public void Dispose()
    {
        lock (_sync)
        {
            // Set under the lock so a later Inspect throws instead of caching a stream that would
            // never be closed.
            _disposed = true;
            foreach (var item in _verified.Values) item.Stream.Dispose();
            _verified.Clear();
        }
    }

    TrustResult CheckInstalledModule(string path, string installRoot)
    {
        // For example, root C:\Games\L4D2 and path C:\Games\L4D2\bin\engine.dll give the manifest
        // key "bin/engine.dll".
        var relative = Path.GetRelativePath(Path.GetFullPath(installRoot), path).Replace('\\', '/');
        if (!manifest.TryGetEntry(relative, out var entry)) 
            return new TrustResult(TrustStatus.Rejected, "Game binary is not in the approved manifest: " + relative);
        var (stream, _, hash) = Inspect(path, false);
        // Convert.ToHexString yields uppercase, so the manifest hash is compared
        // case-insensitively after the length check.
        return stream.Length != entry.Length
            || !hash.Equals(entry.Hash, StringComparison.OrdinalIgnoreCase)
            ? new TrustResult(TrustStatus.Rejected, "Game binary hash mismatch: " + relative)
            : new TrustResult(TrustStatus.Approved, relative);
    }

    TrustResult CheckExternalModule(string path)
    {
        var signature = Inspect(path, true).Signature;
        // Checks run in order: a missing or invalid signature rejects, then the Windows folder,
        // then the Defender data folder, then the vendor file-name allowlist.
        if (!signature.Valid || signature.Publisher == null)
            return new TrustResult(TrustStatus.Rejected, "Untrusted signature: " + path, signature.Publisher);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (Within(path, windows) && SystemPublishers.Contains(signature.Publisher))
            return new TrustResult(TrustStatus.Approved, path, signature.Publisher);
        var defender = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows Defender");
        if (Within(path, defender) && IsMicrosoftPublisher(signature.Publisher))
            return new TrustResult(TrustStatus.Approved, path, signature.Publisher);
        var approved = IsVendorModuleAllowed(path, signature.Publisher);
        return new(approved ? TrustStatus.Approved : TrustStatus.Rejected, path, signature.Publisher);
    }

    static bool IsMicrosoftPublisher(string publisher) =>
        publisher is "Microsoft Windows" or "Microsoft Corporation" or "Microsoft Windows Publisher";

    /// <summary>
    /// Only publisher and file name count, not the folder, so a Valve-signed steamclient.dll is
    /// approved wherever it lives.
    /// </summary>
    static bool IsVendorModuleAllowed(string path, string publisher) => publisher switch
    {
        "Valve Corp." => Path.GetFileName(path).ToLowerInvariant() is "steam.exe"
            or "gameoverlayrenderer.dll"
            or "gameoverlayrenderer64.dll"
            or "steamclient.dll"
            or "vstdlib_s64.dll"
            or "steamclient64.dll"
            or "tier0_s.dll"
            or "tier0_s64.dll"
            or "vstdlib_s.dll"
            or "crashhandler.dll"
            or "crashhandler64.dll",
        "Discord Inc." or "Discord, Inc." => Path.GetFileName(path).StartsWith("DiscordHook", StringComparison.OrdinalIgnoreCase),
        _ => false
    };

    /// <summary>
    /// Any name not listed is refused here, leaving only the Windows system-process rule in
    /// IsProcessAllowed.
    /// </summary>
    static bool IsProcessPublisherAllowed(string name, string publisher) => name.ToLowerInvariant() switch
    {
        "steam" or "steamwebhelper" => publisher == "Valve Corp.",
        "discord" or "discordptb" or "discordcanary" or "discordcrashhandler" =>
            publisher is "Discord Inc." or "Discord, Inc.",
        "gamebar" or "gamebarftserver" or "xboxgamebarwidgets" => publisher == "Microsoft Corporation",
        "nvcontainer" or "nvsphelper64" or "nvidia share" => publisher == "NVIDIA Corporation",
        "radeonsoftware" or "amdrssrcext" => publisher == "Advanced Micro Devices, Inc.",
        _ => false
    };

    bool IsProcessAllowed(string path, SignatureResult signature)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var name = Path.GetFileNameWithoutExtension(path);
        // Example: C:\Windows\System32\svchost.exe gives the name svchost, accepted only with a
        // Microsoft publisher; steam.exe is accepted anywhere when signed by Valve Corp.
        return signature.Valid && (IsProcessPublisherAllowed(name, signature.Publisher!) ||
            (WindowsSystemProcesses.Contains(name) && Within(path, windows) && IsMicrosoftPublisher(signature.Publisher!)));
    }

    (FileStream Stream, SignatureResult Signature, string Hash) Inspect(string path, bool signatureRequired)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            var key = path + (signatureRequired ? "|signature" : "|hash");
            if (_verified.TryGetValue(key, out var cached))
            {
                // On a cache hit the path is reopened and compared by volume and file index, so a
                // file replaced at the same path is verified again.
                using var current = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                if (FileIdentity.Same(cached.Stream, current))
                    return cached;
                cached.Stream.Dispose();
                _verified.Remove(key);
            }
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                // Signature mode leaves the hash empty and hash mode stores an invalid,
                // publisher-less signature, so callers read only the field for the mode they asked
                // for.
                var signature = signatureRequired ? signatures.Verify(path, stream) : new(false, null, 0);
                stream.Position = 0;
                var hash = signatureRequired ? string.Empty : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
                var value = (stream, signature, hash);
                _verified.Add(key, value);
                return value;
            }
            catch
            {
                // The stream is not cached yet, so it is closed here before the exception
                // propagates.
                stream.Dispose();
                throw;
            }
        }
    }

    /// <summary>
    /// Appending a separator stops C:\Games\L4D2x from matching root C:\Games\L4D2; the root itself
    /// does not count as within.
    /// </summary>
    static bool Within(string path, string root)
        => path.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
