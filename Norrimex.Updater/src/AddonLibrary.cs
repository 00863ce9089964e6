namespace Norrimex.Updater
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.IO;

    /// <summary>
    /// One add-on found in the game's add-on folder.
    /// </summary>
    public sealed class InstalledAddon
    {
        /// <summary>The add-on's folder name inside AddOns.</summary>
        public string Folder { get; internal set; }

        /// <summary>The name the add-on gives itself.</summary>
        public string Name { get; internal set; }

        /// <summary>The version the add-on gives itself, when it gives one.</summary>
        public string Version { get; internal set; }

        /// <summary>Whether the launcher put this add-on there.</summary>
        public bool Managed { get; internal set; }

        /// <summary>Hash written by the launcher for a managed folder.</summary>
        public string PackageSha256 { get; internal set; }
    }

    /// <summary>
    /// Reads the add-on folders in a retail install.
    /// </summary>
    public static class AddonLibrary
    {
        /// <summary>Where the add-ons live, relative to the install root.</summary>
        public const string RelativePath = "Interface\\AddOns";

        /// <summary>
        /// The marker dropped into add-ons the launcher installed. It also
        /// records the hash of the exact package, which is what makes an
        /// unchanged catalogue cost nothing to re-check.
        /// </summary>
        public const string RecordName = "installed-by-norrimex.txt";

        /// <summary>Longest text taken from an add-on's own manifest.</summary>
        private const int MaxText = 64;

        /// <summary>The add-on folder for an install, or null without one.</summary>
        public static string PathFor(string installRoot)
        {
            // Builds the path only; existence is not checked.
            if (string.IsNullOrEmpty(installRoot)) { return null; }
            return Path.Combine(installRoot, RelativePath);
        }

        /// <summary>
        /// Where one add-on would live, or null when the given name could not
        /// be an add-on folder. The only funnel used to build such a path,
        /// so no caller can turn a catalogue entry into a path outside the
        /// folder.
        /// </summary>
        public static string FolderFor(string installRoot, string folder)
        {
            if (string.IsNullOrEmpty(installRoot)) { return null; }
            if (!AddonCatalogue.IsPlainFolderName(folder)) { return null; }
            return Path.Combine(PathFor(installRoot), folder);
        }

        /// <summary>Every add-on currently in the folder.</summary>
        public static IList<InstalledAddon> Scan(string installRoot)
        {
            List<InstalledAddon> found = new List<InstalledAddon>();
            string root = PathFor(installRoot);
            // Never throws for a missing or unreadable folder. The caller gets whatever list was
            // built so far.
            if (string.IsNullOrEmpty(root)) { return found; }
            string[] folders;
            try
            {
                if (!Directory.Exists(root)) { return found; }
                folders = Directory.GetDirectories(root);
            }
            catch (Exception) { return found; }

            foreach (string directory in folders)
            {
                string name = Path.GetFileName(directory);
                if (string.IsNullOrEmpty(name)) { continue; }

                // The game's own add-ons ship beside the others and must never
                // be listed, reported, or touched.
                if (name.StartsWith("Blizzard_", StringComparison.OrdinalIgnoreCase)) { continue; }

                // A mid-change folder is the launcher's business alone, and
                // listing it would let the player hide two copies of one
                // add-on behind the folder's own name.
                string original;
                if (AddonInstaller.IsInTransit(name, out original)) { continue; }

                // Name defaults to the folder name until the manifest supplies a title.
                InstalledAddon addon = new InstalledAddon { Folder = name, Name = name,
                    Managed = IsManaged(directory), PackageSha256 = InstalledSha256(directory) };
                ReadManifest(directory, name, addon);
                found.Add(addon);
            }

            // Sorted by displayed name, ignoring case. List.Sort is not stable, so equal names
            // have no fixed order.
            found.Sort(delegate(InstalledAddon a, InstalledAddon b)
            {
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            return found;
        }

        /// <summary>
        /// The installed add-on for a catalogue entry, or null when the player
        /// does not have it, compared by its folder name.
        /// </summary>
        public static InstalledAddon Find(string installRoot, string folder)
        {
            // Rescans the folder on every call. The game's own folders and mid-change folders are
            // never returned.
            foreach (InstalledAddon addon in Scan(installRoot))
            {
                if (string.Equals(addon.Folder, folder, StringComparison.OrdinalIgnoreCase))
                {
                    return addon;
                }
            }
            return null;
        }

        /// <summary>Whether a folder came from this launcher's catalogue.</summary>
        internal static bool IsManaged(string addonDirectory)
        {
            // Only the record's presence counts, not its contents. A read error counts as not
            // managed.
            try { return File.Exists(Path.Combine(addonDirectory, RecordName)); }
            catch (Exception) { return false; }
        }

        /// <summary>The version recorded when the add-on was last installed.</summary>
        internal static string InstalledVersion(string addonDirectory)
        {
            try
            {
                string record = Path.Combine(addonDirectory, RecordName);
                if (!File.Exists(record)) { return null; }
                foreach (string line in File.ReadAllLines(record))
                {
                    // The first version= line wins, and a blank value reads as no version.
                    if (line.StartsWith("version=", StringComparison.Ordinal))
                    {
                        string value = line.Substring("version=".Length).Trim();
                        return value.Length == 0 ? null : value;
                    }
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Writes the marker a launcher-installed folder must carry. It names
        /// the folder and the exact package it came from, so an update is
        /// only ever applied over what the launcher itself put there.
        /// </summary>
        internal static void WriteRecord(string addonDirectory, CatalogueEntry entry)
        {
            // The record is written first and the receipt after it. Swap may later append a
            // replaces= line to this same file.
            string text = "This folder was installed by the Garvenia.\n"
                + "Deleting this file makes the launcher treat the addon as your own\n"
                + "and stop updating it.\n\n"
                + "folder=" + entry.Folder + "\n"
                + "version=" + entry.Version + "\n"
                + "sha256=" + entry.Sha256 + "\n"
                + "installed=" + DateTime.UtcNow.ToString("o") + "\n";
            File.WriteAllText(Path.Combine(addonDirectory, RecordName), text);
            AddonFileReceipt.Write(addonDirectory, entry);
        }

        public static bool MatchesInstalledFiles(string addonDirectory, out string reason)
        { return AddonFileReceipt.Matches(addonDirectory, out reason); }

        /// <summary>The package hash from an install record, or null.</summary>
        internal static string InstalledSha256(string addonDirectory)
        {
            try
            {
                string record = Path.Combine(addonDirectory, RecordName);
                if (!File.Exists(record)) { return null; }
                foreach (string line in File.ReadAllLines(record))
                {
                    if (line.StartsWith("sha256=", StringComparison.Ordinal))
                    {
                        string value = line.Substring("sha256=".Length).Trim();
                        // A malformed hash is reported as no hash at all.
                        return Hashing.IsWellFormedSha256(value) ? value : null;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>
        /// Reads a name and version from the add-on's own manifest, the
        /// '## Title:' and '## Version:' lines.
        /// </summary>
        private static void ReadManifest(string directory, string folder, InstalledAddon addon)
        {
            try
            {
                string toc = Path.Combine(directory, folder + ".toc");
                if (!File.Exists(toc)) { return; }

                foreach (string raw in File.ReadAllLines(toc))
                {
                    string line = raw.Trim();
                    if (!line.StartsWith("##", StringComparison.Ordinal)) { continue; }

                    int colon = line.IndexOf(':');
                    if (colon < 0) { continue; }

                    // For "## Title: My Addon" the key is "Title" and the value "My Addon". Later
                    // lines override earlier ones.
                    string key = line.Substring(2, colon - 2).Trim();
                    string value = line.Substring(colon + 1).Trim();
                    // A blank value is skipped, so it cannot clear one read earlier.
                    if (value.Length == 0) { continue; }

                    if (string.Equals(key, "Title", StringComparison.OrdinalIgnoreCase))
                    {
                        addon.Name = Strip(value);
                    }
                    else if (string.Equals(key, "Version", StringComparison.OrdinalIgnoreCase))
                    {
                        addon.Version = Strip(value);
                    }
                }
            }
            catch (Exception) { /* a bad manifest just shows the folder name */ }

            // The folder's own record is the authority for its version.
            string fromRecord = InstalledVersion(directory);
            if (fromRecord != null) { addon.Version = fromRecord; }
        }

        /// <summary>
        /// Removes the WoW colour codes and strange characters an add-on's
        /// title can carry, and cuts it to a sensible length.
        /// </summary>
        private static string Strip(string value)
        {
            if (string.IsNullOrEmpty(value)) { return value; }
            // Bounded first, so |c and |r pairs cannot split at the cut.
            if (value.Length > 256) { value = value.Substring(0, 256); }
            StringBuilder kept = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                // Colour start and colour reset.
                if (value[i] == '|' && i + 1 < value.Length)
                {
                    char code = value[i + 1];
                    // "|c" plus eight more characters is dropped, ten in all, so
                    // "|cff00ff00Name|r" becomes "Name". A "|c" too near the end to hold those
                    // eight is kept as text.
                    if (code == 'c' && i + 9 < value.Length) { i += 9; continue; }
                    if (code == 'r') { i++; continue; }
                }
                // Control characters are dropped anywhere in the title.
                if (!char.IsControl(value[i])) { kept.Append(value[i]); }
            }

            string text = kept.ToString().Trim();
            // The 64-character cap applies after stripping, then any trailing space is trimmed.
            if (text.Length > MaxText) { text = text.Substring(0, MaxText).TrimEnd(); }
            return text;
        }
    }
}
