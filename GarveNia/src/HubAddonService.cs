/*
 * Builds the add-on rows shown for a game root and carries out install and remove requests,
 * drawing offered entries from a signed catalogue store kept under the cache directory. List
 * sweeps installer residue and scans the installed add-ons, leaving out the two required folders.
 * It joins those add-ons to catalogue entries through AddonRows, then blocks a row when a managed
 * folder fails its file check or a catalogue dependency is absent. Install and Remove repeat the
 * catalogue, dependency and file checks themselves before handing over to AddonInstaller, so they
 * never depend on a row computed earlier. RefreshCatalogue updates the store that every entry
 * lookup reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using Norrimex.Updater;
namespace GarveNia
{
    /// <summary>
    /// One display row per add-on folder; the service fills Detail with a damage message, else a
    /// dependency message, else the row's own detail, in that priority, and CanAct and CanRemove
    /// gate the row's buttons.
    /// </summary>
    sealed class HubAddonView
    {
        public string Folder { get; set; }
        public string Name { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }
        public string Action { get; set; }
        public bool CanAct { get; set; }
        public bool CanRemove { get; set; }
    }
    /// <summary>
    /// Lists, installs and removes catalogue add-ons, except retired ones. The CCP and
    /// NorrimexControlPanel folders never appear in the list and can never be removed here.
    /// </summary>
    sealed class HubAddonService
    {
        // Add-ons deliberately kept off the offered list.
        private static readonly HashSet<string> retiredOptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Magnify", "Bagshui", "pfQuest", "pfUI", "pfUI-RainbowHealthBar", "Rinse"
        };
        /// <summary>
        /// RSA public key in .NET XML form, passed to the default catalogue store when no store is
        /// injected.
        /// </summary>
        private const string CataloguePublicKeyXml =
            "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        private readonly string cacheDirectory;
        private readonly IFileFetcher fetcher;
        private readonly SignedAddonCatalogueStore catalogue;

        internal HubAddonService(string cacheDirectory, IFileFetcher fetcher = null,
                                 SignedAddonCatalogueStore catalogue = null)
        {
            this.cacheDirectory = cacheDirectory;
            // The default store keeps its data in a Catalogue subfolder of the cache directory and
            // is given this assembly's version; callers may inject their own store and fetcher
            // instead.
            this.catalogue = catalogue ?? new SignedAddonCatalogueStore(
                Path.Combine(cacheDirectory, "Catalogue"), CataloguePublicKeyXml,
                typeof(HubAddonService).Assembly.GetName().Version, null);
            // The default fetcher is limited to a single HTTPS download origin.
            this.fetcher = fetcher ?? new HttpFileFetcher(
                new ReleaseOrigin.Set(new[] { ReleaseOrigin.Https("codeload.github.com") }, null),
                null, "GarveNia");
        }
        internal void RefreshCatalogue(CancellationToken cancel, bool force = false)
        {
            catalogue.Refresh(cancel, force);
        }
        internal string CatalogueProblem => catalogue.Problem;
        internal CatalogueEntry FindEntry(string folder)
        {
            // Ordinal, case-sensitive match, unlike the case-insensitive retired and installed
            // checks, so a folder name differing only in case finds no entry and Install rejects
            // it.
            return OfferedEntries().FirstOrDefault(item => string.Equals(item.Folder, folder, StringComparison.Ordinal));
        }
        private IList<CatalogueEntry> OfferedEntries()
        {
            // Retired folders are matched case-insensitively and never reach FindEntry, List or
            // Install.
            return catalogue.Entries().Where(entry => !retiredOptions.Contains(entry.Folder)).ToList();
        }
        internal static bool IsRequired(string folder)
        {
            // Case-insensitive, so "ccp" counts as required too.
            return string.Equals(folder, "CCP", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(folder, "NorrimexControlPanel", StringComparison.OrdinalIgnoreCase);
        }
        internal IList<HubAddonView> List(string root)
        {
            // Runs before the scan, so the scan below sees the root as the sweep left it.
            AddonInstaller.SweepResidue(root);
            var entries = OfferedEntries();
            var installed = AddonLibrary.Scan(root).Where(addon => !IsRequired(addon.Folder)).ToList();
            return AddonRows.Build(entries, installed).Select(row =>
            {
                var requirement = row.Entry?.RequiredAddon;
                // Only a row whose catalogue entry names a required add-on can be missing a
                // dependency; rows with no entry never are.
                var missing = requirement != null && !HasDependency(root, requirement);
                var addon = installed.FirstOrDefault(each => string.Equals(each.Folder, row.Folder, StringComparison.OrdinalIgnoreCase));
                string damage = null;
                var managed = addon != null && addon.Managed;
                // Unmanaged add-ons count as clean without any file check; for a managed one, a
                // failed match leaves its reason in damage, which replaces the detail and blocks
                // both actions.
                var clean = !managed || AddonLibrary.MatchesInstalledFiles(AddonLibrary.FolderFor(root, row.Folder), out damage);
                // CanAct needs a clean folder and a non-empty action, and a missing dependency
                // blocks every action except Remove: with the dependency absent, "Install" gives
                // false and "Remove" gives true.
                return new HubAddonView
                {
                    Folder = row.Folder,
                    Name = row.Name,
                    Summary = row.Entry?.Summary,
                    Detail = !clean ? damage : (missing ? DependencyMessage(requirement) : row.Detail),
                    Action = row.Action,
                    CanAct = clean && row.Action != "" && (!missing || row.Action == "Remove"),
                    CanRemove = managed && clean
                };
            }).ToList();
        }
        internal AddonResult Install(string root, string folder, IProgress<long> progress, CancellationToken cancel)
        {
            var entry = FindEntry(folder);
            if (entry == null)
                throw new InvalidOperationException(catalogue.Problem ?? "This add-on is not in the Vanilla list.");
            if (entry.RequiredAddon != null && !HasDependency(root, entry.RequiredAddon))
                throw new InvalidOperationException(DependencyMessage(entry.RequiredAddon));
            // The payload cache is capped at 256 MiB (268,435,456 bytes) and disposed once the
            // install returns or throws.
            using (var cache = new SharedPayloadCache(cacheDirectory, 256L * 1024 * 1024))
                return AddonInstaller.Install(root, entry, fetcher, progress, cancel, cache);
        }
        internal AddonResult Remove(string root, string folder)
        {
            // Required folders are refused before any path or file check.
            if (IsRequired(folder))
                throw new InvalidOperationException("Required Norrimex files cannot be removed here.");
            var runtime = AddonLibrary.FolderFor(root, folder);
            string damage;
            // Removal goes ahead only when the folder resolves and its files pass
            // MatchesInstalledFiles; the damage text is dropped in favour of a general message.
            if (runtime == null || !AddonLibrary.MatchesInstalledFiles(runtime, out damage))
                throw new InvalidOperationException("This add-on's files could not be verified. Your files were kept.");
            return AddonInstaller.Remove(root, folder);
        }
        private static bool HasDependency(string root, string folder)
        {
            var runtime = AddonLibrary.FolderFor(root, folder);
            if (runtime == null)
                return false;
            // A dependency counts as present only when Foo/Foo.toc exists and the walk from root
            // to it passes FileSystemGuard, for example Foo.toc inside the resolved Foo folder.
            var probe = Path.Combine(runtime, folder + ".toc");
            string reason;
            return FileSystemGuard.WalkIsClean(root, probe, out reason) && File.Exists(probe);
        }
        private static string DependencyMessage(string folder)
        {
            // A required folder as the dependency gets its own message, since it is not installed
            // through this list.
            return IsRequired(folder) ? "Update this client's required files first." :
                   "Install " + folder + " first and enable it in-game.";
        }
    }
}
