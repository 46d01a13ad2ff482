using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Cyvitec.Wpf;

/// <summary>
/// The dark popup window of the program. Its template puts an error line under the content, so
/// ReportError never replaces the Content that a screen has set. While CaptureDirectory is set,
/// each dialog is saved as a PNG once it has been drawn, recorded in CaptureRecords and closed,
/// so self-checks (also those that call ShowDialog) run without a user.
/// </summary>
public class DialogWindow : Window
{
    /// <summary>One captured dialog; the self-checks write the list as capture-manifest.json.</summary>
    public sealed class CaptureRecord { public string Name, Title, File; public double Width, Height; }

    public static string CaptureDirectory { get; set; }
    /// <summary>Captured dialogs by capture name (CaptureFileName, else Title).</summary>
    public static readonly Dictionary<string, CaptureRecord> CaptureRecords = new Dictionary<string, CaptureRecord>();

    static readonly DependencyProperty ErrorTextProperty = DependencyProperty.Register("ErrorText", typeof(string), typeof(DialogWindow));

    /// <summary>Name of the capture file without extension; the title is used when unset.</summary>
    public string CaptureFileName { get; set; }
    public bool IsClosed { get; private set; }
    Rect normalBounds = Rect.Empty;
    bool maximizedBeforeMinimize;

    public DialogWindow(string title)
    {
        Title = title;
        Background = new SolidColorBrush(Color.FromRgb(17, 17, 17));
        Foreground = Brushes.White;
        BorderBrush = new SolidColorBrush(Color.FromRgb(48, 48, 48));
        UseLayoutRounding = true;
        Template = BuildTemplate();
        // Dark title bar like the main window.
        SourceInitialized += (s, e) => Dialogs.DarkTitleBar(this);
        // The normal bounds are followed while the window is in the normal state, so a maximized
        // or minimized popup still remembers where it was.
        LocationChanged += (s, e) => TrackBounds();
        SizeChanged += (s, e) => TrackBounds();
        StateChanged += (s, e) => { if (WindowState != WindowState.Minimized) maximizedBeforeMinimize = WindowState == WindowState.Maximized; };
    }

    /// <summary>The popup's last normal bounds (what WindowMemory saves); null before it was ever shown.</summary>
    public Rect? PopupRestoreBounds => !normalBounds.IsEmpty ? normalBounds : RestoreBounds.IsEmpty ? (Rect?)null : RestoreBounds;
    /// <summary>Whether the popup should reopen maximized, also when it is closed while minimized.</summary>
    public bool PopupRestoreMaximized => WindowState == WindowState.Maximized || WindowState == WindowState.Minimized && maximizedBeforeMinimize;

    /// <summary>Shows the message in the error line under the content; null or empty hides it.</summary>
    public void ReportError(string message) { SetValue(ErrorTextProperty, string.IsNullOrEmpty(message) ? null : message); }

    void TrackBounds()
    {
        if (WindowState == WindowState.Normal && IsLoaded && ActualWidth > 0) normalBounds = new Rect(Left, Top, ActualWidth, ActualHeight);
    }

    static ControlTemplate BuildTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        root.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        root.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        var error = new FrameworkElementFactory(typeof(TextBlock), "Error");
        error.SetValue(DockPanel.DockProperty, Dock.Bottom);
        error.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(ErrorTextProperty));
        error.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        error.SetValue(TextBlock.ForegroundProperty, Brushes.Salmon);
        error.SetValue(TextBlock.BackgroundProperty, new SolidColorBrush(Color.FromRgb(36, 36, 36)));
        error.SetValue(TextBlock.PaddingProperty, new Thickness(14, 8, 14, 8));
        dock.AppendChild(error);
        // AdornerDecorator gives text boxes and focus visuals their adorner layer, as in the
        // default Window template.
        var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
        adorner.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        dock.AppendChild(adorner);
        root.AppendChild(dock);
        var template = new ControlTemplate(typeof(DialogWindow)) { VisualTree = root };
        template.Triggers.Add(new Trigger { Property = ErrorTextProperty, Value = null, Setters = { new Setter(VisibilityProperty, Visibility.Collapsed, "Error") } });
        return template;
    }

    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);
        if (CaptureDirectory == null) return;
        Capture(CaptureDirectory);
        // Closing is posted so that ContentRendered finishes first; a modal ShowDialog returns then.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => { if (!IsClosed) Close(); }));
    }

    /// <summary>
    /// Renders the window's client area at the screen's DPI to directory/name.png and records it.
    /// </summary>
    void Capture(string directory)
    {
        var name = string.IsNullOrWhiteSpace(CaptureFileName) ? Title : CaptureFileName;
        var file = Path.Combine(directory, new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()) + ".png");
        var dpi = VisualTreeHelper.GetDpi(this);
        var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX)), Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY)), dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(directory);
        using (var stream = File.Create(file)) encoder.Save(stream);
        CaptureRecords[name] = new CaptureRecord { Name = name, Title = Title, File = file, Width = ActualWidth, Height = ActualHeight };
    }

    protected override void OnClosed(EventArgs e)
    {
        IsClosed = true;
        base.OnClosed(e);
    }
}
