// Position capture from the line the game's /showlocation command puts on the clipboard.
using System.Text.RegularExpressions;

/// <summary>
/// Decides which clipboard changes are read, finds the coordinates line in the text and keeps the
/// last capture so a reloaded page can get it again.
/// </summary>
internal sealed class PositionClipboard
{
    private const int MaxTextLength = 4096;
    private const long ReplayWindowMs = 600000;
    /// <summary>
    /// Matches "Coordinates: x:-18930539540.393322 y:-2610158765.523182 z:0.000000". Each number
    /// may be negative, with or without decimals.
    /// </summary>
    private static readonly Regex CoordinatesLine = new Regex(
        @"Coordinates:\s*x:(-?\d+(?:\.\d+)?)\s+y:(-?\d+(?:\.\d+)?)\s+z:(-?\d+(?:\.\d+)?)",
        RegexOptions.CultureInvariant);
    private uint? inspectedSequence;
    private uint capturedSequence;
    private string captured;
    private long capturedAtMs;

    /// <summary>
    /// Each clipboard change is read once. Repeated notices of the same sequence are skipped
    /// unless the page asked.
    /// </summary>
    internal bool ShouldRead(uint sequence, bool requested)
    {
        return requested || inspectedSequence != sequence;
    }

    /// <summary>
    /// Returns null when coordinates were found, otherwise "empty" or "no-coordinates". The same
    /// sequence with the same coordinates keeps the capture time it had.
    /// </summary>
    internal string Inspect(uint sequence, string text, long nowMs, out string coordinates, out long capturedAt)
    {
        inspectedSequence = sequence;
        coordinates = null;
        capturedAt = 0;
        if (string.IsNullOrWhiteSpace(text)) { return "empty"; }
        Match match = text.Length > MaxTextLength ? Match.Empty : CoordinatesLine.Match(text);
        if (!match.Success) { return "no-coordinates"; }
        coordinates = string.Format(
            "Coordinates: x:{0} y:{1} z:{2}",
            match.Groups[1].Value,
            match.Groups[2].Value,
            match.Groups[3].Value);
        if (captured == null || sequence != capturedSequence || coordinates != captured)
        {
            capturedAtMs = nowMs;
        }
        captured = coordinates;
        capturedSequence = sequence;
        capturedAt = capturedAtMs;
        return null;
    }

    /// <summary>
    /// Gives the remembered capture while capture is enabled and the capture is at most 10 minutes
    /// old.
    /// </summary>
    internal bool TryReplay(bool captureEnabled, long nowMs, out string coordinates, out long capturedAt)
    {
        coordinates = captured;
        capturedAt = capturedAtMs;
        long age = nowMs - capturedAtMs;
        return captureEnabled && captured != null && age >= 0 && age <= ReplayWindowMs;
    }
}
