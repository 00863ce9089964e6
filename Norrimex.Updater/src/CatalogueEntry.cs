namespace Norrimex.Updater
{
    /// <summary>
    /// One add-on offered by the catalogue. SignedAddonEntry is its wire form; this copy is built
    /// only after every field has been checked, so readers may rely on the values.
    /// </summary>
    public sealed class CatalogueEntry
    {
        /// <summary>Folder name inside Interface\AddOns, a single plain segment.</summary>
        public string Folder { get; set; }
        public string Name { get; set; }
        public string Author { get; set; }
        public string Summary { get; set; }
        public string Version { get; set; }
        /// <summary>Pinned archive address of one exact commit.</summary>
        public string Url { get; set; }
        /// <summary>Lowercase SHA-256 of the archive at Url.</summary>
        public string Sha256 { get; set; }
        /// <summary>Exact byte size of the archive at Url.</summary>
        public long Size { get; set; }
        /// <summary>
        /// The part of the archive that holds the game files: "" for the archive root, otherwise
        /// plain segments each followed by "/".
        /// </summary>
        public string ArchiveSubdirectory { get; set; }
        /// <summary>When set, development files beside the game files are left out.</summary>
        public bool RuntimeFilesOnly { get; set; }
        /// <summary>Folder of another add-on this one needs, or null.</summary>
        public string RequiredAddon { get; set; }
    }
}
