/*
 * Draws a guidance card for a top-most layered window. The card holds a direction glyph, a
 * heading, a source line and a detail line, drawn either as a framed card or, in the minimal
 * style, as outlined text with no background. SetAppearance and SetDisplay store state and clear
 * the cached TextLayout when a value that affects measurement changes. Fit sizes the window from
 * the measured height, and PaintLayer, called from the base RefreshLayer, paints at that size.
 * Text is measured once in a fixed 380-unit-wide design space, and PaintSurface scales that space
 * to the real bitmap, so measuring and painting must share one TextLayout.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

sealed class FlightHud : LayeredHud {
  /// <summary>
  /// Design-space size that every layout rectangle is expressed in; PreviewHeight is also the
  /// smallest card height MeasureLayout will return.
  /// </summary>
  internal const int PreviewWidth = 380;
  internal const int PreviewHeight = 72;
  const string PreviewTitle = "Fly to Shubin Mining Facility SCD-1";
  const string PreviewDetail = "Bear 083° · 6.0 km surface";
  const string PreviewSource = "PLACEMENT PREVIEW";
  bool minimal;
  string title = "", detail = "", direction = "", label = "";
  int scale = 100, textScale = 100;
  string typeface = "system";
  Color accent = Amber;
  /// <summary>
  /// Last size chosen by Fit, compared there so an unchanged size skips resizing and repainting;
  /// CreatePlacementPreview also renders at this size.
  /// </summary>
  Size displaySize = new Size(PreviewWidth, PreviewHeight);
  /// <summary>
  /// Cached measurement, rebuilt lazily by GetTextLayout; it must be set to null whenever text,
  /// style, text scale or typeface change, or the card keeps stale block positions.
  /// </summary>
  TextLayout layout;
  internal FlightHud() : base("JumpGuide Game Overlay HUD", new Size(PreviewWidth, PreviewHeight)) {}
  internal bool HasGuidance { get { return title.Length > 0; } }

  /// <summary>
  /// Returns early when nothing changed. Only style, text scale and typeface feed MeasureLayout, so
  /// a change to size or accent alone keeps the cached layout and just repaints.
  /// </summary>
  internal void SetAppearance(string style, int size, int textSize, string hex, string font) {
    bool newMinimal = IsMinimal(style);
    Color newAccent = ParseAccent(hex);
    if (minimal == newMinimal && scale == size && textScale == textSize && accent == newAccent && typeface == font) return;
    if (minimal != newMinimal || textScale != textSize || typeface != font) layout = null;
    minimal = newMinimal; scale = size; textScale = textSize; accent = newAccent; typeface = font;
    RefreshLayer();
  }

  /// <summary>
  /// Picks a scale factor and resizes the window. Units are clamped to at least 1, so screens
  /// smaller than 1920x1080 do not shrink the card, but the factor is still capped so the card fits
  /// the area. Example: area 2560x1440 gives units 1.333, so at scale 100 and design height 72 the
  /// fit is min(1.333, 6.74, 20) = 1.333 and the window becomes 507x96. extraDesignHeight reserves
  /// design units of height when checking the vertical fit.
  /// </summary>
  internal void Fit(Size area, int extraDesignHeight = 0) {
    double units = Math.Max(1, Math.Min(area.Width / 1920d, area.Height / 1080d));
    double preferred = (scale / 100d) * units;
    double designHeight = GetTextLayout().Height;
    double fit = Math.Min(preferred, Math.Min(area.Width / (double)PreviewWidth, area.Height / (designHeight + extraDesignHeight)));
    Size displayed = new Size(Math.Max(1, (int)Math.Round(PreviewWidth * fit)), Math.Max(1, (int)Math.Round(designHeight * fit)));
    if (displaySize == displayed) return;
    displaySize = displayed;
    ClientSize = displayed;
    RefreshLayer();
  }

  TextLayout GetTextLayout() {
    // With no title, the preview sample is measured, so the cached height matches what
    // CreatePlacementPreview shows.
    if (layout == null) layout = MeasureLayout(HasGuidance ? title : PreviewTitle, HasGuidance ? detail : PreviewDetail, HasGuidance ? label : PreviewSource, minimal, textScale, typeface);
    return layout;
  }

  internal Bitmap CreatePlacementPreview() {
    if (HasGuidance) return RenderPreview(title, detail, direction, label, minimal, displaySize, textScale, accent, typeface, GetTextLayout());
    return RenderPreview(PreviewTitle, PreviewDetail, "↗", PreviewSource, minimal, displaySize, textScale, accent, typeface, GetTextLayout());
  }

  internal void SetDisplay(string caption, string subtext, string arrow, string source) {
    if (title == caption && detail == subtext && direction == arrow && label == source) return;
    // The arrow is drawn in fixed bounds and never measured, so a change to the direction alone
    // keeps the layout. Null inputs are stored as empty strings.
    if (title != caption || detail != subtext || label != source) layout = null;
    title = caption ?? "";
    detail = subtext ?? "";
    direction = arrow ?? "";
    label = source ?? "";
    RefreshLayer();
  }

  /// <summary>
  /// Renders at design scale with text scale 100, the default typeface and the amber accent; the
  /// height is the measured height rounded up.
  /// </summary>
  internal static Bitmap CreatePreviewBitmap(string caption, string subtext, string arrow, string source, string style) {
    bool minimalStyle = IsMinimal(style);
    TextLayout measured = MeasureLayout(caption, subtext, source, minimalStyle, 100, "system");
    return RenderPreview(caption, subtext, arrow, source, minimalStyle, new Size(PreviewWidth, (int)Math.Ceiling(measured.Height)), 100, Amber, "system", measured);
  }

  static Bitmap RenderPreview(string caption, string subtext, string arrow, string source, bool minimal, Size size, int textScale, Color accent, string typeface, TextLayout measured) {
    Bitmap bitmap = new Bitmap(size.Width, size.Height, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
    // The bitmap is disposed if painting throws; on success the caller owns it.
    try { PaintSurface(bitmap, caption, subtext, arrow, source, minimal, textScale, accent, typeface, measured); return bitmap; } catch { bitmap.Dispose(); throw; }
  }

  /// <summary>
  /// Rectangles are in design units; Source stays empty in the minimal style, which draws no source
  /// line.
  /// </summary>
  private sealed class TextLayout { internal RectangleF Heading, Source, Detail; internal float Height; }
  static string TypefaceName(string typeface) { return typeface == "mono" ? "Consolas" : typeface == "serif" ? "Georgia" : "Segoe UI"; }
  /// <summary>
  /// The minimal style has no source line, so a demo source is shown as a prefix on the detail
  /// instead.
  /// </summary>
  static string DetailText(string detail, string source, bool minimal) { return minimal && source == "DEMO FLIGHT" ? "DEMO · " + detail : detail; }
  /// <summary>
  /// Stacks heading, source and detail blocks downward from y = 7, all starting after the badge
  /// area. For the card style the badge space is 70, so each block is 299 wide. The result height
  /// is y plus 6 bottom padding, but never below PreviewHeight.
  /// </summary>
  static TextLayout MeasureLayout(string caption, string subtext, string source, bool minimal, int textScale, string typeface) {
    float badgeSpace = minimal ? 56 : 70;
    float width = PreviewWidth - badgeSpace - 11;
    float y = 7;
    float scale = textScale / 100f;
    string family = TypefaceName(typeface);
    FontStyle fontStyle = minimal ? FontStyle.Bold : FontStyle.Regular;
    TextLayout value = new TextLayout();
    // Pixel sizes and families here must match the ones PaintSurface passes to DrawGlyphs, or the
    // drawn text will not fit its measured rectangles.
    using (Bitmap bitmap = new Bitmap(1, 1)) using (Graphics graphics = Graphics.FromImage(bitmap))
    using (Font headingFont = new Font(family == "Segoe UI" && !minimal ? "Segoe UI Semibold" : family, (minimal ? 18f : 17.33f) * scale, fontStyle, GraphicsUnit.Pixel))
    using (Font detailFont = new Font(family, (minimal ? 13f : 12.67f) * scale, fontStyle, GraphicsUnit.Pixel))
    using (StringFormat format = new StringFormat(StringFormat.GenericTypographic)) {
      // No trimming, so the measured height covers every wrapped line.
      format.Trimming = StringTrimming.None;
      value.Heading = MeasureBlock(graphics, caption, headingFont, format, badgeSpace, width, ref y);
      if (!minimal) value.Source = MeasureBlock(graphics, source, detailFont, format, badgeSpace, width, ref y);
      value.Detail = MeasureBlock(graphics, DetailText(subtext, source, minimal), detailFont, format, badgeSpace, width, ref y);
    }
    value.Height = Math.Max(PreviewHeight, y + 6);
    return value;
  }
  /// <summary>
  /// Null or empty text yields an empty rectangle and leaves y unchanged, so no gap is left.
  /// Otherwise the height is the measured height rounded up plus 2, and the next block starts 1
  /// unit lower. Example: a measured 20.4 gives a block 23 high and advances y by 24.
  /// </summary>
  static RectangleF MeasureBlock(Graphics graphics, string value, Font font, StringFormat format, float left, float width, ref float y) {
    if (String.IsNullOrEmpty(value)) return RectangleF.Empty;
    float height = (float)Math.Ceiling(graphics.MeasureString(value, font, (int)width, format).Height) + 2;
    RectangleF bounds = new RectangleF(left, y, width, height);
    y += height + 1;
    return bounds;
  }
  /// <summary>
  /// Clears to transparent, then scales design units to the bitmap so that 380 wide by the measured
  /// height fills it exactly.
  /// </summary>
  static void PaintSurface(Bitmap bitmap, string caption, string subtext, string arrow, string source, bool minimal, int textScale, Color accent, string typeface, TextLayout measured) {
    using (Graphics graphics = Graphics.FromImage(bitmap)) {
      graphics.SmoothingMode = SmoothingMode.AntiAlias;
      graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
      graphics.Clear(Color.Transparent);
      float designHeight = measured.Height;
      graphics.ScaleTransform(bitmap.Width / (float)PreviewWidth, bitmap.Height / designHeight);
      float scale = textScale / 100f;
      // Centers the 48-unit badge and arrow vertically on cards taller than 72. Example: design
      // height 100 gives an offset of 14, placing the badge from 26 to 74.
      float arrowY = (designHeight - PreviewHeight) / 2;
      string family = TypefaceName(typeface);
      if (!minimal) {
        DrawCard(graphics, PreviewWidth, designHeight, accent);
        using (SolidBrush badge = new SolidBrush(Color.FromArgb(40, 35, 29))) graphics.FillRectangle(badge, 12, 12 + arrowY, 48, 48);
      }
      RectangleF arrowBounds = minimal ? new RectangleF(7, 9 + arrowY, 44, 49) : new RectangleF(12, 12 + arrowY, 48, 48);
      using (FontFamily symbolFamily = new FontFamily("Segoe UI Symbol"))
      using (FontFamily textFamily = new FontFamily(family == "Segoe UI" && !minimal ? "Segoe UI Semibold" : family))
      using (FontFamily exactFamily = new FontFamily(family)) {
        // The arrow is centered on a single line; only the minimal style strokes an outline around
        // glyphs.
        DrawGlyphs(graphics, arrow, symbolFamily, FontStyle.Regular, minimal ? 28f : 29.33f, arrowBounds, accent, minimal ? 4.5f : 0f, true, false);
        DrawGlyphs(graphics, caption, textFamily, minimal ? FontStyle.Bold : FontStyle.Regular, (minimal ? 18f : 17.33f) * scale, measured.Heading, White, minimal ? 4f : 0f, false, true);
        if (!minimal) DrawGlyphs(graphics, source, exactFamily, FontStyle.Regular, 12.67f * scale, measured.Source, accent, 0f, false, true);
        DrawGlyphs(graphics, DetailText(subtext, source, minimal), exactFamily, minimal ? FontStyle.Bold : FontStyle.Regular, (minimal ? 13f : 12.67f) * scale, measured.Detail, minimal ? White : Color.FromArgb(205, 200, 190), minimal ? 3.2f : 0f, false, true);
      }
    }
  }

  protected override void PaintLayer(Bitmap bitmap) {
    PaintSurface(bitmap, title, detail, direction, label, minimal, textScale, accent, typeface, GetTextLayout());
  }
}
