// Tests of MissionLocalization's label edits, USER.cfg rules, restore records and statuses on a fake install.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// Each test gets a fresh instance and so a fresh temporary install under root, which Dispose
/// deletes. That install holds a LIVE channel with an executable and an empty archive, a pack in
/// the app folder, and a profile that already records the game folder.
/// </summary>
public sealed class MissionLocalizationTests : IDisposable
{
    /// <summary>
    /// The indented line and the last line, which has no line ending, check that only lines
    /// beginning with a key are edited, and that the BOM, the mixed CRLF and LF endings and
    /// untouched keys stay as they were.
    /// </summary>
    private const string Stock = "\uFEFFa=Hello\r\n a=Hello\nb=World\r\nc=Keep";
    private const string Enabled = "Mission labels are enabled for the next game launch.";
    private const string Other = "This game uses another language in USER.cfg. JumpGuide mission labels require English.";
    private readonly string root = Path.Combine(Path.GetTempPath(), "labels-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// These are the bytes that the stock reader passed to MissionLocalization returns for the LIVE
    /// folder; Pack replaces them, so each test decides what the game archive holds.
    /// </summary>
    private byte[] stock;

    private string Live => Path.Combine(root, "StarCitizen", "LIVE");
    private string Ini => Path.Combine(Live, "data", "Localization", "english", "global.ini");
    private string Config => Path.Combine(Live, "USER.cfg");
    private string Profile => Path.Combine(root, "profile", "MissionLocalization");

    public MissionLocalizationTests()
    {
        Directory.CreateDirectory(Path.Combine(Live, "Bin64"));
        Directory.CreateDirectory(Path.GetDirectoryName(Ini));
        Directory.CreateDirectory(Path.Combine(root, "app", "web", "data"));
        Directory.CreateDirectory(Profile);
        File.WriteAllText(Path.Combine(Live, "Bin64", "StarCitizen.exe"), "");
        File.WriteAllText(Path.Combine(Live, "Data.p4k"), "");
        File.WriteAllText(Path.Combine(Profile, "game-folder.txt"), Live);
        // The manifest's version and changelist match the pack's build, so the LIVE channel starts
        // out supported.
        Manifest("4.1.0");
        Pack(Stock);
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Gives the uppercase hex SHA-256 of the UTF-8 text, the same form the pack's hashes take
    /// here.
    /// </summary>
    private static string Hash(string text)
    {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
    }

    private void Manifest(string version)
    {
        File.WriteAllText(Path.Combine(Live, "build_manifest.id"), "{\"Data\":{\"Version\":\"" + version + "\",\"RequestedP4ChangeNum\":\"9000\"}}");
    }

    private void Record(string channel, string text)
    {
        // The file name is this hash of the upper-cased channel folder path, which is how the
        // tests place a restore record where MissionLocalization reads it for that channel.
        File.WriteAllText(Path.Combine(Profile, Hash(Path.Combine(root, "StarCitizen", channel).ToUpperInvariant()) + ".json"), text);
    }

    /// <summary>
    /// The game's stock strings, and a pack for them (or for <paramref name="hashed"/>) labelling keys a and b.
    /// </summary>
    private void Pack(string text, string hashed = null)
    {
        stock = Encoding.UTF8.GetBytes(text);
        // stockSha256 covers the whole text, or hashed when given, so a different hashed fails the
        // file-level check while every entry still matches. Key a gets a prefix and key b a
        // suffix, each guarded by the hash of its stock value.
        File.WriteAllText(Path.Combine(root, "app", "web", "data", "mission-labels.json"),
            "{\"schemaVersion\":1,\"build\":{\"version\":\"4.1.0\",\"changelist\":9000,\"language\":\"english\",\"stockSha256\":\"" + Hash(hashed ?? text)
            + "\"},\"entries\":[{\"key\":\"a\",\"expectedSha256\":\"" + Hash("Hello") + "\",\"prefix\":\"[A] \"},{\"key\":\"b\",\"expectedSha256\":\""
            + Hash("World") + "\",\"suffix\":\" (B)\"}]}");
    }

    private MissionLocalization Labels()
    {
        // A new instance per call means each state is read back from disk, not kept from an
        // earlier call; the stock reader yields bytes only for the LIVE folder.
        return new MissionLocalization(Path.Combine(root, "app"), Path.Combine(root, "profile"), folder => folder == Live ? stock : null, () => false);
    }

    /// <summary>
    /// State objects are read by reflection through lower-case property names, so a renamed
    /// property fails here at run time.
    /// </summary>
    private static object Field(object state, string name) => state.GetType().GetProperty(name).GetValue(state);

    /// <summary>
    /// Channels come in a fixed order with LIVE first, as the five-entry arrays in the last test
    /// show.
    /// </summary>
    private static string[] Statuses(object state) => ((List<object>)Field(state, "channels")).Select(c => (string)Field(c, "status")).ToArray();

    private string Set(bool enabled) => (string)Field(Labels().SetEnabled("LIVE", enabled), "message");

    private int Backups => Directory.GetFiles(Profile, "*.original").Length;

    [Fact]
    public void EnableEditsTheKeysAndDisableRestoresThePriorFiles()
    {
        // Existing files give the enable step something to back up; a fresh install has no
        // global.ini.
        File.WriteAllText(Ini, "old");
        File.WriteAllText(Config, "r_x = 1");
        Assert.Equal("available", Statuses(Labels().State())[0]);
        Assert.Equal(Enabled, Set(true));
        // Only key a at line start and key b change; the indented line, c, the BOM and each line
        // ending are kept.
        Assert.Equal("\uFEFFa=[A] Hello\r\n a=Hello\nb=World (B)\r\nc=Keep", Encoding.UTF8.GetString(File.ReadAllBytes(Ini)));
        // The prior file has no line ending, so the added line and its terminator use CRLF.
        Assert.Equal("r_x = 1\r\ng_language = english\r\n", File.ReadAllText(Config));
        // One backup is made for global.ini and one for USER.cfg.
        Assert.Equal(2, Backups);
        Assert.Equal("enabled", Statuses(Labels().State())[0]);

        Assert.Equal("Mission labels are off for the next game launch.", Set(false));
        Assert.Equal("old", File.ReadAllText(Ini));
        Assert.Equal("r_x = 1", File.ReadAllText(Config));
        // Disabling removes both backups, leaving only game-folder.txt in the profile.
        Assert.Single(Directory.GetFiles(Profile));
        // A second disable finds nothing to restore and returns the shorter message.
        Assert.Equal("Mission labels are off.", Set(false));
    }

    [Theory]
    [InlineData("a=Hello\r\nb=World\r\na=Hello", null, "A mission string occurs more than once in the installed game.")]
    [InlineData("a=Hello\nb=World\r\r\n", null, "An installed mission string differs from the supported build.")]
    [InlineData("a=Hello\n b=World", null, "An expected mission string is missing from the installed game.")]
    [InlineData("a=Hello\nb=World", "a=Hello\nb=World\n", "The installed English strings differ from this game's supported build.")]
    public void NoFileIsWrittenUnlessEveryLabelMatchesTheStockStrings(string text, string hashed, string message)
    {
        // Each row fails one check: a duplicated key, a value ending in a stray carriage return, a
        // key hidden behind a leading space, and a whole-file hash taken over text with an extra
        // newline.
        Pack(text, hashed);
        Assert.Equal(message, Set(true));
        // After a refusal no global.ini is written, and the profile gains no backup or record.
        Assert.False(File.Exists(Ini));
        Assert.Single(Directory.GetFiles(Profile));
    }

    [Theory]
    [InlineData("utf-8", null, "g_language = english\r\n", Enabled)]
    [InlineData("utf-8", "a=1\nb=2", "a=1\nb=2\ng_language = english\n", Enabled)]
    [InlineData("utf-8", "a=1\r\nb=2\n", "a=1\r\nb=2\ng_language = english\r\n", Enabled)]
    [InlineData("utf-16", "\uFEFFa=1\r\n", "\uFEFFa=1\r\ng_language = english\r\n", Enabled)]
    [InlineData("utf-16BE", "\uFEFFa=1\n", "\uFEFFa=1\ng_language = english\n", Enabled)]
    [InlineData("windows-1252", "caf\u00e9=1\n", "caf\u00e9=1\ng_language = english\n", Enabled)]
    [InlineData("utf-8", " G_LANGUAGE = \"English\" ; x\n", " G_LANGUAGE = \"English\" ; x\n", Enabled)]
    [InlineData("utf-8", "\uFEFFg_language = german\r\n", "\uFEFFg_language = german\r\n", Other)]
    [InlineData("utf-8", "g_language = english\ng_language='french'", "g_language = english\ng_language='french'", Other)]
    public void UserConfigIsMadeToSelectEnglishInItsOwnEncoding(string encoding, string prior, string expected, string message)
    {
        // The prior file is written and read back in the row's encoding. The expected text shows
        // that the line is added in that same encoding, using the file's first line ending, or
        // CRLF when the file is absent.
        Encoding text = Encoding.GetEncoding(encoding);
        if (prior != null) File.WriteAllBytes(Config, text.GetBytes(prior));
        // A setting that already selects English is left as it is, whatever its letter case,
        // quotes or trailing comment. Another language leaves the file untouched and returns the
        // other-language message, even when an English line comes first.
        Assert.Equal(message, Set(true));
        Assert.Equal(expected, text.GetString(File.ReadAllBytes(Config)));
    }

    [Fact]
    public void DisableKeepsOutsideChangesAndBacksUpThePriorPackAfterABuildChange()
    {
        File.WriteAllText(Ini, "old");
        File.WriteAllText(Config, "r_x = 1\n");
        Assert.Equal(Enabled, Set(true));
        // Changing global.ini after enabling makes the installed file differ from what was
        // recorded.
        File.WriteAllText(Ini, "mine");
        Assert.Equal("restore-required", Statuses(Labels().State())[0]);
        // After the outside change, disabling keeps both the changed global.ini and the edited
        // USER.cfg, and the two backups remain.
        Assert.Equal("Mission labels are off. Files changed outside JumpGuide were kept.", Set(false));
        Assert.Equal("mine", File.ReadAllText(Ini));
        Assert.Equal("r_x = 1\ng_language = english\n", File.ReadAllText(Config));
        Assert.Equal(2, Backups);

        // Enabling again over the changed file adds one more backup.
        Assert.Equal(Enabled, Set(true));
        Assert.Equal(3, Backups);
        // A new build makes the applied pack outdated. Disabling then removes global.ini without
        // adding a .original file, and the channel reports an unsupported build.
        Manifest("4.2.0");
        Assert.Equal("outdated", Statuses(Labels().State())[0]);
        Assert.Equal("Mission labels are off. The previous pack was backed up because the game build changed.", Set(false));
        Assert.False(File.Exists(Ini));
        Assert.Equal(3, Backups);
        Assert.Equal("unsupported-build", Statuses(Labels().State())[0]);
    }

    [Fact]
    public void StatusesFollowTheirOrderAndRestoreRecordsAreChecked()
    {
        // The pack does not target this build, so enabling is refused; the returned game folder is
        // the parent of the channel folders.
        Manifest("4.0.0");
        object state = Labels().SetEnabled("LIVE", true);
        Assert.Equal("Mission labels are unavailable for this game build.", Field(state, "message"));
        Assert.Equal(Path.Combine(root, "StarCitizen"), Field(state, "gameFolder"));
        Assert.Equal(new[] { "unsupported-build", "not-installed", "not-installed", "not-installed", "not-installed" }, Statuses(state));

        // A restore record names a session and the hash of the global.ini it installed; this hash
        // matches no file here.
        string record = "{\"session\":\"" + Guid.NewGuid().ToString("N") + "\",\"installedIni\":\"" + Hash("x") + "\"}";
        Record("LIVE", record);
        // Prefixing the session with a digit makes the PTU record fail verification, which shows
        // as recovery-unavailable. The same valid record under EPTU, whose folder does not exist,
        // asks for the installation to be located first.
        Record("PTU", record.Replace("\"session\":\"", "\"session\":\"1"));
        Record("EPTU", record);
        // Any restore record for LIVE blocks a new apply.
        Assert.Equal("Restore the previous localization before applying again.", Set(true));
        Assert.Equal("Locate the previous game installation before restoring its files.", Field(Labels().SetEnabled("EPTU", false), "message"));
        state = Labels().SetEnabled("PTU", false);
        Assert.Equal("The restore record could not be verified.", Field(state, "message"));
        Assert.Equal(new[] { "restore-required", "recovery-unavailable", "restore-required", "not-installed", "not-installed" }, Statuses(state));
    }
}
