// Tests of the UI sound cues: which categories play, and cues that come too close together.
using System.IO;
using System.Reflection;
using Xunit;

public class UiSoundsTests
{
    /// <summary>
    /// Reads the private currentCue field by reflection, so the test sees which cue the UiSounds
    /// instance is playing, with null meaning none.
    /// </summary>
    private static string Playing(UiSounds sounds)
    {
        return (string)typeof(UiSounds).GetField("currentCue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sounds);
    }

    [Fact]
    public void CuesPlayByCategoryAndSpacing()
    {
        using (UiSounds sounds = new UiSounds(Path.Combine(OverlayApp.AppFolder, "sounds")))
        {
            // Before any Configure call, a cue leaves currentCue null.
            sounds.Play("accept");
            Assert.Null(Playing(sounds));
            sounds.Configure(true, true, false, true, false);
            sounds.Play("tab");
            sounds.Play("watch");
            Assert.Null(Playing(sounds));
            sounds.Play("accept");
            Assert.Equal("accept", Playing(sounds));
            sounds.Play("console-open");
            // A second cue right after "accept" leaves "accept" as the current cue.
            Assert.Equal("accept", Playing(sounds));
            sounds.Configure(true, true, false, false, false);
            // Reconfiguring clears the current cue.
            Assert.Null(Playing(sounds));
            // After a 150 ms wait, "console-open" plays where it was held back before.
            System.Threading.Thread.Sleep(150);
            sounds.Play("console-open");
            Assert.Equal("console-open", Playing(sounds));
        }
    }
}
