// End-to-end harness: starts the built Overlay.exe under Mono and speaks to it through the WebView2 stand-in as the page does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// OverlayApp owns one child app process, its HOME folder, its port and every Page loaded against
/// it. Dispose tears all of these down, so each Start should be paired with a using block or a
/// Dispose call.
/// </summary>
internal sealed class OverlayApp : IDisposable
{
    /// <summary>
    /// This is a single shared client with no timeout, used only for event streams that stay open
    /// for a page's whole life. Documents and posts go through Page.Http, which keeps a 30 s limit.
    /// </summary>
    private static readonly HttpClient Events = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// The two async reader callbacks append here from other threads, so every access locks on this
    /// builder.
    /// </summary>
    private readonly StringBuilder output = new StringBuilder();
    private readonly List<Page> pages = new List<Page>();

    static OverlayApp()
    {
        // Each page holds one event connection open to the same host while posts go out beside it.
        // The per-host limit is raised so those requests do not queue behind each other.
        ServicePointManager.DefaultConnectionLimit = 100;
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        // Climbs parent folders from the test binaries until one holds src/Overlay.csproj, and
        // treats that folder as the repository root.
        while (!File.Exists(Path.Combine(folder, "src", "Overlay.csproj"))) { folder = Path.GetDirectoryName(folder); }
        RepoRoot = folder;
        AppFolder = Path.Combine(folder, "src", "bin", "Debug", "net48");
    }

    internal static string RepoRoot { get; }
    internal static string AppFolder { get; }
    internal string Home { get; private set; }
    internal int Port { get; private set; }
    internal Process Process { get; private set; }
    internal string Output { get { lock (output) { return output.ToString(); } } }

