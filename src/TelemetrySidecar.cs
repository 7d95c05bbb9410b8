// Runs the telemetry sidecar program beside the game and relays its telemetry to the page.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Keeps one telemetry-sidecar.exe from the app folder running while a game pid is known. Its
/// standard output is one JSON object per line; only objects of type "telemetry" reach the page,
/// so the sidecar cannot speak as the host. Output is read on a background thread and handed to
/// the UI thread through the dispatch callback.
/// </summary>
internal sealed class TelemetrySidecar : IDisposable
{
    private const int MaxLineLength = 24000;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);
    private readonly string program;
    private readonly Action<Action> dispatch;
    private readonly Action<object> send;
    private Process process;
    private int gamePid;
    private bool available;
    private DateTime nextStart;
    private Dictionary<string, object> latest;
    private bool disposed;

    internal TelemetrySidecar(string appFolder, Action<Action> dispatch, Action<object> send)
    {
        program = Path.Combine(appFolder, "telemetry-sidecar.exe");
        this.dispatch = dispatch;
        this.send = send;
        available = File.Exists(program);
    }

    /// <summary>
    /// Called from the game poll on the UI thread. Pid 0 means no game. A changed pid stops the
    /// sidecar and starts one for the new game at once; a sidecar that exited or could not start is
    /// tried again no sooner than 30 s later.
    /// </summary>
    internal void UpdateGame(int pid, DateTime now)
    {
        if (disposed) { return; }
        if (pid != gamePid)
        {
            Stop();
            gamePid = pid;
            nextStart = DateTime.MinValue;
        }
        if (process != null && process.HasExited)
        {
            Stop();
            nextStart = now + RetryDelay;
        }
        if (gamePid == 0 || process != null || now < nextStart) { return; }
        Start(now);
    }

    /// <summary>Sends the current status, then the latest telemetry object if there is one.</summary>
    internal void Replay()
    {
        if (disposed) { return; }
        SendStatus();
        if (latest != null) { send(latest); }
    }

    public void Dispose()
    {
        disposed = true;
        Stop();
    }

    private void Start(DateTime now)
    {
        ProcessStartInfo info = new ProcessStartInfo(
            program,
            gamePid + " \"" + Native.ProcessPath(gamePid) + "\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        };
        try
        {
            process = Process.Start(info);
            available = true;
        }
        catch (Win32Exception)
        {
            process = null;
            available = false;
            nextStart = now + RetryDelay;
        }
        if (process != null)
        {
            Process started = process;
            StreamReader output = process.StandardOutput;
            new Thread(() => ReadOutput(started, output)) { IsBackground = true }.Start();
        }
        SendStatus();
    }

    /// <summary>
    /// Kills the sidecar. Disposing the process leaves its output reader open, so the reading thread
    /// ends at the end of the output. A status is sent unless this object is disposed.
    /// </summary>
    private void Stop()
    {
        if (process == null) { return; }
        try { process.Kill(); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
        process.Dispose();
        process = null;
        if (!disposed) { SendStatus(); }
    }

    private void SendStatus()
    {
        send(new { type = "telemetry-status", running = process != null, available });
    }

    /// <summary>
    /// Runs on a background thread. Lines over 24000 characters, lines that are not a JSON object
    /// and objects whose type is not "telemetry" are dropped.
    /// </summary>
    private void ReadOutput(Process source, StreamReader output)
    {
        JavaScriptSerializer json = new JavaScriptSerializer();
        try
        {
            string line;
            while ((line = output.ReadLine()) != null)
            {
                if (line.Length > MaxLineLength) { continue; }
                Dictionary<string, object> message;
                try { message = json.DeserializeObject(line) as Dictionary<string, object>; }
                catch (ArgumentException) { continue; }
                object type;
                if (message == null || !message.TryGetValue("type", out type) || !"telemetry".Equals(type))
                {
                    continue;
                }
                dispatch(() => Accept(source, message));
            }
        }
        catch (IOException) { }
        finally { output.Dispose(); }
    }

    /// <summary>Runs on the UI thread. Output of a sidecar that was stopped is dropped.</summary>
    private void Accept(Process source, Dictionary<string, object> message)
    {
        if (disposed || source != process) { return; }
        latest = message;
        send(message);
    }
}
