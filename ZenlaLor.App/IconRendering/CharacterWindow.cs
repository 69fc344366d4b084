/*
 * Provides a borderless, transparent, topmost window that never takes focus and hosts a
 * CharacterView sized to the sprite sheet. It is built off-screen, and PlaceNearTray then sets its
 * device-pixel position: centred near the tray icon, standing on the bottom of the work area and
 * shifted clear of the given rectangles. A left button release raises Clicked and a right button
 * release raises Dismissed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ZenlaLor.App.Views;
namespace IconRendering;
public sealed class CharacterWindow:Window
{
 private readonly SpriteSheet pack;private readonly ZenlaLor.App.Characters.CharacterView view=new();private Action?clicked,dismissed;
 public ZenlaLor.App.Characters.CharacterView View=>view;
 public event Action?Clicked{add{clicked+=value;}remove{clicked-=value;}}
 public event Action?Dismissed{add{dismissed+=value;}remove{dismissed-=value;}}
 /// <summary>
 /// The -30000 position hides the window until PlaceNearTray moves it. The ground margin is the
 /// sheet height minus its ground line.
 /// </summary>
 public CharacterWindow(SpriteSheet pack){this.pack=pack;Title=AppData.StringKeys.BE();WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=System.Windows.Media.Brushes.Transparent;ResizeMode=ResizeMode.NoResize;ShowInTaskbar=false;Topmost=true;ShowActivated=false;Focusable=false;Cursor=System.Windows.Input.Cursors.Hand;WindowStartupLocation=WindowStartupLocation.Manual;Left=-30000;Top=-30000;Width=pack.Width;Height=pack.Height;View.Pack=pack;View.Width=pack.Width;View.Height=pack.Height;View.GroundMargin=pack.Height-pack.Ground;Content=View;SourceInitialized+=OnSourceInitialized;MouseLeftButtonUp+=OnLeftButtonUp;MouseRightButtonUp+=OnRightButtonUp;}
 public(int Left,int Top,int Right,int Bottom)PlaceNearTray(System.Windows.Forms.NotifyIcon?icon,ChromeWindow.POINT?click,IEnumerable<(int Left,int Top,int Right,int Bottom)>avoid)
 {
  // Sizes scale by monitor DPI over 96, or by 1 if that query fails; at 144 DPI a 100-pixel-wide
  // sheet becomes 150. The centre is kept at least the scaled 92-pixel margin inside the work
  // area.
  var hwnd=new WindowInteropHelper(this).EnsureHandle();var pt=TrayGeometry.GetIconPoint(icon,click);var monitor=MonitorFromPoint(pt,2);var info=new MonitorInfo{Size=Marshal.SizeOf<MonitorInfo>()};GetMonitorInfo(monitor,ref info);double scale=GetDpiForMonitor(monitor,0,out var x,out _)==0?x/96d:1;int w=(int)Math.Round(pack.Width*scale),h=(int)Math.Round(pack.Height*scale),ground=(int)Math.Round(pack.Ground*scale),safe=(int)Math.Round(92*scale);var area=info.Work;int left=Math.Clamp(pt.X,area.Left+safe,area.Right-safe);
  // Rectangles are taken from right to left. One that reaches the bottom band of window height and
  // overlaps the centre's margin pushes the centre to its left side, or to its right side if there
  // is no room on the left.
  foreach(var rect in avoid.OrderByDescending(r=>r.Left))if(rect.Bottom>=area.Bottom-h&&rect.Top<=area.Bottom&&left+safe>rect.Left&&left-safe<rect.Right)left=rect.Left-safe>=area.Left+safe?rect.Left-safe:Math.Min(area.Right-safe,rect.Right+safe);
  // The window is centred on left, and its ground line sits on the work-area bottom. It is placed
  // topmost (-1) with SWP_NOACTIVATE.
  int moveX=left-w/2,top=area.Bottom-ground;SetWindowPos(hwnd,new(-1),moveX,top,w,h,0x0010);return(moveX,top,moveX+w,top+h);
 }
 /// <summary>
 /// States 1 to 4 are not-present, busy, full-screen Direct3D and presentation mode. A missing
 /// export counts as not busy.
 /// </summary>
 public static bool IsUserBusy(){try{return SHQueryUserNotificationState(out var state)==0&&state is >= 1 and <= 4;}catch(DllNotFoundException){return false;}catch(EntryPointNotFoundException){return false;}}
 [DllImport("user32.dll",EntryPoint="MonitorFromPoint")]private static extern IntPtr MonitorFromPoint(ZenlaLor.App.Views.ChromeWindow.POINT p,uint flags);
 [DllImport("user32.dll",EntryPoint="GetMonitorInfo")]private static extern bool GetMonitorInfo(IntPtr monitor,ref MonitorInfo info);
 [DllImport("shcore.dll",EntryPoint="GetDpiForMonitor")]private static extern int GetDpiForMonitor(IntPtr monitor,int type,out uint dpiX,out uint dpiY);
 [DllImport("user32.dll",EntryPoint="SetWindowPos")]private static extern bool SetWindowPos(IntPtr hwnd,IntPtr insertAfter,int x,int y,int width,int height,uint flags);
 [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]private static extern IntPtr GetWindowLongPtr(IntPtr hwnd,int index);
 [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW")]private static extern IntPtr SetWindowLongPtr(IntPtr hwnd,int index,IntPtr value);
 [DllImport("user32.dll",EntryPoint="GetWindowLongW")]private static extern int GetWindowLong(IntPtr hwnd,int index);
[DllImport("user32.dll",EntryPoint="SetWindowLongW")]private static extern int SetWindowLong(IntPtr hwnd,int index,int value);
 [DllImport("shell32.dll",EntryPoint="SHQueryUserNotificationState")]private static extern int SHQueryUserNotificationState(out int state);
 /// <summary>
 /// On 64-bit the Ptr variants are needed; 32-bit user32 exports only the plain ones.
 /// </summary>
 private static IntPtr GetWindowLongValue(IntPtr hwnd,int index)=>IntPtr.Size==8?GetWindowLongPtr(hwnd,index):GetWindowLong(hwnd,index);
 private static IntPtr SetWindowLongValue(IntPtr hwnd,int index,IntPtr value)=>IntPtr.Size==8?SetWindowLongPtr(hwnd,index,value):SetWindowLong(hwnd,index,(int)value);
 /// <summary>
 /// The extended style gains WS_EX_NOACTIVATE and WS_EX_TOOLWINDOW, so clicks don't focus the
 /// window.
 /// </summary>
 private void OnSourceInitialized(object? sender,EventArgs e){var hwnd=new WindowInteropHelper(this).Handle;SetWindowLongValue(hwnd,-20,GetWindowLongValue(hwnd,-20)|0x08000000|0x00000080);}
 private void OnLeftButtonUp(object? sender,System.Windows.Input.MouseButtonEventArgs e)=>clicked?.Invoke();
 private void OnRightButtonUp(object? sender,System.Windows.Input.MouseButtonEventArgs e){e.Handled=true;dismissed?.Invoke();}
 internal struct NativeRect{public int Left,Top,Right,Bottom;}
 /// <summary>
 /// The layout matches Win32 MONITORINFO, and Size must be set before the call.
 /// </summary>
 private struct MonitorInfo{public int Size;public NativeRect Monitor,Work;public uint Flags;}
}
