/*
 * Checks a deserialized graphics catalogue against the release's signed files, the profile-login
 * metadata and the allowed payload origins, and turns it into read-only Validated* objects.
 * Validate adds every failure to a caller-owned problems list and returns a result only when it
 * added none. ValidatePayload checks each payload, and AddDownload records every payload to be
 * downloaded by URL. That record feeds the release-wide byte and file limits. In a modular
 * release, a catalogue archive and a set of sources are validated first, variants outside
 * ModularGraphics.Axes are hidden, and each kept option must match one of those sources.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norrimex.Updater
{
    public sealed class GraphicsRelease
    {
        /// <summary>
        /// Must equal the hash of the repair-policy Data/patch-3.MPQ entry among the signed files,
        /// or Validate reports a problem.
        /// </summary>
        public string BasePatchSha256 { get; set; }
        public string MinimumLauncherVersion { get; set; }
        public List<GraphicsVariant> Variants { get; set; }
        public ModularGraphicsRelease Modular { get; set; }
        /// <summary>
        /// Lowest launcher version a graphics release may require; comparisons use four-part
        /// System.Version ordering.
        /// </summary>
        public const string MinimumVersion = "1.1.12.0";
        /// <summary>
        /// Applies to the raw Variants list, counted before modular hiding.
        /// </summary>
        public const int MaxVariants = 128;
        public const string ExpandedCatalogueMinimumVersion = "1.1.38.0";
        /// <summary>
        /// The ID must start with a lowercase letter, followed by up to 95 lowercase letters,
        /// digits or hyphens, so it is 1 to 96 characters long. \A and \z anchor the whole string,
        /// so a trailing newline fails. "original" is refused. Example: "hd-2" passes; "2hd" and
        /// "HD" fail.
        /// </summary>
        public static bool IsId(string id) { return id != null && Regex.IsMatch(id, @"\A[a-z][a-z0-9-]{0,95}\z") && id != "original"; }

        /// <summary>
        /// Returns null on any new problem, so output built along the way after a failure is
        /// discarded rather than returned partly checked.
        /// </summary>
        internal ValidatedGraphicsRelease Validate(IList<ValidatedFile> files, ValidatedProfileLogin login, ReleaseOrigin.Set origins, IList<string> problems)
        {
            // Only problems added after this count decide the result, so entries the caller
            // already logged don't fail this validation.
            int start = problems.Count;
            ValidatedFile baseline = files.FirstOrDefault(delegate(ValidatedFile f) { return f.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase); });
            if (baseline == null || baseline.Policy != "repair" || BasePatchSha256 != baseline.Sha256) problems.Add("graphics must bind to the signed original repair patch");
            Version required;
            if (!Version.TryParse(MinimumLauncherVersion, out required) || required.Revision < 0 || required < new Version(MinimumVersion)) problems.Add("graphics minimum launcher version is invalid");
            // Parsed as login == null || (required != null && lower version), so an unparsable
            // requirement only fails here when login is missing.
            if (login == null || required != null && login.MinimumLauncherVersion < required) problems.Add("graphics requires compatible reviewed profile-login metadata");
            if (Variants == null || Variants.Count == 0 || Variants.Count > MaxVariants) { problems.Add("graphics must list one to 128 variants"); return null; }
            if (Variants.Count > 32 || Variants.Any(delegate(GraphicsVariant v) { return v != null && v.Id != null && v.Id.Length > 64; })) { if (required == null || required < new Version(ExpandedCatalogueMinimumVersion)) problems.Add("expanded graphics catalogue requires launcher " + ExpandedCatalogueMinimumVersion); }
            // With a modular section, only axis IDs are kept. Null or malformed entries are also
            // kept so the loop reports them. Dropped entries become HiddenOptions at the end.
            List<GraphicsVariant> published = Modular == null ? Variants : Variants.Where(delegate(GraphicsVariant v) { return v == null || !IsId(v.Id) || ModularGraphics.Axes.Contains(v.Id); }).ToList();
            // The baseline hash is seeded into hashes so no direct variant can reuse the original
            // patch.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal), hashes = new HashSet<string> { BasePatchSha256 ?? "" };
            List<ValidatedGraphicsVariant> output = new List<ValidatedGraphicsVariant>();
            // The limits at the end cover the signed release files plus the graphics downloads.
            long totalBytes = files.Sum(delegate(ValidatedFile file) { return file.Size; });
            int totalFiles = files.Count;
            // Maps download URL to payload, so a URL shared by several variants is counted once
            // toward the limits.
            Dictionary<string, ValidatedGraphicsPayload> printed = new Dictionary<string, ValidatedGraphicsPayload>(StringComparer.Ordinal);
            ValidatedModularGraphics modular = null;
            if (Modular != null)
            {
                // These gates scan the full Variants list, hidden entries included, so an
                // unpublished option still raises the launcher requirement.
                if (Variants.Any(delegate(GraphicsVariant v) { return v != null && ModularGraphics.OptionalWeapons.Contains(v.Id); })) if (required == null || required < new Version("1.1.74.0")) problems.Add("optional weapon appearances require launcher 1.1.74.0");
                if (Variants.Any(delegate(GraphicsVariant v) { return v != null && v.Id == "nights-soft"; })) if (required == null || required < new Version("1.1.58.0")) problems.Add("night lighting choices require launcher 1.1.58.0");
                if (Variants.Any(delegate(GraphicsVariant v) { return v != null && ModularGraphics.DruidColours.Skip(1).Contains(v.Id); })) if (required == null || required < new Version("1.1.51.0")) problems.Add("druid colour choices require launcher 1.1.51.0");
                if (Variants.Any(delegate(GraphicsVariant v) { return v != null && ModularGraphics.NewAxes.Contains(v.Id); })) if (required == null || required < new Version("1.1.44.0")) problems.Add("extended independent graphics requires launcher 1.1.44.0");
                if (Modular.Recipe != "mpq-members-v1" || required == null || required < new Version("1.1.42.0") || Modular.Sources == null || Modular.Sources.Count < 1 || Modular.Sources.Count > 64 || published.Any(delegate(GraphicsVariant v) { return v == null || !ModularGraphics.Axes.Contains(v.Id) || v.Composition != null; })) problems.Add("modular graphics recipe or compatibility is invalid");
                else { ValidatedGraphicsPayload baseArchive = ValidatePayload(Modular.Catalogue, origins, 4L * 1024 * 1024, problems); List<ValidatedGraphicsPayload> sources = Modular.Sources.Select(delegate(GraphicsPayload p) { return ValidatePayload(p, origins, 4L * 1024 * 1024 * 1024, problems); }).ToList(); if (baseArchive != null) { if (sources.All(delegate(ValidatedGraphicsPayload p) { return p != null; })) { modular = new ValidatedModularGraphics(baseArchive, sources, origins); AddDownload(printed, baseArchive, problems); foreach (ValidatedGraphicsPayload s in sources) AddDownload(printed, s, problems); } } }
            }
            foreach (GraphicsVariant item in published)
            {
                // A failed entry is skipped with continue, so it never reaches output. ids.Add
                // also rejects a duplicate ID, because its false result counts as failure.
                if (item == null || !IsId(item.Id) || !ids.Add(item.Id) || !Text(item.Label, 100) || !Text(item.Description, 600) || !Text(item.Author, 200) || !Source(item.SourceUrl)) { problems.Add("graphics variant has invalid identity, copy or credits"); continue; }
                // The cap is 4L * 1024^3 = 4,294,967,296 bytes.
                ValidatedGraphicsPayload final = ValidatePayload(item.File, origins, 4L * 1024 * 1024 * 1024, problems);
                // Distinct hashes are enforced only without a modular section. With one, each
                // option's file must equal a modular source in URL, size and hash.
                if (final != null) { if (Modular == null && !hashes.Add(final.Sha256)) problems.Add("graphics variant hashes must be distinct from each other and the original"); if (modular != null && !modular.Sources.Any(delegate(ValidatedGraphicsPayload p) { return p.Url == final.Url && p.Size == final.Size && p.Sha256 == final.Sha256; })) problems.Add("modular option must bind to a signed asset source"); }
                ValidatedGraphicsComposition composition = null;
                if (item.Composition != null)
                {
                    if (item.Composition.Recipe != GraphicsComposition.RecipeName || required == null || required < new Version("1.1.37.0")) problems.Add("graphics composition recipe or launcher compatibility is invalid");
                    ValidatedGraphicsPayload source = ValidatePayload(item.Composition.Source, origins, 4L * 1024 * 1024 * 1024, problems);
                    // The delta is capped at MaxDeltaBytes, far below the 4 GiB allowed for the
                    // source.
                    ValidatedGraphicsPayload delta = ValidatePayload(item.Composition.Delta, origins, GraphicsComposition.MaxDeltaBytes, problems);
                    // A composed variant downloads its source and delta, and its final file is not
                    // registered as a download.
                    if (source != null && delta != null) { composition = new ValidatedGraphicsComposition(source, delta); AddDownload(printed, source, problems); AddDownload(printed, delta, problems); }
                }
                else if (final != null) AddDownload(printed, final, problems);
                ValidatedGraphicsPreview preview = null;
                List<ValidatedGraphicsArchive> archives = new List<ValidatedGraphicsArchive>();
                if (item.Archives != null)
                {
                    if (item.Id != "scenery" || modular == null || required == null || required < new Version("1.1.72.0") || item.Archives.Count != 3 || !item.Archives.Select(delegate(GraphicsArchive a) { return a == null ? null : a.Path; }).SequenceEqual(WorldGraphics.Paths)) problems.Add("the world set requires three ordered archives and launcher 1.1.72.0");
                    else foreach (GraphicsArchive archive in item.Archives)
                    {
                        // Each archive is capped at int.MaxValue bytes, the same bound used for
                        // previous copies.
                        ValidatedGraphicsPayload source = ValidatePayload(archive.File, origins, int.MaxValue, problems);
                        if (source != null)
                        {
                            // The archive must match a modular source, which was already
                            // registered for download. Its path must not collide,
                            // case-insensitively, with any signed release file.
                            if (!modular.Sources.Any(delegate(ValidatedGraphicsPayload p) { return p.Url == source.Url && p.Size == source.Size && p.Sha256 == source.Sha256; }) || files.Any(delegate(ValidatedFile f) { return f.Path.Equals(archive.Path, StringComparison.OrdinalIgnoreCase); })) problems.Add("the world archive must bind to its own signed source and optional path");
                            List<ValidatedGraphicsCopy> copies = new List<ValidatedGraphicsCopy>();
                            // Seeding the archive's own hash stops a previous copy from repeating
                            // the current identity or another copy.
                            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal) { source.Sha256 };
                            // At most 32 previous identities per archive. Each one needs a
                            // well-formed hash and a size from 1 to int.MaxValue.
                            if (archive.PreviousCopies != null && archive.PreviousCopies.Count > 32) problems.Add("too many previous world archive identities");
                            else if (archive.PreviousCopies != null) foreach (GraphicsArchiveCopy copy in archive.PreviousCopies) if (copy == null || !Hashing.IsWellFormedSha256(copy.Sha256) || !seen.Add(copy.Sha256) || copy.Size <= 0 || copy.Size > int.MaxValue) problems.Add("invalid previous world archive identity"); else copies.Add(new ValidatedGraphicsCopy(copy.Sha256, copy.Size));
                            archives.Add(new ValidatedGraphicsArchive(archive.Path, source, copies));
                        }
                    }
                    // The three archives must carry three different hashes.
                    if (archives.Select(delegate(ValidatedGraphicsArchive a) { return a.File.Sha256; }).Distinct().Count() != archives.Count) problems.Add("the world archives must have distinct identities");
                }
                if (item.Preview != null)
                {
                    // Only game, texture and mesh comparisons are recognized.
                    if (item.Preview.Kind != "game" && item.Preview.Kind != "texture" && item.Preview.Kind != "mesh") problems.Add("graphics comparison type is unknown");
                    // Each preview image is capped at 2 MiB.
                    ValidatedGraphicsPayload before = ValidatePayload(item.Preview.Before, origins, 2L * 1024 * 1024, problems), after = ValidatePayload(item.Preview.After, origins, 2L * 1024 * 1024, problems);
                    if (before != null && after != null) { preview = new ValidatedGraphicsPreview(item.Preview.Kind, before, after); AddDownload(printed, before, problems); AddDownload(printed, after, problems); }
                }
                output.Add(new ValidatedGraphicsVariant(item.Id, item.Label, item.Description, item.Author, item.SourceUrl, final, preview, composition, archives));
            }
            // Each composed variant's source must be the direct file of a non-composed variant,
            // matched by hash, size and URL. Example: a composition whose source matches variant
            // A's file in all three passes.
            foreach (ValidatedGraphicsVariant variant in output.Where(delegate(ValidatedGraphicsVariant v) { return v.Composition != null; })) if (!output.Any(delegate(ValidatedGraphicsVariant v) { return v.Composition == null && v.File != null && v.File.Sha256 == variant.Composition.Source.Sha256 && v.File.Size == variant.Composition.Source.Size && v.File.Url == variant.Composition.Source.Url; })) problems.Add("graphics composition must reuse a direct signed variant in this release");
            // printed holds one entry per URL, so shared downloads add their size once.
            totalBytes += printed.Values.Sum(delegate(ValidatedGraphicsPayload p) { return p.Size; });
            totalFiles += printed.Count;
            // 16L << 30 is 17,179,869,184 bytes, or 16 GiB.
            if (totalBytes > 16L << 30) problems.Add("graphics payload exceeds the release byte limit");
            if (totalFiles > 4096) problems.Add("graphics payload exceeds the release file limit");
            // HiddenOptions is the number of raw variants left out of published.
            return problems.Count == start ? new ValidatedGraphicsRelease(BasePatchSha256, required, output, modular, Variants.Count - published.Count) : null;
        }
        /// <summary>
        /// The first payload seen for a URL wins. A later payload with the same hash and size is
        /// ignored, and a different hash or size is reported.
        /// </summary>
        private static void AddDownload(IDictionary<string, ValidatedGraphicsPayload> downloads, ValidatedGraphicsPayload payload, IList<string> problems)
        {
            ValidatedGraphicsPayload existing;
            if (downloads.TryGetValue(payload.Url, out existing)) { if (existing.Sha256 != payload.Sha256 || existing.Size != payload.Size) problems.Add("graphics download URL has conflicting signed identities"); }
            else downloads.Add(payload.Url, payload);
        }
        /// <summary>
        /// Rejects null, blank, over-long text and any control character, including line breaks.
        /// </summary>
        private static bool Text(string value, int limit) { return !string.IsNullOrWhiteSpace(value) && value.Length <= limit && !value.Any(char.IsControl); }
        /// <summary>
        /// Requires an absolute https URI of at most 2048 characters with a host, not loopback, and
        /// no user-info part.
        /// </summary>
        private static bool Source(string value) { Uri uri; return value != null && value.Length <= 2048 && Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" && !string.IsNullOrEmpty(uri.Host) && !uri.IsLoopback && string.IsNullOrEmpty(uri.UserInfo); }
        /// <summary>
        /// Every failure gives the same message. Size must be from 1 to maximum, and the URL must
        /// be allowed by origins.AllowsPayload.
        /// </summary>
        private static ValidatedGraphicsPayload ValidatePayload(GraphicsPayload item, ReleaseOrigin.Set origins, long maximum, IList<string> problems)
        { if (item == null || !Hashing.IsWellFormedSha256(item.Sha256) || item.Size <= 0 || item.Size > maximum || !origins.AllowsPayload(item.Url)) { problems.Add("graphics payload has invalid hash, size or origin"); return null; } return new ValidatedGraphicsPayload(item.Sha256, item.Size, item.Url); }
    }

    /// <summary>
    /// Raw manifest entry. Validate checks every field, and it becomes a ValidatedGraphicsVariant
    /// only if its ID, text and credits pass.
    /// </summary>
    public sealed class GraphicsVariant { public string Id { get; set; } public string Label { get; set; } public string Description { get; set; } public string Author { get; set; } public string SourceUrl { get; set; } public GraphicsPayload File { get; set; } public GraphicsPreview Preview { get; set; } public GraphicsComposition Composition { get; set; } public List<GraphicsArchive> Archives { get; set; } }

    public sealed class GraphicsComposition
    {
        public string Recipe { get; set; }
        public GraphicsPayload Source { get; set; }
        public GraphicsPayload Delta { get; set; }
        public const string RecipeName = "copy-ranges-v1";
        public const string MinimumVersion = "1.1.37.0";
        /// <summary>
        /// 64L * 1024 * 1024 = 67,108,864 bytes.
        /// </summary>
        public const long MaxDeltaBytes = 64L * 1024 * 1024;
    }
    public sealed class GraphicsPayload { public string Sha256 { get; set; } public long Size { get; set; } public string Url { get; set; } }
    public sealed class GraphicsPreview { public string Kind { get; set; } public GraphicsPayload Before { get; set; } public GraphicsPayload After { get; set; } }

    public sealed class ValidatedGraphicsPayload
    {
        internal ValidatedGraphicsPayload(string hash, long size, string url) { Sha256 = hash; Size = size; Url = url; }
        public string Sha256 { get; private set; } public long Size { get; private set; } public string Url { get; private set; }
        /// <summary>
        /// Presents the payload as the repair-policy Data/patch-3.MPQ entry, the same path and
        /// policy that Validate demands of the baseline.
        /// </summary>
        internal ValidatedFile AsPatch(ValidatedGraphicsComposition composition = null) { return new ValidatedFile("Data/patch-3.MPQ", Sha256, Size, Url, "repair", composition); }
    }
    public sealed class ValidatedGraphicsComposition { internal ValidatedGraphicsComposition(ValidatedGraphicsPayload source, ValidatedGraphicsPayload delta) { Source = source; Delta = delta; } public ValidatedGraphicsPayload Source { get; private set; } public ValidatedGraphicsPayload Delta { get; private set; } }
    public sealed class ValidatedGraphicsPreview { internal ValidatedGraphicsPreview(string kind, ValidatedGraphicsPayload before, ValidatedGraphicsPayload after) { Kind = kind; Before = before; After = after; } public string Kind { get; private set; } public ValidatedGraphicsPayload Before { get; private set; } public ValidatedGraphicsPayload After { get; private set; } }
    /// <summary>
    /// A null archive list becomes an empty read-only list, so callers never see null.
    /// </summary>
    public sealed class ValidatedGraphicsVariant { internal ValidatedGraphicsVariant(string id, string label, string description, string author, string source, ValidatedGraphicsPayload file, ValidatedGraphicsPreview preview, ValidatedGraphicsComposition composition = null, IList<ValidatedGraphicsArchive> archives = null) { Id = id; Label = label; Description = description; Author = author; SourceUrl = source; File = file; Preview = preview; Composition = composition; Archives = new ReadOnlyCollection<ValidatedGraphicsArchive>(archives ?? new List<ValidatedGraphicsArchive>()); } public string Id { get; private set; } public string Label { get; private set; } public string Description { get; private set; } public string Author { get; private set; } public string SourceUrl { get; private set; } public ValidatedGraphicsPayload File { get; private set; } public ValidatedGraphicsPreview Preview { get; private set; } public ValidatedGraphicsComposition Composition { get; private set; } public IList<ValidatedGraphicsArchive> Archives { get; private set; } }
    public sealed class ValidatedGraphicsRelease { internal ValidatedGraphicsRelease(string baseline, Version minimum, IList<ValidatedGraphicsVariant> variants, ValidatedModularGraphics modular = null, int hiddenOptions = 0) { BasePatchSha256 = baseline; MinimumLauncherVersion = minimum; Variants = new ReadOnlyCollection<ValidatedGraphicsVariant>(variants); Modular = modular; HiddenOptions = hiddenOptions; } public string BasePatchSha256 { get; private set; } public int HiddenOptions { get; private set; } public Version MinimumLauncherVersion { get; private set; } private static readonly Version StockWeaponsMinimum = new Version("1.1.74.0"); public bool StockWeaponDefaults { get { return MinimumLauncherVersion >= StockWeaponsMinimum; } } public IList<ValidatedGraphicsVariant> Variants { get; private set; } public ValidatedModularGraphics Modular { get; private set; } }
}
