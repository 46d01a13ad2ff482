/*
 * Shows one bitmap fitted to the control, with zoom from 1x to 6x of that fit and panning by
 * wheel, drag, double-click or touch. Every input ends in ZoomTo or Pan, which update the shared
 * zoom and offset and then call Clamp. OnRender draws the image at ImageBounds, which is built
 * from those fields.
 */
using System; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging;
namespace Cyvitec.Wpf { public sealed class ChatImageSurface:FrameworkElement{ private BitmapSource source; private double fit=1,zoom=1,x,y; public double Zoom { get { return zoom; } } private Point last; private bool dragging; public Rect ImageBounds { get { return source==null?System.Windows.Rect.Empty:new System.Windows.Rect(x,y,source.PixelWidth*fit*zoom,source.PixelHeight*fit*zoom); } }
 /// <summary>
 /// A wheel delta of 120 multiplies zoom by 1.2. Clicks promoted from a stylus are skipped, so
 /// touch goes through manipulation only. A double-click returns to 1x if zoom is above 1.01,
 /// otherwise it zooms to 3x at the click point.
 /// </summary>
 public BitmapSource Source { get{return source;} set{source=value;ResetZoom();} } public ChatImageSurface(){ ClipToBounds=true; IsManipulationEnabled=true; Focusable=true; SizeChanged+=(s,e)=>ResetZoom(); MouseWheel+=(s,e)=>{ ZoomTo(zoom*Math.Pow(1.2,e.Delta/120.0),e.GetPosition(this)); e.Handled=true; }; MouseLeftButtonDown+=(s,e)=>{ if(e.StylusDevice!=null)return; Focus(); if(e.ClickCount==2) ZoomTo(zoom>1.01?1:3,e.GetPosition(this)); else { last=e.GetPosition(this); dragging=this.CaptureMouse(); } e.Handled=true; }; MouseMove+=(s,e)=>{ if(!dragging||e.LeftButton!=MouseButtonState.Pressed)return; var now=e.GetPosition(this); Pan(now.X-last.X,now.Y-last.Y); last=now; }; MouseLeftButtonUp+=(s,e)=>{ dragging=false; ReleaseMouseCapture(); }; LostMouseCapture+=(s,e)=>dragging=false;
 ManipulationStarting+=(s,e)=>{ e.ManipulationContainer=this; e.Mode=ManipulationModes.TranslateX|ManipulationModes.TranslateY|ManipulationModes.Scale; e.Handled=true; }; ManipulationDelta+=(s,e)=>{ var d=e.DeltaManipulation; var next=zoom*Math.Sqrt(d.Scale.X*d.Scale.Y); ZoomTo(next,e.ManipulationOrigin); Pan(d.Translation.X,d.Translation.Y); e.Handled=true; }; ManipulationBoundaryFeedback+=(s,e)=>e.Handled=true; }
 public void ResetZoom(){ if(source==null||ActualWidth<=0||ActualHeight<=0){InvalidateVisual();return;} fit=Math.Min(ActualWidth/source.PixelWidth,ActualHeight/source.PixelHeight); zoom=1; x=0; y=0; Clamp(); }
 /// <summary>
 /// Keeps the image point under focus fixed. For example, zooming from 1 to 2 with focus.X 100 and
 /// x 0 gives x = -100, so the point that was at 100 is still drawn at 100.
 /// </summary>
 public void ZoomTo(double value,Point focus){ if(source==null||double.IsNaN(value)||double.IsInfinity(value)) return; var next=Math.Max(1,Math.Min(6,value)); var ratio=next/zoom; x=focus.X-(focus.X-x)*ratio; y=focus.Y-(focus.Y-y)*ratio; zoom=next; Clamp(); }
 public void Pan(double dx,double dy){ x+=dx; y+=dy; Clamp(); }
 /// <summary>
 /// An image smaller than the control is centred. Otherwise x stays within [ActualWidth-w, 0]; for
 /// example, a width of 400 and w of 1000 allow -600 to 0.
 /// </summary>
 private void Clamp(){ if(source==null)return; double w=source.PixelWidth*fit*zoom,h=source.PixelHeight*fit*zoom; x=w<=ActualWidth?(ActualWidth-w)/2:Math.Max(ActualWidth-w,Math.Min(0,x)); y=h<=ActualHeight?(ActualHeight-h)/2:Math.Max(ActualHeight-h,Math.Min(0,y)); InvalidateVisual(); }
 protected override void OnRender(DrawingContext dc){ dc.DrawRectangle(Brushes.Black,null,new Rect(RenderSize)); if(source!=null){ dc.DrawImage(source,ImageBounds); } } } }
