/*
 * Handles the launcher's own update channel: fetching a signed release description, validating it,
 * and installing its files into a local cache. HubPackageClient downloads the manifest and
 * signature from permitted origins and passes them to HubPackageRelease.TryVerify. TryVerify
 * checks the signature before parsing, then enforces the schema, version, size, hash and
 * file-inventory rules. HubPortable.Install copies the package stream to a temporary archive and
 * extracts it. It then either moves the result into a new generation folder, or replaces only the
 * mismatched files in an existing one and restores backups if anything fails. HubPatchFilename
 * separately renames a game patch file to its exact spelling while the client update lock is held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Version = System.Version;

namespace Norrimex.Updater
{
    /// <summary>
    /// Result of a fetch: a verified release with a null problem, or a null release with a message
    /// meant for the user.
    /// </summary>
    public sealed class HubPackageFetch
    {
        public HubPackageFetch(HubPackageRelease release, string problem)
        {
            Release = release;
            Problem = problem;
        }
        public HubPackageRelease Release { get; private set; }
        public string Problem { get; private set; }
    }

    /// <summary>Checks the separate launcher release channel against its allowed
    /// origins and signing key.</summary>
    public sealed class HubPackageClient : IHubPackageSource
    {
        /// <summary>
        /// Default channel addresses. The constructor accepts others, and Fetch still checks them
        /// against the allowed origins.
        /// </summary>
        public const string ManifestUrl = "https://launcher-updates.example/files/launcher/channel.json";
        public const string SignatureUrl = "https://launcher-updates.example/files/launcher/channel.sig";
        private readonly ReleaseOrigin.Set origins;
        private readonly string key, manifestUrl, signatureUrl;

        public HubPackageClient(ReleaseOrigin.Set origins, string key, string manifestUrl = ManifestUrl, string signatureUrl = SignatureUrl)
        {
            this.origins = origins; this.key = key;
            this.manifestUrl = manifestUrl; this.signatureUrl = signatureUrl;
        }

        public HubPackageFetch Fetch(CancellationToken cancel)
        {
            try
            {
                string reason;
                // Both addresses are checked before either request is made, so a refused address
                // returns before any download starts.
                if (!HttpFileFetcher.IsAllowedHop(manifestUrl, origins, out reason) ||
                    !HttpFileFetcher.IsAllowedHop(signatureUrl, origins, out reason))
                    return new HubPackageFetch(null, "The launcher update address was refused.");
                // The manifest download is capped at the document size limit. The signature below
                // uses the manifest client's signature cap and is read as ASCII text before
                // decoding.
                byte[] raw = HttpGet.Bytes(manifestUrl, HubPackageRelease.MaxDocumentBytes, null, cancel, false);
                byte[] signature = ManifestVerifier.DecodeSignature
                    (System.Text.Encoding.ASCII.GetString(HttpGet.Bytes(signatureUrl, ManifestClient.MaxSignatureBytes, null, cancel, false)), out reason);
                HubPackageRelease release;
                // The decode reason is replaced by TryVerify's reason, which is the one reported
                // on refusal.
                return HubPackageRelease.TryVerify(raw, signature, key, origins, out release, out reason)
                    ? new HubPackageFetch(release, null)
                    : new HubPackageFetch(null, "Launcher release refused: " + reason);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // Any other failure, including network errors, becomes a non-fatal message.
                // Cancellation is rethrown to the caller.
                return new HubPackageFetch(null, "Launcher updates are unavailable right now. Your current launcher still works.");
            }
        }
    }

    /// <summary>Schema for the document at <c>launcher/channel.json</c>.</summary>
    public sealed class HubPackageDocument
    {
        [JsonProperty] public int Schema { get; set; }
        [JsonProperty] public string Kind { get; set; }
        [JsonProperty] public string Architecture { get; set; }
        /// <summary>
        /// Must be at least 1. Together with the document hash it names the runtime folder.
        /// </summary>
        [JsonProperty] public long Generation { get; set; }
        [JsonProperty] public string Version { get; set; }
        /// <summary>
        /// Must be an exact four-part version no lower than the base entry version and no higher
        /// than Version.
        /// </summary>
        [JsonProperty] public string MinimumEntryVersion { get; set; }
        [JsonProperty] public string Notes { get; set; }
        [JsonProperty] public string Url { get; set; }
        [JsonProperty] public long Size { get; set; }
        [JsonProperty] public string Sha256 { get; set; }
        /// <summary>
        /// Inventory of files the package contains. It is checked against RequiredFiles and the
        /// path rules.
        /// </summary>
        [JsonProperty] public List<HubPackageFile> Files { get; set; }
    }

    /// <summary>One expected file inside the offline package.</summary>
    public sealed class HubPackageFile
    {
        /// <summary>
        /// Relative path using forward slashes. IsPackagePath decides which forms are accepted.
        /// </summary>
        [JsonProperty] public string Path { get; set; }
        [JsonProperty] public long Size { get; set; }
        [JsonProperty] public string Sha256 { get; set; }
    }

    /// <summary>A parsed, signature-verified launcher release.</summary>
    public sealed class HubPackageRelease
    {
        public const string Kind = "norrimex-hub";
        /// <summary>
        /// Cap on the signed manifest size: 262,144 bytes.
        /// </summary>
        public const int MaxDocumentBytes = 256 * 1024;
        /// <summary>
        /// Cap on the compressed package: 268,435,456 bytes. The summed declared file sizes may
        /// reach twice that.
        /// </summary>
        public const long MaxPackageBytes = 256L * 1024L * 1024L;
        public const long MaxExpandedBytes = 512L * 1024L * 1024L;
        public const int MaxFiles = 512;
        public const string EntryExe = "GarveNia.exe";
        public const string BaseEntryVersion = "1.1.0.0";
        /// <summary>
        /// 64 hex digits in either letter case, the length of a SHA-256 digest written in hex.
        /// </summary>
        private static readonly Regex Hash = new Regex("^[a-fA-F0-9]{64}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Files every inventory must list. TryVerify refuses a release that is missing any of
        /// these 16 paths.
        /// </summary>
        public static readonly IReadOnlyList<string> RequiredFiles = System.Array.AsReadOnly(new[] {
            "GarveNia.exe", "GarveNia.exe.config", "Norrimex.Updater.dll", "Norrimex.Speech.dll",
            "Newtonsoft.Json.dll", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll",
            "WebView2Loader.dll", "runtimes/win-x64/native/WebView2Loader.dll", "HubUi/index.html",
            "HubUi/launcher.js", "HubUi/launcher.css", "HubUi/desktop.css", "HubUi/norrimex.png",
            "HubUi/THIRD-PARTY-NOTICES.txt", "package.json"
        });

        private readonly byte[] raw;
        private readonly byte[] signature;
        private readonly List<HubPackageFile> files;
        private readonly HubPackageDocument document;

        /// <summary>
        /// Private, so instances are created only by TryVerify after every check passes. Input
        /// buffers are cloned and file hashes lowercased so later comparisons see one form.
        /// </summary>
        private HubPackageRelease(HubPackageDocument document, byte[] raw, byte[] signature)
        {
            this.document = document;
            this.raw = (byte[])raw.Clone();
            this.signature = (byte[])signature.Clone();
            files = document.Files.Select(file => new HubPackageFile
            {
                Path = file.Path,
                Size = file.Size,
                Sha256 = file.Sha256.ToLowerInvariant()
            }).ToList();
            // Hash of the exact signed bytes. RuntimeName uses its first 12 characters.
            DocumentSha256 = Hashing.Sha256Bytes(raw);
        }

        public long Generation { get { return document.Generation; } }
        /// <summary>
        /// Parsed again on each access. TryVerify has already confirmed the text is an exact
        /// four-part version.
        /// </summary>
        public Version Version { get { return Version.Parse(document.Version); } }
        public Version MinimumEntryVersion { get { return Version.Parse(document.MinimumEntryVersion); } }
        public string Notes { get { return document.Notes ?? ""; } }
        public string Url { get { return document.Url; } }
        public long Size { get { return document.Size; } }
        public string Sha256 { get { return document.Sha256.ToLowerInvariant(); } }
        public string DocumentSha256 { get; private set; }
        /// <summary>
        /// Returns copies, so callers cannot change the stored bytes.
        /// </summary>
        public byte[] Raw { get { return (byte[])raw.Clone(); } }
        public byte[] Signature { get { return (byte[])signature.Clone(); } }

        /// <summary>
        /// Each call builds fresh copies of the file entries, so callers cannot alter the verified
        /// inventory.
        /// </summary>
        public IReadOnlyList<HubPackageFile> Files
        {
            get
            {
                return files.Select(file => new HubPackageFile { Path = file.Path, Size = file.Size, Sha256 = file.Sha256 })
                    .ToList().AsReadOnly();
            }
        }

        public static bool TryVerify(byte[] raw, byte[] signature, string key, ReleaseOrigin.Set origins,
            out HubPackageRelease release, out string reason)
        {
            release = null; reason = null;
            // Size limits are checked before signature verification or parsing. Signatures over
            // 1024 bytes are refused.
            if (raw == null || raw.Length > MaxDocumentBytes || signature == null || signature.Length > 1024)
                { reason = "Launcher release metadata exceeds its limit."; return false; }
            // The signature is checked over the raw bytes before any JSON is parsed, so unsigned
            // content is not interpreted.
            if (!ManifestVerifier.Verify(raw, signature, key, out reason)) return false;
            HubPackageDocument document;
            if (!StrictJson.TryParse(raw, 8, out document, out reason)) return false;
            Version version, minimumEntry;
            if (document.Schema != 1 || document.Kind != Kind || document.Architecture != "win-x64" ||
                document.Generation < 1 || !ExactVersion(document.Version, out version) ||
                !ExactVersion(document.MinimumEntryVersion, out minimumEntry) ||
                version < Version.Parse(BaseEntryVersion) || minimumEntry < Version.Parse(BaseEntryVersion) ||
                minimumEntry > version ||
                (document.Notes != null && (document.Notes.Length > 2000 || document.Notes.Any(c => char.IsControl(c) && c != '\n' && c != '\r'))) ||
                document.Size <= 0 || document.Size > MaxPackageBytes || document.Sha256 == null ||
                !Hash.IsMatch(document.Sha256) || origins == null || !origins.AllowsPayload(document.Url))
                { reason = "The signed launcher release is not a supported complete Windows launcher."; return false; }
            // The file count must be at least the number of required files (16) and at most 512.
            if (document.Files == null || document.Files.Count < RequiredFiles.Count ||
                document.Files.Count > MaxFiles)
                { reason = "The signed launcher file inventory is incomplete or excessive."; return false; }
            // Case-insensitive set, so two paths differing only in letter case count as
            // duplicates.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (var file in document.Files)
            {
                if (file == null || !IsPackagePath(file.Path) || !paths.Add(file.Path) ||
                    file.Size <= 0 || file.Size > MaxExpandedBytes || file.Sha256 == null || !Hash.IsMatch(file.Sha256))
                    { reason = "The signed launcher contains an unsafe, duplicate or invalid file."; return false; }
                // Running total of declared sizes, checked after each file so the loop stops as
                // soon as the sum passes the expanded cap. Each file is itself capped, so the sum
                // cannot overflow.
                total += file.Size;
                if (total > MaxExpandedBytes)
                    { reason = "The launcher expands beyond its size limit."; return false; }
            }
            // Every file required to start must exist exactly once, and no file
            // path may also be used as a parent folder of another entry.
            if (RequiredFiles.Any(path => !paths.Contains(path)) ||
                paths.Any(path => paths.Any(other => other.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))))
                { reason = "A required launcher file is missing or conflicts with a folder."; return false; }
            release = new HubPackageRelease(document, raw, signature);
            return true;
        }

        /// <summary>
        /// Accepts a relative forward-slash path of at most 180 characters. Each segment must be
        /// non-empty, not "." or "..", must not end in a dot or space, must be free of control and
        /// reserved characters, and must not be a reserved device name such as CON or COM1.
        /// Top-level files come from a fixed list plus DLL names. Nested files must sit under
        /// HubUi, runtimes or Licenses.
        /// </summary>
        public static bool IsPackagePath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length > 180 || path.Contains("\\") ||
                path.StartsWith("/") || path.Split('/').Any(part => part.Length == 0 || part == "." || part == ".." ||
                    part.EndsWith(".") || part.EndsWith(" ") || part.Any(c => c < 32 || c == 127 || @"<>:""|?*".Contains(c)) ||
                    Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                return false;
            var parts = path.Split('/');
            // Single-segment names are compared exactly. For example, "Foo.dll" passes the DLL
            // pattern while "tool.exe" is refused.
            if (parts.Length == 1) return path == EntryExe || path == "GarveNia.exe.config" ||
                path == "README.txt" || path == "package.json" ||
                path == "Create desktop shortcut.ps1" || path == "Create desktop shortcut.bat" ||
                Regex.IsMatch(path, @"^[A-Za-z0-9_.-]+\.dll$", RegexOptions.CultureInvariant);
            if (parts[0] != "HubUi" && parts[0] != "runtimes" && parts[0] != "Licenses") return false;
            // Nested paths may not contain any listed folder name, in any letter case, and may not
            // end in .exe or .pdb. Under runtimes only a four-segment WebView2Loader.dll in a
            // native folder is allowed, such as runtimes/win-x64/native/WebView2Loader.dll.
            return !parts.Any(part => new[] { ".git", "settings", "WTF", "Key", "Candidates", "CCP", "NorrimexControlPanel" }
                .Contains(part, StringComparer.OrdinalIgnoreCase)) &&
                !path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                !path.EndsWith(".pdb", StringComparison.OrdinalIgnoreCase) &&
                (parts[0] != "runtimes" || (parts.Length == 4 && parts[2] == "native" && parts[3] == "WebView2Loader.dll"));
        }

        public static bool ExactVersion(string text, out Version version)
        {
            version = null;
            return text != null && Version.TryParse(text, out version) && version.Revision >= 0 &&
                version.Major >= 0 && version.Major <= ushort.MaxValue && version.Minor <= ushort.MaxValue &&
                version.Build <= ushort.MaxValue && version.Revision <= ushort.MaxValue &&
                version.ToString(4) == text;
        }
    }

    /// <summary>
    /// Checks and repairs the letter case of one patch file in the client's Data folder. Only the
    /// tbc expansion is affected.
    /// </summary>
    public static class HubPatchFilename
    {
        private const string Name = "patch-3.MPQ";
        public static bool IsCanonical(string root, string expansion)
        {
            // Other expansions have no naming requirement and are reported as canonical.
            if (expansion != "tbc") return true;
            var actual = ActualPath(root);
            // Ordinal comparison, so a case variant such as PATCH-3.mpq is found by ActualPath but
            // fails here. A missing file also fails.
            return string.Equals(actual == null ? null : Path.GetFileName(actual), Name, StringComparison.Ordinal);
        }

        /// <summary>Renames the patch file in the game folder to its canonical
        /// spelling. The caller must hold the client's update lock, and the game
        /// must not be running.</summary>
        public static void Repair(string root, string expansion, InstallLock held)
        {
            if (expansion != "tbc") return;
            // The lock must be held, and it must be the update.lock file in this root's lock
            // directory. The path comparison ignores letter case.
            if (held == null || !held.IsHeld || !string.Equals(held.Path,
                System.IO.Path.Combine(InstallLock.DirectoryFor(root), "update.lock"),
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("The client update lock is required to repair the patch filename.");
            string reason;
            // Refuses while the game is running from this root, using the process check's reason
            // when one is given.
            if (GameProcess.IsRunningFrom(root, out reason))
                throw new IOException(reason ?? "Close the game before repairing its patch filename.");
            var actual = ActualPath(root);
            // Nothing to do when there is no match or the name is already exact. This comparison
            // is ordinal.
            if (actual == null || System.IO.Path.GetFileName(actual) == Name) return;
            var canonical = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(actual), Name);
            // Both the current path and the target path must pass the clean-walk check before the
            // rename.
            if (!FileSystemGuard.WalkIsClean(root, actual, out reason) ||
                !FileSystemGuard.WalkIsClean(root, canonical, out reason)) throw new IOException(reason);
            // Called right before the rename, as for other writes into the client folder.
            ClientPreparationWrites.BeforeWrite(actual);
            System.IO.File.Move(actual, canonical);
            // Checks again afterwards and throws if the exact spelling is still not present.
            if (!IsCanonical(root, expansion)) throw new IOException("The required patch filename could not be repaired.");
        }

        private static string ActualPath(string root)
        {
            var data = System.IO.Path.Combine(root, "Data");
            string reason;
            // The walk from root to Data is checked even when Data does not exist yet.
            if (!FileSystemGuard.WalkIsClean(root, data, out reason)) throw new IOException(reason);
            if (!System.IO.Directory.Exists(data)) return null;
            var matches = System.IO.Directory.EnumerateFiles(data)
                .Where(path => string.Equals(System.IO.Path.GetFileName(path), Name,
                    StringComparison.OrdinalIgnoreCase)).ToArray();
            // Several case variants are refused rather than choosing one of them.
            if (matches.Length > 1)
                throw new IOException("More than one required patch filename exists. Keep one canonical patch-3.MPQ.");
            // Null when there is no match.
            return matches.SingleOrDefault();
        }
    }

    /// <summary>Installs a verified launcher runtime into a generation-named
    /// folder of the cache, restoring replaced files if the update fails.</summary>
    public static class HubPortable
    {
        /// <summary>
        /// Computes the generation folder path without creating anything. An existing cache or
        /// runtime folder is resolved to its canonical form, so the result may differ from a plain
        /// path combine.
        /// </summary>
        public static string RuntimeDirectory(string cache, HubPackageRelease release)
        {
            cache = Path.GetFullPath(cache);
            if (Directory.Exists(cache)) cache = ResolveCache(cache);
            var direct = Path.Combine(cache, RuntimeName(release));
            return !Directory.Exists(direct) ? direct : ResolveCache(direct);
        }

        private static string RuntimeName(HubPackageRelease release)
        {
            if (release == null) throw new ArgumentNullException("release");
            // For example, generation 7 yields "h7-" followed by the first 12 hash characters. A
            // changed document with the same generation therefore gets its own folder.
            return "h" + release.Generation + "-" + release.DocumentSha256.Substring(0, 12);
        }

        public static string Install(string cache, HubPackageRelease release, Func<Stream> openPackage)
        {
            if (openPackage == null) throw new ArgumentNullException("openPackage");
            // The trailing separator is trimmed so the comparison with the drive root below works.
            // A cache that is a drive root itself is refused.
            cache = Path.GetFullPath(cache).TrimEnd(Path.DirectorySeparatorChar);
            string reason;
            var driveRoot = Path.GetPathRoot(cache);
            if (cache == driveRoot.TrimEnd(Path.DirectorySeparatorChar) ||
                !FileSystemGuard.WalkIsClean(driveRoot, cache, out reason))
                throw new IOException("The launcher cache must be a local, unlinked folder.");
            // The folder is created before it is resolved, so every later path is built on the
            // resolved cache path.
            Directory.CreateDirectory(cache);
            cache = ResolveCache(cache);
            var final = Path.Combine(cache, RuntimeName(release));
            HubRuntime.CleanPath(cache, final);
            // Exclusive install.lock, held for the rest of the method, so only one install runs
            // per cache at a time.
            using (Acquire(cache))
            {
                // A concurrently completed generation is accepted only after
                // every safe file is checked; otherwise it is treated as bad.
                if (Directory.Exists(final))
                {
                    try
                    {
                        HubRuntime.VerifyExpectedFiles(final, final, release, CancellationToken.None);
                        return Path.Combine(ResolveCache(final), "GarveNia.exe");
                    }
                    catch (IOException) { }
                }
                // Each attempt gets random work and repair folder names, so leftovers from other
                // attempts cannot collide. The repair folder holds backups of files replaced in an
                // existing runtime.
                var work = Path.Combine(cache, ".prepare-" + Guid.NewGuid().ToString("N"));
                var staging = Path.Combine(work, "app");
                var archive = Path.Combine(work, "launcher.zip");
                var repair = Path.Combine(cache, ".repair-" + Guid.NewGuid().ToString("N"));
                HubRuntime.CleanPath(cache, work); Directory.CreateDirectory(work);
                // Each entry holds the destination, its backup path, and whether a file existed
                // there, for rollback.
                var replaced = new List<Tuple<string, string, bool>>();
                FileStream maintenance = null;
                try
                {
                    using (var source = openPackage())
                    using (var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        var buffer = new byte[65536];
                        int read; long copied = 0;
                        // Copies in 64 KiB blocks and throws once more bytes than the signed size
                        // arrive, so an oversized stream is never written in full.
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            copied += read;
                            if (copied > release.Size) throw new IOException("The embedded launcher exceeds its signed size.");
                            output.Write(buffer, 0, read);
                        }
                        // Flush(true) forces the archive to disk before extraction reads it.
                        output.Flush(true);
                    }
                    HubRuntime.Extract(cache, archive, staging, release, CancellationToken.None, null);
                    // An existing folder here is one that failed verification above. It is
                    // repaired file by file instead of replaced.
                    if (Directory.Exists(final))
                    {
                        var state = HubRuntime.StateDirectory(final);
                        if (Directory.Exists(state))
                        {
                            HubRuntime.CleanPath(final, state);
                            var maintenanceLock = Path.Combine(state, "maintenance.lock");
                            HubRuntime.CleanPath(final, maintenanceLock);
                            // Do not leave a maintenance handle open for the
                            // lifetime of a successfully installed runtime.
                            // Hold the lock only while that runtime is changed.
                            try { maintenance = new FileStream(maintenanceLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Delete); }
                            catch (IOException) { throw new IOException("A launcher update is active. Try opening it again when the update finishes."); }
                        }
                        HubRuntime.CleanPath(cache, final);
                        HubRuntime.CleanPath(cache, repair);
                        HubRuntime.SafeFiles(cache, final);
                        foreach (var fileInfo in release.Files)
                        {
                            var destination = Path.Combine(final, fileInfo.Path.Replace('/', Path.DirectorySeparatorChar));
                            HubRuntime.CleanPath(final, destination);
                            // A file is replaced only if it is missing, has the wrong size, or has
                            // a different hash. Matching files are left as they are.
                            if (!File.Exists(destination) || new FileInfo(destination).Length != fileInfo.Size ||
                                !Hashing.ConstantTimeEquals(Hashing.Sha256File(destination), fileInfo.Sha256))
                            {
                                var backup = Path.Combine(repair, fileInfo.Path.Replace('/', Path.DirectorySeparatorChar));
                                HubRuntime.CleanPath(cache, backup);
                                bool had = File.Exists(destination);
                                // An existing file is copied to the repair folder before being
                                // overwritten, so the catch block can restore it.
                                if (had) { Directory.CreateDirectory(Path.GetDirectoryName(backup)); File.Copy(destination, backup, false); }
                                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                                HubRuntime.CleanPath(final, destination);
                                // New content is read from the staging folder and written through
                                // AtomicFile.
                                AtomicFile.Write(destination, File.ReadAllBytes(Path.Combine(staging, fileInfo.Path.Replace('/', Path.DirectorySeparatorChar))));
                                replaced.Add(Tuple.Create(destination, backup, had));
                            }
                        }
                    }
                    else
                    {
                        HubRuntime.CleanPath(cache, final);
                        // A fresh generation is put in place with a single directory move from
                        // staging.
                        Directory.Move(staging, final);
                    }
                    // Both paths end with a full check of the folder before the executable path is
                    // returned.
                    HubRuntime.VerifyExpectedFiles(final, final, release, CancellationToken.None);
                    return Path.Combine(ResolveCache(final), "GarveNia.exe");
                }
                catch
                {
                    // Rollback runs in reverse order: backed-up files are written back, and files
                    // that did not exist before are deleted. The original error is then rethrown.
                    for (int i = replaced.Count - 1; i >= 0; i--)
                    {
                        var rollback = replaced[i];
                        HubRuntime.CleanPath(final, rollback.Item1); HubRuntime.CleanPath(cache, rollback.Item2);
                        if (rollback.Item3) AtomicFile.Write(rollback.Item1, File.ReadAllBytes(rollback.Item2));
                        else File.Delete(rollback.Item1);
                    }
                    throw;
                }
                finally
                {
                    // The maintenance handle is released and the work folder removed whether or
                    // not the install succeeded.
                    if (maintenance != null) maintenance.Dispose();
                    HubRuntime.CleanPath(cache, work);
                    if (Directory.Exists(work)) { HubRuntime.SafeFiles(cache, work); Directory.Delete(work, true); }
                }
            }
        }

        /// <summary>
        /// Retries every 100 ms for up to 30 seconds to open install.lock exclusively. The returned
        /// stream is the lock, and disposing it releases the lock.
        /// </summary>
        private static FileStream Acquire(string cache)
        {
            var file = Path.Combine(cache, "install.lock");
            HubRuntime.CleanPath(cache, file);
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (true)
            {
                try
                {
                    return new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                }
                catch (IOException)
                {
                    if (DateTime.UtcNow >= deadline)
                        throw new IOException("Another launcher is preparing its files. Try opening it again shortly.");
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Checks that the path walks cleanly from its drive root, resolves it canonically, and
        /// checks the resolved path the same way. Any failure throws IOException.
        /// </summary>
        private static string ResolveCache(string cache)
        {
            string reason;
            if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(cache), cache, out reason))
                throw new IOException("The launcher cache must be a local, unlinked folder.");
            var resolved = FileSystemGuard.CanonicalRoot(cache, out reason);
            if (resolved == null || !FileSystemGuard.WalkIsClean(Path.GetPathRoot(resolved), resolved, out reason))
                throw new IOException("The launcher cache could not be resolved safely.");
            return resolved;
        }
    }

}
