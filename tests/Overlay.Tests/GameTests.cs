// End-to-end tests of the jobs that need the stand-in game (stubs/game), run through the harness.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public sealed class GameTests
{
    /// <summary>
    /// FNV-1a of the letters of the label the stand-in game shows, masked to 31 bits.
    /// </summary>
    private const int QuantaniumSignature = 1672184572;

    /// <summary>
    /// A stand-in game install in a temp folder, the processes started beside it and the overlay.
    /// </summary>
    private sealed class Session : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "game-" + Guid.NewGuid().ToString("N"));
        internal readonly List<Process> Started = new List<Process>();
        /// <summary>
        /// Window holds the window id that xdotool printed, and later commands pass it back to
        /// xdotool.
        /// </summary>
        internal string Window;
        internal OverlayApp App;
        internal Page Page;

        /// <summary>
        /// Makes the install; with labels, also a copy of the stand-in servers' data in Folder/data
        /// holding the matching mission-label pack.
        /// </summary>
        internal Session(bool labels = false)
        {
            Directory.CreateDirectory(Folder);
            // cp -r puts the copied folder at Folder/data, which make-install.py is then given as
            // its second argument.
            if (labels) { OverlayApp.Run("cp", "-r " + Path.Combine(OverlayApp.RepoRoot, "stubs", "servers", "data") + " " + Folder); }
            OverlayApp.Run("python3", Path.Combine(OverlayApp.RepoRoot, "stubs", "game", "make-install.py") + " " + Folder + (labels ? " " + Folder + "/data" : ""));
        }

        internal string Live { get { return Path.Combine(Folder, "StarCitizen", "LIVE"); } }

        /// <summary>
        /// Starts the game showing label, then the overlay, and waits for its page to be ready.
        /// </summary>
        internal static Session Start(string label = "")
        {
            // Start always uses the constructor without labels.
            Session session = new Session();
            try
            {
                session.StartGame(label);
                session.App = OverlayApp.Start();
                session.Page = session.App.Ready();
                return session;
            }
            catch (Exception)
            {
                // The session is disposed on failure, so the game and the overlay do not outlive a
                // failed start and the temp folder is removed.
                session.Dispose();
                throw;
            }
        }

        internal void StartGame(string label = "")
        {
            // The label is quoted so that an empty or spaced label still reaches the game as one
            // argument.
            Spawn(Path.Combine(Live, "Bin64", "StarCitizen.exe"), "\"" + label + "\"");
            // The anchored pattern matches only a window titled exactly Star Citizen. Window is
            // assigned inside the condition, so it holds the last search output once that output
            // is non-empty.
            OverlayApp.WaitUntil(() => (Window = OverlayApp.Run("xdotool", "search --onlyvisible --name \"^Star Citizen$\"")).Length > 0, "the game window");
        }

        internal Process Spawn(string file, string arguments)
        {
            // Standard input is redirected so that tests can write to a spawned process, as the
            // xclip clipboard owner does.
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true });
            Started.Add(process);
            return process;
        }

        /// <summary>
        /// Hides the console and focuses the game, then waits until the overlay sees the game in
        /// front (its shortcuts leave the paused state).
        /// </summary>
        internal void InFront()
        {
            Page.Post(new { type = "hide" });
            Page.WaitFor("console-presentation", m => !(bool)m["visible"]);
            OverlayApp.Run("xdotool", "windowfocus " + Window);
            Thread.Sleep(300);
            // Only the latest hotkey-settings message counts, and it must carry a glass object
            // whose paused flag is false.
            OverlayApp.WaitUntil(() => Page.Received.Last(m => Type(m) == "hotkey-settings")["glass"] is Dictionary<string, object> glass
                && !(bool)glass["paused"], "the game in front");
        }

        /// <summary>
        /// Does act, then waits for the page's next message of that type and gives it.
        /// </summary>
        internal Dictionary<string, object> After(Action act, string type)
        {
            // Counting first means a message of that type that arrived before act() is not taken
            // as the reply.
            int before = Page.Received.Count(m => Type(m) == type);
            act();
            OverlayApp.WaitUntil(() => Page.Received.Count(m => Type(m) == type) > before, type);
            // ElementAt(before) gives the first message that arrived after act(), not the latest
            // one.
            return Page.Received.Where(m => Type(m) == type).ElementAt(before);
        }

        internal Dictionary<string, object> Ask(object message, string type)
        {
            return After(() => Page.Post(message), type);
        }

        public void Dispose()
        {
            // The f key is released first, in case a test failed while holding it, as
            // NextStepSendsTheRouteStepOncePerToken does.
            OverlayApp.Run("xdotool", "keyup f");
            if (App != null) { App.Dispose(); }
            foreach (Process process in Started)
            {
                // Processes that already exited are only waited for. The others are killed before
                // the folder they run from is deleted.
                if (!process.HasExited) { process.Kill(); }
                process.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }
    }

    [Fact]
    public void PositionCaptureTakesTheGamesLineAndCopiesTheCommand()
    {
        using (Session session = Session.Start())
        {
            session.InFront();
            OverlayApp.Run("xdotool", "key Return");
            string position = (string)session.Page.WaitFor("snapshot")["text"];
            Assert.Equal(ClipboardText(), position);
            Assert.StartsWith("Coordinates: x:", position);

            // exec makes xclip replace the shell, so killing the started process stops xclip.
            // -quiet keeps it in the foreground serving the clipboard until then.
            Process other = session.Spawn("sh", "-c \"exec xclip -quiet -selection clipboard 2>/dev/null\"");
            other.StandardInput.Write("not a position");
            other.StandardInput.Close();
            OverlayApp.WaitUntil(() => ClipboardText() == "not a position", "other clipboard text");
            session.Page.Post(new { type = "read-position-clipboard" });
            Assert.Equal("no-coordinates", session.Page.WaitFor("position-clipboard-empty")["reason"]);

            // A fresh page must still get the last position, even though the clipboard now holds
            // other text.
            session.Page = session.App.Ready();
            Assert.Equal(position, session.Page.WaitFor("snapshot")["text"]);
            session.Page.Post(new { type = "copy-position-command", returnToGame = true });
            Assert.Equal(true, session.Page.WaitFor("position-command-copied")["copied"]);
            Assert.Equal("/showlocation", ClipboardText());
        }
    }

    [Fact]
    public void ConsoleShortcutOpensOverTheGameAndHidesAgain()
    {
        using (Session session = Session.Start())
        {
            session.InFront();
            Hold("Insert");
            session.Page.WaitFor("console-presentation", m => (bool)m["visible"] && (bool)m["inGame"]);
            Hold("Insert");
            session.Page.WaitFor("console-presentation", m => !(bool)m["visible"]);
            // Hiding with the shortcut must also hand focus back to the game window.
            OverlayApp.WaitUntil(() => OverlayApp.Run("xdotool", "getwindowfocus") == session.Window, "the focus back on the game");

            Hold("Insert");
            session.Page.WaitFor("console-presentation", m => (bool)m["visible"] && (bool)m["inGame"]);
            session.Spawn("xmessage", "elsewhere");
            string elsewhere = OverlayApp.VisibleWindow("xmessage");
            Stopwatch blurred = Stopwatch.StartNew();
            OverlayApp.Run("xdotool", "windowfocus " + elsewhere);
            session.Page.WaitFor("console-presentation", m => !(bool)m["visible"]);
            // Losing focus to another window hides the console, but not in under 450 ms.
            Assert.True(blurred.ElapsedMilliseconds >= 450);
        }
    }

    [Fact]
    public void NextStepSendsTheRouteStepOncePerToken()
    {
        using (Session session = Session.Start())
        {
            session.InFront();
            session.Page.Post(new
            {
                type = "hud", stepToken = "route-1:0", canPrevious = false, canNext = true,
                title = "Fly to Area18", detail = "1,204 km", direction = "↗", label = "STEP 1 OF 2",
            });
            OverlayApp.VisibleWindow("JumpGuide Game Overlay HUD");
            Rectangle next = OverlayApp.Geometry(OverlayApp.VisibleWindow("Next step"));
            // The pointer is put over the centre of the Next step button with f held down. The
            // pause then gives the overlay time to see f held before the clicks.
            OverlayApp.Run("xdotool", "mousemove " + (next.X + next.Width / 2) + " " + (next.Y + next.Height / 2) + " keydown f");
            Thread.Sleep(300);
            OverlayApp.Run("xdotool", "click 1 sleep 0.4 click 1 sleep 1 keyup f");
            Dictionary<string, object> step = session.Page.WaitFor("hud-route-step");
            Assert.Equal("next", step["direction"]);
            Assert.Equal("route-1:0", step["stepToken"]);
            // Two clicks 0.4 s apart under the same step token must send only one hud-route-step.
            Assert.Single(session.Page.Received, m => Type(m) == "hud-route-step");
        }
    }

    [Fact]
    public void HudPlacementSavesTheMovedAnchorAndEscapeCancels()
    {
        using (Session session = Session.Start())
        {
            session.InFront();
            session.Page.Post(new { type = "place-hud" });
            Rectangle preview = OverlayApp.Geometry(OverlayApp.VisibleWindow("Move JumpGuide Game Overlay HUD"));
            // Enter would press the focused Cancel button, so Save position is clicked.
            OverlayApp.Run("xdotool", "key Left Left Down mousemove " + (preview.Right - 49) + " " + (preview.Bottom - 18) + " click 1");
            Dictionary<string, object> placed = session.Page.WaitFor("hud-placement");
            // The expected anchor is computed with HudAnchor.FromLocation from the preview
            // window's final geometry, relative to the game window, and compared to 9 decimal
            // places.
            HudAnchor moved = HudAnchor.FromLocation(OverlayApp.Geometry(session.Window),
                new Size(preview.Width, preview.Height - 38), new Point(preview.X - 2, preview.Y + 1));
            Assert.Equal(moved.X, Convert.ToDouble(placed["x"]), 9);
            Assert.Equal(moved.Y, Convert.ToDouble(placed["y"]), 9);

            session.Page.Post(new { type = "place-hud" });
            OverlayApp.VisibleWindow("Move JumpGuide Game Overlay HUD");
            // Escape closes the placement preview and shows the console again without sending a
            // second hud-placement.
            Assert.True((bool)session.After(() => OverlayApp.Run("xdotool", "key Escape"), "console-presentation")["visible"]);
            Assert.Single(session.Page.Received, m => Type(m) == "hud-placement");
        }
    }

    [Fact]
    public void MiningScanReportsTheLabelAndShowsTheEstimate()
    {
        using (Session session = Session.Start("QUANTANIUM"))
        {
            // The scan is enabled before the game comes to the front. The wait allows 30 s, since
            // a scan reports a signature only when it is above zero.
            session.Page.Post(new { type = "preferences", hud = true, scanEnabled = true, scanSide = "center" });
            session.InFront();
            Dictionary<string, object> scan = session.Page.WaitFor("mining-scan", m => (int)m["signature"] > 0, 30000);
            Assert.Equal(QuantaniumSignature, scan["signature"]);
            // The estimate message echoes the scan's generation, and the estimate window must then
            // appear.
            session.Page.Post(new { type = "mining-hud", generation = scan["generation"], title = "Quantanium", detail = "About 2,400 aUEC" });
            OverlayApp.VisibleWindow("JumpGuide Mining Estimate");
        }
    }

    [Fact]
    public void MissionLabelsFromADataUpdateAreEnabledAndRestored()
    {
        using (Session session = new Session(true))
        {
            string root = session.Folder;
            // publish.py builds a release from the copied data into Folder/out with revision
            // 900000001. The overlay then downloads that release from a local python http.server.
            OverlayApp.Run("python3", Path.Combine(OverlayApp.RepoRoot, "stubs", "servers", "publish.py") + " " + root + "/out --data " + root + "/data --revision 900000001");
            // Port 0 makes the system pick a free port, which is released at once for the server
            // to bind.
            TcpListener probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            session.Spawn("python3", "-m http.server --bind 127.0.0.1 " + port + " --directory " + root + "/out");
            session.App = OverlayApp.Start(new Dictionary<string, string> { { "OVERLAY_CATALOG_ROOT", "http://127.0.0.1:" + port + "/" } });
            session.Page = session.App.Ready();
            string preference = Path.Combine(session.App.Home, ".local", "share", "SCGPS", "MissionLocalization", "game-folder.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(preference));
            File.WriteAllText(preference, Path.Combine(session.Folder, "StarCitizen"));
            session.Page.Post(new { type = "download-catalogs" });
            session.Page.WaitFor("catalog-update", m => (string)m["status"] == "ready", 60000);
            // The downloaded data takes effect only after the overlay restarts, so the test waits
            // for the exit and then for the relaunched page.
            session.Page.Post(new { type = "restart-catalogs" });
            Assert.True(session.App.WaitForExit(30000));
            session.Page = session.App.Ready();

            string ini = Path.Combine(session.Live, "data", "Localization", "english", "global.ini");
            string config = Path.Combine(session.Live, "USER.cfg");
            // USER.cfg is written first so the test can check that enabling appends only the
            // g_language line and disabling restores the file exactly.
            File.WriteAllText(config, "r_DisplayInfo = 1\r\n");
            Dictionary<string, object> state = session.Ask(new { type = "mission-labels-status" }, "mission-localization");
            Assert.Equal("available", Live(state)["status"]);

            state = session.Ask(new { type = "set-mission-labels", channel = "LIVE", enabled = true }, "mission-localization");
            Assert.Equal("Mission labels are enabled for the next game launch.", state["message"]);
            Assert.Equal("enabled", Live(state)["status"]);
            Assert.Contains("mission_Delivery_Title_001=[Cargo] Local Delivery\r\n", File.ReadAllText(ini));
            Assert.Contains("mission_Bounty_Title_002=[Combat] Bounty Hunter: Low Risk Target (LRT)\r\n", File.ReadAllText(ini));
            Assert.Equal("r_DisplayInfo = 1\r\ng_language = english\r\n", File.ReadAllText(config));

            state = session.Ask(new { type = "set-mission-labels", channel = "LIVE", enabled = false }, "mission-localization");
            Assert.Equal("Mission labels are off for the next game launch.", state["message"]);
            Assert.False(File.Exists(ini));
            Assert.Equal("r_DisplayInfo = 1\r\n", File.ReadAllText(config));

            // While the game runs, enabling is refused and global.ini is not written.
            session.StartGame();
            state = session.Ask(new { type = "set-mission-labels", channel = "LIVE", enabled = true }, "mission-localization");
            Assert.Equal("Close Star Citizen before applying or restoring mission labels.", state["message"]);
            Assert.False(File.Exists(ini));
        }
    }

    [Fact]
    public void TelemetryRelaysNewGameLogLinesAndReplaysTheLast()
    {
        using (Session session = Session.Start())
        {
            // Telemetry must report running before lines are produced, or the first lines could be
            // missed.
            session.Page.WaitFor("telemetry-status", m => (bool)m["running"], 20000);
            session.InFront();
            Thread.Sleep(1500);
            string line = null;
            for (int count = 1; count <= 2; count++)
            {
                // Each Return makes the game append one line to Game.log. The wait matches the
                // line count to the loop count, so each pass checks exactly the newest line.
                OverlayApp.Run("xdotool", "key Return");
                OverlayApp.WaitUntil(() => File.Exists(Path.Combine(session.Live, "Game.log"))
                    && File.ReadAllLines(Path.Combine(session.Live, "Game.log")).Length == count, "a Game.log line");
                line = File.ReadAllLines(Path.Combine(session.Live, "Game.log")).Last();
                session.Page.WaitFor("telemetry", m => (string)m["line"] == line);
            }
            // A fresh page must get the running status and the last relayed line replayed.
            session.Page = session.App.Ready();
            Assert.Equal(true, session.Page.WaitFor("telemetry-status")["running"]);
            Assert.Equal(line, session.Page.WaitFor("telemetry")["line"]);
        }
    }

    private static Dictionary<string, object> Live(Dictionary<string, object> state)
    {
        // First throws when no channel has the id LIVE, which fails the test.
        return ((System.Collections.IEnumerable)state["channels"]).Cast<Dictionary<string, object>>().First(c => (string)c["id"] == "LIVE");
    }

    private static string Type(Dictionary<string, object> message)
    {
        // as gives null when the type is missing a string value, so such messages match no type.
        return message["type"] as string;
    }

    /// <summary>
    /// Holds a key, then leaves it up, each long enough for the overlay's 20 ms key polling to see.
    /// </summary>
    private static void Hold(string key)
    {
        OverlayApp.Run("xdotool", "keydown " + key + " sleep 0.15 keyup " + key + " sleep 0.5");
    }

    private static string ClipboardText()
    {
        // timeout stops xclip after 5 s if it does not return.
        return OverlayApp.Run("timeout", "5 xclip -o -selection clipboard");
    }
}
