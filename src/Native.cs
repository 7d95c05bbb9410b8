/*
 * Collects the Win32 imports used by the program, plus small wrappers for key state, owner checks,
 * releasing the cursor clip, raising a window to top-most without activating it, client bounds in
 * screen coordinates, and the executable path of a window's process. Public imports are called
 * directly; the private ones are reached through these wrappers. Each wrapper turns API failure
 * into false or an empty value instead of throwing.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

internal static class Native {
  /// <summary>
  /// Event id passed to SetWinEventHook for foreground-window changes.
  /// </summary>
  internal const uint ForegroundEvent = 3;
  internal const int OpenTabletMessage = 0x8065;
  internal const int WM_NCHITTEST = 0x0084;
  internal const int WM_LBUTTONDOWN = 0x0201;
  internal const int WM_LBUTTONUP = 0x0202;

  [DllImport("user32.dll")] internal static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr module, WinEventCallback callback, uint processId, uint threadId, uint flags);
  [DllImport("user32.dll")] internal static extern bool UnhookWinEvent(IntPtr hook);
  [DllImport("user32.dll")] internal static extern bool SetProcessDpiAwarenessContext(IntPtr context);
  [DllImport("user32.dll", SetLastError = true)] internal static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint key);
  [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(IntPtr hwnd, int id);
  [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll")] internal static extern bool AddClipboardFormatListener(IntPtr hwnd);
  [DllImport("user32.dll")] internal static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
  [DllImport("user32.dll")] internal static extern IntPtr GetClipboardOwner();
  [DllImport("user32.dll")] internal static extern uint GetClipboardSequenceNumber();
  [DllImport("user32.dll")] internal static extern IntPtr GetForegroundWindow();
  [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
  [DllImport("user32.dll")] private static extern bool ClipCursor(IntPtr rectangle);
  [DllImport("user32.dll")] internal static extern uint GetDpiForWindow(IntPtr window);
  [DllImport("user32.dll")] internal static extern bool SetForegroundWindow(IntPtr hwnd);
  [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
  [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
  [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern IntPtr FindWindow(string className, string title);
  [DllImport("user32.dll")] internal static extern bool PostMessage(IntPtr hwnd, int message, IntPtr wparam, IntPtr lparam);
  [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder name, ref int length);
  [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out WindowRect rect);
  [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref WindowPoint point);
  [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);

  /// <summary>
  /// The high bit of the returned state is set while the key is down.
  /// </summary>
  internal static bool KeyIsDown(int key) => (GetAsyncKeyState(key) & 0x8000) != 0;
  /// <summary>
  /// True for the owner itself or any window whose root owner is that owner.
  /// </summary>
  internal static bool IsWindowOrOwned(IntPtr owner, IntPtr window) =>
    window == owner || GetAncestor(window, 3) == owner; // GA_ROOTOWNER
  internal static void ReleaseCursorClip() => ClipCursor(IntPtr.Zero);
  /// <summary>
  /// Inserts after HWND_TOPMOST with flags that keep position and size, skip activation and show
  /// the window.
  /// </summary>
  internal static void RaiseWithoutActivation(IntPtr window) => SetWindowPos(window, new IntPtr(-1), 0, 0, 0, 0, 0x0053);
  internal delegate void WinEventCallback(IntPtr hook, uint eventType, IntPtr window, int objectId, int childId, uint eventThread, uint eventTime);
  /// <summary>
  /// Returns false with empty bounds for a minimized window, a failed call or an empty client area.
  /// Client rectangles start at 0,0, so converting the point 0,0 gives the screen origin.
  /// </summary>
  internal static bool TryGetWindowClientBounds(IntPtr hwnd, out Rectangle bounds) {
    bounds = Rectangle.Empty;
    WindowRect rectangle;
    WindowPoint point = new WindowPoint();
    if (IsIconic(hwnd) || !GetClientRect(hwnd, out rectangle) || !ClientToScreen(hwnd, ref point)) return false;
    int width = rectangle.Right - rectangle.Left, height = rectangle.Bottom - rectangle.Top;
    if (width <= 0 || height <= 0) return false;
    bounds = new Rectangle(point.X, point.Y, width, height);
    return true;
  }
  internal static int WindowPid(IntPtr hwnd) { uint pid; GetWindowThreadProcessId(hwnd, out pid); return (int)pid; }
  /// <summary>
  /// Opens with limited query access and returns an empty string if the process cannot be opened or
  /// queried. The length is passed in as the buffer capacity and receives the path length, and the
  /// handle is closed in every case.
  /// </summary>
  internal static string ProcessPath(int pid) {
    IntPtr process = OpenProcess(0x1000, false, pid); if (process == IntPtr.Zero) return "";
    try { StringBuilder name = new StringBuilder(2048); int length = name.Capacity; return QueryFullProcessImageName(process, 0, name, ref length) ? name.ToString() : ""; }
    finally { CloseHandle(process); }
  }
  private struct WindowPoint { internal int X, Y; }
  private struct WindowRect { internal int Left, Top, Right, Bottom; }
}
