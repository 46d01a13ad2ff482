using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Cyvitec.Wpf;

/// <summary>
/// Builds the program's popups: the window, labelled fields and action buttons whose failures
/// are shown in the dialog.
/// </summary>
internal static class Dialogs
{
    [DllImport("dwmapi.dll")]
    internal static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// Dark title bar via DWM: attribute 20 is tried first, and 19 (older Windows 10 builds) only
    /// when 20 returns a nonzero HRESULT; both take a 4-byte int flag.
    /// </summary>
    internal static void DarkTitleBar(Window window)
    {
        int on = 1;
        IntPtr handle = new WindowInteropHelper(window).Handle;
        if (DwmSetWindowAttribute(handle, 20, ref on, sizeof(int)) != 0)
            DwmSetWindowAttribute(handle, 19, ref on, sizeof(int));
    }

    /// <summary>
    /// A popup of the given start size with the Electron minimums of 300 × 260; a smaller start
    /// size is raised by the minimums, a larger one is kept. With a key its bounds are remembered
    /// between runs.
    /// </summary>
    internal static DialogWindow Window(Window owner, string title, double width, double height, string key = null)
    {
        var window = new DialogWindow(title) { Width = width, Height = height, MinWidth = 300, MinHeight = 260, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        // Owner can only be a window that has been shown (has a handle); self-checks also build
        // dialogs for main windows that never are.
        if (owner != null && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
        {
            window.Owner = owner; window.ShowInTaskbar = false; window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        if (key != null) WindowMemory.Attach(window, key);
        return window;
    }

    /// <summary>Adds a label and a text box to the panel and returns the box.</summary>
    internal static TextBox Field(Panel panel, string label, string value = "", bool multiline = false)
    {
        panel.Children.Add(new EmojiBlock { Text = label, Margin = new Thickness(6, 14, 6, 4) });
        var box = new TextBox
        {
            Text = value ?? "", Padding = new Thickness(6, 5, 6, 5),
            Background = new SolidColorBrush(Color.FromRgb(36, 36, 36)), Foreground = Brushes.White, CaretBrush = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(80, 80, 80))
        };
        if (multiline)
        {
            box.AcceptsReturn = true; box.TextWrapping = TextWrapping.Wrap; box.MinHeight = 90;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        panel.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Adds a button that runs the action. It stays disabled while the action runs; a failure is
    /// shown in error when given, otherwise in the dialog's error line.
    /// </summary>
    internal static Button Action(Panel panel, string caption, Func<Task> action, TextBlock error = null)
    {
        var button = new Button { Content = caption, Margin = new Thickness(6, 8, 6, 0), Padding = new Thickness(12, 8, 12, 8) };
        bool running = false;
        button.Click += async (s, e) =>
        {
            if (running) return;
            running = true; button.IsEnabled = false;
            var window = System.Windows.Window.GetWindow(button) as DialogWindow;
            if (error != null) error.Text = ""; else window?.ReportError(null);
            try { await action(); }
            catch (Exception ex)
            {
                var text = Friendly(ex.Message);
                if (error != null) error.Text = text;
                else if (window != null && !window.IsClosed) window.ReportError(text);
                // The dialog may have closed before the action failed; the main window's status
                // line then tells the user.
                else if ((window?.Owner ?? Application.Current?.MainWindow) is MainWindow main) main.Status(text);
                else MessageBox.Show(text, caption);
            }
            finally { running = false; button.IsEnabled = true; }
        };
        panel.Children.Add(button);
        return button;
    }

    static readonly Dictionary<string, string> Codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["unauthorized"] = "Sesi berakhir. Masuk kembali.",
        ["invalid_token"] = "Sesi berakhir. Masuk kembali.",
        ["session_displaced"] = "Akun sedang digunakan di perangkat lain.",
        ["permission_denied"] = "Anda tidak memiliki izin untuk tindakan ini.",
        ["not_in_channel"] = "Anda tidak berada di CH ini.",
        ["too_many_requests"] = "Terlalu banyak permintaan. Coba lagi sebentar lagi.",
        ["internal_error"] = "Terjadi kesalahan pada server. Coba lagi nanti.",
        ["tx_forbidden"] = "Anda tidak diizinkan berbicara di CH ini.",
    };

    /// <summary>
    /// Turns a server error code, HTTP status or network failure into a text for the user; any
    /// other message (the program's own texts) is returned as it is.
    /// </summary>
    internal static string Friendly(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return text ?? "";
        var trimmed = text.Trim();
        if (Codes.TryGetValue(trimmed, out var known)) return known;
        if (trimmed.StartsWith("HTTP ", StringComparison.Ordinal) && int.TryParse(trimmed.Substring(5), out var status))
            return status == 401 ? Codes["unauthorized"] : status == 403 ? Codes["permission_denied"] : status == 404 ? "Data tidak ditemukan di server." : status >= 500 ? "Server sedang bermasalah (" + status + "). Coba lagi nanti." : "Permintaan ditolak server (" + status + ").";
        if (trimmed.IndexOf("task was canceled", StringComparison.OrdinalIgnoreCase) >= 0 || trimmed.IndexOf("operation was canceled", StringComparison.OrdinalIgnoreCase) >= 0 || trimmed.IndexOf("timed out", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Server tidak menjawab. Periksa koneksi lalu coba lagi.";
        if (trimmed.IndexOf("No such host", StringComparison.OrdinalIgnoreCase) >= 0 || trimmed.IndexOf("actively refused", StringComparison.OrdinalIgnoreCase) >= 0 || trimmed.IndexOf("connection", StringComparison.OrdinalIgnoreCase) >= 0 && trimmed.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
            return "Tidak dapat terhubung ke server. Periksa koneksi internet.";
        return text;
    }
}
