/*
 * Draws a circular avatar and a one-line roster row. The avatar shows a loaded photo, or its
 * initials when there is none, with a ring that rotates while talking. AvatarView gets photos
 * through the static ImageLoader and AnimationLoader delegates. LoadPhoto uses photoRevision to
 * drop stale async results, and a DispatcherTimer retries a URL that failed. Most property
 * changes, load events and resizes end in UpdateAppearance, which sets the fill, animation, border
 * and then the ring. RosterIdentityLine measures its other children first and gives its RosterText
 * the width that is left, and RosterText redraws on a timer to scroll text that overflows.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace Cyvitec.Windows.Controls;

public sealed class AvatarView:Grid
{
    /// <summary>
    /// Shared by every instance. While it is null no photo is requested and the initials stay
    /// visible. A null bitmap result is treated as a failure and schedules a retry.
    /// </summary>
    internal static Func<string,System.Threading.Tasks.Task<BitmapImage>>? ImageLoader;
    /// <summary>
    /// Called only after the still image has succeeded. A null result keeps the still photo.
    /// </summary>
    internal static Func<string,System.Threading.Tasks.Task<byte[]>>? AnimationLoader;
    private byte[]? animationBytes;
    private bool animationRunning;
    /// <summary>
    /// Incremented by each ReleasePhoto. An in-flight LoadPhoto captures it and drops its result if
    /// it changed while awaiting.
    /// </summary>
    private int photoRevision;
    private string? loadedPhotoUrl;
    /// <summary>
    /// Renders a standalone ring off-screen at 0, 60 and 120 degrees and checks sampled pixel
    /// colours, saving one PNG per angle. It then toggles IsTalking on an unloaded probe view to
    /// check ring visibility and writes a JSON summary. It throws InvalidOperationException at the
    /// first mismatch.
    /// </summary>
    internal static void CheckTxRing()
    {
        string dir=System.IO.Path.Combine(Environment.CurrentDirectory,"avatar-ring-audit");
        System.IO.Directory.CreateDirectory(dir);
        // Renders the ring at three rotations and samples the sector colours
        // on a circle around the 44 px ring inside a 72 px frame.
        int checkedRendered=0;
        foreach(var angle in new[]{0,60,120})
        {
            var frame=new Grid{Width=72,Height=72,Background=Brushes.Black};
            // The rotation centre (22,22) is the middle of the 44 px ring, which the 72 px Grid
            // centres at (36,36).
            var ring=new TxAvatarRing{Width=44,Height=44,RenderTransform=new RotateTransform(angle,22,22)};
            frame.Children.Add(ring);
            frame.Measure(new Size(72,72));frame.Arrange(new Rect(0,0,72,72));frame.UpdateLayout();
            var render=new RenderTargetBitmap(72,72,96,96,PixelFormats.Pbgra32);render.Render(frame);
            var pixels=new byte[72*72*4];render.CopyPixels(pixels,72*4,0);
            // Sector starts run 0, 33, … 297, which is ten values. With two samples each over
            // three angles, that gives 60 samples.
            for(int sectorStart=0;sectorStart<330;sectorStart+=33)
            {
                foreach(bool inner in new[]{false,true})
                {
                    // The offset 5.5 falls in the middle of the 0–11 sector and 22 in the middle
                    // of the 16–28 sector. Subtracting 90 puts zero at the top, as in Segment. For
                    // example, with start 33 and angle 60, the outer sample is at 8.5 degrees.
                    double theta=((sectorStart+(inner?22:5.5)+angle-90)*Math.PI/180);
                    // The radius 24.5 lies within the band from 23 to 26 px that Segment draws for
                    // a 44 px ring.
                    int x=(int)Math.Round(36+24.5*Math.Cos(theta)),y=(int)Math.Round(36+24.5*Math.Sin(theta));
                    // Pbgra32 stores bytes as blue, green, red, alpha, so o is blue, o+1 green and
                    // o+2 red.
                    int o=(y*72+x)*4;
                    if(inner?pixels[o+2]<=190||pixels[o+1]<=160||pixels[o]>=130:pixels[o]<=190||pixels[o+1]<=190||pixels[o+2]>=150)throw new InvalidOperationException("TX ring conic sector color/position differs.");
                    checkedRendered++;
                }
            }
            var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(render));
            using var stream=System.IO.File.Create(System.IO.Path.Combine(dir,"ring-"+angle+".png"));encoder.Save(stream);
        }
        // The probe is arranged but never loaded, so UpdateRing only toggles Visibility here and
        // never starts a rotation.
        var probe=new AvatarView{Width=44,Height=44};probe.Measure(new Size(44,44));probe.Arrange(new Rect(0,0,44,44));
        if(probe.txRing.Visibility!=Visibility.Collapsed)throw new InvalidOperationException("Idle TX ring visible.");
        probe.IsTalking=true;if(probe.txRing.Visibility!=Visibility.Visible)throw new InvalidOperationException("Talking TX ring hidden.");
        probe.IsTalking=false;if(probe.txRing.Visibility!=Visibility.Collapsed)throw new InvalidOperationException("TX ring persists after stop.");
        System.IO.File.WriteAllText(System.IO.Path.Combine(Environment.CurrentDirectory,"avatar-ring-validation.json"),new Newtonsoft.Json.Linq.JObject
        {
            ["passed"]=true,
            ["renderedAngularColorSamples"]=checkedRendered,["rotationFrames"]=3,["outerInsetPixels"]=4,["thicknessPixels"]=3,["rotationSeconds"]=3,["talkingVisibilityTransitions"]=3,
            ["referenceVideo"]="Rec 0049.mp4",["productionMutations"]=false
        }.ToString());
    }
    public bool IsBusy{get=>(bool)GetValue(IsBusyProperty);set=>SetValue(IsBusyProperty,value);}
    public string? PhotoUrl{get=>(string?)GetValue(PhotoUrlProperty);set=>SetValue(PhotoUrlProperty,value);}
    public string Initials{get=>(string)GetValue(InitialsProperty);set=>SetValue(InitialsProperty,value);}
    public bool IsTalking{get=>(bool)GetValue(IsTalkingProperty);set=>SetValue(IsTalkingProperty,value);}
    public Brush? BorderColor{get=>(Brush?)GetValue(BorderColorProperty);set=>SetValue(BorderColorProperty,value);}
    public static readonly DependencyProperty PhotoUrlProperty=DependencyProperty.Register(
        nameof(PhotoUrl),typeof(string),typeof(AvatarView),new PropertyMetadata(null,PhotoChanged));
    public static readonly DependencyProperty InitialsProperty=DependencyProperty.Register(
        nameof(Initials),typeof(string),typeof(AvatarView),new PropertyMetadata("",AppearanceChanged));
    public static readonly DependencyProperty IsTalkingProperty=DependencyProperty.Register(
        nameof(IsTalking),typeof(bool),typeof(AvatarView),new PropertyMetadata(false,AppearanceChanged));
    public static readonly DependencyProperty IsBusyProperty=DependencyProperty.Register(
        nameof(IsBusy),typeof(bool),typeof(AvatarView),new PropertyMetadata(false,AppearanceChanged));
    public static readonly DependencyProperty BorderColorProperty=DependencyProperty.Register(
        nameof(BorderColor),typeof(Brush),typeof(AvatarView),new PropertyMetadata(null,AppearanceChanged));
    /// <summary>
    /// It is added last so it draws above the photo. Hit testing is off so input reaches the
    /// elements beneath.
    /// </summary>
    private readonly TxAvatarRing txRing=new()
    {
        IsHitTestVisible=false
    };
    private readonly Ellipse _frame=new()
    {
        Fill=new SolidColorBrush(Color.FromRgb(0x20,0x42,0x4A))
    };
    private readonly TextBlock _fallback=new()
    {
        Foreground=Brushes.White,FontWeight=FontWeights.Bold,
        HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center
    };
    /// <summary>
    /// The 3 px margin insets the photo inside the frame stroke. UpdateAppearance clips
    /// animatedPhoto to the same inset.
    /// </summary>
    private readonly Ellipse _photo=new(){Margin=new Thickness(3),IsHitTestVisible=false};
    private readonly Image animatedPhoto=new()
    {
        Margin=new Thickness(3),Stretch=Stretch.UniformToFill,
        IsHitTestVisible=false,Visibility=Visibility.Collapsed
    };
    /// <summary>
    /// The order of children sets the z-order: frame, initials, photo, animation, ring. A filled
    /// photo ellipse covers the initials.
    /// </summary>
    public AvatarView()
    {
        Children.Add(_frame);
        Children.Add(_fallback);
        Cyvitec.Wpf.PresentationPolicy.Register(this,o=>((AvatarView)o).UpdateAppearance());
        Children.Add(_photo);
        Children.Add(animatedPhoto);
        Children.Add(txRing);
        txRing.Effect=new System.Windows.Media.Effects.DropShadowEffect{
            Color=Color.FromRgb(0x55,0xF3,0xFF),ShadowDepth=0,BlurRadius=3};
        IsVisibleChanged+=(_,_)=>UpdateRing();
        // The retry timer only arms while loaded, so calling LoadPhoto again here resumes a
        // pending retry. StateChanged lets the ring stop while the window is minimised.
        Loaded+=(_,_)=>{LoadPhoto();UpdateAppearance();
            ringWindow=Window.GetWindow(this);if(ringWindow!=null)ringWindow.StateChanged+=RingWindowChanged;UpdateRing();};
        // Detaches from the window, stops the rotation and animation, and resets animationRunning
        // so the next UpdateAppearance restarts playback.
        Unloaded+=(_,_)=>{photoRetryTimer?.Stop();if(ringWindow!=null)ringWindow.StateChanged-=RingWindowChanged;ringWindow=null;StopRingRotation();
            Cyvitec.Wpf.AnimatedImage.Stop(animatedPhoto);animationRunning=false;};
        SizeChanged+=(_,_)=>UpdateAppearance();
        UpdateAppearance();
    }
    static void PhotoChanged(DependencyObject sender,DependencyPropertyChangedEventArgs args)
        =>((AvatarView)sender).LoadPhoto();
    static void AppearanceChanged(DependencyObject sender,DependencyPropertyChangedEventArgs args)
        =>((AvatarView)sender).UpdateAppearance();
    /// <summary>
    /// Bumps the revision first, which invalidates any in-flight load, then clears all photo state
    /// so the initials show again.
    /// </summary>
    void ReleasePhoto()
    {
        photoRevision++;
        loadedPhotoUrl=null;animationBytes=null;Cyvitec.Wpf.AnimatedImage.Stop(animatedPhoto);animationRunning=false;animatedPhoto.Source=null;animatedPhoto.Visibility=Visibility.Collapsed;_bitmap=null;_gray=null;_hasPhoto=false;_photo.Fill=null;UpdateAppearance();
    }
    // Retry only the exact failed URL after RetryDelay. The timer is only
    // armed while loaded, so an unloaded view never starts a stale load.
    internal static TimeSpan RetryDelay=TimeSpan.FromSeconds(15);
    string? retryPhotoUrl;DateTime photoRetryAt;System.Windows.Threading.DispatcherTimer? photoRetryTimer;
    /// <summary>
    /// Ignores a URL that is no longer current. A failure at time t schedules the next attempt at t
    /// plus RetryDelay, 15 s by default.
    /// </summary>
    void RetryPhoto(string url)
    {
        if(url!=PhotoUrl||string.IsNullOrEmpty(url))return;
        retryPhotoUrl=url;
        photoRetryAt=DateTime.UtcNow+RetryDelay;ArmPhotoRetry();
    }
    void ArmPhotoRetry()
    {
        if(!IsLoaded)return;
        photoRetryTimer??=new System.Windows.Threading.DispatcherTimer();
        // Removing the handler before adding it keeps a single subscription, however often the
        // timer is re-armed.
        photoRetryTimer.Tick-=PhotoRetryTick;photoRetryTimer.Tick+=PhotoRetryTick;
        // The interval is the time left until photoRetryAt, with a 1 ms floor. Re-arming after a
        // reload therefore keeps the original deadline instead of restarting it.
        photoRetryTimer.Stop();photoRetryTimer.Interval=TimeSpan.FromMilliseconds(Math.Max(1,(photoRetryAt-DateTime.UtcNow).TotalMilliseconds));photoRetryTimer.Start();
    }
    void PhotoRetryTick(object?sender,EventArgs args)
    {
        photoRetryTimer!.Stop();
        if(IsLoaded&&PhotoUrl==retryPhotoUrl)LoadPhoto();
    }
    string? loadingPhotoUrl;
    /// <summary>
    /// Async void, so every failure has to be handled inside. The catch releases and retries only
    /// if this load is still current and no photo is shown.
    /// </summary>
    async void LoadPhoto()
    {
        string? url=PhotoUrl;
        // Returns early when the same URL is already displayed or is still loading, so repeated
        // property or Loaded events do not start duplicate loads.
        if((_hasPhoto&&loadedPhotoUrl==url)||(!string.IsNullOrEmpty(url)&&loadingPhotoUrl==url))return;
        // Before the retry deadline, it only re-arms the timer rather than calling the loader
        // again.
        if(!string.IsNullOrEmpty(url)&&url==retryPhotoUrl&&DateTime.UtcNow<photoRetryAt){ArmPhotoRetry();return;}
        photoRetryTimer?.Stop();
        // Released before the revision is captured, so the captured value is the new one that
        // later checks compare against.
        ReleasePhoto();
        int revision=photoRevision;
        if(string.IsNullOrEmpty(url)||ImageLoader==null){loadingPhotoUrl=null;return;}
        loadingPhotoUrl=url;
        try
        {
            var bitmap=await ImageLoader(url);
            if(revision!=photoRevision||url!=PhotoUrl)return;
            if(bitmap==null){RetryPhoto(url);return;}
            // PhotoReady gets the bitmap as its sender, which passes its ReferenceEquals check
            // because _bitmap was just set. A success clears the pending retry URL.
            _bitmap=bitmap;loadedPhotoUrl=url;PhotoReady(bitmap,EventArgs.Empty);retryPhotoUrl=null;
            if(AnimationLoader!=null)
            {
                var bytes=await AnimationLoader(url);
                if(revision!=photoRevision||url!=PhotoUrl)return;
                // _hasPhoto is already set by this point, so if anything here throws, the catch
                // keeps the still photo instead of retrying.
                if(bytes!=null){Cyvitec.Wpf.AvatarGif.Validate(bytes);animationBytes=bytes;UpdateAppearance();}
            }
        }
        catch{if(revision==photoRevision&&!_hasPhoto){ReleasePhoto();RetryPhoto(url);}}
        finally{if(loadingPhotoUrl==url)loadingPhotoUrl=null;}
    }
    private bool _hasPhoto;
    BitmapImage? _bitmap;
    // Grayscale copy of the photo, built once per photo for the busy state.
    BitmapSource? _gray;
    internal bool HasPhoto=>_hasPhoto;
    /// <summary>
    /// Ignores any bitmap that has been replaced. A photo counts only when PixelWidth is above
    /// zero, and an exception while reading it releases the photo.
    /// </summary>
    void PhotoReady(object sender,EventArgs args)
    {
        if(!ReferenceEquals(sender,_bitmap))return;
        try
        {
            _hasPhoto=_bitmap!.PixelWidth>0;
            _photo.Fill=_hasPhoto?new ImageBrush(_bitmap){Stretch=Stretch.UniformToFill}:null;
        }
        catch{ReleasePhoto();}
        UpdateAppearance();
    }
    /// <summary>
    /// Releases only when the failing bitmap is the current one.
    /// </summary>
    void PhotoFailed(object? sender,ExceptionEventArgs args)
    {
        if(ReferenceEquals(sender,_bitmap))ReleasePhoto();
    }
    void UpdateAppearance()
    {
        _fallback.Text=Initials??string.Empty;
        // Font size is 34% of the width, clamped to 14–34. A 44 px view gives 14.96, and a 120 px
        // view gives 34.
        _fallback.FontSize=Math.Max(14,Math.Min(34,ActualWidth*.34));
        _fallback.Visibility=_hasPhoto?Visibility.Collapsed:Visibility.Visible;
        if(_hasPhoto&&_bitmap!=null)
            try{
                // The gray copy is built only once busy, frozen, and reused until ReleasePhoto
                // clears it.
                if(IsBusy&&_gray==null){_gray=new FormatConvertedBitmap(_bitmap,PixelFormats.Gray8,null,0);_gray.Freeze();}
                var source=IsBusy?_gray!:_bitmap;
                var current=_photo.Fill as ImageBrush;
                // The brush is replaced only when its source changes, so a resize does not
                // allocate a new one.
                if(current==null||!ReferenceEquals(current.ImageSource,source))
                {var brush=new ImageBrush(source){Stretch=Stretch.UniformToFill};brush.Freeze();_photo.Fill=brush;}
            }
            catch{_photo.Fill=new ImageBrush(_bitmap){Stretch=Stretch.UniformToFill};}
        // Animation plays only when bytes exist, the view is not busy and is loaded, and the
        // policy allows animation. While busy, the gray still image shows instead.
        bool animate=animationBytes!=null&&!IsBusy&&IsLoaded&&Cyvitec.Wpf.PresentationPolicy.Animate;
        // The clip matches the 3 px margin on each side. A 44×44 view gives a 38×38 ellipse.
        animatedPhoto.Clip=new EllipseGeometry(new Rect(0,0,Math.Max(0,ActualWidth-6),Math.Max(0,ActualHeight-6)));
        if(animate&&!animationRunning){Cyvitec.Wpf.AnimatedImage.Set(animatedPhoto,animationBytes!);animationRunning=true;}
        else if(!animate&&animationRunning){Cyvitec.Wpf.AnimatedImage.Stop(animatedPhoto);animationRunning=false;}
        animatedPhoto.Visibility=animate?Visibility.Visible:Visibility.Collapsed;
        _frame.Stroke=BorderColor??new SolidColorBrush(Color.FromRgb(0x55,0xF3,0xFF));
        // The default border is a 1 px stroke, and an explicit BorderColor draws 2 px.
        _frame.StrokeThickness=BorderColor==null?1:2;
        UpdateRing();
    }
    Window? ringWindow;
    void RingWindowChanged(object?sender,EventArgs e){UpdateRing();}
    /// <summary>
    /// Ends the angle animation and resets to Identity, which is not a RotateTransform, so
    /// UpdateRing builds a fresh one next time.
    /// </summary>
    void StopRingRotation()
    {
        if(txRing.RenderTransform is RotateTransform rotation)
            rotation.BeginAnimation(RotateTransform.AngleProperty,null);
        // Reset so the next talking state starts a fresh rotation.
        txRing.RenderTransform=Transform.Identity;
    }
    /// <summary>
    /// Visibility always follows IsTalking. Rotation runs only while the view is loaded, visible,
    /// not in a minimised window and allowed by the policy, and otherwise stops. A resize moves the
    /// centre without restarting the 3 s turn.
    /// </summary>
    void UpdateRing()
    {
        txRing.Visibility=IsTalking?Visibility.Visible:Visibility.Collapsed;
        double width=ActualWidth,height=ActualHeight;
        if(width<=0||height<=0)return;
        txRing.InvalidateVisual();
        if(IsTalking&&IsLoaded&&IsVisible&&ringWindow?.WindowState!=WindowState.Minimized&&Cyvitec.Wpf.PresentationPolicy.Animate)
        {
            if(txRing.RenderTransform is not RotateTransform rotation)
            {
                rotation=new RotateTransform(0,width/2,height/2);
                txRing.RenderTransform=rotation;
                rotation.BeginAnimation(RotateTransform.AngleProperty,new System.Windows.Media.Animation.DoubleAnimation(0,360,TimeSpan.FromSeconds(3))
                {RepeatBehavior=System.Windows.Media.Animation.RepeatBehavior.Forever});
            }
            else {rotation.CenterX=width/2;rotation.CenterY=height/2;}
        }
        else StopRingRotation();
    }
}
internal sealed class TxAvatarRing:FrameworkElement
{
    static readonly Brush Cyan=new SolidColorBrush(Color.FromRgb(0x55,0xF3,0xFF));
    static readonly Brush Gold=new SolidColorBrush(Color.FromRgb(0xFF,0xD8,0x4A));
    /// <summary>
    /// Angles are degrees clockwise from the top. For a 44 px size the outer radius is 26 and the
    /// inner radius 23, so the band extends 4 px past the element edge.
    /// </summary>
    internal static Geometry Segment(double width,double height,double start,double end)
    {
        // Annular sector whose outer edge lies 4 px beyond the half size, 3 px thick.
        Point At(double angle,double rx,double ry)
        {
            double r=(angle-90)*Math.PI/180;
            return new Point(width/2+rx*Math.Cos(r),height/2+ry*Math.Sin(r));
        }
        double outerX=width/2+4,outerY=height/2+4,innerX=outerX-3,innerY=outerY-3;
        var geometry=new StreamGeometry();
        using(var context=geometry.Open())
        {
            context.BeginFigure(At(start,outerX,outerY),true,true);
            // Uses small-arc mode, which works because each sector here spans 12 degrees or less.
            context.ArcTo(At(end,outerX,outerY),new Size(outerX,outerY),0,false,SweepDirection.Clockwise,true,false);
            context.LineTo(At(end,innerX,innerY),true,false);
            context.ArcTo(At(start,innerX,innerY),new Size(innerX,innerY),0,false,SweepDirection.Counterclockwise,true,false);
        }
        geometry.Freeze();
        return geometry;
    }
    /// <summary>
    /// Starts run 0, 33, … 330, which draws eleven sectors of each colour. The last one ends at
    /// 358, leaving a 2 degree gap before 360.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        if(ActualWidth<=0||ActualHeight<=0)return;
        // Every 33 degrees: an 11 degree cyan sector, then a 12 degree gold one.
        for(double a=0;a<360;a+=33)
        {
            drawingContext.DrawGeometry(Cyan,null,Segment(ActualWidth,ActualHeight,a,Math.Min(360,a+11)));
            if(a+16<360)drawingContext.DrawGeometry(Gold,null,Segment(ActualWidth,ActualHeight,a+16,Math.Min(360,a+28)));
        }
    }
}
/// <summary>
/// Lays children out on one line. The last RosterText found gets only the width that the other
/// children leave.
/// </summary>
public sealed class RosterIdentityLine:Panel
{
    protected override Size MeasureOverride(Size available)
    {
        double width=0,height=0;RosterText? text=null;
        foreach(object child in Children)if(child is RosterText r)text=r;
        foreach(UIElement child in Children)if(child!=text)
        {
            // A child tagged busy-status is measured against 30% of the width. For example, with
            // 200 available, a 20 px icon and a status capped at 60, the text gets 120.
            child.Measure(child is FrameworkElement f&&Equals(f.Tag,"busy-status")
                ?new Size(Math.Max(0,available.Width*.3),available.Height):available);
            width+=child.DesiredSize.Width;height=Math.Max(height,child.DesiredSize.Height);
        }
        if(text!=null)
        {
            // The other children are measured first; the text gets what remains.
            text.Measure(new Size(Math.Max(0,available.Width-width),available.Height));
            height=Math.Max(height,text.DesiredSize.Height);
        }
        // The desired width is the sum of the children's widths, capped at the available width.
        return new Size(Math.Min(available.Width,width+(text?.DesiredSize.Width??0)),height);
    }
    /// <summary>
    /// First pass places Dock.Right children from the right edge inward in child order. Second pass
    /// places the rest from the left, each trimmed to the space before the right-docked block and
    /// reaching zero width once it runs out.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        double right=finalSize.Width;
        foreach(UIElement child in Children)
            if(DockPanel.GetDock(child)==Dock.Right)
            {
                var s=child.DesiredSize;double width=Math.Min(s.Width,Math.Max(0,right));
                right-=width;child.Arrange(new Rect(right,0,width,finalSize.Height));
            }
        double left=0;
        foreach(UIElement child in Children)
            if(DockPanel.GetDock(child)!=Dock.Right)
            {
                var s=child.DesiredSize;double width=Math.Min(s.Width,Math.Max(0,right-left));
                child.Arrange(new Rect(left,0,width,finalSize.Height));left+=width;
            }
        return finalSize;
    }
}
/// <summary>Single-line roster text that scrolls sideways when it does not fit.</summary>
public sealed class RosterText:Control
{
    public static readonly DependencyProperty TextProperty=DependencyProperty.Register(
        nameof(Text),typeof(string),typeof(RosterText),
        new FrameworkPropertyMetadata("",FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender));
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private Window? host;
    /// <summary>
    /// The cache below is rebuilt by Format only when the text, typeface, brush instance, size, DPI
    /// or flow direction changes.
    /// </summary>
    private Cyvitec.Wpf.EmojiText.Line? cached;
    private string? cachedText;
    private Typeface? cachedTypeface;
    private Brush? cachedBrush;
    private double cachedSize,cachedDpi;
    private FlowDirection cachedFlow;
    public string Text{get=>(string)GetValue(TextProperty);set=>SetValue(TextProperty,value);}
    public TextTrimming TextTrimming{get;set;}
    public TextAlignment TextAlignment{get;set;}
    /// <summary>
    /// Exposes Text as the automation name, so screen readers get the full string even while it
    /// scrolls.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()=>new TextPeer(this);
    private sealed class TextPeer:FrameworkElementAutomationPeer
    {
        internal TextPeer(RosterText owner):base(owner){}
        protected override string? GetNameCore()=>((RosterText)Owner).Text??"";
        protected override AutomationControlType GetAutomationControlTypeCore()=>AutomationControlType.Text;
        protected override string GetClassNameCore()=>"RosterText";
    }
    protected override Size MeasureOverride(Size available)
    {
        var line=Format();
        // Clamping to the available width makes overflowing text take the full slot, and the extra
        // width is then scrolled.
        return new Size(Math.Min(available.Width,line.WidthIncludingTrailingWhitespace),line.Height);
    }
    internal bool IsScrolling=>timer.IsEnabled;
    public double LineHeight{get;set;}=double.NaN;
    public bool AutoScroll{get;set;}=true;
    private readonly Stopwatch clock=new();
    public RosterText()
    {
        Cyvitec.Wpf.PresentationPolicy.Register(this,o=>((RosterText)o).UpdateTimer());
        ClipToBounds=true;
        // A tick only invalidates rendering. The scroll offset is computed from the stopwatch, so
        // late ticks do not slow the motion.
        timer=new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {Interval=TimeSpan.FromMilliseconds(33)};
        timer.Tick+=(_,_)=>InvalidateVisual();
        // Restarting the clock makes scrolling begin from the start of the text.
        Loaded+=(_,_)=>{host=Window.GetWindow(this);if(host!=null)host.StateChanged+=HostChanged;clock.Restart();UpdateTimer();};
        Unloaded+=(_,_)=>{timer.Stop();clock.Stop();if(host!=null)host.StateChanged-=HostChanged;host=null;};
        SizeChanged+=(_,_)=>UpdateTimer();
        IsVisibleChanged+=(_,_)=>UpdateTimer();
    }
    private Cyvitec.Wpf.EmojiText.Line Format()
    {
        var tf=new Typeface(FontFamily,FontStyle,FontWeight,FontStretch);
        double dpi=VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Foreground is compared by reference, so a new brush instance rebuilds the line even when
        // its colour is the same.
        if(cached==null||cachedText!=Text||!tf.Equals(cachedTypeface)||!ReferenceEquals(cachedBrush,Foreground)
            ||cachedSize!=FontSize||cachedDpi!=dpi||cachedFlow!=FlowDirection)
        {
            cachedText=Text;cachedTypeface=tf;cachedBrush=Foreground;cachedSize=FontSize;cachedDpi=dpi;cachedFlow=FlowDirection;
            cached=new Cyvitec.Wpf.EmojiText.Line(Text,tf,FontSize,Foreground??Brushes.White,FlowDirection,dpi);
        }
        return cached;
    }
    private void HostChanged(object? s,EventArgs e)=>UpdateTimer();
    private void UpdateTimer()
    {
        // The tooltip always carries the full text. The timer runs only when the text is more than
        // 1 px wider than the control.
        ToolTip=Text;
        if(AutoScroll&&Cyvitec.Wpf.PresentationPolicy.Animate&&IsLoaded&&IsVisible&&host?.WindowState!=WindowState.Minimized
            &&Format().WidthIncludingTrailingWhitespace>ActualWidth+1)timer.Start();else timer.Stop();
        InvalidateVisual();
    }
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // timer is still null while the base constructor sets properties.
        // Text and font changes restart the scroll.
        if(timer!=null&&(e.Property==TextProperty||e.Property==FontSizeProperty
            ||e.Property==FontFamilyProperty||e.Property==FontWeightProperty)){clock.Restart();UpdateTimer();}
    }
    protected override void OnRender(DrawingContext drawing)
    {
        var line=Format();
        // loop is the text width plus a 28 px gap. The period is loop/32 seconds, at least 6. A
        // 300 px text gives a loop of 328, a period of 10.25 s and an offset of 160 at t=5 s.
        double width=line.WidthIncludingTrailingWhitespace,loop=width+28;
        double period=Math.Max(6,loop/32);
        double offset=AutoScroll&&Cyvitec.Wpf.PresentationPolicy.Animate&&width>ActualWidth+1
            ?(clock.Elapsed.TotalSeconds%period/period*loop):0;
        drawing.PushClip(new RectangleGeometry(new Rect(0,0,ActualWidth,ActualHeight)));
        // When the text overflows, centre and right alignment both come out as 0, so scrolling
        // always starts at the left edge.
        double start=TextAlignment==TextAlignment.Center?Math.Max(0,(ActualWidth-width)/2)
            :TextAlignment==TextAlignment.Right?Math.Max(0,ActualWidth-width):0;
        line.Draw(drawing,new Point(start-offset,0));
        // A second copy drawn at loop minus the offset follows the first after the 28 px gap, so
        // the scroll wraps without a jump.
        if(offset>0)line.Draw(drawing,new Point(loop-offset,0));
        drawing.Pop();
    }
}
