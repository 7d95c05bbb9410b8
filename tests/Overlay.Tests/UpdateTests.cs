// End-to-end tests of the software update check and the guide-data update against the stand-in servers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

public sealed class UpdateTests
{
    /// <summary>
    /// A temp folder filled by stubs/servers/publish.py and served by python3's http.server on a free port.
    /// </summary>
    private sealed class Servers : IDisposable
    {
        private readonly Process http;
        /// <summary>
        /// The GUID keeps each Servers instance in its own folder, so parallel or leftover runs
        /// never share published files.
        /// </summary>
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "overlay-servers-" + Guid.NewGuid().ToString("N"));
        internal readonly string Root;

        internal Servers()
        {
            Directory.CreateDirectory(Folder);
            // Binding to port 0 lets the system pick a free port, which is read and released so
            // http.server can bind it; Root ends in a slash so file names append directly.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Root = "http://127.0.0.1:" + port + "/";
            http = Python("-m", "http.server", "--bind", "127.0.0.1", port.ToString(), "--directory", Folder);
            // Polls a connection every 100 ms; the exception filter lets the 101st failure
            // (attempt 100) escape, so startup fails after about 10 s instead of looping forever.
            for (int attempt = 0; ; attempt++)
            {
                try { using (new TcpClient("127.0.0.1", port)) { return; } }
                catch (SocketException) when (attempt < 100) { Thread.Sleep(100); }
            }
        }

        /// <summary>
        /// Runs publish.py with the served folder as its first argument, followed by the caller's
        /// flags, and fails the test unless it exits with code 0 within 30 s, naming the flags in
        /// the message.
        /// </summary>
        internal void Publish(params string[] args)
        {
            List<string> all = new List<string> { Path.Combine(OverlayApp.RepoRoot, "stubs", "servers", "publish.py"), Folder };
            all.AddRange(args);
            using (Process publish = Python(all.ToArray()))
            {
                Assert.True(publish.WaitForExit(30000) && publish.ExitCode == 0, "publish.py " + string.Join(" ", args));
            }
        }

