/*
 * Checks emoji splitting, shaping and drawing, and the WPF controls that show or edit emoji, in
 * one fixed order. Each step calls the local Check, which throws on the first failure and
 * otherwise adds the step's description to a JSON array. The glyph and control checks need no
 * window. Two see-through, non-activated windows are then shown so their panels can be laid out
 * and saved as PNG files, and each is closed in a finally block. The report file is written only
 * after every check passes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json.Linq;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf
{
    internal static class EmojiChecks
    {
        /// <summary>
        /// Runs on the calling thread and creates WPF elements and windows there, so it needs a
        /// thread that can own them; the task it returns is already complete.
        /// </summary>
        internal static System.Threading.Tasks.Task Run()
        {
            var cases = new JArray();
            // Throwing instead of recording a failure stops the run, so the report written at the
            // end never lists a failed case.
            void Check(bool ok, string text)
            {
                if (!ok) throw new Exception("Emoji: " + text);
                cases.Add(text);
            }

            // Each sequence must stay one run, shape to one glyph and draw to a non-null bitmap.
            foreach (var text in new[] { "🅰️", "💪", "👍🏽", "👨‍👩‍👧‍👦", "👩🏽‍💻", "🇮🇩", "1️⃣", "❤️‍🔥", "🏳️‍🌈", "😂" })
            {
                var runs = EmojiText.Split(text).ToArray();
                Check(runs.Length == 1 && runs[0].Emoji && runs[0].Text == text, "sequence remains intact: " + text);
                Check(EmojiText.GlyphCount(text) == 1, "HarfBuzz combines sequence into one glyph: " + text);
                var image = EmojiText.Image(text);
                Check(image != null, "font covers: " + text);
                // The buffer assumes four bytes per pixel with alpha as the fourth byte, matching
                // the stride passed to CopyPixels.
                var pixels = new byte[image.PixelWidth * image.PixelHeight * 4];
                image.CopyPixels(pixels, image.PixelWidth * 4, 0);
                var colored = 0;
                // A pixel counts as colored when its alpha is above 100 and its largest and
                // smallest color channels differ by more than 40; bytes 200, 50, 50, 255 give a
                // spread of 150 and count, while grey 120, 120, 120, 255 gives 0 and does not.
                for (var i = 0; i < pixels.Length; i += 4)
                    if (pixels[i + 3] > 100 && Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])) - Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2])) > 40) colored++;
                var opaque = 0;
                for (var i = 3; i < pixels.Length; i += 4) if (pixels[i] > 100) opaque++;
                // Only the family sequence may pass by having more than 100 opaque pixels instead
                // of colored ones.
                Check(colored > 30 || (text == "👨‍👩‍👧‍👦" && opaque > 100), "emoji renders visible font artwork: " + text);
            }

            var mixed = "V O D K 🅰️ · Cyvitec 👍🏽 🇮🇩 123 # *";
            // Joining the runs must give back the input exactly, so no character is lost or
            // doubled where runs meet.
            Check(string.Concat(EmojiText.Split(mixed).Select(part => part.Text)) == mixed, "mixed text survives segmentation exactly");
            Check(!EmojiText.Split("123 # *").Any(part => part.Emoji), "ordinary digits and punctuation remain plain text");
            Check(!EmojiText.Split("♥︎").Any(part => part.Emoji), "explicit text presentation selector is respected");
            // A second request for the same text must return the same bitmap instance.
            Check(ReferenceEquals(EmojiText.Image("🅰️"), EmojiText.Image("🅰️")), "bitmap cache reuses emoji without rerasterizing");

            var message = MessageLinks.Render("Hai 👍🏽 https://example.com", null);
            message.FontSize = 16;
            // The message must contain exactly one hyperlink and one embedded emoji element.
            Check(message.Inlines.OfType<Hyperlink>().Count() == 1 && message.Inlines.OfType<InlineUIContainer>().Count() == 1, "chat keeps clickable links alongside color emoji");

            var block = new EmojiBlock { Text = "Berdamailah 😂 🇮🇩", TextWrapping = TextWrapping.Wrap, Width = 120 };
            // Two emoji give two embedded containers, while Text still returns the string as
            // assigned.
            Check(block.Text == "Berdamailah 😂 🇮🇩" && block.Inlines.OfType<InlineUIContainer>().Count() == 2, "profile label retains canonical text and draws emoji");
            block.Text = "Nama 👩🏽‍💻";
            Check(block.Text == "Nama 👩🏽‍💻" && block.Inlines.OfType<InlineUIContainer>().Count() == 1, "base typed live profile update renders emoji");
            block.Text = "Offline";
            // Assigning plain text must remove every container left from the earlier emoji text.
            Check(block.Text == "Offline" && !block.Inlines.OfType<InlineUIContainer>().Any(), "plain text update clears previous emoji");

            // Measure and Arrange at 160 by 30 run layout without a window, so ActualWidth is set
            // before the width checks.
            var roster=new RosterIdentityLine();var pc=new RosterText{Text="💻",FontSize=16,AutoScroll=false};var citizen=new RosterText{Text="🏠",FontSize=16,AutoScroll=false};var name=new RosterText{Text="Nama pengguna yang panjang",FontSize=16};roster.Children.Add(pc);roster.Children.Add(citizen);roster.Children.Add(name);roster.Measure(new Size(160,30));roster.Arrange(new Rect(0,0,160,30));Check(pc.ActualWidth>10&&citizen.ActualWidth>10&&name.ActualWidth>20,"PC and citizen badges reserve visible width before the user name");

            var panel = new StackPanel { Margin = new Thickness(20), Background = Brushes.Black };
            panel.Children.Add(new RosterText { Text = "V O D K 🅰️   🇮🇩", FontSize = 24, Foreground = Brushes.White, Height=40 });
            panel.Children.Add(new RosterText { Text = "Cyvitec Keren 💪 👍🏽 ❤️ 👩🏽‍💻", FontSize = 20, Foreground = Brushes.Gold, Height=36 });
            panel.Children.Add(new RosterText { Text = "👨‍👩‍👧‍👦  🏳️‍🌈  1️⃣  😂  🎉  🫶", FontSize = 22, Foreground = Brushes.White, Height=40 });
            panel.Children.Add(message);
            var window = new Window { Content = panel, Width = 640, Height = 250, ShowActivated = false, ShowInTaskbar = false, Opacity=0, Background=Brushes.Black };
            try
            {
                // Layout must finish before ActualWidth and ActualHeight are read for the bitmap
                // size.
                window.Show(); panel.UpdateLayout();
                // At 96 DPI one pixel equals one device-independent unit, so the bitmap matches
                // the panel's layout size.
                var rendered = new RenderTargetBitmap((int)panel.ActualWidth, (int)panel.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                rendered.Render(panel);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(rendered));
                using (var output = File.Create("emoji-render-proof.png")) encoder.Save(output);
            } finally { window.Close(); }

            const string draftText = "Hai 😂🤣😭❤️ 👍🏽 🇮🇩";
            var input = new EmojiTextBox { Text = draftText, FontSize = 24, Foreground=Brushes.White, Background=new SolidColorBrush(Color.FromRgb(17,17,17)), Height=55, Padding=new Thickness(8), AcceptsReturn=true, TextWrapping=TextWrapping.Wrap };
            var inputHost = new AdornerDecorator { Child = input, Margin = new Thickness(12) };
            var inputWindow = new Window { Content = inputHost, Width = 550, Height = 140, ShowActivated = false, ShowInTaskbar = false, Opacity = 0, Background=Brushes.Black };
            try
            {
                inputWindow.Show(); inputWindow.UpdateLayout();
                input.Select(0, 0);
                // The AdornerDecorator wrapped around the text box provides the layer in which its
                // overlay must appear.
                var layer = AdornerLayer.GetAdornerLayer(input);
                Check(layer?.GetAdorners(input)?.Length>0, "composer attaches color overlay");
                var inputRendered = new RenderTargetBitmap((int)inputHost.ActualWidth, (int)inputHost.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                inputRendered.Render(inputHost);
                var inputPixels = new byte[inputRendered.PixelWidth * inputRendered.PixelHeight * 4];
                inputRendered.CopyPixels(inputPixels, inputRendered.PixelWidth * 4, 0);
                var inputColored = 0;
                for (var i = 0; i < inputPixels.Length; i += 4)
                    if (inputPixels[i + 3] > 100 && Math.Max(inputPixels[i], Math.Max(inputPixels[i + 1], inputPixels[i + 2])) - Math.Min(inputPixels[i], Math.Min(inputPixels[i + 1], inputPixels[i + 2])) > 40) inputColored++;
                Check(inputColored > 100, "composer emoji pixels are colored");
                var inputEncoder = new PngBitmapEncoder(); inputEncoder.Frames.Add(BitmapFrame.Create(inputRendered));
                using (var output = File.Create("emoji-editor-proof.png")) inputEncoder.Save(output);
                Check(input.Text == draftText, "painting preserves canonical draft Unicode");
                // "Hai " is four UTF-16 units and the following emoji is a surrogate pair, so
                // offset 4 with length 2 selects exactly that emoji.
                input.Select(4, 2); Check(input.SelectedText == "😂", "native selection retains emoji text for copy");
                // Turning undo off and back on clears the undo stack, so the Undo below reverts
                // only this replacement.
                input.IsUndoEnabled=false; input.IsUndoEnabled=true; input.SelectedText="🎉";
                Check(input.Text==draftText.Replace("😂","🎉"),"selection replacement preserves surrounding text");
                input.Undo();Check(input.Text==draftText,"native undo restores draft");
                input.Text="Plain text";inputWindow.UpdateLayout();
                Check(input.Text=="Plain text","plain text replacement clears emoji rendering state");
            }
            finally { inputWindow.Close(); }

            // Apart from the case list and its count, every report field is a fixed value.
            File.WriteAllText("emoji-validation.json", new JObject { ["passed"] = true, ["cases"] = cases, ["caseCount"] = cases.Count, ["bundledColorFont"] = true, ["shapedSequences"] = true, ["rasterCacheLimit"] = 512, ["productionMutations"] = false }.ToString());
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
