/*
 * Checks a GIF against fixed signature bytes and a 1 MB cap, then decodes it with SkiaSharp to
 * enforce size, frame, pixel and duration limits. It throws InvalidOperationException with a
 * user-facing message when any check fails.
 */
using System;
using SkiaSharp;

namespace Cyvitec.Wpf {
    internal static class AvatarGif {
        internal static bool IsGif(byte[] b) { return b != null && b.Length >= 6 && b[0] == 71 && b[1] == 73 && b[2] == 70; }
        internal static void Validate(byte[] b) {
            if (!IsGif(b) || b.Length > 1024 * 1024) throw new InvalidOperationException("GIF maksimal 1 MB.");
            using (var data = SKData.CreateCopy(b))
            using (var codec = SKCodec.Create(data)) {
                if (codec == null) throw new InvalidOperationException("GIF tidak valid.");
                // An image reporting zero frames still counts as one.
                int count = Math.Max(1, codec.FrameCount);
                long pixels = (long)codec.Info.Width * codec.Info.Height * count;
                long duration = 0;
                // Each frame counts at least 20 ms, so zero-delay frames still add to the 8000 ms
                // cap.
                foreach (var frame in codec.FrameInfo) duration += Math.Max(20, frame.Duration);
                if (codec.Info.Width > 512 || codec.Info.Height > 512 || count > 30 || pixels > 4000000 || duration > 8000)
                    throw new InvalidOperationException("GIF maksimal 512 x 512, 30 frame, 8 detik dan 4 juta piksel.");
            }
        }
    }
}
