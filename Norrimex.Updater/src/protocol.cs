/*
 * Checks and interprets release metadata for the updater. Profile-login metadata is checked
 * against the release's file list and turned into an immutable ValidatedProfileLogin, and
 * ProfileLoginReview then gates it by launcher version and by the patch hash seen later.
 * PublisherExecutableReview hashes a local executable stream, reads it in full only when a recipe
 * of the same length exists, and classifies it against the signed and reviewed recipes.
 * ReadOnlyFiles reports planned fetches and removals that a read-only attribute would block.
 * ReleaseOrigin limits URLs to HTTPS host and port pairs, and RendererRelease bounds and parses a
 * signed renderer document or supplies a built-in default.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Norrimex.Updater {
    /// <summary>
    /// Mutable metadata carrier with public setters; Validate is the step that turns it into a
    /// ValidatedProfileLogin.
    /// </summary>
    public sealed class ProfileLoginRelease {
        public string Recipe { get; set; }
        public string PatchSha256 { get; set; }
        public string ExecutableSha256 { get; set; }
        public string GlueSha256 { get; set; }
        public string MinimumLauncherVersion { get; set; }

        /// <summary>
        /// Stops at the first failing rule, adds exactly one message to problems and returns null.
        /// The rules run in this order: field format, presence of the patch and executable in
        /// files, per-executable launcher floor and size, rejected preview executables, then the
        /// complete TbcRecipe rule. Only a profile that passes every rule yields a result.
        /// </summary>
        internal ValidatedProfileLogin Validate(IList<ValidatedFile> files, IList<string> problems) {
            Version minimum;
            if (string.IsNullOrEmpty(Recipe) || Recipe.Length > 60
                    || Recipe.Any(c => !char.IsLetterOrDigit(c) && c != '-')
                    || !Hashing.IsWellFormedSha256(PatchSha256)
                    || !Hashing.IsWellFormedSha256(ExecutableSha256)
                    || !Hashing.IsWellFormedSha256(GlueSha256)
                    || !Version.TryParse(MinimumLauncherVersion, out minimum) || minimum.Revision < 0 || minimum < new Version("1.1.6.0")) {
                problems.Add("profile login metadata is incomplete or invalid");
                return null;
            }
            // Each hash must appear on a file entry with policy "repair". The path match ignores
            // case, but the hash and policy comparisons are ordinal, so the hex case must match
            // the file list.
            bool patch = files.Any(f => f.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase) && f.Sha256 == PatchSha256 && f.Policy == "repair");
            bool executable = files.Any(f => f.Path.Equals("WoW.exe", StringComparison.OrdinalIgnoreCase) && f.Sha256 == ExecutableSha256 && f.Policy == "repair");
            if (!patch || !executable) {
                problems.Add("profile login metadata must identify the signed repair patch and executable");
                return null;
            }
            bool clientExtensions = ExecutableSha256 == "b13e1783d22ad79b88460570793af0275605151b47fdd6ab477206c9d1eea869";
            if (clientExtensions && (minimum < new Version("1.1.54.0") || !files.Any(f => f.Path.Equals("WoW.exe", StringComparison.OrdinalIgnoreCase) && f.Sha256 == ExecutableSha256 && f.Size == 4812800L))) {
                problems.Add("client extensions require the reviewed executable size and launcher 1.1.54.0");
                return null;
            }
            bool correctedClientExtensions = ExecutableSha256 == "a531ceea2b1cc152e8c5a8cd36105c5f889b3b2a04cb297a5c69ba63a48be45d";
            if (correctedClientExtensions && (minimum < new Version("1.1.59.0") || !files.Any(f => f.Path.Equals("WoW.exe", StringComparison.OrdinalIgnoreCase) && f.Sha256 == ExecutableSha256 && f.Size == 4812800L))) {
                problems.Add("corrected client extensions require the reviewed executable size and launcher 1.1.59.0");
                return null;
            }
            bool fourXCharacterSkins = ExecutableSha256 == "b2de19c21dcf5d5f1c28d301309890546dca523476b603fe13bcd917e82b7337";
            if (fourXCharacterSkins && (minimum < new Version("1.1.68.0") || !files.Any(f => f.Path.Equals("WoW.exe", StringComparison.OrdinalIgnoreCase) && f.Sha256 == ExecutableSha256 && f.Size == 4812800L))) {
                problems.Add("4x client extensions require the reviewed executable size and launcher 1.1.68.0");
                return null;
            }
            // Same pattern as the checks above, with floor 1.1.74.0. The size check looks the
            // entry up again by path and hash, so a wrong size fails even though the earlier
            // presence check passed.
            bool requiredOnly = ExecutableSha256 == "119aebf786471f3671e8c3ff87a7089ee2506d6b92b7b66291f23abbae41b4ba";
            if (requiredOnly && (minimum < new Version("1.1.74.0") || !files.Any(f => f.Path.Equals("WoW.exe", StringComparison.OrdinalIgnoreCase) && f.Sha256 == ExecutableSha256 && f.Size == 4812800L))) {
                problems.Add("required-only client extensions require the reviewed executable size and launcher 1.1.74.0");
                return null;
            }
            bool firstPetPreview = ExecutableSha256 == "132070dac680bdf230c27a9fd3bfb0469c262190abd9638b0014c7217fd9e112";
            // These two executable hashes are refused outright, whatever minimum version is
            // declared.
            if (firstPetPreview) { problems.Add("the pet combat local preview cannot be a required release default"); return null; }
            bool ownerNamesPreview = ExecutableSha256 == "65161d43aea298f73175bdf2488263e6a11cf14ed574ae96131cf18950fe499c";
            if (ownerNamesPreview) { problems.Add("the Pet owner names variant cannot be a required release default"); return null; }
            // Unlike the earlier executables, this hash requires a size of 4825088 and floor
            // 1.1.90.0.
            bool correctedPet = ExecutableSha256 == "24ce9cd701932a6b9bdcba80890d37bff43f9e5fccb1ce87603a8359007d7d71";
            if (correctedPet && (minimum < new Version("1.1.90.0") || !files.Any(f => f.Path.Equals("WoW.exe", StringComparison.OrdinalIgnoreCase) && f.Sha256 == ExecutableSha256 && f.Size == 4825088L))) {
                problems.Add("pet combat client extensions require the reviewed executable size and launcher 1.1.90.0");
                return null;
            }
            // A TbcRecipe profile must meet four conditions at once: the TBC launcher floor, one
            // fixed executable hash, the TBC glue hash, and a file entry named "WoW.exe" of size
            // 8274944. The path here is compared ordinally. Glue hashes of other recipes are not
            // checked in Validate; Reviewed checks them later.
            if (Recipe == ProfileLoginReview.TbcRecipe && (minimum < new Version(ProfileLoginReview.TbcMinimumLauncherVersion) || ExecutableSha256 != "98a4f27a6e27955573d2aa2de6e45f7caf80793ae5a0c809076f567bfa40fb8b" || GlueSha256 != ProfileLoginReview.TbcGlueSha256 || !files.Any(f => f.Path == "WoW.exe" && f.Size == 8274944L))) {
                problems.Add("TBC profiles require the complete reviewed TBC recipe");
                return null;
            }
            // The minimum is stored as the parsed Version, so later comparisons do not reparse the
            // string.
            return new ValidatedProfileLogin(Recipe, PatchSha256, ExecutableSha256, GlueSha256, minimum);
        }
    }

    /// <summary>
    /// Immutable result of Validate. Its constructor is internal, so code outside this assembly
    /// cannot build one directly.
    /// </summary>
    public sealed class ValidatedProfileLogin {
        internal ValidatedProfileLogin(string recipe, string patch, string executable, string glue, Version minimum) {
            Recipe = recipe; PatchSha256 = patch; ExecutableSha256 = executable; GlueSha256 = glue; MinimumLauncherVersion = minimum;
        }
        public string Recipe { get; private set; }
        public string PatchSha256 { get; private set; }
        public string ExecutableSha256 { get; private set; }
        public string GlueSha256 { get; private set; }
        public Version MinimumLauncherVersion { get; private set; }
    }

    /// <summary>
    /// Holds the constants for the three reviewed recipes: the first saved-login recipe, the
    /// optional v2 recipe and the TbcRecipe.
    /// </summary>
    public static class ProfileLoginReview {
        public const string Recipe = "norrimex-saved-login-v1";
        public const string MinimumLauncherVersion = "1.1.6.0";
        public const string GlueSha256 = "e59664e4cd64b13fd75ad6514af94dfe176e94f0f3ce0332b173b60a3d6b0da0";
        public const string ExecutableSha256 = "bb774ce183c4c92158e0e50fa2227d33ac85d93ab9c163b4163df85c285c2622";
        public const string OptionalRecipe = "norrimex-saved-login-v2";
        public const string OptionalMinimumLauncherVersion = "1.1.15.0";
        public const string OptionalGlueSha256 = "3d1538993e3e154c246d361a1cb48bd05a70d4ddd2bf6b972984c6eff9355b00";
        public const string TbcRecipe = "norrimex-tbc-saved-login-v1";
        public const string TbcMinimumLauncherVersion = "1.1.93.0";
        public const string TbcGlueSha256 = "a7bcc1ff9f82854bd445968613b0e996a238f038503affda3572cdef69a9f7b0";
        private static bool Reviewed(ValidatedProfileLogin profile) {
            bool tbc = profile.Recipe == TbcRecipe && profile.GlueSha256 == TbcGlueSha256 && profile.ExecutableSha256 == "98a4f27a6e27955573d2aa2de6e45f7caf80793ae5a0c809076f567bfa40fb8b" && profile.MinimumLauncherVersion >= new Version(TbcMinimumLauncherVersion);
            bool classic = profile.Recipe == Recipe && profile.GlueSha256 == GlueSha256;
            return tbc || classic || (profile.Recipe == OptionalRecipe && profile.GlueSha256 == OptionalGlueSha256 && profile.MinimumLauncherVersion >= new Version(OptionalMinimumLauncherVersion));
        }
        /// <summary>
        /// True only for a profile using OptionalRecipe that needs no launcher update. A null
        /// profile gives false.
        /// </summary>
        public static bool SupportsLoginMode(ValidatedProfileLogin profile, Version version) { return profile != null && !RequiresLauncherUpdate(profile, version) && profile.Recipe == OptionalRecipe; }
        public static bool RequiresLauncherUpdate(ValidatedProfileLogin profile, Version version) {
            return profile != null && (version == null || version < profile.MinimumLauncherVersion || !Reviewed(profile));
        }
        /// <summary>
        /// Checks run in order: missing metadata, launcher update, then the patch hash. reason is
        /// null only when the method returns true. The hash check compares the validated patch hash
        /// with the caller's current one through Hashing.ConstantTimeEquals.
        /// </summary>
        public static bool Allows(ValidatedProfileLogin profile, string actualPatchHash, Version version, out string reason) {
            if (profile == null) { reason = "This release has no reviewed profile-login metadata."; return false; }
            if (RequiresLauncherUpdate(profile, version)) { reason = "Update the launcher to use saved launch profiles with this release. Your game files do not need downloading again."; return false; }
            if (!Hashing.ConstantTimeEquals(profile.PatchSha256, actualPatchHash)) { reason = "The client's patch changed after verification. Check its required files again."; return false; }
            reason = null; return true;
        }
    }

    /// <summary>
    /// Produced by PublisherExecutableReview.Describe. Its setters are internal, so callers outside
    /// the assembly can only read it.
    /// </summary>
    public sealed class PublisherExecutableIdentity {
        public string Kind { get; internal set; }
        public string LocalSha256 { get; internal set; }
        public long LocalSize { get; internal set; }
        public string SignedSha256 { get; internal set; }
        public long SignedSize { get; internal set; }
        public string ReviewedBaseSha256 { get; internal set; }
        public string BaseLabel { get; internal set; }
        public string MinimumLauncherVersion { get; internal set; }
        public bool Canonical { get; internal set; }
        public string Message { get; internal set; }
        public string PublicationMessage { get; internal set; }
        public IReadOnlyList<HubExecutableTweakOption> Options { get; internal set; }
    }

    public static class PublisherExecutableReview {
        /// <summary>
        /// An empty signed hash becomes null, which means no signed release; signedSize must then
        /// be 0. Otherwise both the signed and local identities must be well formed with positive
        /// sizes. The stream position is restored in finally, even when a check throws.
        /// </summary>
        public static PublisherExecutableIdentity Inspect(Stream current, string localHash, long localSize, string signedHash, long signedSize) {
            if (string.IsNullOrEmpty(signedHash)) signedHash = null;
            if (!Hashing.IsWellFormedSha256(localHash) || localSize <= 0 || (signedHash == null ? signedSize != 0 : !Hashing.IsWellFormedSha256(signedHash) || signedSize <= 0))
                throw new InvalidDataException("Invalid executable comparison identity.");
            if (current == null || !current.CanRead || !current.CanSeek) throw new InvalidDataException("The executable comparison requires a readable, seekable file.");
            long restore = current.Position;
            try {
                // The length is checked both before and after hashing, so a file that grows or
                // shrinks during the comparison is reported as changed instead of being
                // misclassified.
                if (current.Length != localSize) throw Changed();
                current.Position = 0;
                string actual; using (SHA256 sha = SHA256.Create()) actual = Hashing.ToHex(sha.ComputeHash(current));
                if (actual != localHash || current.Length != localSize) throw Changed();
                byte[] bytes = null;
                // The whole file is read only when some recipe has exactly this length. Otherwise
                // bytes stays null, no recipe can match, and Describe can only return exact-signed
                // or unsupported. The checked cast throws OverflowException for lengths above
                // int.MaxValue.
                if (HubExecutableTweaks.PublisherRecipes.Any(item => item.Value.Length == localSize)) {
                    current.Position = 0;
                    bytes = new byte[checked((int)localSize)];
                    int read = 0;
                    // Read may return fewer bytes than asked, so it loops until the buffer is
                    // full. A zero return before then means the file was truncated.
                    while (read < bytes.Length) {
                        int count = current.Read(bytes, read, bytes.Length - read);
                        if (count == 0) throw Changed();
                        read += count;
                    }
                    // An extra byte after the buffer, or a rehash that differs from localHash,
                    // means the file changed between the two passes.
                    if (current.ReadByte() != -1 || Hashing.Sha256Bytes(bytes) != localHash) throw Changed();
                }
                return Describe(bytes, localHash, localSize, signedHash, signedSize, HubExecutableTweaks.PublisherRecipes, HubExecutableTweaks.Options);
            } finally { current.Position = restore; }
        }

        /// <summary>
        /// Kind starts as exact-signed when the local hash and size equal the signed ones, and as
        /// unsupported otherwise. Recipes are tried with the one keyed by the local hash first,
        /// then the one keyed by the signed hash, then the rest. OrderBy is stable, so ties keep
        /// their input order. The first recipe whose TryInspect succeeds decides the result, and
        /// the loop breaks.
        /// </summary>
        internal static PublisherExecutableIdentity Describe(byte[] bytes, string localHash, long localSize, string signedHash, long signedSize, IEnumerable<KeyValuePair<string, ExecutableTweakRecipe>> recipes, IReadOnlyList<HubExecutableTweakOption> catalog) {
            bool exact = localHash == signedHash && localSize == signedSize;
            PublisherExecutableIdentity result = new PublisherExecutableIdentity { Kind = exact ? "exact-signed" : "unsupported", LocalSha256 = localHash, LocalSize = localSize, SignedSha256 = signedHash, SignedSize = signedSize, Options = new ReadOnlyCollection<HubExecutableTweakOption>(new List<HubExecutableTweakOption>()) };
            foreach (KeyValuePair<string, ExecutableTweakRecipe> item in System.Linq.Enumerable.OrderBy(recipes, item => item.Key == localHash ? 0 : item.Key == signedHash ? 1 : 2)) {
                List<string> selected;
                string error;
                // A recipe is only inspected when the buffer, the declared local size and the
                // recipe length all agree. Any options reported as selected are mapped to catalog
                // entries by Id, and ids not in the catalog are dropped.
                if (bytes != null && bytes.Length == localSize && item.Value.Length == localSize && item.Value.TryInspect(bytes, out selected, out error)) {
                    result.ReviewedBaseSha256 = item.Key;
                    result.Options = new ReadOnlyCollection<HubExecutableTweakOption>(System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(catalog, option => selected.Contains(option.Id))));
                    // For example, a local file that differs from the signed one but is accepted
                    // by the recipe keyed by the signed hash, at the same size, becomes
                    // approved-variant. A match on any other recipe becomes reviewed-base, while
                    // an exact match stays exact-signed.
                    result.Kind = exact ? "exact-signed" : item.Key == signedHash && localSize == signedSize ? "approved-variant" : "reviewed-base";
                    // Canonical requires the local file to be the recipe's own base bytes, so its
                    // hash must equal the key, and that key must be one of the five listed hashes.
                    // A tweaked variant of a listed base is not canonical.
                    result.Canonical = localHash == item.Key && (item.Key == "b13e1783d22ad79b88460570793af0275605151b47fdd6ab477206c9d1eea869" || item.Key == "a531ceea2b1cc152e8c5a8cd36105c5f889b3b2a04cb297a5c69ba63a48be45d" || item.Key == "119aebf786471f3671e8c3ff87a7089ee2506d6b92b7b66291f23abbae41b4ba" || item.Key == "b2de19c21dcf5d5f1c28d301309890546dca523476b603fe13bcd917e82b7337" || item.Key == "24ce9cd701932a6b9bdcba80890d37bff43f9e5fccb1ce87603a8359007d7d71");
                    // Label and launcher floor are chosen by the matched key. These are the same
                    // hash-to-version pairs that ProfileLoginRelease.Validate enforces. An
                    // unlisted key gets the "Earlier reviewed" label and a null minimum.
                    result.BaseLabel = item.Key == "24ce9cd701932a6b9bdcba80890d37bff43f9e5fccb1ce87603a8359007d7d71" ? "Norrimex required client support with Pet owner names off" : item.Key == "119aebf786471f3671e8c3ff87a7089ee2506d6b92b7b66291f23abbae41b4ba" ? "Norrimex required client support with optional tweaks off" : item.Key == "b2de19c21dcf5d5f1c28d301309890546dca523476b603fe13bcd917e82b7337" ? "Norrimex client extensions with 4x character skins and corrected armour rendering" : item.Key == "a531ceea2b1cc152e8c5a8cd36105c5f889b3b2a04cb297a5c69ba63a48be45d" ? "Norrimex client extensions with corrected armour rendering" : item.Key == "b13e1783d22ad79b88460570793af0275605151b47fdd6ab477206c9d1eea869" ? "Earlier Norrimex client extensions" : "Earlier reviewed Vanilla executable";
                    result.MinimumLauncherVersion = item.Key == "24ce9cd701932a6b9bdcba80890d37bff43f9e5fccb1ce87603a8359007d7d71" ? "1.1.90.0" : item.Key == "119aebf786471f3671e8c3ff87a7089ee2506d6b92b7b66291f23abbae41b4ba" ? "1.1.74.0" : item.Key == "b2de19c21dcf5d5f1c28d301309890546dca523476b603fe13bcd917e82b7337" ? "1.1.68.0" : item.Key == "a531ceea2b1cc152e8c5a8cd36105c5f889b3b2a04cb297a5c69ba63a48be45d" ? "1.1.59.0" : item.Key == "b13e1783d22ad79b88460570793af0275605151b47fdd6ab477206c9d1eea869" ? "1.1.54.0" : null;
                    break;
                }
            }
            // The player-facing message depends only on Kind. The publication message depends
            // first on Canonical, then on whether any recipe matched at all.
            result.Message = result.Kind == "exact-signed" ? "Matches the signed release byte for byte."
                : result.Kind == "approved-variant" ? "Approved local tweaks of the signed release. Players can keep these supported settings."
                : result.Kind == "reviewed-base" ? "A different reviewed Vanilla build; its exact bytes differ from the signed release."
                : "Unsupported or modified executable; it does not match a complete reviewed recipe.";
            result.PublicationMessage = result.Canonical ? "Canonical publication input. Saved-login, patch and launcher compatibility checks still apply."
                : result.ReviewedBaseSha256 != null ? "Choose the canonical required Vanilla WoW.exe for publication. Optional client variants cannot be published as the default executable."
                : "Choose the canonical required Vanilla WoW.exe for publication. This executable needs a complete recipe review; matching patch sites alone is insufficient.";
            return result;
        }

        /// <summary>
        /// Thrown as IOException rather than InvalidDataException. This separates a file that
        /// changed during comparison from bad arguments.
        /// </summary>
        private static IOException Changed() { return new IOException("WoW.exe changed since comparison. Refresh the Publisher comparison."); }
    }

    public static class ReadOnlyFiles {
        /// <summary>
        /// Returns false for an empty path, a missing file or any exception, so attributes that
        /// cannot be read never block an update.
        /// </summary>
        public static bool IsReadOnly(string fullPath) {
            if (string.IsNullOrEmpty(fullPath)) { return false; }
            try {
                if (!File.Exists(fullPath)) { return false; }
                return (File.GetAttributes(fullPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Only Fetch and Remove actions can be blocked; null actions, null files and empty paths
        /// are skipped. A read-only file with policy "once" that already exists is not reported. An
        /// empty list means nothing is blocked, including when plan or installRoot is missing.
        /// </summary>
        public static IList<string> Blocking(string installRoot, UpdatePlan plan) {
            List<string> blocked = new List<string>();
            if (plan == null || string.IsNullOrEmpty(installRoot)) { return blocked; }
            foreach (PlannedAction action in plan.Actions) {
                if (action == null) { continue; }
                if (action.Kind != PlannedActionKind.Fetch && action.Kind != PlannedActionKind.Remove) { continue; }
                var file = action.File;
                if (file == null || string.IsNullOrEmpty(file.Path)) { continue; }
                string full = Path.Combine(installRoot, file.Path);
                if (!IsReadOnly(full)) { continue; }
                if (file.Policy == "once" && File.Exists(full)) { continue; }
                blocked.Add(file.Path);
            }
            return blocked;
        }

        /// <summary>
        /// Names at most three paths. For example, five blocked paths give "'a', 'b', 'c' and 2
        /// more are marked read only, so they cannot be replaced". It returns null for a null or
        /// empty list.
        /// </summary>
        public static string Describe(IList<string> blocked) {
            if (blocked == null || blocked.Count == 0) { return null; }
            const int MaxNamed = 3;
            List<string> names = new List<string>();
            for (int i = 0; i < blocked.Count && i < MaxNamed; i++) { names.Add("'" + blocked[i] + "'"); }
            string listing = string.Join(", ", names.ToArray());
            if (blocked.Count > MaxNamed) { listing += " and " + (blocked.Count - MaxNamed) + " more"; }
            return listing + (blocked.Count == 1 ? " is marked read only, so it cannot be replaced" : " are marked read only, so they cannot be replaced");
        }
    }

    public sealed class ReleaseOrigin {
        /// <summary>
        /// The host is lowercased with the invariant culture; the port is stored without range
        /// checks.
        /// </summary>
        public ReleaseOrigin(string host, int port) {
            if (string.IsNullOrEmpty(host)) { throw new ArgumentNullException("host"); }
            Host = host.ToLowerInvariant(); Port = port;
        }
        public string Host { get; private set; }
        public int Port { get; private set; }
        public static ReleaseOrigin Https(string host) { return new ReleaseOrigin(host, 443); }
        /// <summary>
        /// Accepts only HTTPS URLs with a DNS host name: no user info, no fragment and no IP
        /// literal. Path and query are not examined. Uri.Port reports 443 for an HTTPS URL without
        /// an explicit port, so that URL matches an origin built by Https.
        /// </summary>
        public bool Matches(Uri uri) {
            if (uri == null) { return false; }
            if (uri.Scheme != Uri.UriSchemeHttps) { return false; }
            if (!string.IsNullOrEmpty(uri.UserInfo)) { return false; }
            if (uri.HostNameType != UriHostNameType.Dns) { return false; }
            if (!string.IsNullOrEmpty(uri.Fragment)) { return false; }
            if (uri.Port != Port) { return false; }
            return string.Equals(uri.Host, Host, StringComparison.OrdinalIgnoreCase);
        }
        public override string ToString() { return Port == 443 ? "https://" + Host : "https://" + Host + ":" + Port; }

        /// <summary>
        /// Copies both sequences into read-only lists and treats null as empty. Later changes to
        /// the caller's collections do not affect the set.
        /// </summary>
        public sealed class Set {
            public Set(IEnumerable<ReleaseOrigin> payload, IEnumerable<ReleaseOrigin> changelog) {
                Payload = new ReadOnlyCollection<ReleaseOrigin>(new List<ReleaseOrigin>(payload ?? new ReleaseOrigin[0]));
                Changelog = new ReadOnlyCollection<ReleaseOrigin>(new List<ReleaseOrigin>(changelog ?? new ReleaseOrigin[0]));
            }
            public IList<ReleaseOrigin> Payload { get; private set; }
            public IList<ReleaseOrigin> Changelog { get; private set; }
            public bool AllowsPayload(string url) { return Allows(Payload, url); }
            public bool AllowsChangelog(string url) { return Allows(Changelog, url); }
            /// <summary>
            /// An empty list allows nothing, and a relative or unparseable URL is refused before
            /// any origin is tried.
            /// </summary>
            private static bool Allows(IList<ReleaseOrigin> origins, string url) {
                if (origins.Count == 0) { return false; }
                Uri uri;
                if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) { return false; }
                foreach (ReleaseOrigin origin in origins) { if (origin.Matches(uri)) { return true; } }
                return false;
            }
        }
    }

    /// <summary>
    /// Shape of the signed renderer document read by StrictJson. All range and format rules are
    /// applied in RendererRelease.TryReadSource, not here.
    /// </summary>
    public sealed class RendererDocument {
        public int Schema { get; set; }
        public string Kind { get; set; }
        public string Expansion { get; set; }
        public long Generation { get; set; }
        public string MinimumLauncherVersion { get; set; }
        public string Version { get; set; }
        public string ArchiveSha256 { get; set; }
        public long ArchiveSize { get; set; }
        public string DllSha256 { get; set; }
        public long DllSize { get; set; }
    }

    public sealed class RendererRelease {
        public const string Kind = "norrimex-dxvk-d3d9"; public const string MinimumVersion = "1.1.57.0";
        public const string ManifestUrl = "https://downloads.example/files/renderers/catalogue.json";
        public const string SignatureUrl = "https://downloads.example/files/renderers/catalogue.sig";
        public const int MaxBytes = 16 * 1024;
        /// <summary>
        /// raw and signature are null for BuiltIn and Fixture releases. When present, they are
        /// cloned on the way in and out, so callers cannot alter the stored bytes.
        /// </summary>
        private readonly RendererDocument document; private readonly byte[] raw, signature;
        private RendererRelease(RendererDocument value, byte[] raw, byte[] signature) { document = value; this.raw = raw; this.signature = signature; }
        public string Version { get { return document.Version; } } public long Generation { get { return document.Generation; } }
        public string ArchiveSha256 { get { return document.ArchiveSha256; } } public long ArchiveSize { get { return document.ArchiveSize; } }
        public string DllSha256 { get { return document.DllSha256; } } public long DllSize { get { return document.DllSize; } }
        /// <summary>
        /// Parses on every access and throws if the stored string is not a version. The built-in
        /// and fixture documents use MinimumVersion, and signed documents have passed ExactVersion.
        /// </summary>
        public Version MinimumLauncherVersion { get { return System.Version.Parse(document.MinimumLauncherVersion); } }
        /// <summary>
        /// The download location and the archive member path are both built from Version. For
        /// example, version 2.7.1 gives the member "dxvk-2.7.1/x32/d3d9.dll".
        /// </summary>
        public string ArchiveUrl { get { return "https://github.com/doitsujin/dxvk/releases/download/v" + Version + "/dxvk-" + Version + ".tar.gz"; } }
        public string Member { get { return "dxvk-" + Version + "/x32/d3d9.dll"; } }
        /// <summary>
        /// Null when there are no signed bytes, which is the case for BuiltIn and Fixture.
        /// </summary>
        public string DocumentSha256 { get { return raw == null ? null : Hashing.Sha256Bytes(raw); } }
        public byte[] Raw { get { return raw == null ? null : (byte[])raw.Clone(); } }
        public byte[] Signature { get { return signature == null ? null : (byte[])signature.Clone(); } }
        /// <summary>
        /// Unsigned default release. Its Generation is 0, a value TryReadSource never accepts for a
        /// signed document.
        /// </summary>
        public static RendererRelease BuiltIn() { return new RendererRelease(new RendererDocument { Schema = 1, Kind = Kind, Expansion = "vanilla", Generation = 0, MinimumLauncherVersion = MinimumVersion, Version = "2.7.1", ArchiveSize = 10310666, ArchiveSha256 = "d85ce7c79f57ecd765aaa1b9e7007cb875e6fde9f6d331df799bce73d513ce87", DllSize = 4493326, DllSha256 = "00ecd422b3b12e9d3b309785f3f19431405389d80eb4a37018ebc63e2d87d900" }, null, null); }
        /// <summary>
        /// Steps run in order: size limits (raw up to MaxBytes, signature up to 1024 bytes), the
        /// signature check through ManifestVerifier.Verify, then TryReadSource. Each failing step
        /// leaves release null and sets reason. Both arrays are cloned only after every step
        /// passes.
        /// </summary>
        public static bool TryVerify(byte[] raw, byte[] signature, string key, out RendererRelease release, out string reason) {
            release = null; reason = null; if (raw == null || raw.Length > MaxBytes || signature == null || signature.Length > 1024) { reason = "The renderer release exceeds its limit."; return false; }
            if (!ManifestVerifier.Verify(raw, signature, key, out reason)) return false;
            RendererDocument document; if (!TryReadSource(raw, out document, out reason)) return false;
            release = new RendererRelease(document, (byte[])raw.Clone(), (byte[])signature.Clone()); return true;
        }
        public static bool TryReadSource(byte[] raw, out RendererDocument document, out string reason) {
            // A null or oversized input fails without a reason; a parse failure keeps StrictJson's
            // reason.
            document = null; reason = null; Version minimum; if (raw == null || raw.Length > MaxBytes || !StrictJson.TryParse(raw, 4, out document, out reason)) return false;
            if (document.Schema != 1 || document.Kind != Kind || document.Expansion != "vanilla" || document.Generation < 1 || !HubPackageRelease.ExactVersion(document.MinimumLauncherVersion, out minimum) || minimum < System.Version.Parse(MinimumVersion) || document.Version == null || !Regex.IsMatch(document.Version, @"^[1-9][0-9]?\.[0-9]{1,3}(?:\.[0-9]{1,3})?$", RegexOptions.CultureInvariant) || !Hashing.IsWellFormedSha256(document.ArchiveSha256) || !Hashing.IsWellFormedSha256(document.DllSha256) || document.ArchiveSize < 1024 || document.ArchiveSize > 64 * 1024 * 1024 || document.DllSize < 512 || document.DllSize > 32 * 1024 * 1024) {
                document = null; reason = "Unsupported or invalid signed renderer release."; return false;
            }
            return true;
        }
        /// <summary>
        /// Builds an unsigned release whose hashes and sizes are computed from the given bytes, so
        /// checks against those same bytes match.
        /// </summary>
        internal static RendererRelease Fixture(string version, byte[] archive, byte[] dll) { return new RendererRelease(new RendererDocument { Schema = 1, Kind = Kind, Expansion = "vanilla", Generation = 0, MinimumLauncherVersion = MinimumVersion, Version = version, ArchiveSize = archive.Length, ArchiveSha256 = Hashing.Sha256Bytes(archive), DllSize = dll.Length, DllSha256 = Hashing.Sha256Bytes(dll) }, null, null); }
    }

    /// <summary>
    /// Persisted record of a renderer release; the manifest and signature are held as strings.
    /// </summary>
    public sealed class RendererTrustRecord {
        public int Schema { get; set; } public long Generation { get; set; } public string Sha256 { get; set; }
        public string Manifest { get; set; } public string Signature { get; set; }
    }

}
