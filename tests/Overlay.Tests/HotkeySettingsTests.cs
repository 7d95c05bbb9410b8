// Unit tests of HotkeySettings: binding rules, conflicts between slots and the settings file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public sealed class HotkeySettingsTests : IDisposable
{
    private const string Unreadable = "Hotkey settings are unreadable. Defaults are in use.";
    /// <summary>
    /// Labels come out in hud, glass, position order.
    /// </summary>
    private const string Defaults = "Scroll Lock,Insert,Unassigned";
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets its own folder, removed in Dispose.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "hotkeys-" + Guid.NewGuid().ToString("N"));
    private string SettingsFile => Path.Combine(folder, "hotkeys.json");

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// Builds a binding as the dictionary of key and modifiers that Change takes.
    /// </summary>
    private static Dictionary<string, object> Key(int key, int modifiers = 0) => new Dictionary<string, object> { { "key", key }, { "modifiers", modifiers } };

    /// <summary>
    /// Single-quoted JSON, which the tests expect the settings loader to accept.
    /// </summary>
    private static string Json(int key) => "{'key':" + key + ",'modifiers':0}";

    // Attaches with the foreground scope off: bindings without modifiers load, none is registered.
    private HotkeySettings Attached(string text = null)
    {
        Directory.CreateDirectory(folder);
        if (text != null) File.WriteAllText(SettingsFile, text);
        HotkeySettings settings = new HotkeySettings(SettingsFile);
        settings.Attach(new IntPtr(1), false);
        return settings;
    }

    private static string Labels(HotkeySettings settings)
    {
        // State returns an anonymous object, so reflection reads each slot property and then its
        // label.
        object state = settings.State("");
        return string.Join(",", new[] { "hud", "glass", "position" }.Select(slot =>
        {
            object value = state.GetType().GetProperty(slot).GetValue(state);
            return value.GetType().GetProperty("label").GetValue(value);
        }));
    }

    [Fact]
    public void ChangeTakesAllowedBindingsFreeInOtherSlots()
    {
        // Before the first attach an allowed binding stops at the missing window.
        HotkeySettings settings = new HotkeySettings(SettingsFile);
        // Every pair passes the binding rules, so each stops only at the not-yet-attached check.
        // Key 45 goes to glass, its own slot, because in hud it would hit the conflict checked
        // below.
        foreach (var (key, modifiers) in new[] { (112, 0), (135, 0), (145, 0), (65, 2), (90, 15), (48, 1), (57, 4), (32, 8), (33, 2), (40, 2), (46, 2), (45, 0) })
            Assert.Equal("Windows shortcuts are not available yet.", settings.Change(key == 45 ? "glass" : "hud", Key(key, modifiers), false));
        // Each pair is refused by the binding rules before the attach check is reached.
        foreach (var (key, modifiers) in new[] { (111, 0), (136, 0), (123, 0), (65, 0), (64, 2), (91, 2), (58, 2), (41, 2), (112, 16) })
            Assert.Equal("Choose Insert, Scroll Lock or a supported function key, or add a modifier.", settings.Change("hud", Key(key, modifiers), false));
        // A conflict names the display name of the slot holding the key: hud shows as HUD, glass
        // as Console.
        Assert.Equal("Scroll Lock is already assigned to HUD.", settings.Change("position", Key(145), false));
        Assert.Equal("Insert is already assigned to Console.", settings.Change("hud", Key(45), false));
    }

    [Fact]
    public void LoadKeepsDefaultsForAnUnfitFileAndChecksThePosition()
    {
        // start is a valid file without its closing brace, so each case below appends to it or
        // alters it.
        string start = "{'schemaVersion':1,'hud':" + Json(112) + ",'glass':" + Json(113);
        // Each text spoils the whole file: an over-long note, schemaVersion 2, a missing glass
        // entry, a refused hud key, hud and glass sharing a key, truncated JSON, and null.
        foreach (string text in new[] { start + ",'note':'" + new string('\u00e9', 2100) + "'}", start.Replace(":1,", ":2,") + "}",
            start.Replace("glass", "x") + "}", start.Replace("112", "65") + "}", start.Replace("113", "112") + "}", "{", "null" })
        {
            HotkeySettings settings = Attached(text);
            Assert.Equal(Unreadable, settings.Warning);
            Assert.Equal(Defaults, Labels(settings));
        }
        // A bad position binding only empties that slot and sets its own warning, while hud and
        // glass still load. Key 65 is refused, and 112 and 113 repeat the other slots.
        foreach (var (position, label, bad) in new[] { ("", "Unassigned", false), (",'position':null", "Unassigned", false),
            (",'position':" + Json(114), "F3", false), (",'position':" + Json(65), "Unassigned", true),
            (",'position':" + Json(112), "Unassigned", true), (",'position':" + Json(113), "Unassigned", true) })
        {
            HotkeySettings settings = Attached(start + position + "}");
            Assert.Equal(bad ? "Position command shortcut could not be loaded." : "", settings.Warning);
            Assert.Equal("F1,F2," + label, Labels(settings));
        }
    }

    [Fact]
    public void ChangeSavesWhatTheNextLoadReadsOrKeepsTheBinding()
    {
        HotkeySettings settings = Attached("{");
        Assert.Equal(Unreadable, settings.Warning);
        // A successful change clears the load warning and saves the file.
        Assert.Equal("Position command uses F3.", settings.Change("position", Key(114), false));
        Assert.Equal("", settings.Warning);
        Assert.Equal("Scroll Lock,Insert,F3", Labels(settings));
        // A fresh attach reads the saved file back and shows the same labels.
        Assert.Equal(Labels(settings), Labels(Attached()));
        File.Delete(SettingsFile);
        Assert.Equal("Position command shortcut cleared.", settings.Change("position", null, true));
        Assert.Equal(Defaults, Labels(Attached()));
        File.Delete(SettingsFile);
        // A folder at the file's path makes the save fail. The binding is kept, and no file is
        // left behind in the folder.
        Directory.CreateDirectory(SettingsFile);
        Assert.Equal("Could not save HUD shortcut settings.", settings.Change("hud", Key(112), false));
        Assert.Equal(Defaults, Labels(settings));
        Assert.Empty(Directory.GetFiles(folder));
    }
}
