using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

internal sealed class Tablet : Form
{
    /// <summary>
    /// The only page the WebView may show; IsConsoleDocument compares scheme, host, default port,
    /// empty user info and path against this Uri.
    /// </summary>
    private static readonly Uri ConsoleDocument = new Uri("https://scgps.local/app/index.html");
    /// <summary>
    /// Sent to the page as three components and passed to both the release check and the catalog
    /// service.
    /// </summary>
    private static readonly Version RunningVersion = typeof(Tablet).Assembly.GetName().Version;
    /// <summary>
    /// Virtual host name that NavigateGlass maps to catalogs.WebRoot; it must match the host of
    /// ConsoleDocument or navigation is cancelled.
    /// </summary>
    private const string AppHost = "scgps.local";
    /// <summary>
    /// Opacity used only while the console is shown over a game window; otherwise OpenTablet and
    /// HideTablet use 1.
    /// </summary>
    private const double GameConsoleOpacity = 0.86;
    /// <summary>
    /// Tilt in degrees, focal length as a multiple of client height, and overall scale;
    /// FitConsoleRegion uses all three and ReportConsolePresentation sends them so the page can
    /// draw to the same shape.
    /// </summary>
    private const double GameConsoleTilt = 14;
    private const double GameConsolePerspective = 1.55;
    private const double GameConsoleScale = 0.92;
    private const int HotkeyMessage = 0x0312;
    private const int ClipboardUpdateMessage = 0x031D;
    /// <summary>
    /// Passed as the flags of SetWinEventHook, so the callback runs in this process through its
    /// message loop rather than being injected into other processes.
    /// </summary>
    private const uint WinEventOutOfContext = 0u;
    private readonly string appFolder;
    private readonly JavaScriptSerializer json;
    private readonly WebView2 web;
    private readonly FlightHud hud;
    private readonly FlightStepButton previousHudStep;
    private readonly FlightStepButton nextHudStep;
    private readonly MiningHud miningHud;
    private readonly UiSounds uiSounds;
    private readonly Timer timer;
    private readonly Timer shortcutTimer;
    private readonly Timer hudStepTimer;
    private readonly HotkeySettings shortcuts;
    /// <summary>
    /// Held in a field so the delegate stays reachable while the native hook refers to it; it is
    /// cleared only after unhooking.
    /// </summary>
    private Native.WinEventCallback foregroundChanged;
    private IntPtr foregroundHook;
    /// <summary>
    /// Rebuilt by RecoverCatalogStartup because its folder is derived from catalogs.WebRoot, which
    /// can change after recovery.
    /// </summary>
    private MissionLocalization missionLabels;
    private readonly CatalogUpdates catalogs;
    private readonly string profile;
    private readonly Timer catalogStartupTimer;
    /// <summary>
    /// Guards InitializeTablet, which can be reached both from the Shown event and from
    /// StartInBackground.
    /// </summary>
    private bool initialized;
    private bool readingMissionLabels;
    private bool automaticCatalogs;
    private bool checkingCatalogs;
    /// <summary>
    /// Sticky across overlapping requests: CheckCatalogs ORs new manual requests in, and
    /// FinishCatalogCheck is the only place that clears it.
    /// </summary>
    private bool manualCatalogCheck;
    private bool downloadingCatalogs;
    /// <summary>
    /// Set when a download is asked for while a check-only pass is running; FinishCatalogCheck then
    /// starts the download.
    /// </summary>
    private bool queuedCatalogDownload;
    private bool catalogReady;
    private bool startupChecked;
    /// <summary>
    /// Last progress item of the running check, re-sent when a manual request arrives mid-transfer.
    /// </summary>
    private CatalogTransferProgress currentCatalogProgress;
    /// <summary>
    /// Incremented for each new check so Progress callbacks from an earlier check are ignored.
    /// </summary>
    private int catalogProgressGeneration;
    /// <summary>
    /// Cancelled in OnFormClosed; linked into the startup catalog limit and passed to the release
    /// and catalog checks.
    /// </summary>
    private readonly CancellationTokenSource shutdownTransfers;
    private readonly bool startDemo;
    private readonly WindowsStartup startup;
    private DateTime lastCatalogCheck;
    /// <summary>
    /// Set eight hours after each catalog check starts; TrackGame triggers the automatic check once
    /// it passes.
    /// </summary>
    private DateTime nextCatalogCheck;
    private readonly NotifyIcon trayIcon;
    private readonly ContextMenuStrip trayMenu;
    internal bool RestartRequested { get; private set; }
    /// <summary>
    /// True only after the page posts "ready"; cleared when a navigation starts or posting fails,
    /// and Send is a no-op while false.
    /// </summary>
    private bool ready;
    private bool hudEnabled;
    private bool captureEnabled;
    private bool demo;
    private string hudPosition;
    private string hudStyle;
    private bool canPreviousHudStep;
    private bool canNextHudStep;
    /// <summary>
    /// Token from the page identifying the current route step; a new value disarms both step
    /// buttons and clears submittedHudStepToken.
    /// </summary>
    private string hudStepToken;
    /// <summary>
    /// Token already submitted by a step click; clicks stay blocked until the page sends a
    /// different token.
    /// </summary>
    private string submittedHudStepToken;
    /// <summary>
    /// Cooldown end set 350 ms after each step click.
    /// </summary>
    private DateTime nextHudStepClick;
    /// <summary>
    /// Console size as a percentage of the design size, clamped to 60–160 by the preferences
    /// message.
    /// </summary>
    private int glassWidth;
    private int glassHeight;
    /// <summary>
    /// Normalized anchor with both axes in 0..1; when null HudAnchor.Resolve falls back to
    /// hudPosition.
    /// </summary>
    private HudAnchor? hudPlacement;
    private HudPlacementWindow placementWindow;
    private bool shuttingDown;
    /// <summary>
    /// Foreground window of the game on the latest tick, or zero; lastGame keeps the last non-zero
    /// value.
    /// </summary>
    private IntPtr visibleGame;
    private IntPtr lastGame;
    /// <summary>
    /// Game window the console is currently shown over; zero when the console is a plain window.
    /// Opacity, region, placement and activation all branch on it.
    /// </summary>
    private IntPtr consoleGame;
    /// <summary>
    /// Moment both the console and its game lost focus; TrackGame hides the console once 450 ms
    /// have passed.
    /// </summary>
    private DateTime? consoleBlurredAt;
    private readonly PositionClipboard positionClipboard;
    /// <summary>
    /// Process id of the detected game, or 0 when none was found on the last probe.
    /// </summary>
    private int gamePid;
    private readonly TelemetrySidecar telemetry;
    /// <summary>
    /// Next game-process probe time (every 3 s) and next allowed scan time (850 ms after a scan
    /// starts).
    /// </summary>
    private DateTime nextProbe;
    private DateTime nextScan;
    private ScanReader scanReader;
    private bool scanEnabled;
    /// <summary>
    /// Set when a scan throws a non-Win32 error; only a change of scan settings in preferences
    /// clears it.
    /// </summary>
    private bool scanUnavailable;
    private bool scanPending;
    private readonly MiningScanTracker scanTracker;
    private string scanSide;
    private string scanTitle;
    private string scanDetail;
    /// <summary>
    /// Bumped whenever the scan context changes or a new scan result is sent; mining messages from
    /// the page must echo the current value to be accepted.
    /// </summary>
    private int scanGeneration;
    /// <summary>
    /// Window, client rectangle and visible rectangle the current scan belongs to; any change
    /// resets the scan context.
    /// </summary>
    private IntPtr scanWindow;
    private Rectangle scanClient;
    private Rectangle scanVisibleBounds;
    private bool autoUpdates;
    private bool checkingUpdates;
    private bool manualUpdateCheck;
    private DateTime nextUpdateCheck;
    /// <summary>
    /// Automatic release result held until the console is in the foreground, then reported once.
    /// </summary>
    private ReleaseCheck pendingRelease;

