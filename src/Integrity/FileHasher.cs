/*
 * Computes lowercase hex SHA-256 digests of a file, either in one blocking pass or asynchronously
 * in 256 KiB chunks paced to a byte rate. Each async chunk is hashed, and then the method sleeps
 * for whatever part of that chunk's time allowance the read did not use.
 */
using System.Buffers;
using System.Diagnostics;
using System.Security.Cryptography;

namespace L4D2AntiCheat.Client.Integrity;

/// <summary>
/// Computes file hashes with an I/O budget so verification never saturates the disk.
/// </summary>
internal static class FileHasher
{
    private const int BufferSize = 256 * 1024;

    public static async Task<string> ComputeHashAsync(string path, long bytesPerSecond, CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bytesPerSecond);

        // BufferSize 1 turns off the stream's own buffering, so reads go straight into the pooled
        // array.
        await using var stream = new FileStream(
            path,
            new FileStreamOptions
            {
                Access = FileAccess.Read,
                Mode = FileMode.Open,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                Share = FileShare.Read,
                BufferSize = 1
            });

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = ArrayPool<byte>.Shared.Rent(BufferSize);

        try
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var started = Stopwatch.GetTimestamp();
                // The rented array can be longer than BufferSize, so each read is capped at that
                // length.
                var read = await stream.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken).ConfigureAwait(false);
                if (read is 0) break;

                hash.AppendData(buffer, 0, read);

                // Example: 262144 bytes at 1048576 bytes per second gives a budget of 0.25 s. If
                // the read took 50 ms, the loop waits 200 ms, rounded up to a whole millisecond.
                var budget = TimeSpan.FromSeconds((double)read / bytesPerSecond);
                var elapsed = Stopwatch.GetElapsedTime(started);
                if (budget > elapsed)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling((budget - elapsed).TotalMilliseconds)), cancellationToken).ConfigureAwait(false);
                }
            }

            return Convert.ToHexStringLower(hash.GetHashAndReset());
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    public static string ComputeHash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
