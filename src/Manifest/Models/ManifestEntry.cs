/*
 * One manifest record: a relative path, a length and a hash string.
 */
namespace L4D2AntiCheat.Client.Manifest.Models;

public sealed record ManifestEntry(string Path, long Length, string Hash);
