/*
 * Draws a row of vertical bars whose height follows a level pushed in through static methods,
 * keyed by an identity string, while Talking is set. SetLevel stores a clamped level with a
 * timestamp in a dictionary shared by every instance, and OnRender reads the entry for Identity. A
 * timer repaints about 30 times a second. UpdateTimer runs it only while the presentation policy
 * allows visuals, the control is loaded and visible, Talking is true and the host window isn't
 * minimized.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Cyvitec.Wpf;
namespace Cyvitec.Windows.Controls;
public sealed class UserWave : FrameworkElement
{
    public static readonly DependencyProperty IdentityProperty = DependencyProperty.Register(nameof(Identity),
        typeof(string), typeof(UserWave), new PropertyMetadata(""));
    public static readonly DependencyProperty TalkingProperty =
        DependencyProperty.Register(nameof(Talking), typeof(bool), typeof(UserWave), new
        PropertyMetadata(false, Changed));
    private sealed class Sample
    {
        internal double Level;
        internal long At;
    }
    /// <summary>
    /// Level and At are read and written under a lock on their Sample, so a reader never sees a
    /// level paired with another update's timestamp.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Sample> levels = new();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly DispatcherTimer timer;
    private readonly Pen pen;
    private Window? host;
    public UserWave()
    {
        Cyvitec.Wpf.PresentationPolicy.Register(this, o=>((UserWave)o).UpdateTimer());
        IsHitTestVisible = false;
        LinearGradientBrush brush = new()
        {
            StartPoint=new Point(0,0),EndPoint=new Point(1,0)
        };
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#55F3FF"), 0));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#FFD84A"),0.4));
        brush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#22D798"),1));
        brush.Opacity=0.35;
        brush.Freeze();
        pen=new Pen(brush,1.5);pen.Freeze();
        // Each tick only invalidates, so OnRender does all the drawing.
        timer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(33)};timer.Tick+=(s,e)=>InvalidateVisual();
        // The host window is kept so Unloaded can detach from the same window it subscribed to.
        Loaded+=(s,e)=>{host=Window.GetWindow(this);if(host!=null)host.StateChanged+=HostChanged;UpdateTimer();};
        Unloaded+=(s,e)=>{timer.Stop();if(host!=null)host.StateChanged-=HostChanged;host=null;};IsVisibleChanged+=(s,e)=>UpdateTimer();
    }
    /// <summary>
    /// Null or empty ids are ignored, and values are clamped to the range 0 to 1, so 1.7 becomes 1.
    /// </summary>
    public static void SetLevel(string id,double value){if(id is {Length:>0}){var s=levels.GetOrAdd(id,_=>new Sample());lock(s){s.Level=Math.Max(0,Math.Min(1,value));s.At=Stopwatch.GetTimestamp();}}}
    public static void ClearLevels()=>levels.Clear();
    public static void RemoveLevel(string id){if(id!=null)levels.TryRemove(id,out _);}
    public string Identity{get=>(string)GetValue(IdentityProperty);set=>SetValue(IdentityProperty,value);}public bool Talking{get=>(bool)GetValue(TalkingProperty);set=>SetValue(TalkingProperty,value);}
    private static void Changed(DependencyObject d,DependencyPropertyChangedEventArgs e)=>((UserWave)d).UpdateTimer();
    private void HostChanged(object? s,EventArgs e)=>UpdateTimer();
    /// <summary>
    /// Guards against calls that arrive before the constructor has assigned the timer.
    /// </summary>
    private void UpdateTimer(){if(timer==null)return;if(Cyvitec.Wpf.PresentationPolicy.Visualize&&IsLoaded&&IsVisible&&Talking&&host?.WindowState!=WindowState.Minimized)timer.Start();else timer.Stop();InvalidateVisual();}
    /// <summary>
    /// A sample older than 0.25 seconds counts as silence, so the bars drop to their base height of
    /// 3 when updates stop.
    /// </summary>
    protected override void OnRender(DrawingContext dc){if(!Cyvitec.Wpf.PresentationPolicy.Visualize||!Talking||ActualWidth<=0||ActualHeight<=0)return;double level=0;if(levels.TryGetValue(Identity??"",out var s))lock(s){if((double)(Stopwatch.GetTimestamp()-s.At)/Stopwatch.Frequency<0.25)level=s.Level;}
        // Fifty bars spaced ActualWidth/49 put the first bar at 0 and the last at the right edge.
        // At height 100 and level 1, the half-height swings from 31 to 55. When
        // ClientAreaAnimation is off, time stays 0 and the wave's shape holds still.
        double time=SystemParameters.ClientAreaAnimation?clock.Elapsed.TotalMilliseconds:0;dc.PushClip(new RectangleGeometry(new Rect(0,0,ActualWidth,ActualHeight)));for(int i=0;i<50;i++){double x=i*ActualWidth/49;double height=3+level*(ActualHeight*0.4)*(1+Math.Sin(i*0.83+time/170)*0.3);dc.DrawLine(pen,new Point(x,ActualHeight/2-height),new Point(x,ActualHeight/2+height));}dc.Pop();
    }
}
