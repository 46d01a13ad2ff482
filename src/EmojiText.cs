/*
 * Splits text into runs of plain characters and emoji sequences. Each emoji sequence is drawn with
 * a bundled colour font through SkiaSharp and HarfBuzz into a frozen 96×96 PNG bitmap, which is
 * kept in a bounded cache. Three consumers share that split-and-render path: AddInlines fills a
 * TextBlock's inlines with Runs and sized Images, Line measures and draws one line of mixed
 * FormattedText and images, and EmojiTextBox paints bitmaps over an ordinary TextBox through an
 * adorner. EmojiBlock rebuilds its inlines when Text changes and keeps the assigned string for
 * Text and automation. The typeface loads on first use and is shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Cyvitec.Wpf
{
    internal static class EmojiText
    {
        /// <summary>
        /// Null until the Face getter first loads the font resource.
        /// </summary>
        private static SKTypeface face;
        private static SKTypeface Face
        {
            get
            {
                if(face!=null) return face;
                // The resource is copied into a byte array and then into an SKData copy, so the
                // typeface does not depend on the stream that is disposed when this block ends.
                using(var source=Application.GetResourceStream(new Uri("pack://application:,,,/Assets/Emoji/NotoColorEmoji.ttf")).Stream)
                using(var memory=new MemoryStream())
                { source.CopyTo(memory); using(var data=SKData.CreateCopy(memory.ToArray())) face=SKTypeface.FromData(data); }
                return face;
            }
        }
        /// <summary>
        /// One piece of Split's output: either a run of consecutive non-emoji characters or one
        /// emoji sequence, as marked by Emoji.
        /// </summary>
        internal sealed class Part { internal string Text; internal bool Emoji; }
        /// <summary>
        /// Reads the code point at index at and reports in size how many UTF-16 units it used: 2
        /// for a valid surrogate pair, otherwise 1, so a lone surrogate comes back as its own
        /// value.
        /// </summary>
        private static int Code(string text,int at,out int size)
        { size=1; if(char.IsHighSurrogate(text[at])&&at+1<text.Length&&char.IsLowSurrogate(text[at+1])) { size=2; return char.ConvertToUtf32(text,at); } return text[at]; }
        /// <summary>
        /// Code points that can start an emoji sequence or continue one after a zero-width joiner:
        /// the 0x1F000–0x1FAFF block, several BMP symbol ranges and a short list of single symbols
        /// such as © and ™.
        /// </summary>
        private static bool Base(int c) => c>=0x1F000&&c<=0x1FAFF || c>=0x2600&&c<=0x27BF || c>=0x2190&&c<=0x23FF || c>=0x2B00&&c<=0x2BFF || c==0x00A9||c==0x00AE||c==0x203C||c==0x2049||c==0x2122||c==0x2139||c==0x3030||c==0x303D||c==0x3297||c==0x3299;
        /// <summary>
        /// Plain text builds up in plain and is flushed just before each emoji sequence, so the
        /// parts alternate and joining every Part.Text gives back the input; null or empty input
        /// yields nothing.
        /// </summary>
        internal static IEnumerable<Part> Split(string text)
        {
            text=text??""; var plain=new System.Text.StringBuilder(); int at=0;
            while(at<text.Length)
            {
                int start=at; int size,code=Code(text,at,out size); at+=size; bool emoji=Base(code);
                // A digit, # or * becomes emoji only when the keycap mark U+20E3 follows,
                // optionally after U+FE0F; for example "1", FE0F, 20E3 becomes one three-unit
                // sequence, while a bare "1" stays plain.
                if((code>='0'&&code<='9')||code=='#'||code=='*') { int probe=at; if(probe<text.Length&&text[probe]==0xFE0F) probe++; if(probe<text.Length&&text[probe]==0x20E3) { at=probe+1; emoji=true; } }
                if(emoji)
                {
                    // Two consecutive regional indicators form one flag; a third indicator starts
                    // the next sequence.
                    if(code>=0x1F1E6&&code<=0x1F1FF&&at<text.Length) { int other=Code(text,at,out size); if(other>=0x1F1E6&&other<=0x1F1FF) at+=size; }
                    while(at<text.Length)
                    {
                        int here=Code(text,at,out size);
                        // Variation selectors, keycap marks, skin-tone modifiers and tag
                        // characters extend the sequence; U+FE0E asks for text presentation, so
                        // the whole sequence then goes into the plain run.
                        if(here==0xFE0F||here==0xFE0E||here==0x20E3||(here>=0x1F3FB&&here<=0x1F3FF)||(here>=0xE0020&&here<=0xE007F)) { if(here==0xFE0E) emoji=false; at+=size; continue; }
                        // A zero-width joiner is absorbed only when a Base code point follows it;
                        // otherwise the sequence ends and the joiner is read next as plain text.
                        if(here==0x200D&&at+size<text.Length) { int nextSize; int next=Code(text,at+size,out nextSize); if(Base(next)) { at+=size+nextSize; continue; } }
                        break;
                    }
                }
                string value=text.Substring(start,at-start);
                if(emoji)
                {
                    if(plain.Length>0) { yield return new Part{Text=plain.ToString()}; plain.Clear(); }
                    yield return new Part{Text=value,Emoji=true};
                }
                else plain.Append(value);
            }
            if(plain.Length>0) yield return new Part{Text=plain.ToString()};
        }
        /// <summary>
        /// Bitmaps are keyed by the exact sequence text; order holds keys in insertion order, so
        /// the oldest entry is evicted once 512 are stored.
        /// </summary>
        private static readonly Dictionary<string,BitmapSource> cache=new Dictionary<string,BitmapSource>();
        private static readonly Queue<string> order=new Queue<string>();
        /// <summary>
        /// Counts the glyphs that shaping produces at 64 px with the emoji font, so a sequence the
        /// font maps to one ligature counts as one.
        /// </summary>
        internal static int GlyphCount(string text)
        { using(var paint=new SKPaint{Typeface=Face,TextSize=64}) using(var shaper=new SKShaper(Face)) return shaper.Shape(text,paint).Codepoints.Length; }
        internal static BitmapSource Image(string text)
        {
            // Null, empty and over-128-unit strings are neither rendered nor cached, and callers
            // then fall back to plain text.
            if(string.IsNullOrEmpty(text)||text.Length>128) return null;
            // The lookup, the rendering and the cache update all happen under this one lock.
            lock(cache)
            {
                BitmapSource cached;
                if(cache.TryGetValue(text,out cached)) return cached;
                using(var paint=new SKPaint{Typeface=Face,TextSize=64,IsAntialias=true,Color=SKColors.White})
                using(var shaper=new SKShaper(Face))
                using(var surface=SKSurface.Create(new SKImageInfo(96,96)))
                {
                    var shaped=shaper.Shape(text,paint);
                    // Glyph id 0 is the font's missing glyph; a sequence with any unsupported
                    // character returns null uncached, so it is shaped again on each call.
                    if(shaped.Codepoints.Length==0||shaped.Codepoints.Any(v=>v==0)) return null;
                    var metrics=paint.FontMetrics; float height=metrics.Descent-metrics.Ascent;
                    // Fits the run into an 84-pixel square inside the 96-pixel surface; for
                    // example, a run 150 wide and 75 high scales by min(84/150, 84/75) = 0.56.
                    float scale=Math.Min(84/Math.Max(1,shaped.Width),84/Math.Max(1,height));
                    surface.Canvas.Clear(SKColors.Transparent);
                    // Centres the scaled run both ways and shifts down by the scaled ascent, which
                    // is negative, because DrawShapedText puts y = 0 on the baseline.
                    surface.Canvas.Translate((96-shaped.Width*scale)/2,(96-height*scale)/2-metrics.Ascent*scale); surface.Canvas.Scale(scale);
                    surface.Canvas.DrawShapedText(shaper,text,0,0,paint);
                    using(var snapshot=surface.Snapshot()) using(var png=snapshot.Encode(SKEncodedImageFormat.Png,100)) using(var stream=new MemoryStream(png.ToArray()))
                    {
                        // OnLoad makes the bitmap read the whole stream before the using block
                        // disposes it, and Freeze allows use from other threads.
                        var image=new BitmapImage(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad;
                        image.StreamSource=stream; image.EndInit(); image.Freeze();
                        // A key already present never gets here, because the lookup above returned
                        // it, so each key is queued once.
                        if(order.Count>=512) cache.Remove(order.Dequeue());
                        order.Enqueue(text); cache[text]=image; return image;
                    }
                }
            }
        }
        /// <summary>
        /// The cast is needed because EmojiBlock.Text hides TextBlock.Text, and a call through a
        /// TextBlock reference reaches the base property.
        /// </summary>
        internal static string PlainText(TextBlock block) => block is EmojiBlock emoji ? emoji.Text : block.Text;
        /// <summary>
        /// Sizes emoji images at 1.15 times the font size, for example 20 → 23; conversion runs one
        /// way only.
        /// </summary>
        private sealed class SizeConverter : IValueConverter
        { public object Convert(object value,Type type,object parameter,CultureInfo culture)=>System.Convert.ToDouble(value)*1.15;
          public object ConvertBack(object value,Type type,object parameter,CultureInfo culture)=>throw new NotSupportedException(); }
        private static readonly SizeConverter sizeConverter=new SizeConverter();
        internal static void AddInlines(InlineCollection inlines,string text)
        {
            foreach(var part in Split(text))
            {
                var image=part.Emoji?Image(part.Text):null;
                // Plain parts, and emoji sequences that Image could not render, become ordinary
                // Runs.
                if(image==null) { inlines.Add(new Run(part.Text)); continue; }
                var view=new System.Windows.Controls.Image{Source=image,ToolTip=part.Text,Stretch=Stretch.Uniform};
                // Width and height follow the FontSize of the nearest TextBlock ancestor, so
                // images resize with the surrounding text.
                var bind=new Binding("FontSize"){RelativeSource=new RelativeSource(RelativeSourceMode.FindAncestor,typeof(TextBlock),1),Converter=sizeConverter};
                view.SetBinding(FrameworkElement.WidthProperty,bind); view.SetBinding(FrameworkElement.HeightProperty,bind);
                RenderOptions.SetBitmapScalingMode(view,BitmapScalingMode.HighQuality);
                inlines.Add(new InlineUIContainer(view){BaselineAlignment=BaselineAlignment.Center});
            }
        }
        /// <summary>
        /// Lays out one unwrapped line in which text parts become FormattedText and emoji parts
        /// become square images, all aligned on one shared baseline.
        /// </summary>
        internal sealed class Line
        {
            private sealed class Run { internal FormattedText Text; internal ImageSource Image; internal double Width,Height,Baseline; }
            private readonly List<Run> runs=new List<Run>(); private double baseline;
            internal double WidthIncludingTrailingWhitespace {get;private set;} internal double Height {get;private set;}
            internal Line(string text,Typeface typeface,double size,Brush color,FlowDirection direction,double dpi)
            {
                foreach(var p in Split(text))
                {
                    var image=p.Emoji?Image(p.Text):null; var run=new Run();
                    // An image run is 1.15 × size square with its baseline at 85% of its height;
                    // for example, size 20 gives 23 × 23 with baseline 19.55.
                    if(image!=null) { run.Image=image; run.Width=run.Height=size*1.15; run.Baseline=run.Height*.85; }
                    else { run.Text=new FormattedText(p.Text,CultureInfo.CurrentUICulture,direction,typeface,size,color,dpi); run.Width=run.Text.WidthIncludingTrailingWhitespace; run.Height=run.Text.Height; run.Baseline=run.Text.Baseline; }
                    runs.Add(run); WidthIncludingTrailingWhitespace+=run.Width; baseline=Math.Max(baseline,run.Baseline);
                }
                // Each run's top sits baseline − run.Baseline below the line top, and the height
                // reaches the lowest run bottom; this needs the final shared baseline, so it runs
                // as a second pass.
                foreach(var run in runs) Height=Math.Max(Height,baseline-run.Baseline+run.Height);
                // A line with no parts still gets a height of 1.3 × size.
                if(runs.Count==0) Height=size*1.3;
            }
            internal void Draw(DrawingContext drawing,Point origin)
            {
                double x=origin.X; foreach(var run in runs)
                {
                    double y=origin.Y+baseline-run.Baseline;
                    if(run.Image!=null) drawing.DrawImage(run.Image,new Rect(x,y,run.Width,run.Height)); else drawing.DrawText(run.Text,new Point(x,y));
                    x+=run.Width;
                }
            }
        }
    }

    /// <summary>
    /// Leaves editing, caret and selection to the normal TextBox and draws colour emoji over its
    /// characters through an adorner attached on load.
    /// </summary>
    public sealed class EmojiTextBox : TextBox
    {
        private EmojiAdorner overlay;
        private AdornerLayer layer;
        public EmojiTextBox()
        {
            TextEditMenu.Install(this);
            // The implicit TextBox style is applied explicitly because a derived type otherwise
            // looks up a style keyed by its own type.
            if(Application.Current?.TryFindResource(typeof(TextBox)) is Style style) Style=style;
            // The overlay is removed on unload and created again on the next load, through Attach.
            Loaded+=(s,e)=>Attach(); Unloaded+=(s,e)=>{ if(overlay!=null) layer?.Remove(overlay); overlay=null; layer=null; };
            // Any change that can move or restyle characters on screen repaints the overlay.
            TextChanged+=(s,e)=>Refresh(); SelectionChanged+=(s,e)=>Refresh(); SizeChanged+=(s,e)=>Refresh(); GotKeyboardFocus+=(s,e)=>Refresh(); LostKeyboardFocus+=(s,e)=>Refresh();
            AddHandler(ScrollViewer.ScrollChangedEvent,new ScrollChangedEventHandler((s,e)=>Refresh()));
        }
        private sealed class EmojiAdorner : Adorner
        {
            private readonly EmojiTextBox editor;
            internal EmojiAdorner(EmojiTextBox owner):base(owner) { editor=owner; IsHitTestVisible=false; }
            protected override void OnRender(DrawingContext drawing)
            {
                // Clips to the area inside the border so images of scrolled-off characters do not
                // draw over it.
                base.OnRender(drawing); if(editor.ActualWidth<=0||editor.ActualHeight<=0) return;
                drawing.PushClip(new RectangleGeometry(new Rect(editor.BorderThickness.Left,editor.BorderThickness.Top,
                    Math.Max(0,editor.ActualWidth-editor.BorderThickness.Left-editor.BorderThickness.Right),
                    Math.Max(0,editor.ActualHeight-editor.BorderThickness.Top-editor.BorderThickness.Bottom))));
                int at=0;
                foreach(var part in EmojiText.Split(editor.Text))
                {
                    int start=at; at+=part.Text.Length; if(!part.Emoji) continue;
                    var image=EmojiText.Image(part.Text); if(image==null) continue;
                    // Keep TextBox's normal text layout and caret geometry; draw the
                    // cached colour glyph exactly at the placeholder's text bounds.
                    var first=editor.GetRectFromCharacterIndex(start); var last=editor.GetRectFromCharacterIndex(at-1,true);
                    // Sequences that have no layout, or whose first and last characters fall on
                    // different lines, stay as plain text.
                    if(first.IsEmpty||last.IsEmpty||Math.Abs(first.Top-last.Top)>1) continue;
                    double left=Math.Min(first.Left,last.Left),right=Math.Max(first.Right,last.Right);
                    var box=new Rect(left,first.Top,Math.Max(1,right-left),first.Height);
                    if(box.Bottom<0||box.Top>editor.ActualHeight) continue;
                    // Cover the placeholder's text box before drawing the cached glyph.
                    bool selected=editor.IsSelectionActive && start>=editor.SelectionStart && at<=editor.SelectionStart+editor.SelectionLength;
                    drawing.DrawRectangle(editor.Background??Brushes.Black,null,box);
                    if(selected)
                    {
                        drawing.PushOpacity(editor.SelectionOpacity);
                        drawing.DrawRectangle(editor.SelectionBrush,null,box);
                        drawing.Pop();
                    }
                    // The image is square, at most 1.15 × FontSize and no wider than the
                    // characters it covers, centred in their box.
                    double size=Math.Min(box.Width,editor.FontSize*1.15);
                    drawing.DrawImage(image,new Rect(box.Left+(box.Width-size)/2,box.Top+(box.Height-size)/2,size,size));
                }
                drawing.Pop();
            }
        }
        private void Attach()
        {
            // Without an adorner layer nothing is drawn until the next Loaded event tries again.
            if(overlay!=null) return;
            layer=AdornerLayer.GetAdornerLayer(this); if(layer==null) return;
            overlay=new EmojiAdorner(this); layer.Add(overlay);
        }
        private void Refresh() { overlay?.InvalidateVisual(); }
    }

    /// <summary>
    /// A TextBlock that turns text containing emoji into Runs and images, while Text keeps
    /// returning the assigned string.
    /// </summary>
    public sealed class EmojiBlock : TextBlock
    {
        static EmojiBlock()
        {
            // Every change of TextProperty now reaches RenderText, and the default value becomes
            // the empty string.
            TextProperty.OverrideMetadata(typeof(EmojiBlock),new FrameworkPropertyMetadata("",OnTextChanged));
        }
        public EmojiBlock()
        {
            if(Application.Current?.TryFindResource(typeof(TextBlock)) is Style style) Style=style;
        }
        private static void OnTextChanged(DependencyObject sender,DependencyPropertyChangedEventArgs e)
        { ((EmojiBlock)sender).RenderText(e); }

        private string original;
        /// <summary>
        /// Set while the inlines are rebuilt, because TextBlock may update TextProperty during that
        /// work; those changes are ignored.
        /// </summary>
        private bool rendering;
        public new string Text
        {
            // Returns the string RenderText last recorded, or the base value before any change has
            // been seen.
            get { return original ?? base.Text; }
            set { base.Text=value??""; }
        }
        private void RenderText(DependencyPropertyChangedEventArgs e)
        {
            if(e.Property!=TextProperty || rendering) return;
            string text=e.NewValue as string ?? base.Text ?? ""; original=text;
            // Text without emoji is left to TextBlock's normal handling.
            if(!EmojiText.Split(text).Any(p=>p.Emoji)) return;
            rendering=true;
            try { Inlines.Clear(); EmojiText.AddInlines(Inlines,text); var ignored=base.Text; }
            finally { rendering=false; }
        }
        /// <summary>
        /// Screen readers get the assigned string, emoji included, rather than text taken from the
        /// image inlines.
        /// </summary>
        private sealed class Peer : TextBlockAutomationPeer
        {
            internal Peer(EmojiBlock owner):base(owner) {}
            protected override string GetNameCore() => ((EmojiBlock)Owner).Text ?? "";
        }
        protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);
    }
}
