/*
 * Builds and recognises composed variants of the Data/patch-3.MPQ archive. A signed,
 * gzip-compressed JSON catalogue lists the baseline members and, for each visual option,
 * replacement .blp or .m2 members taken from numbered source archives, plus guarded edits to a
 * fixed set of WDBC tables. Resolve validates that catalogue and predicts the composed member
 * inventory. It returns an installed or earlier composed archive when one matches exactly;
 * otherwise it checks disk space, copies the baseline, writes the selected members and edited
 * tables, verifies the result and moves it into place. Verified results are remembered in a
 * per-process map and in a capped, DPAPI-protected proof store keyed by MemberSetKey. The Identify
 * methods work back from an installed patch to a selection string, and the Estimate methods total
 * the bytes a selection still needs to download.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Norrimex.Updater
{
    public static partial class ModularGraphics
    {
        /// <summary>
        /// Held for the whole of Resolve, so only one composition runs at a time in the process. It
        /// also covers VerifiedOutputs, which only Resolve reads or writes.
        /// </summary>
        internal static readonly object ComposeLock = new object();
        /// <summary>
        /// Upper bound on baseMembers, on the members of one option and on the changes in one table
        /// recipe, enforced by ValidateCatalogue and ValidateTable.
        /// </summary>
        public const int MaximumMembers = 50000;
        public const int MaximumSelectionLength = 128;
        /// <summary>
        /// 16 MiB cap on the decompressed catalogue in ReadCatalogue. It also caps the character
        /// length of a table's fallbackBase64 string.
        /// </summary>
        public const int MaximumCatalogueBytes = 16777216;
        /// <summary>
        /// At most 64 member sets are kept as proofs, and the least recently remembered set is
        /// evicted first. ValidateTable also uses this value as the largest field count a table
        /// recipe may declare.
        /// </summary>
        internal const int MaximumProofs = 64;
        /// <summary>
        /// At most 8 archive fingerprints are kept per member set. ValidateCatalogue also uses it
        /// to cap the table recipes of one option.
        /// </summary>
        internal const int MaximumProofsPerSet = 8;
        public static readonly IReadOnlyList<string> DruidColours = Array.AsReadOnly(new[] { "druid-forms", "druid-white", "druid-black", "druid-purple", "druid-grey" });
        public static readonly IReadOnlyList<string> NightPresets = Array.AsReadOnly(new[] { "nights-soft", "nights" });
        public static readonly IReadOnlyList<string> OptionalWeapons = Array.AsReadOnly(new[] { "thunderfury", "sulfuras", "ashbringer" });
        /// <summary>
        /// Canonical order of option ids. Selections are rebuilt by joining the present ids in this
        /// order, and selected options are applied in it, so a later axis edits a table on top of
        /// an earlier axis's result. ReadCatalogue drops catalogue options whose release-format id
        /// is not listed here.
        /// </summary>
        internal static readonly string[] Axes = new[] { "water", "druid-forms", "druid-white", "druid-black", "druid-purple", "druid-grey", "tf-classic", "sf-classic", "thunderfury", "sulfuras", "ashbringer", "characters", "scenery", "gathering", "sky", "fog", "nights-soft", "nights", "lava", "slime" };
        internal static readonly string[] NewAxes = new[] { "sky", "fog", "nights-soft", "nights", "lava", "slime" };
        /// <summary>
        /// Maps a composed output path to the hash and size that passed VerifyArchive in this
        /// process, so an unchanged file is not verified member by member again.
        /// </summary>
        private static readonly Dictionary<string, Tuple<string, long>> VerifiedOutputs = new Dictionary<string, Tuple<string, long>>();
        /// <summary>
        /// Maps a MemberSetKey to BytesKey fingerprints of archives proven to hold exactly that
        /// member set, oldest first, at most MaximumProofsPerSet each. The dictionary itself is the
        /// lock for every proof field.
        /// </summary>
        private static readonly Dictionary<string, List<string>> ProvenArchives = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        /// <summary>
        /// Member-set keys from least to most recently remembered. The first entry is evicted when
        /// a new set would exceed MaximumProofs.
        /// </summary>
        private static readonly List<string> ProofOrder = new List<string>();
        /// <summary>
        /// Full path of the proof file set by KeepProofsIn. Null keeps proofs in memory only.
        /// </summary>
        private static string proofStore;
        /// <summary>
        /// proofsLoaded means the file has been merged into memory. proofsUnsaved means memory
        /// holds proofs the file lacks, so the next successful load or save writes them.
        /// </summary>
        private static bool proofsLoaded, proofsUnsaved;
        /// <summary>
        /// Required first line of the proof store; any other value makes ReadProofStore reject the
        /// file.
        /// </summary>
        private const string ProofStoreFormat = "visual-proofs-v1";
        /// <summary>
        /// Passed to ProtectedData as extra entropy, so the store only unprotects with these same
        /// bytes under the same user.
        /// </summary>
        private static readonly byte[] ProofStoreEntropy = Encoding.UTF8.GetBytes("Norrimex visual proofs v1");
        public static string[] Components(string selection) { return Components(selection, Axes); }
        /// <summary>
        /// Rejects a name if it is empty or over 240 characters, has a character outside printable
        /// ASCII, contains ':' or '/', starts with '(', or has an empty, '.' or '..' backslash
        /// segment. For example Textures\a.blp passes, while Textures\\a.blp (empty segment) and
        /// (listfile) throw InvalidDataException.
        /// </summary>
        internal static void MemberName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 240 || name.Any(c => c < 32 || c > 126 || c == ':' || c == '/') || name.Split('\\').Any(p => p.Length == 0 || p == "." || p == "..") || name.StartsWith("(", StringComparison.Ordinal))
                throw new InvalidDataException("An archive member name is invalid.");
        }
        /// <summary>
        /// Returns a patch-3 ValidatedFile that carries the composed archive's hash and size, with
        /// generatedPath naming either an existing match or a new file under the cache's Composed
        /// folder. Table edits are computed twice: first from catalogue fallbacks alone, which
        /// allows a match before the baseline is read, and then from the real baseline. When
        /// download is false, every table resolves from fallbacks and a needed payload is not
        /// cached, GraphicsPreparationRequired is thrown before any space check.
        /// </summary>
        internal static ValidatedFile Resolve(ValidatedManifest manifest, string selection, IFileFetcher fetcher, SharedPayloadCache suppliedCache, bool download, CancellationToken cancel, IProgress<UpdateProgress> progress = null, string installedPatch = null)
        {
            var graphics = manifest.Graphics.Modular;
            var ids = Components(selection, manifest.Graphics.Variants.Select(v => v.Id));
            var baseline = manifest.Files.Single(f => f.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
            // Name of the composed file. It depends on the baseline hash, the catalogue hash and
            // the id order produced by Components; EstimateDownload rebuilds the same formula to
            // find this file.
            var key = PreparedPatchKey(baseline.Sha256, graphics.Catalogue.Sha256, ids);
            // An owned cache is created only when the caller passed none, and it is disposed when
            // Resolve returns or throws.
            lock (ComposeLock)
            using (var ownedCache = suppliedCache == null ? new SharedPayloadCache(DownloadRoot, 17179869184L) : null)
            {
                var cache = suppliedCache ?? ownedCache;
                fetcher = fetcher ?? new HttpFileFetcher(graphics.Origins, null, "GarveNia");
                // A catalogue accepted for the installed patch is preferred; otherwise the
                // catalogue is leased from the cache with the download flag passed through.
                using (var localCatalogue = AcceptedGraphicsCatalogue.OpenForPatch(installedPatch, manifest, cancel) ?? cache.Lease(graphics.Catalogue, fetcher, download, cancel, progress, "Visual catalogue"))
                {
                    cancel.ThrowIfCancellationRequested();
                    var doc = ReadCatalogue(localCatalogue.Path);
                    ValidateReleaseCatalogue(doc, manifest, baseline);
                    var baselineMembers = Identities((JArray)doc["baseMembers"]);
                    // Keeps only the selected options and sorts them into Axes order, so chained
                    // table edits come out the same whatever order the ids arrived in.
                    var options = ((JArray)doc["options"]).Cast<JObject>().Where(o => ids.Contains((string)o["id"])).OrderBy(o => Array.IndexOf(Axes, (string)o["id"])).ToArray();
                    var assets = new Dictionary<string, JObject>(StringComparer.OrdinalIgnoreCase);
                    // Starts as the baseline inventory and becomes the predicted inventory of the
                    // output. A selected member overwrites the baseline entry of the same name,
                    // ignoring case.
                    var expected = new Dictionary<string, Tuple<string, long>>(baselineMembers, StringComparer.OrdinalIgnoreCase);
                    string composedOutput = Path.Combine(cache.DirectoryPath, "Composed", key + ".MPQ");
                    foreach (var option in options) foreach (var member in (JArray)option["members"])
                    {
                            var name = (string)member["name"]; var sig = Tuple.Create((string)member["sha256"], (long)member["size"]);
                            // Two options may ship the same member only with identical hash and
                            // size. The comparison uses expected, which already holds the earlier
                            // option's identity for that name.
                            if (assets.ContainsKey(name) && !expected[name].Equals(sig)) throw new InvalidDataException("Selected visual options contain conflicting assets.");
                            assets[name] = (JObject)member; expected[name] = sig;
                        }
                    var tables = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                    var unresolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // First pass: each table recipe is applied to its catalogue fallback without
                    // reading the baseline. A member whose fallback is missing, not Base64, or
                    // unlike the predicted original is marked unresolved and skipped for every
                    // later option as well.
                    foreach (var option in options) foreach (var table in (JArray)option["tables"])
                    {
                            var member = (string)table["member"];
                            if (unresolved.Contains(member)) continue;
                            byte[] original;
                            // A member already edited by an earlier option starts from that
                            // option's output, not from the fallback again.
                            if (!tables.TryGetValue(member, out original) && !HasOriginalTable((JObject)table, expected, out original)) { unresolved.Add(member); continue; }
                            tables[member] = ApplyTable(original, (JObject)table);
                        }
                    // Predicted identities of the edited tables replace the originals, so expected
                    // describes the whole output when no table is unresolved.
                    foreach (var identity in tables) expected[identity.Key] = Tuple.Create(Hashing.Sha256Bytes(identity.Value), (long)identity.Value.Length);
                    // With every table predicted, the installed patch and then any earlier
                    // composed file are tried, and either is returned if it proves to match. With
                    // an unresolved table the prediction is incomplete, so both checks are
                    // skipped.
                    var existing = unresolved.Count == 0 ? ExistingOutput(baseline, installedPatch, expected, cancel, progress) ?? ExistingOutput(baseline, composedOutput, expected, cancel, progress) : null;
                    if (existing != null) return existing;
                    var changedNames = options.SelectMany(o => ((JArray)o["tables"]).Select(t => (string)t["member"])).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    // Size estimate for edited tables: a resolved table counts its predicted size,
                    // and an unresolved one its original size, or zero if the member is new.
                    long changedOutput = changedNames.Sum(name => expected.TryGetValue(name, out var entry) ? entry.Item2 : 0L);
                    // Unresolved tables grow only through appended strings, because integer edits
                    // are written in place. Each string after value therefore adds its length plus
                    // a terminator; an after value of abc adds 4 bytes.
                    changedOutput += options.SelectMany(o => (JArray)o["tables"]).Where(table => unresolved.Contains((string)table["member"])).SelectMany(table => ((JArray)table["changes"])).SelectMany(change => ((JObject)change["fields"]).Properties()).Select(field => field.Value["after"]).Where(value => value.Type == JTokenType.String).Sum(value => ((string)value).Length + 1L);
                    long assetOutput = checked(assets.Values.Sum(m => (long)m["size"]) + changedOutput);
                    long archiveOverhead = VisualInstallSpace.ArchiveOverhead(expected.Keys.Concat(changedNames), assetOutput, assets.Count + changedNames.Length);
                    // Raw space bound: the baseline copy, every written member and the archive
                    // overhead. The checked block throws OverflowException instead of wrapping.
                    long estimate = checked(baseline.Size + assetOutput + archiveOverhead);
                    // MeasuredOutput's bound plus overhead, capped at 4 GiB, the same limit the
                    // finished archive must stay under.
                    long requiredFree = Math.Min(4294967296L, checked(MeasuredOutput(key, baseline.Size + assetOutput) + archiveOverhead));
                    bool unresolvedContainers = unresolved.Count != 0;
                    Dictionary<string, Tuple<string, long>> unresolvedExpected = null;
                    if (unresolvedContainers)
                    {
                        // Copy of the prediction in which each unresolved table maps to null.
                        // VerifyArchive skips null entries when allowUnresolvedTables is true, and
                        // MemberSetKey returns null for such a dictionary.
                        unresolvedExpected = new Dictionary<string, Tuple<string, long>>(expected, StringComparer.OrdinalIgnoreCase);
                        foreach (var name in unresolved) unresolvedExpected[name] = null;
                    }
                    // The second pass starts again from the baseline inventory, because the first
                    // pass used fallbacks and its tables must now be recomputed from the real
                    // baseline archive.
                    expected = Identities((JArray)doc["baseMembers"]);
                    var sources = assets.Values.Select(a => (int)a["source"]).Distinct().ToArray();
                    var baselinePayload = new ValidatedGraphicsPayload(baseline.Sha256, baseline.Size, baseline.Url);
                    // A verified installed patch stands in for the baseline. The baseline payload
                    // is added to the required inputs, and later leased, only when this is null.
                    using (var verifiedBaseline = OpenInstalledBaseline(installedPatch, baselinePayload, cancel))
                    {
                        var requiredSources = sources.Select(i => graphics.Sources[i]).ToList();
                        if (verifiedBaseline == null) requiredSources.Add(baselinePayload);
                        if (!download && !unresolvedContainers && requiredSources.Any(p => !cache.HasCandidate(p.Sha256, p.Size)))
                            throw new GraphicsPreparationRequired();
                        if (unresolvedContainers)
                        {
                            // With unresolved tables, only the baseline download is space-checked
                            // here. The last argument is the size of an existing composed file
                            // capped at requiredFree, or requiredFree when there is none. The full
                            // assembly check waits until the edited tables are known.
                            long clientPatchBytes = File.Exists(composedOutput) ? Math.Min(requiredFree, new FileInfo(composedOutput).Length) : requiredFree;
                            try { VisualInstallSpace.BeforeComposition(cache, manifest, selection, installedPatch, 0, requiredSources.Where(p => p == baselinePayload), fetcher, cancel, clientPatchBytes); }
                            catch (VisualSpaceException)
                            {
                                // The failed check is repeated with zero as the last argument only
                                // when no installed baseline was verified and the installed patch
                                // already matches every resolved member. That patch may then be
                                // returned below without composing.
                                if (verifiedBaseline != null || !CouldMatchBeforeReadingBaseline(installedPatch, unresolvedExpected, cancel)) throw;
                                VisualInstallSpace.BeforeComposition(cache, manifest, selection, installedPatch, 0, requiredSources.Where(p => p == baselinePayload), fetcher, cancel, 0);
                            }
                        }
                        else CheckAssemblySpace(cache, manifest, selection, installedPatch, requiredFree, estimate, requiredSources, fetcher, cancel, assets, verifiedBaseline, baselinePayload);
                        // The baseline is leased only when no verified installed copy exists; the
                        // using disposes whichever lease was taken.
                        using (var baselineLease = verifiedBaseline == null ? cache.Lease(baselinePayload, fetcher, download, cancel, progress, "Required patch") : null)
                        {
                            var baselineSource = verifiedBaseline ?? baselineLease;
                            var editedTables = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                            // Second pass: each option's members enter expected before its tables
                            // are edited. A table not yet edited is read from the baseline when
                            // its name is in expected, and is otherwise decoded from its fallback.
                            using (var required = new NativeMpq(baselineSource.Path, false))
                                foreach (var option in options)
                                {
                                    foreach (var member in (JArray)option["members"])
                                    {
                                        var name = (string)member["name"];
                                        expected[name] = Tuple.Create((string)member["sha256"], (long)member["size"]);
                                    }
                                    foreach (var table in (JArray)option["tables"])
                                    {
                                        string member = (string)table["member"]; byte[] original;
                                        if (!editedTables.TryGetValue(member, out original))
                                        {
                                            if (expected.ContainsKey(member)) original = required.Read(member);
                                            else original = Convert.FromBase64String((string)table["fallbackBase64"]);
                                        }
                                        editedTables[member] = ApplyTable(original, (JObject)table);
                                    }
                                }
                            // The exact identities of the edited tables complete the expected
                            // inventory used for every later verification and proof.
                            foreach (var identity in editedTables) expected[identity.Key] = Tuple.Create(Hashing.Sha256Bytes(identity.Value), (long)identity.Value.Length);
                            if (unresolvedContainers)
                            {
                                // With the tables now exact, the installed patch gets a second
                                // chance to match before any file is written.
                                var fallback = ExistingOutput(baseline, installedPatch, expected, cancel, progress);
                                if (fallback != null) return fallback;
                            }
                            // The Composed folder is checked with EnsureClean before it is
                            // created, and the output path before it is used, so either check
                            // throws IOException when FileSystemGuard rejects the path.
                            string composed = Path.Combine(cache.DirectoryPath, "Composed"); EnsureClean(composed); Directory.CreateDirectory(composed);
                            string output = Path.Combine(composed, key + ".MPQ"); EnsureClean(output);
                            // An existing output is kept if its hash and size match a verification
                            // remembered in VerifiedOutputs, or if it passes a full VerifyArchive.
                            // A file that fails verification is deleted and rebuilt below.
                            if (File.Exists(output))
                            {
                                string outputHash = Hashing.Sha256File(output); long outputSize = new FileInfo(output).Length;
                                if (!VerifiedOutputs.TryGetValue(output, out var proof) || proof.Item1 != outputHash || proof.Item2 != outputSize)
                                {
                                    try { VerifyArchive(output, expected, cancel, progress); VerifiedOutputs[output] = Tuple.Create(outputHash, outputSize); }
                                    catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is System.ComponentModel.Win32Exception || ex is DecoderFallbackException) { File.Delete(output); }
                                }
                                if (File.Exists(output))
                                {
                                    // Space is still checked, with no inputs and the output's
                                    // size, before the existing file is returned.
                                    VisualInstallSpace.BeforeComposition(cache, manifest, selection, installedPatch, 0, Enumerable.Empty<ValidatedGraphicsPayload>(), fetcher, cancel, outputSize);
                                    return Generated(baseline, output, outputHash, outputSize);
                                }
                            }
                            // The assembly-space check that was deferred for unresolved tables,
                            // now run with the source payloads and the baseline already in hand.
                            if (unresolvedContainers) CheckAssemblySpace(cache, manifest, selection, installedPatch, requiredFree, estimate, sources.Select(i => graphics.Sources[i]), fetcher, cancel, assets, baselineSource, baselinePayload);
                            // Unique temporary name beside the output. The file appears at the
                            // output path only through File.Move after verification, and finally
                            // deletes the part file after any failure.
                            string part = output + "." + Guid.NewGuid().ToString("N") + ".part";
                            var leases = new Dictionary<int, SharedPayloadCache.VerifiedPayload>(); var views = new Dictionary<int, NativeMpq>();
                            try
                            {
                                for (int i = 0; i < sources.Length; i++)
                                {
                                    int src = sources[i];
                                    // Every needed source is leased and opened before writing
                                    // starts; each lease and view is disposed in finally.
                                    leases[src] = cache.Lease(graphics.Sources[src], fetcher, download, cancel, progress, "Source " + (i + 1) + " of " + sources.Length);
                                    views[src] = new NativeMpq(leases[src].Path, false);
                                }
                                int totalWork = assets.Count + editedTables.Count;
                                ReportMembers(progress, "Assembling visuals", 0, totalWork);
                                // The budget is charged for the baseline copy before the copy is
                                // made, then for each member, with its stored size computed
                                // through the callback.
                                var limit = new VisualInstallSpace.AssemblyBudget(cache, archiveOverhead);
                                limit.BeforeWrite(baseline.Size, null);
                                // overwrite is false; the GUID makes the name fresh, so an
                                // existing file at that path throws instead of being replaced.
                                File.Copy(baselineSource.Path, part, false);
                                using (var archive = new NativeMpq(part, true))
                                {
                                    archive.Names();
                                    // Reserve receives the final member count of the output.
                                    archive.Reserve(expected.Count);
                                    int complete = 0; int sectorSize = archive.WriteSectorSize();
                                    foreach (var asset in assets)
                                    {
                                        cancel.ThrowIfCancellationRequested();
                                        int src = (int)asset.Value["source"];
                                        byte[] data = views[src].Read(asset.Key);
                                        // Each asset is hashed again after it is read from its
                                        // source, so a source member that differs from the
                                        // catalogue aborts the build.
                                        if (data.Length != (long)asset.Value["size"] || Hashing.Sha256Bytes(data) != (string)asset.Value["sha256"])
                                            throw new InvalidDataException("A visual asset differs from the signed catalogue: " + asset.Key);
                                        limit.BeforeWrite(data.Length, () => NativeMpq.StoredBytes(data, sectorSize, cancel));
                                        archive.Put(asset.Key, data);
                                        ReportMembers(progress, "Assembling visuals", ++complete, totalWork);
                                    }
                                    foreach (var table in editedTables)
                                    {
                                        cancel.ThrowIfCancellationRequested();
                                        // Edited tables are budgeted and written after all assets,
                                        // using the same sector size for the stored-size estimate.
                                        limit.BeforeWrite(table.Value.Length, () => NativeMpq.StoredBytes(table.Value, sectorSize, cancel));
                                        archive.Put(table.Key, table.Value);
                                        ReportMembers(progress, "Assembling visuals", ++complete, totalWork);
                                    }
                                }
                                string h; long size;
                                // The archive was closed when the using block above ended.
                                // VerifyArchive reopens the file by path, and the stream yields
                                // the hash and size that are recorded.
                                using (var check = new FileStream(part, FileMode.Open, FileAccess.Read, FileShare.Read)) { VerifyArchive(part, expected, cancel, progress); h = Hashing.Sha256Stream(check, cancel); size = check.Length; }
                                // Same 4 GiB release limit that capped requiredFree.
                                if (size > 4294967296L) throw new InvalidDataException("The assembled patch exceeds the release limit.");
                                // The file is moved into place first, and only then recorded in
                                // VerifiedOutputs and the proof store.
                                File.Move(part, output); VerifiedOutputs[output] = Tuple.Create(h, size); RememberProof(MemberSetKey(expected), h, size); return Generated(baseline, output, h, size);
                            }
                            finally
                            {
                                foreach (var view in views.Values) view.Dispose();
                                foreach (var lease in leases.Values) lease.Dispose();
                                // After a successful move the part file no longer exists, so this
                                // deletes only what a failed or cancelled build left behind.
                                if (File.Exists(part)) File.Delete(part);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns rawBound unchanged, except for one specific recipe key whose bound is capped at
        /// a fixed byte count. For any other key, or a smaller rawBound, the value passes through.
        /// </summary>
        internal static long MeasuredOutput(string recipeKey, long rawBound)
        {
            return recipeKey == "d96d5a705169b282afd97e4d4d09ec956982cc2af6ce2a5946138af4f8e4504b"
                ? Math.Min(rawBound, 2365192152L) : rawBound;
        }
        /// <summary>
        /// Runs the space check with estimate. On VisualSpaceException it measures how much the
        /// cached asset members shrink when stored (raw length minus NativeMpq.StoredBytes) and
        /// retries with rawBound minus that saving. For example, rawBound 3,000 MB with 400 MB
        /// saved against estimate 2,800 MB retries with 2,600 MB. The original exception is
        /// rethrown when there are no assets, when the baseline is neither given nor cached, or
        /// when the reduced bound is not below estimate.
        /// </summary>
        private static void CheckAssemblySpace(SharedPayloadCache cache, ValidatedManifest manifest, string selection, string installedPatch, long estimate, long rawBound, IEnumerable<ValidatedGraphicsPayload> inputs, IFileFetcher fetcher, CancellationToken cancel, Dictionary<string, JObject> assets, SharedPayloadCache.VerifiedPayload baseline, ValidatedGraphicsPayload basePayload)
        {
            try { VisualInstallSpace.BeforeComposition(cache, manifest, selection, installedPatch, estimate, inputs, fetcher, cancel); }
            catch (VisualSpaceException)
            {
                if (assets.Count == 0 || (baseline == null && !cache.HasCandidate(basePayload.Sha256, basePayload.Size))) throw;
                long reusable = 0;
                try
                {
                    // The baseline archive is opened only to learn the write sector size used by
                    // StoredBytes. When no baseline was passed, it is leased with download false.
                    using (var measuredBaseline = baseline == null ? cache.Lease(basePayload, fetcher, false, cancel, null, "Visual source") : null)
                    using (var archive = new NativeMpq(baseline?.Path ?? measuredBaseline.Path, false))
                    {
                        int sectorSize = archive.WriteSectorSize();
                        foreach (var group in assets.GroupBy(a => (int)a.Value["source"]))
                        {
                            var source = manifest.Graphics.Modular.Sources[group.Key];
                            // Sources not already in the cache are skipped, so their members count
                            // as saving nothing.
                            if (!cache.HasCandidate(source.Sha256, source.Size)) continue;
                            using (var verified = cache.Lease(source, fetcher, false, cancel, null, "Visual source"))
                            using (var view = new NativeMpq(verified.Path, false))
                                foreach (var asset in group)
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    byte[] data = view.Read(asset.Key);
                                    if (data.Length != (long)asset.Value["size"] || Hashing.Sha256Bytes(data) != (string)asset.Value["sha256"])
                                        throw new InvalidDataException("A cached visual asset differs from the signed catalogue.");
                                    // Adds the bytes saved by storing this member compressed. Its
                                    // size and hash are checked first, so only catalogue-exact
                                    // bytes are measured.
                                    reusable += data.Length - NativeMpq.StoredBytes(data, sectorSize, cancel);
                                }
                        }
                    }
                }
                catch (GraphicsPreparationRequired) { }
                catch (IOException) { }
                // If a missing payload or an I/O error stops the measurement early, what was
                // counted so far is still used.
                long reduced = checked(rawBound - reusable);
                if (reduced >= estimate) throw;
                VisualInstallSpace.BeforeComposition(cache, manifest, selection, installedPatch, reduced, inputs, fetcher, cancel);
            }
        }
        /// <summary>
        /// True when the file at path already has the expected inventory and the bytes of every
        /// resolved member; null entries, meaning unresolved tables, are skipped. A missing path
        /// gives false, while a path rejected by EnsureClean throws IOException to the caller.
        /// </summary>
        private static bool CouldMatchBeforeReadingBaseline(string path, Dictionary<string, Tuple<string, long>> expected, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            EnsureClean(path);
            try { VerifyArchive(path, expected, cancel, null, true); return true; }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is System.ComponentModel.Win32Exception || ex is DecoderFallbackException) { return false; }
        }
        /// <summary>Publishes an already assembled archive only after proving its exact contents.</summary>
        private static ValidatedFile ExistingOutput(ValidatedFile baseline, string path, Dictionary<string, Tuple<string, long>> expected, CancellationToken cancel, IProgress<UpdateProgress> progress)
        {
            if (string.IsNullOrEmpty(path)) return null;
            // The EnsureClean check sits outside the try, so its IOException reaches the caller;
            // only later failures turn into null.
            EnsureClean(path);
            if (!File.Exists(path)) return null;
            try
            {
                using (var output = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A name-only comparison rejects most mismatches before anything is hashed.
                    using (var actual = new NativeMpq(path, false)) if (!SameInventory(actual.Names(), expected)) return null;
                    string members = MemberSetKey(expected), hash;
                    // When proofs exist for this exact member set, a whole-file hash that matches
                    // a proven fingerprint replaces member-by-member verification. Otherwise, or
                    // when the hash is not proven, VerifyArchive runs in full.
                    if (HasProof(members))
                    {
                        hash = Hashing.Sha256Stream(output, cancel);
                        if (!IsProven(members, hash, output.Length)) VerifyArchive(path, expected, cancel, progress);
                    }
                    else { VerifyArchive(path, expected, cancel, progress); hash = Hashing.Sha256Stream(output, cancel); }
                    // Recording makes the set most recently used even when the fingerprint was
                    // already known.
                    RememberProof(members, hash, output.Length);
                    return Generated(baseline, path, hash, output.Length);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is System.ComponentModel.Win32Exception || ex is DecoderFallbackException) { return null; }
        }
        /// <summary>A complete, permutation-independent identity for the exact archive-member set.</summary>
        internal static string MemberSetKey(IDictionary<string, Tuple<string, long>> expected)
        {
            // Names are uppercased and sorted ordinally, so insertion order and name case do not
            // change the key. Each entry adds NAME, NUL, hash, a colon and size after the count.
            // For example, a single entry a.blp with hash h and size 10 hashes
            // "archive-members-v1:1\nA.BLP\0h:10". A null identity anywhere makes the whole key
            // null.
            var material = new StringBuilder("archive-members-v1:").Append(expected.Count.ToString(CultureInfo.InvariantCulture));
            foreach (var e in expected.OrderBy(item => item.Key.ToUpperInvariant(), StringComparer.Ordinal))
            {
                if (e.Value == null) return null;
                material.Append('\n').Append(e.Key.ToUpperInvariant()).Append('\0').Append(e.Value.Item1).Append(':').Append(e.Value.Item2.ToString(CultureInfo.InvariantCulture));
            }
            return Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(material.ToString()));
        }
        /// <summary>
        /// Fingerprint of one archive: hash h and size 10 give "h:10". IsBytesKey accepts only this
        /// exact form.
        /// </summary>
        private static string BytesKey(string hash, long size) { return hash + ":" + size.ToString(CultureInfo.InvariantCulture); }
        /// <summary>Whether any proof is known for the exact member set.</summary>
        internal static bool HasProof(string members) { lock (ProvenArchives) { LoadProofs(); return members != null && ProvenArchives.ContainsKey(members); } }
        /// <summary>Whether this archive hash and size were already proven for the exact member set.</summary>
        internal static bool IsProven(string members, string hash, long size)
        {
            // The first query after KeepProofsIn loads and merges the file under the same lock; a
            // null member key is never proven.
            lock (ProvenArchives) { LoadProofs(); return members != null && ProvenArchives.TryGetValue(members, out var keys) && keys.Contains(BytesKey(hash, size)); }
        }
        /// <summary>
        /// Moves the set to most recently used and its fingerprint to newest, evicting the oldest
        /// set past 64 and the oldest fingerprint past 8, then saves. If the set is already newest
        /// and this fingerprint is already its last, nothing changes, and the file is written only
        /// when an earlier save is still pending.
        /// </summary>
        internal static void RememberProof(string members, string hash, long size)
        {
            if (members == null) return;
            string key = BytesKey(hash, size);
            lock (ProvenArchives)
            {
                LoadProofs();
                List<string> keys;
                if (ProvenArchives.TryGetValue(members, out keys))
                {
                    if (ProofOrder[ProofOrder.Count - 1] == members && keys[keys.Count - 1] == key) { if (proofsUnsaved) SaveProofs(); return; }
                    ProofOrder.Remove(members);
                }
                else
                {
                    if (ProofOrder.Count >= MaximumProofs) { ProvenArchives.Remove(ProofOrder[0]); ProofOrder.RemoveAt(0); }
                    ProvenArchives[members] = keys = new List<string>();
                }
                ProofOrder.Add(members);
                // A successful Remove means the fingerprint was present and only moves to the end,
                // so the count is not exceeded and nothing is evicted.
                if (!keys.Remove(key) && keys.Count >= MaximumProofsPerSet) keys.RemoveAt(0);
                keys.Add(key);
                SaveProofs();
            }
        }
        /// <summary>Configures the file that preserves archive proofs across launcher restarts.</summary>
        public static void KeepProofsIn(string path)
        {
            // Changing the store forces a reload. Proofs already in memory are marked unsaved, so
            // the next load merges them into the new file and writes it.
            lock (ProvenArchives) { proofStore = string.IsNullOrEmpty(path) ? null : Path.GetFullPath(path); proofsLoaded = false; proofsUnsaved = ProofOrder.Count != 0; }
        }
        /// <summary>
        /// Clears memory only; the configured file remains and is read again on the next proof
        /// query.
        /// </summary>
        internal static void ForgetProofsInMemory() { lock (ProvenArchives) { ProvenArchives.Clear(); ProofOrder.Clear(); proofsLoaded = false; proofsUnsaved = false; } }
        private static string ProofBuild()
        {
            // The module version id changes with each compilation, so a store written by another
            // build fails ReadProofStore and is replaced.
            return typeof(ModularGraphics).Module.ModuleVersionId.ToString("N");
        }
        private static bool ProofStoreIsClean(string path)
        {
            string reason;
            // Walks from the drive root to the store path with FileSystemGuard; when it fails, the
            // store is neither read nor written.
            return FileSystemGuard.WalkIsClean(Path.GetPathRoot(path), path, out reason);
        }

        /// <summary>
        /// Merges the file into memory. Sets that exist only in the file keep their file order
        /// ahead of memory's sets, which count as more recent. For a set present in both, the
        /// file's fingerprints that memory lacks go first, then memory's. Fingerprint lists are
        /// trimmed, oldest first, to 8 each, and sets to 64.
        /// </summary>
        private static void LoadProofs()
        {
            if (proofsLoaded || proofStore == null) return;
            bool unreadable;
            var stored = ReadProofStore(proofStore, out unreadable);
            // A temporary lock must not make an unedited previous file disappear for the whole process.
            if (unreadable) return;
            proofsLoaded = true;
            // An absent, oversized, invalid or other-build store counts as empty and is
            // overwritten by memory's proofs when some are pending.
            if (stored == null) { if (proofsUnsaved) SaveProofs(); return; }
            // First-seen order is retained so the 64-set LRU still evicts coldest state first.
            var upgrade = stored.Where(entry => !ProvenArchives.ContainsKey(entry.Key)).Select(entry => entry.Key).Concat(ProofOrder).ToList();
            foreach (var entry in stored)
            {
                List<string> current;
                if (ProvenArchives.TryGetValue(entry.Key, out current)) ProvenArchives[entry.Key] = entry.Value.Where(key => !current.Contains(key)).Concat(current).ToList();
                else ProvenArchives[entry.Key] = entry.Value;
                var keys = ProvenArchives[entry.Key]; while (keys.Count > MaximumProofsPerSet) keys.RemoveAt(0);
            }
            // Sets are evicted from the front of the merged order, so the file's older sets go
            // before anything remembered in this process.
            while (upgrade.Count > MaximumProofs) { ProvenArchives.Remove(upgrade[0]); upgrade.RemoveAt(0); }
            ProofOrder.Clear(); ProofOrder.AddRange(upgrade);
            if (proofsUnsaved) SaveProofs();
        }
        /// <summary>
        /// Parses the protected store: the format line, the build line, then one line per set of
        /// the form setKey|fp1,fp2. Any deviation rejects the whole file as null: a malformed hash,
        /// a repeated set, more than 8 or repeated fingerprints, or more than 64 sets. Only I/O and
        /// access errors set unreadable, so LoadProofs retries later instead of overwriting the
        /// file.
        /// </summary>
        private static List<KeyValuePair<string, List<string>>> ReadProofStore(string path, out bool unreadable)
        {
            unreadable = false;
            try
            {
                // Files over 256 KiB are ignored without being read.
                if (!ProofStoreIsClean(path) || !File.Exists(path) || new FileInfo(path).Length > 262144L) return null;
                // CurrentUser scope with the fixed entropy: data protected under another user
                // account raises CryptographicException and is treated as absent.
                var data = ProtectedData.Unprotect(File.ReadAllBytes(path), ProofStoreEntropy, DataProtectionScope.CurrentUser);
                var lines = Encoding.UTF8.GetString(data).Split('\n');
                if (lines.Length < 2 || lines[0] != ProofStoreFormat || lines[1] != ProofBuild()) return null;
                var result = new List<KeyValuePair<string, List<string>>>(); var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (var line in lines.Skip(2))
                {
                    var fields = line.Split('|'); if (fields.Length != 2 || !Hashing.IsWellFormedSha256(fields[0]) || !seen.Add(fields[0])) return null;
                    var fingerprints = fields[1].Split(',');
                    if (fingerprints.Length > MaximumProofsPerSet || fingerprints.Distinct(StringComparer.Ordinal).Count() != fingerprints.Length || !fingerprints.All(IsBytesKey)) return null;
                    result.Add(new KeyValuePair<string, List<string>>(fields[0], fingerprints.ToList()));
                    if (result.Count > MaximumProofs) return null;
                }
                return result;
            }
            catch (IOException) { unreadable = true; return null; }
            catch (UnauthorizedAccessException) { unreadable = true; return null; }
            catch (System.Security.Cryptography.CryptographicException) { return null; }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
        }
        /// <summary>
        /// The colon must sit at index 64 after a well-formed hash, and the size must be plain
        /// digits above zero. Rebuilding the key must reproduce the text exactly, which rejects
        /// leading zeros: "h:0010" parses as 10 but rebuilds as "h:10".
        /// </summary>
        private static bool IsBytesKey(string key) { long size; return key.IndexOf(':') == 64 && Hashing.IsWellFormedSha256(key.Substring(0, 64)) && long.TryParse(key.Substring(65), NumberStyles.None, CultureInfo.InvariantCulture, out size) && size > 0 && BytesKey(key.Substring(0, 64), size) == key; }

        /// <summary>
        /// Writes every set in ProofOrder order with its fingerprints, protected for the current
        /// user, through AtomicFile.Write. Before the store has been loaded it only marks a save as
        /// pending, so an unread file is never replaced. Errors are swallowed and leave
        /// proofsUnsaved set, so a later load or remember tries again.
        /// </summary>
        private static void SaveProofs()
        {
            if (proofStore == null) return;
            proofsUnsaved = true; if (!proofsLoaded) return;
            try
            {
                if (!ProofStoreIsClean(proofStore)) return;
                var material = new StringBuilder(ProofStoreFormat).Append('\n').Append(ProofBuild());
                foreach (var key in ProofOrder) material.Append('\n').Append(key).Append('|').Append(string.Join(",", ProvenArchives[key]));
                var stored = ProtectedData.Protect(Encoding.UTF8.GetBytes(material.ToString()), ProofStoreEntropy, DataProtectionScope.CurrentUser);
                Directory.CreateDirectory(Path.GetDirectoryName(proofStore));
                AtomicFile.Write(proofStore, stored); proofsUnsaved = false;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (System.Security.Cryptography.CryptographicException) { }
            catch (ArgumentException) { }
            catch (NotSupportedException) { }
        }
        /// <summary>
        /// Returns OpenVerified's result for the installed patch against the baseline payload. A
        /// missing path, or an I/O, data or access failure, yields null, and Resolve then leases
        /// the baseline instead.
        /// </summary>
        private static SharedPayloadCache.VerifiedPayload OpenInstalledBaseline(string path, ValidatedGraphicsPayload baseline, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try { return SharedPayloadCache.OpenVerified(path, baseline, cancel); }
            catch (IOException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }
        /// <summary>
        /// Keeps the baseline's install path, URL and policy but substitutes the composed hash and
        /// size, and points generatedPath at the archive to install.
        /// </summary>
        private static ValidatedFile Generated(ValidatedFile baseline, string path, string hash, long size) { return new ValidatedFile(baseline.Path, hash, size, baseline.Url, baseline.Policy, generatedPath: path); }
        /// <summary>
        /// Decodes the recipe's fallbackBase64 into bytes. It returns false when that field is
        /// missing, is not a string or is not valid Base64. When the member has a known identity,
        /// the bytes must match its size and hash; a member with no identity, a table new to the
        /// archive, accepts any decoded fallback.
        /// </summary>
        private static bool HasOriginalTable(JObject table, Dictionary<string, Tuple<string, long>> original, out byte[] bytes)
        {
            bytes = null; var fallback = table["fallbackBase64"]; if (fallback == null || fallback.Type != JTokenType.String) return false; try { bytes = Convert.FromBase64String((string)table["fallbackBase64"]); } catch (FormatException) { return false; }
            Tuple<string, long> expected; return original.TryGetValue((string)table["member"], out expected) ? bytes.Length == expected.Item2 && Hashing.Sha256Bytes(bytes) == expected.Item1 : true;
        }
        /// <summary>
        /// Adds release rules to ValidateCatalogue. The variant that carries archives must map to
        /// an option with no members and no tables, whose archiveSources are exactly three integers
        /// equal to the positions in Sources of that variant's archives, matched by URL, hash and
        /// size. SingleOrDefault throws if more than one variant carries archives. Without such a
        /// variant, no option may declare archiveSources.
        /// </summary>
        private static void ValidateReleaseCatalogue(JObject document, ValidatedManifest manifest, ValidatedFile baseline)
        {
            var graphics = manifest.Graphics.Modular;
            ValidateCatalogue(document, baseline.Sha256, manifest.Graphics.Variants.Select(v => v.Id), graphics.Sources.Count);
            var world = manifest.Graphics.Variants.SingleOrDefault(v => v.Archives.Count != 0);
            if (world != null)
            {
                var entry = ((JArray)document["options"]).Cast<JObject>().Single(o => (string)o["id"] == world.Id);
                var expected = world.Archives.Select(a => graphics.Sources.ToList().FindIndex(s => s.Url == a.File.Url && s.Sha256 == a.File.Sha256 && s.Size == a.File.Size)).ToArray();
                if (((JArray)entry["members"]).Count != 0 || ((JArray)entry["tables"]).Count != 0
                    || !(entry["archiveSources"] is JArray archives && archives.Count == 3 && !archives.Any(r => r.Type != JTokenType.Integer) && archives.Select(r => (int)r).SequenceEqual(expected)))
                    throw new InvalidDataException("The world catalogue must bind all three separate archives without changing patch-3.");
            }
            else if (((JArray)document["options"]).Cast<JObject>().Any(o => o["archiveSources"] != null))
                throw new InvalidDataException("The world catalogue has no signed archive authority.");
        }
        public static string PreparedPatchKey(string basePatchSha256, string catalogueSha256, IEnumerable<string> ids)
        {
            // For example, baseline hash B, catalogue hash C and ids water and sky hash the text
            // "members-v1:B:C:water,sky".
            return Hashing.Sha256Bytes(Encoding.UTF8.GetBytes("members-v1:" + basePatchSha256 + ":" + catalogueSha256 + ":" + string.Join(",", ids)));
        }
        /// <summary>
        /// Maps each option id to every source index it refers to: integer source fields of its
        /// members, any integer property whose name ends in Source, and the integers in any array
        /// property ending in Sources, such as archiveSources. Non-integer values are ignored, and
        /// a repeated id replaces the earlier entry. ValidateCatalogue is not run here.
        /// </summary>
        public static Dictionary<string, HashSet<int>> OptionSources(string cataloguePath)
        {
            var result = new Dictionary<string, HashSet<int>>(StringComparer.Ordinal);
            var options = ReadCatalogue(cataloguePath)["options"] as JArray;
            if (options == null) throw new InvalidDataException("The asset catalogue lists no options.");
            foreach (var option in options.OfType<JObject>())
            {
                string id = option.Value<string>("id");
                if (string.IsNullOrEmpty(id) || !(option["members"] is JArray members)) throw new InvalidDataException("An asset catalogue option is incomplete.");
                var indexes = new HashSet<int>();
                foreach (var member in members.OfType<JObject>()) if (member["source"]?.Type == JTokenType.Integer) indexes.Add(member.Value<int>("source"));
                foreach (var property in option.Properties())
                {
                    if (property.Name.EndsWith("Source", StringComparison.Ordinal) && property.Value.Type == JTokenType.Integer) indexes.Add(property.Value.Value<int>());
                    else if (property.Name.EndsWith("Sources", StringComparison.Ordinal) && property.Value is JArray explicitIndexes)
                        foreach (var index in explicitIndexes.Where(index => index.Type == JTokenType.Integer)) indexes.Add(index.Value<int>());
                }
                result[id] = indexes;
            }
            return result;
        }
        private static JObject ReadCatalogue(string path) { using (var file = File.OpenRead(path)) return ReadCatalogue(file); }
        /// <summary>
        /// Decompresses the gzip stream in 64 KiB reads and throws before the buffered size would
        /// exceed MaximumCatalogueBytes. The text must be strict UTF-8, because invalid bytes throw
        /// DecoderFallbackException. Nesting is limited to 24 levels, and a duplicate property name
        /// is an error.
        /// </summary>
        private static JObject ReadCatalogue(Stream stream)
        {
            using (var gzip = new GZipStream(stream, CompressionMode.Decompress))
            using (var memory = new MemoryStream())
            {
                var buffer = new byte[65536]; int read;
                while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
                {
                    if (memory.Length + read > MaximumCatalogueBytes) throw new InvalidDataException("The asset catalogue is too large.");
                    memory.Write(buffer, 0, read);
                }
                JsonTextReader jsonReader = new JsonTextReader(new StringReader(new UTF8Encoding(false, true).GetString(memory.ToArray())));
                jsonReader.MaxDepth = 24;
                using (jsonReader)
                {
                    var document = JObject.Load(jsonReader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                    // Options whose id passes GraphicsRelease.IsId but is missing from Axes are
                    // removed, so callers never see them. ToList copies the matches first because
                    // the array cannot change while it is being enumerated.
                    if (document["options"] is JArray options)
                        foreach (var option in options.OfType<JObject>().Where(option => option["id"] is JToken id && id.Type == JTokenType.String && GraphicsRelease.IsId((string)option["id"]) && !Axes.Contains((string)option["id"])).ToList()) option.Remove();
                    return document;
                }
            }
        }
        /// <summary>
        /// Identifies the patch. When the release has a world variant, it then adds or removes that
        /// id depending on whether every world archive exists under root with the signed size and
        /// hash. A null patch stays null.
        /// </summary>
        public static string IdentifyInstalled(ValidatedManifest release, string root, SharedPayloadCache cache, Version version, CancellationToken cancel, IProgress<UpdateProgress> progress = null)
        {
            var patch = IdentifyInstalledPatch(release, root, cache, version, cancel, progress);
            var world = release?.Graphics?.Variants.FirstOrDefault(v => v.Archives.Count != 0);
            if (patch == null || world == null) return patch;
            return WithWorldChoice(patch, world.Id, world.Archives.All(item => {
                string path = Path.Combine(root, item.Path);
                EnsureClean(path);
                if (!File.Exists(path)) return false;
                using (var stream = File.OpenRead(path)) return stream.Length == item.File.Size && Hashing.Sha256Stream(stream, cancel) == item.File.Sha256;
            }));
        }
        /// <summary>Identifies an installed visual set, or returns null when it cannot be verified.</summary>
        public static string TryIdentifyInstalled(ValidatedManifest release, string root, SharedPayloadCache cache, Version version, CancellationToken cancel, IProgress<UpdateProgress> progress = null, bool? worldInstalled = null)
        {
            // A caller-supplied worldInstalled replaces hashing the world archives, but only when
            // the release has a world variant. The listed I/O, format and state exceptions become
            // null; any other exception propagates.
            try { var world = release?.Graphics?.Variants.FirstOrDefault(v => v.Archives.Count != 0); return worldInstalled != null && world != null ? WithWorldChoice(IdentifyInstalledPatch(release, root, cache, version, cancel, progress), world.Id, worldInstalled.Value) : IdentifyInstalled(release, root, cache, version, cancel, progress); }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is InvalidOperationException || ex is FormatException || ex is System.ComponentModel.Win32Exception) { return null; }
        }
        /// <summary>
        /// Identifies the installed visual set against the current release first and
        /// then against earlier releases that may still be launched.
        /// </summary>
        public static string IdentifyAcrossReleases(ValidatedManifest current, Func<IEnumerable<ValidatedManifest>> previousReleases, string root, SharedPayloadCache cache, Version version, CancellationToken cancel, IProgress<UpdateProgress> progress, bool preserve, bool? currentWorld = null, Action<long> matchedGeneration = null, Func<string, string> pinnedWorldHash = null)
        {
            // Older releases are fetched lazily, at most once, and only those that
            // HubReleasePolicy allows to launch as vanilla are kept.
            var older = new Lazy<ValidatedManifest[]>(() => previousReleases().Where(candidate => HubReleasePolicy.AllowsLaunch(candidate, "vanilla", out string ignored)).ToArray()); var world = current?.Graphics?.Variants.FirstOrDefault(v => v.Archives.Count != 0);
            // The current release is identified with the world id removed, because the world
            // archives are judged separately below when a world variant exists.
            string patch = TryIdentifyInstalled(current, root, cache, version, cancel, progress, false);
            if (world == null)
            {
                // Without a world variant, the current match is kept unless
                // WorldGraphics.MayHaveWithdrawnSet returns true. An older release's match then
                // wins if the current release found nothing or the older selection includes
                // scenery.
                if (patch != null && !WorldGraphics.MayHaveWithdrawnSet(root, current)) return patch;
                foreach (var release in older.Value)
                {
                    string candidate = TryIdentifyInstalled(release, root, cache, version, cancel, progress);
                    if (candidate != null && (patch == null || Components(candidate).Contains("scenery")))
                    {
                        if (matchedGeneration != null) matchedGeneration(release.Generation);
                        return candidate;
                    }
                }
                return patch;
            }
            // With a world variant, older releases are consulted only for the patch part, and the
            // first match ends the search after its generation is reported.
            if (patch == null) foreach (var release in older.Value)
            {
                patch = TryIdentifyInstalled(release, root, cache, version, cancel, progress, false);
                if (patch != null)
                {
                    if (matchedGeneration == null) break;
                    matchedGeneration(release.Generation);
                    break;
                }
            }
            // currentWorld true skips detection; false or null falls through to
            // WorldGraphics.IdentifyInstalledSet, which also receives the patch result.
            bool installed = currentWorld == true || WorldGraphics.IdentifyInstalledSet(root, world, older, preserve, cancel, matchedGeneration, patch, pinnedWorldHash);
            // With preserve set, world archives found beside a patch that could not be classified
            // raise VisualChoiceRequired instead of returning null.
            if (patch == null && installed && preserve) throw new VisualChoiceRequired("The installed Better world archives were found, but the patch's other visual options could not be verified.", null);
            return WithWorldChoice(patch, world.Id, installed);
        }
        public static string WithWorldChoice(string patch, string world, bool installed)
        {
            // If Components(patch) yields water and sky and the world id is scenery, installing
            // returns "water-scenery-sky", following Axes order. An empty set becomes "original",
            // and ids missing from Axes are dropped from the join.
            if (patch == null) return null;
            var ids = new HashSet<string>(Components(patch));
            if (installed) ids.Add(world); else ids.Remove(world);
            return ids.Count == 0 ? "original" : string.Join("-", Axes.Where(ids.Contains));
        }
        /// <summary>
        /// Identifies the visual set of the installed patch by its hash. Malformed,
        /// unreadable or unmatched data leaves the installation unclassified.
        /// </summary>
        public static string IdentifyInstalledPatch(ValidatedManifest release, string root, SharedPayloadCache cache, Version version, CancellationToken cancel, IProgress<UpdateProgress> progress = null)
        {
            // Only vanilla releases with graphics are identified. A missing patch file throws from
            // the FileStream, and TryIdentifyInstalled catches that.
            if (release?.Graphics == null || release.Expansion != "vanilla") return null;
            var baseline = release.Files.Single(f => f.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
            string target = Path.Combine(root, baseline.Path); EnsureClean(target);
            using (var stream = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The hash is computed at most once, and because the size tests run first, only
                // when a size matches.
                var patchHash = new Lazy<string>(() => Hashing.Sha256Stream(stream, cancel));
                if (stream.Length == baseline.Size && patchHash.Value == baseline.Sha256) return "original";
                if (release.Graphics.Modular == null)
                    return release.Graphics.Variants.FirstOrDefault(v => v.File.Size == stream.Length && v.File.Sha256 == patchHash.Value)?.Id;
                var graphics = release.Graphics.Modular;
                using (var ownedProbeCache = cache == null ? new SharedPayloadCache(DownloadRoot, 17179869184L) : null)
                {
                    // A catalogue accepted for this patch is preferred; otherwise the catalogue is
                    // leased from the supplied or owned cache with no fetcher and download false.
                    SharedPayloadCache.VerifiedPayload catalogue = AcceptedGraphicsCatalogue.OpenForPatch(target, release, cancel) ?? (cache ?? ownedProbeCache).Lease(graphics.Catalogue, null, false, cancel, null, "Visual source");
                    using (var probeCache = catalogue)
                    {
                        var doc = ReadCatalogue(probeCache.Path);
                        ValidateCatalogue(doc, baseline.Sha256, release.Graphics.Variants.Select(v => v.Id), graphics.Sources.Count);
                        // Each hinted selection is composed through release.WithGraphics with
                        // download false and the installed patch as the last argument. The first
                        // selection whose resulting patch matches the installed hash and size is
                        // the answer, and a candidate needing uncached payloads is skipped.
                        foreach (var candidate in InstalledHints(target, doc, cancel))
                        {
                            cancel.ThrowIfCancellationRequested();
                            try
                            {
                                var result = release.WithGraphics(candidate, version, null, cache ?? ownedProbeCache, false, cancel, progress, target).Files.Single(f => f.Path == baseline.Path);
                                if (result.Size == stream.Length && result.Sha256 == patchHash.Value) return candidate;
                            }
                            catch (GraphicsPreparationRequired) { continue; }
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Lists candidate selections suggested by distinctive members and tables of the
        /// installed patch; options that cannot be told apart are tried in every combination.
        /// </summary>
        private static IEnumerable<string> InstalledHints(string path, JObject doc, CancellationToken cancel)
        {
            // Each option is judged present, absent or ambiguous. Present and ambiguous ids are
            // then combined into candidate selections.
            var options = ((JArray)doc["options"]).Cast<JObject>().ToArray();
            var original = Identities((JArray)doc["baseMembers"]);
            // Some table rows do not unambiguously identify their option; exact identities do.
            var identities = options.SelectMany(o => ((JArray)o["members"]).Cast<JObject>()).ToLookup(m => Tuple.Create(((string)m["name"]).ToUpperInvariant(), (string)m["sha256"]));
            var present = new HashSet<string>(); var ambiguous = new List<string>();
            using (var source = new NativeMpq(path, false))
            {
                var names = source.Names();
                foreach (var option in options)
                {
                    cancel.ThrowIfCancellationRequested();
                    string id = (string)option["id"];
                    // A scenery option bound to world archives has nothing to detect in the patch,
                    // so it is neither present nor ambiguous.
                    if (id == "scenery" && option["archiveSources"] is JArray worldArchives && worldArchives.Count != 0) continue;
                    // The smallest member that differs from the baseline, and whose name and hash
                    // occur in only one option entry, decides alone. It is read and hashed, and a
                    // missing member or wrong hash marks the option absent.
                    var distinctive = ((JArray)option["members"]).Cast<JObject>().OrderBy(m => (long)m["size"])
                        .FirstOrDefault(m => (!original.TryGetValue((string)m["name"], out var o) || o.Item1 != (string)m["sha256"]) && identities[Tuple.Create(((string)m["name"]).ToUpperInvariant(), (string)m["sha256"])].Count() == 1);
                    if (distinctive != null)
                    {
                        string member = (string)distinctive["name"];
                        if (names.ContainsKey(member) && Hashing.Sha256Bytes(source.Read(member)) == (string)distinctive["sha256"]) present.Add(id);
                        continue;
                    }
                    // Otherwise the first table with a string fallback that no other option edits
                    // is tried. Its edited fallback must equal the installed member exactly.
                    var table = ((JArray)option["tables"]).Cast<JObject>().FirstOrDefault(t => t["fallbackBase64"] is JToken fallback && fallback.Type == JTokenType.String && options.Count(o => ((JArray)o["tables"]).Any(other => (string)other["member"] == (string)t["member"])) == 1);
                    if (table != null)
                    {
                        byte[] originalTable = Convert.FromBase64String((string)table["fallbackBase64"]), changed = ApplyTable(originalTable, table);
                        // A recipe that leaves its fallback unchanged cannot tell the option
                        // apart, so the option falls through to ambiguous.
                        if (!originalTable.SequenceEqual(changed))
                        {
                            string member = (string)table["member"];
                            if (!names.ContainsKey(member) || !changed.SequenceEqual(source.Read(member))) { continue; }
                            present.Add(id);
                            continue;
                        }
                    }
                    ambiguous.Add(id);
                }
            }
            // More than four ambiguous options would mean over 16 combinations, so no candidate is
            // yielded at all.
            if (ambiguous.Count > 4) yield break;
            // Every subset of the ambiguous ids is added to the present ones. For example, present
            // water with ambiguous fog and lava yields water, water-fog, water-lava and
            // water-fog-lava.
            for (int mask = 0; mask < (1 << ambiguous.Count); mask++)
            {
                var ids = new HashSet<string>(present);
                for (int i = 0; i < ambiguous.Count; i++) if ((mask & (1 << i)) != 0) ids.Add(ambiguous[i]);
                string candidate = string.Join("-", Axes.Where(ids.Contains));
                // Combinations that Components rejects with InvalidOperationException are skipped.
                // The empty combination is never yielded, since original is recognised by hash
                // earlier.
                try { Components(candidate); } catch (InvalidOperationException) { continue; }
                if (candidate.Length != 0) yield return candidate;
            }
        }
        /// <summary>
        /// Downloads folder under the current user's local application data, used when a caller
        /// supplies no cache.
        /// </summary>
        internal static string DownloadRoot { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norrimex", "Launcher", "Downloads"); } }
        private static void EnsureClean(string path)
        {
            string reason;
            // Throws IOException whenever FileSystemGuard.WalkIsClean fails for the walk from the
            // path's root to the path.
            if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(path), path, out reason)) throw new IOException("Visual preparation uses a linked or inaccessible folder.");
        }
        /// <summary>
        /// Builds a case-insensitive name-to-identity map and throws InvalidDataException on a bad
        /// name, on a duplicate name differing only in case, on a malformed hash, or on a size that
        /// is not an integer from 0 to NativeMpq.MaximumMember.
        /// </summary>
        private static Dictionary<string, Tuple<string, long>> Identities(JArray members)
        {
            var result = new Dictionary<string, Tuple<string, long>>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in members)
            {
                string name = (string)item["name"]; MemberName(name);
                if (result.ContainsKey(name)) throw new InvalidDataException("Duplicate archive member.");
                if (!Hashing.IsWellFormedSha256((string)item["sha256"]) || item["size"] == null || item["size"].Type != JTokenType.Integer || (long)item["size"] < 0 || (long)item["size"] > NativeMpq.MaximumMember) throw new InvalidDataException("Invalid archive member identity.");
                result.Add(name, Tuple.Create((string)item["sha256"], (long)item["size"]));
            }
            return result;
        }
        internal static void ValidateCatalogue(JObject doc, string baseline, IEnumerable<string> available, int sourceCount)
        {
            // Requires schema 1, recipe mpq-members-v1, the given baseline hash, 1 to 50000
            // baseMembers and 1 to Axes.Length options.
            if (doc["schema"] == null || doc["schema"].Type != JTokenType.Integer || (int)doc["schema"] != 1 || (string)doc["recipe"] != "mpq-members-v1" || (string)doc["basePatchSha256"] != baseline
                || !(doc["baseMembers"] is JArray members) || members.Count < 1 || members.Count > MaximumMembers || !(doc["options"] is JArray options) || options.Count < 1 || options.Count > Axes.Length) throw new InvalidDataException("The independent visual catalogue is invalid.");
            Identities(members);
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var option in options.Cast<JObject>())
            {
                // Each option needs a unique id from the signed list, at most 50000 members and at
                // most 8 table recipes. Its members must be .blp or .m2 files with a source index
                // inside Sources.
                if (!ids.Add((string)option["id"]) || !available.Contains((string)option["id"]) || !(option["members"] is JArray itemMembers) || itemMembers.Count > MaximumMembers || !(option["tables"] is JArray tables) || tables.Count > MaximumProofsPerSet)
                    throw new InvalidDataException("The visual catalogue has an invalid option.");
                Identities(itemMembers);
                foreach (var member in itemMembers.Cast<JObject>())
                {
                    string name = (string)member["name"];
                    if (!(name.EndsWith(".blp", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".m2", StringComparison.OrdinalIgnoreCase)) || member["source"]?.Type != JTokenType.Integer || (int)member["source"] < 0 || (int)member["source"] >= sourceCount)
                        throw new InvalidDataException("The visual catalogue has an invalid model or texture source.");
                }
                foreach (var table in tables) ValidateTable((JObject)table);
            }
            // Every signed id must have an option, so a missing option fails as surely as an
            // unknown one.
            if (!ids.SetEquals(available)) throw new InvalidDataException("The visual catalogue and signed option list differ.");
        }
        private static void ReportMembers(IProgress<UpdateProgress> progress, string phase, int done, int total)
        {
            // Reports at 0 and 1, at every hundredth member and at the last one. With a total of
            // 250 that means 0, 1, 100, 200 and 250.
            if (done <= 1 || done % 100 == 0 || done == total) if (progress != null) progress.Report(new UpdateProgress { Phase = phase, FilesDone = done, FilesTotal = total });
        }
        private static bool SameInventory(Dictionary<string, string> names, IDictionary<string, Tuple<string, long>> expected)
        {
            // Equal counts, plus every archive name appearing among the expected names regardless
            // of case, make the two name sets the same.
            return names.Count == expected.Count && !names.Keys.Except(expected.Keys, StringComparer.OrdinalIgnoreCase).Any();
        }
        /// <summary>
        /// Throws InvalidDataException unless the archive holds exactly the expected names and each
        /// member's bytes have the expected size and hash. allowUnresolvedTables skips entries
        /// whose identity is null.
        /// </summary>
        private static void VerifyArchive(string path, IDictionary<string, Tuple<string, long>> expected, CancellationToken cancel, IProgress<UpdateProgress> progress, bool allowUnresolvedTables = false)
        {
            using (var archive = new NativeMpq(path, false))
            {
                int complete = 0;
                ReportMembers(progress, "Verifying visual archive", complete, expected.Count);
                if (!SameInventory(archive.Names(), expected)) throw new InvalidDataException("The assembled patch changed the required member inventory.");
                foreach (var item in expected)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (allowUnresolvedTables && item.Value == null) continue;
                    byte[] bytes = archive.Read(item.Key);
                    if (bytes.Length != item.Value.Item2 || Hashing.Sha256Bytes(bytes) != item.Value.Item1) throw new InvalidDataException("The assembled patch changed required or selected content: " + item.Key);
                    ReportMembers(progress, "Verifying visual archive", ++complete, expected.Count);
                }
            }
        }
        private static void ValidateTable(JObject table)
        {
            // Only these eight DBFilesClient tables may be edited; any other member throws at the
            // end of the method.
            if (new[] { "ItemDisplayInfo", "CharacterFacialHairStyles", "CharHairGeosets", "CharSections", "CreatureDisplayInfoExtra", "HelmetGeosetVisData", "LightIntBand", "LightFloatBand" }.Any(n => (string)table["member"] == "DBFilesClient\\" + n + ".dbc"))
            {
                // Needs 1 to 64 fields, at least one key column, a stringColumns array and at most
                // 50000 changes.
                if (table["fields"] == null || table["fields"].Type != JTokenType.Integer || (int)table["fields"] < 1 || (int)table["fields"] > MaximumProofs || !(table["keyColumns"] is JArray columns) || columns.Count < 1 || !(table["stringColumns"] is JArray strings) || !(table["changes"] is JArray changes) || changes.Count > MaximumMembers) throw new InvalidDataException("A visual table recipe is invalid.");
                int fields = (int)table["fields"]; bool light = (string)table["member"] == "DBFilesClient\\LightIntBand.dbc" || (string)table["member"] == "DBFilesClient\\LightFloatBand.dbc";
                bool floatLighting = (string)table["member"] == "DBFilesClient\\LightFloatBand.dbc";
                // Lighting tables must have 34 fields keyed by column 0 and no strings. The layout
                // assumed here is id, sample count, 16 times in columns 2 to 17 and 16 values from
                // column 18.
                if (light && (fields != 34 || columns.Count != 1 || (int)columns[0] != 0 || strings.Count != 0)) throw new InvalidDataException("A lighting recipe has unexpected columns.");
                if (columns.Concat(strings).Any(c => c.Type != JTokenType.Integer || (int)c < 0 || (int)c >= fields) || columns.Select(c => (int)c).Distinct().Count() != columns.Count) throw new InvalidDataException("A visual table column is invalid.");
                foreach (var change in changes.Cast<JObject>())
                {
                    // Each key holds one unsigned 32-bit value per key column. A guard, when
                    // present, lists expected values for the leading columns of the row.
                    var key = change["key"] as JArray; if (key == null || key.Count != columns.Count || key.Any(v => v.Type != JTokenType.Integer || (long)v < 0 || (long)v > uint.MaxValue) || !(change["fields"] is JObject changed)) throw new InvalidDataException("A visual table key is invalid.");
                    if (change["guard"] != null)
                    {
                        var guard = change["guard"] as JArray; if (guard == null || guard.Count > fields || guard.Any(v => v.Type != JTokenType.Integer || (long)v < 0 || (long)v > uint.MaxValue)) throw new InvalidDataException("A visual table guard is invalid.");
                    }
                    if (light)
                    {
                        var guard = change["guard"] as JArray;
                        // A lighting change needs a guard covering all 34 columns, whose first
                        // value equals the key, since the key column is 0.
                        if (guard == null || guard.Count != 34 || (uint)guard[0] != (uint)key[0]) throw new InvalidDataException("Lighting changes must guard a complete existing row.");
                    }
                    foreach (var field in changed.Properties())
                    {
                        int column; if (!int.TryParse(field.Name, out column) || column < 0 || column >= fields || columns.Any(k => (int)k == column) || !(field.Value is JObject item)) throw new InvalidDataException("A visual table field is invalid.");
                        // before may be absent or null and is then not compared. after is
                        // required. String columns take printable ASCII up to 240 characters;
                        // other columns take integers from 0 to uint.MaxValue.
                        foreach (var name in new[] { "before", "after" }) { var value = item[name]; if (name == "before" && (value == null || value.Type == JTokenType.Null)) continue; if (strings.Any(s => (int)s == column) ? value == null || value.Type != JTokenType.String || ((string)value).Length > 240 || ((string)value).Any(c => c < ' ' || c > '~') : value == null || value.Type != JTokenType.Integer || (long)value < 0 || (long)value > uint.MaxValue) throw new InvalidDataException("A visual table value is invalid."); }
                        if (light) {
                            // A lighting field must state a before equal to the guard's value for
                            // that column. In the float table only value columns (18 onward) of
                            // rows whose (id - 1) mod 6 is 0 or 1 may change: id 7 gives 0 and
                            // passes, id 9 gives 2 and fails.
                            if (item["before"] == null || item["before"].Type != JTokenType.Integer || (uint)item["before"] != (uint)change["guard"][column] || (floatLighting && (column < 18 || ((uint)key[0] - 1) % 6 > 1))) throw new InvalidDataException("A lighting change is outside its reviewed values.");
                        }
                    }
                    if (light)
                    {
                        // Both the guarded row and the row after the edits are range-checked, so a
                        // change cannot turn a valid row into an invalid one.
                        uint[] before = ((JArray)change["guard"]).Select(v => (uint)v).ToArray(), after = (uint[])before.Clone();
                        foreach (var field in changed.Properties()) after[int.Parse(field.Name)] = (uint)field.Value["after"];
                        ValidateLightingRow(before, floatLighting);
                        ValidateLightingRow(after, floatLighting);
                    }
                }
                // Caps the Base64 text length of the fallback at MaximumCatalogueBytes.
                if (table["fallbackBase64"] != null && ((string)table["fallbackBase64"]).Length > MaximumCatalogueBytes) throw new InvalidDataException("A fallback appearance table is too large.");
                return;
            }
            throw new InvalidDataException("A visual table recipe is invalid.");
        }
        private static void ValidateLightingRow(uint[] row, bool fog)
        {
            // Sample times stay within one day and wrap around at most once.
            if (row[0] == 0 || row[1] > 16 || Enumerable.Range(0, (int)row[1]).Any(i => row[2 + i] > 2880) || Enumerable.Range(0, (int)row[1]).Count(i => row[2 + i] > row[2 + ((i + 1) % (int)row[1])]) > 1)
                throw new InvalidDataException("A lighting row has invalid times or sample count.");
            if (!fog) return;
            // Only fog distance and fog start may change.
            uint field = (row[0] - 1) % 6;
            if (field > 1) throw new InvalidDataException("Only fog distance and start can be changed.");
            // Value columns hold float bit patterns. The first count values are reinterpreted and
            // must be finite and non-negative, at most 45000 when the field is 0 and at most 0.999
            // when it is 1.
            foreach (float value in row.Skip(18).Take((int)row[1]).Select(v => BitConverter.ToSingle(BitConverter.GetBytes(v), 0)))
            {
                if (float.IsNaN(value) || float.IsInfinity(value) || value < 0 || value > (field == 0 ? 45000f : 0.999f)) throw new InvalidDataException("A fog value exceeds the reviewed bounds.");
            }
        }
        /// <summary>
        /// Returns a new WDBC image with the recipe applied; the input array is not written.
        /// Unmatched keys, failed guards and differing before values skip silently, so a recipe
        /// applied twice changes nothing more.
        /// </summary>
        internal static byte[] ApplyTable(byte[] data, JObject table)
        {
            ValidateTable(table);
            if (data.Length < 21 || Encoding.ASCII.GetString(data, 0, 4) != "WDBC") throw new InvalidDataException("A required appearance table is invalid.");
            uint recordCount = BitConverter.ToUInt32(data, 4), fieldCount = BitConverter.ToUInt32(data, 8), recordSize = BitConverter.ToUInt32(data, 12), stringSize = BitConverter.ToUInt32(data, 16);
            // For example, 2 records of 3 fields give a recordSize of 12, a string block at offset
            // 44 and a required file length of 44 plus stringSize.
            long dataOffset = 20L + recordCount * recordSize;
            // The string block must start with a zero byte, so offset 0 is the empty string.
            if (recordCount < 1 || recordCount > 200000 || (int)fieldCount != (int)table["fields"] || recordSize != fieldCount * 4 || dataOffset + stringSize != data.Length || stringSize < 1 || stringSize > 16777216 || data[(int)dataOffset] != 0) throw new InvalidDataException("A required appearance table has unexpected bounds.");
            int stringBase = (int)dataOffset;
            int[] keys = ((JArray)table["keyColumns"]).Select(k => (int)k).ToArray(), strings = ((JArray)table["stringColumns"]).Select(k => (int)k).ToArray();
            // Rows are indexed by their key columns joined with commas. Two rows with the same key
            // throw, so each change finds at most one row.
            var rows = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < recordCount; i++) {
                int pos = 20 + (int)(i * (long)recordSize);
                string key = string.Join(",", keys.Select(k => BitConverter.ToUInt32(data, pos + k * 4)));
                if (rows.ContainsKey(key)) throw new InvalidDataException("An appearance table has ambiguous keys.");
                rows.Add(key, pos);
            }
            using (var result = new MemoryStream())
            {
                // Edits are written into this copy while every check reads the unmodified input,
                // so guards and before values always compare against the original row, even after
                // an earlier change in the same recipe.
                result.Write(data, 0, data.Length);
                foreach (var change in ((JArray)table["changes"]).Cast<JObject>())
                {
                    int row;
                    if (!rows.TryGetValue(string.Join(",", ((JArray)change["key"]).Select(k => (uint)k)), out row)) continue;
                    var guard = change["guard"] as JArray;
                    // A guard mismatch on any listed column skips the whole change, not just one
                    // field.
                    if (guard != null && guard.Select((g, i) => (uint)g != BitConverter.ToUInt32(data, row + i * 4)).Any(b => b)) continue;
                    foreach (var field in ((JObject)change["fields"]).Properties())
                    {
                        int column = int.Parse(field.Name); var item = (JObject)field.Value; uint current = BitConverter.ToUInt32(data, row + column * 4), target;
                        if (strings.Contains(column))
                        {
                            if (current >= stringSize) throw new InvalidDataException("An appearance string exceeds its table.");
                            // The search runs to the end of the data, which is the string block,
                            // so an unterminated last string throws.
                            int end = Array.IndexOf(data, (byte)0, stringBase + (int)current); if (end < 0) throw new InvalidDataException("An appearance string is unterminated.");
                            string actual = Encoding.ASCII.GetString(data, stringBase + (int)current, end - stringBase - (int)current);
                            if (item["before"] != null && item["before"].Type != JTokenType.Null && actual != (string)item["before"]) continue;
                            // The new string is appended and never replaces the old one. If
                            // stringSize was 10, appending abc makes the cell hold offset 10.
                            var added = Encoding.ASCII.GetBytes((string)item["after"] + "\0"); target = (uint)(result.Length - stringBase);
                            result.Position = result.Length; result.Write(added, 0, added.Length);
                        }
                        else
                        {
                            if (item["before"] != null && item["before"].Type != JTokenType.Null && current != (uint)item["before"]) continue;
                            target = (uint)item["after"];
                        }
                        result.Position = row + column * 4; var bytes = BitConverter.GetBytes(target); result.Write(bytes, 0, 4);
                    }
                }
                if (result.Length > NativeMpq.MaximumMember) throw new InvalidDataException("The composed appearance table is too large.");
                // The header's string size is rewritten from the final length; in the example
                // above it becomes 14.
                result.Position = 16; var stringBytes = BitConverter.GetBytes((uint)(result.Length - stringBase)); result.Write(stringBytes, 0, 4);
                return result.ToArray();
            }
        }
        /// <summary>Conservatively reports finite network work needed to prepare a target. Complete reused files are zero.</summary>
        public static VisualDownloadEstimate EstimateDownload(ValidatedManifest manifest, string target, string installed, string root, string cacheDirectory, IFileFetcher fetcher, CancellationToken cancel, string checkedPatchHash = null, long checkedPatchSize = 0)
        {
            var graphics = manifest?.Graphics?.Modular;
            // Returns null when the release has no graphics or is not vanilla. A release without a
            // modular catalogue is estimated as whole files.
            if (manifest?.Graphics == null || manifest.Expansion != "vanilla") return null;
            if (graphics == null) return EstimateWholePatch(manifest, target, root, cacheDirectory, cancel);
            var releaseIds = manifest.Graphics.Variants.Select(v => v.Id); var ids = Components(target, releaseIds);
            var baseline = manifest.Files.Single(f => f.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
            string patch = Path.Combine(root, baseline.Path);
            // Hashing budget of 4 MiB shared by every reuse check. A matching-size file larger
            // than what remains is assumed reusable without hashing, and the estimate is marked
            // Conditional.
            VisualDownloadEstimate estimate = new VisualDownloadEstimate(); long budget = 4L * 1048576;
            bool resume = fetcher is IResumableFileFetcher resumable && resumable.SupportsResume;
            var changedPayloads = new Dictionary<string, ValidatedGraphicsPayload>(StringComparer.OrdinalIgnoreCase);
            var payloadPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var world = manifest.Graphics.Variants.SingleOrDefault(v => v.Archives.Count != 0);
            string[] installedIds = installed == null || installed == "original" ? Array.Empty<string>() : Components(installed);
            // The installed patch counts as reusable only if the caller passes its checked hash
            // and size, the selections agree once the world id is removed, and the file matches
            // that hash and size.
            bool patchReusable = installed != null && checkedPatchSize > 0 && Hashing.IsWellFormedSha256(checkedPatchHash)
                && ids.Where(id => id != world?.Id).SequenceEqual(installedIds.Where(id => id != world?.Id))
                && ReusableForEstimate(patch, new ValidatedGraphicsPayload(checkedPatchHash, checkedPatchSize, baseline.Url), ref budget, estimate, cancel);
            // A selected world variant adds its archives, each checked at its install path.
            if (world != null && ids.Contains(world.Id))
                foreach (var item in world.Archives)
                {
                    changedPayloads[item.File.Sha256] = item.File;
                    payloadPaths[item.File.Sha256] = Path.Combine(root, item.Path);
                }
            JObject document = null; using (var localCatalogue = AcceptedGraphicsCatalogue.OpenForPatch(patch, manifest, cancel) ?? OpenCachedCatalogue(cacheDirectory, graphics.Catalogue, cancel))
                if (localCatalogue != null) document = ReadCatalogue(localCatalogue.Path);
            if (document == null)
            {
                var reader = fetcher as IVisualCatalogueReader; if (reader == null) return null;
                byte[] catalogueBytes = reader.ReadVisualCatalogue(graphics.Catalogue, cancel);
                // A catalogue that only the fetcher can supply is read, compared in constant time
                // and counted as a download.
                if (catalogueBytes.Length != graphics.Catalogue.Size || !Hashing.ConstantTimeEquals(Hashing.Sha256Bytes(catalogueBytes), graphics.Catalogue.Sha256)) throw new InvalidDataException("The visual catalogue failed verification.");
                using (var stream = new MemoryStream(catalogueBytes, false)) document = ReadCatalogue(stream);
                changedPayloads[graphics.Catalogue.Sha256] = graphics.Catalogue;
            }
            cancel.ThrowIfCancellationRequested();
            ValidateReleaseCatalogue(document, manifest, baseline);
            cancel.ThrowIfCancellationRequested();
            var options = ((JArray)document["options"]).Cast<JObject>().Where(o => ids.Contains((string)o["id"])).OrderBy(o => Array.IndexOf(Axes, (string)o["id"])).ToArray();
            if (!patchReusable)
            {
                // If the patch must be rebuilt, every source used by a selected member is needed.
                foreach (var option in options) foreach (var member in (JArray)option["members"])
                {
                    var source = graphics.Sources[(int)member["source"]]; changedPayloads[source.Sha256] = source;
                }
                string composedKey = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes("members-v1:" + baseline.Sha256 + ":" + graphics.Catalogue.Sha256 + ":" + string.Join(",", ids)));
                // An existing patch or composed file may make the real download smaller than this
                // sum, so the estimate is marked as an upper bound.
                if (File.Exists(patch) || (cacheDirectory != null && File.Exists(Path.Combine(cacheDirectory, "Composed", composedKey + ".MPQ")))) estimate.UpperBound = true;
            }
            var originalMembers = Identities((JArray)document["baseMembers"]);
            // The baseline is needed when the patch is rebuilt, or when an edited table, judged by
            // the first recipe for each member, lacks a usable fallback.
            if (!patchReusable || options.SelectMany(option => ((JArray)option["tables"]).Cast<JObject>()).GroupBy(table => (string)table["member"], StringComparer.OrdinalIgnoreCase).Any(group => !HasOriginalTable(group.First(), originalMembers, out _)))
            {
                var patchPayload = new ValidatedGraphicsPayload(baseline.Sha256, baseline.Size, baseline.Url);
                changedPayloads[patchPayload.Sha256] = patchPayload;
                payloadPaths[patchPayload.Sha256] = patch;
            }
            // Payloads are keyed by hash, so a file shared by several needs is counted once. Each
            // payload is free if its installed or cached copy matches.
            foreach (var payload in changedPayloads.Values)
            {
                cancel.ThrowIfCancellationRequested();
                payloadPaths.TryGetValue(payload.Sha256, out string installedPath);
                string cachedPath = cacheDirectory == null ? null : SharedPayloadCache.EntryPath(cacheDirectory, payload.Sha256, payload.Size);
                if (ReusableForEstimate(installedPath, payload, ref budget, estimate, cancel) ||
                    ReusableForEstimate(cachedPath, payload, ref budget, estimate, cancel)) continue;
                long retained = 0; var archive = world?.Archives.FirstOrDefault(a => a.File.Sha256 == payload.Sha256);
                // With resumable fetching, bytes already retained for a world archive are
                // subtracted. Otherwise the cache's .resume file counts if FileSystemGuard accepts
                // its path, it is a single file and it is no longer than the payload.
                if (resume && archive != null) retained = ClientWorldDownloads.Retained(root, archive.Path, payload.Sha256, payload.Size);
                if (retained == 0 && resume && cachedPath != null)
                {
                    string partPath = cachedPath + ".resume", reason;
                    if (FileSystemGuard.WalkIsClean(cacheDirectory, partPath, out reason) && File.Exists(partPath))
                    {
                        try {
                            using (var partial = new FileStream(partPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                                if (FileSystemGuard.IsSingleFile(partial) && partial.Length <= payload.Size) retained = partial.Length;
                        } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
                // Retained bytes make the estimate Conditional; the total uses checked arithmetic.
                estimate.Conditional |= retained > 0; estimate.Bytes = checked(estimate.Bytes + payload.Size - retained);
            }
            return estimate;
        }

        /// <summary>Reports finite work when one full patch, not selected modular assets, is needed.</summary>
        private static VisualDownloadEstimate EstimateWholePatch(ValidatedManifest manifest, string target, string root, string cacheDirectory, CancellationToken cancel)
        {
            // The variant is resolved with the higher of the graphics and release minimum launcher
            // versions, passing no cache and download false.
            var minimum = manifest.Graphics.MinimumLauncherVersion; if (manifest.MinimumLauncherVersion != null && manifest.MinimumLauncherVersion > minimum) minimum = manifest.MinimumLauncherVersion;
            var release = manifest.WithGraphics(target, minimum, null, null, false, cancel);
            var estimate = new VisualDownloadEstimate(); long budget = 4L * 1048576; var payloads = new Dictionary<string, ValidatedGraphicsPayload>(StringComparer.OrdinalIgnoreCase);
            var cacheResults = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string Cached(ValidatedGraphicsPayload payload) { return cacheDirectory == null ? null : SharedPayloadCache.EntryPath(cacheDirectory, payload.Sha256, payload.Size); }
            // Memoised per hash, so a payload's cached copy is hashed at most once and the shared
            // budget is not spent twice.
            bool CachedCopy(ValidatedGraphicsPayload payload)
            {
                bool reusable;
                if (!cacheResults.TryGetValue(payload.Sha256, out reusable))
                    cacheResults[payload.Sha256] = reusable = ReusableForEstimate(Cached(payload), payload, ref budget, estimate, cancel);
                return reusable;
            }
            // Only patch-3 and world archive files are considered. A file is free when its
            // installed or cached copy matches.
            foreach (var file in release.Files.Where(f => f.Path == "Data/patch-3.MPQ" || WorldGraphics.IsPath(f.Path)))
            {
                cancel.ThrowIfCancellationRequested();
                var payload = new ValidatedGraphicsPayload(file.Sha256, file.Size, file.Url);
                if (ReusableForEstimate(Path.Combine(root, file.Path), payload, ref budget, estimate, cancel) || CachedCopy(payload)) continue;
                // A composed file needs its source and delta payloads rather than the file itself.
                if (file.Composition == null) payloads[payload.Sha256] = payload;
                else
                {
                    payloads[file.Composition.Source.Sha256] = file.Composition.Source;
                    payloads[file.Composition.Delta.Sha256] = file.Composition.Delta;
                }
            }
            foreach (var payload in payloads.Values)
            {
                // Each needed payload adds its full size unless a cached copy already matches.
                if (!CachedCopy(payload)) estimate.Bytes = checked(estimate.Bytes + payload.Size);
            }
            return estimate;
        }
        /// <summary>
        /// Opens the cached catalogue entry through OpenVerified. A missing directory or entry, or
        /// an I/O, access or data failure, yields null.
        /// </summary>
        private static SharedPayloadCache.VerifiedPayload OpenCachedCatalogue(string directory, ValidatedGraphicsPayload catalogue, CancellationToken cancel)
        {
            if (directory == null) return null;
            string path = SharedPayloadCache.EntryPath(directory, catalogue.Sha256, catalogue.Size);
            if (!File.Exists(path)) return null;
            try { return SharedPayloadCache.OpenVerified(path, catalogue, cancel); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (InvalidDataException) { return null; }
        }
        /// <summary>
        /// True when the path exists, passes FileSystemGuard, is a single file of the payload's
        /// size and hashes to the payload's hash. A file larger than the remaining budget is
        /// assumed to match and sets Conditional: with 4 MiB left, a 3 MiB file is hashed, leaving
        /// 1 MiB, so a following 2 MiB file is not hashed.
        /// </summary>
        private static bool ReusableForEstimate(string path, ValidatedGraphicsPayload payload, ref long budget, VisualDownloadEstimate estimate, CancellationToken cancel)
        {
            string reason;
            if (path == null || !File.Exists(path) || !FileSystemGuard.WalkIsClean(Path.GetPathRoot(path), path, out reason)) return false;
            try {
                using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (file.Length != payload.Size || !FileSystemGuard.IsSingleFile(file)) return false;
                    if (file.Length > budget) { estimate.Conditional = true; return true; }
                    budget -= file.Length; return Hashing.ConstantTimeEquals(Hashing.Sha256Stream(file, cancel), payload.Sha256);
                }
            } catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }
    }
}
