/*
 * Keeps one value in the current user's Windows Run key in line with a startup setting. When
 * startup is enabled it writes a quoted launcher path with a --startup argument; when disabled it
 * removes the value. Synchronize reads through an IHubStartupStore first and writes or deletes
 * only when needed, using the registry-backed store by default.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace GarveNia
{
    /// <summary>Owns only this user's exact launcher startup entry.</summary>
    public static class HubWindowsStartup
    {
        public const string EntryName = "GarveNia";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private sealed class CurrentUserStartupStore : IHubStartupStore
        {
            public string Read()
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false))
                {
                    // Environment references stay unexpanded, so the raw stored text is what gets
                    // compared. A missing key or value reads as null; a non-string value reads as
                    // empty, never equals a built command, and is overwritten.
                    object value = key == null ? null : key.GetValue(EntryName,
                        null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                    return value == null ? null : value as string ?? string.Empty;
                }
            }
            public void Write(string command)
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (key == null) throw new IOException("Windows startup settings could not be opened.");
                    key.SetValue(EntryName, command, RegistryValueKind.String);
                }
            }
            public void Delete()
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                    if (key != null) key.DeleteValue(EntryName, false);
            }
        }

        public static void Synchronize(bool enabled, string executablePath)
        {
            Synchronize(enabled, executablePath, new CurrentUserStartupStore());
        }

        public static void Synchronize(bool enabled, string executablePath, IHubStartupStore store)
        {
            if (store == null) throw new ArgumentNullException("store");
            if (!enabled)
            {
                // Any present value, even an empty one, is deleted when startup is off.
                if (store.Read() != null) store.Delete();
                return;
            }
            string command = BuildCommand(executablePath);
            if (!string.Equals(store.Read(), command, StringComparison.Ordinal)) store.Write(command);
        }

        public static string BuildCommand(string executablePath)
        {
            if (string.IsNullOrWhiteSpace(executablePath)
                || executablePath.Any(char.IsControl)
                || executablePath.IndexOf('"') >= 0
                || !Path.IsPathRooted(executablePath))
                throw new ArgumentException("Windows startup requires the launcher's full executable path.");
            string root = Path.GetPathRoot(executablePath);
            // On Windows, a root shorter than three characters means a drive-relative path:
            // \launcher.exe has root \ and C:launcher.exe has root C:. Both are rejected, and a
            // two-character drive root is rejected on every platform.
            if ((root.Length < 3 && Path.DirectorySeparatorChar == '\\') || (root.Length == 2 && root[1] == ':'))
                throw new ArgumentException("Windows startup requires the launcher's full executable path.");
            string fullPath = Path.GetFullPath(executablePath);
            if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Windows startup requires a launcher executable.");
            // For C:\Games\launcher.exe the command is the quoted path followed by --startup.
            string command = "\"" + fullPath + "\" --startup";
            // HKCU startup values must stay within the classic MAX_PATH command limit.
            if (command.Length > 260)
                throw new ArgumentException(
                    "Move the launcher to a shorter folder path before enabling Windows startup.");
            return command;
        }
    }
}