    internal Tablet(bool startDemo, WindowsStartup startup)
    {
        this.startDemo = startDemo;
        this.startup = startup;
        appFolder = AppDomain.CurrentDomain.BaseDirectory;
        json = new JavaScriptSerializer();
        web = new WebView2 { Dock = DockStyle.Fill };
        hud = new FlightHud();
        miningHud = new MiningHud();
        // Sounds load from the sounds folder next to the executable.
        uiSounds = new UiSounds(Path.Combine(appFolder, "sounds"));
        // Step buttons get callbacks instead of state, so each click re-checks CanClickHudStep at
        // the moment it happens.
        previousHudStep = new FlightStepButton(
            false,
            () => CanClickHudStep(false),
            () => ClickHudStep(false));
        nextHudStep = new FlightStepButton(
            true,
            () => CanClickHudStep(true),
            () => ClickHudStep(true));
        // Drives TrackGame; it starts only after the WebView has initialised and navigated.
        timer = new Timer { Interval = 250 };
        // Both 20 ms timers are enabled only when needed: shortcutTimer while shortcuts has
        // foreground keys, hudStepTimer while a step button is visible.
        shortcutTimer = new Timer { Interval = 20 };
        hudStepTimer = new Timer { Interval = 20 };
        shortcuts = new HotkeySettings(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SCGPS",
            "hotkeys.json"));
        profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SCGPS");
        catalogs = new CatalogUpdates(appFolder, profile, RunningVersion);
        // Started after navigation only for a testing catalog; if the page has not reported ready
        // within 15 s, its tick runs RecoverCatalogStartup.
        catalogStartupTimer = new Timer { Interval = 15000 };
        // Telemetry callbacks are marshalled onto the UI thread through DispatchUi and can post to
        // the page through Send.
        telemetry = new TelemetrySidecar(appFolder, ui => DispatchUi(ui), Send);
        shutdownTransfers = new CancellationTokenSource();
        // Localization data lives in the parent folder of the catalog web root, alongside the user
        // profile folder.
        missionLabels = new MissionLocalization(
            Path.GetDirectoryName(catalogs.WebRoot), profile, StockLocalization.Read);
        trayMenu = new ContextMenuStrip();
        hudEnabled = true;
        captureEnabled = true;
        hudPosition = "top-right";
        hudStyle = "card";
        hudStepToken = "";
        submittedHudStepToken = "";
        // 100 percent means the design size of 1260 by 780 scaled by the screen factor in
        // FitTabletBounds.
        glassWidth = 100;
        glassHeight = 100;
        positionClipboard = new PositionClipboard();
        nextProbe = DateTime.MinValue;
        nextScan = DateTime.MinValue;
        scanTracker = new MiningScanTracker();
        scanSide = "center";
        scanTitle = "";
        scanDetail = "";
        Text = Program.ProductName;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        trayMenu.Items.Add("Open Console", null, (object sender, EventArgs e) => OpenTablet());
        trayMenu.Items.Add("Exit JumpGuide", null, (object sender, EventArgs e) => Close());
        trayIcon = new NotifyIcon
        {
            Text = Program.ProductName,
            Icon = Icon,
            ContextMenuStrip = trayMenu,
            Visible = true,
        };
        trayIcon.DoubleClick += (object sender, EventArgs e) => OpenTablet();
        BackColor = Color.FromArgb(15, 20, 22);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        TopMost = true;
        Controls.Add(web);
        // Initial bounds come from the screen under the cursor; OpenTablet refits them each time
        // the console opens.
        FitTablet(Screen.FromPoint(Cursor.Position));
        // The clip region depends on client size, so every resize rebuilds it.
        ClientSizeChanged += (object sender, EventArgs e) => FitConsoleRegion();
        // Shown starts WebView setup for a normal launch; StartInBackground calls the same handler
        // without showing the form.
        Shown += InitializeTablet;
        timer.Tick += TrackGame;
        hudStepTimer.Tick += (object sender, EventArgs e) => RefreshHudStepInput();
        // While the console or game is foreground, foreground-only keys are polled; otherwise the
        // scope is refreshed, which re-evaluates whether this timer should keep running.
        shortcutTimer.Tick += (object sender, EventArgs e) =>
        {
            IntPtr shortcutForeground = Native.GetForegroundWindow();
            if (IsShortcutForeground(shortcutForeground))
            {
                shortcuts.PollForegroundKeys(ApplyHotkey);
            }
            else
            {
                RefreshShortcutScope(shortcutForeground);
            }
        };
        catalogStartupTimer.Tick += (object sender, EventArgs e) => RecoverCatalogStartup();
    }

    /// <summary>
    /// Creating the handle without showing the form runs OnHandleCreated, so hotkeys, the
    /// foreground hook and the clipboard listener are live and the page loads while hidden.
    /// </summary>
    internal void StartInBackground()
    {
        CreateHandle();
        InitializeTablet(this, EventArgs.Empty);
    }

    /// <summary>
    /// While shown over the game, Show does not take focus; OpenTablet raises the window itself and
    /// then calls Activate.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return consoleGame != IntPtr.Zero; } }

    /// <summary>
    /// When the console over the game is activated, the cursor clip is released and keyboard focus
    /// moves into the web view so the page receives input.
    /// </summary>
    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        if (consoleGame != IntPtr.Zero && IsConsoleForeground(Native.GetForegroundWindow()))
        {
            Native.ReleaseCursorClip();
            if (!web.ContainsFocus) { web.Focus(); }
        }
    }

    /// <summary>
    /// Clips the window to a trapezoid that looks tilted back. For a 1000×800 client: focal 1240,
    /// perspective height ≈89, top scale ≈0.858, bottom scale ≈0.991, giving insets of ≈71 px at
    /// the top and ≈4 px at the bottom, with top y ≈67 and bottom y ≈785.
    /// </summary>
    private void FitConsoleRegion()
    {
        Region previous = Region;
        // Outside the game the full rectangle is used, so any clip is removed.
        if (consoleGame == IntPtr.Zero)
        {
            if (previous != null) { Region = null; }
            return;
        }
        // A zero-sized client would produce a degenerate polygon, so the previous region is left
        // in place.
        if (ClientSize.Width <= 0 || ClientSize.Height <= 0) { return; }
        double tiltRadians = Math.PI * GameConsoleTilt / 180;
        double centerX = ClientSize.Width / 2.0;
        double centerY = ClientSize.Height / 2.0;
        double focalLength = GameConsolePerspective * ClientSize.Height;
        double perspectiveHeight = GameConsoleScale * centerY * Math.Sin(tiltRadians);
        double topScale = GameConsoleScale * focalLength / (focalLength + perspectiveHeight);
        double bottomScale = GameConsoleScale * focalLength / (focalLength - perspectiveHeight);
        float topInset = (float)(centerX * (1 - topScale));
        float bottomInset = (float)(centerX * (1 - bottomScale));
        float topY = (float)(centerY * (1 - Math.Cos(tiltRadians) * topScale));
        float bottomY = (float)(centerY * (1 + Math.Cos(tiltRadians) * bottomScale));
        using (GraphicsPath path = new GraphicsPath())
        {
            path.AddPolygon(new[]
            {
                new PointF(topInset, topY),
                new PointF(ClientSize.Width - topInset, topY),
                new PointF(ClientSize.Width - bottomInset, bottomY),
                new PointF(bottomInset, bottomY),
            });
            Region = new Region(path);
        }
        // The replaced region is disposed only after the new one is assigned, and never when the
        // same object is still in use.
        if (previous != null && !ReferenceEquals(previous, Region)) { previous.Dispose(); }
    }

    private void ReportConsolePresentation()
    {
        // Lets the page mirror the native shape and opacity by sending visibility, in-game state
        // and the three geometry constants.
        Send(new
        {
            type = "console-presentation",
            visible = Visible,
            inGame = consoleGame != IntPtr.Zero,
            tilt = GameConsoleTilt,
            perspective = GameConsolePerspective,
            scale = GameConsoleScale,
        });
    }

    /// <summary>
    /// Over the game, the console fits inside the part of the game's client area that lies on this
    /// screen; otherwise it uses the screen's working area.
    /// </summary>
    private void FitTablet(Screen screen)
    {
        Rectangle work = screen.WorkingArea;
        Rectangle client;
        if (consoleGame != IntPtr.Zero && Native.TryGetWindowClientBounds(consoleGame, out client))
        {
            Rectangle visible = Rectangle.Intersect(client, screen.Bounds);
            if (!visible.IsEmpty) { work = visible; }
        }
        Bounds = FitTabletBounds(work, glassWidth, glassHeight, consoleGame != IntPtr.Zero);
    }

    /// <summary>
    /// Sizes and places the console. On a 1920×1040 area at 100 percent: fit is 1, size is
    /// 1260×780, x is 330 and y is 130. On a 3840×2080 area fit is 2. The fit factor never drops
    /// below 1, so small screens rely on FitDimension's cap.
    /// </summary>
    private static Rectangle FitTabletBounds(Rectangle work, int widthPercent, int heightPercent, bool inGame)
    {
        double fit = Math.Max(1, Math.Min(work.Width / 1920.0, work.Height / 1040.0));
        int width = FitDimension(work.Width, 1260 * fit, widthPercent);
        int height = FitDimension(work.Height, 780 * fit, heightPercent);
        // In the game, height is capped at four fifths of the area and the console sits near the
        // bottom, above a clearance of at most 24 px.
        if (inGame) { height = Math.Min(height, Math.Max(1, work.Height * 4 / 5)); }
        int clearance = Math.Min(24, Math.Min(work.Height / 30, work.Height - height));
        int y = inGame ? work.Bottom - height - clearance : work.Y + (work.Height - height) / 2;
        return new Rectangle(work.X + (work.Width - width) / 2, y, width, height);
    }

    /// <summary>
    /// Scales the design size by the percentage and caps it to leave a margin of up to 32 px. For
    /// 1366 available at 160 percent of 1260: reserve 32, requested 2016, result 1334. The result
    /// is never below 1.
    /// </summary>
    private static int FitDimension(int available, double designSize, int percent)
    {
        int reserve = Math.Min(32, available / 15);
        return Math.Max(1, Math.Min(available - reserve, (int)Math.Round(designSize * percent / 100.0)));
    }

    /// <summary>
    /// Async void handler; after each await it re-checks shuttingDown and IsDisposed because the
    /// form may have closed while the WebView was starting.
    /// </summary>
    private async void InitializeTablet(object sender, EventArgs e)
    {
        if (initialized) { return; }
        initialized = true;
        try
        {
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "WebView"));
            if (shuttingDown || IsDisposed) { return; }
            await web.EnsureCoreWebView2Async(environment);
            if (shuttingDown || IsDisposed) { return; }
            CoreWebView2 core = web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Any navigation to a URL other than the console page is cancelled; an allowed
            // navigation clears ready until the new page reports again.
            core.NavigationStarting += (theSender, request) =>
            {
                request.Cancel = !IsConsoleDocument(request.Uri);
                if (!request.Cancel) { ready = false; }
            };
            // Marking new-window requests as handled without supplying a window suppresses popups.
            core.NewWindowRequested += (theSender, request) => { request.Handled = true; };
            core.WebMessageReceived += ReceiveMessage;
            core.NavigationCompleted += (theSender, result) =>
            {
                // A failed load of the console page triggers catalog recovery, which may switch to
                // another web root and navigate again.
                if (!result.IsSuccess) { RecoverCatalogStartup(); }
            };
            NavigateGlass();
            // The tracking timer starts only after a successful setup; on failure the form closes
            // instead.
            timer.Start();
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (shuttingDown || IsDisposed) { return; }
            MessageBox.Show(this,
                "JumpGuide Console needs the Microsoft Edge WebView2 Runtime. " +
                "Install or repair the Evergreen Runtime, then reopen JumpGuide.",
                Program.ProductName);
            Close();
        }
        catch (Exception exception)
        {
            if (shuttingDown || IsDisposed) { return; }
            MessageBox.Show(this,
                "JumpGuide Console could not start.\n\n" + exception.Message,
                Program.ProductName);
            Close();
        }
    }

    /// <summary>
    /// Maps the virtual host to the current catalog web root, then loads the console page. The
    /// mapping must be in place before Navigate, so RecoverCatalogStartup clears it and calls here
    /// again.
    /// </summary>
    private void NavigateGlass()
    {
        CoreWebView2 core = web.CoreWebView2;
        ready = false;
        core.SetVirtualHostNameToFolderMapping(
            AppHost, catalogs.WebRoot, CoreWebView2HostResourceAccessKind.Deny);
        core.Navigate(ConsoleDocument.AbsoluteUri);
        if (catalogs.TestingCatalog) { catalogStartupTimer.Start(); }
    }

    private void RecoverCatalogStartup()
    {
        if (shuttingDown || IsDisposed) { return; }
        catalogStartupTimer.Stop();
        // When the catalog service has nothing to recover to, the current page stays as it is.
        if (!catalogs.RecoverStartup()) { return; }
        missionLabels = new MissionLocalization(
            Path.GetDirectoryName(catalogs.WebRoot), profile, StockLocalization.Read);
        web.CoreWebView2.ClearVirtualHostNameToFolderMapping(AppHost);
        NavigateGlass();
    }

    /// <summary>
    /// Registers hotkeys against the new handle with the current foreground scope, hooks foreground
    /// changes for all processes, and subscribes to clipboard updates that arrive in WndProc.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        shortcuts.Attach(Handle, IsShortcutForeground(Native.GetForegroundWindow()));
        foregroundChanged = (hook, eventType, window, objectId, childId, thread, time) =>
        {
            RefreshShortcutScope(Native.GetForegroundWindow());
            RefreshHudStepInput();
        };
        foregroundHook = Native.SetWinEventHook(
            Native.ForegroundEvent,
            Native.ForegroundEvent,
            IntPtr.Zero,
            foregroundChanged,
            0,
            0,
            WinEventOutOfContext);
        Native.AddClipboardFormatListener(Handle);
    }

    /// <summary>
    /// Undoes each registration from OnHandleCreated while the handle is still valid, before the
    /// base class destroys it.
    /// </summary>
    protected override void OnHandleDestroyed(EventArgs e)
    {
        if (foregroundHook != IntPtr.Zero) { Native.UnhookWinEvent(foregroundHook); }
        foregroundHook = IntPtr.Zero;
        foregroundChanged = null;
        shortcuts.Detach();
        Native.RemoveClipboardFormatListener(Handle);
        base.OnHandleDestroyed(e);
    }

    protected override void WndProc(ref Message message)
    {
        // A custom window message that opens the console.
        if (message.Msg == Native.OpenTabletMessage)
        {
            OpenTablet();
            return;
        }
        if (message.Msg == HotkeyMessage)
        {
            int shortcutId = message.WParam.ToInt32();
            // Hotkey messages are checked against the registered id and modifiers before acting;
            // they are always consumed.
            if (shortcuts.Matches(shortcutId, message.LParam)) { ApplyHotkey(shortcutId); }
            return;
        }
        // Clipboard changes are read only when the page is ready, capture is on, and the clipboard
        // owner belongs to the game process; the message still reaches the base handler.
        if (ready && captureEnabled
            && message.Msg == ClipboardUpdateMessage
            && gamePid != 0 && Native.WindowPid(Native.GetClipboardOwner()) == gamePid)
        {
            ReadPositionClipboard(false);
        }
        base.WndProc(ref message);
    }

    /// <summary>
    /// HudId toggles the flight HUD and GlassId toggles the console. PositionId copies the position
    /// command, but only while the console or the game is foreground.
    /// </summary>
    private void ApplyHotkey(int id)
    {
        if (id == HotkeySettings.HudId)
        {
            hudEnabled = !hudEnabled;
            Send(new { type = "hud-toggle", enabled = hudEnabled });
            RefreshHud();
        }
        else if (id == HotkeySettings.GlassId)
        {
            // Hides when the console is visible and either it or its game window has focus;
            // otherwise it opens over the foreground window if that window belongs to the game, or
            // as a plain window.
            IntPtr foreground = Native.GetForegroundWindow();
            if (Visible && (IsConsoleForeground(foreground) || consoleGame != IntPtr.Zero && foreground == consoleGame))
            {
                HideTablet(true);
            }
            else
            {
                OpenTablet(Native.WindowPid(foreground) == gamePid ? foreground : IntPtr.Zero);
            }
        }
        else if (id == HotkeySettings.PositionId && IsShortcutForeground(Native.GetForegroundWindow()))
        {
            CopyPositionCommand(false);
        }
    }

    /// <summary>
    /// requested is true when the page asked for a read, which reports why nothing was found;
    /// clipboard-driven reads stay silent on failure.
    /// </summary>
    private void ReadPositionClipboard(bool requested)
    {
        if (!ready) { return; }
        if (!captureEnabled)
        {
            if (requested) { Send(new { type = "position-clipboard-empty", reason = "disabled" }); }
            return;
        }
        string reason = "empty";
        try
        {
            uint sequence = Native.GetClipboardSequenceNumber();
            // positionClipboard decides from the sequence number whether this clipboard state
            // still needs reading.
            if (!positionClipboard.ShouldRead(sequence, requested)) { return; }
            string text = Clipboard.GetText();
            // If the clipboard changed while its text was being read, that text is discarded and
            // the reason stays "empty".
            if (sequence == Native.GetClipboardSequenceNumber())
            {
                string coordinates;
                long capturedAt;
                reason = positionClipboard.Inspect(
                    sequence,
                    text,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    out coordinates,
                    out capturedAt);
                // A null reason from Inspect means the text held coordinates; otherwise the reason
                // is reported to a requesting page.
                if (reason == null) { SendPositionSnapshot(coordinates, capturedAt); return; }
            }
        }
        catch (ExternalException) { }
        if (requested) { Send(new { type = "position-clipboard-empty", reason }); }
    }

    private void SendPositionSnapshot(string coordinates, long capturedAt)
    {
        Send(new { type = "snapshot", text = coordinates, capturedAtMs = capturedAt });
    }

    /// <summary>
    /// Resends the last captured position when the page first becomes ready, if positionClipboard
    /// still considers it current.
    /// </summary>
    private void ReplayPositionSnapshot()
    {
        string coordinates;
        long capturedAt;
        if (positionClipboard.TryReplay(
            captureEnabled,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            out coordinates,
            out capturedAt))
        {
            SendPositionSnapshot(coordinates, capturedAt);
        }
    }

    /// <summary>
    /// Places a fixed command on the clipboard and tells the page whether that worked. When
    /// returnToGame is set and a game window is known, the console hides and focus goes back to the
    /// game.
    /// </summary>
    private void CopyPositionCommand(bool returnToGame = false)
    {
        if (!ready) { return; }
        try
        {
            Clipboard.SetText("/showlocation");
            Send(new { type = "position-command-copied", copied = true });
        }
        catch (ExternalException)
        {
            Send(new { type = "position-command-copied", copied = false });
            return;
        }
        if (returnToGame
            && Visible
            && (consoleGame != IntPtr.Zero || CurrentGameWindow() != IntPtr.Zero))
        {
            HideTablet(true);
        }
    }

    private void OpenTablet() { OpenTablet(IntPtr.Zero); }

    /// <summary>
    /// If the HUD placement window is open, this only closes it; FinishHudPlacement then calls back
    /// here without a sound.
    /// </summary>
    private void OpenTablet(IntPtr gameWindow, bool playSound = true)
    {
        if (placementWindow != null)
        {
            placementWindow.Close();
            return;
        }
        bool wasHidden = !Visible;
        // The console is placed over the game only when the given window belongs to the detected
        // game process.
        consoleGame = (gamePid != 0 && Native.WindowPid(gameWindow) == gamePid)
            ? gameWindow : IntPtr.Zero;
        consoleBlurredAt = null;
        IntPtr target = consoleGame != IntPtr.Zero ? consoleGame : CurrentGameWindow();
        Screen screen = target != IntPtr.Zero ? Screen.FromHandle(target) : Screen.FromPoint(Cursor.Position);
        // Bounds, region and opacity are set before Show so the window first appears with its
        // final shape.
        FitTablet(screen);
        FitConsoleRegion();
        Opacity = consoleGame != IntPtr.Zero ? GameConsoleOpacity : 1;
        Show();
        if (consoleGame != IntPtr.Zero) { Native.RaiseWithoutActivation(Handle); }
        Activate();
        // Focus goes into the web view only if activation actually made this window foreground.
        if (Native.GetForegroundWindow() == Handle)
        {
            if (consoleGame != IntPtr.Zero) { Native.ReleaseCursorClip(); }
            web.Focus();
        }
        ReportConsolePresentation();
        RefreshShortcutScope(Native.GetForegroundWindow());
        RefreshHud();
        // The open sound plays only on a hidden-to-visible change after the page is ready.
        if (wasHidden && playSound && ready) { uiSounds.Play("console-open"); }
    }

    /// <summary>
    /// returnToGame is false when TrackGame hides the console after a focus loss; then no sound
    /// plays and focus is not forced back to the game.
    /// </summary>
    private void HideTablet(bool returnToGame = true)
    {
        bool shouldPlaySound = Visible && returnToGame;
        // Warns when the console hotkey could not be registered, since the console then cannot be
        // reopened from the keyboard.
        if (returnToGame && shortcuts.GlassUnavailable)
        {
            MessageBox.Show(this,
                "The Console shortcut " + shortcuts.GlassLabel + " is unavailable. " +
                "Open the Console from the JumpGuide tray icon or Start.",
                Program.ProductName);
        }
        // The target is read before consoleGame is cleared; FitConsoleRegion then removes the clip
        // because consoleGame is zero.
        IntPtr target = consoleGame != IntPtr.Zero ? consoleGame : CurrentGameWindow();
        consoleGame = IntPtr.Zero;
        consoleBlurredAt = null;
        Hide();
        FitConsoleRegion();
        Opacity = 1;
        ReportConsolePresentation();
        // Focus returns to the target only if it still belongs to the game and is not already
        // foreground.
        if (returnToGame && target != IntPtr.Zero
            && Native.WindowPid(target) == gamePid
            && Native.GetForegroundWindow() != target)
        {
            Native.SetForegroundWindow(target);
        }
        RefreshShortcutScope(Native.GetForegroundWindow());
        RefreshHud();
        if (shouldPlaySound) { uiSounds.Play("console-close"); }
    }

    /// <summary>
    /// Counts the console and windows it owns, such as its dialogs, and only while it is visible
    /// and has a handle.
    /// </summary>
    private bool IsConsoleForeground(IntPtr foreground)
    {
        return foreground != IntPtr.Zero && Visible && IsHandleCreated
            && Native.IsWindowOrOwned(Handle, foreground);
    }

    /// <summary>
    /// Shortcuts that are limited to the foreground act while the console or any window of the game
    /// process has focus.
    /// </summary>
    private bool IsShortcutForeground(IntPtr foreground)
    {
        return foreground != IntPtr.Zero && (IsConsoleForeground(foreground)
            || (gamePid != 0 && Native.WindowPid(foreground) == gamePid));
    }

    /// <summary>
    /// Sends shortcut state to the page only when the foreground scope actually changed, then
    /// enables the polling timer if foreground keys exist.
    /// </summary>
    private void RefreshShortcutScope(IntPtr foreground)
    {
        if (shuttingDown || !IsHandleCreated) { return; }
        if (shortcuts.SetForegroundScope(IsShortcutForeground(foreground)))
        {
            Send(shortcuts.State(shortcuts.Warning, true));
        }
        shortcutTimer.Enabled = shortcuts.HasForegroundKeys;
    }

    /// <summary>
    /// Runs once per process; later ready messages only receive "startup-check-complete". Without a
    /// network both checks are skipped.
    /// </summary>
    private async void CheckStartup(bool software, bool data)
    {
        if (startupChecked) { Send(new { type = "startup-check-complete" }); return; }
        startupChecked = true;
        if (!System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable()) { software = data = false; }
        Task<ReleaseCheck> release = software ? InspectRelease() : Task.FromResult<ReleaseCheck>(null);
        Task<CatalogUpdateResult> catalog = data ? InspectStartupCatalog() : Task.FromResult<CatalogUpdateResult>(null);
        // Waits at most 1700 ms for both checks; shutdown cancels the delay, and WhenAny returns
        // without throwing in either case.
        await Task.WhenAny(Task.WhenAll(release, catalog), Task.Delay(1700, shutdownTransfers.Token));

        // Whether each check finished within the 1700 ms is captured here; late results are still
        // reported when they arrive, flagged as outside the startup window.
        Task startupRelease = CompleteStartupRelease(release, release.IsCompleted);
        Task startupCatalog = CompleteStartupCatalog(catalog, catalog.IsCompleted);
        // The page learns startup is done after 1700 ms at most, before any slow check has
        // finished.
        Send(new { type = "startup-check-complete" });
        await Task.WhenAll(startupRelease, startupCatalog);
    }

    /// <summary>
    /// Results within the budget are reported as startup results; late ones are silent unless a
    /// manual check was requested meanwhile, which this then satisfies.
    /// </summary>
    private async Task CompleteStartupRelease(Task<ReleaseCheck> check, bool withinBudget)
    {
        ReleaseCheck result = await check;
        if (result != null)
        {
            ReportUpdate(result, withinBudget, !withinBudget && !manualUpdateCheck);
            manualUpdateCheck = false;
            checkingUpdates = false;
        }
    }

    private async Task CompleteStartupCatalog(Task<CatalogUpdateResult> check, bool withinBudget)
    {
        CatalogUpdateResult result = await check;
        if (result != null)
        {
            ReportCatalog(result, manualCatalogCheck, withinBudget);
            FinishCatalogCheck();
        }
    }

    /// <summary>
    /// Marks a check in progress and schedules the next one six hours out before awaiting; any
    /// failure becomes an "unavailable" result. Callers clear checkingUpdates.
    /// </summary>
    private async Task<ReleaseCheck> InspectRelease()
    {
        try
        {
            checkingUpdates = true;
            nextUpdateCheck = DateTime.UtcNow.AddHours(6);
            return await ReleaseFeed.CheckAsync(RunningVersion, shutdownTransfers.Token);
        }
        catch (Exception) { return new ReleaseCheck("unavailable", null); }
    }

    /// <summary>
    /// A check-only pass with no progress reporting, limited to 5 seconds and also cancelled on
    /// shutdown; any failure, including timeout, becomes the unavailable result.
    /// </summary>
    private async Task<CatalogUpdateResult> InspectStartupCatalog()
    {
        try
        {
            checkingCatalogs = true;
            lastCatalogCheck = DateTime.UtcNow;
            nextCatalogCheck = lastCatalogCheck.AddHours(8);
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(shutdownTransfers.Token))
            {
                limit.CancelAfter(5000);
                return await catalogs.CheckAsync(null, limit.Token, false, false, false);
            }
        }
        catch (Exception) { return CatalogUnavailable(); }
    }

    private CatalogUpdateResult CatalogUnavailable()
    {
        return new CatalogUpdateResult("unavailable", catalogs.ActiveRevision,
            "JumpGuide could not check for new data. You can keep using the current data.");
    }

    /// <summary>
    /// catalogReady gates the "restart-catalogs" message: "ready" sets it, "current" and "rejected"
    /// clear it, and other statuses leave it unchanged.
    /// </summary>
    private void ReportCatalog(CatalogUpdateResult result, bool manual, bool startup = false)
    {
        if (result.Status == "ready") { catalogReady = true; }
        else if (result.Status == "current" || result.Status == "rejected") { catalogReady = false; }
        Send(new {
            type = "catalog-update", status = result.Status, message = result.Message,
            manual, startup,
            revision = result.Revision, activeRevision = catalogs.ActiveRevision,
        });
    }

    /// <summary>
    /// Clears all per-check state; a download queued during a check-only pass starts now as a
    /// manual download.
    /// </summary>
    private void FinishCatalogCheck()
    {
        checkingCatalogs = false;
        manualCatalogCheck = false;
        downloadingCatalogs = false;
        currentCatalogProgress = null;
        if (queuedCatalogDownload)
        {
            queuedCatalogDownload = false;
            CheckCatalogs(true, true);
        }
    }

    /// <summary>
    /// Only one check runs at a time. A request that arrives during a check either queues a
    /// download, when the running pass is not downloading, or, when manual, re-sends the last
    /// progress so the page can show it.
    /// </summary>
    private async void CheckCatalogs(bool manual = false, bool download = false)
    {
        if (shuttingDown) { return; }
        manualCatalogCheck |= manual;
        if (checkingCatalogs)
        {
            if (download && !downloadingCatalogs) { queuedCatalogDownload = true; }
            if (manual && currentCatalogProgress != null) { ReportCatalogProgress(currentCatalogProgress); }
            return;
        }
        checkingCatalogs = true;
        downloadingCatalogs = download;
        lastCatalogCheck = DateTime.UtcNow;
        nextCatalogCheck = lastCatalogCheck.AddHours(8);
        ReportCatalog(new CatalogUpdateResult("checking", catalogs.ActiveRevision,
            download ? "Preparing the guide data download…" : "Checking JumpGuide for new data…"),
            manual);
        // Progress created here posts callbacks to the UI thread; the captured generation drops
        // callbacks from any earlier check.
        int generation = ++catalogProgressGeneration;
        var progress = new Progress<CatalogTransferProgress>(item =>
        {
            if (checkingCatalogs && generation == catalogProgressGeneration) { ReportCatalogProgress(item); }
        });
        try
        {
            CatalogUpdateResult result = await catalogs.CheckAsync(
                progress, shutdownTransfers.Token, download, download, manual);
            // manualCatalogCheck is read after the await because an overlapping manual request may
            // have set it meanwhile.
            ReportCatalog(result, manualCatalogCheck);
        }
        catch (Exception) { ReportCatalog(CatalogUnavailable(), manualCatalogCheck); }
        finally { FinishCatalogCheck(); }
    }

    private void ReportCatalogProgress(CatalogTransferProgress item)
    {
        currentCatalogProgress = item;
        Send(new { type = "catalog-progress", stage = item.Phase,
                   bytesReceived = item.BytesReceived, totalBytes = item.TotalBytes,
                   manual = manualCatalogCheck });
    }

    /// <summary>
    /// Runs a localization operation on the thread pool and posts its result to the page. A request
    /// that arrives while one is running is dropped, and any failure sends an empty channel list
    /// with a retry message.
    /// </summary>
    private async void ReadMissionLabels(Func<object> operation)
    {
        if (readingMissionLabels) { return; }
        readingMissionLabels = true;
        try
        {
            object response = await Task.Run(operation);
            Send(response);
        }
        catch (Exception)
        {
            Send(new
            {
                type = "mission-localization",
                busy = false,
                channels = new object[0],
                message = "JumpGuide could not read the game's labels. Select Refresh and try again.",
            });
        }
        finally { readingMissionLabels = false; }
    }

    /// <summary>
    /// Blocked while a label read is running; the chosen folder is handed to the localization
    /// object on the thread pool.
    /// </summary>
    private void ChooseMissionFolder()
    {
        if (readingMissionLabels) { return; }
        using (FolderBrowserDialog dialog = new FolderBrowserDialog())
        {
            dialog.Description = "Choose a Star Citizen installation or its parent folder.";
            dialog.RootFolder = Environment.SpecialFolder.MyComputer;
            dialog.ShowNewFolderButton = false;
            if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
            string selected = dialog.SelectedPath;
            ReadMissionLabels(() => missionLabels.SetGameFolder(selected));
        }
    }

    /// <summary>
    /// Query and fragment are not compared, so the console page with a query string still counts as
    /// the console document.
    /// </summary>
    private static bool IsConsoleDocument(string source)
    {
        Uri uri;
        return Uri.TryCreate(source, UriKind.Absolute, out uri)
            && uri.Scheme == ConsoleDocument.Scheme
            && uri.IsDefaultPort
            && uri.UserInfo.Length == 0
            && uri.Host == AppHost
            && uri.AbsolutePath == ConsoleDocument.AbsolutePath;
    }

    /// <summary>
    /// Accepts messages only from the console page and at most 24000 characters; malformed JSON and
    /// unknown types are ignored.
    /// </summary>
    private void ReceiveMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (shuttingDown || !IsConsoleDocument(e.Source)) { return; }
        string messageJson = e.WebMessageAsJson;
        if (messageJson.Length > 24000) { return; }
        Dictionary<string, object> data;
        try
        {
            data = json.Deserialize<Dictionary<string, object>>(messageJson);
        }
        catch (ArgumentException) { return; }
        catch (InvalidOperationException) { return; }
        switch (Value(data, "type"))
        {
            case "ready":
                catalogStartupTimer.Stop();
                catalogs.ConfirmStartup();
                // ready is cleared at each navigation start, so firstReady is true once per page
                // load and false for duplicate ready messages.
                bool firstReady = !ready;
                ready = true;
                Send(new { type = "host-ready", startDemo,
                    hotkeys = shortcuts.Warning,
                    appVersion = RunningVersion.ToString(3),
                    activeCatalogRevision = catalogs.ActiveRevision,
                    catalogRecovery = catalogs.RecoveryNotice,
                    rejectedCatalogRevision = catalogs.RejectedRevision });
                ReportConsolePresentation();
                Send(shortcuts.State(shortcuts.Warning, false));
                Send(startup.State(""));
                telemetry.Replay();
                if (firstReady) { ReplayPositionSnapshot(); }
                // Missing flags default to false, so the page must opt in to each startup check.
                CheckStartup(Flag(data, "checkSoftware"), Flag(data, "checkData"));
                if (Visible) { uiSounds.Play("console-open"); }
                break;
            case "ui-sound":
                string cue = Value(data, "cue");
                // Only three sound cues may be triggered by the page.
                if (ready && (cue == "tab" || cue == "accept" || cue == "dismiss")) { uiSounds.Play(cue); }
                break;
            case "set-hotkey":
                // The scope is refreshed before the change so the new key registration follows the
                // current foreground state.
                RefreshShortcutScope(Native.GetForegroundWindow());
                Send(shortcuts.State(shortcuts.Change(Value(data, "action"), data, false), false));
                shortcutTimer.Enabled = shortcuts.HasForegroundKeys;
                break;
            case "reset-hotkey":
                RefreshShortcutScope(Native.GetForegroundWindow());
                Send(shortcuts.State(shortcuts.Change(Value(data, "action"), data, true), false));
                shortcutTimer.Enabled = shortcuts.HasForegroundKeys;
                break;
            case "set-windows-startup":
                Send(startup.SetEnabled(Flag(data, "enabled")));
                break;
            case "mission-labels-status":
                ReadMissionLabels(missionLabels.State);
                break;
            case "choose-mission-folder":
                ChooseMissionFolder();
                break;
            case "set-mission-labels":
                string channel = Value(data, "channel");
                bool enabled = Flag(data, "enabled");
                ReadMissionLabels(() => missionLabels.SetEnabled(channel, enabled));
                break;
            case "mining-alert":
                // Mining messages count only while the scan is fresh, scanning is allowed, and the
                // message echoes the current scanGeneration.
                if (AcceptMiningMessage(data)) { uiSounds.Play("watch"); }
                break;
            case "mining-hud":
                if (AcceptMiningMessage(data))
                {
                    // Labels longer than 100 characters or containing line breaks become empty,
                    // and an empty title keeps the mining HUD hidden.
                    scanTitle = MiningLabel(data, "title", 100);
                    scanDetail = MiningLabel(data, "detail", 100);
                    RefreshMiningHud();
                }
                break;
            case "hud":
                demo = Flag(data, "demo");
                string stepToken = Value(data, "stepToken");
                // A new step token disarms both buttons and forgets the submitted token, so the
                // new step can be clicked once.
                if (stepToken != hudStepToken)
                {
                    previousHudStep.SetArmed(false);
                    nextHudStep.SetArmed(false);
                    submittedHudStepToken = "";
                    hudStepToken = stepToken;
                }
                canPreviousHudStep = Flag(data, "canPrevious");
                canNextHudStep = Flag(data, "canNext");
                hud.SetDisplay(
                    Value(data, "title"),
                    Value(data, "detail"),
                    Value(data, "direction"),
                    Value(data, "label"));
                RefreshHud();
                break;
            case "hide": HideTablet(true); break;
            case "place-hud": BeginHudPlacement(); break;
            case "open-jumpguide": OpenJumpGuide("https://guide-portal.example/"); break;
            case "open-update-page":
                OpenJumpGuide("https://guide-portal.example/game-overlay#download");
                break;
            case "copy-position-command": CopyPositionCommand(Flag(data, "returnToGame")); break;
            case "read-position-clipboard": ReadPositionClipboard(true); break;
            case "check-updates": CheckForUpdates(true); break;
            case "check-catalog-updates": CheckCatalogs(true); break;
            case "download-catalogs": CheckCatalogs(true, true); break;
            case "restart-catalogs":
                // Restart is honoured only after a catalog was reported ready; RestartRequested is
                // set before Close so the caller can read it.
                if (catalogReady)
                {
                    RestartRequested = true;
                    Close();
                }
                break;
            case "quit": Close(); break;
            case "preferences":
                // Sound options default to on when missing, while the other flags default to off.
                uiSounds.Configure(DefaultOn(data, "uiSounds"), DefaultOn(data, "uiSoundConsole"),
                    DefaultOn(data, "uiSoundTabs"), DefaultOn(data, "uiSoundActions"),
                    Flag(data, "scanChime"));
                autoUpdates = Flag(data, "autoUpdates");
                automaticCatalogs = Flag(data, "autoDataUpdates");
                // Turning automatic updates off discards any release waiting to be shown.
                if (!autoUpdates) { pendingRelease = null; }
                hudEnabled = Flag(data, "hud");
                captureEnabled = Flag(data, "capture");
                hudPosition = Value(data, "position");
                hudPlacement = ReadPlacement(data);
                hudStyle = Value(data, "hudStyle") == "minimal" ? "minimal" : "card";
                // Sizes outside 60–160 are clamped, and a missing or non-integer value means 100;
                // the console is refitted only when a size changes.
                int nextGlassWidth = Percent(data, "glassWidth", 60, 160);
                int nextGlassHeight = Percent(data, "glassHeight", 60, 160);
                if (glassWidth != nextGlassWidth || glassHeight != nextGlassHeight)
                {
                    glassWidth = nextGlassWidth;
                    glassHeight = nextGlassHeight;
                    FitTablet(Screen.FromHandle(Handle));
                }
                bool nextScanEnabled = Flag(data, "scanEnabled");
                string nextScanSide = Value(data, "scanSide");
                // Any scan side other than left or right becomes center; a change of side or
                // enablement clears the unavailable flag and resets the scan.
                if (nextScanSide != "left" && nextScanSide != "right") { nextScanSide = "center"; }
                if (scanEnabled != nextScanEnabled || scanSide != nextScanSide)
                {
                    scanEnabled = nextScanEnabled;
                    scanSide = nextScanSide;
                    scanUnavailable = false;
                    ResetScanContext();
                }
                // The flight and mining HUDs share scale, text size, colour and font; only the
                // style differs.
                int hudScale = Percent(data, "hudScale", 65, 200);
                int hudText = Percent(data, "hudText", 85, 150);
                string nextHudColor = Value(data, "hudColor");
                string nextHudFont = Value(data, "hudFont");
                hud.SetAppearance(
                    hudStyle,
                    hudScale,
                    hudText,
                    nextHudColor,
                    nextHudFont);
                miningHud.SetAppearance(
                    Value(data, "miningHudStyle"),
                    hudScale,
                    hudText,
                    nextHudColor,
                    nextHudFont);
                RefreshHud();
                break;
        }
    }

    /// <summary>
    /// Opens the address through the shell's default handler and shows a message if Windows cannot
    /// start it.
    /// </summary>
    private void OpenJumpGuide(string url)
    {
        try
        {
            using (Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true })) { }
        }
        catch (Win32Exception)
        {
            MessageBox.Show(this,
                "Windows could not open JumpGuide in your browser.",
                Program.ProductName);
        }
    }

    /// <summary>
    /// The manual flag is ORed in before the busy check, so a manual request during an automatic
    /// check makes that check report to the page.
    /// </summary>
    private async void CheckForUpdates(bool manual)
    {
        manualUpdateCheck |= manual;
        if (checkingUpdates) { return; }
        try
        {
            ReleaseCheck result = await InspectRelease();
            if (shuttingDown || IsDisposed) { return; }
            if (manualUpdateCheck)
            {
                pendingRelease = null;
                ReportUpdate(result);
            }
            else if (autoUpdates && result.Status != "unavailable")
            {
                pendingRelease = result;
            }
        }
        finally
        {
            manualUpdateCheck = false;
            checkingUpdates = false;
        }
    }

    /// <summary>
    /// The manual flag sent is the field's current value, which callers clear after reporting.
    /// </summary>
    private void ReportUpdate(ReleaseCheck check, bool startup = false, bool silent = false)
    {
        Send(new { type = "update-result", status = check.Status,
                   release = check.Release, manual = manualUpdateCheck,
                   startup, silent });
    }

    /// <summary>
    /// Only integer values are clamped; for example 200 becomes the maximum, while a missing key or
    /// any non-integer value gives 100.
    /// </summary>
    private static int Percent(Dictionary<string, object> data, string key, int minimum, int maximum)
    {
        object value;
        return !data.TryGetValue(key, out value) || !(value is int)
            ? 100 : Math.Min(maximum, Math.Max(minimum, (int)value));
    }

    /// <summary>
    /// Returns an empty string for a null dictionary, a missing key or a non-string value.
    /// </summary>
    private static string Value(Dictionary<string, object> data, string key)
    {
        object value;
        return data != null && data.TryGetValue(key, out value)
            ? value as string ?? ""
            : "";
    }

    /// <summary>
    /// True only for a present boolean true; anything else is false.
    /// </summary>
    private static bool Flag(Dictionary<string, object> data, string key)
    {
        object value;
        return data != null && data.TryGetValue(key, out value) && value is bool && (bool)value;
    }

    /// <summary>
    /// Opposite default to Flag: false only for a present boolean false.
    /// </summary>
    private static bool DefaultOn(Dictionary<string, object> data, string key)
    {
        object value;
        return !data.TryGetValue(key, out value) || !(value is bool) || (bool)value;
    }

    /// <summary>
    /// Drops messages until the page is ready. A failed post clears ready, so later messages are
    /// dropped until the page reports ready again.
    /// </summary>
    private void Send(object message)
    {
        if (!ready || shuttingDown || IsDisposed) { return; }
        string encoded = json.Serialize(message);
        try { web.CoreWebView2.PostWebMessageAsJson(encoded); }
        catch (InvalidOperationException) { ready = false; }
        catch (COMException) { ready = false; }
    }

    /// <summary>
    /// Marshals callbacks onto the UI thread; they are dropped once the handle is gone or the form
    /// is closing.
    /// </summary>
    private void DispatchUi(Action action)
    {
        if (shuttingDown || IsDisposed || !IsHandleCreated) { return; }
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Runs every 250 ms. The game probe runs only every 3 s, and visibleGame is computed after the
    /// console-blur logic, so RefreshHud and PollMiningScan see this tick's foreground window.
    /// </summary>
    private void TrackGame(object sender, EventArgs e)
    {
        DateTime now = DateTime.UtcNow;
        if (now >= nextProbe)
        {
            nextProbe = now.AddSeconds(3);
            int currentGamePid = FindGame();
            if (currentGamePid != gamePid)
            {
                gamePid = currentGamePid;
                // A change to a non-zero game id triggers an automatic catalog check, unless a
                // check started within the last two minutes.
                if (gamePid != 0 && startupChecked
                    && automaticCatalogs
                    && now >= lastCatalogCheck.AddMinutes(2))
                {
                    CheckCatalogs();
                }
            }
            telemetry.UpdateGame(gamePid, now);
        }
        if (ready && startupChecked && automaticCatalogs && now >= nextCatalogCheck)
        {
            CheckCatalogs();
        }
        IntPtr foreground = Native.GetForegroundWindow();
        RefreshShortcutScope(foreground);
        if (Visible && consoleGame != IntPtr.Zero)
        {
            bool consoleForeground = IsConsoleForeground(foreground);
            // The console stays open while it or its own game window has focus; otherwise it hides
            // after 450 ms, about two ticks, which lets brief focus flickers pass.
            if (consoleForeground || foreground == consoleGame)
            {
                consoleBlurredAt = null;
                if (consoleForeground) { Native.ReleaseCursorClip(); }
            }
            else if (!consoleBlurredAt.HasValue)
            {
                consoleBlurredAt = now;
            }
            else if (now - consoleBlurredAt.Value >= TimeSpan.FromMilliseconds(450))
            {
                HideTablet(false);
            }
        }
        if (ready && startupChecked && autoUpdates)
        {
            // A held release is shown only when the console is foreground, so the user actually
            // sees it.
            if (IsConsoleForeground(foreground) && pendingRelease != null)
            {
                ReportUpdate(pendingRelease);
                pendingRelease = null;
            }
            if (now >= nextUpdateCheck) { CheckForUpdates(false); }
        }
        visibleGame = gamePid != 0 && Native.WindowPid(foreground) == gamePid
            ? foreground : IntPtr.Zero;
        if (visibleGame != IntPtr.Zero) { lastGame = visibleGame; }
        RefreshHud();
        PollMiningScan();
    }

    /// <summary>
    /// Always hides the mining HUD and clears labels; the page is told only when the tracker
    /// actually held a scan, with signature 0 and a new generation.
    /// </summary>
    private void ClearScan(bool forgetPending = true)
    {
        scanTitle = "";
        scanDetail = "";
        if (miningHud.Visible) { miningHud.Hide(); }
        if (!scanTracker.Clear(forgetPending)) { return; }
        Send(new { type = "mining-scan", signature = 0, generation = ++scanGeneration });
    }

    private void ResetScanContext()
    {
        // Bumping the generation when a window was tracked makes any scan still in flight discard
        // its result.
        if (scanWindow != IntPtr.Zero) { scanGeneration++; }
        scanWindow = IntPtr.Zero;
        scanClient = Rectangle.Empty;
        scanVisibleBounds = Rectangle.Empty;
        ClearScan();
    }

    /// <summary>
    /// Scanning needs a ready page, scan and HUD both enabled, the console hidden, no placement in
    /// progress, and the given window being the game window in the foreground.
    /// </summary>
    private bool CanScan(IntPtr window)
    {
        return ready && !shuttingDown && scanEnabled && hudEnabled && !Visible
            && placementWindow == null
            && window != IntPtr.Zero
            && window == visibleGame
            && Native.GetForegroundWindow() == window;
    }

    private bool AcceptMiningMessage(Dictionary<string, object> data)
    {
        object generation;
        return scanTracker.IsFresh(DateTime.UtcNow)
            && CanScan(scanWindow)
            && data.TryGetValue("generation", out generation)
            && generation is int
            && (int)generation == scanGeneration;
    }

    /// <summary>
    /// Trims the value and rejects it entirely, as an empty string, if it is too long or spans
    /// lines.
    /// </summary>
    private static string MiningLabel(Dictionary<string, object> data, string key, int limit)
    {
        string value = Value(data, key).Trim();
        return value.Length <= limit && value.IndexOfAny(new[] { '\r', '\n' }) < 0
            ? value
            : "";
    }

    /// <summary>
    /// Async void called each tick. It resets when the game window's geometry changes, allows one
    /// scan at a time at most every 850 ms, and re-checks generation and CanScan after each await.
    /// </summary>
    private async void PollMiningScan()
    {
        IntPtr window = visibleGame;
        Rectangle client;
        if (!CanScan(window)
            || !Native.TryGetWindowClientBounds(window, out client))
        {
            ResetScanContext();
            return;
        }
        Rectangle visibleBounds = Rectangle.Intersect(
            client, Screen.FromHandle(window).Bounds);
        if (scanWindow != window
            || scanClient != client
            || scanVisibleBounds != visibleBounds)
        {
            ResetScanContext();
            scanWindow = window;
            scanClient = client;
            scanVisibleBounds = visibleBounds;
        }
        if (scanPending || scanUnavailable || DateTime.UtcNow < nextScan) { return; }

        // The scan area is limited to the visible part of the game; both HUD rectangles are passed
        // as masks so the overlays are not read as game content.
        Rectangle area = Rectangle.Intersect(
            ScanReader.ScanArea(client, scanSide), visibleBounds);
        Rectangle navigationMask = FlightHudBounds();
        Rectangle miningMask = miningHud.Visible ? miningHud.Bounds : Rectangle.Empty;
        int generation = scanGeneration;
        scanPending = true;
        nextScan = DateTime.UtcNow.AddMilliseconds(850);
        try
        {
            if (scanReader == null)
            {
                // The reader is created lazily on the thread pool, so its setup does not block the
                // UI thread.
                scanReader = await Task.Run(() => new ScanReader());
            }
            if (IsDisposed || generation != scanGeneration || !CanScan(window)) { return; }
            // Foreground is checked again on the worker just before reading; Task.Run unwraps the
            // returned task.
            MiningScanMatch scan = await Task.Run(() =>
                Native.GetForegroundWindow() == window
                    ? scanReader.ReadScreen(area, navigationMask, miningMask)
                    : Task.FromResult(default(MiningScanMatch)));
            if (IsDisposed || generation != scanGeneration || !CanScan(window)) { return; }
            Rectangle currentClient;
            // A client area that moved during the read invalidates the result.
            if (!Native.TryGetWindowClientBounds(window, out currentClient)
                || client != currentClient)
            {
                ResetScanContext();
                return;
            }

            // A newly observed scan clears the labels until the page answers with a "mining-hud"
            // message for the new generation.
            if (scanTracker.Observe(scan, DateTime.UtcNow))
            {
                scanTitle = "";
                scanDetail = "";
                Send(new { type = "mining-scan", signature = scan.Signature,
                           generation = ++scanGeneration });
            }

            RefreshMiningHud();
        }
        catch (Win32Exception)
        {
            if (!IsDisposed && generation == scanGeneration) { RefreshMiningHud(); }
        }
        catch (Exception)
        {
            if (!IsDisposed && generation == scanGeneration)
            {
                scanUnavailable = true;
                ClearScan(true);
                Send(new { type = "mining-scan-unavailable", generation = scanGeneration });
            }
        }
        finally { scanPending = false; }
    }

    /// <summary>
    /// Shows the flight HUD only over a visible game or in demo mode, never while the console or
    /// placement window is open. It always ends by refreshing the mining HUD.
    /// </summary>
    private void RefreshHud()
    {
        if (hudEnabled && ready && placementWindow == null && hud.HasGuidance && !Visible
            && (visibleGame != IntPtr.Zero || demo))
        {
            Rectangle area = HudArea();
            bool available = IsHudStepContext()
                && (canPreviousHudStep || canNextHudStep)
                && hudStepToken.Length > 0;
            // The step row's height is reserved below the HUD when steps are available.
            hud.Fit(area.Size, available ? FlightStepButton.RowDesignHeight : 0);
            // The step row takes whatever height the area has left under the fitted HUD.
            int stepHeight = available
                ? FlightStepButton.RowHeight(hud.Width, area.Height - hud.Height)
                : 0;
            Size stepped = new Size(hud.Width, hud.Height + stepHeight);
            Point location = HudAnchor.Resolve(area, stepped, hudPosition, hudPlacement);
            if (hud.Location != location) { hud.Location = location; }
            if (!hud.Visible) { hud.Show(); }
            // Buttons show whenever a step exists but arm only while CanArmHudSteps holds.
            bool armed = available && CanArmHudSteps();
            previousHudStep.Present(
                FlightStepButton.Place(hud.Bounds, stepHeight, false),
                canPreviousHudStep, armed);
            nextHudStep.Present(
                FlightStepButton.Place(hud.Bounds, stepHeight, true),
                canNextHudStep, armed);
        }
        else
        {
            if (hud.Visible) { hud.Hide(); }
            previousHudStep.Present(Rectangle.Empty, false, false);
            nextHudStep.Present(Rectangle.Empty, false, false);
        }
        // The 20 ms step timer runs only while a step button is visible.
        hudStepTimer.Enabled = previousHudStep.Visible || nextHudStep.Visible;
        RefreshMiningHud();
    }

    /// <summary>
    /// Step input is refused in demo mode and unless the game window itself has focus.
    /// </summary>
    private bool IsHudStepContext()
    {
        return ready && hudEnabled && !shuttingDown && !demo && !Visible
            && placementWindow == null
            && visibleGame != IntPtr.Zero
            && Native.GetForegroundWindow() == visibleGame;
    }

    /// <summary>
    /// Arming needs an unsubmitted token, an elapsed cooldown and a key that must be held down.
    /// </summary>
    private bool CanArmHudSteps()
    {
        return hud.Visible && hudStepToken.Length > 0
            && hudStepToken != submittedHudStepToken
            && DateTime.UtcNow >= nextHudStepClick
            && IsHudStepContext()
            && Native.KeyIsDown(0x46);
    }

    private bool CanClickHudStep(bool next)
    {
        bool available = next ? canNextHudStep && nextHudStep.Visible
            : canPreviousHudStep && previousHudStep.Visible;
        return available && CanArmHudSteps();
    }

    private void RefreshHudStepInput()
    {
        bool armed = (previousHudStep.Visible || nextHudStep.Visible)
            && CanArmHudSteps();
        previousHudStep.SetArmed(armed && canPreviousHudStep && previousHudStep.Visible);
        nextHudStep.SetArmed(armed && canNextHudStep && nextHudStep.Visible);
    }

    /// <summary>
    /// Recording the token blocks repeat clicks on the same step until the page sends a new token;
    /// a 350 ms cooldown also applies.
    /// </summary>
    private void ClickHudStep(bool next)
    {
        if (!CanClickHudStep(next)) { return; }
        submittedHudStepToken = hudStepToken;
        nextHudStepClick = DateTime.UtcNow.AddMilliseconds(350);
        RefreshHudStepInput();
        Send(new { type = "hud-route-step",
            direction = next ? "next" : "previous", stepToken = hudStepToken });
    }

    /// <summary>
    /// Union of the HUD and any visible step buttons, used as the scan mask and passed to the
    /// mining HUD.
    /// </summary>
    private Rectangle FlightHudBounds()
    {
        if (!hud.Visible) { return Rectangle.Empty; }
        Rectangle bounds = hud.Bounds;
        if (previousHudStep.Visible) { bounds = Rectangle.Union(bounds, previousHudStep.Bounds); }
        if (nextHudStep.Visible) { bounds = Rectangle.Union(bounds, nextHudStep.Bounds); }
        return bounds;
    }

    private void RefreshMiningHud()
    {
        if (!CanScan(scanWindow))
        {
            ResetScanContext();
            return;
        }
        MiningScanMatch active = scanTracker.Current;
        // A stale scan is cleared while any pending observation is kept.
        if (active.IsValid && !scanTracker.IsFresh(DateTime.UtcNow)) { ClearScan(false); return; }
        // The mining HUD needs both a valid scan and a title from the page.
        if (!active.IsValid || scanTitle.Length == 0)
        {
            if (miningHud.Visible) { miningHud.Hide(); }
            return;
        }
        Rectangle currentClient;
        if (!Native.TryGetWindowClientBounds(scanWindow, out currentClient)
            || currentClient != scanClient)
        {
            ResetScanContext();
            return;
        }
        // Placement uses the scan bounds, the visible game area, the window's DPI and the flight
        // HUD rectangle.
        miningHud.ShowEstimate(scanTitle, scanDetail, active.Bounds,
            scanVisibleBounds, Native.GetDpiForWindow(scanWindow), FlightHudBounds());
    }

    private IntPtr CurrentGameWindow()
    {
        // lastGame counts only while it still belongs to the current game process.
        return gamePid != 0 && Native.WindowPid(lastGame) == gamePid ? lastGame : IntPtr.Zero;
    }

    /// <summary>
    /// Uses the game's visible client area when there is one, else the working area of the game's
    /// screen, else the working area of this form's screen.
    /// </summary>
    private Rectangle HudArea()
    {
        IntPtr game = CurrentGameWindow();
        if (game == IntPtr.Zero) { return Screen.FromHandle(Handle).WorkingArea; }
        Screen screen = Screen.FromHandle(game);
        Rectangle client;
        if (Native.TryGetWindowClientBounds(game, out client))
        {
            Rectangle visible = Rectangle.Intersect(client, screen.Bounds);
            if (visible.Width > 0 && visible.Height > 0) { return visible; }
        }
        return screen.WorkingArea;
    }

    /// <summary>
    /// Fits the HUD without a step row, shows a preview at its resolved position, hides the console
    /// with Form.Hide so consoleGame is kept, and hands focus to the game before showing the
    /// placement window.
    /// </summary>
    private void BeginHudPlacement()
    {
        if (!ready || placementWindow != null) { return; }
        Rectangle area = HudArea();
        hud.Fit(area.Size, 0);
        Point location = HudAnchor.Resolve(area, hud.Size, hudPosition, hudPlacement);
        Bitmap preview = hud.CreatePlacementPreview();
        placementWindow = new HudPlacementWindow(area, location, preview);
        placementWindow.FormClosed += FinishHudPlacement;
        Hide();
        // With placementWindow set, RefreshHud hides the live HUD and its buttons during
        // placement.
        RefreshHud();
        IntPtr game = CurrentGameWindow();
        if (game != IntPtr.Zero) { Native.SetForegroundWindow(game); }
        placementWindow.Show();
        placementWindow.Activate();
    }

    /// <summary>
    /// A saved anchor is stored and sent to the page; either way the console reopens, silently,
    /// over the same game window when that window still qualifies.
    /// </summary>
    private void FinishHudPlacement(object sender, FormClosedEventArgs e)
    {
        HudPlacementWindow completed = (HudPlacementWindow)sender;
        placementWindow = null;
        if (shuttingDown) { return; }
        if (completed.Saved)
        {
            HudAnchor anchor = completed.SavedAnchor;
            hudPlacement = anchor;
            Send(new { type = "hud-placement", x = anchor.X, y = anchor.Y });
            uiSounds.Play("accept");
        }
        else if (completed.Cancelled)
        {
            uiSounds.Play("dismiss");
        }
        OpenTablet(consoleGame, false);
    }

    /// <summary>
    /// Both axes must be numbers within 0..1; for example x 0.5 and y 1.2 gives null.
    /// </summary>
    private static HudAnchor? ReadPlacement(Dictionary<string, object> data)
    {
        object value;
        if (!data.TryGetValue("hudPlacement", out value)) { return null; }
        Dictionary<string, object> axes = value as Dictionary<string, object>;
        double x;
        double y;
        return axes != null && TryReadAxis(axes, "x", out x) && TryReadAxis(axes, "y", out y)
            ? new HudAnchor(x, y) : (HudAnchor?)null;
    }

    private static bool TryReadAxis(Dictionary<string, object> axes, string key, out double result)
    {
        // Starting at -1 makes a missing or non-numeric axis fail the range check.
        result = -1;
        object value;
        if (axes.TryGetValue(key, out value)
            && (value is double || value is decimal || value is int || value is long))
        {
            result = Convert.ToDouble(value);
        }
        return result >= 0 && result <= 1;
    }

    /// <summary>
    /// Accepts only the expected executable name inside a Bin64 folder whose parent holds one of
    /// two marker files, all compared without case.
    /// </summary>
    internal static bool IsGameExecutable(string executable)
    {
        if (string.IsNullOrEmpty(executable)
            || !string.Equals(Path.GetFileName(executable), "StarCitizen.exe",
                              StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string executableFolder = Path.GetDirectoryName(executable);
        if (string.IsNullOrEmpty(executableFolder)
            || !string.Equals(Path.GetFileName(executableFolder), "Bin64",
                              StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string root = Path.GetDirectoryName(executableFolder);
        return !string.IsNullOrEmpty(root)
            && (File.Exists(Path.Combine(root, "build_manifest.id"))
                || File.Exists(Path.Combine(root, "Data.p4k")));
    }

    /// <summary>
    /// Returns the first matching process id, or 0; each Process object is disposed whether or not
    /// it matched.
    /// </summary>
    private int FindGame()
    {
        foreach (Process process in Process.GetProcessesByName("StarCitizen"))
        {
            using (process)
            {
                if (IsGameExecutable(Native.ProcessPath(process.Id)))
                {
                    return process.Id;
                }
            }
        }
        return 0;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The flag and cancellation come first so async continuations and Send stop before
        // resources are disposed.
        shuttingDown = true;
        shutdownTransfers.Cancel();
        if (placementWindow != null) { placementWindow.Dispose(); }
        timer.Stop(); timer.Dispose();
        shortcutTimer.Dispose();
        hudStepTimer.Dispose();
        catalogStartupTimer.Dispose();
        trayIcon.Dispose();
        trayMenu.Dispose();
        uiSounds.Dispose();
        web.Dispose();
        // Startup recovery is cancelled before the catalog service is disposed.
        catalogs.CancelStartup();
        catalogs.Dispose();
        telemetry.Dispose();
        miningHud.Dispose();
        previousHudStep.Dispose();
        nextHudStep.Dispose();
        hud.Dispose();
        base.OnFormClosed(e);
    }
}
