/*
 * Fills a buffer from a stream by repeating reads until it is full or the stream ends, and returns
 * the number of bytes read. For example, a 10-byte buffer on a stream that ends after 4 bytes
 * returns 4, so callers must compare the result with the buffer length.
 */
using System;
using System.Buffers;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace MelbeNor.Utilities;

internal static class StreamExtensions
{
    internal static async ValueTask<int> ReadExactAsync(this Stream stream, byte[] buffer, CancellationToken ct)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(totalRead, buffer.Length - totalRead), ct);
            if (read == 0) break;
            totalRead += read;
        }
        return totalRead;
    }

    internal static async ValueTask<int> ReadExactAsync(this Stream stream, Memory<byte> buffer, CancellationToken ct)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.Slice(totalRead), ct);
            if (read == 0) break;
            totalRead += read;
        }
        return totalRead;
    }
}
