/*
 * Manages three global shortcuts for one window (HUD, console and position command). It loads
 * saved bindings from a JSON file and registers them with Windows under fixed ids, and each Slot
 * keeps its Saved binding apart from the Active one in effect. Bindings without modifiers never go
 * to Windows: they are live only in foreground scope and are detected by PollForegroundKeys, while
 * registered ones are identified through Matches. Attach must come first because every
 * registration needs the window handle. Change edits one slot and persists all three, then
 * RegisterAvailable recomputes fallbacks and the Warning text that State reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed class HotkeySettings {
    internal const int HudId = 9;
    internal const int GlassId = 10;
    internal const int PositionId = 12;
    /// <summary>
    /// Used only by Change to test a new binding with Windows while the slot's current binding
    /// stays registered under its own id.
    /// </summary>
    private const int ProbeId = 11;
    private const int Alt = 0x0001, Control = 0x0002, Shift = 0x0004, Windows = 0x0008;
    private const int ModifierMask = Alt | Control | Shift | Windows;
    private const uint NoRepeat = 0x4000;
    /// <summary>
    /// RegistrationError compares the last Win32 error with this code to tell a combination taken
    /// elsewhere from other rejections.
    /// </summary>
    private const int AlreadyRegistered = 1409;
    private readonly Slot hud = new Slot(HudId, "HUD", Keys.Scroll);
    private readonly Slot glass = new Slot(GlassId, "Console", Keys.Insert);
    private readonly Slot position = new Slot(PositionId, "Position command", Keys.None);
    private readonly Slot[] slots;
    /// <summary>
    /// The 4096 limit also caps the settings file in Load, where it is compared with the file's
    /// byte length.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 4096 };
    private readonly string path;
    private IntPtr window;
    /// <summary>
    /// Makes Load run only on the first Attach, so a later re-attach keeps bindings changed in
    /// memory.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// While false, modifier-free bindings are paused: CanRegister refuses them, so they stay
    /// inactive.
    /// </summary>
    private bool foreground;
    /// <summary>
    /// Kept so each RegisterAvailable pass repeats the load problem until a successful Change
    /// clears it.
    /// </summary>
    private string loadWarning = "";
    internal string Warning { get; private set; }

    internal HotkeySettings(string path) {
        this.path = path;
        slots = new[] { hud, glass, position };
        Warning = "";
    }

    internal string GlassLabel {
        get {
            Binding binding = glass.Active ?? glass.Saved;
            return binding.Label;
        }
    }

    internal bool GlassUnavailable {
        // True when the saved console binding suits the current scope but nothing holds it, e.g.
        // another app owns it and no default fallback applied.
        get { return glass.Active == null && CanRegister(glass.Saved); }
    }

    internal bool HasForegroundKeys {
        get {
            return foreground && Array.Exists(slots, slot => slot.Active != null && slot.Active.ForegroundOnly);
        }
    }

    internal void Attach(IntPtr handle, bool hasForeground) {
        window = handle;
        foreground = hasForeground;
        // Settings are read before the first registration pass, so saved bindings replace the
        // defaults before anything is registered.
        if (!loaded) {
            loaded = true;
            loadWarning = Load();
        }
        RegisterAvailable();
    }

    /// <summary>
    /// Returns true only when an attached window's scope really changes. Modifier-free bindings
    /// were never registered with Windows, so clearing Active is enough to pause them; switching
    /// back on lets RegisterAvailable activate them again.
    /// </summary>
    internal bool SetForegroundScope(bool hasForeground) {
        if (window == IntPtr.Zero || foreground == hasForeground) return false;
        foreground = hasForeground;
        if (!foreground) {
            foreach (Slot slot in slots)
                if (slot.Active != null && slot.Active.ForegroundOnly) slot.Activate(null);
        }
        RegisterAvailable();
        return true;
    }

    /// <summary>
    /// The first pass activates each inactive slot whose saved binding registers. The second pass
    /// explains slots whose active binding differs from the saved one, or whose registerable saved
    /// binding failed. A slot with no saved binding, or a paused modifier-free one, adds no
    /// warning.
    /// </summary>
    private void RegisterAvailable() {
        foreach (Slot slot in slots) {
            if (slot.Active == null && Register(slot.Id, slot.Saved))
                slot.Activate(slot.Saved);
        }
        List<string> warnings = new List<string>();
        if (loadWarning.Length > 0) warnings.Add(loadWarning);
        foreach (Slot slot in slots) {
            if (slot.Active != null) {
                if (!slot.Active.Matches(slot.Saved))
                    warnings.Add(slot.Name + " is using " + slot.Active.Label +
                        " because " + slot.Saved.Label + " is unavailable.");
            } else if (CanRegister(slot.Saved)) {
                // The default is a fallback only while no other slot has it saved or active.
                if (!slot.Saved.Matches(slot.Default) && CanRegister(slot.Default) &&
                    !Array.Exists(slots, other => other != slot &&
                        (slot.Default.Matches(other.Saved) || slot.Default.Matches(other.Active))) &&
                    Register(slot.Id, slot.Default)) {
                    // E.g. console saved as Ctrl+Q but taken elsewhere: if HUD neither saves nor
                    // holds Insert, Insert is registered and the warning names both labels.
                    slot.Activate(slot.Default);
                    warnings.Add(slot.Name + " is using " + slot.Default.Label +
                        " because " + slot.Saved.Label + " is unavailable.");
                } else warnings.Add(slot.Name + " shortcut " + slot.Saved.Label +
                    " is unavailable in Windows.");
            }
        }
        Warning = String.Join(" ", warnings);
    }

    /// <summary>
    /// Modifier-free bindings skip the Windows call inside Unregister, and Activate(null) resets
    /// Held. A zero window makes Change and SetForegroundScope refuse work until the next Attach.
    /// </summary>
    internal void Detach() {
        if (window == IntPtr.Zero) return;
        foreach (Slot slot in slots) {
            if (slot.Active != null) Unregister(slot.Id, slot.Active);
            slot.Activate(null);
        }
        window = IntPtr.Zero;
    }

    private Slot Select(string action) {
        switch (action) {
            case "hud": return hud;
            case "glass": return glass;
            case "position": return position;
            default: return null;
        }
    }

    /// <summary>
    /// The packed value carries the key in bits 16–31 and the modifier flags in the low bits; e.g.
    /// Ctrl+Shift+A gives 0x410006, which is key 65 with modifiers 6. Modifier-free bindings return
    /// false because they are handled by polling.
    /// </summary>
    internal bool Matches(int id, IntPtr encoded) {
        Slot slot = id == PositionId ? position : id == GlassId ? glass :
            id == HudId ? hud : null;
        if (slot == null || slot.Active == null || slot.Active.ForegroundOnly) return false;
        long raw = encoded.ToInt64();
        return slot.Active.Key == ((raw >> 16) & 0xffff) && slot.Active.Modifiers == (raw & ModifierMask);
    }

    internal void PollForegroundKeys(Action<int> pressed) {
        if (!foreground) return;
        // A bare key fires only while none of these five keys is down, so a combination typed with
        // them is not taken for the bare key.
        bool withoutGlobalModifiers = !Native.KeyIsDown(0x11) && !Native.KeyIsDown(0x10) &&
            !Native.KeyIsDown(0x12) &&
            !Native.KeyIsDown(0x5b) && !Native.KeyIsDown(0x5c);
        foreach (Slot slot in slots) {
            if (slot.Active == null || !slot.Active.ForegroundOnly) continue;
            bool down = Native.KeyIsDown(slot.Active.Key);
            // Edge detection fires once per press. Held is updated even when modifiers block the
            // trigger, so releasing a modifier while still holding the key does not fire.
            bool triggered = down && !slot.Held;
            slot.Held = down;
            if (triggered && withoutGlobalModifiers) pressed(slot.Id);
        }
    }

    /// <summary>
    /// Each slot reports its active binding, or its saved one when nothing is active.
    /// </summary>
    internal object State(string message, bool statusOnly = false) {
        return new {
            type = "hotkey-settings",
            hud = hud.State(foreground),
            glass = glass.State(foreground),
            position = position.State(foreground),
            warning = Warning,
            message = message,
            statusOnly = statusOnly
        };
    }

    /// <summary>
    /// Returns a message for the user in every case. The new binding is first registered under
    /// ProbeId, so the old one stays in place if Windows rejects it; only then is the old binding
    /// released and the new one moved to the slot id. If saving fails afterwards, the active
    /// binding is rolled back.
    /// </summary>
    internal string Change(string action, Dictionary<string, object> data, bool reset) {
        Slot slot = Select(action);
        if (slot == null) return "Choose a shortcut to edit.";
        // Reset uses the slot default, which is null for the position slot, so resetting it clears
        // the shortcut.
        Binding next = reset ? slot.Default : ReadBinding(data);
        if (!reset && next == null) return "Choose Insert, Scroll Lock or a supported function key, or add a modifier.";
        if (next != null) {
            // Checks both saved and active bindings, because a slot may be running a default
            // fallback that differs from what it has saved.
            foreach (Slot other in slots)
                if (other != slot && (next.Matches(other.Saved) || next.Matches(other.Active)))
                    return next.Label + " is already assigned to " + other.Name + ".";
        }
        if (window == IntPtr.Zero) return "Windows shortcuts are not available yet.";

        Binding originalActive = slot.Active;
        // A modifier-free binding while foreground scope is off becomes null here: it is saved but
        // left inactive.
        Binding probeCandidate = CanRegister(next) ? next : null;
        bool changesActive = !SameBinding(probeCandidate, originalActive);
        string successMessage = next == null ? slot.Name + " shortcut cleared."
            : slot.Name + " uses " + next.Label + ".";
        // Nothing to register and nothing new to write, so the file is left untouched.
        if (!changesActive && SameBinding(next, slot.Saved)) return successMessage;

        if (changesActive) {
            if (probeCandidate != null && !Register(ProbeId, probeCandidate))
                return RegistrationError(probeCandidate);
            // If the old binding cannot be released, the probe is dropped and the slot keeps its
            // old binding.
            if (originalActive != null && !Unregister(slot.Id, originalActive)) {
                if (probeCandidate != null) Unregister(ProbeId, probeCandidate);
                return "Windows could not release the current " + slot.Name + " shortcut.";
            }
            if (probeCandidate != null) Unregister(ProbeId, probeCandidate);
            if (probeCandidate != null && !Register(slot.Id, probeCandidate)) {
                // RegistrationError is evaluated as an argument before Restore registers again, so
                // it still reads the error from this failed call.
                return Restore(slot, originalActive, RegistrationError(probeCandidate));
            }
            slot.Activate(probeCandidate);
        }
        try {
            // All three slots are written, with only the edited one taking the new value. Saved
            // changes only after the write succeeds.
            Save(slot == hud ? next : hud.Saved,
                slot == glass ? next : glass.Saved,
                slot == position ? next : position.Saved);
        } catch (Exception error) {
            // Non-file errors propagate with the new binding already active.
            if (!IsFileError(error)) throw;
            if (!changesActive) return "Could not save " + slot.Name + " shortcut settings.";
            if (slot.Active != null && !Unregister(slot.Id, slot.Active))
                return "Could not save " + slot.Name + " shortcut settings or restore the previous shortcut.";
            return Restore(slot, originalActive, "Could not save " + slot.Name + " shortcut settings.");
        }
        slot.Saved = next;
        loadWarning = "";
        // A fresh pass clears stale fallback warnings and may activate a default this change
        // freed.
        RegisterAvailable();
        return successMessage;
    }

    private static bool SameBinding(Binding one, Binding other) {
        return one == null ? other == null : one.Matches(other);
    }

    /// <summary>
    /// Re-registers the previous binding, or leaves the slot inactive and extends the message when
    /// that fails.
    /// </summary>
    private string Restore(Slot slot, Binding previous, string message) {
        slot.Activate(previous != null && Register(slot.Id, previous) ? previous : null);
        if (previous != null && slot.Active == null) message += " The previous shortcut is unavailable in Windows.";
        return message;
    }

    /// <summary>
    /// Modifier-free bindings count as registered without any Windows call; NoRepeat is always
    /// added to the modifier flags.
    /// </summary>
    private bool Register(int id, Binding binding) {
        return CanRegister(binding) &&
            (binding.ForegroundOnly || Native.RegisterHotKey(window, id, NoRepeat | (uint)binding.Modifiers, (uint)binding.Key));
    }

    private bool Unregister(int id, Binding binding) {
        return binding.ForegroundOnly || Native.UnregisterHotKey(window, id);
    }

    private bool CanRegister(Binding binding) {
        return binding != null && (!binding.ForegroundOnly || foreground);
    }

    private static string RegistrationError(Binding binding) {
        return Marshal.GetLastWin32Error() == AlreadyRegistered
            ? binding.Label + " is already in use by Windows or another app."
            : "Windows did not accept " + binding.Label + ". Choose a different shortcut.";
    }

    private static Binding ReadBinding(Dictionary<string, object> data) {
        object rawKey, rawModifiers;
        // Both values must be boxed ints; a missing key, a string or any other number type yields
        // null.
        if (data == null || !data.TryGetValue("key", out rawKey) || !(rawKey is int) ||
            !data.TryGetValue("modifiers", out rawModifiers) || !(rawModifiers is int)) return null;
        int key = (int)rawKey, modifiers = (int)rawModifiers;
        // Any bit outside the four modifier flags, e.g. 16, rejects the binding.
        if ((modifiers & ~ModifierMask) != 0) return null;
        bool function = key >= 112 && key <= 135 && key != 123;
        bool special = key == 45 || key == 145;
        bool browserComboSafe = (key >= 65 && key <= 90) || (key >= 48 && key <= 57) || key == 32 ||
            (key >= 33 && key <= 40) || key == 46;
        // Function keys, 45 and 145 are accepted with or without modifiers; other keys need a
        // modifier and must be in the listed set. E.g. key 65 with modifiers 0 is rejected, and
        // with modifiers 2 it is accepted.
        if (!function && !special && (modifiers == 0 || !browserComboSafe)) return null;
        return new Binding(key, modifiers);
    }

    /// <summary>
    /// Returns warning text, empty when the file is missing or loaded completely; on failure the
    /// slots keep their defaults.
    /// </summary>
    private string Load() {
        try {
            if (!File.Exists(path)) return "";
            if (new FileInfo(path).Length > json.MaxJsonLength)
                return "Hotkey settings are unreadable. Defaults are in use.";
            var values = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
            object schema, rawHud, rawGlass;
            if (values == null || !values.TryGetValue("schemaVersion", out schema) || !Equals(schema, 1) ||
                !values.TryGetValue("hud", out rawHud) || !values.TryGetValue("glass", out rawGlass))
                return "Hotkey settings are unreadable. Defaults are in use.";
            Binding loadedHud = ReadBinding(rawHud as Dictionary<string, object>);
            Binding loadedGlass = ReadBinding(rawGlass as Dictionary<string, object>);
            // HUD and console must be present, valid and different.
            if (loadedHud == null || loadedGlass == null || loadedHud.Matches(loadedGlass))
                return "Hotkey settings are unreadable. Defaults are in use.";
            // Set before the position check, so a bad position entry still keeps the loaded HUD
            // and console bindings.
            hud.Saved = loadedHud;
            glass.Saved = loadedGlass;
            object rawPosition;
            // An absent or null position leaves that slot at its default, which is unassigned.
            if (values.TryGetValue("position", out rawPosition) && rawPosition != null) {
                Binding loadedPosition = ReadBinding(rawPosition as Dictionary<string, object>);
                if (loadedPosition == null || loadedPosition.Matches(loadedHud) ||
                    loadedPosition.Matches(loadedGlass))
                    return "Position command shortcut could not be loaded.";
                position.Saved = loadedPosition;
            }
            return "";
        } catch (Exception error) {
            // Read and deserializer failures become a warning; any other exception propagates.
            if (!IsFileError(error) && !(error is ArgumentException) &&
                !(error is InvalidOperationException)) throw;
            return "Hotkey settings are unreadable. Defaults are in use.";
        }
    }

    private void Save(Binding hudBinding, Binding glassBinding, Binding positionBinding) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Writes to a uniquely named temp file, then replaces or moves it over the target, so a
        // failed write leaves the old file intact.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            File.WriteAllText(temp, json.Serialize(new {
                schemaVersion = 1,
                hud = hudBinding.Data,
                glass = glassBinding.Data,
                position = positionBinding == null ? null : positionBinding.Data
            }));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        } finally {
            // After success the temp file is already gone; after a failure this removes the
            // leftover.
            try { File.Delete(temp); } catch (Exception error) { if (!IsFileError(error)) throw; }
        }
    }

    private static bool IsFileError(Exception error) {
        return error is IOException || error is UnauthorizedAccessException || error is SecurityException;
    }

    private sealed class Binding {
        internal readonly int Key, Modifiers;
        internal Binding(int key, int modifiers) { Key = key; Modifiers = modifiers; }
        internal bool Matches(Binding other) {
            return other != null && Key == other.Key && Modifiers == other.Modifiers;
        }
        /// <summary>
        /// Modifier-free combinations never go to Windows; they work only by polling while in
        /// foreground scope.
        /// </summary>
        internal bool ForegroundOnly { get { return Modifiers == 0; } }
        /// <summary>
        /// Modifiers come in a fixed order; e.g. Key 49 with Modifiers 3 gives "Ctrl+Alt+1".
        /// </summary>
        internal string Label {
            get {
                List<string> parts = new List<string>();
                if ((Modifiers & Control) != 0) parts.Add("Ctrl");
                if ((Modifiers & Alt) != 0) parts.Add("Alt");
                if ((Modifiers & Shift) != 0) parts.Add("Shift");
                if ((Modifiers & Windows) != 0) parts.Add("Win");
                string key = ((Keys)Key).ToString();
                // Keys names digits D0 to D9, so the leading D is dropped.
                if (Key >= 48 && Key <= 57) key = key.Substring(1);
                else if (Key == 33) key = "Page Up";
                else if (Key == 34) key = "Page Down";
                else if (Key == 145) key = "Scroll Lock";
                parts.Add(key);
                return String.Join("+", parts);
            }
        }
        internal object Data { get { return new { key = Key, modifiers = Modifiers }; } }
    }

    private sealed class Slot {
        internal readonly int Id;
        internal readonly string Name;
        internal readonly Binding Default;
        /// <summary>
        /// Saved is what the file holds; Active is the binding in effect, which may be a default
        /// fallback, or null when nothing is registered.
        /// </summary>
        internal Binding Saved, Active;
        internal bool Held;

        internal Slot(int id, string name, Keys defaultKey) {
            Id = id;
            Name = name;
            // Keys.None gives no default, so the position slot starts unassigned.
            Default = defaultKey == Keys.None ? null : new Binding((int)defaultKey, 0);
            Saved = Default;
        }

        internal object State(bool foreground) {
            Binding value = Active ?? Saved;
            // A modifier-free binding is reported as paused while foreground scope is off.
            bool local = value != null && value.ForegroundOnly;
            return new {
                key = value == null ? 0 : value.Key,
                modifiers = value == null ? 0 : value.Modifiers,
                label = value == null ? "Unassigned" : value.Label,
                registered = Active != null,
                foregroundOnly = local,
                paused = local && !foreground
            };
        }

        internal void Activate(Binding binding) {
            Active = binding;
            // Held starts from the key's current state, so a key already down at activation does
            // not fire at once.
            Held = binding != null && binding.ForegroundOnly && Native.KeyIsDown(binding.Key);
        }
    }
}
