// Unit tests of TelemetrySidecar with throwaway sidecar scripts written into a temp app folder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// TelemetrySidecar hands work to ui, which the test thread runs in Pump, and its messages land in
/// sent as JSON; this process's own id is passed as the game's id.
/// </summary>
public sealed class TelemetrySidecarTests : IDisposable
{
    /// <summary>
    /// Times are passed in rather than read from a clock, so retry delays are checked without
    /// waiting.
    /// </summary>
    private static readonly DateTime T0 = new DateTime(2030, 1, 1);
    private readonly string app = Path.Combine(Path.GetTempPath(), "telemetry-" + Guid.NewGuid().ToString("N"));
    private readonly BlockingCollection<Action> ui = new BlockingCollection<Action>();
    private readonly List<string> sent = new List<string>();
    private readonly TelemetrySidecar telemetry;
    private readonly int self = Process.GetCurrentProcess().Id;

    public TelemetrySidecarTests()
    {
        Directory.CreateDirectory(app);
        telemetry = new TelemetrySidecar(app, ui.Add, message => sent.Add(new JavaScriptSerializer().Serialize(message)));
    }

    public void Dispose()
    {
        telemetry.Dispose();
        Directory.Delete(app, true);
    }

    private static string Status(bool running, bool available = true)
    {
        return "{\"type\":\"telemetry-status\",\"running\":" + (running ? "true" : "false")
            + ",\"available\":" + (available ? "true" : "false") + "}";
    }

    private static string Telemetry(string line)
    {
        return "{\"type\":\"telemetry\",\"line\":\"" + line + "\"}";
    }

    private void Sidecar(string script)
    {
        // The sidecar is a shell script saved under the executable's name and run through its
        // shebang once it is marked executable.
        File.WriteAllText(Path.Combine(app, "telemetry-sidecar.exe"), "#!/bin/sh\n" + script);
        Process.Start("chmod", "+x " + Path.Combine(app, "telemetry-sidecar.exe")).WaitForExit();
    }

    /// <summary>Runs dispatched actions, as the UI thread would, until the condition holds.</summary>
    private void Pump(Func<bool> until)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (!until())
        {
            Assert.True(clock.ElapsedMilliseconds < 10000, "timed out; sent: " + string.Join(" ", sent));
            Action action;
            // Dispatched actions run only here, so messages caused by sidecar output reach sent
            // only while pumping.
            if (ui.TryTake(out action, 50)) { action(); }
        }
    }

    private static bool Gone(string pid)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Polls /proc for up to five seconds, because a stopped process can take a moment to
        // vanish.
        while (Directory.Exists("/proc/" + pid) && clock.ElapsedMilliseconds < 5000) { System.Threading.Thread.Sleep(50); }
        return !Directory.Exists("/proc/" + pid);
    }

    [Fact]
    public void RunsOneSidecarPerGameAndStopsItWhenThePidChanges()
    {
        // The script logs its pid and arguments, prints one telemetry line, then execs sleep so
        // the logged pid stays the running process.
        Sidecar("echo \"$$ $# $1 $2\" >> \"$(dirname \"$0\")/runs\"\necho '" + Telemetry("hi") + "'\nexec sleep 60\n");
        // A game whose path holds a space checks the quoting of the path argument.
        string game = Path.Combine(app, "game dir", "sleep");
        Directory.CreateDirectory(Path.GetDirectoryName(game));
        File.Copy("/bin/sleep", game);
        Process other = Process.Start(game, "60");
        try
        {
            // The first update reports running and relays hi; the same pid three seconds later
            // starts nothing new.
            telemetry.UpdateGame(self, T0);
            Pump(() => sent.Count == 2);
            telemetry.UpdateGame(self, T0.AddSeconds(3));
            // A new pid stops the old sidecar, reporting not running, then starts one for the new
            // game.
            telemetry.UpdateGame(other.Id, T0.AddSeconds(6));
            Pump(() => sent.Count == 5);
            Assert.Equal(new[] { Status(true), Telemetry("hi"), Status(false), Status(true), Telemetry("hi") }, sent);
            string[] runs = File.ReadAllLines(Path.Combine(app, "runs"));
            Assert.Equal(2, runs.Length);
            // Each sidecar gets two arguments, the game's pid and its executable path, and the
            // path stays whole even though it contains a space.
            Assert.EndsWith(" 2 " + self + " " + Native.ProcessPath(self), runs[0]);
            Assert.EndsWith(" 2 " + other.Id + " " + game, runs[1]);
            Assert.True(Gone(runs[0].Split(' ')[0]));
            // A pid of 0 stops the sidecar and reports not running at once, with no pumping.
            telemetry.UpdateGame(0, T0.AddSeconds(9));
            Assert.Equal(Status(false), sent[5]);
            Assert.True(Gone(runs[1].Split(' ')[0]));
        }
        finally
        {
            other.Kill();
            other.WaitForExit();
        }
    }

    [Fact]
    public void RetriesNoSoonerThan30sAfterAFailedStartOrAnExit()
    {
        // With no sidecar file the start fails and reports unavailable at once.
        telemetry.UpdateGame(self, T0);
        Assert.Equal(new[] { Status(false, false) }, sent);
        Sidecar("exit 0\n");
        // After a failed start the next try waits 30 s, so nothing is sent at 29 s.
        telemetry.UpdateGame(self, T0.AddSeconds(29));
        Assert.Single(sent);
        telemetry.UpdateGame(self, T0.AddSeconds(30));
        Assert.Equal(Status(true), sent[1]);
        DateTime exited = T0.AddSeconds(40);
        // The script exits at once; UpdateGame is called inside the loop so the exit gets noticed
        // and reported.
        Pump(() => { telemetry.UpdateGame(self, exited); return sent.Count == 3; });
        Assert.Equal(Status(false), sent[2]);
        // Nothing starts 29.9 s after the exit; at 30 s the sidecar starts again.
        telemetry.UpdateGame(self, exited.AddSeconds(29.9));
        Assert.Equal(3, sent.Count);
        telemetry.UpdateGame(self, exited.AddSeconds(30));
        Assert.Equal(Status(true), sent[3]);
        // Once disposed, Replay sends nothing.
        telemetry.Dispose();
        telemetry.Replay();
        Assert.Equal(4, sent.Count);
    }

    [Fact]
    public void RelaysOnlyTelemetryObjectsAndReplaysTheLatest()
    {
        // This telemetry message is exactly 24000 characters long; the one built with 24001 is a
        // single character over.
        string longest = Telemetry(new string('x', 24000 - Telemetry("").Length));
        // The quoted heredoc keeps the lines literal. Only objects of type telemetry up to 24000
        // characters are relayed, so the status line, the array, the plain text, the numeric type
        // and the oversized line are all dropped.
        Sidecar("cat <<'END'\n" + string.Join("\n", Telemetry("a"), Status(false), "[1]", "nope", "{\"type\":1}",
            Telemetry(new string('x', 24001 - Telemetry("").Length)), longest) + "\nEND\nexec sleep 60\n");
        telemetry.UpdateGame(self, T0);
        Pump(() => sent.Count == 3);
        Assert.Equal(new[] { Status(true), Telemetry("a"), longest }, sent);
        // Replay resends the running status and only the latest telemetry line.
        telemetry.Replay();
        Assert.Equal(new[] { Status(true), longest }, sent.GetRange(3, 2));
    }
}
