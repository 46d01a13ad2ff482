/*
 * An attached int property, NameEffect, that animates a TextBlock or RosterText: 1 pulses opacity,
 * 2 sways it sideways, 3 zooms it, 4 wobbles it and 5 cycles its foreground colour. Apply always
 * clears first. It then starts an animation only while the element is loaded and visible, its
 * window is not minimized and PresentationPolicy.Animate is true. Apply runs again when the
 * property changes and on load, visibility change, window state change and the policy callback.
 * Unload stops everything. Each loaded element's window subscription is kept in a weakly keyed
 * table so that it can be detached later.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Cyvitec.Windows.Controls;

namespace Cyvitec.Wpf
{
    public static class VipEffects
    {
        /// <summary>
        /// Defaults to 0; any value outside 1 to 5 only clears. Every change runs Changed.
        /// </summary>
        public static readonly DependencyProperty NameEffectProperty =
            DependencyProperty.RegisterAttached(
            "NameEffect", typeof(int), typeof(VipEffects),
            new PropertyMetadata(0, new PropertyChangedCallback(Changed)));

        public static void SetNameEffect(DependencyObject target, int value)
        {
            target.SetValue(NameEffectProperty, value);
        }

        public static int GetNameEffect(DependencyObject target)
        {
            return (int)target.GetValue(NameEffectProperty);
        }

        /// <summary>
        /// The table holds its keys weakly, so an entry by itself does not keep an element alive.
        /// </summary>
        private static readonly ConditionalWeakTable<FrameworkElement, Host> Hosts =
            new ConditionalWeakTable<FrameworkElement, Host>();

        // Window subscription held per loaded element and released with it.
        private sealed class Host
        {
            public Window Window;
            public EventHandler Handler;
        }

        private static void Changed(DependencyObject target,
            DependencyPropertyChangedEventArgs args)
        {
            FrameworkElement text = target as FrameworkElement;
            // On any other target the value is stored and nothing else happens.
            if (text == null ||
                (!(text is TextBlock) && !(text is RosterText)))
            {
                return;
            }
            // Re-apply whenever the shared presentation policy changes.
            PresentationPolicy.Register(text, delegate(object o)
            {
                Apply((FrameworkElement)o);
            });
            // The host window's state and the element's visibility re-gate the effect.
            text.Loaded -= Loaded;
            text.Unloaded -= Unloaded;
            text.Loaded += Loaded;
            text.Unloaded += Unloaded;
            // Removing before adding leaves one handler of each kind, however often the value
            // changes.
            text.IsVisibleChanged -= VisibilityChanged;
            text.IsVisibleChanged += VisibilityChanged;
            // An element that is already loaded gets its window subscription now, as Loaded
            // would have given it.
            if (text.IsLoaded) Loaded(text, null); else Apply(text);
        }

        private static void Loaded(object sender, RoutedEventArgs args)
        {
            // Reloading may bring up a different host window, so the old handler
            // is detached first.
            FrameworkElement text = (FrameworkElement)sender;
            Detach(text);
            // Detach has just removed any earlier entry, so a fresh Host is created here.
            Host host = Hosts.GetValue(text, delegate(FrameworkElement key)
            {
                return new Host();
            });
            host.Window = Window.GetWindow(text);
            host.Handler = delegate(object s, EventArgs e) { Apply(text); };
            // An element outside a window gets no StateChanged handler, and Apply treats it as not
            // minimized.
            if (host.Window != null)
            {
                host.Window.StateChanged += host.Handler;
            }
            Apply(text);
        }

        private static void Detach(FrameworkElement text)
        {
            Host host;
            if (Hosts.TryGetValue(text, out host))
            {
                if (host.Window != null)
                {
                    host.Window.StateChanged -= host.Handler;
                }
                Hosts.Remove(text);
            }
        }

        private static void Unloaded(object sender, RoutedEventArgs args)
        {
            FrameworkElement text = (FrameworkElement)sender;
            Detach(text);
            Clear(text);
        }

        private static void VisibilityChanged(object sender,
            DependencyPropertyChangedEventArgs args)
        {
            Apply((FrameworkElement)sender);
        }

        private static void Clear(FrameworkElement text)
        {
            // BeginAnimation with null removes the animation, so the property returns to its base
            // value.
            text.BeginAnimation(UIElement.OpacityProperty, null);
            ScaleTransform scale = text.RenderTransform as ScaleTransform;
            if (scale != null)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            }
            TranslateTransform translate = text.RenderTransform as TranslateTransform;
            if (translate != null)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
            }
            RotateTransform rotate = text.RenderTransform as RotateTransform;
            if (rotate != null)
            {
                rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            }
            // Any transform the element had is replaced by the identity, so each effect starts
            // untransformed.
            text.RenderTransform = Transform.Identity;
            SolidColorBrush brush =
                text.GetValue(TextBlock.ForegroundProperty) as SolidColorBrush;
            // A frozen brush cannot be animated, so only an unfrozen one, such as the clone from
            // effect 5, is stopped; that clone stays as the foreground at its base colour.
            if (brush != null && !brush.IsFrozen)
            {
                brush.BeginAnimation(SolidColorBrush.ColorProperty, null);
            }
        }

        /// <summary>
        /// Goes from one value to the other in the given seconds and back, forever, so Pulse(0.55,
        /// 1.00, 0.7) repeats every 1.4 s.
        /// </summary>
        private static DoubleAnimation Pulse(double from, double to, double seconds)
        {
            return new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
        }

        private static void Apply(FrameworkElement text)
        {
            // Clearing first means that switching effects, or failing the checks below, leaves no
            // earlier animation running.
            Clear(text);
            // Transforms pivot at the text-block centre.
            text.RenderTransformOrigin = new Point(0.5, 0.5);
            Window window = Window.GetWindow(text);
            if (!text.IsLoaded || !text.IsVisible ||
                (window != null && window.WindowState == WindowState.Minimized) ||
                !PresentationPolicy.Animate)
            {
                return;
            }
            switch (GetNameEffect(text))
            {
                case 1:
                    text.BeginAnimation(UIElement.OpacityProperty,
                        Pulse(0.55, 1.00, 0.7));
                    break;
                case 2:
                    TranslateTransform slide =
                        new TranslateTransform();
                    text.RenderTransform = slide;
                    slide.BeginAnimation(TranslateTransform.XProperty,
                        Pulse(-3, 3, 1.2));
                    break;
                case 3:
                    // Each axis gets its own Pulse with the same timing, started together, so the
                    // text grows evenly to 106 percent about its centre and back.
                    ScaleTransform zoom = new ScaleTransform();
                    text.RenderTransform = zoom;
                    zoom.BeginAnimation(ScaleTransform.ScaleXProperty,
                        Pulse(1.00, 1.06, 0.9));
                    zoom.BeginAnimation(ScaleTransform.ScaleYProperty,
                        Pulse(1.00, 1.06, 0.9));
                    break;
                case 4:
                    // Swings between -3 and 3 degrees, 0.22 s each way, so one full wobble takes
                    // 0.44 s.
                    RotateTransform rotate = new RotateTransform();
                    text.RenderTransform = rotate;
                    rotate.BeginAnimation(RotateTransform.AngleProperty,
                        Pulse(-3, 3, 0.22));
                    break;
                case 5:
                    // The current solid brush is cloned so that a shared or frozen brush is not
                    // changed; without one, a new cyan brush is used.
                    SolidColorBrush brush = (text.GetValue(TextBlock.ForegroundProperty)
                        as SolidColorBrush)?.Clone() ?? new SolidColorBrush(Colors.Cyan);
                    // SetCurrentValue puts in the clone without replacing a binding or local value
                    // on the foreground.
                    text.SetCurrentValue(TextBlock.ForegroundProperty, brush);
                    ColorAnimationUsingKeyFrames rainbow =
                        new ColorAnimationUsingKeyFrames()
                    {
                        Duration = TimeSpan.FromSeconds(6),
                        RepeatBehavior = RepeatBehavior.Forever
                    };
                    Color[] colors = new Color[]
                    {
                        Colors.Cyan, Colors.Gold, Colors.Magenta,
                        Colors.Lime, Colors.Orange, Colors.Cyan
                    };
                    // Key times i / 5 give 0, 20, 40, 60, 80 and 100 percent of the 6 s, so each
                    // colour change lasts 1.2 s. The last colour equals the first, so the repeat
                    // does not jump.
                    for (int i = 0; i < colors.Length; i++)
                    {
                        rainbow.KeyFrames.Add(new LinearColorKeyFrame(colors[i],
                            KeyTime.FromPercent(i / 5.0)));
                    }
                    brush.BeginAnimation(SolidColorBrush.ColorProperty, rainbow);
                    break;
            }
        }
    }
}
