/*
 * Encodes a quoted reply into plain message text, reads it back, and shapes chat rows for display.
 * A quote is a run of "> " lines, author first and then the excerpt, followed by an empty line and
 * the body. Compose writes that form, and Parse recognises only it. ChatPresentation turns
 * timestamps into local days and Indonesian month labels, inserts date header rows, decides image
 * expiry and shrinks images for upload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace Cyvitec.Wpf;

internal sealed class ChatQuote
{
    internal string Author, Excerpt, Body;

    internal static ChatQuote Parse(string text)
    {
        text ??= "";
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        var block = lines.TakeWhile(l => l.StartsWith("> ", StringComparison.Ordinal)).Select(l => l.Substring(2)).ToArray();
        // Fewer than two quoted lines, or no empty line right after them, means plain text: ">
        // literal\ntext" has one quoted line, so the whole string becomes Body.
        if (block.Length < 2 || lines.ElementAtOrDefault(block.Length) != "")
            return new ChatQuote { Body = text };
        return new ChatQuote
        {
            Author = block[0],
            Excerpt = string.Join("\n", block.Skip(1)),
            Body = string.Join("\n", lines.Skip(block.Length + 1))
        };
    }

    internal static string Compose(ChatQuote quote, string body, int limit = 2000)
    {
        if (quote == null) return body;
        // Four characters are reserved beside the body. The truncated block plus the blank-line
        // separator and body is therefore at most limit - 2 long.
        int room = limit - body.Length - 4;
        if (room < 24) throw new InvalidOperationException("Pesan terlalu panjang untuk ditambah kutipan.");
        // Newlines are flattened so the author stays on the first quoted line, which Parse reads
        // as the author.
        string author = (quote.Author ?? "").Replace('\r', ' ').Replace('\n', ' ');
        author = author.Substring(0, Math.Min(80, author.Length));
        string excerpt = (quote.Excerpt ?? "").Trim();
        excerpt = excerpt.Substring(0, Math.Min(500, excerpt.Length));
        string block = "> " + author + "\n" + string.Join("\n", excerpt.Split('\n').Select(l => "> " + l));
        return block.Substring(0, Math.Min(room, block.Length)) + "\n\n" + body;
    }
}

internal static partial class ChatPresentation
{
    internal static DateTimeOffset? Time(string value)
    {
        return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind, out var time) ? time.ToLocalTime() : null;
    }

    internal static string Day(string value)
    {
        return Time(value)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    internal static string DateLabel(string value)
    {
        var time = Time(value);
        if (time is null) return "";
        string[] months = { "Jan", "Feb", "Mar", "Apr", "Mei", "Jun", "Jul", "Agu", "Sep", "Okt", "Nov", "Des" };
        return $"{time.Value.Day} {months[time.Value.Month - 1]} {time.Value.Year}";
    }

    internal static List<JObject> Group(IEnumerable<JObject> rows)
    {
        string last = null;
        var result = new List<JObject>();
        foreach (var row in rows)
        {
            string day = Day((string)row["createdAt"]);
            if (day != null && day != last)
            {
                // Header rows copy the row's createdAt so the label shows its local day. Rows
                // whose timestamp does not parse get no header and leave the current day
                // unchanged.
                result.Add(new JObject { ["id"] = "date:" + day, ["chatDate"] = (string)row["createdAt"] });
                last = day;
            }
            result.Add(row);
        }
        return result;
    }

    internal static bool Expired(JObject image)
    {
        // A missing image counts as expired, as does an expired flag set to true or an expiresAt
        // at or before now.
        return image == null || image["expired"]?.Value<bool?>() == true
            || DateTimeOffset.TryParse((string)image["expiresAt"], out var exp) && exp <= DateTimeOffset.UtcNow;
    }

    internal static byte[] PrepareImage(string path)
    {
        if (new FileInfo(path).Length > 20 * 1024 * 1024)
            throw new InvalidOperationException("Gambar sumber maksimal 20 MB.");
        return PrepareImage(File.ReadAllBytes(path));
    }

    internal static byte[] PrepareImage(byte[] source)
    {
        // The longer side is cut to 1280 pixels and the JPEG quality lowered until the upload fits
        // in 450 KB.
        using var decoded = SKBitmap.Decode(source) ?? throw new InvalidOperationException("Gambar tidak dapat dibaca.");
        double scale = Math.Min(1, 1280d / Math.Max(decoded.Width, decoded.Height));
        using var resized = scale < 1 ? decoded.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(decoded.Width * scale)), Math.Max(1, (int)Math.Round(decoded.Height * scale))), SKFilterQuality.High) : null;
        using var image = SKImage.FromBitmap(resized ?? decoded);
        // Qualities 86, 78 and so on down to 14 are tried. The next step clamps to 10 and is
        // returned even if it is still too large.
        for (int quality = 86; ; quality -= 8)
        {
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, Math.Max(quality, 10));
            if (encoded.Size <= 460800 || quality <= 10) return encoded.ToArray();
        }
    }
}
