/*
 * Builds the small header icons shown beside panel titles. Create maps an exact title to an icon
 * key, looks the key up in a table of 24×24 path strings and passes the result to Vector. Vector
 * turns the path into a stroked, frozen drawing inside a 22-pixel Image. A title with no match
 * uses the channel-chat key, and a key with no table entry uses a plain square outline.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Cyvitec.Wpf;

internal static class HeaderIcons {
    internal static FrameworkElement Create(string title) {
        // Comparisons are exact, case-sensitive string equality, so a title differing only in case
        // or spacing falls through to the final default.
        string key = title == "REKAM AUDIO CH" ? "channel-recorder-open"
            : title == "SUMBER AUDIO" ? "media-tools-open"
            : title is "LOKASI PERANGKAT" or "SUMBER ALAMAT" ? "location-open"
            : title == "Scheduler Background Global" ? "scheduler-open"
            : title == "PENGUMUMAN" ? "broadcasts-open"
            : title == "PESAN OVERLAY GLOBAL" ? "global-overlay-open"
            : title == "NAIKKAN GRADE" ? "grade-open"
            : title == "SARAN" ? "suggestions-open"
            : title is "POLLING" or "KELOLA POLLING" ? "polls-open"
            : title == "MULAI ULANG" ? "restart-open"
            : title == "BACKGROUND CH GLOBAL" ? "global-background-open"
            : title == "BACKGROUND PANGGUNG GLOBAL" ? "global-stage-open"
            : title == "PENGATURAN" ? "settings-open"
            : title == "MODE PANTAU" ? "monitor-mode"
            : title == "AKUN" ? "profile"
            : title == "PESAN" ? "pm-history-open"
            : title is "SIBUK" or "HADIR" ? "busy-open"
            : title == "MEMBER VIP" ? "vip-open"
            : title == "ONLINE USERS" ? "online-open"
            : title == "PRIVATE ROOM" ? "private-open"
            : title == "KELOLA CH" ? "manage-ch-open"
            : title == "ADMIN" ? "admin-open"
            : title == "INFORMASI APLIKASI" ? "app-info-open"
            : title == "MASUK" ? "login-open"
            : title == "KELUAR" ? "logout"
            : title is "PUTUSKAN" or "HUBUNGKAN" ? "leave"
            : "channel-chat-open";
        // TryGetValue uses the dictionary's default case-sensitive comparer; a key missing from
        // paths gets the square fallback.
        return Vector(paths.TryGetValue(key, out string data) ? data : "M4 4h16v16H4z");
    }
    internal static FrameworkElement Vector(string data) {
        var group = new DrawingGroup();
        // An invisible 24×24 rectangle fixes the drawing's bounds to the whole grid, so Uniform
        // stretching scales every icon by the same factor and keeps it in place rather than
        // cropping to the path's own extent.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0,0,24,24))));
        // Only a stroke is drawn, with no fill: 1.8 units wide in a fixed amber colour with
        // rounded caps and joins. Geometry.Parse throws if the data is not valid path markup.
        group.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(255,211,79)), 1.8){
            StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round
        }, Geometry.Parse(data)));
        // Freezing makes the drawing read-only, so WPF can skip change tracking and the drawing
        // can be used across threads.
        group.Freeze();
        // Hit testing is off so clicks pass through the icon to the header element beneath it.
        return new Image { Source = new DrawingImage(group), Width = 22, Height = 22,
            Stretch = Stretch.Uniform, IsHitTestVisible = false };
    }
    /// <summary>
    /// Each value is path markup on a 24-unit grid; pm-history-open and channel-chat-open hold the
    /// same data.
    /// </summary>
    private static readonly Dictionary<string, string> paths = new() {
        ["channel-recorder-open"] = "M21 12a9 9 0 1 1-18 0 9 9 0 0 1 18 0M16 12a4 4 0 1 1-8 0 4 4 0 0 1 8 0",
        ["media-tools-open"] = "M5 20V5l15-3v15M5 9l15-3M5 17c-5-2-5 5 0 3M20 14c-5-2-5 5 0 3",
        ["location-open"] = "M12 22S3 13 3 8a9 9 0 0 1 18 0c0 5-9 14-9 14M15 8a3 3 0 1 1-6 0 3 3 0 0 1 6 0",
        ["scheduler-open"] = "M3 5h18v16H3zM7 2v6M17 2v6M3 10h18M8 14h3M14 14h3M8 18h3",
        ["suggestions-open"] = "M3 4h18v13H8l-5 4zM7 8h10M7 12h7",
        ["polls-open"] = "M4 20V10h4v10M10 20V4h4v16M16 20v-7h4v7",
        ["settings-open"] = "M12 3v3M12 18v3M3 12h3M18 12h3M6 6l2 2M16 16l2 2M6 18l2-2M16 8l2-2",
        ["monitor-mode"] = "M2 12s4-7 10-7 10 7 10 7-4 7-10 7S2 12 2 12M15 12a3 3 0 1 1-6 0 3 3 0 0 1 6 0",
        ["profile"] = "M16 7a4 4 0 1 1-8 0 4 4 0 0 1 8 0M4 21v-3a8 8 0 0 1 16 0v3",
        ["pm-history-open"] = "M3 4h18v13H8l-5 4z",
        ["channel-chat-open"] = "M3 4h18v13H8l-5 4z",
        ["busy-open"] = "M12 8v5l3 2M21 12a9 9 0 1 1-18 0 9 9 0 0 1 18 0",
        ["vip-open"] = "M3 7l4 4 5-7 5 7 4-4-2 13H5z",
        ["online-open"] = "M9 7a3 3 0 1 1-6 0 3 3 0 0 1 6 0M21 7a3 3 0 1 1-6 0 3 3 0 0 1 6 0M1 21v-5h10v5M13 21v-5h10v5",
        ["restart-open"] = "M20 10a8 8 0 1 0 0 7M20 3v7h-7", ["leave"] = "M12 3v9M7 5a9 9 0 1 0 10 0",
        ["logout"] = "M10 3H3v18h7M10 12h12M17 7l5 5-5 5",
        ["private-open"] = "M5 10h14v12H5zM8 10V6a4 4 0 0 1 8 0v4",
        ["global-background-open"] = "M3 3h18v18H3zM3 18l6-7 4 4 3-3 5 6",
        ["global-stage-open"] = "M2 5h20v14H2zM8 23h8M12 19v4",
        ["manage-ch-open"] = "M4 6h16M4 12h16M4 18h16M8 3v6M16 9v6M10 15v6",
        ["admin-open"] = "M12 2l9 4v6c0 5-9 10-9 10S3 17 3 12V6z",
        ["app-info-open"] = "M12 11v7M12 6v1M21 12a9 9 0 1 1-18 0 9 9 0 0 1 18 0",
        ["login-open"] = "M14 3h7v18h-7M2 12h14M11 7l5 5-5 5",
    };
}