    /// <summary>
    /// Fresh HOME and port; extra environment variables (may be null). A HOME among them is used instead of a fresh
    /// one (and deleted on Dispose too).
    /// </summary>
    internal static OverlayApp Start(IDictionary<string, string> environment, params string[] args)
    {
        // A HOME supplied by the caller wins. Otherwise a unique temp folder is named with a GUID,
        // and Dispose deletes it in either case.
        string home;
        if (environment == null || !environment.TryGetValue("HOME", out home))
        {
            home = Path.Combine(Path.GetTempPath(), "overlay-" + Guid.NewGuid().ToString("N"));
        }
        Directory.CreateDirectory(home);
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The arguments are joined with single spaces and not quoted, so an argument containing a
        // space reaches the app as several.
        ProcessStartInfo start = new ProcessStartInfo("mono",
            "--debug \"" + Path.Combine(AppFolder, "Overlay.exe") + "\" " + string.Join(" ", args))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppFolder,
        };
        // Inherited values of these are dropped so the runner's own settings never reach the
        // child. The caller may still set them, because its environment is applied after this.
        foreach (string name in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "WEBVIEW2_STANDIN_BROWSER" }) { start.EnvironmentVariables.Remove(name); }
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["WEBVIEW2_STANDIN_PORT"] = port.ToString();
        // Applied last, so a caller entry overrides the HOME and port set just above.
        foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>()) { start.EnvironmentVariables[pair.Key] = pair.Value; }
        OverlayApp app = new OverlayApp { Home = home, Port = port, Process = new Process { StartInfo = start } };
        // Stdout and stderr lines land in one buffer in arrival order. The null Data that marks
        // the end of a stream is skipped.
        DataReceivedEventHandler collect = (sender, e) => { if (e.Data != null) { lock (app.output) { app.output.AppendLine(e.Data); } } };
        app.Process.OutputDataReceived += collect;
        app.Process.ErrorDataReceived += collect;
        app.Process.Start();
        // Both pipes are drained continuously so a chatty app never blocks on a full pipe. The
        // reads can only begin after Start.
        app.Process.BeginOutputReadLine();
        app.Process.BeginErrorReadLine();
        return app;
    }

    internal static OverlayApp Start(params string[] args) { return Start(null, args); }

    /// <summary>Loads the document and opens the event stream; retries until the stand-in answers (up to 30 s).</summary>
    internal Page Load()
    {
        string root = "http://127.0.0.1:" + Port;
        DateTime deadline = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            try
            {
                using (HttpResponseMessage document = Page.Http.GetAsync(root + "/app/index.html").Result)
                {
                    if (document.IsSuccessStatusCode)
                    {
                        // ResponseHeadersRead returns as soon as headers arrive, leaving the
                        // endless body for Page to stream. The response is not disposed here
                        // because Page owns it.
                        HttpResponseMessage events = Events.GetAsync(root + "/webview2/events", HttpCompletionOption.ResponseHeadersRead).Result;
                        Page page = new Page(root, events.EnsureSuccessStatusCode());
                        // Registered so Dispose closes the page's stream along with the app.
                        lock (pages) { pages.Add(page); }
                        return page;
                    }
                }
            }
            catch (AggregateException) { }
            // The collected app output is put in the timeout message so a startup failure can be
            // seen in the test log.
            if (DateTime.UtcNow >= deadline) { throw new TimeoutException("The stand-in did not serve the page.\n" + Output); }
            Thread.Sleep(200);
        }
    }

    /// <summary>Load, post ready, wait for host-ready (left untaken for the test's own WaitFor).</summary>
    internal Page Ready(bool checkSoftware = false, bool checkData = false)
    {
        Page page = Load();
        // Posting right after Load is safe because the event stream is already open, so the host's
        // reply is collected even if it arrives before WaitFor starts.
        page.Post(new { type = "ready", checkSoftware, checkData });
        page.WaitFor("host-ready", null, 20000, false);
        return page;
    }

    internal bool WaitForExit(int milliseconds) { return Process.WaitForExit(milliseconds); }

    /// <summary>
    /// Runs a command (xdotool) to its end and gives its trimmed output. A busy Xvfb refuses a connection now and
    /// then, so a command that could not open the display is run again.
    /// </summary>
    internal static string Run(string file, string arguments)
    {
        // Runs at most 10 times. The tenth attempt returns its output even if the display still
        // could not be opened.
        for (int attempt = 1; ; attempt++)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments)
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                // Stderr is read asynchronously while stdout is read to its end, so neither pipe
                // can fill and stall the child.
                System.Threading.Tasks.Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (attempt < 10 && error.Result.Contains("open display")) { continue; }
                return output.Trim();
            }
        }
    }

    internal static string VisibleWindow(string title)
    {
        string window = null;
        // The title is anchored with ^ and $ for an exact match but is not escaped, so regex
        // characters in it take effect. Empty output means no such window yet, and WaitUntil keeps
        // retrying; the id comes from the last evaluation.
        WaitUntil(() => (window = Run("xdotool", "search --onlyvisible --name \"^" + title + "$\"").Split('\n')[0]).Length > 0, title);
        return window;
    }

    internal static Rectangle Geometry(string window)
    {
        // The --shell output is KEY=value lines and is already trimmed, so there is no empty last
        // line. Only X, Y, WIDTH and HEIGHT are used.
        Dictionary<string, int> shell = Run("xdotool", "getwindowgeometry --shell " + window).Split('\n')
            .Select(line => line.Split('=')).ToDictionary(pair => pair[0], pair => int.Parse(pair[1]));
        return new Rectangle(shell["X"], shell["Y"], shell["WIDTH"], shell["HEIGHT"]);
    }

    /// <summary>
    /// Polls every 100 ms. The deadline is checked only after a failed check, so the condition
    /// always gets at least one evaluation.
    /// </summary>
    internal static void WaitUntil(Func<bool> condition, string what, int milliseconds = 15000)
    {
        Stopwatch elapsed = Stopwatch.StartNew();
        while (!condition())
        {
            if (elapsed.ElapsedMilliseconds > milliseconds) { throw new TimeoutException("Timed out waiting for " + what); }
            Thread.Sleep(100);
        }
    }

    public void Dispose()
    {
        // Closing the event streams first ends the pages' reader threads.
        lock (pages) { pages.ForEach(page => page.Dispose()); }
        // Kills every process whose command line mentions Overlay.exe and whose environment holds
        // exactly this HOME. This reaches the started app and any Overlay.exe it spawned with the
        // same HOME, and leaves other tests' instances alone. Processes that vanish or cannot be
        // read mid-scan are skipped by the catch.
        foreach (string folder in Directory.GetDirectories("/proc"))
        {
            int pid;
            try
            {
                if (int.TryParse(Path.GetFileName(folder), out pid)
                    && File.ReadAllText(Path.Combine(folder, "cmdline")).Contains("Overlay.exe")
                    && File.ReadAllText(Path.Combine(folder, "environ")).Split('\0').Contains("HOME=" + Home))
                {
                    using (Process process = Process.GetProcessById(pid)) { process.Kill(); process.WaitForExit(5000); }
                }
            }
            catch (Exception) { }
        }
        Process.Dispose();
        try { Directory.Delete(Home, true); } catch (DirectoryNotFoundException) { }
    }
}

