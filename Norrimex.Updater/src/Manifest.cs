/*
 * Turns a parsed release manifest into an immutable validated form and derives graphics-specific
 * versions of it. Manifest.Validate checks the expansion, schema, generation, counts, each file,
 * the launcher entry, managed removals and graphics data, collecting problems as it goes. It
 * produces a ValidatedManifest only when the list stays empty. ValidatedFile holds one payload or
 * removal entry and decides whether a file on disk matches a removal, including extra accepted
 * copies for world graphics paths. ValidatedManifest remembers the root it was derived from, so
 * WithGraphics and ForRecordedPatch rebuild from that root rather than from an already-patched
 * copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Norrimex.Updater {

    /// <summary>
    /// Deserialization target filled from the signed JSON; none of its properties are trusted until
    /// Validate has run.
    /// </summary>
    public sealed class Manifest {
        public const int SupportedSchema = 1;

        // Limits against an absurd manifest.
        public const int MaxFiles = 4096;
        public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;      // 4 GiB per file
        public const long MaxTotalBytes = 16L * 1024 * 1024 * 1024;    // 16 GiB per release

        public int Schema { get; set; }
        public string Expansion { get; set; }
        public long Generation { get; set; }
        public string Generated { get; set; }
        public string ChangelogUrl { get; set; }
        public LauncherRelease Launcher { get; set; }
        public ProfileLoginRelease ProfileLogin { get; set; }
        public GraphicsRelease Graphics { get; set; }
        public List<string> RetiredGraphicsOptions { get; set; }
        public List<ManifestFile> Files { get; set; }
        // Accepting this release requires at least this launcher.
        public string MinimumLauncherVersion { get; set; }
        public List<ManifestManagedRemoval> ManagedRemovals { get; set; }

        /// Validates the manifest: the schema is understood, the generation is
        /// consistent, and every file is well-formed and on an approved
        /// origin. Returns the validated form, or the reasons it was refused.
        public IList<string> Validate(ReleaseOrigin.Set origins, out ValidatedManifest validated) {
            // validated stays null on every early return and whenever any problem is found, so the
            // returned list decides success.
            validated = null;
            var problems = new List<string>();

            string expansion;
            // An unsupported expansion ends validation at once, because later checks depend on the
            // normalized expansion value.
            try { expansion = GameExpansion.Require(Expansion); }
            catch (ArgumentException) { problems.Add("manifest expansion is not supported"); return problems; }
            // A TBC release may carry no graphics block and may only use the TBC saved-login
            // recipe; any other expansion may not use that recipe.
            if ((expansion == "tbc" && (Graphics != null
                    || (ProfileLogin != null
                        && ProfileLogin.Recipe != "norrimex-tbc-saved-login-v1")))
                || (expansion != "tbc" && ProfileLogin != null
                    && ProfileLogin.Recipe == "norrimex-tbc-saved-login-v1")) {
                problems.Add("TBC releases cannot include Vanilla login or graphics recipes");
                return problems;
            }

            // These structural checks return immediately because later steps depend on them; the
            // file loop, for instance, needs a non-empty Files list.
            if (Schema != SupportedSchema) {
                problems.Add(String.Format("manifest schema is {0}, this launcher understands {1}",
                    Schema, SupportedSchema));
                return problems;
            }
            if (Generation <= 0) {
                problems.Add("manifest generation must be a positive whole number");
                return problems;
            }
            if (Files == null || Files.Count == 0) {
                problems.Add("manifest lists no files");
                return problems;
            }
            // Managed removals count against the same entry limit as files.
            if (Files.Count + (ManagedRemovals == null ? 0 : ManagedRemovals.Count) > MaxFiles) {
                problems.Add(String.Format("manifest lists {0} files, the limit is {1}",
                    Files.Count, MaxFiles));
                return problems;
            }

            // Shared by files and managed removals and compared case-insensitively, so "Data/X"
            // and "data/x" collide, and one path cannot be both installed and removed.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var valid = new List<ValidatedFile>(Files.Count);
            long total = 0;
            for (int i = 0; i < Files.Count; i++) {
                var raw = Files[i];
                string at = "file " + i;
                // A null entry is reported by its index and skipped, and the loop carries on so
                // that every problem in the list is reported in one pass.
                if (raw == null) { problems.Add(at + " is null"); continue; }
                at = "file " + i + " (" + (raw.Path ?? "no path") + ")";

                string pathReason;
                // ok collects the outcome of all per-file checks; a file with any problem is left
                // out of valid, but each of its problems is still reported.
                bool ok = true;
                if (!SafePath.IsAcceptableRelativePath(raw.Path, out pathReason)) {
                    problems.Add(at + ": " + pathReason); ok = false;
                } else if (!seen.Add(raw.Path)) {
                    problems.Add(at + ": listed twice"); ok = false;
                }

                if (!Hashing.IsWellFormedSha256(raw.Sha256)) {
                    problems.Add(at + ": sha256 is not 64 lowercase hex characters"); ok = false;
                }
                if (raw.Size <= 0) {
                    problems.Add(at + ": size must be greater than zero"); ok = false;
                } else if (raw.Size > MaxFileBytes) {
                    problems.Add(at + ": larger than the 4 GiB per file limit"); ok = false;
                } else {
                    // Checked addition turns an overflow into an exception, which ends validation
                    // immediately.
                    try { total = checked(total + raw.Size); }
                    catch (OverflowException) { problems.Add("the declared total payload overflows"); return problems; }
                }
                if (!origins.AllowsPayload(raw.Url)) {
                    problems.Add(at + ": url is not on an allowed release origin"); ok = false;
                }
                if (!FilePolicy.IsKnown(raw.Policy)) {
                    problems.Add(at + ": unknown policy '" + raw.Policy + "'"); ok = false;
                }
                if (ok) valid.Add(new ValidatedFile(raw.Path, raw.Sha256, raw.Size, raw.Url,
                    raw.Policy, null, null, null, false, null));
            }
            // The limit is applied once after the loop, so five 4 GiB files (20 GiB) are refused
            // here while each file still passed its own check.
            if (total > MaxTotalBytes)
                problems.Add("the declared total payload is larger than the 16 GiB limit");

            // The version must parse with all four parts: "1.2.3" parses but has Revision -1 and
            // is refused, and minimumVersion is then unusable by the checks below.
            Version minimumVersion = null;
            if (MinimumLauncherVersion != null
                && (!Version.TryParse(MinimumLauncherVersion, out minimumVersion)
                    || minimumVersion.Revision < 0))
                problems.Add("minimum launcher version is invalid");
            if (RetiredGraphicsOptions != null) {
                // Filled as a side effect of the Any predicate; when every id passes, the set
                // holds them all for the variant check that follows.
                var retired = new HashSet<string>(StringComparer.Ordinal);
                if (expansion != "vanilla" || minimumVersion == null
                    || minimumVersion < new Version(1, 1, 119, 0)
                    || RetiredGraphicsOptions.Count == 0
                    || RetiredGraphicsOptions.Count > 128
                    || (Graphics != null && Graphics.Modular == null)
                    || RetiredGraphicsOptions.Any(id =>
                        !GraphicsRelease.IsId(id) || !retired.Add(id))
                    || (Graphics != null && Graphics.Variants != null
                        && Graphics.Variants.Any(option =>
                            option != null && retired.Contains(option.Id))))
                    problems.Add(
                        "invalid signed visual retirement history or launcher requirement");
            }
            // Each removal takes the "remove" policy from ManagedRemoval and no URL, since nothing
            // is downloaded for it.
            var validManagedRemovals = new List<ValidatedFile>();
            foreach (var removal in ManagedRemovals ?? new List<ManifestManagedRemoval>()) {
                // Sharing the seen set means a removal path may not repeat a file path or another
                // removal.
                if (removal == null || !ManagedRemoval.IsManagedPath(removal.Path)
                    || !seen.Add(removal.Path) || !Hashing.IsWellFormedSha256(removal.Sha256)
                    || removal.Size <= 0 || removal.Size > MaxFileBytes) {
                    problems.Add("managed removal must identify a unique approved optional file");
                    continue;
                }
                if (WorldGraphics.IsPath(removal.Path)
                    && (minimumVersion == null || minimumVersion < new Version("1.1.72.0"))) {
                    problems.Add("world archive removals require launcher 1.1.72.0");
                }
                validManagedRemovals.Add(new ValidatedFile(removal.Path, removal.Sha256,
                    removal.Size, null, ManagedRemoval.Policy, null, null, null, false, null));
                // Written as a subtraction so the sum cannot overflow: with total at 15 GiB, a 2
                // GiB removal gives 15 > 14 and is refused. Removals count toward this limit but
                // not toward TotalBytes.
                if (total > MaxTotalBytes - removal.Size)
                    problems.Add("the combined managed file size exceeds the release limit");
                else total += removal.Size;
            }
            // Any accepted removal raises the required minimum launcher version to
            // ManagedRemoval.MinimumVersion.
            if (validManagedRemovals.Count > 0
                && (minimumVersion == null || minimumVersion < new Version(ManagedRemoval.MinimumVersion)))
                problems.Add("managed removals require launcher " + ManagedRemoval.MinimumVersion);

            ValidatedLauncher validLauncher = null;
            if (Launcher != null) {
                // Launcher fields are all-or-nothing: if any one is missing, a single problem is
                // reported and the entry's other checks are skipped.
                if (String.IsNullOrEmpty(Launcher.Version) || String.IsNullOrEmpty(Launcher.Sha256)
                    || String.IsNullOrEmpty(Launcher.Url) || Launcher.Size <= 0) {
                    problems.Add("launcher release must give version, sha256, url and size together or not at all");
                } else {
                    if (!Hashing.IsWellFormedSha256(Launcher.Sha256))
                        problems.Add("launcher release: sha256 is not 64 lowercase hex characters");
                    if (!origins.AllowsPayload(Launcher.Url))
                        problems.Add("launcher release: url is not on an allowed release origin");
                    if (Launcher.Size > ValidatedLauncher.MaxBytes)
                        problems.Add("launcher release: larger than a launcher can plausibly be");
                    // Built only when no problem of any kind has been recorded so far, including
                    // those from the file checks.
                    if (problems.Count == 0) validLauncher = new ValidatedLauncher(
                        Launcher.Version, Launcher.Sha256, Launcher.Url, Launcher.Size);
                }
            }

            if (ChangelogUrl != null && !origins.AllowsChangelog(ChangelogUrl))
                problems.Add("changelogUrl is not on an allowed changelog origin");

            // Profile login and graphics validate against the accepted files only and add their
            // own problems to the same list; graphics also sees the validated profile.
            ValidatedProfileLogin validProfile = ProfileLogin == null
                ? null : ProfileLogin.Validate(valid, problems);
            ValidatedGraphicsRelease validGraphics = Graphics == null
                ? null : Graphics.Validate(valid, validProfile, origins, problems);
            if (validGraphics != null && validGraphics.Modular != null) {
                var catalogueMatch = Regex.Match(new Uri(validGraphics.Modular.Catalogue.Url).AbsolutePath,
                    @"/g([1-9][0-9]*)/Graphics/catalogue\.json\.gz$");
                long catalogueGeneration;
                if (!catalogueMatch.Success
                    || !long.TryParse(catalogueMatch.Groups[1].Value, out catalogueGeneration)
                    || catalogueGeneration > Generation)
                    problems.Add("modular catalogue must use this or an earlier release generation");
                else if (catalogueGeneration < Generation
                    && (minimumVersion == null || minimumVersion < new Version("1.1.56.0")))
                    problems.Add("retained modular catalogue requires launcher 1.1.56.0");
            }

            // Any problem discards everything built so far; TotalBytes sums only installable
            // files, not removals.
            if (problems.Count > 0) return problems;
            validated = new ValidatedManifest(Generation, Generated, ChangelogUrl, validLauncher,
                valid, valid.Sum(file => file.Size), validProfile, validGraphics, expansion,
                validManagedRemovals, minimumVersion);
            return problems;
        }
    }

    /// <summary>
    /// Raw file entry from the JSON; only entries that pass every check in Validate become a
    /// ValidatedFile.
    /// </summary>
    public sealed class ManifestFile {
        public string Path { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public string Url { get; set; }
        public string Policy { get; set; }
    }

    /// <summary>
    /// Raw removal entry; it has no URL or policy because a removal downloads nothing and always
    /// uses the "remove" policy.
    /// </summary>
    public sealed class ManifestManagedRemoval {
        public string Path { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }

    public sealed class LauncherRelease {
        public string Version { get; set; }
        public string Sha256 { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
    }

    /// <summary>
    /// Immutable checked entry for one file to install or remove. RemovalCopies is never null (an
    /// empty list by default), while ReplacementCopies stays null when none are given.
    /// </summary>
    public sealed class ValidatedFile {
        internal ValidatedFile(string path, string sha256, long size, string url, string policy,
            ValidatedGraphicsComposition composition = null, string generatedPath = null,
            System.Collections.Generic.IList<ValidatedGraphicsCopy> removalCopies = null,
            bool legacyCleanup = false,
            System.Collections.Generic.IList<ValidatedGraphicsCopy> replacementCopies = null) {
            Path = path; Sha256 = sha256; Size = size; Url = url; Policy = policy;
            Composition = composition; GeneratedPath = generatedPath;
            RemovalCopies = new System.Collections.ObjectModel
                .ReadOnlyCollection<ValidatedGraphicsCopy>(
                removalCopies ?? new System.Collections.Generic.List<ValidatedGraphicsCopy>());
            LegacyCleanup = legacyCleanup;
            ReplacementCopies = replacementCopies == null ? null
                : new System.Collections.ObjectModel.ReadOnlyCollection<ValidatedGraphicsCopy>(
                    replacementCopies);
        }
        public string Path { get; private set; }
        public string Sha256 { get; private set; }
        public long Size { get; private set; }
        public string Url { get; private set; }
        public string Policy { get; private set; }
        public ValidatedGraphicsComposition Composition { get; private set; }
        internal string GeneratedPath { get; private set; }
        internal System.Collections.Generic.IList<ValidatedGraphicsCopy> RemovalCopies { get; private set; }
        internal bool LegacyCleanup { get; private set; }
        internal System.Collections.Generic.IList<ValidatedGraphicsCopy> ReplacementCopies { get; private set; }
        /// <summary>
        /// For a world graphics removal, returns an entry narrowed to the extra copy with this
        /// hash, so later size and hash checks compare against that copy. Any other entry, or an
        /// unmatched hash, returns itself.
        /// </summary>
        public ValidatedFile ForRemovalHash(string hash) {
            if (Policy != ManagedRemoval.Policy || !WorldGraphics.IsPath(Path))
                return this;
            var copy = System.Linq.Enumerable.FirstOrDefault(RemovalCopies,
                item => item.Sha256 == hash);
            return copy == null ? this
                : new ValidatedFile(Path, copy.Sha256, copy.Size, null, ManagedRemoval.Policy,
                    null, null, null, false, null);
        }
        /// <summary>
        /// Cheap check before hashing: a size that matches neither the main entry nor any extra
        /// copy cannot match.
        /// </summary>
        public bool CanMatchRemovalSize(long size) {
            return Policy == ManagedRemoval.Policy
                && (size == Size || System.Linq.Enumerable.Any(RemovalCopies,
                    copy => copy.Size == size));
        }
        /// <summary>
        /// The stream is hashed only when its length is a possible size, so a file of the wrong
        /// size is rejected without being read.
        /// </summary>
        public bool MatchesRemoval(System.IO.Stream file, System.Threading.CancellationToken cancel,
            out bool current) {
            current = false;
            if (Policy != ManagedRemoval.Policy) return false;
            long observed = file.Length;
            if (!CanMatchRemovalSize(observed)) return false;
            return MatchesRemoval(Hashing.Sha256Stream(file, cancel, null), observed, out current);
        }
        /// <summary>
        /// current is true only for the primary hash and size; a match on an extra world graphics
        /// copy still returns true but leaves current false.
        /// </summary>
        public bool MatchesRemoval(string hash, long size, out bool current) {
            current = Policy == ManagedRemoval.Policy && size == Size && Hashing.ConstantTimeEquals(hash, Sha256);
            return current || AllowsRemovalIdentity(hash, size);
        }
        /// <summary>
        /// Extra copies count only for world graphics paths carrying the remove policy.
        /// </summary>
        internal bool AllowsRemovalIdentity(string hash, long size) {
            return Policy == ManagedRemoval.Policy && WorldGraphics.IsPath(Path)
                && System.Linq.Enumerable.Any(RemovalCopies,
                    copy => copy.Sha256 == hash && copy.Size == size);
        }
    }

    /// <summary>
    /// Checked launcher release entry; Validate creates it only when version, hash, URL and size
    /// all pass and no other problem exists.
    /// </summary>
    public sealed class ValidatedLauncher {
        // Upper bound on a launcher release asset.
        public const long MaxBytes = 256L * 1024 * 1024;
        internal ValidatedLauncher(string version, string sha256, string url, long size) {
            Version = version; Sha256 = sha256; Url = url; Size = size;
        }
        public string Version { get; private set; }
        public string Sha256 { get; private set; }
        public string Url { get; private set; }
        public long Size { get; private set; }
    }

    public sealed class ValidatedManifest {
        /// <summary>
        /// The root manifest this one was derived from, or null for the one Validate returned;
        /// derived manifests keep pointing at that root so graphics choices never stack on each
        /// other.
        /// </summary>
        private ValidatedManifest original;

        internal ValidatedManifest(long generation, string generated, string changelogUrl,
            ValidatedLauncher launcher, IList<ValidatedFile> files, long totalBytes,
            ValidatedProfileLogin profileLogin=null, ValidatedGraphicsRelease graphics=null,
            string expansion=GameExpansion.Vanilla,
            IList<ValidatedFile> managedRemovals=null, Version minimumLauncherVersion=null) {
            // Require runs again here, so even a derived manifest cannot carry an unsupported
            // expansion.
            Expansion = GameExpansion.Require(expansion);
            Generation = generation; Generated = generated; ChangelogUrl = changelogUrl;
            Launcher = launcher; ProfileLogin = profileLogin; Graphics = graphics;
            Files = new System.Collections.ObjectModel.ReadOnlyCollection<ValidatedFile>(files);
            TotalBytes = totalBytes;
            ManagedRemovals = new System.Collections.ObjectModel.ReadOnlyCollection<ValidatedFile>(
                managedRemovals ?? new System.Collections.Generic.List<ValidatedFile>());
            MinimumLauncherVersion = minimumLauncherVersion;
        }
        public long Generation { get; private set; }
        public string Expansion { get; private set; }
        public string Generated { get; private set; }
        public string ChangelogUrl { get; private set; }
        public ValidatedLauncher Launcher { get; private set; }
        public ValidatedProfileLogin ProfileLogin { get; private set; }
        public ValidatedGraphicsRelease Graphics { get; private set; }
        /// <summary>
        /// Set only through the object initializers in ForPatch and ForGraphicsFiles, so it is null
        /// on the manifest Validate returns.
        /// </summary>
        public string SelectedGraphicsId { get; private set; }
        public IList<ValidatedFile> Files { get; private set; }
        public long TotalBytes { get; private set; }
        public IList<ValidatedFile> ManagedRemovals { get; private set; }
        public Version MinimumLauncherVersion { get; private set; }

        /// <summary>
        /// Always starts from the root manifest. It checks the release and graphics minimum
        /// launcher versions against the running launcher, then applies original visuals, a
        /// resolved modular patch, or a listed variant.
        /// </summary>
        public ValidatedManifest WithGraphics(string id, Version launcherVersion,
            IFileFetcher fetcher = null, SharedPayloadCache cache = null, bool download = false,
            System.Threading.CancellationToken cancel = default(System.Threading.CancellationToken),
            IProgress<UpdateProgress> progress = null, string installedPatch=null) {
            var source = original ?? this;
            if (source.MinimumLauncherVersion != null && (
                launcherVersion == null || launcherVersion < source.MinimumLauncherVersion))
                throw new InvalidOperationException("Update the launcher before installing this release.");
            // A null launcherVersion fails both version checks whenever the corresponding minimum
            // exists.
            if (source.Graphics != null && (launcherVersion == null || launcherVersion < source.Graphics.MinimumLauncherVersion))
                throw new InvalidOperationException("Update the launcher before using this graphics release.");
            // Null, empty or "original" keeps the root's base files and passes them straight to
            // WorldGraphics.Apply.
            if (string.IsNullOrEmpty(id) || id == "original")
                return WorldGraphics.Apply(source, id);
            if (source.Graphics != null && source.Graphics.Modular != null) {
                var patch = ModularGraphics.Resolve(source, id, fetcher, cache, download,
                    cancel, progress, installedPatch);
                return WorldGraphics.Apply(source.ForPatch(patch, id), id);
            }
            var variant = source.Graphics == null ? null : System.Linq.Enumerable.FirstOrDefault(
                source.Graphics.Variants, v => v.Id == id);
            // An id missing from the signed variant list is refused rather than silently ignored.
            if (variant == null) throw new InvalidOperationException(
                "This graphics choice is not available in the signed release. Choose Original visuals or another available option.");
            return WorldGraphics.Apply(source.ForVariant(variant), id);
        }
        // Rebuilds the manifest whose patch matches a recorded hash and size.
        internal ValidatedManifest ForRecordedPatch(string hash, long size, string profile=null,
            SharedPayloadCache cache=null, string installedPatch=null) {
            var source = original ?? this;
            // Shortcut: if the root's own patch-3 archive already has the recorded hash and size,
            // the root with the profile applied is the answer.
            var basis = System.Linq.Enumerable.FirstOrDefault(source.Files,
                file => file.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
            if (basis != null && basis.Sha256 == hash && basis.Size == size)
                return WorldGraphics.Apply(source, profile);
            if (source.Graphics != null && source.Graphics.Modular != null) {
                try {
                    // Takes the higher of the two minimum versions so the launcher checks in
                    // WithGraphics pass. Reconstruction runs with no fetcher and download set to
                    // false.
                    var version = source.MinimumLauncherVersion ?? source.Graphics.MinimumLauncherVersion;
                    if (version < source.Graphics.MinimumLauncherVersion)
                        version = source.Graphics.MinimumLauncherVersion;
                    var reconstructed = source.WithGraphics(profile, version, null,
                        cache, false, default(System.Threading.CancellationToken), null,
                        installedPatch);
                    var reconstructedPatch = System.Linq.Enumerable.First(reconstructed.Files,
                        file => file.Path.Equals("Data/patch-3.MPQ",
                            System.StringComparison.OrdinalIgnoreCase));
                    // The rebuilt manifest is returned only if its patch-3 entry matches the
                    // record; a mismatch, or one of the listed exception types, gives null.
                    return reconstructedPatch.Sha256 == hash && reconstructedPatch.Size == size
                        ? reconstructed : null;
                } catch (Exception ex)
                    when (ex is InvalidOperationException || ex is System.IO.IOException
                        || ex is System.IO.InvalidDataException) {
                    return null;
                }
            }
            // Releases without modular graphics search their variants for a patch with the
            // recorded hash and size.
            var variant = source.Graphics == null ? null : System.Linq.Enumerable.FirstOrDefault(
                source.Graphics.Variants, v => v.File.Sha256 == hash && v.File.Size == size);
            return variant == null ? null : WorldGraphics.Apply(source.ForVariant(variant), variant.Id);
        }

        private ValidatedManifest ForVariant(ValidatedGraphicsVariant variant) {
            return ForPatch(variant.File.AsPatch(variant.Composition), variant.Id);
        }

        /// <summary>
        /// Swaps the patch-3 entry for the chosen patch, recomputes TotalBytes and rebinds the
        /// profile login to the new patch hash. The result records this manifest as its original.
        /// </summary>
        private ValidatedManifest ForPatch(ValidatedFile patch, string profile) {
            var files = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(Files,
                file => file.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase)
                    ? patch : file));
            var login = ProfileLogin == null ? null : new ValidatedProfileLogin(
                ProfileLogin.Recipe, patch.Sha256, ProfileLogin.ExecutableSha256,
                ProfileLogin.GlueSha256, ProfileLogin.MinimumLauncherVersion);
            return new ValidatedManifest(Generation, Generated, ChangelogUrl, Launcher, files,
                System.Linq.Enumerable.Sum(files, file => file.Size), login, Graphics, Expansion,
                ManagedRemovals, MinimumLauncherVersion)
                { original=this, SelectedGraphicsId=profile };
        }

        /// <summary>
        /// Replaces the file and removal lists while keeping the same root, so a later call still
        /// rebuilds from unmodified data.
        /// </summary>
        internal ValidatedManifest ForGraphicsFiles(IList<ValidatedFile> files, IList<ValidatedFile> removals,
            string profile) {
            return new ValidatedManifest(Generation, Generated, ChangelogUrl, Launcher, files,
                System.Linq.Enumerable.Sum(files, file => file.Size), ProfileLogin, Graphics,
                Expansion, removals, MinimumLauncherVersion)
                { original=original ?? this, SelectedGraphicsId=profile };
        }
    }
}
