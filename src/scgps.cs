/*
 * Provides several overlay pieces and the helpers behind them: the previous and next step buttons
 * under a route card, a mining estimate box placed next to a scanned label, throttled interface
 * sound cues, a normalized HUD position, a draggable placement window, and a tracker that confirms
 * a mining scan label only after it is seen twice. The overlay classes share one pattern: a static
 * Place method computes screen bounds, a Present or ShowEstimate method applies those bounds, and
 * PaintLayer draws in fixed design units scaled to the bitmap. The placement window turns a
 * dragged position into a HudAnchor, and HudAnchor.Resolve turns that anchor back into a point for
 * any HUD size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Media;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Diagnostics;

/// <summary>Previous or next step button drawn below the route card.</summary>
internal sealed class FlightStepButton : LayeredHud {
    /// <summary>
    /// Full row height in design units: the 33-unit button plus a 5-unit gap above it.
    /// </summary>
    internal const int RowDesignHeight = 38;
    private const int DesignWidth = 142;
    // The clickable button is 33px; the rest of the row is a transparent gap.
    private const int DesignHeight = 33;
    /// <summary>
    /// Double-click message, handled in WndProc so that the second click of a fast pair can never
    /// start a press.
    /// </summary>
    private const int WM_LBUTTONDBLCLK = 0x0203;
    private readonly bool next;
    private readonly Func<bool> canClick;
    private readonly Action clicked;
    /// <summary>
    /// True when there is a step to move to; this picks the brighter colours and the text.
    /// </summary>
    private bool available;
    /// <summary>
    /// True when the button takes pointer input instead of passing it to the game; only SetArmed
    /// changes it.
    /// </summary>
    private bool armed;
    /// <summary>
    /// Set by a mouse-down on an armed, clickable button; a click fires only if it is still set at
    /// mouse-up.
    /// </summary>
    private bool pressed;

    internal FlightStepButton(bool next, Func<bool> canClick, Action clicked)
        : base(next ? "Next step" : "Previous step", new Size(DesignWidth, DesignHeight)) {
        this.next = next;
        this.canClick = canClick;
        this.clicked = clicked;
    }

    // Pointer input passes through to the game unless the button is armed.
    protected override bool PassPointerInput { get { return !armed; } }
    /// <summary>
    /// Scales the 38-unit row by the HUD width over FlightHud.PreviewWidth, then clamps the result
    /// between 0 and availableHeight.
    /// </summary>
    internal static int RowHeight(int hudWidth, int availableHeight) {
        return Math.Max(0, Math.Min(availableHeight, hudWidth * RowDesignHeight / FlightHud.PreviewWidth));
    }
    /// <summary>
    /// With rowHeight 38 the gap is 38*5/38 = 5 and the button is 33 high, the same as
    /// DesignHeight. The next button is aligned to the card's right edge and the previous one to
    /// its left.
    /// </summary>
    internal static Rectangle Place(Rectangle card, int rowHeight, bool next) {
        // An empty rectangle makes Present hide the button.
        if (rowHeight < 2 || card.Width < 2) return Rectangle.Empty;
        int gap = Math.Max(1, rowHeight * 5 / RowDesignHeight);
        int width = Math.Max(1, card.Width * DesignWidth / FlightHud.PreviewWidth);
        return new Rectangle(next ? card.Right - width : card.Left, card.Bottom + gap,
            width, rowHeight - gap);
    }

    /// <summary>
    /// An empty bounds value disarms and hides the button. Otherwise the bounds, availability and
    /// armed state are applied, and an already visible layer is repainted only when its size or
    /// availability changed. SetArmed repaints on its own when the armed state flips.
    /// </summary>
    internal void Present(Rectangle bounds, bool available, bool enabled) {
        if (bounds.IsEmpty) {
            SetArmed(false);
            if (Visible) Hide();
            return;
        }
        // Read before Bounds is assigned, because that assignment changes ClientSize.
        bool resized = ClientSize != bounds.Size;
        bool changed = this.available != available;
        this.available = available;
        if (Bounds != bounds) Bounds = bounds;
        // The button is armed only when it is both available and enabled by the caller.
        SetArmed(available && enabled);
        if (!Visible) Show();
        else if (resized || changed) RefreshLayer();
    }

    /// <summary>
    /// Any pending press is cleared first, even when the armed state does not change. UpdateStyles
    /// re-applies the window styles after a flip, and it is called only once a handle exists.
    /// </summary>
    internal void SetArmed(bool enabled) {
        // A press survives only while the button stays armed and under the cursor.
        if (pressed && (!enabled || !Bounds.Contains(Cursor.Position))) pressed = false;
        if (armed == enabled) return;
        armed = enabled;
        if (IsHandleCreated) UpdateStyles();
        RefreshLayer();
    }
    /// <summary>
    /// Leaving the button drops the press, so a release outside it cannot click.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) {
        pressed = false;
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// The mouse messages are consumed here and never reach the base class. canClick is checked
    /// again at hit-test, at press and at release, so a step that became unavailable between those
    /// points does nothing.
    /// </summary>
    protected override void WndProc(ref Message message) {
        // A hit-test on an armed button that can no longer be clicked returns it
        // to its click-through state.
        if (message.Msg == Native.WM_NCHITTEST && armed &&
            !canClick()) {
            SetArmed(false);
        }
        if (message.Msg == Native.WM_LBUTTONDOWN ||
            message.Msg == WM_LBUTTONDBLCLK) {
            // A double-click sets pressed to false, so only a plain button-down on an armed,
            // clickable button starts a press.
            pressed = message.Msg == Native.WM_LBUTTONDOWN && armed && canClick();
            return;
        }
        if (message.Msg == Native.WM_LBUTTONUP) {
            // A click needs all four: an earlier press, the button still armed, the cursor still
            // inside the bounds, and canClick true at release.
            bool click = pressed && armed && Bounds.Contains(Cursor.Position) &&
                         canClick();
            // The press is cleared before the callback runs, so a callback that re-presents the
            // button sees no stale press.
            pressed = false;
            if (click) clicked();
            return;
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// Draws on a fixed 142 by 33 design grid and scales it to the bitmap size.
    /// </summary>
    protected override void PaintLayer(Bitmap bitmap) {
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (FontFamily family = new FontFamily("Segoe UI")) {
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.ScaleTransform(bitmap.Width / (float)DesignWidth,
                bitmap.Height / (float)DesignHeight);
            Color idle = available ?
                (next ? Color.FromArgb(27, 55, 42) : Color.FromArgb(38, 42, 43))
                : Color.FromArgb(32, 38, 40);
            Color active = available ?
                (next ? Color.FromArgb(25, 100, 61) : Color.FromArgb(56, 61, 58))
                : Color.FromArgb(32, 38, 40);
            // An unavailable button uses the same colour for idle and active, so arming it shows
            // no change.
            Color back = !available ? idle : (armed ? active : idle);
            Color edge = next && available ? Color.FromArgb(102, 188, 140)
                : Color.FromArgb(113, 127, 120);
            using (SolidBrush fill = new SolidBrush(back))
                graphics.FillRectangle(fill, 0, 0, DesignWidth, DesignHeight);
            // DrawRectangle covers width plus one pixel, so 141 by 32 ends on the last row and
            // column of the 142 by 33 area.
            using (Pen pen = new Pen(edge)) graphics.DrawRectangle(pen, 0, 0, 141, 32);
            string text = next ? "Next step  ›" : "‹  Previous step";
            // An available button that is not armed shows the Hold F line and moves the main text
            // up to make room.
            bool hold = available && !armed;
            DrawGlyphs(graphics, text, family, FontStyle.Bold, 13f,
                new RectangleF(4f, hold ? 1f : 6f, 134f, 21f),
                available ? White : Color.Silver, 0f, true);
            if (hold) DrawGlyphs(graphics, "Hold F", family, FontStyle.Regular, 10f,
                new RectangleF(4f, 18f, 134f, 13f), White, 0f, true);
        }
    }
}

/// <summary>Surface-mining estimate placed beside a scanned target.</summary>
internal sealed class MiningHud : LayeredHud {
    private const int DesignWidth = 232;
    /// <summary>
    /// Minimal style drops the card background, reduces the padding and removes the extra 6 units
    /// of height.
    /// </summary>
    private bool minimal;
    private string title = "";
    private string detail = "";
    /// <summary>
    /// Compared with "mono" and "serif" in PaintLayer; any other value uses Segoe UI.
    /// </summary>
    private string typeface = "system";
    private int scale = 100;
    private int textScale = 100;
    private Color accent = Amber;

    internal MiningHud() : base("JumpGuide Mining Estimate", new Size(DesignWidth, 32)) { }

    /// <summary>
    /// Repaints only when a value actually changed. The window size follows these values on the
    /// next ShowEstimate call, which recomputes it.
    /// </summary>
    internal void SetAppearance(string style, int size, int textSize, string color, string font) {
        bool nextMinimal = IsMinimal(style);
        Color nextAccent = ParseAccent(color);
        if (minimal == nextMinimal && scale == size && textScale == textSize &&
                accent == nextAccent && typeface == font) {
            return;
        }
        minimal = nextMinimal;
        scale = size;
        textScale = textSize;
        accent = nextAccent;
        typeface = font;
        RefreshLayer();
    }
    private int DesignHeight { get {
        // Example: with detail text and textScale 125, the height is ceil(32*1.25) = 40, plus 6
        // for the card, which gives 46.
        int wrappedTextHeight = detail.Length == 0 ? 20 : 32;
        return (int)Math.Ceiling(wrappedTextHeight * textScale / 100.0) + (minimal ? 0 : 6);
    } }

    /// <summary>
    /// Takes the new text, works out the pixel size from the DPI and the size setting, and places
    /// the box beside anchor. If no spot fits, the box is hidden.
    /// </summary>
    internal void ShowEstimate(string caption, string subtext, Rectangle anchor,
        Rectangle area, uint dpi, Rectangle obstruction) {
        bool changed = title != caption || detail != subtext;
        title = caption;
        detail = subtext;
        // A DPI of 0 is treated as 96. At 144 DPI and scale 100 the factor is 1.5, so the width is
        // round(232*1.5) = 348.
        double dpiScale = (dpi == 0 ? 96u : dpi) / 96.0;
        double visualScale = dpiScale * scale / 100.0;
        Size hudSize = new Size(
            Math.Max(1, (int)Math.Round(DesignWidth * visualScale)),
            Math.Max(1, (int)Math.Round(DesignHeight * visualScale)));
        // The 38-pixel gap follows the DPI only and not the size setting; at 144 DPI it is
        // round(57.0) = 57.
        Rectangle placement = Place(anchor, area, hudSize,
            Math.Max(1, (int)Math.Round(38.0 * dpiScale)), obstruction);
        if (placement.IsEmpty) {
            if (Visible) Hide();
            return;
        }
        // Repaints only when the text or size changed. A newly shown window is not repainted here.
        bool resized = ClientSize != placement.Size;
        if (Bounds != placement) Bounds = placement;
        if (!Visible) Show();
        else if (changed || resized) RefreshLayer();
    }
    /// <summary>
    /// Centres the box under the anchor, clamped inside area, and tries above if that spot fails.
    /// Example: anchor left 100 and width 50 with a box width of 232 gives 100 + (50-232)/2 = 9,
    /// which stays at 9 inside a 0..1920 area.
    /// </summary>
    internal static Rectangle Place(Rectangle anchor, Rectangle area, Size estimate,
        int gap, Rectangle obstruction) {
        // The anchor must lie entirely inside area, and a box taller than area can never fit.
        if (anchor.Width <= 0 || anchor.Height <= 0 || !area.Contains(anchor) ||
            estimate.Width <= 0 || estimate.Height <= 0 ||
            estimate.Height > area.Height) {
            return Rectangle.Empty;
        }
        // A box wider than area is narrowed to the area width.
        int width = Math.Min(estimate.Width, area.Width);
        int left = Math.Max(area.Left, Math.Min(
            area.Right - width, anchor.Left + (anchor.Width - width) / 2));
        Rectangle below = new Rectangle(left, anchor.Bottom + gap, width, estimate.Height);
        // The spot below must fit in area and must not touch the obstruction rectangle.
        if (area.Contains(below) && !below.IntersectsWith(obstruction)) return below;
        Rectangle above = below;
        above.Y = anchor.Top - gap - estimate.Height;
        // No corner fallback: the estimate must not draw over the obstruction.
        return area.Contains(above) && !above.IntersectsWith(obstruction)
            ? above : Rectangle.Empty;
    }
    /// <summary>
    /// Uses the same design-unit scaling as DesignHeight. The title and detail sizes grow with
    /// textScale, and the card is drawn only in the full style.
    /// </summary>
    protected override void PaintLayer(Bitmap bitmap) {
        using (Graphics graphics = Graphics.FromImage(bitmap))
        using (FontFamily family = new FontFamily(
            typeface == "mono" ? "Consolas" : typeface == "serif" ? "Georgia" : "Segoe UI")) {
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.ScaleTransform(bitmap.Width / (float)DesignWidth,
                bitmap.Height / (float)DesignHeight);
            if (!minimal) DrawCard(graphics, DesignWidth, DesignHeight, accent);
            float textEm = textScale / 100f;
            float leftPadding = minimal ? 4f : 8f, topPadding = minimal ? 0f : 3f;
            DrawGlyphs(graphics, title, family, FontStyle.Bold, 14f * textEm,
                new RectangleF(leftPadding, topPadding + 2f * textEm,
                DesignWidth - 2f * leftPadding, 15f * textEm), accent, 3.2f, true);
            DrawGlyphs(graphics, detail, family, FontStyle.Bold, 11f * textEm,
                new RectangleF(leftPadding, topPadding + 17f * textEm,
                DesignWidth - 2f * leftPadding, 13f * textEm), White, 2.8f, true);
        }
    }
}

/// <summary>
/// Plays short WAV cues grouped into console, tab, action and watch categories. A cue plays only
/// after Configure and only while its category is on. Players are created on first use and kept per
/// cue name.
/// </summary>
internal sealed class UiSounds : IDisposable {
    private readonly string directory;
    private readonly Dictionary<string, SoundPlayer> players = new Dictionary<string, SoundPlayer>();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Nothing plays until Configure runs, because configured starts false.
    /// </summary>
    private bool configured, enabled = true, console = true, tabs = true, actions = true, watch;
    /// <summary>
    /// The earliest Stopwatch time, in milliseconds, at which the next cue may start; each
    /// successful play pushes it 120 ms ahead.
    /// </summary>
    private long nextCueAt;
    private string currentCue;
    internal UiSounds(string directory) { this.directory = directory; }
    /// <summary>
    /// If the cue currently playing belongs to a category that is now off, or sound is off
    /// entirely, it is stopped at once.
    /// </summary>
    internal void Configure(bool enabled, bool console, bool tabs, bool actions, bool watch) {
        configured = true;
        this.enabled = enabled; this.console = console; this.tabs = tabs; this.actions = actions;
        this.watch = watch;
        if (currentCue != null && !CanPlay(currentCue)) Stop();
    }
    /// <summary>
    /// Unknown cue names never play.
    /// </summary>
    private bool CanPlay(string cue) {
        if (!configured || !enabled) return false;
        switch (cue) {
            case "console-open": case "console-close": return console;
            case "tab": return tabs;
            case "accept": case "dismiss": return actions;
            case "watch": return watch;
            default: return false;
        }
    }
    internal void Play(string cue) {
        // Cues asked for within 120 ms of the last successful one are dropped, not queued.
        if (!CanPlay(cue) || clock.ElapsedMilliseconds < nextCueAt) return;
        SoundPlayer candidate = null;
        // Sounds are loaded on first use.
        try {
            if (!players.TryGetValue(cue, out candidate)) {
                string path = Path.Combine(directory, cue + ".wav");
                // A missing file is not cached, so it is checked again on the next request.
                if (!File.Exists(path)) return;
                candidate = new SoundPlayer(path);
                // Loads the file right away, so read errors are caught here instead of during
                // playback.
                candidate.Load();
                players.Add(cue, candidate);
            }
            candidate.Play();
            // Remembered so Configure and Dispose can stop it; a cue that throws does not move
            // nextCueAt.
            currentCue = cue;
            nextCueAt = clock.ElapsedMilliseconds + 120;
        } catch (Exception ex) when (ex is IOException || ex is TimeoutException ||
            ex is InvalidOperationException || ex is UnauthorizedAccessException ||
            ex is System.ComponentModel.Win32Exception) {
            // Missing, locked, or unavailable audio is ignored; the cue is
            // dropped from the cache and loaded again next time.
            if (currentCue == cue) currentCue = null;
            // Removes the cue even if its player was cached earlier, so the next request builds a
            // fresh player.
            players.Remove(cue);
            // Disposes the player whether it was just made or taken from the cache.
            if (candidate != null) candidate.Dispose();
        }
    }
    /// <summary>
    /// Stops only the player of the last cue started.
    /// </summary>
    private void Stop() {
        SoundPlayer active;
        if (currentCue != null && players.TryGetValue(currentCue, out active)) active.Stop();
        currentCue = null;
    }
    /// <summary>
    /// Clearing configured makes any later Play call do nothing.
    /// </summary>
    public void Dispose() {
        Stop();
        configured = false;
        foreach (SoundPlayer player in players.Values) player.Dispose();
        players.Clear();
    }
}

/// <summary>Normalized overlay position: fractions of the distance the HUD can
/// travel within the screen area, rounded only when resolved for a particular HUD.</summary>
internal struct HudAnchor {
    internal readonly double X, Y;
    internal HudAnchor(double x, double y) {
        // Values outside 0..1 are clamped, so every stored anchor lies within the travel range.
        X = Math.Max(0.0, Math.Min(1.0, x));
        Y = Math.Max(0.0, Math.Min(1.0, y));
    }
    /// <summary>
    /// Clamps the top-left corner so the HUD stays inside area. A HUD larger than area has zero
    /// travel and is pinned to the area's left or top.
    /// </summary>
    internal static Point Clamp(Rectangle area, Size hudSize, Point location) {
        return new Point(Math.Max(area.Left, Math.Min(
                    area.Left + Travel(area.Width, hudSize.Width), location.X)),
                Math.Max(area.Top, Math.Min(
                    area.Top + Travel(area.Height, hudSize.Height), location.Y)));
    }
    /// <summary>
    /// Inverse of the custom branch of Resolve. Example: a 1920-wide area and a 320-wide HUD give
    /// 1600 travel, so x = area.Left + 400 maps to 0.25. Zero travel maps to 0.
    /// </summary>
    internal static HudAnchor FromLocation(Rectangle area, Size hudSize, Point location) {
        Point clamped = Clamp(area, hudSize, location);
        int xTravel = Travel(area.Width, hudSize.Width);
        int yTravel = Travel(area.Height, hudSize.Height);
        return new HudAnchor(xTravel == 0 ? 0.0 : (double)(clamped.X - area.Left) / xTravel,
            yTravel == 0 ? 0.0 : (double)(clamped.Y - area.Top) / yTravel);
    }
    /// <summary>
    /// A custom anchor takes priority and is rounded against the current travel, so it works for
    /// any HUD size. Otherwise a named corner with a 22-pixel margin is used, capped at half the
    /// travel. Any corner string that names neither a left nor a bottom corner resolves to
    /// top-right.
    /// </summary>
    internal static Point Resolve(Rectangle area, Size hudSize, string corner, HudAnchor? custom) {
        int xTravel = Travel(area.Width, hudSize.Width);
        int yTravel = Travel(area.Height, hudSize.Height);
        if (custom.HasValue) {
            HudAnchor value = custom.Value;
            return new Point(area.Left + (int)Math.Round(xTravel * value.X),
                area.Top + (int)Math.Round(yTravel * value.Y));
        }
        int margin = Math.Min(22, xTravel / 2);
        int topMargin = Math.Min(22, yTravel / 2);
        bool leftCorner = corner == "top-left" || corner == "bottom-left";
        bool bottomCorner = corner == "bottom-left" || corner == "bottom-right";
        // Example: with 1600 horizontal travel, the right corners sit at area.Left + 1578.
        return new Point(area.Left + (leftCorner ? margin : xTravel - margin),
            area.Top + (bottomCorner ? yTravel - topMargin : topMargin));
    }
    /// <summary>
    /// The distance the HUD can move along one axis, never negative.
    /// </summary>
    private static int Travel(int extent, int elementSize) { return Math.Max(0, extent - elementSize); }
}

/// <summary>Draggable window for positioning a preview of the HUD.</summary>
internal sealed class HudPlacementWindow : Form {
    private const int FooterHeight = 38;
    private readonly Rectangle area;
    private readonly Bitmap image;
    private readonly Size hudSize;
    private readonly PictureBox preview;
    private readonly Panel actions;
    /// <summary>
    /// Screen position of the HUD preview's top-left corner; it is kept clamped to area.
    /// </summary>
    private Point previewLocation;
    /// <summary>
    /// Cursor offset from previewLocation at drag start, so the preview does not jump under the
    /// cursor.
    /// </summary>
    private Point dragOffset;
    private bool dragging;
    /// <summary>
    /// The window owns image and disposes it, and it does not scale with the system font. Its
    /// client area is the image plus one footer row, with the footer placed by MovePreview.
    /// </summary>
    internal HudPlacementWindow(Rectangle area, Point initial, Bitmap image) {
        this.area = area; this.image = image; this.hudSize = image.Size;
        Text = "Move JumpGuide Game Overlay HUD";
        TopMost = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(image.Width, image.Height + FooterHeight);
        BackColor = Color.FromArgb(31, 39, 43);
        preview = new PictureBox {
            Size = image.Size, Image = image, SizeMode = PictureBoxSizeMode.Normal,
            Cursor = Cursors.SizeAll, BackColor = Color.FromArgb(42, 52, 56),
            AccessibleName = "Drag the HUD preview, or use arrow keys to move it"
        };
        preview.MouseDown += StartDrag;
        preview.MouseMove += MoveDrag;
        preview.MouseUp += EndDrag;
        // Losing mouse capture in any way ends the drag.
        preview.MouseCaptureChanged += delegate { if (!preview.Capture) dragging = false; };
        Controls.Add(preview);
        actions = new Panel {
            Size = new Size(image.Width, FooterHeight),
            BackColor = Color.FromArgb(23, 30, 34)
        };
        // The hint width leaves room for the two 78-pixel buttons, placed at width-166 and
        // width-86.
        Label hint = new Label {
            Text = image.Width < 280 ? "Drag to move" : "Drag HUD to move",
            ForeColor = Color.FromArgb(239, 230, 215), AutoEllipsis = true,
            TextAlign = ContentAlignment.MiddleLeft,
            Location = new Point(11, 0), Size = new Size(Math.Max(0, image.Width - 181), FooterHeight)
        };
        Button cancel = MakeButton("Cancel", image.Width - 166, false);
        Button save = MakeButton("Save position", image.Width - 86, true);
        cancel.Click += delegate { Cancel(); };
        save.Click += delegate { Save(); };
        actions.Controls.Add(hint); actions.Controls.Add(cancel); actions.Controls.Add(save);
        Controls.Add(actions);
        // Enter saves the position.
        AcceptButton = save;
        // Places the window right away from the initial point, clamped.
        MovePreview(initial);
    }
    /// <summary>
    /// Saved and Cancelled stay false if the window is closed another way.
    /// </summary>
    internal bool Saved { get; private set; }
    internal bool Cancelled { get; private set; }
    /// <summary>
    /// Computed from the last clamped preview position.
    /// </summary>
    internal HudAnchor SavedAnchor { get { return HudAnchor.FromLocation(area, hudSize, previewLocation); } }
    private static Button MakeButton(string label, int x, bool save) {
        Button button = new Button {
            Text = label, Location = new Point(x, 6), Size = new Size(78, 26),
            FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false,
            ForeColor = Color.WhiteSmoke,
            BackColor = save ? Color.FromArgb(24, 80, 52) : Color.FromArgb(95, 43, 53)
        };
        button.FlatAppearance.BorderColor = save ? Color.FromArgb(76, 158, 111)
            : Color.FromArgb(171, 90, 103);
        button.FlatAppearance.MouseOverBackColor = save ? Color.FromArgb(35, 101, 68)
            : Color.FromArgb(117, 52, 65);
        button.FlatAppearance.MouseDownBackColor = save ? Color.FromArgb(20, 66, 45)
            : Color.FromArgb(77, 34, 43);
        return button;
    }
    private void Save() { Saved = true; Close(); }
    private void Cancel() { Cancelled = true; Close(); }
    /// <summary>
    /// The footer goes below the preview unless that would pass area.Bottom, and then it goes
    /// above. The window is shifted up by the footer height so the preview stays at
    /// previewLocation. Example: bottom 1080, image height 100 and Y 960 give 1098 &gt; 1080, so
    /// the window top is 922.
    /// </summary>
    private void MovePreview(Point location) {
        previewLocation = HudAnchor.Clamp(area, hudSize, location);
        bool below = previewLocation.Y + image.Height + FooterHeight > area.Bottom;
        preview.Top = below ? FooterHeight : 0; actions.Top = below ? 0 : image.Height;
        Location = new Point(previewLocation.X, previewLocation.Y - preview.Top);
    }
    /// <summary>
    /// Uses the screen cursor position instead of e.Location because the window itself moves during
    /// the drag.
    /// </summary>
    private void StartDrag(object sender, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        dragging = true;
        Point cursor = MousePosition;
        dragOffset = new Point(cursor.X - previewLocation.X, cursor.Y - previewLocation.Y);
        preview.Capture = true;
    }
    private void MoveDrag(object sender, MouseEventArgs e) {
        if (!dragging) return;
        Point cursor = MousePosition;
        MovePreview(new Point(cursor.X - dragOffset.X, cursor.Y - dragOffset.Y));
    }
    private void EndDrag(object sender, MouseEventArgs e) {
        // Applies the final cursor position before ending the drag.
        if (e.Button != MouseButtons.Left || !dragging) return;
        MoveDrag(sender, e); dragging = false; preview.Capture = false;
    }
    /// <summary>
    /// Arrow keys move the preview 1 pixel, or 10 pixels with Shift, and always through
    /// MovePreview's clamping. Escape cancels.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message message, Keys keyData) {
        const int step = 1, fastStep = 10;
        int delta = (keyData & Keys.Shift) == Keys.Shift ? fastStep : step;
        switch (keyData & Keys.KeyCode) {
            case Keys.Left: MovePreview(new Point(previewLocation.X - delta, previewLocation.Y)); return true;
            case Keys.Right: MovePreview(new Point(previewLocation.X + delta, previewLocation.Y)); return true;
            case Keys.Up: MovePreview(new Point(previewLocation.X, previewLocation.Y - delta)); return true;
            case Keys.Down: MovePreview(new Point(previewLocation.X, previewLocation.Y + delta)); return true;
            case Keys.Escape: Cancel(); return true;
            default: return base.ProcessCmdKey(ref message, keyData);
        }
    }
    protected override void Dispose(bool disposing) {
        // The picture box lets go of the bitmap before the bitmap is disposed.
        if (disposing) { preview.Image = null; image.Dispose(); }
        base.Dispose(disposing);
    }
}

// A recognised mining-scan label and its on-screen bounds.
internal struct MiningScanMatch {
    internal readonly int Signature;
    internal readonly Rectangle Bounds;
    internal MiningScanMatch(int signature, Rectangle bounds) {
        Signature = signature; Bounds = bounds;
    }
    /// <summary>
    /// The default value, with signature 0, is invalid; pending and Current use it to mean none.
    /// </summary>
    internal bool IsValid { get { return Signature > 0 && Bounds.Width > 0 && Bounds.Height > 0; } }
    // Two matches are the same target when their signatures agree and their
    // centres lie within a tolerance based on the label height.
    internal bool SameTarget(MiningScanMatch previous) {
        // Example: label heights of 20 and 24 allow both centres to differ by up to 24 pixels on
        // each axis. Centres use integer halving.
        int tolerance = Math.Max(6, Math.Max(Bounds.Height, previous.Bounds.Height));
        return IsValid && previous.IsValid && Signature == previous.Signature &&
            Math.Abs((Bounds.Left + Bounds.Width / 2) -
                (previous.Bounds.Left + previous.Bounds.Width / 2)) <= tolerance &&
            Math.Abs((Bounds.Top + Bounds.Height / 2) -
                (previous.Bounds.Top + previous.Bounds.Height / 2)) <= tolerance;
    }
}

/// <summary>
/// Confirms a mining label only after two matching sightings within 2.8 seconds, then keeps it
/// fresh while further sightings arrive. Observe must be called with the current time for each scan
/// result, and IsFresh uses the same clock.
/// </summary>
internal sealed class MiningScanTracker {
    private static readonly TimeSpan ReadWindow = TimeSpan.FromSeconds(2.8);
    private MiningScanMatch pending;
    private DateTime pendingAt;
    private DateTime confirmedAt;

    internal MiningScanMatch Current { get; private set; }
    /// <summary>
    /// The current target stays fresh for 2.8 seconds after its last confirming or refreshing
    /// sighting.
    /// </summary>
    internal bool IsFresh(DateTime now) {
        return Current.IsValid && now - confirmedAt < ReadWindow;
    }
    /// <summary>Returns true only when a pending match is confirmed by a second
    /// sighting within the read window. Sightings of the fresh current target
    /// only refresh it.</summary>
    internal bool Observe(MiningScanMatch next, DateTime now) {
        if (!next.IsValid) return false;
        if (IsFresh(now) && next.SameTarget(Current)) {
            Rectangle previousBounds = Current.Bounds, observedBounds = next.Bounds;
            // The bounds are replaced only when the target moved noticeably.
            int threshold = Math.Max(2, Math.Min(previousBounds.Height, observedBounds.Height) / 3);
            int previousCenter = previousBounds.Left + previousBounds.Width / 2;
            int observedCenter = observedBounds.Left + observedBounds.Width / 2;
            if (Math.Abs(observedCenter - previousCenter) > threshold ||
                    Math.Abs(observedBounds.Top - previousBounds.Top) > threshold ||
                    Math.Abs(observedBounds.Bottom - previousBounds.Bottom) > threshold) {
                Current = next;
            }
            // A refresh resets the freshness clock and drops any half-confirmed candidate.
            confirmedAt = now; pending = default(MiningScanMatch);
            return false;
        }
        // A different target, a stale candidate, or no candidate at all makes this sighting the
        // new candidate and restarts its timer. An invalid default pending never matches.
        if (!next.SameTarget(pending) || now - pendingAt >= ReadWindow) {
            pending = next; pendingAt = now;
            return false;
        }
        // The second matching sighting inside the window confirms the target and reports it as
        // new.
        Current = next; confirmedAt = now; pending = default(MiningScanMatch);
        return true;
    }
    /// <summary>
    /// Returns whether a target was active. Keeping pending lets a later sighting still confirm a
    /// candidate; confirmedAt is left as is, but IsFresh fails because Current is now invalid.
    /// </summary>
    internal bool Clear(bool forgetPending) {
        bool wasActive = Current.IsValid;
        Current = default(MiningScanMatch);
        if (forgetPending) pending = default(MiningScanMatch);
        return wasActive;
    }
}

/// <summary>One stable OCR word and its client-pixel bounding box.</summary>
internal struct ScanTextWord {
    internal readonly string Text;
    internal readonly RectangleF Bounds;
    internal ScanTextWord(string text, RectangleF bounds) { Text = text; Bounds = bounds; }
}