/// <summary>
/// Page stands for one loaded document. A background thread appends host events to a list, and
/// tests post messages and wait for received ones.
/// </summary>
internal sealed class Page : IDisposable
{
    internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// The list only grows, so an index into it stays valid. That lets taken record by index which
    /// messages a taking WaitFor has already returned.
    /// </summary>
    private readonly List<Dictionary<string, object>> received = new List<Dictionary<string, object>>();
    private readonly HashSet<int> taken = new HashSet<int>();
    private readonly string root;
    private readonly HttpResponseMessage events;

    internal Page(string root, HttpResponseMessage events)
    {
        this.root = root;
        this.events = events;
        StreamReader reader = new StreamReader(events.Content.ReadAsStreamAsync().Result, Encoding.UTF8);
        new Thread(() =>
        {
            try
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Only server-sent data lines that carry a JSON object are kept. Substring(6)
                    // drops "data: ", so data: {"type":"ready"} becomes {"type":"ready"}.
                    if (!line.StartsWith("data: {")) { continue; }
                    // PulseAll wakes any WaitFor sleeping on the same lock so it rescans.
                    lock (received) { received.Add(json.Deserialize<Dictionary<string, object>>(line.Substring(6))); Monitor.PulseAll(received); }
                }
            }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while new events arrive.
    /// </summary>
    internal IReadOnlyList<Dictionary<string, object>> Received { get { lock (received) { return received.ToList(); } } }

    internal void Post(object message)
    {
        // Blocks until the host accepts the post and throws on a non-success status.
        Http.PostAsync(root + "/webview2/message", new StringContent(json.Serialize(message), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
    }

    /// <summary>Next message of that type (and match) not yet taken; throws with the types received on timeout.</summary>
    internal Dictionary<string, object> WaitFor(string type, Func<Dictionary<string, object>, bool> match = null, int timeoutMs = 10000)
    {
        return WaitFor(type, match, timeoutMs, true);
    }

    internal Dictionary<string, object> WaitFor(string type, Func<Dictionary<string, object>, bool> match, int timeoutMs, bool take)
    {
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (received)
        {
            while (true)
            {
                // The scan starts from the beginning each time, so the earliest untaken match in
                // arrival order wins.
                for (int i = 0; i < received.Count; i++)
                {
                    if (taken.Contains(i) || !Equals(received[i]["type"], type) || (match != null && !match(received[i]))) { continue; }
                    if (take) { taken.Add(i); }
                    return received[i];
                }
                TimeSpan left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    throw new TimeoutException("No " + type + " message; received: "
                        + string.Join(", ", received.Select(message => message["type"])));
                }
                // Wait releases the lock until a new event is pulsed in or the remaining time runs
                // out; then the whole list is scanned again.
                Monitor.Wait(received, left);
            }
        }
    }

    /// <summary>
    /// Disposing the response closes its stream, which stops the reader thread.
    /// </summary>
    public void Dispose() { events.Dispose(); }
}
