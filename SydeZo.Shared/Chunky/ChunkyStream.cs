using System.Net;
using System.Runtime.CompilerServices;

namespace SydeZo.Shared.Chunky;

/// <summary>
/// Converts between streams and sequences of byte chunks.
/// </summary>
public static class ChunkyStream
{
    private const int ChunkSize = 81920;

    /// <summary>
    /// Reads the stream to its end, one chunk at a time, and disposes it.
    /// </summary>
    public static async IAsyncEnumerable<ReadOnlyMemory<byte>> ToAsyncChunks(Stream stream,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        await using (stream) {
            while (true) {
                byte[] buffer = new byte[ChunkSize];
                int read = await stream.ReadAsync(buffer, cancellationToken);
                if (read == 0) {
                    yield break;
                }
                yield return buffer.AsMemory(0, read);
            }
        }
    }

    /// <summary>
    /// Content that writes each chunk as it arrives, so the whole body is never buffered.
    /// </summary>
    public static HttpContent ToHttpContent(IAsyncEnumerable<ReadOnlyMemory<byte>> chunks)
        => new ChunkyContent(chunks);

    private class ChunkyContent : HttpContent
    {
        private readonly IAsyncEnumerable<ReadOnlyMemory<byte>> Chunks;

        public ChunkyContent(IAsyncEnumerable<ReadOnlyMemory<byte>> chunks)
            => Chunks = chunks;

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            await foreach (ReadOnlyMemory<byte> chunk in Chunks) {
                await stream.WriteAsync(chunk);
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }
}
