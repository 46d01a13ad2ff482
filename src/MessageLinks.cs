/*
 * Turns message text into a wrapping TextBlock in which recognised links become Hyperlinks and all
 * other text is passed through EmojiText. Render scans with the Links pattern, trims raw matches
 * and checks each candidate with TryUri. Clicks go to a caller-supplied navigate callback or,
 * without one, web links open in the shell. ChannelTarget picks out in-app channel links, either
 * the custom schemes with host "ch" or web links under /ch/ on the app's own host, and the result
 * sets the tooltip.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Cyvitec.Wpf;

/// <summary>Message-only HTTP(S) links and same-app cyvitec:// channel links.
/// No external program is launched unless the user deliberately acts on the
/// rendered anchor.</summary>
internal static class MessageLinks {
    internal static bool TryUri(string? value, out Uri? uri) {
        uri = null;
        if (value == null) return false;
        if (value.StartsWith("www.", StringComparison.OrdinalIgnoreCase)) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri)) return false;
        // Links that carry user info, lack a host or exceed 4096 characters are rejected.
        if (uri.UserInfo.Length > 0 || uri.Host.Length == 0 || uri.AbsoluteUri.Length > 4096) return false;
        return uri.Scheme is "http" or "https" ||
               ChannelTarget(uri) != null;
    }

    /// <summary>Return the decoded group/channel name for either supported scheme.</summary>
    internal static string? ChannelTarget(Uri uri) {
        if (uri == null) return null;
        bool custom = (uri.Scheme == "cyvitec" || uri.Scheme == "cyvitec-wpf") &&
                      uri.Host.Equals("ch", StringComparison.OrdinalIgnoreCase);
        bool web = (uri.Scheme == "http" || uri.Scheme == "https") &&
                   uri.Host.Equals("app.cyvitec.com", StringComparison.OrdinalIgnoreCase) &&
                   uri.IsDefaultPort;
        if (!custom && !web) return null;
        var path = uri.AbsolutePath;
        if (web) {
            if (!path.StartsWith("/ch/", StringComparison.OrdinalIgnoreCase)) return null;
            path = path.Substring(4);
        } else path = path.TrimStart('/');
        path = path.TrimEnd('/');
        // Only one path segment is accepted; the check after unescaping also rejects encoded
        // slashes such as %2F and names over 120 characters.
        if (path.Length == 0 || path.Contains("/")) return null;
        try { path = Uri.UnescapeDataString(path); } catch { return null; }
        return !path.Contains("/") && !path.Contains("\\") && path.Length <= 120 ? path : null;
    }

    /// <summary>Render ordinary text with cursor-safe anchors.  MESSAGE TEXT NEVER
    /// BECOMES XAML OR AN EXECUTABLE INSTRUCTION: only the parsed URI object is
    /// bound to Hyperlink.NavigateUri, and invalid/bare text remains plain.</summary>
    private static readonly Regex Links = new(
        // Custom scheme and schemeless www links allow raw %29/%2520 channel names.
        // Grouping then rejects any decoded slash before routing.
        @"\[(?<label>[^\]\r\n]+)\]\((?<url>(?:https?://|cyvitec://|www\.)[^\s<>""']*?(?:\([^\s<>""']*?\)[^\s<>""']*?)?)\)|(?<raw>(?:https?://|cyvitec://|www\.)[^\s<>""']+)",
        RegexOptions.IgnoreCase);

    internal static TextBlock Render(string? text, Func<Uri, Task>? navigate = null) {
        text ??= "";
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 280 };
        int index = 0;
        foreach (Match m in Links.Matches(text)) {
            bool markdown = m.Groups["label"].Success;
            string candidate = markdown ? m.Groups["url"].Value : m.Groups["raw"].Value;
            if (!markdown) {
                // Raw links lose trailing sentence punctuation and unmatched closing parentheses,
                // so a link written as "(see <link>)." ends before the ")." while a link
                // containing a balanced "(1)" keeps it.
                candidate = candidate.TrimEnd('.', ',', ';', ':', '!', '?');
                while (candidate.EndsWith(")") && Count(candidate, ')') > Count(candidate, '(')) candidate = candidate.Substring(0, candidate.Length - 1);
            }
            // A rejected candidate leaves index unchanged, so its text is emitted as plain text
            // together with the next chunk.
            if (!TryUri(candidate, out var uri)) continue;
            if (m.Index > index) EmojiText.AddInlines(tb.Inlines, text.Substring(index, m.Index - index));
            var link = new Hyperlink(new Run(markdown ? m.Groups["label"].Value : candidate)) {
                NavigateUri = uri, Foreground = System.Windows.Media.Brushes.Cyan,
                ToolTip = ChannelTarget(uri!) is string ch ? "Gabung ke CH · " + ch : "Buka di browser eksternal"
            };
            link.RequestNavigate += async (_, e) => {
                // Marking the event handled stops the default navigation; without a callback only
                // http and https links open externally, and channel links do nothing.
                e.Handled = true;
                if (navigate != null) await navigate(e.Uri);
                else if (e.Uri.Scheme == "http" || e.Uri.Scheme == "https")
                    Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            };
            tb.Inlines.Add(link);
            // For raw links index advances by the trimmed length, so stripped punctuation becomes
            // part of the following plain text.
            index = m.Index + (markdown ? m.Length : candidate.Length);
        }
        if (index < text.Length) EmojiText.AddInlines(tb.Inlines, text.Substring(index));
        return tb;
    }

    private static int Count(string text, char c) { int n = 0; foreach (var ch in text) if (ch == c) n++; return n; }
}
