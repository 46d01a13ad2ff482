/*
 * Keeps a square crop over a bitmap as a zoom factor and a center in source pixels, and renders it
 * to a 384-pixel square image. Rectangle derives the square from the shorter side divided by the
 * zoom, clamps it inside the bitmap and writes the clamped center back. Move and Render both start
 * from Rectangle, so they always work from a valid position.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyvitec.Wpf {
    internal sealed class AvatarCrop {
        internal const double Size = 384;
        internal BitmapSource Bitmap;
        internal double Zoom = 1, CenterX, CenterY;
        internal void Set(BitmapSource source) { Bitmap = source; Zoom = 1; CenterX = source.PixelWidth / 2.0; CenterY = source.PixelHeight / 2.0; }
        internal Rect Rectangle() {
            if (Bitmap == null) throw new InvalidOperationException("Pilih foto dahulu.");
            // Zoom is limited to 1–3 here only: a 24 by 12 bitmap at zoom 2 gives a side of 6.
            double side = Math.Min(Bitmap.PixelWidth, Bitmap.PixelHeight) / Math.Max(1, Math.Min(3, Zoom));
            double x = Math.Max(0, Math.Min(Bitmap.PixelWidth - side, CenterX - side / 2));
            double y = Math.Max(0, Math.Min(Bitmap.PixelHeight - side, CenterY - side / 2));
            CenterX = x + side / 2; CenterY = y + side / 2;
            return new Rect(x, y, side, side);
        }
        /// <summary>
        /// dx and dy are fractions of the crop side, and the center moves the opposite way: dx 0.25
        /// on a 12 px crop moves it 3 px left.
        /// </summary>
        internal void Move(double dx, double dy) { var r = Rectangle(); CenterX -= dx * r.Width; CenterY -= dy * r.Height; }
        internal BitmapSource Render() {
            var r = Rectangle();
            double scale = Size / r.Width;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen()) {
                context.PushClip(new RectangleGeometry(new Rect(0, 0, Size, Size)));
                // Draws the whole bitmap scaled so the crop side spans 384 units and shifted by
                // the crop origin; the clip keeps only the crop.
                context.DrawImage(Bitmap, new Rect(-r.X * scale, -r.Y * scale, Bitmap.PixelWidth * scale, Bitmap.PixelHeight * scale));
                context.Pop();
            }
            var output = new RenderTargetBitmap((int)Size, (int)Size, 96, 96, PixelFormats.Pbgra32);
            output.Render(visual); output.Freeze(); return output;
        }
        internal static void Check() {
            var pixels = new byte[24 * 12 * 4];
            for (int y = 0; y < 12; y++) for (int x = 0; x < 24; x++) { int o = (y * 24 + x) * 4; pixels[o] = (byte)(x < 12 ? 0 : 255); pixels[o + 2] = (byte)(x < 12 ? 255 : 0); pixels[o + 3] = 255; }
            var source = BitmapSource.Create(24, 12, 96, 96, PixelFormats.Bgra32, null, pixels, 96); source.Freeze();
            var crop = new AvatarCrop();
            crop.Set(source);
            // The 12 px square centered at x 12 starts at 6. A 0.25 drag moves it to 3. Zoom 2
            // about center (9, 6) gives (6, 3, 6, 6). A huge drag clamps to the origin, inside the
            // red left half.
            if (crop.Rectangle() != new Rect(6, 0, 12, 12)) throw new Exception("Avatar initial crop mismatch.");
            crop.Move(.25, 0); if (crop.Rectangle() != new Rect(3, 0, 12, 12)) throw new Exception("Avatar drag mismatch.");
            crop.Zoom = 2; if (crop.Rectangle() != new Rect(6, 3, 6, 6)) throw new Exception("Avatar zoom shifted center.");
            crop.Move(100, 100); if (crop.Rectangle() != new Rect(0, 0, 6, 6)) throw new Exception("Avatar crop clamp mismatch.");
            var output = crop.Render();
            var sample = new byte[4]; output.CopyPixels(new Int32Rect(192, 192, 1, 1), sample, 4, 0);
            if (output.PixelWidth != Size || output.PixelHeight != Size || sample[2] != 255 || sample[0] != 0 || sample[3] != 255) throw new Exception("Avatar export pixel mismatch.");
        }
    }
}
