/*
 * Manages a per-user Windows Run registry value that starts this executable with --background.
 * Each check compares the stored value case-insensitively with the command built in the
 * constructor, so only an entry holding exactly that command counts as enabled or is ever removed.
 * Access, security and IO failures become a status object with a message instead of an exception.
 */
using Microsoft.Win32;
using System;
using System.IO;

internal sealed class WindowsStartup
{
    internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    internal const string EntryName = "JumpGuide Game Overlay";
    private readonly string command;
    private readonly string registryPath;
    internal WindowsStartup(string executable, string registryPath = RunKey)
    {
        command = "\"" + Path.GetFullPath(executable) + "\" --background";
        this.registryPath = registryPath;
    }
    internal object State(string message = "")
    {
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath))
                return new { type = "windows-startup", enabled = Owns(key), available = true, message = message };
        }
        catch (Exception error)
        {
            // Other exception types propagate, and the fixed text replaces any message the caller
            // passed.
            if (!(error is UnauthorizedAccessException || error is System.Security.SecurityException || error is IOException)) throw;
            return new { type = "windows-startup", enabled = false, available = false, message = "Windows did not allow access to startup settings." };
        }
    }
    internal object SetEnabled(bool enabled)
    {
        try
        {
            if (enabled)
            {
                // Commands longer than 260 characters are refused before the registry is touched.
                if (command.Length > 260) return State("This installation path is too long for Windows startup.");
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(registryPath))
                {
                    // A value holding a different command is reported, not overwritten.
                    if (key.GetValue(EntryName) != null && !Owns(key)) return State("A different JumpGuide install already has a Windows startup entry.");
                    key.SetValue(EntryName, command, RegistryValueKind.String);
                }
            }
            else RemoveOwnedEntry();
            return State();
        }
        catch (Exception error)
        {
            if (!(error is UnauthorizedAccessException || error is System.Security.SecurityException || error is IOException)) throw;
            return State("Windows did not let JumpGuide change its startup setting.");
        }
    }
    private void RemoveOwnedEntry()
    {
        // A missing key gives null, which Owns treats as not owned, so disabling does nothing.
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(registryPath, true))
            if (Owns(key)) key.DeleteValue(EntryName, false);
    }
    /// <summary>
    /// Null keys and non-string values count as not owned.
    /// </summary>
    private bool Owns(RegistryKey key) { return key != null && string.Equals(key.GetValue(EntryName) as string, command, StringComparison.OrdinalIgnoreCase); }
}
