/*
 * Turns the add-on catalogue and the list of installed add-ons into rows for the add-ons tab, each
 * carrying one action verb. Build indexes installed add-ons by folder. It then walks the catalogue
 * in order, turning each entry into a row through FromCatalogue, and finally appends installed
 * folders the catalogue never mentions through Unlisted. Folder names match without regard to
 * letter case throughout.
 */
using System;
using System.Collections.Generic;

namespace GarveNia
{
    /// <summary>
    /// One row on the add-ons tab: a title, optional detail and at most one action.
    /// The verb travels with the row so the native list and its forms cannot hold
    /// different ideas of what it does.
    /// </summary>
    internal sealed class AddonRow
    {
        public string Folder;   // folder name of the add-on
        public string Name;
        public string Detail;
        public Norrimex.Updater.CatalogueEntry Entry; // catalogue identity for links
        public string Action = ""; // Install | Update | Remove | ""
    }

    internal static class AddonRows
    {
        public const string Install = "Install";
        public const string Update = "Update";
        public const string Remove = "Remove";

        /// <summary>
        /// A null row yields null rather than throwing, so a missing selection can be passed
        /// straight through.
        /// </summary>
        public static Norrimex.Updater.CatalogueEntry EntryFor(AddonRow row)
        {
            return row == null ? null : row.Entry;
        }

        /// <summary>
        /// Catalogue rows first, then installed add-ons the catalogue does not list:
        /// ones installed by you get no action, managed ones keep a remove action.
        /// </summary>
        public static List<AddonRow> Build(IList<Norrimex.Updater.CatalogueEntry> catalogue,
                                           IList<Norrimex.Updater.InstalledAddon> installed)
        {
            var rows = new List<AddonRow>();
            // Folders the catalogue produced rows for; installed folders missing from this set are
            // appended at the end.
            var linked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A later duplicate folder, in any letter case, replaces the earlier one, and
            // installed add-ons with no folder are dropped.
            var local = new Dictionary<string, Norrimex.Updater.InstalledAddon>(StringComparer.OrdinalIgnoreCase);
            if (installed != null)
            {
                foreach (var add in installed)
                {
                    if (add != null && add.Folder != null)
                    {
                        local[add.Folder] = add;
                    }
                }
            }
            if (catalogue != null)
            {
                foreach (var entry in catalogue)
                {
                    if (entry == null || entry.Folder == null)
                    {
                        continue;
                    }
                    linked.Add(entry.Folder);
                    Norrimex.Updater.InstalledAddon have;
                    // have stays null when the folder is not installed, which FromCatalogue turns
                    // into an Install row.
                    local.TryGetValue(entry.Folder, out have);
                    rows.Add(FromCatalogue(entry, have));
                }
            }
            foreach (var add in local.Values)
            {
                if (!linked.Contains(add.Folder))
                {
                    rows.Add(Unlisted(add));
                }
            }
            return rows;
        }

        /// <summary>
        /// Checks in order: not installed gives Install; installed but not managed gives no action;
        /// managed with a different non-empty catalogue version or a different package hash gives
        /// Update; anything else gives Remove.
        /// </summary>
        private static AddonRow FromCatalogue(Norrimex.Updater.CatalogueEntry entry, Norrimex.Updater.InstalledAddon have)
        {
            var row = new AddonRow { Folder = entry.Folder, Name = entry.Name ?? entry.Folder };
            if (have == null)
            {
                row.Detail = Compose(entry.Author, entry.Version);
                row.Action = Install;
            }
            else if (!have.Managed)
            {
                row.Detail = "installed by you";
                row.Action = "";
            }
            else if ((!string.IsNullOrEmpty(entry.Version)
                      && !string.Equals(entry.Version, have.Version, StringComparison.Ordinal))
                     || !Norrimex.Updater.Hashing.ConstantTimeEquals(entry.Sha256, have.PackageSha256))
            {
                // Example: installed 1.1 against catalogue 1.2 reads "1.1 to 1.2"; equal versions
                // mean only the hash differed, so the newer-package text is shown.
                row.Detail = string.Equals(have.Version, entry.Version, StringComparison.Ordinal)
                    ? "A newer package is available."
                    : (have.Version ?? "installed") + " to " + entry.Version;
                row.Action = Update;
            }
            else
            {
                row.Detail = have.Version == null ? "installed" : "version " + have.Version;
                row.Action = Remove;
            }
            // Example: a managed, current 2.0 install reads "version 2.0 · by " followed by the
            // author.
            if (have != null && !string.IsNullOrEmpty(entry.Author))
            {
                // installed rows lose their author line above, so keep who made it
                row.Detail = row.Detail + " · by " + entry.Author;
            }
            row.Entry = entry;
            return row;
        }

        /// <summary>
        /// These rows carry no catalogue Entry, so EntryFor returns null for them.
        /// </summary>
        private static AddonRow Unlisted(Norrimex.Updater.InstalledAddon addon)
        {
            if (!addon.Managed)
            {
                return new AddonRow
                {
                    Folder = addon.Folder,
                    Name = addon.Name ?? addon.Folder,
                    Detail = addon.Version == null ? "installed by you" : "yours, version " + addon.Version,
                    Action = ""
                };
            }
            return new AddonRow
            {
                Folder = addon.Folder,
                Name = addon.Name ?? addon.Folder,
                Detail = addon.Version == null ? "installed" : "version " + addon.Version,
                Action = Remove
            };
        }

        /// <summary>
        /// Example: an empty author with version "2.0" gives "2.0"; no version gives "by " plus the
        /// author; both give "2.0 by " plus the author. When both are empty, the version is
        /// returned as passed, which may be null.
        /// </summary>
        private static string Compose(string author, string version)
        {
            if (string.IsNullOrEmpty(author)) return version;
            if (string.IsNullOrEmpty(version)) return "by " + author;
            return version + " by " + author;
        }
    }
}
