// End-to-end tests of the program's start: handshake, Windows startup, shortcuts, background and demo start, preferences, open website and quit.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Each test starts the real program through OverlayApp and drives it through page messages,
/// xdotool and the registry files written under its HOME.
/// </summary>
public class StartTests
{
    private static string RunEntries(OverlayApp app)
    {
        // Under Mono the registry lives in files below HOME, so the startup entry shows up in
        // values.xml files there; with no folder there are no entries.
        string folder = Path.Combine(app.Home, ".mono", "registry", "CurrentUser");
        return Directory.Exists(folder)
            ? string.Concat(Directory.GetFiles(folder, "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText))
            : "";
    }

    [Fact]
    public void ReadyPageGetsTheHandshake()
    {
        using (OverlayApp app = OverlayApp.Start())
        {
            Page page = app.Ready();
            Dictionary<string, object> ready = page.WaitFor("host-ready");
            Assert.Equal(typeof(Tablet).Assembly.GetName().Version.ToString(3), ready["appVersion"]);
            Assert.True(ready.ContainsKey("activeCatalogRevision"));
            Assert.Equal(true, page.WaitFor("console-presentation")["visible"]);
            // A non-empty xdotool result means a console window with that name is visible.
            Assert.NotEqual("", OverlayApp.Run("xdotool", "search --onlyvisible --name \"JumpGuide Game Overlay\"").Trim());
            Assert.Equal("Scroll Lock", ((Dictionary<string, object>)page.WaitFor("hotkey-settings")["hud"])["label"]);
            Assert.Equal(true, page.WaitFor("windows-startup")["available"]);
        }
    }

    [Fact]
    public void WindowsStartupIsAddedRemovedAndRemovedByFlag()
    {
        using (OverlayApp app = OverlayApp.Start())
        {
            Page page = app.Ready();
            page.WaitFor("windows-startup");
            // Each change is answered with a fresh windows-startup message carrying the new state.
            page.Post(new { type = "set-windows-startup", enabled = true });
            Assert.Equal(true, page.WaitFor("windows-startup")["enabled"]);
            // The quote is XML-escaped because values.xml is XML; the entry starts the program
            // with --background.
            Assert.Contains("Overlay.exe&quot; --background", RunEntries(app));
            page.Post(new { type = "set-windows-startup", enabled = false });
            Assert.Equal(false, page.WaitFor("windows-startup")["enabled"]);
            Assert.DoesNotContain("Overlay.exe", RunEntries(app));

            page.Post(new { type = "set-windows-startup", enabled = true });
            // The predicate skips earlier messages until one reports startup as enabled.
            page.WaitFor("windows-startup", message => Equals(message["enabled"], true));
            // A second process with the same HOME and --remove-startup exits with code 0 and
            // removes the entry the first process added.
            using (OverlayApp remover = OverlayApp.Start(new Dictionary<string, string> { { "HOME", app.Home } }, "--remove-startup"))
            {
                Assert.True(remover.WaitForExit(30000), remover.Output);
                Assert.Equal(0, remover.Process.ExitCode);
                Assert.DoesNotContain("Overlay.exe", RunEntries(app));
            }
        }
    }

    [Fact]
    public void HudShortcutIsSetPressedRefusedAndReset()
    {
        using (OverlayApp app = OverlayApp.Start())
        {
            Page page = app.Ready();
            string file = Path.Combine(app.Home, ".local", "share", "SCGPS", "hotkeys.json");
            // The message and the stored file show 0x77 with modifiers 2 as Ctrl+F8, saved as 119.
            page.Post(new { type = "set-hotkey", action = "hud", key = 0x77, modifiers = 2 });
            Dictionary<string, object> hud = (Dictionary<string, object>)page.WaitFor("hotkey-settings", m => Equals(m["message"], "HUD uses Ctrl+F8."))["hud"];
            Assert.Equal(true, hud["registered"]);
            Assert.Contains("\"hud\":{\"key\":119,\"modifiers\":2}", File.ReadAllText(file));

            // A plain letter is refused, and the message lists the allowed keys.
            page.Post(new { type = "set-hotkey", action = "hud", key = 65, modifiers = 0 });
            page.WaitFor("hotkey-settings", m => ((string)m["message"]).StartsWith("Choose Insert, Scroll Lock"));

            // The key press reaches the Ctrl+F8 binding, which shows the refused letter did not
            // replace it.
            OverlayApp.Run("xdotool", "key ctrl+F8");
            Assert.Equal(false, page.WaitFor("hud-toggle")["enabled"]);

            page.Post(new { type = "reset-hotkey", action = "hud" });
            page.WaitFor("hotkey-settings", m => Equals(m["message"], "HUD uses Scroll Lock."));
            // Reset restores Scroll Lock, stored as 145.
            Assert.Contains("\"hud\":{\"key\":145,\"modifiers\":0}", File.ReadAllText(file));
        }
    }

    [Fact]
    public void BackgroundStartShowsNoWindowButServesThePage()
    {
        using (OverlayApp app = OverlayApp.Start("--background"))
        {
            Page page = app.Ready();
            // A background start still serves the page and reports the console hidden, and no
            // window with that name is visible.
            Assert.Equal(false, page.WaitFor("console-presentation")["visible"]);
            Assert.Equal("", OverlayApp.Run("xdotool", "search --onlyvisible --name \"JumpGuide Game Overlay\"").Trim());
        }
    }

    [Fact]
    public void DemoFlightShowsTheHudWithNoGame()
    {
        using (OverlayApp app = OverlayApp.Start("--demo"))
        {
            Page page = app.Ready();
            // --demo sets startDemo in the handshake; the hud message posted next is marked as
            // demo and carries the step's text.
            Assert.Equal(true, page.WaitFor("host-ready")["startDemo"]);
            page.Post(new
            {
                type = "hud", demo = true, stepToken = "", canPrevious = false, canNext = false,
                title = "Fly to Area18", detail = "48.2 km", direction = "↑", label = "DEMO FLIGHT",
            });
            // After the console is hidden, the HUD window must still be found visible.
            page.Post(new { type = "hide" });
            OverlayApp.VisibleWindow("JumpGuide Game Overlay HUD");
        }
    }

    [Fact]
    public void WiderGlassPreferenceWidensTheConsole()
    {
        using (OverlayApp app = OverlayApp.Start())
        {
            Page page = app.Ready();
            string console = OverlayApp.VisibleWindow("JumpGuide Game Overlay");
            int before = OverlayApp.Geometry(console).Width;
            page.Post(new { type = "preferences", glassWidth = 140 });
            // The width is polled because the console may take a moment to resize.
            OverlayApp.WaitUntil(() => OverlayApp.Geometry(console).Width > before, "a wider console");
        }
    }

    /// <summary>
    /// Mono 6.8 cannot open a URL through the shell (its handler lookup returns failure after finding xdg-open), so
    /// here the program takes its own error path and tells the user.
    /// </summary>
    [Fact]
    public void OpenWebsiteTellsWhenNoBrowserOpens()
    {
        using (OverlayApp app = OverlayApp.Start())
        {
            Page page = app.Ready();
            string search = "search --onlyvisible --name \"JumpGuide Game Overlay\"";
            // One window is visible before the request; the second window that appears is the
            // program's notice that no browser opened.
            Assert.Single(OverlayApp.Run("xdotool", search).Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries));
            page.Post(new { type = "open-jumpguide" });
            OverlayApp.WaitUntil(() => OverlayApp.Run("xdotool", search).Contains("\n"), "a second window", 10000);
            Assert.Equal(2, OverlayApp.Run("xdotool", search).Split(new[] { '\n' }, System.StringSplitOptions.RemoveEmptyEntries).Length);
        }
    }

    [Fact]
    public void QuitEndsTheProgram()
    {
        using (OverlayApp app = OverlayApp.Start())
        {
            app.Ready().Post(new { type = "quit" });
            // The program's output serves as the failure message, so a hang shows what it printed.
            Assert.True(app.WaitForExit(20000), app.Output);
            Assert.Equal(0, app.Process.ExitCode);
        }
    }
}
