/*
 * Base for borderless, top-most overlay windows that never take focus and, by default, let mouse
 * input fall through. RefreshLayer creates a 32-bit top-down DIB section and wraps its pixels in a
 * premultiplied-alpha Bitmap. The subclass's PaintLayer draws into that Bitmap, and
 * UpdateLayeredWindow then pushes it to the screen with per-pixel alpha. Subclasses call
 * RefreshLayer after state changes, and the window also repaints when its visibility changes.
 * Shared colours, card drawing, outlined text and accent parsing live here too.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

abstract class LayeredHud : Form {
  protected static readonly Color Amber = Color.FromArgb(233, 174, 115);
  protected static readonly Color White = Color.FromArgb(245, 239, 230);
  static readonly Color Outline = Color.FromArgb(10, 11, 12);
  protected LayeredHud(string name, Size size) {
    Text = name;
    FormBorderStyle = FormBorderStyle.None;
    ShowInTaskbar = false;
    TopMost = true;
    StartPosition = FormStartPosition.Manual;
    AutoScaleMode = AutoScaleMode.None;
    ClientSize = size;
  }
  protected override bool ShowWithoutActivation { get { return true; } }
  /// <summary>
  /// Subclasses return false to receive clicks. The value drives both the extended style and hit
  /// testing; the style is read only when the handle is created.
  /// </summary>
  protected virtual bool PassPointerInput { get { return true; } }
  protected override CreateParams CreateParams { get {
    CreateParams parameters = base.CreateParams;
    parameters.ExStyle |= 0x08080080; // WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
    if (PassPointerInput) parameters.ExStyle |= 0x20; // WS_EX_TRANSPARENT
    return parameters;
  } }
  /// <summary>
  /// A clicked window would normally be activated; answering the mouse-activate message this way
  /// keeps focus on the window underneath.
  /// </summary>
  protected override void WndProc(ref Message message) {
    if (message.Msg == Native.WM_NCHITTEST) message.Result = new IntPtr(PassPointerInput ? -1 : 1); // HTTRANSPARENT / HTCLIENT
    else if (message.Msg == 0x21) message.Result = new IntPtr(3); // MA_NOACTIVATE
    else base.WndProc(ref message);
  }
  protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); RefreshLayer(); }
  /// <summary>
  /// Case-insensitive; null or any other value means the card style.
  /// </summary>
  protected static bool IsMinimal(string style) { return String.Equals(style, "minimal", StringComparison.OrdinalIgnoreCase); }
  protected static void DrawCard(Graphics graphics, float width, float height, Color accent) {
    using (SolidBrush background = new SolidBrush(Color.FromArgb(240, 17, 23, 25))) graphics.FillRectangle(background, 0, 0, width, height);
    using (SolidBrush accentBrush = new SolidBrush(accent)) graphics.FillRectangle(accentBrush, 0, 0, 3, height);
    using (Pen stroke = new Pen(Color.FromArgb(103, 89, 73))) graphics.DrawRectangle(stroke, 0, 0, width - 1, height - 1);
  }
  /// <summary>
  /// Accepts only "#" followed by six hex digits; anything else yields Amber. Colours darker than
  /// luminance 130 are mixed halfway with white so they stay readable on the dark card. Example:
  /// "#204080" has luminance 61.8 and becomes (143, 159, 191).
  /// </summary>
  protected static Color ParseAccent(string hex) {
    uint value;
    if (String.IsNullOrEmpty(hex) || hex.Length != 7 || hex[0] != '#' || !UInt32.TryParse(hex.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier, null, out value)) return Amber;
    Color color = Color.FromArgb((int)(value >> 16), (int)((value >> 8) & 255), (int)(value & 255));
    double luminance = color.R * 0.2126 + color.G * 0.7152 + color.B * 0.0722;
    return luminance >= 130 ? color : Color.FromArgb((color.R + 255) / 2, (color.G + 255) / 2, (color.B + 255) / 2);
  }
  /// <summary>
  /// Converts text to a path so it can be both outlined and filled. Bounds shorter than one line of
  /// the family's spacing are grown evenly about their center. Example: bounds 20 high with a line
  /// height of 24 move up 2 and become 24 high. Unwrapped text stays on one vertically centered
  /// line with an ellipsis; wrapped text starts at the top.
  /// </summary>
  protected static void DrawGlyphs(Graphics graphics, string text, FontFamily font, FontStyle fontStyle, float size, RectangleF bounds, Color fill, float strokeWidth, bool centered, bool wrap = false) {
    if (String.IsNullOrEmpty(text)) return;
    using (StringFormat format = new StringFormat(StringFormat.GenericTypographic))
    using (GraphicsPath path = new GraphicsPath())
    using (SolidBrush brush = new SolidBrush(fill)) {
      float lineHeight = size * font.GetLineSpacing(fontStyle) / font.GetEmHeight(fontStyle) + 1;
      if (bounds.Height < lineHeight) { bounds.Y -= (lineHeight - bounds.Height) / 2; bounds.Height = lineHeight; }
      if (!wrap) format.FormatFlags |= StringFormatFlags.NoWrap;
      format.Trimming = wrap ? StringTrimming.None : StringTrimming.EllipsisCharacter;
      format.LineAlignment = wrap ? StringAlignment.Near : StringAlignment.Center;
      format.Alignment = centered ? StringAlignment.Center : StringAlignment.Near;
      path.AddString(text, font, (int)fontStyle, size, bounds, format);
      // The outline is drawn before the fill, so the fill covers the stroke's inner half and only
      // an outer rim shows.
      if (strokeWidth > 0) using (Pen pen = new Pen(Outline, strokeWidth)) { pen.LineJoin = LineJoin.Round; graphics.DrawPath(pen, path); }
      graphics.FillPath(brush, path);
    }
  }
  /// <summary>
  /// Does nothing while hidden, without a handle, disposed or at zero size, which is why
  /// OnVisibleChanged repaints once the window appears.
  /// </summary>
  protected void RefreshLayer() {
    if (!Visible || !IsHandleCreated || IsDisposed) return;
    Size size = ClientSize;
    if (size.Width <= 0 || size.Height <= 0) return;
    IntPtr screenDc = GetDC(IntPtr.Zero);
    if (screenDc == IntPtr.Zero) return;
    IntPtr memoryDc = IntPtr.Zero, bitmap = IntPtr.Zero, previous = IntPtr.Zero;
    try {
      memoryDc = CreateCompatibleDC(screenDc);
      if (memoryDc == IntPtr.Zero) return;
      // A negative height makes the DIB top-down, so its rows match the Bitmap's layout with a
      // stride of width times 4.
      BitmapInfoHeader header = new BitmapInfoHeader { Size = (uint)Marshal.SizeOf(typeof(BitmapInfoHeader)), Width = size.Width, Height = -size.Height, Planes = 1, BitCount = 32 };
      IntPtr pixels; bitmap = CreateDIBSection(memoryDc, ref header, 0, out pixels, IntPtr.Zero, 0);
      if (bitmap == IntPtr.Zero || pixels == IntPtr.Zero) return;
      // The Bitmap only wraps DIB memory; it is disposed before the DIB is selected and deleted.
      // Premultiplied ARGB is what source-alpha blending expects.
      using (Bitmap drawing = new Bitmap(size.Width, size.Height, size.Width * 4, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, pixels)) PaintLayer(drawing);
      previous = SelectObject(memoryDc, bitmap);
      if (previous == IntPtr.Zero || previous == new IntPtr(-1)) return;
      // A null destination point in the next call keeps the window where it is; only its contents
      // and size are updated.
      NativeSize sizeValue = new NativeSize { Width = size.Width, Height = size.Height }; NativePoint zero = new NativePoint(); BlendFunction blend = new BlendFunction { Operation = 0, SourceConstantAlpha = 255, AlphaFormat = 1 }; // AC_SRC_ALPHA
      UpdateLayeredWindow(Handle, screenDc, IntPtr.Zero, ref sizeValue, memoryDc, ref zero, 0, ref blend, 2); // ULW_ALPHA
    } finally {
      // The previous object is restored before the DIB is deleted, since GDI will not delete a
      // bitmap still selected into a device context.
      if (previous != IntPtr.Zero && previous != new IntPtr(-1)) SelectObject(memoryDc, previous);
      if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
      if (memoryDc != IntPtr.Zero) DeleteDC(memoryDc);
      ReleaseDC(IntPtr.Zero, screenDc);
    }
  }
  protected abstract void PaintLayer(Bitmap bitmap);
  [StructLayout(LayoutKind.Sequential)] struct BitmapInfoHeader {
    internal uint Size; internal int Width, Height; internal ushort Planes, BitCount; internal uint Compression, ImageSize; internal int XPixelsPerMetre, YPixelsPerMetre; internal uint UsedColors, ImportantColors;
  }
  [StructLayout(LayoutKind.Sequential)] struct NativePoint { internal int X, Y; }
  [StructLayout(LayoutKind.Sequential)] struct NativeSize { internal int Width, Height; }
  [StructLayout(LayoutKind.Sequential, Pack = 1)] struct BlendFunction { internal byte Operation, Flags, SourceConstantAlpha, AlphaFormat; }
  [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);
  [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
  [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
  [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
  [DllImport("gdi32.dll")] static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader information, uint usage, out IntPtr pixels, IntPtr section, uint offset);
  [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr graphic);
  [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr graphic);
  [DllImport("user32.dll", SetLastError = true)] static extern bool UpdateLayeredWindow(IntPtr window, IntPtr destinationDc, IntPtr destination, ref NativeSize size, IntPtr sourceDc, ref NativePoint source, int colorKey, ref BlendFunction blend, int flags);
}
