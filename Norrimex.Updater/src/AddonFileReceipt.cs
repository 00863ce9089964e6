using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Norrimex.Updater
{
    /// <summary>
    /// A list of every file the launcher put in an add-on folder, with its size and SHA-256, kept
    /// in that folder. A later install, removal or recovery compares the folder with it, so files
    /// the player changed are never replaced or deleted as if they were the launcher's own.
    /// </summary>
    internal static class AddonFileReceipt
    {
        internal const string FileName = "installed-by-norrimex.files";

        /// <summary>
        /// An add-on holds at most AddonInstaller.MaxEntries files; a line is a hash, a size and a
        /// path, so this leaves room for long paths while a bloated file is refused unread.
        /// </summary>
        private const long MaxBytes = 16L * 1024 * 1024;

        private const string Changed = "This add-on's files were changed after the launcher installed them. Your files were kept.";

        internal static bool Exists(string addonDirectory)
        {
            try { return File.Exists(Path.Combine(addonDirectory, FileName)); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Lists the folder as it stands. Called on the staged copy, before the install record
        /// gets its replaces= line, which is why the record and the receipt are not listed.
        /// </summary>
        internal static void Write(string addonDirectory, CatalogueEntry entry)
        {
            var text = new StringBuilder();
            text.Append("schema=1\n");
            text.Append("package=").Append(entry.Sha256).Append('\n');
            foreach (var file in List(addonDirectory))
            {
                string full = Path.Combine(addonDirectory, file.Replace('/', Path.DirectorySeparatorChar));
                text.Append(Hashing.Sha256File(full)).Append(' ')
                    .Append(new FileInfo(full).Length.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(file).Append('\n');
            }
            File.WriteAllText(Path.Combine(addonDirectory, FileName), text.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// True when the folder holds exactly the listed files with their sizes and hashes, and the
        /// receipt names the package the install record names. The reason is written for the
        /// player, because callers show it as it is.
        /// </summary>
        internal static bool Matches(string addonDirectory, out string reason)
        {
            reason = null;
            try
            {
                string path = Path.Combine(addonDirectory, FileName);
                if (!File.Exists(path))
                {
                    reason = "This add-on has no record of the files the launcher installed. Your files were kept.";
                    return false;
                }
                if (new FileInfo(path).Length > MaxBytes)
                {
                    reason = "This add-on's file record is too large to check. Your files were kept.";
                    return false;
                }
                string[] lines = File.ReadAllText(path, Encoding.UTF8).Split('\n');
                // The last element is the empty text after the final newline.
                if (lines.Length < 3 || lines[0] != "schema=1" || lines[lines.Length - 1] != "" ||
                    !lines[1].StartsWith("package=", StringComparison.Ordinal))
                {
                    reason = "This add-on's file record is damaged. Your files were kept.";
                    return false;
                }
                // The package must be the one the install record names, so a receipt copied from
                // another package cannot vouch for this folder.
                if (!Hashing.ConstantTimeEquals(lines[1].Substring("package=".Length), AddonLibrary.InstalledSha256(addonDirectory)))
                {
                    reason = Changed;
                    return false;
                }
                var expected = new Dictionary<string, KeyValuePair<string, long>>(StringComparer.Ordinal);
                for (int i = 2; i < lines.Length - 1; i++)
                {
                    // The path comes last, so a space inside it does not split it.
                    string[] parts = lines[i].Split(new[] { ' ' }, 3);
                    long size;
                    if (parts.Length != 3 || !Hashing.IsWellFormedSha256(parts[0]) ||
                        !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out size) ||
                        parts[2].Length == 0 || expected.ContainsKey(parts[2]))
                    {
                        reason = "This add-on's file record is damaged. Your files were kept.";
                        return false;
                    }
                    expected.Add(parts[2], new KeyValuePair<string, long>(parts[0], size));
                }
                List<string> present = List(addonDirectory);
                if (present.Count != expected.Count)
                {
                    reason = Changed;
                    return false;
                }
                foreach (var file in present)
                {
                    KeyValuePair<string, long> want;
                    string full = Path.Combine(addonDirectory, file.Replace('/', Path.DirectorySeparatorChar));
                    // Size first, so a file of the wrong length is never read through.
                    if (!expected.TryGetValue(file, out want) || new FileInfo(full).Length != want.Value ||
                        !Hashing.ConstantTimeEquals(Hashing.Sha256File(full), want.Key))
                    {
                        reason = Changed;
                        return false;
                    }
                }
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                reason = "This add-on's files could not be checked. Your files were kept.";
                return false;
            }
        }

        /// <summary>
        /// Every file under the folder as a relative path with "/" separators, in ordinal order,
        /// leaving out the install record and the receipt at the top.
        /// </summary>
        private static List<string> List(string addonDirectory)
        {
            string root = Path.GetFullPath(addonDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = new List<string>();
            foreach (string full in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                string relative = Path.GetFullPath(full).Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                if (relative == FileName || relative == AddonLibrary.RecordName)
                {
                    continue;
                }
                files.Add(relative);
            }
            files.Sort(StringComparer.Ordinal);
            return files;
        }
    }
}
