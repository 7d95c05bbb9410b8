// Stand-in for the game telemetry sidecar: follows the game's Game.log and prints each new line as telemetry.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// Arguments: &lt;pid&gt; "&lt;game exe path&gt;". Game.log lies in the game's channel folder, the
/// parent of Bin64. Each line appended after the start is printed as
/// {"type":"telemetry","line":"..."}. Exits when the game process ends.
/// </summary>
internal static class Sidecar
{
    private static int Main(string[] args)
    {
        int pid;
        if (args.Length != 2 || !int.TryParse(args[0], out pid)) { return 2; }
        string log = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(args[1])), "Game.log");
        // Lines already in the log are skipped; a log created later is read from its start.
        long position = File.Exists(log) ? new FileInfo(log).Length : 0;
        List<byte> pending = new List<byte>();
        while (GameRunning(pid))
        {
            if (File.Exists(log))
            {
                using (FileStream stream = new FileStream(
                    log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A log shorter than what was read is a new log.
                    if (stream.Length < position) { position = 0; pending.Clear(); }
                    stream.Seek(position, SeekOrigin.Begin);
                    int next;
                    while ((next = stream.ReadByte()) >= 0)
                    {
                        if (next != '\n') { pending.Add((byte)next); continue; }
                        Print(Encoding.UTF8.GetString(pending.ToArray()).TrimEnd('\r'));
                        pending.Clear();
                    }
                    position = stream.Position;
                }
            }
            Thread.Sleep(200);
        }
        return 0;
    }

    private static bool GameRunning(int pid)
    {
        if (Directory.Exists("/proc")) { return Directory.Exists("/proc/" + pid); }
        try { return !Process.GetProcessById(pid).HasExited; }
        catch (ArgumentException) { return false; }
    }

    private static void Print(string line)
    {
        StringBuilder text = new StringBuilder("{\"type\":\"telemetry\",\"line\":\"");
        foreach (char letter in line)
        {
            if (letter == '"' || letter == '\\') { text.Append('\\').Append(letter); }
            else if (letter < ' ') { text.AppendFormat("\\u{0:x4}", (int)letter); }
            else { text.Append(letter); }
        }
        Console.Out.WriteLine(text.Append("\"}").ToString());
        Console.Out.Flush();
    }
}
