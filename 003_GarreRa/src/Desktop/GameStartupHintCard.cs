/*
 * Draws a startup hint card over a game window: a panel that names the key binding which opens the
 * menu, surrounded by animated streaks, trails, a star and a glint. The constructor builds the
 * localized text and measures it from a DesktopNotification. BeginPresentation starts a Stopwatch
 * and DispatcherTimer; each Tick advances _time and redraws. OnRender samples the shared static
 * Timeline at _time for each named part such as ".c-card" or ".c-text". Placement computes the
 * screen rectangle for the element, and the completion callback runs once, when playback ends.
 */
using System;using System.Diagnostics;using System.Linq;using System.Runtime.InteropServices;using System.Windows;using System.Windows.Automation;using System.Windows.Input;using System.Windows.Interop;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Threading;using GarreRa.HostRuntime.Notifications;
namespace GarreRa.Desktop{
/// <summary>
/// Sampled pose of one animated part. DrawPanel reads Left and Right as fractions of the panel
/// width to clip from each side.
/// </summary>
internal readonly record struct MeteorState(double Opacity,double X,double Y,double Scale,double Angle,double Left,double Right,double Glow);
internal sealed class GameStartupHintCard:FrameworkElement{
/// <summary>
/// The times are milliseconds. TravelLeft and TravelTop are the margin where parts can move left of
/// or above the card, and OffscreenRight is a strip that Placement puts past the game's right edge.
/// </summary>
internal const double CardHeight=62,TravelLeft=80,TravelTop=64,OffscreenRight=16;internal const int ReadAt=2200,ExitAt=6700,Total=8000;
readonly bool _light;readonly BitmapSource _mark,_star;readonly FormattedText _brand,_prefix,_binding,_suffix;readonly Stopwatch _clock=new();readonly DispatcherTimer _timer;internal static readonly MeteorTimeline Timeline=new();
/// <summary>
/// Until a presentation starts, a render shows the card at ReadAt.
/// </summary>
double _time=ReadAt;Action? _completed;bool _animated,_active;internal double VisibleWidth{get;}internal string Binding{get;}internal bool PlaybackActive=>_active;internal double PlaybackTime=>_time;
internal GameStartupHintCard(DesktopNotification notice){
 // Throws when the notice has no startup hint. Any locale starting with "en" gets English, only
 // the three listed locales get traditional Chinese, and every other locale gets simplified
 // Chinese.
 Binding=(notice.GameStartupHint??throw new ArgumentException("Startup hint required.")).Binding;bool en=notice.Locale.StartsWith("en",StringComparison.OrdinalIgnoreCase),zh=notice.Locale is "zh-TW" or "zh-HK" or "zh-Hant";
 _light=notice.Appearance=="light";Brush font=Paint(_light?"#17242C":"#F3F8FF"),secondary=Paint(_light?"#4A5B64":"#CEE0F8");
 _brand=Text(en?"GarreRa":zh?"星海艦橋":"星海舰桥",14,font,true);_prefix=Text(en?"Press ":"按 ",12,secondary);_binding=Text(Binding,12,font,true,"Consolas");_suffix=Text(en?" to open menu":zh?" 呼出選單":" 呼出菜单",12,secondary);
 // The terms are the 66 text inset, prefix, binding, 12 for the pill padding and gaps, suffix, and
 // an 8 margin. Prefix 30, binding 40 and suffix 80 give 236, which is raised to the 260 minimum.
 VisibleWidth=Math.Max(260,Math.Ceiling(66+_prefix.WidthIncludingTrailingWhitespace+_binding.Width+12+_suffix.WidthIncludingTrailingWhitespace+8));
 // Hit testing is off, so the card never takes mouse input from the game.
 Width=TravelLeft+VisibleWidth+OffscreenRight;Height=190;IsHitTestVisible=false;Focusable=false;RenderOptions.SetBitmapScalingMode(this,BitmapScalingMode.HighQuality);
 // Stopping on Unloaded keeps the timer from ticking after the element leaves the tree.
 _mark=Image("startup_meteor_mark");_star=Image("startup_meteor_star");_timer=new(DispatcherPriority.Render,Dispatcher){Interval=TimeSpan.FromMilliseconds(16)};_timer.Tick+=(_,_)=>Tick();Unloaded+=(_,_)=>Stop();
 AutomationProperties.SetName(this,en?"GarreRa is ready. Press "+Binding+" to open the menu.":zh?"星海艦橋已就緒，按 "+Binding+" 呼出選單。":"星海舰桥已就绪，按 "+Binding+" 呼出菜单。");
}
/// <summary>
/// Stop runs first so the callback from an earlier presentation is cleared. Without animation the
/// card stays at ReadAt, and the single tick after 4500 ms completes it.
/// </summary>
internal void BeginPresentation(bool animated,Action completed){Stop();_completed=completed;_animated=animated;_active=true;_clock.Restart();_time=animated?0:ReadAt;InvalidateVisual();_timer.Interval=TimeSpan.FromMilliseconds(animated?16:4500);_timer.Start();}
/// <summary>
/// _completed is copied before Stop clears it. From ReadAt to ExitAt the 16 ms frames are skipped
/// and the timer wakes at ExitAt, so at 2300 ms the next interval is 4400 ms.
/// </summary>
void Tick(){if(!_active)return;if(!_animated||_clock.Elapsed.TotalMilliseconds>=Total){var done=_completed;Stop();_time=Total;InvalidateVisual();done?.Invoke();return;}_time=_clock.Elapsed.TotalMilliseconds;InvalidateVisual();_timer.Interval=TimeSpan.FromMilliseconds(_time>=ReadAt&&_time<ExitAt?Math.Max(1,ExitAt-_time):16);}
/// <summary>
/// Seeking halts playback, so the time it sets stays fixed.
/// </summary>
internal void Stop(){_active=false;_timer.Stop();_clock.Stop();_completed=null;}internal void SeekForTest(double time){Stop();_time=Math.Clamp(time,0,Total);InvalidateVisual();}
/// <summary>
/// At 144 dpi the scale is 1.5, so a width of 260 gives a 534 by 285 rectangle that extends 24 px
/// past game.Right. With a game height of 1080, y = min(240, 963) = 240, and the top is game.Top +
/// 144, which puts the card's top edge at game.Top + 240.
/// </summary>
internal static System.Drawing.Rectangle Placement(System.Drawing.Rectangle game,uint dpi,double visibleWidth){if(game.Width<=0||game.Height<=0||!double.IsFinite(visibleWidth)||visibleWidth<260)throw new ArgumentException("Invalid startup hint area.");double scale=Math.Clamp(dpi/96d,.5,4);int width=(int)Math.Ceiling((TravelLeft+visibleWidth+OffscreenRight)*scale),height=(int)Math.Ceiling(190*scale);double y=Math.Min(160*scale,Math.Max(0,game.Height-78*scale));return new System.Drawing.Rectangle(game.Right-width+(int)Math.Ceiling(OffscreenRight*scale),game.Top+(int)Math.Round(y-TravelTop*scale),width,height);}
protected override void OnRender(DrawingContext dc){
 // After the shift, the card origin is at (0,0) and parts may use negative coordinates. The two
 // final pops undo this shift and the 3,3 shift before the trails.
 base.OnRender(dc);dc.PushTransform(new TranslateTransform(TravelLeft,TravelTop));DrawPanel(dc);DrawScan(dc);Point[] origins={new(4,46),new(30,38),new(-6,24),new(52,52)};double[] widths={30,20,26,36};
 // Each streak rotates and scales around its own midpoint. The fourth streak is drawn thicker.
 for(int i=0;i<4;i++){var state=Timeline.Sample($".c-m{i+1}",_time);if(state.Opacity<=0)continue;Push(dc,state,origins[i],new(widths[i]/2,.5));dc.DrawRoundedRectangle(TailBrush(),null,new(0,0,widths[i],i==3?1.5:1),.5,.5);Pop(dc);}
 dc.PushTransform(new TranslateTransform(3,3));DrawTrail(dc,".c-nw","150,575 501,349 504,377 225,576",-9.8,24.4,18,-33);DrawTrail(dc,".c-se","750,913 1035,686 1106,687 771,922",15.3,39.3,18,-35);DrawTrail(dc,".c-sw","55,938 465,682 521,716 66,951",-19.4,40.5,22,-32);DrawTrail(dc,".c-ne","746,555 1194,334 1198,355 797,586",13.7,24.2,20,-26);
 // The glint draws at 35% of its sampled opacity.
 var star=Timeline.Sample(".c-star",_time);if(star.Opacity>0){Push(dc,star,new(0,0),new(28,28));DrawBrandImage(dc,_star);Pop(dc);}var flash=Timeline.Sample(".c-glint",_time);flash=flash with{Opacity=flash.Opacity*.35};
 if(flash.Opacity>0){Push(dc,flash,new(8,8),new(20,20));dc.DrawRectangle(FlashBrush(0),null,new Rect(0,19.25,40,1.5));dc.DrawRectangle(FlashBrush(90),null,new Rect(19.25,6,1.5,28));Pop(dc);}dc.Pop();dc.Pop();
}
/// <summary>
/// With a right edge of 276, Left .25 and Right 0 clip to x 69 and width 207. Only the left corners
/// are rounded, because the right side lies offscreen. The glow is clipped to the panel shape.
/// </summary>
void DrawPanel(DrawingContext dc){var card=Timeline.Sample(".c-card",_time);double right=VisibleWidth+OffscreenRight;dc.PushClip(new RectangleGeometry(new Rect(right*card.Left,0,Math.Max(0,right*(1-card.Left-card.Right)),CardHeight)));var geo=Geometry.Parse(FormattableString.Invariant($"M 10,0 H {right} V 62 H 10 Q 0,62 0,52 V 10 Q 0,0 10,0 Z"));var bg=_light?new LinearGradientBrush(Color.FromArgb(245,245,248,250),Color.FromArgb(230,228,240,250),0):new LinearGradientBrush(Color.FromArgb(235,9,17,33),Color.FromArgb(184,14,28,54),0);dc.DrawGeometry(bg,new Pen(Paint(_light?"#BAC9D1":"#47607B"),1),geo);dc.PushClip(geo);dc.DrawEllipse(new RadialGradientBrush(Color.FromArgb(50,86,146,236),Colors.Transparent),null,new(31,31),36,36);dc.Pop();
 // The pill is 8 wider than the binding and has a 2 gap on each side, which matches the 12 in the
 // width formula. The last of the three pops removes the panel clip.
 var text=Timeline.Sample(".c-text",_time);dc.PushOpacity(Math.Clamp(text.Opacity,0,1));dc.PushTransform(new TranslateTransform(text.X,text.Y));dc.DrawText(_brand,new(66,12));double x=66;dc.DrawText(_prefix,new(x,33));x+=_prefix.WidthIncludingTrailingWhitespace+2;double pillW=_binding.Width+8;dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(35,120,170,240)),new Pen(Paint(_light?"#799BB3":"#779CCB"),1),new Rect(x,33,pillW,17),4,4);dc.DrawText(_binding,new(x+4,33));x+=pillW+2;dc.DrawText(_suffix,new(x,33));dc.Pop();dc.Pop();dc.Pop();
}
/// <summary>
/// Sampled X values are stretched from a 274 frame, which is the minimum width of 260 plus 16 minus
/// 2, so a VisibleWidth of 300 scales X by 314/274.
/// </summary>
void DrawScan(DrawingContext dc){var edge=Timeline.Sample(".c-edge",_time);if(edge.Opacity<=0)return;double x=edge.X*((VisibleWidth+OffscreenRight-2)/274);dc.PushOpacity(Math.Clamp(edge.Opacity,0,1));dc.DrawRoundedRectangle(new LinearGradientBrush(new GradientStopCollection(){new(Colors.Transparent,0),new(Color.FromArgb(60,130,190,255),.5),new(Colors.Transparent,1)},90),null,new Rect(x-8,4,18,54),8,8);dc.DrawRectangle(FlashBrush(90),null,new Rect(x,6,2,50));dc.Pop();}
/// <summary>
/// Polygon points in 1280 space scale to the 56 unit mark and clip it. ".c-nw"[3..] gives "nw", so
/// the tail selector is ".c-tail-nw". The tail rotates around its right end.
/// </summary>
void DrawTrail(DrawingContext dc,string selector,string polygon,double x,double y,double width,double angle){var trail=Timeline.Sample(selector,_time);if(trail.Opacity<=0)return;Push(dc,trail,new(0,0),new(28,28));var geo=new StreamGeometry();using(var g=geo.Open()){var points=polygon.Split(' ').Select(p=>p.Split(',')).Select(p=>new Point(double.Parse(p[0],System.Globalization.CultureInfo.InvariantCulture)*56/1280,double.Parse(p[1],System.Globalization.CultureInfo.InvariantCulture)*56/1280)).ToArray();g.BeginFigure(points[0],true,true);g.PolyLineTo(points.Skip(1).ToArray(),true,false);}dc.PushClip(geo);DrawBrandImage(dc,_mark);dc.Pop();var tail=Timeline.Sample(".c-tail-"+selector[3..],_time);if(tail.Opacity>0){dc.PushOpacity(Math.Clamp(tail.Opacity,0,1));dc.PushTransform(new TranslateTransform(x,y));dc.PushTransform(new RotateTransform(angle,width,.75));dc.DrawRoundedRectangle(TailBrush(),null,new Rect(0,0,width,1.5),.75,.75);dc.Pop();dc.Pop();dc.Pop();}Pop(dc);}
/// <summary>
/// Push adds four entries, so each Push must be paired with one Pop.
/// </summary>
static void Push(DrawingContext dc,MeteorState state,Point origin,Point center){dc.PushOpacity(Math.Clamp(state.Opacity,0,1));dc.PushTransform(new TranslateTransform(origin.X+state.X,origin.Y+state.Y));dc.PushTransform(new RotateTransform(state.Angle,center.X,center.Y));dc.PushTransform(new ScaleTransform(state.Scale,state.Scale,center.X,center.Y));}static void Pop(DrawingContext dc){dc.Pop();dc.Pop();dc.Pop();dc.Pop();}
/// <summary>
/// In dark mode the image is drawn as is. In light mode its alpha masks a solid fill.
/// </summary>
void DrawBrandImage(DrawingContext dc,BitmapSource image){ if(!_light){dc.DrawImage(image,new Rect(0,0,56,56));return;}dc.PushOpacityMask(new ImageBrush(image));dc.DrawRectangle(Paint("#24476C"),null,new Rect(0,0,56,56));dc.Pop();}
Brush TailBrush()=>new LinearGradientBrush(Colors.Transparent,_light?Color.FromRgb(65,115,170):Colors.White,0);Brush FlashBrush(double angle)=>new LinearGradientBrush(new GradientStopCollection{new(Colors.Transparent,0),new(_light?Color.FromRgb(60,110,160):Colors.White,.5),new(Colors.Transparent,1)},angle);
static Brush Paint(string value)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
/// <summary>
/// PixelsPerDip is read from this element's DPI at the time the text is created.
/// </summary>
FormattedText Text(string value,double size,Brush brush,bool bold=false,string font="Segoe UI")=>new(value,System.Globalization.CultureInfo.InvariantCulture,FlowDirection.LeftToRight,new Typeface(new FontFamily(font),FontStyles.Normal,bold?FontWeights.SemiBold:FontWeights.Normal,FontStretches.Normal),size,brush,VisualTreeHelper.GetDpi(this).PixelsPerDip);
/// <summary>
/// The assembly name is escaped to form the pack URI, and the image is frozen after loading.
/// </summary>
static BitmapSource Image(string name){string assembly=Uri.EscapeDataString(typeof(GameStartupHintCard).Assembly.GetName().Name!);var image=new BitmapImage(new Uri($"pack://application:,,,/{assembly};component/Assets/Brand/{name}.png"));image.Freeze();return image;}
}
}