        private static Process Python(params string[] args)
        {
            // Each argument is wrapped in double quotes and joined by spaces into one command
            // line.
            ProcessStartInfo start = new ProcessStartInfo("python3", string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            Process process = Process.Start(start);
            // Output and error are redirected, so both are read asynchronously to keep the child
            // from blocking on a full pipe.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, which is
            // ignored so the folder is still deleted.
            try { http.Kill(); http.WaitForExit(5000); } catch (InvalidOperationException) { }
            http.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Posts a catalog request and gives the catalog-update that ends it.</summary>
    private static Dictionary<string, object> CatalogResult(Page page, string request)
    {
        page.Post(new { type = request });
        // Skips the interim "checking" messages and returns the first catalog-update with any
        // other status, waiting up to 30 s.
        return page.WaitFor("catalog-update", m => !Equals(m["status"], "checking"), 30000);
    }

    /// <summary>Waits until nothing listens on the port: an instance that was not started by the harness has closed.</summary>
    private static void WaitUntilClosed(int port)
    {
        // Tries up to 300 times at 100 ms, about 30 s; a refused connection means the port is
        // free, while a successful one means something still listens.
        for (int attempt = 0; attempt < 300; attempt++)
        {
            try { using (new TcpClient("127.0.0.1", port)) { } }
            catch (SocketException) { return; }
            Thread.Sleep(100);
        }
        throw new TimeoutException("The instance on port " + port + " did not close.");
    }

    [Fact]
    public void SoftwareUpdateCheckReportsTheFeed()
    {
        using (Servers servers = new Servers())
        using (OverlayApp app = OverlayApp.Start(new Dictionary<string, string> { { "OVERLAY_RELEASE_FEED", servers.Root + "release.json" } }))
        {
            Page page = app.Ready();
            Version running = new Version((string)page.WaitFor("host-ready")["appVersion"]);
            // Bumps only the third part, so a running 1.4.2 gives "1.4.3"; ToString(3) keeps
            // exactly three parts to match the feed.
            string newer = new Version(running.Major, running.Minor, running.Build + 1).ToString(3);

            page.Post(new { type = "check-updates" });
            Dictionary<string, object> result = page.WaitFor("update-result");
            // Nothing is published yet, so the feed is absent and the posted check reports
            // "no-release", flagged as manual.
            Assert.Equal("no-release", result["status"]);
            Assert.Equal(true, result["manual"]);

            // Publishing the running version itself must give "current", not "available".
            servers.Publish("--feed-version", running.ToString(3));
            page.Post(new { type = "check-updates" });
            Assert.Equal("current", page.WaitFor("update-result")["status"]);

            servers.Publish("--feed-version", newer, "--note", "Faster scans.");
            page.Post(new { type = "check-updates" });
            result = page.WaitFor("update-result");
            Assert.Equal("available", result["status"]);
            Dictionary<string, object> release = (Dictionary<string, object>)result["release"];
            Assert.Equal(newer, release["version"]);
            Assert.Equal("Faster scans.", ((IList)release["notes"])[0]);
        }
    }

    [Fact]
    public void GuideDataIsDownloadedTriedConfirmedAndRecovered()
    {
        using (Servers servers = new Servers())
        using (OverlayApp app = OverlayApp.Start(new Dictionary<string, string> { { "OVERLAY_CATALOG_ROOT", servers.Root } }))
        {
            servers.Publish("--revision", "1");
            Page page = app.Ready();
            Assert.Equal("available", CatalogResult(page, "check-catalog-updates")["status"]);
            Dictionary<string, object> result = CatalogResult(page, "download-catalogs");
            Assert.Equal("ready", result["status"]);
            Assert.Equal(1, result["revision"]);
            // Waits for a downloading progress message whose received byte count equals the total,
            // proving the download was reported through to the end.
            page.WaitFor("catalog-progress", m => Equals(m["stage"], "downloading") && Equals(m["bytesReceived"], m["totalBytes"]));

            // The program closes and starts again by itself; its page's ready confirms the new data.
            page.Post(new { type = "restart-catalogs" });
            // restart-catalogs makes the started process exit; its output is the failure message
            // if it does not exit within 30 s.
            Assert.True(app.WaitForExit(30000), app.Output);
            page = app.Ready();
            Dictionary<string, object> ready = page.WaitFor("host-ready");
            Assert.Equal(1, ready["activeCatalogRevision"]);
            Assert.Null(ready["catalogRecovery"]);
            page.Post(new { type = "quit" });
            // The restarted instance was not launched by this harness, so quitting it is confirmed
            // by its port closing.
            WaitUntilClosed(app.Port);

            // Reusing the first run's HOME lets the later instance see the revision 1 data already
            // stored there.
            Dictionary<string, string> environment = new Dictionary<string, string> { { "OVERLAY_CATALOG_ROOT", servers.Root }, { "HOME", app.Home } };
            using (OverlayApp later = OverlayApp.Start(environment))
            {
                page = later.Ready();
                Assert.Equal(1, page.WaitFor("host-ready")["activeCatalogRevision"]);

                // Revision 2 is staged and tried, but its page never says ready within 15 s.
                servers.Publish("--revision", "2");
                Assert.Equal("ready", CatalogResult(page, "download-catalogs")["status"]);
                page.Post(new { type = "restart-catalogs" });
                Assert.True(later.WaitForExit(30000), later.Output);
                later.Load();
                // 17 s outlasts the 15 s window, so the tried revision 2 is given up before the
                // page is checked.
                Thread.Sleep(17000);
                page = later.Ready(checkData: true);
                ready = page.WaitFor("host-ready");
                Assert.Equal(1, ready["activeCatalogRevision"]);
                // Revision 1 stays active while revision 2 is recorded as rejected, with recovery
                // details present.
                Assert.Equal(2, ready["rejectedCatalogRevision"]);
                Assert.NotNull(ready["catalogRecovery"]);

                result = page.WaitFor("catalog-update");
                Assert.Equal("rejected", result["status"]);
                Assert.Equal(2, result["revision"]);
                // The rejection arrives unasked, so it is reported with manual false.
                Assert.Equal(false, result["manual"]);
                result = CatalogResult(page, "check-catalog-updates");
                Assert.Equal("available", result["status"]);
                Assert.Equal(2, result["revision"]);
                // Checking again offers revision 2 once more, with a message that starts with
                // "Retry".
                Assert.StartsWith("Retry", (string)result["message"]);
            }
        }
    }
}
