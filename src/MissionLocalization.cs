/*
 * Applies and undoes a mission-label edit to the game's English string file for each known release
 * channel, keeping enough records to restore the prior files. Every public entry takes the same
 * lock and returns an anonymous snapshot describing each channel, plus a message. Enabling checks
 * the build manifest against the label pack and the stock strings against a SHA-256. It then
 * rewrites matching keys with a prefix and suffix, backs up the prior files and writes a journal,
 * and only after that replaces the game's files. Disabling reads that journal and restores or
 * deletes each file only while its current hash still equals what was installed. Every file write
 * compares the target's current hash with an expected one before moving the new file into place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal sealed class MissionLocalization
{
    /// <summary>
    /// Uses a real process lookup to tell whether the game is running.
    /// </summary>
    internal MissionLocalization(string appFolder, string profileFolder, Func<string, byte[]> readStock)
        : this(appFolder, profileFolder, readStock, IsGameRunning) { }
    /// <summary>
    /// The injected running check lets callers decide when writes are refused. A saved folder
    /// choice replaces the default only if it reads and normalizes without error. Errors that
    /// DisplayError maps become null here and keep the default; any other exception propagates out
    /// of the constructor.
    /// </summary>
    internal MissionLocalization(string appFolder, string profileFolder, Func<string, byte[]> readStock, Func<bool> gameRunning)
    {
        labelsPath = Path.Combine(appFolder, "web", "data", "mission-labels.json");
        profile = Path.Combine(profileFolder, "MissionLocalization");
        libraryPreference = Path.Combine(profile, "game-folder.txt");
        this.readStock = readStock;
        this.gameRunning = gameRunning;
        gameFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Roberts Space Industries", "StarCitizen");
        byte[] saved = Safely(() => ReadOptional(libraryPreference, 8192));
        if (saved != null)
        {
            // Utf8 is a strict decoder, so invalid bytes in the saved choice throw
            // DecoderFallbackException, an ArgumentException. Safely turns that into null.
            string savedLibrary = Safely(() => NormalizeLibrary(Utf8.GetString(saved)));
            if (savedLibrary != null) gameFolder = savedLibrary;
        }
    }

    internal object State()
    {
        lock (gate) return Snapshot("");
    }

    /// <summary>
    /// The folder is accepted only if at least one channel under it passes Install.Exists.
    /// gameFolder changes only after the preference file is written. Any failure is returned as a
    /// snapshot message instead of being thrown.
    /// </summary>
    internal object SetGameFolder(string folder)
    {
        lock (gate) try
        {
            string library = NormalizeLibrary(folder);
            bool installed = false;
            foreach (string channel in Channels)
                if (GetInstall(library, channel).Exists) installed = true;
            if (!installed) throw new InvalidDataException("Choose the StarCitizen folder or one of its installed game channels.");
            // Hash(null) is null, so if no choice was saved before, AtomicWrite requires the file
            // to still be absent and creates it with a move.
            byte[] oldSelection = ReadOptional(libraryPreference, 8192);
            AtomicWrite(libraryPreference, Utf8.GetBytes(library), Hash(oldSelection), 8192);
            gameFolder = library;
            return Snapshot("");
        }
        catch (Exception error) { return Snapshot(DisplayError(error)); }
    }

    internal object SetEnabled(string channel, bool enabled)
    {
        string message;
        lock (gate)
        {
            try
            {
                EnsureGameClosed();
                // Array.IndexOf compares exactly, so the channel id must match a Channels entry in
                // case as well.
                if (Array.IndexOf(Channels, channel) < 0) throw new InvalidDataException("Choose an installed game channel.");
                Install install = GetInstall(gameFolder, channel);
                EnsureNoLinks(install.Path, install.Ini);
                EnsureNoLinks(install.Path, install.Config);
                message = enabled ? Enable(install) : Disable(install);
            }
            catch (Exception error) { message = DisplayError(error); }
            // The snapshot is built after both success and failure, so the caller always sees the
            // files' state as it is now.
            return Snapshot(message);
        }
    }

    private string Enable(Install install)
    {
        if (!install.Exists) throw new InvalidDataException("Choose an installed game channel.");
        // An existing journal means earlier edits are still recorded. Applying again would
        // overwrite the record that restoring depends on.
        if (LoadJournal(install) != null)
            throw new InvalidDataException("Restore the previous localization before applying again.");
        Labels labels = LoadLabels();
        if (labels == null) throw new InvalidDataException("Mission labels are unavailable in this JumpGuide build.");
        EnsureNoLinks(install.Path, install.Manifest);
        // The manifest stays open with FileShare.Read until writing ends, so no other handle can
        // open it for writing during the apply.
        using (var manifest = new FileStream(install.Manifest, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (!Match(ReadBuild(manifest), labels.build))
                throw new InvalidDataException("Mission labels are unavailable for this game build.");
            byte[] priorIni = ReadOptional(install.Ini, DocumentLimit);
            byte[] priorConfig = ReadOptional(install.Config, ConfigLimit);
            // Null means USER.cfg already selects English and needs no change. A different
            // language throws instead.
            byte[] installedConfig = EnglishConfig(priorConfig);
            byte[] stock = readStock(install.Path);
            if (stock == null || stock.Length > DocumentLimit ||
                !EqualsHash(Hash(stock), labels.build.stockSha256))
                throw new InvalidDataException("The installed English strings differ from this game's supported build.");
            byte[] updated = ApplyEdits(stock, labels.entries);
            // A null priorIni means no string file existed. priorConfig is null either when the
            // config is left alone or when no USER.cfg existed. installedConfig is null only when
            // the config is left alone.
            var journal = new Journal
            {
                session = Guid.NewGuid().ToString("N"), version = labels.build.version,
                changelist = labels.build.changelist, priorIni = Hash(priorIni), installedIni = Hash(updated),
                priorConfig = installedConfig == null ? null : Hash(priorConfig), installedConfig = Hash(installedConfig)
            };
            EnsureGameClosed();
            // Backups are written with a null expected hash, so they must not already exist. The
            // session GUID in their names keeps them unique.
            if (priorIni != null) AtomicWrite(Backup(journal, "ini"), priorIni, null, DocumentLimit);
            if (journal.priorConfig != null) AtomicWrite(Backup(journal, "cfg"), priorConfig, null, ConfigLimit);
            // The journal is saved before any game file is touched. A failure partway through
            // still leaves a record that Disable can use to undo what was written.
            AtomicWrite(install.Journal, Utf8.GetBytes(json.Serialize(journal)), null, 16384);
            try
            {
                EnsureGameClosed();
                // Passing the prior hash makes the write fail if global.ini changed since it was
                // read above.
                AtomicWrite(install.Ini, updated, journal.priorIni, DocumentLimit);
                if (installedConfig != null)
                    AtomicWrite(install.Config, installedConfig, journal.priorConfig, ConfigLimit);
            }
            catch (Exception error)
            {
                // DisplayError rethrows unrecognized exceptions. A recognized one is replaced by a
                // fixed message, because the journal stays in place and Disable can still roll
                // back.
                DisplayError(error);
                return "The game files changed or Windows could not finish applying labels. Choose Disable to restore the previous files.";
            }
        }
        return "Mission labels are enabled for the next game launch.";
    }

    private string Disable(Install install)
    {
        // With no journal there is nothing to restore, so this counts as already off.
        Journal journal = LoadJournal(install);
        if (journal == null) return "Mission labels are off.";
        if (!Directory.Exists(install.Path)) throw new InvalidDataException(
            "Locate the previous game installation before restoring its files.");
        EnsureNoLinks(install.Path, install.Manifest);
        using (FileStream manifest = File.Exists(install.Manifest) ? new FileStream(
            install.Manifest, FileMode.Open, FileAccess.Read, FileShare.Read) : null)
        {
            Build build = manifest == null ? null : ReadBuild(manifest);
            // current is true only when the installed build is the one the journal was made
            // against. If the build changed, the ini is deleted rather than replaced by the older
            // build's backup, and that backup is kept.
            bool current = build != null && build.changelist == journal.changelist && build.version == journal.version;
            string iniHash = Hash(ReadOptional(install.Ini, DocumentLimit));
            // The ini counts as modified when it matches neither the installed hash nor the prior
            // one. If it already equals the prior content, nothing is written.
            bool modifiedIni = !EqualsHash(iniHash, journal.installedIni) && !EqualsHash(iniHash, journal.priorIni);
            EnsureGameClosed();
            if (EqualsHash(iniHash, journal.installedIni))
                Restore(install.Ini, current ? journal.priorIni : null, journal.installedIni,
                    Backup(journal, "ini"), DocumentLimit);
            bool modifiedConfig = false;
            if (journal.installedConfig != null)
            {
                string configHash = Hash(ReadOptional(install.Config, ConfigLimit));
                // && binds before ||, so the config counts as modified when the ini was modified
                // and USER.cfg exists, or when its hash matches neither recorded value.
                modifiedConfig = modifiedIni && configHash != null ||
                    !EqualsHash(configHash, journal.installedConfig) && !EqualsHash(configHash, journal.priorConfig);
                if (!modifiedConfig && EqualsHash(configHash, journal.installedConfig))
                    Restore(install.Config, journal.priorConfig, journal.installedConfig,
                        Backup(journal, "cfg"), ConfigLimit);
            }
            // The journal is deleted only after every restore that runs has succeeded. If a
            // Restore throws, the journal stays and Disable can be retried.
            File.Delete(install.Journal);
            // The ini backup is kept when the build changed or the ini was edited elsewhere, so
            // those prior contents are not lost.
            if (current && !modifiedIni) TryDeleteBackup(Backup(journal, "ini"));
            if (!modifiedConfig) TryDeleteBackup(Backup(journal, "cfg"));
            if (modifiedIni || modifiedConfig)
                return "Mission labels are off. Files changed outside JumpGuide were kept.";
            if (!current && journal.priorIni != null)
                return "Mission labels are off. The previous pack was backed up because the game build changed.";
        }
        return "Mission labels are off for the next game launch.";
    }

    private object Snapshot(string message)
    {
        // Safely turns recognized read errors into null, so one broken channel or label pack still
        // yields a snapshot for the rest.
        Labels labels = Safely(LoadLabels);
        var channels = new List<object>();
        bool running = gameRunning();
        foreach (string channel in Channels)
        {
            Install install = GetInstall(gameFolder, channel);
            bool available = install.Exists;
            Build build = available ? Safely(() => ReadBuild(install)) : null;
            bool supported = labels != null && Match(build, labels.build);
            bool hasJournal = File.Exists(install.Journal);
            Journal journal = hasJournal ? Safely(() => LoadJournal(install)) : null;
            // Labels count as applied only when the ini hash equals the journal's installed hash
            // and USER.cfg already selects English. A missing USER.cfg or another language makes
            // this false: a missing file yields non-null bytes, and another language throws, which
            // Safely turns into null.
            bool appliedIni = journal != null && EqualsHash(journal.installedIni, Safely(() => Hash(ReadOptional(install.Ini, DocumentLimit)))) &&
                Safely(() => EnglishConfig(ReadOptional(install.Config, ConfigLimit)) == null ? "english" : "") == "english";
            bool current = build != null && journal != null && build.version == journal.version &&
                build.changelist == journal.changelist;
            // Enabling also needs no journal file at all, even an unreadable one.
            bool ready = available && supported && !running && !hasJournal;
            bool canRestore = journal != null && !running && Directory.Exists(install.Path);
            string status;
            // The order decides which state wins. For example, a journal whose ini no longer
            // matches reports restore-required even when the build is unsupported.
            if (hasJournal && journal == null) status = "recovery-unavailable";
            else if (journal != null && !appliedIni) status = "restore-required";
            else if (appliedIni && !current) status = "outdated";
            else if (appliedIni) status = "enabled";
            else if (!available) status = "not-installed";
            else if (!supported) status = "unsupported-build";
            else status = "available";
            channels.Add(new
            {
                id = channel, name = "Star Citizen " + channel, path = install.Path,
                build = build == null ? "" : build.version, installed = available, supported, enabled = appliedIni,
                canEnable = ready, canDisable = canRestore, status
            });
        }
        return new { type = "mission-localization", gameFolder, busy = running, running, channels, message };
    }

    /// <summary>
    /// A selected channel folder is changed to its parent. For example, D:\Games\Root\ptu becomes
    /// D:\Games\Root, because "ptu" matches "PTU" ignoring case. Any other folder is kept as its
    /// full path.
    /// </summary>
    private static string NormalizeLibrary(string selected)
    {
        if (string.IsNullOrWhiteSpace(selected)) throw new InvalidDataException("Choose a Star Citizen game folder.");
        var directory = new DirectoryInfo(Path.GetFullPath(selected));
        foreach (string channel in Channels)
            if (string.Equals(directory.Name, channel, StringComparison.OrdinalIgnoreCase) && directory.Parent != null)
                return directory.Parent.FullName;
        return directory.FullName;
    }

    private Install GetInstall(string library, string channel)
    {
        string path = Path.Combine(library, channel);
        // The journal is named after the SHA-256 of the upper-cased install path, so each install
        // keeps one journal in the profile folder whatever the path's letter case.
        return new Install(path, Path.Combine(profile, Hash(Utf8.GetBytes(path.ToUpperInvariant())) + ".json"));
    }

    private Build ReadBuild(Install install)
    {
        EnsureNoLinks(install.Path, install.Manifest);
        // FileShare.ReadWrite lets the snapshot read a manifest that another process holds open
        // for writing.
        using (var manifest = new FileStream(install.Manifest, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            return ReadBuild(manifest);
    }

    private Build ReadBuild(FileStream manifest)
    {
        // Manifests must be between 1 and 16384 bytes. The reader is opened with leaveOpen true,
        // so Enable's stream stays usable afterwards.
        if (manifest.Length <= 0 || manifest.Length > 16384)
            throw new InvalidDataException("The game build manifest could not be verified.");
        using (var reader = new StreamReader(manifest, Utf8, true, 1024, true))
        {
            var root = json.Deserialize<Dictionary<string, Dictionary<string, object>>>(reader.ReadToEnd());
            object version, rawChange;
            long change;
            if (root == null || !root.TryGetValue("Data", out Dictionary<string, object> data) ||
                data == null || !data.TryGetValue("Version", out version) ||
                !data.TryGetValue("RequestedP4ChangeNum", out rawChange) ||
                !long.TryParse(Convert.ToString(rawChange, CultureInfo.InvariantCulture),
                    NumberStyles.None, CultureInfo.InvariantCulture, out change))
                throw new InvalidDataException("The game build manifest could not be verified.");
            // A Version that is not a JSON string becomes null, and Match then never treats it as
            // equal to the pack's version.
            return new Build { version = version as string, changelist = change };
        }
    }

    private static bool Match(Build current, Build target)
    {
        return current != null && target != null && current.changelist == target.changelist &&
            current.version == target.version;
    }

    private Labels LoadLabels()
    {
        // A missing pack returns null, which callers report as unavailable. A pack that exists but
        // fails any check below throws instead. The 8 MiB cap is the same as the serializer's
        // MaxJsonLength.
        byte[] bytes = ReadOptional(labelsPath, 8388608);
        if (bytes == null) return null;
        var labels = json.Deserialize<Labels>(Utf8.GetString(bytes));
        if (labels == null || labels.schemaVersion != 1 || labels.build == null ||
            labels.build.language != "english" || labels.build.changelist <= 0 || string.IsNullOrWhiteSpace(labels.build.version) ||
            !IsHash(labels.build.stockSha256) || labels.entries == null || labels.entries.Length == 0 || labels.entries.Length > MaxLabels)
            throw new InvalidDataException("The JumpGuide mission label pack could not be verified.");
        return labels;
    }

    private Journal LoadJournal(Install install)
    {
        byte[] bytes = ReadOptional(install.Journal, 16384);
        if (bytes == null) return null;
        var journal = json.Deserialize<Journal>(Utf8.GetString(bytes));
        // Only installedIni must be present. The prior hashes and installedConfig may be null, but
        // any that are given must be 64 hex digits. session must be a GUID written as 32 digits.
        if (journal == null || !Guid.TryParseExact(journal.session, "N", out Guid ignored) ||
            !IsHash(journal.installedIni) || journal.priorIni != null && !IsHash(journal.priorIni) ||
            journal.installedConfig != null && !IsHash(journal.installedConfig) ||
            journal.priorConfig != null && !IsHash(journal.priorConfig))
            throw new InvalidDataException("The restore record could not be verified.");
        return journal;
    }

    /// <summary>
    /// Each edit's key must be unique and contain no '=' or line break. At least one of prefix and
    /// suffix must be non-empty.
    /// </summary>
    private static byte[] ApplyEdits(byte[] stock, Edit[] edits)
    {
        var byKey = new Dictionary<string, Edit>(StringComparer.Ordinal);
        foreach (Edit edit in edits)
        {
            if (edit == null || string.IsNullOrEmpty(edit.key) || edit.key.IndexOfAny(new[] { '=', '\r', '\n' }) >= 0 ||
                !IsHash(edit.expectedSha256) || !SafeAffix(edit.prefix) || !SafeAffix(edit.suffix) ||
                string.IsNullOrEmpty(edit.prefix) && string.IsNullOrEmpty(edit.suffix) || byKey.ContainsKey(edit.key))
                throw new InvalidDataException("A JumpGuide mission label has an invalid replacement.");
            byKey.Add(edit.key, edit);
        }
        // Lines are copied unchanged except matching ones. For example, with prefix "[A] ", the
        // line "k=Cargo\r\n" becomes "k=[A] Cargo\r\n". The key is the exact text before the first
        // '=', without trimming.
        string text = Utf8.GetString(stock);
        var output = new StringBuilder(text.Length + 4096);
        var used = new HashSet<string>(StringComparer.Ordinal);
        int position = 0;
        while (position < text.Length)
        {
            int end = text.IndexOf('\n', position);
            if (end < 0) end = text.Length;
            int lineEnd = end;
            // A CR before the LF is left out of the value, so the value's hash and the appended
            // prefix and suffix never include it.
            if (lineEnd > position && text[lineEnd - 1] == '\r') lineEnd--;
            // A BOM at the start of the file is kept in the output but is not part of the first
            // line's key.
            int keyStart = position == 0 && text[0] == '\uFEFF' ? 1 : position;
            int equals = text.IndexOf('=', keyStart, lineEnd - keyStart);
            if (equals >= 0 && byKey.TryGetValue(text.Substring(keyStart, equals - keyStart), out Edit edit))
            {
                if (!used.Add(edit.key))
                    throw new InvalidDataException("A mission string occurs more than once in the installed game.");
                string value = text.Substring(equals + 1, lineEnd - equals - 1);
                if (!EqualsHash(edit.expectedSha256, Hash(Utf8.GetBytes(value))))
                    throw new InvalidDataException("An installed mission string differs from the supported build.");
                output.Append(text, position, equals + 1 - position).Append(edit.prefix).Append(value).Append(edit.suffix);
                // The original line ending, CRLF, LF or none on the last line, is copied after the
                // edited value.
                output.Append(text, lineEnd, (end < text.Length ? end + 1 : end) - lineEnd);
            }
            else output.Append(text, position, (end < text.Length ? end + 1 : end) - position);
            // When the last line has no LF, end equals text.Length, so position moves past the end
            // and the loop stops.
            position = end + 1;
        }
        // Every edit must match exactly once. Empty stock text therefore always fails, since the
        // pack has at least one entry.
        if (used.Count != byKey.Count)
            throw new InvalidDataException("An expected mission string is missing from the installed game.");
        return Utf8.GetBytes(output.ToString());
    }

    private static bool SafeAffix(string text)
    {
        // A null affix is allowed. Otherwise the limit of 512 chars and the ban on CR, LF and NUL
        // stop an edit from adding lines to the file.
        return text == null || text.Length <= MaxLabelLength && text.IndexOfAny(new[] { '\r', '\n', '\0' }) < 0;
    }

    private static byte[] EnglishConfig(byte[] prior)
    {
        // An absent or empty config becomes a single CRLF-terminated English line.
        if (prior == null || prior.Length == 0) return Utf8.GetBytes("g_language = english" + LineEnding);
        int offset = 0;
        Encoding encoding = Utf8;
        if (prior.Length >= 3 && prior[0] == 0xEF && prior[1] == 0xBB && prior[2] == 0xBF) offset = 3;
        else if (prior.Length >= 2 && prior[0] == 0xFF && prior[1] == 0xFE)
        {
            encoding = Encoding.Unicode;
            offset = 2;
        }
        else if (prior.Length >= 2 && prior[0] == 0xFE && prior[1] == 0xFF)
        {
            encoding = Encoding.BigEndianUnicode;
            offset = 2;
        }
        string text;
        // Only the strict UTF-8 decoder throws here. Bytes that are not valid UTF-8 are then
        // decoded as code page 1252 over the whole buffer.
        try { text = encoding.GetString(prior, offset, prior.Length - offset); }
        catch (DecoderFallbackException)
        {
            encoding = Encoding.GetEncoding(1252);
            text = encoding.GetString(prior);
        }
        bool selected = false;
        foreach (string line in text.Split('\n'))
        {
            Match match = LocaleLine.Match(line);
            if (match.Success)
            {
                // Surrounding quotes are removed, so g_language = "english" ; note gives english.
                // Every matching line must say English, ignoring case.
                string value = match.Groups["value"].Value.Trim('"', '\'');
                if (!string.Equals(value, "english", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("This game uses another language in USER.cfg. JumpGuide mission labels require English.");
                selected = true;
            }
        }
        if (selected) return null;
        // CRLF is used when the text already has CRLF or has no LF at all. Text using bare LF gets
        // a bare LF line.
        string ending = text.Contains("\r\n") || !text.Contains("\n") ? LineEnding : "\n";
        string separator = text.Length == 0 || text.EndsWith("\n", StringComparison.Ordinal) ? "" : ending;
        // GetBytes writes no BOM, so the prior bytes, including any BOM, are copied unchanged with
        // the new line appended.
        byte[] addition = encoding.GetBytes(separator + "g_language = english" + ending);
        var result = new byte[prior.Length + addition.Length];
        Buffer.BlockCopy(prior, 0, result, 0, prior.Length);
        Buffer.BlockCopy(addition, 0, result, prior.Length, addition.Length);
        return result;
    }

    /// <summary>
    /// The string file limit is 32 MiB and the config limit is 256 KiB. Larger files are rejected
    /// by ReadOptional.
    /// </summary>
    private const int DocumentLimit = 33554432;
    private const int ConfigLimit = 262144;
    private const string LineEnding = "\r\n";

    /// <summary>
    /// Walks from path up through its parents, checking the root itself too, and rejects any
    /// existing part that is a reparse point. Parts that don't exist are skipped. The root is
    /// matched by case-insensitive string compare, so a path not built from root walks to the drive
    /// top and throws.
    /// </summary>
    private static void EnsureNoLinks(string root, string path)
    {
        for (string current = path; current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("A game file or localization directory is a redirected link.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            if (string.Equals(current, root, StringComparison.OrdinalIgnoreCase)) return;
        }
        throw new InvalidDataException("The localization file is outside the selected game folder.");
    }

    /// <summary>
    /// Returns null when the file or its folder is missing and throws when the file is larger than
    /// limit. Readers may share the file, but writers are refused while it is read.
    /// </summary>
    private static byte[] ReadOptional(string path, int limit)
    {
        try
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > limit)
                    throw new InvalidDataException("A configuration or localization file exceeds the supported size.");
                using (var memory = new MemoryStream((int)stream.Length))
                {
                    stream.CopyTo(memory);
                    return memory.ToArray();
                }
            }
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// The new bytes are written to a temporary file in the same folder and flushed to disk. The
    /// write goes ahead only if the target's current hash equals expected. A null expected means
    /// the target must not exist, since EqualsHash treats two nulls as equal.
    /// </summary>
    private static void AtomicWrite(string path, byte[] bytes, string expected, int limit)
    {
        string folder = Path.GetDirectoryName(path);
        Directory.CreateDirectory(folder);
        string temporary = Path.Combine(folder, ".jg-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            if (!EqualsHash(Hash(ReadOptional(path, limit)), expected))
                throw new InvalidDataException("A file changed before JumpGuide could save it.");
            // Move fails if a file appeared since the check; Replace swaps the contents of an
            // existing target. The finally block removes the temporary file if it is still there.
            if (expected == null) File.Move(temporary, path);
            else File.Replace(temporary, path, null);
        }
        finally { File.Delete(temporary); }
    }

    /// <summary>
    /// With a recorded prior hash, the backup must match it before it is written back over the
    /// installed content. Without one, the file is deleted, but only while it still has the
    /// installed hash.
    /// </summary>
    private static void Restore(string path, string previous, string current, string backup, int limit)
    {
        if (previous != null)
        {
            byte[] prior = ReadOptional(backup, limit);
            if (!EqualsHash(Hash(prior), previous))
                throw new InvalidDataException("The previous file could not be verified. No backup was discarded.");
            AtomicWrite(path, prior, current, limit);
        }
        else
        {
            if (!EqualsHash(Hash(ReadOptional(path, limit)), current))
                throw new InvalidDataException("The file changed before it could be restored.");
            File.Delete(path);
        }
    }

    private string Backup(Journal journal, string extension)
    {
        return Path.Combine(profile, journal.session + "." + extension + ".original");
    }

    /// <summary>
    /// Removing a backup is optional, so IO and access failures are ignored and the file stays
    /// behind.
    /// </summary>
    private static void TryDeleteBackup(string file)
    {
        try { File.Delete(file); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Gives 64 uppercase hex digits, or null for a missing file, which lets "absent" be compared
    /// like a hash.
    /// </summary>
    private static string Hash(byte[] bytes)
    {
        if (bytes == null) return null;
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    private static bool IsHash(string value)
    {
        return value != null && Regex.IsMatch(value, "^[0-9a-fA-F]{64}$");
    }

    private static bool EqualsHash(string left, string right)
    {
        return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    }

    private void EnsureGameClosed()
    {
        if (gameRunning()) throw new InvalidDataException("Close Star Citizen before applying or restoring mission labels.");
    }

    /// <summary>
    /// Any process with the game's executable name counts as running. The handles are released
    /// straight away.
    /// </summary>
    private static bool IsGameRunning()
    {
        Process[] processes = Process.GetProcessesByName("StarCitizen");
        foreach (Process process in processes) process.Dispose();
        return processes.Length > 0;
    }

    /// <summary>
    /// Recognized failures become null. Any other exception is rethrown by DisplayError.
    /// </summary>
    private static T Safely<T>(Func<T> operation) where T : class
    {
        try { return operation(); }
        catch (Exception error) { DisplayError(error); return null; }
    }

    /// <summary>
    /// InvalidDataException messages are shown as they are, and the access and IO cases get fixed
    /// texts. Any other exception type is rethrown to the caller.
    /// </summary>
    private static string DisplayError(Exception error)
    {
        if (error is InvalidDataException) return error.Message;
        if (error is UnauthorizedAccessException || error is System.Security.SecurityException)
            return "Windows denied access to the selected game files.";
        if (error is IOException) return "A game file is unavailable. Close Star Citizen and wait for its launcher to finish updating.";
        if (error is ArgumentException || error is InvalidOperationException || error is NotSupportedException)
            return "JumpGuide could not verify the game folder or localization data.";
        throw error;
    }

    /// <summary>
    /// The label pack is checked by LoadLabels: schemaVersion 1, an English build, and 1 to
    /// MaxLabels entries.
    /// </summary>
    public sealed class Labels
    {
        public int schemaVersion { get; set; }
        public Build build { get; set; }
        public Edit[] entries { get; set; }
    }

    /// <summary>
    /// A manifest read fills only version and changelist; language and stockSha256 come from the
    /// label pack.
    /// </summary>
    public sealed class Build
    {
        public string version { get; set; }
        public long changelist { get; set; }
        public string language { get; set; }
        public string stockSha256 { get; set; }
    }

    public sealed class Edit
    {
        public string key { get; set; }
        public string expectedSha256 { get; set; }
        public string prefix { get; set; }
        public string suffix { get; set; }
    }

    /// <summary>
    /// Saved per install as JSON. The hashes record each file before and after applying, and a null
    /// marks a file that was absent or left alone.
    /// </summary>
    public sealed class Journal
    {
        public string session { get; set; }
        public string version { get; set; }
        public long changelist { get; set; }
        public string priorIni { get; set; }
        public string installedIni { get; set; }
        public string priorConfig { get; set; }
        public string installedConfig { get; set; }
    }

    private sealed class Install
    {
        internal readonly string Path;
        internal readonly string Manifest;
        internal readonly string Ini;
        internal readonly string Config;
        internal readonly string Journal;

        internal Install(string path, string journal)
        {
            Path = path;
            Manifest = System.IO.Path.Combine(path, "build_manifest.id");
            Ini = System.IO.Path.Combine(path, "data", "Localization", "english", "global.ini");
            Config = System.IO.Path.Combine(path, "USER.cfg");
            this.Journal = journal;
        }

        /// <summary>
        /// An install counts only when its manifest, Data.p4k and Bin64 executable all exist.
        /// </summary>
        internal bool Exists
        {
            get
            {
                return File.Exists(Manifest) && File.Exists(Path + System.IO.Path.DirectorySeparatorChar + "Data.p4k") &&
                    File.Exists(Path + System.IO.Path.DirectorySeparatorChar + "Bin64" +
                    System.IO.Path.DirectorySeparatorChar + "StarCitizen.exe");
            }
        }
    }

    private const int MaxLabels = 10000;
    private const int MaxLabelLength = 512;
    /// <summary>
    /// The constructor sets gameFolder; afterwards it changes only while gate is held.
    /// </summary>
    private readonly object gate = new object();
    private readonly string labelsPath;
    private readonly string profile;
    private readonly string libraryPreference;
    private readonly Func<string, byte[]> readStock;
    private readonly Func<bool> gameRunning;
    private string gameFolder;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 8388608 };
    /// <summary>
    /// This encoding writes no BOM and throws on invalid bytes instead of replacing them.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// The order here is the channel order in each snapshot.
    /// </summary>
    private static readonly string[] Channels = { "LIVE", "PTU", "EPTU", "HOTFIX", "TECH-PREVIEW" };
    /// <summary>
    /// Matches a g_language line with optional leading spaces. The value is a quoted string or runs
    /// until whitespace, ';' or '#'.
    /// </summary>
    private static readonly Regex LocaleLine = new Regex("^\\s*g_language\\s*=\\s*(?<value>\"[^\"]*\"|'[^']*'|[^\\s;#]+)", RegexOptions.IgnoreCase);
}
