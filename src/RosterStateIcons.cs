/*
 * Draws up to three 22 px roster icons in a row: a microphone when talking, a slashed microphone
 * when TX is blocked, and a slashed speaker when RX is blocked. Every flag affects measure and
 * render, so the width changes in 22 px steps and is zero with no icons. AutoTx and AutoRx change
 * only the blocked icon's color and the tooltip wording. Mouse position maps to the same slot
 * order as OnRender. Check renders the blocked pair to a bitmap to confirm colors and layout.
 */
using System;

namespace Cyvitec.Wpf {
    public sealed class RosterStateIcons : System.Windows.FrameworkElement {
        public static readonly System.Windows.DependencyProperty TalkingProperty = Flag(nameof(Talking));
        public static readonly System.Windows.DependencyProperty TxBlockedProperty = Flag(nameof(TxBlocked));
        public static readonly System.Windows.DependencyProperty RxBlockedProperty = Flag(nameof(RxBlocked));
        public static readonly System.Windows.DependencyProperty AutoTxProperty = Flag(nameof(AutoTx));
        public static readonly System.Windows.DependencyProperty AutoRxProperty = Flag(nameof(AutoRx));
        /// <summary>
        /// The path data uses a 24-unit square, which OnRender scales to each 22 px slot.
        /// </summary>
        static readonly System.Windows.Media.Geometry Microphone = System.Windows.Media.Geometry.Parse("M6 10V12A6 6 0 0 0 18 12V10M12 18V22M8 22H16");
        static readonly System.Windows.Media.Geometry Speaker = System.Windows.Media.Geometry.Parse("M3 9H7L13 4V20L7 15H3ZM16 8Q22 12 16 16M19 5Q29 12 19 19");
        /// <summary>
        /// Each flag defaults to false and invalidates measure as well as render, so the width
        /// follows the icons shown.
        /// </summary>
        static System.Windows.DependencyProperty Flag(string name) { return System.Windows.DependencyProperty.Register(name, typeof(bool), typeof(RosterStateIcons), new System.Windows.FrameworkPropertyMetadata(false, System.Windows.FrameworkPropertyMetadataOptions.AffectsMeasure | System.Windows.FrameworkPropertyMetadataOptions.AffectsRender)); }
        public bool Talking { get { return (bool)GetValue(TalkingProperty); } set { SetValue(TalkingProperty, value); } }
        public bool TxBlocked { get { return (bool)GetValue(TxBlockedProperty); } set { SetValue(TxBlockedProperty, value); } }
        public bool RxBlocked { get { return (bool)GetValue(RxBlockedProperty); } set { SetValue(RxBlockedProperty, value); } }
        public bool AutoTx { get { return (bool)GetValue(AutoTxProperty); } set { SetValue(AutoTxProperty, value); } }
        public bool AutoRx { get { return (bool)GetValue(AutoRxProperty); } set { SetValue(AutoRxProperty, value); } }
        protected override System.Windows.Size MeasureOverride(System.Windows.Size size) {
            // Auto flags add no width because they only tint an icon already counted: TxBlocked
            // plus RxBlocked gives 44 by 22.
            return new System.Windows.Size((Talking ? 22 : 0) + (TxBlocked ? 22 : 0) + (RxBlocked ? 22 : 0), 22);
        }
        protected override void OnRender(System.Windows.Media.DrawingContext dc) {
            int slot = 0;
            // Each call draws into the next free slot, since slot++ shifts it 22 px right; icons
            // stay packed whichever flags are off.
            void Draw(bool tx, bool blocked, bool automatic) {
                dc.PushTransform(new System.Windows.Media.TranslateTransform(slot++ * 22, 0));
                dc.PushTransform(new System.Windows.Media.ScaleTransform(22 / 24.0, 22 / 24.0));
                // Talking uses one bright color, and blocked icons get different colors for
                // automatic and admin blocks. Check tells them apart by a strong blue channel
                // versus a strong green one.
                var pen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(blocked ? (automatic ? "#278dff" : "#22d36f") : "#00ff72")), 2) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round, LineJoin = System.Windows.Media.PenLineJoin.Round };
                // The microphone capsule is a rounded rectangle drawn in addition to the stand
                // path.
                if (tx) { dc.DrawRoundedRectangle(null, pen, new System.Windows.Rect(9, 2, 6, 12), 3, 3); dc.DrawGeometry(null, pen, Microphone); }
                else dc.DrawGeometry(null, pen, Speaker);
                // The red slash runs corner to corner inside the 24-unit square before scaling.
                if (blocked) dc.DrawLine(new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 48, 48)), 2.8) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round }, new System.Windows.Point(3, 3), new System.Windows.Point(21, 21));
                // Pops both transforms so the next slot starts again from the origin.
                dc.Pop(); dc.Pop();
            }
            if (Talking) Draw(true, false, false);
            if (TxBlocked) Draw(true, true, AutoTx);
            if (RxBlocked) Draw(false, true, AutoRx);
        }
        public RosterStateIcons() {
            MouseMove += (s, e) => {
                // Walks the set flags in render order, decrementing i past each drawn icon. With
                // only TX and RX blocked, X 30 gives i 1, skips talking, steps past TX to 0 and
                // lands on RX. The RX branch does not test i.
                int i = (int)(e.GetPosition(this).X / 22);
                if (Talking && i-- == 0) ToolTip = "Sedang berbicara"; else if (TxBlocked && i-- == 0) ToolTip = "TX diblokir " + (AutoTx ? "otomatis" : "admin"); else if (RxBlocked) ToolTip = "RX diblokir " + (AutoRx ? "otomatis" : "admin");
            };
        }
        internal static void Check() {
            // Renders the blocked pair for admin and automatic blocks. In Pbgra32, byte 0 is blue
            // and byte 2 is red. It needs at least 20 strongly red slash pixels, 10 accent pixels
            // and a width of 44.
            foreach (var auto in new[] { false, true }) {
                var icons = new RosterStateIcons { TxBlocked = true, RxBlocked = true, AutoTx = auto, AutoRx = auto };
                icons.Measure(new System.Windows.Size(100, 22));
                icons.Arrange(new System.Windows.Rect(0, 0, 44, 22));
                icons.UpdateLayout();
                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(44, 22, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(icons);
                var pixels = new byte[44 * 22 * 4]; bitmap.CopyPixels(pixels, 44 * 4, 0);
                int red = 0, accent = 0;
                for (int p = 0; p < pixels.Length; p += 4) { if (pixels[p + 2] > 200 && pixels[p + 1] < 80) red++; if (auto ? pixels[p] > 150 && pixels[p + 2] < 80 : pixels[p + 1] > 150 && pixels[p + 2] < 80) accent++; }
                if (red < 20 || accent < 10 || icons.DesiredSize.Width != 44) throw new Exception("Roster restriction SVG colors/slash/layout mismatch.");
            }
            // With no flags set, the control must measure to zero width.
            var idle = new RosterStateIcons(); idle.Measure(new System.Windows.Size(100, 22)); if (idle.DesiredSize.Width != 0) throw new Exception("Idle roster icon occupies space.");
        }
    }
}
