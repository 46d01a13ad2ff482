/*
 * Detects WebP by fixed values in the first 12 bytes and converts WebP to PNG bytes so WPF
 * decoders can read it, while Decode returns any other input unchanged.
 */
using System;
using SkiaSharp;

namespace Cyvitec.Wpf;

internal static class WebpImage
{
    internal static bool IsWebp(byte[]? bytes) =>
        bytes != null && bytes.Length >= 12 &&
        bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
        bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50;

    internal static byte[] Decode(byte[] bytes)
    {
        if (!IsWebp(bytes)) return bytes;
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        // Checks the dimensions through the codec before SKBitmap.Decode allocates the full
        // bitmap, rejecting empty images or images over 24,000,000 pixels.
        if (codec == null || codec.Info.Width < 1 || codec.Info.Height < 1 ||
            (long)codec.Info.Width * codec.Info.Height > 24_000_000)
            throw new InvalidOperationException("Gambar WebP tidak valid atau terlalu besar.");
        using var bitmap = SKBitmap.Decode(bytes)
            ?? throw new InvalidOperationException("Gambar WebP tidak dapat dibaca.");
        using var image = SKImage.FromBitmap(bitmap);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100)
            ?? throw new InvalidOperationException("Gambar WebP tidak dapat dikonversi.");
        return png.ToArray();
    }
}
