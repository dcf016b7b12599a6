/*
 * Shared test helpers: an in-memory manifest, a temp folder that stands in for a game or Steam
 * install, and an HTTP handler that answers each request through a given function.
 */
using System.Security.Cryptography;
using System.Text;
using L4D2AntiCheat.Client.Manifest.Contracts;
using L4D2AntiCheat.Client.Manifest.Models;

namespace L4D2AntiCheat.Client.Tests;

internal sealed class TestManifest(params ManifestEntry[] entries) : IManifestRepository
{
    public IReadOnlyList<ManifestEntry> GetEntries() => entries;

    public bool TryGetEntry(string relativePath, out ManifestEntry entry)
    {
        // Returns the first entry whose path matches without regard to case. When none matches,
        // entry is null and the method returns false.
        entry = entries.FirstOrDefault(e => e.Path.Equals(relativePath, StringComparison.OrdinalIgnoreCase))!;
        return entry is not null;
    }
}

/// <summary>A made-up game install in a temp folder.</summary>
internal sealed class TempInstall : IDisposable
{
    /// <summary>
    /// Each instance gets its own new folder with an "l4d2ac-" prefix.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("l4d2ac-").FullName;

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        // Parent folders are created first, so nested relative paths can be written directly.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Writes the file and returns the manifest entry of that clean content.</summary>
    public ManifestEntry Add(string relativePath, string content)
    {
        Write(relativePath, content);
        var bytes = Encoding.UTF8.GetBytes(content);
        // The entry records the UTF-8 byte length and the upper-case hex SHA-256 of the content,
        // the same bytes Write put on disk.
        return new(relativePath, bytes.Length, Convert.ToHexString(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// The recursive delete also removes every file a test wrote into Root.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, true);
}

/// <summary>Answers every request through the given function, in place of the service.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public static HttpClient Client(Func<HttpRequestMessage, HttpResponseMessage> respond)
        => new(new StubHandler(respond)) { BaseAddress = new Uri("http://service.test/") };

    public static HttpResponseMessage Json(System.Net.HttpStatusCode status, string json)
        => new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => Task.FromResult(respond(request));
}
