using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Cyvitec.Wpf;

/// <summary>
/// A JSON request body sent in 64 KiB pieces, reporting the percentage written (0 to 100) after
/// each piece, so upload dialogs can show a progress bar.
/// </summary>
sealed class UploadContent : HttpContent
{
    const int Piece = 65536;
    readonly byte[] bytes;
    readonly IProgress<int> progress;

    internal UploadContent(byte[] value, IProgress<int> report)
    {
        bytes = value; progress = report;
        Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
    }

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
    {
        progress?.Report(0);
        for (int offset = 0; offset < bytes.Length; offset += Piece)
        {
            int count = Math.Min(Piece, bytes.Length - offset);
            await stream.WriteAsync(bytes.AsMemory(offset, count));
            progress?.Report((int)((long)(offset + count) * 100 / bytes.Length));
        }
        if (bytes.Length == 0) progress?.Report(100);
    }

    protected override bool TryComputeLength(out long length) { length = bytes.Length; return true; }
}
