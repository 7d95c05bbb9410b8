// Unit tests of WindowsStartup on Mono's registry, under a key of the test's own.
using System;
using Microsoft.Win32;
using Xunit;

public sealed class WindowsStartupTests : IDisposable
{
    /// <summary>
    /// The GUID gives each test instance its own registry subtree; Dispose removes it, and the
    /// false argument means no error if the test never created it.
    /// </summary>
    private readonly string root = "OverlayTests-" + Guid.NewGuid().ToString("N");
    private string RunKey => root + @"\Run";

    public void Dispose()
    {
        Registry.CurrentUser.DeleteSubKeyTree(root, false);
    }

    /// <summary>
    /// Returns the value under EntryName, or null when the Run key itself does not exist.
    /// </summary>
    private object Entry()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
            return key == null ? null : key.GetValue(WindowsStartup.EntryName);
    }

    /// <summary>
    /// Reads a named property by reflection from the state object that SetEnabled and State return.
    /// </summary>
    private static object Field(object state, string name) => state.GetType().GetProperty(name).GetValue(state);

    [Fact]
    public void EnableWritesAndDisableRemovesThisInstallsEntry()
    {
        WindowsStartup startup = new WindowsStartup("/opt/Jump Guide/Overlay.exe", RunKey);
        // Disabling when no entry exists still reports disabled.
        Assert.Equal(false, Field(startup.SetEnabled(false), "enabled"));
        Assert.Equal(true, Field(startup.SetEnabled(true), "enabled"));
        Assert.Equal("\"/opt/Jump Guide/Overlay.exe\" --background", Entry());
        // A second WindowsStartup whose path differs only in letter case counts the same entry as
        // its own.
        Assert.Equal(true, Field(new WindowsStartup("/OPT/JUMP GUIDE/OVERLAY.EXE", RunKey).State(), "enabled"));
        Assert.Equal(false, Field(startup.SetEnabled(false), "enabled"));
        Assert.Null(Entry());
    }

    [Fact]
    public void AnotherInstallsEntryIsLeftAlone()
    {
        // Plants another install's entry under the same name before this install acts.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            key.SetValue(WindowsStartup.EntryName, "\"/opt/other/Overlay.exe\" --background");
        WindowsStartup startup = new WindowsStartup("/opt/mine/Overlay.exe", RunKey);
        object state = startup.SetEnabled(true);
        Assert.Equal(false, Field(state, "enabled"));
        Assert.Equal("A different JumpGuide install already has a Windows startup entry.", Field(state, "message"));
        // Disabling must not remove an entry that belongs to another install.
        startup.SetEnabled(false);
        Assert.Equal("\"/opt/other/Overlay.exe\" --background", Entry());
    }

    [Fact]
    public void ACommandOver260IsRefusedBeforeTheRegistry()
    {
        // Quotes and " --background" add 15 characters to the path.
        object state = new WindowsStartup("/" + new string('x', 245), RunKey).SetEnabled(true);
        Assert.Equal("This installation path is too long for Windows startup.", Field(state, "message"));
        // The refusal happens before any write, so not even the root key is created.
        Assert.Null(Registry.CurrentUser.OpenSubKey(root));
        // 1 + 244 = 245 characters plus 15 gives exactly 260, which is accepted, while 246 + 15 =
        // 261 above is refused.
        Assert.Equal(true, Field(new WindowsStartup("/" + new string('x', 244), RunKey).SetEnabled(true), "enabled"));
    }
}
