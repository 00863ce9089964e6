/*
 * Plain property classes for a JSON addon list read with Newtonsoft.Json. A document carries
 * schema, kind, expansion, generation, minimum launcher version and notes around its entries; each
 * entry holds its folder, name and author, a download URL with SHA-256 and byte size, and install
 * options.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    public sealed class SignedAddonEntry
    {
        public string Folder { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Summary { get; set; }
        public string Version { get; set; }
        public string Url { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string ArchiveSubdirectory { get; set; }
        public bool RuntimeFilesOnly { get; set; }
        public string RequiredAddon { get; set; }
    }

    /// <summary>
    /// Holds only a schema number and the addon entries, without the document's other header
    /// fields.
    /// </summary>
    public sealed class SignedAddonSource
    {
        public int Schema { get; set; }
        public List<SignedAddonEntry> Addons { get; set; }
    }

    public sealed class SignedAddonDocument
    {
        public int Schema { get; set; }
        public string Kind { get; set; }
        public string Expansion { get; set; }
        public long Generation { get; set; }
        public string MinimumLauncherVersion { get; set; }
        public string Notes { get; set; }
        public List<SignedAddonEntry> Addons { get; set; }
    }
}
