// Unit tests of PositionClipboard: read gating, coordinates parsing, capture time and replay.
using Xunit;

/// <summary>
/// Each test uses its own instance, because the last sequence read, the capture and its time live
/// inside it.
/// </summary>
public sealed class PositionClipboardTests
{
    private const string Line = "Coordinates: x:-18930539540.393322 y:-2610158765.523182 z:0";

    [Fact]
    public void ReadsEachSequenceOnceUnlessRequested()
    {
        PositionClipboard clipboard = new PositionClipboard();
        string coordinates;
        long capturedAt;
        Assert.True(clipboard.ShouldRead(7, false));
        // Inspecting marks sequence 7 as read even though its text is empty; after that only a new
        // sequence or the force flag allows another read.
        clipboard.Inspect(7, "", 1000, out coordinates, out capturedAt);
        Assert.False(clipboard.ShouldRead(7, false));
        Assert.True(clipboard.ShouldRead(7, true));
        Assert.True(clipboard.ShouldRead(8, false));
    }

    [Fact]
    public void InspectGivesReasonOrCoordinates()
    {
        PositionClipboard clipboard = new PositionClipboard();
        string coordinates;
        long capturedAt;
        Assert.Equal("empty", clipboard.Inspect(1, " \r\n", 1000, out coordinates, out capturedAt));
        // A line without z is not a coordinates line.
        Assert.Equal("no-coordinates", clipboard.Inspect(2, "Coordinates: x:1 y:2", 1000, out coordinates, out capturedAt));
        // The same valid line padded past 4096 characters is refused as a whole.
        Assert.Equal("no-coordinates", clipboard.Inspect(3, Line + new string(' ', 4096), 1000, out coordinates, out capturedAt));
        // The line is found among other text and its runs of spaces collapse, so the output equals
        // Line; null means success.
        Assert.Null(clipboard.Inspect(4, "chat\n" + Line.Replace(" y:", "   y:") + "\nmore", 1000, out coordinates, out capturedAt));
        Assert.Equal(Line, coordinates);
        Assert.Equal(1000, capturedAt);
    }

    [Fact]
    public void SameSequenceAndCoordinatesKeepCaptureTime()
    {
        PositionClipboard clipboard = new PositionClipboard();
        string coordinates;
        long capturedAt;
        clipboard.Inspect(5, Line, 1000, out coordinates, out capturedAt);
        // The same sequence with the same coordinates keeps the first capture time of 1000, while
        // a new sequence or new coordinates take the current time.
        clipboard.Inspect(5, Line, 2000, out coordinates, out capturedAt);
        Assert.Equal(1000, capturedAt);
        clipboard.Inspect(6, Line, 3000, out coordinates, out capturedAt);
        Assert.Equal(3000, capturedAt);
        clipboard.Inspect(6, "Coordinates: x:1 y:2 z:3", 4000, out coordinates, out capturedAt);
        Assert.Equal(4000, capturedAt);
    }

    [Fact]
    public void ReplaysCaptureForTenMinutesWhileEnabled()
    {
        PositionClipboard clipboard = new PositionClipboard();
        string coordinates;
        long capturedAt;
        Assert.False(clipboard.TryReplay(true, 1000, out coordinates, out capturedAt));
        clipboard.Inspect(1, Line, 1000, out coordinates, out capturedAt);
        // 601000 − 1000 = 600000 ms, which is ten minutes, is still replayed. One millisecond
        // later is not, nor is a time before the capture or a replay while disabled.
        Assert.True(clipboard.TryReplay(true, 601000, out coordinates, out capturedAt));
        Assert.Equal(Line, coordinates);
        Assert.Equal(1000, capturedAt);
        Assert.False(clipboard.TryReplay(true, 601001, out coordinates, out capturedAt));
        Assert.False(clipboard.TryReplay(true, 999, out coordinates, out capturedAt));
        Assert.False(clipboard.TryReplay(false, 1000, out coordinates, out capturedAt));
    }
}
