/*
 * Verifies a signed addon catalogue, turns its entries into checked CatalogueEntry records, and
 * keeps the latest accepted copy in a local cache. SignedAddonCatalogueClient downloads the
 * manifest and its signature. TryVerify checks sizes, the signature, strict JSON and the document
 * fields, then ReadEntries checks each addon and its dependency chain. SignedAddonCatalogueStore
 * reads the cache when built and on each Refresh, fetches under a named mutex shared by processes
 * in the session, refuses a release whose generation goes backwards or whose hash changes at the
 * same generation, and writes a new release before adopting it. Entries hands out the accepted
 * list, an empty list when damaged, refused or too new for the launcher, or the built-in vanilla
 * list when nothing was accepted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>
    /// A release exists only through TryVerify. It keeps private copies of the raw bytes and the
    /// signature, and its getters return fresh copies, so a caller cannot change the bytes that the
    /// store later writes back to the cache.
    /// </summary>
    public sealed class SignedAddonCatalogueRelease
    {
        public const string Kind = "norrimex-addons";
        /// <summary>
        /// 256 KiB is 262144 bytes, and the same limit applies to the signed document and to an
        /// unsigned source.
        /// </summary>
        public const int MaxBytes = 256 * 1024;
        public const string ManifestUrl = "https://updates.example/files/addons/catalogue.json";
        public const string SignatureUrl = "https://updates.example/files/addons/catalogue.sig";
        /// <summary>
        /// The lowest minimum launcher version a document may declare; a document asking for less
        /// is refused in TryVerify.
        /// </summary>
        public const string InitialLauncherVersion = "1.1.56.0";
        private readonly byte[] raw;
        private readonly byte[] signature;
        private readonly SignedAddonDocument document;
        private readonly IList<CatalogueEntry> entries;

        /// <summary>
        /// DocumentSha256 is hashed from the raw signed bytes, and the store uses it to tell two
        /// documents with the same generation apart.
        /// </summary>
        private SignedAddonCatalogueRelease(SignedAddonDocument document, IList<CatalogueEntry> entries, byte[] raw, byte[] signature)
        {
            this.document = document;
            this.entries = entries;
            this.raw = (byte[])raw.Clone();
            this.signature = (byte[])signature.Clone();
            DocumentSha256 = Hashing.Sha256Bytes(raw);
        }

        public long Generation { get { return document.Generation; } }
        /// <summary>
        /// Parsed again on each read, from the string that TryVerify accepted through
        /// HubPackageRelease.ExactVersion.
        /// </summary>
        public Version MinimumLauncherVersion { get { return Version.Parse(document.MinimumLauncherVersion); } }
        public string DocumentSha256 { get; private set; }
        public byte[] Raw { get { return (byte[])raw.Clone(); } }
        public byte[] Signature { get { return (byte[])signature.Clone(); } }
        /// <summary>
        /// A fresh read-only clone on each call, so editing a returned entry leaves the release
        /// unchanged.
        /// </summary>
        public IList<CatalogueEntry> Entries { get { return Clone(entries); } }

        /// <summary>
        /// Checks run from cheapest to richest: size limits first (at most 262144 document bytes
        /// and 1024 signature bytes), then the signature over the exact raw bytes, then a strict
        /// parse to depth 7, then the fields, then the entries. On any failure release stays null
        /// and reason says why.
        /// </summary>
        public static bool TryVerify(byte[] raw, byte[] signature, string key, out SignedAddonCatalogueRelease release, out string reason)
        {
            release = null;
            reason = null;
            if (raw == null || raw.Length > MaxBytes || signature == null || signature.Length > 1024)
            {
                reason = "The signed addon catalogue exceeds its limit.";
                return false;
            }
            // The signature is checked before parsing, so unsigned content never reaches the JSON
            // parser.
            if (!ManifestVerifier.Verify(raw, signature, key, out reason))
            {
                return false;
            }
            SignedAddonDocument document;
            if (!StrictJson.TryParse(raw, 7, out document, out reason))
            {
                return false;
            }
            Version minimum;
            // The document must declare schema 1, this kind, expansion "vanilla" and generation 1
            // or more. It needs an exact minimum launcher version no lower than 1.1.56.0. Notes
            // are optional, up to 1000 characters, and may contain CR and LF but no other control
            // character.
            if (document.Schema != 1 || document.Kind != Kind || document.Expansion != "vanilla" ||
                document.Generation < 1 || !HubPackageRelease.ExactVersion(document.MinimumLauncherVersion, out minimum) ||
                minimum < Version.Parse(InitialLauncherVersion) ||
                !Text(document.Notes, 1000, false, true))
            {
                reason = "Unsupported signed addon catalogue.";
                return false;
            }
            IList<CatalogueEntry> entries;
            if (!ReadEntries(document.Addons, out entries, out reason))
            {
                return false;
            }
            release = new SignedAddonCatalogueRelease(document, entries, raw, signature);
            return true;
        }

        /// <summary>
        /// Reads an unsigned addon source with the same entry rules; only the size limit and schema
        /// 1 are checked around them.
        /// </summary>
        public static bool TryReadSource(byte[] raw, out IList<CatalogueEntry> entries, out string reason)
        {
            entries = null;
            reason = null;
            if (raw == null || raw.Length > MaxBytes)
            {
                reason = "The addon source exceeds its limit.";
                return false;
            }
            SignedAddonSource source;
            if (!StrictJson.TryParse(raw, 7, out source, out reason))
            {
                return false;
            }
            if (source.Schema != 1)
            {
                reason = "Unsupported addon source schema.";
                return false;
            }
            return ReadEntries(source.Addons, out entries, out reason);
        }

        /// <summary>
        /// Fails the whole list on the first bad entry. A null list or more than 200 entries is
        /// refused. Dependencies are then checked for existence, and after that for loops.
        /// </summary>
        private static bool ReadEntries(List<SignedAddonEntry> input, out IList<CatalogueEntry> entries, out string reason)
        {
            entries = null;
            reason = null;
            if (input == null || input.Count > 200)
            {
                reason = "Missing or excessive addon entries.";
                return false;
            }
            // Case-insensitive, so "Foo" and "foo" count as one folder and the second is a
            // duplicate.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<CatalogueEntry>();
            foreach (var item in input)
            {
                // Each entry needs a plain, unique folder that is neither required folder. Name,
                // author and version are required and non-blank, up to 64, 64 and 32 characters;
                // the summary is optional, up to 200. It also needs a well-formed hash, a size
                // from 1 to 134217728 bytes, a pinned URL, a valid subdirectory and
                // RuntimeFilesOnly set. A RequiredAddon must be plain, not the entry itself and
                // not "CCP", though "NorrimexControlPanel" is allowed.
                if (item == null || !AddonCatalogue.IsPlainFolderName(item.Folder) || IsRequired(item.Folder) ||
                    !names.Add(item.Folder) || !Text(item.Name, 64, true) || !Text(item.Author, 64, true) ||
                    !Text(item.Summary, 200, false) || !Text(item.Version, 32, true) ||
                    !Hashing.IsWellFormedSha256(item.Sha256) ||
                    item.Size <= 0 || item.Size > 128L * 1024 * 1024 ||
                    !IsPinnedUrl(item.Url) || !Subdirectory(item.ArchiveSubdirectory) ||
                    !item.RuntimeFilesOnly ||
                    (item.RequiredAddon != null && (!AddonCatalogue.IsPlainFolderName(item.RequiredAddon) ||
                    string.Equals(item.RequiredAddon, item.Folder, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(item.RequiredAddon, "CCP", StringComparison.OrdinalIgnoreCase))))
                {
                    reason = "An addon entry is invalid, duplicate, unpinned, or names required files.";
                    return false;
                }
                // The hash is stored in lower case, so later comparisons do not depend on the case
                // the document used.
                result.Add(new CatalogueEntry
                {
                    Folder = item.Folder,
                    Name = item.Name,
                    Author = item.Author,
                    Summary = item.Summary,
                    Version = item.Version,
                    Url = item.Url,
                    Sha256 = item.Sha256.ToLowerInvariant(),
                    Size = item.Size,
                    ArchiveSubdirectory = item.ArchiveSubdirectory,
                    RuntimeFilesOnly = true,
                    RequiredAddon = item.RequiredAddon
                });
            }
            // Runs after every entry is collected, so a dependency may appear earlier or later in
            // the list. It must name another listed folder or a required folder.
            if (result.Any(entry => entry.RequiredAddon != null && !IsRequired(entry.RequiredAddon) && !names.Contains(entry.RequiredAddon)))
            {
                reason = "An addon dependency is not in this catalogue.";
                return false;
            }
            // Follows each entry's chain until it ends or reaches a required folder. With A
            // needing B and B needing A: start at A (seen {A}), move to B (seen {A,B}), move to A,
            // and Add fails, so the list is refused. First cannot miss here, because the check
            // above proved that every dependency is listed.
            foreach (var entry in result)
            {
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var current = entry;
                while (current != null && current.RequiredAddon != null && !IsRequired(current.RequiredAddon))
                {
                    if (!seen.Add(current.Folder))
                    {
                        reason = "Addon dependencies contain a loop.";
                        return false;
                    }
                    current = result.First(next => next.Folder.Equals(current.RequiredAddon, StringComparison.OrdinalIgnoreCase));
                }
            }
            entries = new ReadOnlyCollection<CatalogueEntry>(result);
            return true;
        }

        /// <summary>
        /// A null value passes only when it is not required. Otherwise the value must fit the
        /// maximum, must not be blank when required, and must contain no control character except
        /// CR or LF in multiline text. For example, "  " fails as a required value, and "a\tb"
        /// fails anywhere.
        /// </summary>
        private static bool Text(string value, int maximum, bool required, bool multiline = false)
        {
            return value == null ? !required : value.Length <= maximum && !(required && value.Trim().Length == 0) &&
                !value.Any(c => char.IsControl(c) && !(multiline && (c == '\r' || c == '\n')));
        }
        /// <summary>
        /// Matches the two folders treated as required files, ignoring case; a catalogue entry may
        /// not claim either one.
        /// </summary>
        private static bool IsRequired(string folder) { return string.Equals(folder, "NorrimexControlPanel", StringComparison.OrdinalIgnoreCase) || string.Equals(folder, "CCP", StringComparison.OrdinalIgnoreCase); }
        /// <summary>
        /// An empty string means the archive root. Otherwise the value has at most 160 characters,
        /// ends in "/", and has plain names between its slashes. "addons/Foo/" passes. "a//" leaves
        /// an empty segment and fails. "/" leaves one empty segment and fails.
        /// </summary>
        private static bool Subdirectory(string value)
        {
            return value != null && (value == "" ||
                (value.Length <= 160 && value.EndsWith("/", StringComparison.Ordinal) &&
                 value.Substring(0, value.Length - 1).Split('/').All(AddonCatalogue.IsPlainFolderName)));
        }
        /// <summary>
        /// Allows only HTTPS to codeload.github.com on port 443 with no user info, query or
        /// fragment. The string must equal the rebuilt form exactly, so a spelling like an explicit
        /// ":443" fails. The path must be owner/repo/zip/ followed by 40 lower-case hex digits:
        /// ".../zip/" plus 40 such digits passes, ".../zip/main" fails.
        /// </summary>
        public static bool IsPinnedUrl(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && uri.Scheme == "https" &&
                uri.Host == "codeload.github.com" && uri.Port == 443 && uri.UserInfo == "" &&
                uri.Query == "" && uri.Fragment == "" && value == "https://codeload.github.com" + uri.AbsolutePath &&
                Regex.IsMatch(uri.AbsolutePath,
                    "^/[A-Za-z0-9][A-Za-z0-9_.-]*/[A-Za-z0-9][A-Za-z0-9_.-]*/zip/[a-f0-9]{40}$",
                    RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Copies each entry field by field into a new read-only list; used for release entries and
        /// for the vanilla fallback.
        /// </summary>
        internal static IList<CatalogueEntry> Clone(IEnumerable<CatalogueEntry> entries)
        {
            return new ReadOnlyCollection<CatalogueEntry>(entries.Select(entry => new CatalogueEntry
            {
                Folder = entry.Folder, Name = entry.Name, Author = entry.Author, Summary = entry.Summary,
                Version = entry.Version, Url = entry.Url, Sha256 = entry.Sha256, Size = entry.Size,
                ArchiveSubdirectory = entry.ArchiveSubdirectory, RuntimeFilesOnly = entry.RuntimeFilesOnly,
                RequiredAddon = entry.RequiredAddon
            }).ToList());
        }
    }
    /// <summary>
    /// Carries one fetch outcome: a release when Available, and otherwise a problem message, or
    /// none when Absent.
    /// </summary>
    public sealed class AddonCatalogueFetch
    {
        public AddonCatalogueFetch(AddonCatalogueFetchState state, SignedAddonCatalogueRelease release = null, string problem = null)
        { State = state; Release = release; Problem = problem; }
        public AddonCatalogueFetchState State { get; private set; }
        public SignedAddonCatalogueRelease Release { get; private set; }
        public string Problem { get; private set; }
    }
    public sealed class SignedAddonCatalogueClient : IAddonCatalogueSource
    {
        private readonly string key;
        public SignedAddonCatalogueClient(string key) { this.key = key; }

        /// <summary>
        /// If both files answer 404, the catalogue is Absent; if only one does, it is Refused. The
        /// signature text is read as ASCII and decoded before TryVerify. Cancellation is rethrown
        /// to the caller; any other exception becomes Unavailable.
        /// </summary>
        public AddonCatalogueFetch Fetch(CancellationToken cancel)
        {
            try
            {
                var raw = Get(SignedAddonCatalogueRelease.ManifestUrl, SignedAddonCatalogueRelease.MaxBytes, cancel);
                // The signature text may be up to 4096 bytes; the decoded signature must fit 1024
                // bytes in TryVerify.
                var signature = Get(SignedAddonCatalogueRelease.SignatureUrl, 4096, cancel);
                if (raw == null && signature == null)
                {
                    return new AddonCatalogueFetch(AddonCatalogueFetchState.Absent);
                }
                if (raw == null || signature == null)
                {
                    return new AddonCatalogueFetch(AddonCatalogueFetchState.Refused, null, "The signed addon catalogue is incomplete.");
                }
                string reason;
                var sig = ManifestVerifier.DecodeSignature(System.Text.Encoding.ASCII.GetString(signature), out reason);
                SignedAddonCatalogueRelease release;
                return SignedAddonCatalogueRelease.TryVerify(raw, sig, key, out release, out reason)
                    ? new AddonCatalogueFetch(AddonCatalogueFetchState.Available, release)
                    : new AddonCatalogueFetch(AddonCatalogueFetchState.Refused, null, "Addon catalogue refused: " + reason);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return new AddonCatalogueFetch(AddonCatalogueFetchState.Unavailable, null, "The addon catalogue is unavailable. Verified cached packages remain available."); }
        }

        /// <summary>
        /// Maps 404 to null so Fetch can tell a missing file from a failing download; other errors
        /// reach Fetch's catch.
        /// </summary>
        static byte[] Get(string url, int limit, CancellationToken cancel)
        {
            try { return HttpGet.Bytes(url, limit, null, cancel, false); }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) { return null; }
        }
    }
    /// <summary>
    /// Stores the manifest and the signature as Base64 with their generation and hash; ReadCache
    /// checks all of them again against a fresh verification.
    /// </summary>
    public sealed class AddonCatalogueCacheRecord
    {
        public int Schema { get; set; } public long Generation { get; set; } public string Sha256 { get; set; }
        public string Manifest { get; set; } public string Signature { get; set; }
    }
    /// <summary>
    /// The gate lock serialises calls inside one process, and the named mutex in Refresh does the
    /// same across processes. Both guard accepted, damaged, refused, nextCheck and Problem.
    /// </summary>
    public sealed class SignedAddonCatalogueStore
    {
        private readonly object gate = new object();
        private readonly string directory, path, key;
        private readonly Version launcherVersion;
        private readonly IAddonCatalogueSource source;
        private SignedAddonCatalogueRelease accepted;
        /// <summary>
        /// Nothing in this class clears damaged once it is set, so a damaged store stays damaged.
        /// </summary>
        private bool damaged, refused; private DateTime nextCheck;
        public string Problem { get; private set; }

        /// <summary>
        /// Refuses a missing, relative or UNC directory such as "\\server\share", then loads any
        /// cached release at once.
        /// </summary>
        public SignedAddonCatalogueStore(string directory, string key, Version launcherVersion, IAddonCatalogueSource source = null)
        {
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory) || directory.StartsWith("\\\\", StringComparison.Ordinal))
            {
                throw new ArgumentException("A local addon catalogue cache is required.");
            }
            this.directory = Path.GetFullPath(directory);
            path = Path.Combine(this.directory, "accepted.json");
            this.key = key;
            this.launcherVersion = launcherVersion ?? throw new ArgumentNullException(nameof(launcherVersion));
            this.source = source ?? new SignedAddonCatalogueClient(key);
            lock (gate) { ReadCache(); }
        }

        /// <summary>
        /// Throws IOException when FileSystemGuard rejects the walk from the drive root to the
        /// file; ReadCache turns that into damaged.
        /// </summary>
        void Clean(string file)
        {
            string reason;
            if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(directory), file, out reason))
            {
                throw new IOException("The addon catalogue cache is linked or inaccessible.");
            }
        }
        /// <summary>
        /// A missing file leaves the state unchanged. A file over 512 KiB or a bad record marks the
        /// store damaged, as does failed re-verification, a generation or hash that differs from
        /// the record, or a step back from the release already accepted. Every exception, including
        /// bad Base64, is caught here. The 350000-character manifest cap fits Base64 of the
        /// 262144-byte maximum, which is 349528 characters.
        /// </summary>
        void ReadCache()
        {
            try
            {
                Clean(path);
                if (!File.Exists(path))
                {
                    return;
                }
                if (new FileInfo(path).Length > 512 * 1024)
                {
                    throw new InvalidDataException("The addon catalogue cache exceeds its limit.");
                }
                AddonCatalogueCacheRecord record;
                string reason;
                if (!StrictJson.TryParse(File.ReadAllBytes(path), 4, out record, out reason) || record.Schema != 1 ||
                    record.Generation < 1 || record.Manifest == null || record.Manifest.Length > 350000 ||
                    record.Signature == null || record.Signature.Length > 1400)
                {
                    throw new InvalidDataException("The addon catalogue cache is invalid.");
                }
                SignedAddonCatalogueRelease release;
                if (!SignedAddonCatalogueRelease.TryVerify(Convert.FromBase64String(record.Manifest), Convert.FromBase64String(record.Signature), key, out release, out reason) ||
                    release.Generation != record.Generation || !Hashing.ConstantTimeEquals(release.DocumentSha256, record.Sha256))
                {
                    throw new InvalidDataException("The addon catalogue cache does not match its signed identity.");
                }
                // Catches a cache file replaced between reads by an older document, or by a
                // different one at the same generation.
                if (accepted != null && (release.Generation < accepted.Generation ||
                    (release.Generation == accepted.Generation && release.DocumentSha256 != accepted.DocumentSha256)))
                {
                    throw new InvalidDataException("The addon catalogue cache moved backwards or changed identity.");
                }
                accepted = release;
            }
            catch (Exception)
            {
                damaged = true;
                Problem = "The signed addon catalogue cache could not be verified. Your installed addons were kept.";
            }
        }
        /// <summary>
        /// Calls are throttled to one every five minutes unless forced. The cache is reread under
        /// the mutex, so a release written by another process is seen before fetching. An exception
        /// after the mutex is taken leaves nextCheck unchanged, so the next call tries again.
        /// </summary>
        public void Refresh(CancellationToken cancel, bool force = false)
        {
            lock (gate)
            {
                cancel.ThrowIfCancellationRequested();
                // nextCheck starts at DateTime's default value, so the first call always proceeds.
                if (!force && DateTime.UtcNow < nextCheck)
                {
                    return;
                }

                // Hashing the lower-cased full directory gives every store on one cache folder the
                // same mutex, whatever the letter case of the path.
                var mutexName = @"Local\NorrimexAddonCatalogue-" + Hashing.Sha256Bytes(System.Text.Encoding.UTF8.GetBytes(directory.ToLowerInvariant()));
                using (var mutex = new Mutex(false, mutexName))
                {
                    bool owned = false;
                    try
                    {
                        // WaitAny returns 0 when the mutex is taken and 1 when cancellation fires.
                        // An abandoned mutex is still acquired, so it counts as owned.
                        try { owned = WaitHandle.WaitAny(new[] { mutex, cancel.WaitHandle }) == 0; }
                        catch (AbandonedMutexException) { owned = true; }
                        cancel.ThrowIfCancellationRequested();

                        ReadCache();
                        if (damaged)
                        {
                            return;
                        }
                        var result = source.Fetch(cancel);
                        // Each fetch resets refused and Problem; an Absent fetch leaves both
                        // clear.
                        refused = result.State == AddonCatalogueFetchState.Refused;
                        Problem = result.Problem;
                        if (result.State == AddonCatalogueFetchState.Available)
                        {
                            var release = result.Release;
                            // A lower generation, or the same generation with another hash, is
                            // refused and the accepted release is kept. The same generation with
                            // the same hash falls through with no write.
                            if (release == null || (accepted != null && (release.Generation < accepted.Generation ||
                                (release.Generation == accepted.Generation && release.DocumentSha256 != accepted.DocumentSha256))))
                            {
                                refused = true;
                                Problem = "An older or conflicting addon catalogue was refused. The latest verified catalogue was kept.";
                            }
                            else if (accepted == null || accepted.DocumentSha256 != release.DocumentSha256)
                            {
                                // The path is checked before the directory is created and again
                                // once it exists.
                                Clean(path);
                                Directory.CreateDirectory(directory);
                                Clean(path);
                                var record = new AddonCatalogueCacheRecord
                                {
                                    Schema = 1,
                                    Generation = release.Generation,
                                    Sha256 = release.DocumentSha256,
                                    Manifest = Convert.ToBase64String(release.Raw),
                                    Signature = Convert.ToBase64String(release.Signature)
                                };
                                // The file is written before accepted changes, so if the write
                                // throws, memory still holds the previous release.
                                AtomicFile.Write(path, System.Text.Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(record)));
                                accepted = release;
                            }
                        }
                        // Set only after a pass that reaches this point; the damaged return above
                        // skips it.
                        nextCheck = DateTime.UtcNow.AddMinutes(5);
                    }
                    finally
                    {
                        // ReleaseMutex is called only when this thread obtained the mutex.
                        if (owned)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Returns an empty list when damaged, when refused with nothing accepted, or when the
        /// accepted release needs a newer launcher, which also sets Problem. Otherwise it returns a
        /// clone of the accepted entries, or of the built-in vanilla entries when nothing was
        /// accepted.
        /// </summary>
        public IList<CatalogueEntry> Entries()
        {
            lock (gate)
            {
                if (damaged)
                {
                    return new List<CatalogueEntry>().AsReadOnly();
                }
                if (accepted != null)
                {
                    if (launcherVersion < accepted.MinimumLauncherVersion)
                    {
                        Problem = "Update the launcher to use this newer signed addon catalogue.";
                        return new List<CatalogueEntry>().AsReadOnly();
                    }
                    return accepted.Entries;
                }
                return refused ? new List<CatalogueEntry>().AsReadOnly() : SignedAddonCatalogueRelease.Clone(VanillaAddonCatalogue.Entries());
            }
        }
        /// <summary>
        /// Zero means no release has been accepted, since accepted generations start at 1.
        /// </summary>
        public long Generation { get { lock (gate) { return accepted == null ? 0 : accepted.Generation; } } }
    }
}
