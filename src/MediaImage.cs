/*
 * An Image that lays out and draws its source itself. It stretches the source per Stretch, places
 * it across the leftover space by PositionX/PositionY in -1..1, zooms about the control's centre
 * and clips to its bounds. Brightness dims the pixels through a cached copy. Configure maps JSON
 * settings onto these properties with clamping. CheckBrightness and CheckGeometry render probe
 * bitmaps and throw when a sampled pixel disagrees.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Cyvitec.Wpf;

public sealed class MediaImage : System.Windows.Controls.Image
{
    public static readonly DependencyProperty BrightnessProperty = DependencyProperty.Register(nameof(Brightness), typeof(double), typeof(MediaImage), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));
    ImageSource? brightnessOriginal;
    ImageSource? brightnessImage;
    double cachedBrightness;
    public double Brightness { get => (double)GetValue(BrightnessProperty); set => SetValue(BrightnessProperty, value); }
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // A new Source drops the cached dimmed copy, so RenderSource rebuilds it for the new
        // image.
        if (e.Property == SourceProperty) { brightnessOriginal = null; brightnessImage = null; }
    }
    ImageSource? RenderSource()
    {
        // Brightness is clamped to 0..1, and at 1 the source is drawn untouched without copying
        // pixels.
        double brightness = Math.Max(0, Math.Min(1, Brightness));
        if (brightness == 1) return Source;
        // The cache is reused only for the same source at the same clamped brightness.
        if (Source == brightnessOriginal && brightness == cachedBrightness) return brightnessImage;
        // Sources that are not bitmaps, such as drawings, cannot be read pixel by pixel and are
        // drawn undimmed.
        if (Source is not BitmapSource source) return Source;
        // In Pbgra32 the colour bytes are already multiplied by alpha. Scaling only B, G and R
        // (bytes 0 to 2) therefore darkens without changing transparency. Example: red 128 at
        // alpha 128 with brightness .5 becomes 64, alpha stays 128.
        var converted = new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
        // The checked arithmetic throws OverflowException for huge images rather than wrapping to
        // a wrong buffer size.
        int stride = checked(source.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * source.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        for (int index = 0; index < pixels.Length; index += 4)
            for (int channel = 0; channel < 3; channel++) pixels[index + channel] = (byte)Math.Round(pixels[index + channel] * brightness);
        var output = BitmapSource.Create(source.PixelWidth, source.PixelHeight, source.DpiX, source.DpiY, PixelFormats.Pbgra32, null, pixels, stride);
        // Freezing makes the cached bitmap immutable so it can be drawn on every render.
        output.Freeze();
        brightnessOriginal = Source; cachedBrightness = brightness; brightnessImage = output;
        return output;
    }
    public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register(nameof(Zoom), typeof(double), typeof(MediaImage), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PositionXProperty = DependencyProperty.Register(nameof(PositionX), typeof(double), typeof(MediaImage), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty PositionYProperty = DependencyProperty.Register(nameof(PositionY), typeof(double), typeof(MediaImage), new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));
    public double Zoom { get => (double)GetValue(ZoomProperty); set => SetValue(ZoomProperty, value); }
    public double PositionX { get => (double)GetValue(PositionXProperty); set => SetValue(PositionXProperty, value); }
    public double PositionY { get => (double)GetValue(PositionYProperty); set => SetValue(PositionYProperty, value); }
    internal static void Configure(Image target, JObject? settings)
    {
        if (target is not MediaImage media) return;
        // Zoom is given in percent: 250 becomes 2.5, 500 clamps to 3, and values below 100 or
        // missing give 1. RenderTransform is reset because zoom is applied in OnRender.
        media.Zoom = Math.Max(1, Math.Min(3, ((double?)settings?["zoom"] ?? 100) / 100));
        media.PositionX = Math.Max(-1, Math.Min(1, (double?)settings?["x"] ?? 0));
        media.PositionY = Math.Max(-1, Math.Min(1, (double?)settings?["y"] ?? 0));
        media.RenderTransform = Transform.Identity;
    }
    internal static void CheckBrightness()
    {
        // A single non-premultiplied pixel, red 255 at alpha 128, renders premultiplied as red
        // about 128. The check expects red near 128 times brightness and alpha still 128.
        var source = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[] { 0, 0, 255, 128 }, 4);
        source.Freeze();
        foreach (double brightness in new[] { 0d, .5, 1 })
        {
            var image = new MediaImage { Width = 10, Height = 10, Source = source, Stretch = Stretch.Fill, Brightness = brightness };
            image.Measure(new Size(10, 10)); image.Arrange(new Rect(0, 0, 10, 10)); image.UpdateLayout();
            var target = new RenderTargetBitmap(10, 10, 96, 96, PixelFormats.Pbgra32);
            target.Render(image);
            byte[] pixel = new byte[4];
            target.CopyPixels(new System.Windows.Int32Rect(5, 5, 1, 1), pixel, 4, 0);
            if (Math.Abs(pixel[2] - 128 * brightness) > 1 || pixel[3] != 128) throw new InvalidOperationException("Preview brightness altered transparency.");
        }
    }
    internal static void CheckGeometry()
    {
        // The source is 240x80 in three 80-pixel vertical bands, red, green and blue, all opaque,
        // written in BGRA byte order.
        byte[] pixels = new byte[240 * 80 * 4];
        for (int y = 0; y < 80; y++) for (int x = 0; x < 240; x++)
        {
            int i = (y * 240 + x) * 4;
            pixels[i + (x < 80 ? 2 : x < 160 ? 1 : 0)] = 255;
            pixels[i + 3] = 255;
        }
        var source = BitmapSource.Create(240, 80, 96, 96, PixelFormats.Bgra32, null, pixels, 960);
        source.Freeze();
        (Stretch Mode, double X, double Y, double Zoom, int Px, int Py, int Channel)[] cases =
        {
            (Stretch.Fill, 0, 0, 1, 20, 40, 2), (Stretch.Fill, 0, 0, 1, 100, 40, 0), (Stretch.Uniform, 0, 0, 1, 60, 10, 3),
            (Stretch.Uniform, 0, -1, 1, 60, 10, 1), (Stretch.Uniform, 0, 1, 1, 60, 70, 1), (Stretch.UniformToFill, -1, 0, 1, 60, 40, 2),
            (Stretch.UniformToFill, 1, 0, 1, 60, 40, 0), (Stretch.Uniform, 0, 0, 2, 60, 10, 1)
        };
        // Each case probes a point in the 120x80 control for a channel, where 3 means fully
        // transparent. Example: Uniform gives 120x40 with 20-pixel bands above and below, so
        // (60,10) is empty. With y=-1 the image sits at the top and hits green. With zoom 2 about
        // (60,40), the probe maps to (60,25), also green.
        foreach (int dpi in new[] { 96, 144, 192 }) foreach (var check in cases)
        {
            var image = new MediaImage { Width = 120, Height = 80, Source = source, Stretch = check.Mode, PositionX = check.X, PositionY = check.Y, Zoom = check.Zoom };
            image.Measure(new Size(120, 80)); image.Arrange(new Rect(0, 0, 120, 80)); image.UpdateLayout();
            // Target size and probe point scale with DPI, so the same device-independent geometry
            // is checked at 96, 144 and 192.
            var target = new RenderTargetBitmap(120 * dpi / 96, 80 * dpi / 96, dpi, dpi, PixelFormats.Pbgra32);
            target.Render(image);
            byte[] pixel = new byte[4];
            target.CopyPixels(new System.Windows.Int32Rect(check.Px * dpi / 96, check.Py * dpi / 96, 1, 1), pixel, 4, 0);
            if (check.Channel == 3 ? pixel[3] != 0 : pixel[check.Channel] < 250 || pixel[3] < 250) throw new InvalidOperationException($"Media geometry pixel mismatch: {check.Mode} DPI {dpi} x/y={check.X}/{check.Y} zoom={check.Zoom} actual={image.ActualWidth}x{image.ActualHeight} pixel={string.Join(",", pixel)}");
        }
        var bounded = new MediaImage();
        Configure(bounded, new JObject { ["zoom"] = 500, ["x"] = -5, ["y"] = 5 });
        // Out-of-range settings must clamp to zoom 3 and positions -1 and 1.
        if (bounded.Zoom != 3 || bounded.PositionX != -1 || bounded.PositionY != 1) throw new InvalidOperationException("Media settings clamp mismatch.");
    }
    protected override Size MeasureOverride(Size availableSize)
    {
        // Measure claims all available space. When unbounded, it falls back to the source's
        // device-independent size, or 0 without a source.
        double width = double.IsInfinity(availableSize.Width) ? Source?.Width ?? 0 : availableSize.Width;
        double height = double.IsInfinity(availableSize.Height) ? Source?.Height ?? 0 : availableSize.Height;
        return new Size(width, height);
    }
    /// <summary>
    /// Arrange keeps the full size, because OnRender does the stretching and positioning itself.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize) => finalSize;
    protected override void OnRender(DrawingContext dc)
    {
        if (Source == null || ActualWidth <= 0 || ActualHeight <= 0 || Source.Width <= 0 || Source.Height <= 0) return;
        var size = new Size(ActualWidth, ActualHeight);
        if (Stretch != Stretch.Fill)
        {
            // None keeps the natural size. Uniform takes the smaller ratio to fit inside, and
            // UniformToFill takes the larger to cover. Fill keeps the control size.
            double scale = Stretch == Stretch.None ? 1 : Stretch == Stretch.Uniform ? Math.Min(size.Width / Source.Width, size.Height / Source.Height) : Math.Max(size.Width / Source.Width, size.Height / Source.Height);
            size = new Size(Source.Width * scale, Source.Height * scale);
        }
        // Position spreads the slack space: -1 is left or top, 0 centred, 1 right or bottom.
        // Negative slack pans across the overflow. Example: 240 wide in 120 gives x from 0 to
        // -120.
        double x = (ActualWidth - size.Width) * (PositionX + 1) / 2, y = (ActualHeight - size.Height) * (PositionY + 1) / 2;
        // The clip is pushed before the zoom so it stays at the control's bounds; the two pops
        // undo them in reverse order.
        dc.PushClip(new System.Windows.Media.RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight)));
        dc.PushTransform(new ScaleTransform(Zoom, Zoom, ActualWidth / 2, ActualHeight / 2));
        dc.DrawImage(RenderSource(), new Rect(x, y, size.Width, size.Height));
        dc.Pop(); dc.Pop();
    }
}
