/*
 * Exposes an in-memory byte block as HTTP content that is written in 64 KB chunks and reports the
 * cumulative bytes sent after each chunk. The length is known up front, so the request can carry a
 * Content-Length.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BriteRio.Dcv2
{
    internal sealed class ProgressByteArrayContent : HttpContent
    {
        private const int ChunkSize = 64 * 1024;

        private readonly ReadOnlyMemory<byte> _content;
        private readonly IProgress<long>? _progress;

        public ProgressByteArrayContent(ReadOnlyMemory<byte> content, IProgress<long>? progress)
        {
            _content = content;
            _progress = progress;
        }

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            long sent = 0;
            int offset = 0;

            while (offset < _content.Length)
            {
                // The last chunk is shortened to the remaining bytes; e.g. 150 KB sends 64, 64 and
                // 22 KB, reporting 64, 128 and 150 KB.
                int len = Math.Min(ChunkSize, _content.Length - offset);
                await stream
                    .WriteAsync(_content.Slice(offset, len), CancellationToken.None)
                    .ConfigureAwait(false);
                sent += len;
                _progress?.Report(sent);
                // Adding the full chunk size still ends the loop correctly, since only the final
                // chunk can be shorter.
                offset += ChunkSize;
            }
        }

        protected override bool TryComputeLength(out long length)
        {
            length = _content.Length;
            return true;
        }
    }
}
