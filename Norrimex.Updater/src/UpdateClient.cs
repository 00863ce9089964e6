/*
 * Implements a signed self-update path for a launcher and a release check for a game manifest.
 * HubReleasePolicy decides from a validated manifest whether the game may launch. HubRuntime finds
 * the stable install root, keeps state as JSON under its .hub-runtime folder, verifies and
 * extracts a signed package into a per-release app folder, and picks which launcher executable
 * should run. HubRuntimeBootstrap is a helper process that reads a handoff journal and waits for
 * the old launcher to exit. It starts the new launcher, waits for the new launcher to write a
 * health acknowledgement, and then records the release in active.json. If any of that fails, it
 * marks the handoff RolledBack and may restart the stable launcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Norrimex.Updater
{
    /// <summary>
    /// Plain record of a runtime baseline: a schema number, a release generation, a SHA-256 string
    /// and a version string.
    /// </summary>
    public sealed class HubRuntimeBaseline
    {
        public int Schema { get; set; }
        public long Generation { get; set; }
        public string Sha256 { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Journal record shared by the old launcher, the bootstrap helper and the new launcher, and
    /// stored as JSON through HubRuntime.WriteJson. Each Pid and StartTicks pair identifies one
    /// process, so a recycled pid with a different start time is not mistaken for it.
    /// </summary>
    public sealed class HubRuntimeHandoff
    {
        public int Schema { get; set; }
        public string Token { get; set; }
        public string Root { get; set; }
        public int ParentPid { get; set; }
        /// <summary>
        /// UTC start time in ticks, compared exactly by HubRuntimeBootstrap.IsRunning; zero or a
        /// negative value counts as no running process.
        /// </summary>
        public long ParentStartTicks { get; set; }
        /// <summary>
        /// Zero means the helper has not yet recorded the child it started, and several checks are
        /// skipped in that case.
        /// </summary>
        public int ChildPid { get; set; }
        public long ChildStartTicks { get; set; }
        public int HelperPid { get; set; }
        public long HelperStartTicks { get; set; }
        /// <summary>
        /// The shown code uses "Requested", "Starting", "Accepted" and "RolledBack"; the last two
        /// are terminal and make Run return at once.
        /// </summary>
        public string Phase { get; set; }
        public int Attempt { get; set; }
        /// <summary>
        /// Signed proof of the release being handed off; every reader re-verifies it through
        /// HubRuntime.ReadProof rather than trusting the stored fields.
        /// </summary>
        public HubRuntimeProof Release { get; set; }
    }

    // A signed envelope stored in local state and threaded through process
    // handoffs.
    public sealed class HubRuntimeProof
    {
        public int Schema { get; set; }
        public string Document { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>
    /// Written by the new launcher in Acknowledge to sessions/&lt;token&gt;/healthy.json; ReadAck
    /// checks each field against the handoff and the live process.
    /// </summary>
    public sealed class HubRuntimeAck
    {
        public int Schema { get; set; }
        public string Token { get; set; }
        public int Pid { get; set; }
        public long StartTicks { get; set; }
        public string Executable { get; set; }
        /// <summary>
        /// Four-part version string from Version.ToString(4), compared as text with the release
        /// version.
        /// </summary>
        public string Version { get; set; }
    }

    /// <summary>
    /// Rules that a signed game release must satisfy before the game may launch.
    /// </summary>
    public static class HubReleasePolicy
    {
        public const string PatchPath = "Data/patch-3.MPQ";
        public const string LegacyCcpFolder = "Interface/AddOns/CCP";
        public const string CcpFolder = "Interface/AddOns/NorrimexControlPanel";
        public const string CcpTocPath = CcpFolder + "/NorrimexControlPanel.toc";
        public const string CcpEntryPath = CcpFolder + "/MCP.lua";
        /// <summary>
        /// A WoW.exe hash that blocks launch when it appears on a repair-policy WoW.exe entry.
        /// </summary>
        public const string RetiredExecutableSha256 =
            "f4a9295aefbf392780f58570410e87d427522e88ce93007e4ff213977df30b05";

        public static bool AllowsLaunch(ValidatedManifest manifest, out string reason)
        {
            // Uses "vanilla" as the expansion when none is given.
            return AllowsLaunch(manifest, "vanilla", out reason);
        }

        public static bool AllowsLaunch(ValidatedManifest manifest, string expansion, out string reason)
        {
            // A null manifest skips this check and the file loop. Every flag then stays false, so
            // the result is false with the WoW.exe message.
            if (manifest != null && manifest.Expansion != GameExpansion.Require(expansion))
            {
                reason = "This signed release belongs to a different game expansion.";
                return false;
            }
            // Flags collected in one pass over the files; reason and result are both derived from
            // them afterwards.
            bool executable = false, patch = false, ccpToc = false, ccpEntry = false, nonRepair = false;
            bool old = false, retiredPatch = false;
            if (manifest != null) foreach (ValidatedFile file in manifest.Files)
            {
                // The trailing slash keeps a sibling such as "Interface/AddOns/CCPX/a.lua" from
                // counting as the legacy folder; path comparisons here ignore case.
                bool inLegacy = file.Path.StartsWith(LegacyCcpFolder + "/", StringComparison.OrdinalIgnoreCase);
                bool inProtected = file.Path.StartsWith(CcpFolder + "/", StringComparison.OrdinalIgnoreCase);
                if (inLegacy) old = true;
                // Any file in the control panel folder whose policy is not "repair" fails the
                // release, even when the TOC and entry files are present.
                if (inProtected && file.Policy != "repair") nonRepair = true;
                if (inProtected && string.Equals(file.Path, CcpTocPath, StringComparison.OrdinalIgnoreCase) && file.Policy == "repair") ccpToc = true;
                if (inProtected && string.Equals(file.Path, CcpEntryPath, StringComparison.OrdinalIgnoreCase) && file.Policy == "repair") ccpEntry = true;
                // Only repair-policy entries count below, so a WoW.exe or patch listed with
                // another policy is treated as missing.
                if (file.Policy != "repair") continue;
                // retiredPatch follows the last repair-policy WoW.exe entry seen, because each
                // match overwrites it.
                if (string.Equals(file.Path, "WoW.exe", StringComparison.OrdinalIgnoreCase))
                { executable = true; retiredPatch = string.Equals(file.Sha256, RetiredExecutableSha256, StringComparison.OrdinalIgnoreCase); }
                if (string.Equals(file.Path, PatchPath, StringComparison.OrdinalIgnoreCase)) patch = true;
            }
            // The first failing condition in this order supplies the reason. For example, a
            // release missing both WoW.exe and the patch reports only the WoW.exe message. The
            // reason is null only when every check passes.
            reason = old ? "The signed release still includes the retired CCP folder."
                : retiredPatch ? "The signed release contains the retired cross-faction resurrection patch. Publish a corrected WoW.exe before updating clients."
                : !executable ? "The signed release must include WoW.exe with its repair hash."
                : !patch ? "The signed release must include Data/patch-3.MPQ with its repair hash."
                : (!ccpToc || !ccpEntry) ? "The signed release must include Norrimex Control Panel with repair hashes."
                : nonRepair ? "Every signed Norrimex Control Panel file must use repair policy."
                : null;
            // Combines the same conditions as the reason chain, so reason is null exactly when
            // this returns true.
            return executable && patch && ccpToc && ccpEntry && !nonRepair && !old && !retiredPatch;
        }
    }

    public static class HubRuntime
    {
        /// <summary>
        /// Holds active.json, the per-release app folders, session folders, the maintenance lock
        /// and update.log.
        /// </summary>
        public const string Folder = ".hub-runtime";
        public const string ActiveName = "active.json";
        /// <summary>
        /// Environment variable that carries the session token to the new launcher, so the token
        /// stays out of its command line.
        /// </summary>
        public const string TokenVariable = "NORRIMEX_HUB_UPDATE_TOKEN";
        /// <summary>
        /// Followed by the quoted handoff path when Run starts the new launcher, which then calls
        /// Acknowledge.
        /// </summary>
        public const string AckArgument = "--hub-update-ack";
        public const string BootstrapArgument = "--hub-runtime";

        /// <summary>
        /// Maps a launcher path to the install root, whether it runs from the root itself or from
        /// an app folder under .hub-runtime.
        /// </summary>
        public static string EntryRoot(string executable)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(executable));
            DirectoryInfo parent = Directory.GetParent(folder);
            // For C:\Games\Hub\.hub-runtime\apps\h7-x\GarveNia.exe, the folder's parent is "apps"
            // and its grandparent ".hub-runtime", so the root becomes C:\Games\Hub. The "apps"
            // name test is case-sensitive.
            if (parent != null && parent.Name == "apps" && parent.Parent != null && parent.Parent.Name == Folder
                && folder.StartsWith(Path.Combine(parent.Parent.FullName, "apps") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                folder = parent.Parent.Parent.FullName;
            string absolute;
            string root = FileSystemGuard.CanonicalRoot(folder, out absolute);
            // Throws if the canonical root is null or differs from the folder as given (ignoring
            // case and a trailing separator), if it is a drive root with no parent, or if it has
            // no GarveNia.exe.
            if (root == null || !string.Equals(root, folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                || Directory.GetParent(root) == null || !File.Exists(Path.Combine(root, "GarveNia.exe")))
                throw new IOException("The launcher must be in its own local, unlinked folder.");
            return root;
        }

        public static string StableEntry(string executable) { return Path.Combine(EntryRoot(executable), "GarveNia.exe"); }
        public static string StateDirectory(string root) { return Path.Combine(root, Folder); }
        /// <summary>
        /// Folder name is "h" plus the generation, a dash and the first 12 characters of the
        /// document hash. Generation 7 gives "h7-" followed by those 12 characters. Substring
        /// throws when the hash is shorter than 12.
        /// </summary>
        public static string AppDirectory(string root, HubPackageRelease release)
        { return Path.Combine(StateDirectory(root), "apps", "h" + release.Generation.ToString(CultureInfo.InvariantCulture) + "-" + release.DocumentSha256.Substring(0, 12)); }

        /// <summary>
        /// Guard used before most file access in this code; the path must lie strictly under root
        /// and pass FileSystemGuard.WalkIsClean.
        /// </summary>
        internal static void CleanPath(string root, string path)
        {
            string full = Path.GetFullPath(path), normalRoot = root.TrimEnd(Path.DirectorySeparatorChar), problem;
            // The separator suffix rejects the root itself and siblings sharing its prefix. For
            // example, with root C:\Hub, the path C:\HubOther\x fails.
            if (!full.StartsWith(normalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("A launcher update path leaves its installation.");
            if (!FileSystemGuard.WalkIsClean(root, full, out problem)) throw new IOException(problem);
        }

        internal static void WriteJson(string root, string path, object value)
        {
            CleanPath(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Checks again after creating folders, so a folder that appeared during creation is
            // examined before anything is written.
            CleanPath(root, path);
            AtomicFile.Write(path, ManifestVerifier.Utf8(Newtonsoft.Json.JsonConvert.SerializeObject(value)));
        }

        /// <summary>
        /// Returns null when the file does not exist and throws IOException when it cannot be
        /// parsed; the size limit defaults to 1 MiB.
        /// </summary>
        internal static T ReadJson<T>(string root, string path, long limit = 1024 * 1024) where T : class
        {
            CleanPath(root, path);
            if (!File.Exists(path)) return null;
            T value; string error;
            if (!StrictJson.TryParseFile(path, limit, 12, out value, out error)) throw new IOException("Launcher update state could not be read: " + error);
            return value;
        }

        public static HubPackageRelease ReadProof(HubRuntimeProof proof, string key, ReleaseOrigin.Set origins)
        {
            // Schema must be 1, both fields present, the base64 document at most 512 KiB
            // characters and the signature at most 2048.
            if (proof == null || proof.Schema != 1 || proof.Document == null || proof.Signature == null || proof.Document.Length > 512 * 1024 || proof.Signature.Length > 2048)
                throw new IOException("Launcher update proof is incomplete.");
            byte[] doc, sig; HubPackageRelease release; string reason;
            // Malformed base64 becomes an IOException, so callers only need to handle one
            // exception type for a bad proof.
            try { doc = Convert.FromBase64String(proof.Document); sig = Convert.FromBase64String(proof.Signature); }
            catch (FormatException) { throw new IOException("Launcher update proof is malformed."); }
            if (!HubPackageRelease.TryVerify(doc, sig, key, origins, out release, out reason)) throw new IOException(reason);
            return release;
        }

        /// <summary>
        /// Inverse of ReadProof: stores the raw signed document and signature as base64 under
        /// schema 1.
        /// </summary>
        internal static HubRuntimeProof Proof(HubPackageRelease release)
        { return new HubRuntimeProof { Schema = 1, Document = Convert.ToBase64String(release.Raw), Signature = Convert.ToBase64String(release.Signature) }; }

        /// <summary>
        /// Returns the verified app executable that active.json selects. It returns null when no
        /// selection exists, when the caller already is that executable, or when anything fails; a
        /// failure also sets a warning.
        /// </summary>
        public static string SelectedExecutable(string running, string key, ReleaseOrigin.Set origins, out string warning)
        {
            warning = null;
            try
            {
                string root = EntryRoot(running);
                string activePath = Path.Combine(StateDirectory(root), ActiveName);
                HubRuntimeProof proof = ReadJson<HubRuntimeProof>(root, activePath);
                if (proof == null) return null;
                HubPackageRelease release = ReadProof(proof, key, origins);
                // A release can require a newer stable GarveNia.exe in the root; an older one
                // makes the selection fail and the original launcher stay in use.
                if (ReadVersion(Path.Combine(root, "GarveNia.exe")) < release.MinimumEntryVersion)
                    throw new IOException("The stable launcher entry needs a newer full installation.");
                string directory = AppDirectory(root, release);
                VerifyFiles(root, directory, release, CancellationToken.None);
                string target = Path.Combine(directory, "GarveNia.exe");
                // Null when the running file already is the target, so the caller does not start
                // itself again.
                return string.Equals(Path.GetFullPath(running), target, StringComparison.OrdinalIgnoreCase) ? null : target;
            }
            catch (Exception ex)
            {
                warning = "The saved launcher update could not be opened. The original launcher is available. " + ex.Message;
                return null;
            }
        }

        public static Version ReadVersion(string executable)
        {
            Version version;
            // The file version must parse through HubPackageRelease.ExactVersion; anything else
            // throws.
            if (!HubPackageRelease.ExactVersion(FileVersionInfo.GetVersionInfo(executable).FileVersion, out version))
                throw new IOException("The launcher build has no supported version.");
            return version;
        }

        public static void VerifyFiles(string root, string directory, HubPackageRelease release, CancellationToken cancel)
        {
            CleanPath(root, directory);
            if (!Directory.Exists(directory)) throw new IOException("The complete launcher runtime is missing.");
            // Counts every file on disk, including those in subfolders, and requires that count to
            // equal the signed inventory before any file is hashed.
            List<string> files = SafeFiles(root, directory);
            IReadOnlyList<HubPackageFile> expected = release.Files;
            if (files.Count != expected.Count) throw new IOException("The launcher runtime differs from its signed inventory.");
            VerifyExpectedFiles(root, directory, release, cancel);
        }

        // No files are written. Extra files may remain, but every signed file
        // must match.
        public static void VerifyExpectedFiles(string root, string directory, HubPackageRelease release, CancellationToken cancel)
        {
            // CleanPath rejects root itself, so the check is skipped when the signed files are
            // verified directly in the install root.
            if (!string.Equals(root, directory, StringComparison.OrdinalIgnoreCase)) CleanPath(root, directory);
            foreach (HubPackageFile file in release.Files)
            {
                cancel.ThrowIfCancellationRequested();
                string path = Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
                CleanPath(root, path);
                // Existence and size are checked before the hash, so a file of the wrong size is
                // never hashed; the hash comparison is constant time.
                if (!File.Exists(path) || new FileInfo(path).Length != file.Size || !Hashing.ConstantTimeEquals(Hashing.Sha256File(path), file.Sha256))
                    throw new IOException("A launcher file did not verify: " + file.Path);
            }
            // After all files match, the executable's file version must also equal the signed
            // release version exactly.
            if (ReadVersion(Path.Combine(directory, "GarveNia.exe")) != release.Version) throw new IOException("The launcher executable version differs from its signed release.");
        }

        /// <summary>
        /// Breadth-first walk that passes every folder and entry through CleanPath and stops at 512
        /// folders (counting the start) or 512 files.
        /// </summary>
        internal static List<string> SafeFiles(string root, string directory)
        {
            var result = new List<string>();
            var queue = new Queue<string>(); queue.Enqueue(directory);
            int directories = 0;
            while (queue.Count > 0)
            {
                string current = queue.Dequeue();
                CleanPath(root, current);
                if (++directories > 512) throw new IOException("The launcher folder has too many directories.");
                foreach (string child in Directory.EnumerateFileSystemEntries(current))
                {
                    CleanPath(root, child);
                    // Anything that is not a directory is counted as a file.
                    if (Directory.Exists(child)) queue.Enqueue(child); else result.Add(child);
                    if (result.Count > 512) throw new IOException("The launcher has too many files.");
                }
            }
            return result;
        }

        /// <summary>
        /// Works in this order: refuse an existing destination, check the archive's size and hash,
        /// validate every entry before creating any folder, then copy each entry with limits, and
        /// finally verify the whole folder.
        /// </summary>
        public static void Extract(string root, string archivePath, string destination, HubPackageRelease release, CancellationToken cancel, Action<int, string> progress = null)
        {
            CleanPath(root, archivePath); CleanPath(root, destination);
            if (Directory.Exists(destination)) throw new IOException("A launcher stage may not be overwritten.");
            if (!File.Exists(archivePath) || new FileInfo(archivePath).Length != release.Size || !Hashing.ConstantTimeEquals(Hashing.Sha256File(archivePath), release.Sha256))
                throw new IOException("The launcher package did not match its signed checksum.");
            using (ZipArchive archive = ZipFile.OpenRead(archivePath))
            {
                // Signed paths are expected under a "GarveNia/" prefix and matched
                // case-sensitively; ToDictionary throws if two signed paths are equal.
                var expected = release.Files.ToDictionary(file => "GarveNia/" + file.Path, StringComparer.Ordinal);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Equal counts, with each entry mapping to a distinct expected name, mean every
                // signed file appears exactly once.
                if (archive.Entries.Count != expected.Count) throw new IOException("The launcher ZIP differs from its signed inventory.");
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    HubPackageFile file;
                    // entry.Length is only the size the archive declares, so the copy loop
                    // enforces the signed size again on the real bytes.
                    if (!expected.TryGetValue(entry.FullName, out file) || !seen.Add(entry.FullName) || entry.Length != file.Size) throw new IOException("The launcher ZIP contains an unexpected, duplicate or invalid entry.");
                }
                Directory.CreateDirectory(destination);
                int completed = 0;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    HubPackageFile file = expected[entry.FullName];
                    string target = Path.Combine(destination, file.Path.Replace('/', Path.DirectorySeparatorChar));
                    CleanPath(root, target); Directory.CreateDirectory(Path.GetDirectoryName(target)); CleanPath(root, target);
                    // CreateNew makes the copy fail if the target file already exists.
                    using (Stream input = entry.Open()) using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536]; long total = 0; int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            cancel.ThrowIfCancellationRequested(); total += count;
                            // Stops as soon as the decompressed stream passes the signed size,
                            // before writing the excess.
                            if (total > file.Size) throw new IOException("A launcher entry expanded beyond its signed size.");
                            output.Write(buffer, 0, count);
                        }
                        if (total != file.Size) throw new IOException("A launcher ZIP entry is incomplete.");
                    }
                    if (!Hashing.ConstantTimeEquals(Hashing.Sha256File(target), file.Sha256)) throw new IOException("An extracted launcher file did not verify.");
                    // Percent of files done; for example, 3 of 8 files gives 300 / 8 = 37.
                    // Exceptions from the callback are ignored so a progress handler cannot stop
                    // extraction.
                    try { if (progress != null) progress((++completed * 100) / expected.Count, "Preparing launcher files…"); } catch { }
                }
            }
            // Recounts and rehashes the extracted folder and checks the executable version.
            VerifyFiles(root, destination, release, cancel);
        }

        // Quote a single argv token like .NET 8 ProcessStartInfo.ArgumentList.
        public static string Quote(string value)
        {
            // Null and strings containing NUL cannot be passed as one argument, so both are
            // rejected.
            if (value == null || value.IndexOf('\0') >= 0) throw new ArgumentException("Invalid process argument.");
            return "\"" + EscapeQuotes(value) + "\"";
        }
        /// <summary>
        /// Doubles backslashes that precede a quote and escapes the quote. It also doubles trailing
        /// backslashes so they do not escape the closing quote. For example, C:\dir\ becomes
        /// "C:\dir\\".
        /// </summary>
        private static string EscapeQuotes(string value)
        { return Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1"); }
    }

    public static class HubRuntimeBootstrap
    {
        /// <summary>
        /// A process matches only if its pid, exact UTC start ticks and, when expectedPath is
        /// given, image path all agree. Any exception, such as a process that has gone, gives
        /// false.
        /// </summary>
        public static bool IsRunning(int pid, long startTicks, string expectedPath)
        {
            if (pid <= 0 || startTicks <= 0) return false;
            try
            {
                using (Process process = Process.GetProcessById(pid))
                    return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == startTicks
                        && (expectedPath == null || string.Equals(ImagePath(process), expectedPath, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        // Under Mono a managed program runs as "mono PROGRAM.exe": the process image is the runtime,
        // and the program's path is the first argument of its command line. A child Mono has just
        // started shows an empty command line, or its parent's, until its program runs.
        private static string ImagePath(Process process)
        {
            // Off Mono the image path is the main module's file name.
            if (Type.GetType("Mono.Runtime") == null) return process.MainModule.FileName;
            string parent = File.ReadAllText("/proc/self/cmdline"), line;
            // Polls up to 50 times, 20 ms apart (about one second), while the child's command line
            // is empty or equal to this process's; then it takes the second NUL-separated field.
            for (int tries = 0; ((line = File.ReadAllText("/proc/" + process.Id + "/cmdline")) == "" || line == parent) && tries < 50; tries++) Thread.Sleep(20);
            return line.Split('\0')[1];
        }

        /// <summary>
        /// Runs inside the new launcher when it is started with AckArgument. It writes the health
        /// acknowledgement that Run waits for, but only if this process is the exact release
        /// executable the handoff names.
        /// </summary>
        public static void Acknowledge(string handoffPath, string token, string executable, string key, ReleaseOrigin.Set origins)
        {
            string root = HubRuntimeUpdate.ReadHandoffRoot(handoffPath);
            HubRuntimeHandoff handoff = HubRuntimeUpdate.ReadHandoff(root);
            // Acknowledgement is accepted only while Run is in the Starting phase and only for the
            // current session token.
            if (handoff == null || handoff.Phase != "Starting" || handoff.Token != token) throw new IOException("The launcher health request is not current.");
            HubPackageRelease release = HubRuntime.ReadProof(handoff.Release, key, origins);
            string expected = Path.Combine(HubRuntime.AppDirectory(root, release), "GarveNia.exe");
            using (Process self = Process.GetCurrentProcess())
            {
                long startTicks = self.StartTime.ToUniversalTime().Ticks;
                // The given path and this process's main module must both equal the release's app
                // executable, and its file version must match the release.
                if (!string.Equals(Path.GetFullPath(executable), expected, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(self.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)
                    || HubRuntime.ReadVersion(executable) != release.Version
                    || (handoff.ChildPid != 0 && (handoff.ChildPid != self.Id || handoff.ChildStartTicks != startTicks)))
                    throw new IOException("Only the requested launcher process may acknowledge startup.");
                string ack = AckPath(root, handoff);
                HubRuntime.WriteJson(root, ack, new HubRuntimeAck { Schema = 1, Token = token, Pid = self.Id, StartTicks = startTicks, Executable = expected, Version = release.Version.ToString(4) });
            }
        }

        internal static string AckPath(string root, HubRuntimeHandoff handoff)
        { return Path.Combine(HubRuntime.StateDirectory(root), "sessions", handoff.Token, "healthy.json"); }

        /// <summary>
        /// Bootstrap helper that returns 0 when the release is accepted or the session is already
        /// finished, and 1 on any failure.
        /// </summary>
        public static int Run(string handoffPath, string token, string ownExecutable, string key, ReleaseOrigin.Set origins, int healthTimeoutMs = 30000, int parentTimeoutMs = 30000, bool restartPrevious = true)
        {
            string root = null;
            HubRuntimeHandoff handoff = null;
            bool targetMutated = false;
            try
            {
                root = HubRuntimeUpdate.ReadHandoffRoot(handoffPath);
                handoff = HubRuntimeUpdate.ReadHandoff(root);
                // Compares tokens in constant time; an empty token is rejected.
                if (handoff == null || string.IsNullOrEmpty(token) || !Hashing.ConstantTimeEquals(token, handoff.Token)) throw new IOException("The launcher restart token does not match.");
                string sessionHelper = Path.Combine(HubRuntime.StateDirectory(root), "sessions", handoff.Token, "NorrimexBootstrap.exe");
                HubRuntime.CleanPath(root, sessionHelper);
                // The helper must be running from sessions/<token>/NorrimexBootstrap.exe under the
                // state folder.
                if (!string.Equals(Path.GetFullPath(ownExecutable), sessionHelper, StringComparison.OrdinalIgnoreCase)) throw new IOException("The launcher restart helper is outside its owned session.");
                // A session that has already finished is left as it is, so running the helper
                // again does nothing.
                if (handoff.Phase == "Accepted" || handoff.Phase == "RolledBack") return 0;
                HubPackageRelease release = HubRuntime.ReadProof(handoff.Release, key, origins);
                string appDirectory = HubRuntime.AppDirectory(root, release);
                if (HubRuntime.ReadVersion(Path.Combine(root, "GarveNia.exe")) < release.MinimumEntryVersion) throw new IOException("The stable launcher entry is too old for this release.");
                string target = Path.Combine(appDirectory, "GarveNia.exe");
                // Prevent overlapping long-running installers and repairs from racing one
                // another.
                string lockError;
                using (InstallLock maintenance = InstallLock.TryAcquireAt(Path.Combine(HubRuntime.StateDirectory(root), "maintenance.lock"), out lockError))
                {
                    if (maintenance == null) throw new IOException("Another launcher maintenance process is active.");
                    // Reread under the lock, since another process may have finished or replaced
                    // the session while this one waited.
                    handoff = HubRuntimeUpdate.ReadHandoff(root);
                    if (handoff.Token != token || handoff.Phase == "Accepted" || handoff.Phase == "RolledBack") return 0;
                    // The signed release must be the same one verified before the lock was taken.
                    if (HubRuntime.ReadProof(handoff.Release, key, origins).DocumentSha256 != release.DocumentSha256)
                        throw new IOException("The launcher release proof changed while taking the maintenance lock.");
                    // From here a failure triggers rollback in the catch block: kill the child,
                    // mark RolledBack and possibly restart the stable launcher.
                    targetMutated = true;
                    HubRuntime.VerifyFiles(root, appDirectory, release, CancellationToken.None);
                    string activePath = Path.Combine(HubRuntime.StateDirectory(root), HubRuntime.ActiveName);
                    HubRuntimeProof existing = HubRuntime.ReadJson<HubRuntimeProof>(root, activePath);
                    // If active.json already holds this release, the session is marked Accepted
                    // without starting anything.
                    if (existing != null && HubRuntime.ReadProof(existing, key, origins).DocumentSha256 == release.DocumentSha256)
                    {
                        handoff.Phase = "Accepted";
                        HubRuntime.WriteJson(root, handoffPath, handoff);
                        return 0;
                    }
                    using (Process helperProcess = Process.GetCurrentProcess()) { handoff.HelperPid = helperProcess.Id; handoff.HelperStartTicks = helperProcess.StartTime.ToUniversalTime().Ticks; }
                    HubRuntime.WriteJson(root, handoffPath, handoff);
                    Stopwatch parentClock = Stopwatch.StartNew();
                    // Waits for the old launcher to exit, checking every 100 ms up to
                    // parentTimeoutMs. The parent is matched by pid and start time only.
                    while (IsRunning(handoff.ParentPid, handoff.ParentStartTicks, null))
                    {
                        if (parentClock.ElapsedMilliseconds >= parentTimeoutMs) throw new IOException("The current launcher did not close. No files were replaced.");
                        Thread.Sleep(100);
                    }
                    // Starts the child only when no valid acknowledgement exists and the phase is
                    // Requested. A helper resuming a Starting session just waits. ReadAck throws
                    // on an acknowledgement that does not match.
                    if (ReadAck(root, handoff, release, target) == null && handoff.Phase == "Requested")
                    {
                        // Starting is written with ChildPid cleared before the launch, so
                        // Acknowledge can succeed before the child's pid is recorded.
                        handoff.Phase = "Starting"; handoff.ChildPid = 0; handoff.ChildStartTicks = 0; HubRuntime.WriteJson(root, handoffPath, handoff);
                        ProcessStartInfo handoffStart = new ProcessStartInfo(target, HubRuntime.AckArgument + " " + HubRuntime.Quote(handoffPath));
                        handoffStart.UseShellExecute = false; handoffStart.CreateNoWindow = true; handoffStart.WorkingDirectory = root; handoffStart.EnvironmentVariables[HubRuntime.TokenVariable] = token;
                        // If the child's start time cannot be read it has already exited, so its
                        // pid is cleared and the update fails.
                        using (Process child = Process.Start(handoffStart)) { if (child == null) throw new IOException("The updated launcher did not start."); handoff.ChildPid = child.Id; try { handoff.ChildStartTicks = child.StartTime.ToUniversalTime().Ticks; } catch { handoff.ChildPid = 0; throw new IOException("The updated launcher exited during startup."); } HubRuntime.WriteJson(root, handoffPath, handoff); }
                    }
                    Stopwatch health = Stopwatch.StartNew(); HubRuntimeAck ack;
                    // Polls every 100 ms. It fails early if the recorded child is no longer the
                    // same process at the target path, and otherwise after healthTimeoutMs.
                    while ((ack = ReadAck(root, handoff, release, target)) == null)
                    {
                        if (handoff.ChildPid != 0 && !IsRunning(handoff.ChildPid, handoff.ChildStartTicks, target)) throw new IOException("The updated launcher exited before its interface was ready.");
                        if (health.ElapsedMilliseconds >= healthTimeoutMs) throw new IOException("The updated launcher's interface did not become ready.");
                        Thread.Sleep(100);
                    }
                    // Verifies again because the files could change while the child ran.
                    HubRuntime.VerifyFiles(root, appDirectory, release, CancellationToken.None);
                    // Writing active.json is the commit point; SelectedExecutable will pick this
                    // release from now on.
                    HubRuntime.WriteJson(root, activePath, handoff.Release);
                    handoff.Phase = "Accepted";
                    // Once active.json is written, a failed journal write is only logged and the
                    // update still returns 0.
                    try { HubRuntime.WriteJson(root, handoffPath, handoff); }
                    catch { Note(root, "Selection committed; terminal journal will reconcile on next open."); }
                    Note(root, "Launcher " + release.Version + " started and was accepted.");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                if (root != null) Note(root, "Launcher update stopped: " + ex.Message);
                if (targetMutated && handoff != null)
                {
                    // Kills the child only if it is still the recorded process at the target path,
                    // then waits up to 5 seconds.
                    try { string target = Path.Combine(HubRuntime.AppDirectory(root, HubRuntime.ReadProof(handoff.Release, key, origins)), "GarveNia.exe"); if (IsRunning(handoff.ChildPid, handoff.ChildStartTicks, target)) using (Process child = Process.GetProcessById(handoff.ChildPid)) { child.Kill(); child.WaitForExit(5000); } }
                    catch { }
                    try { handoff.Phase = "RolledBack"; HubRuntime.WriteJson(root, handoffPath, handoff); } catch { }
                    // Restarts the stable entry with "--hub" only when restartPrevious is set and
                    // the old launcher is no longer running.
                    if (restartPrevious && !IsRunning(handoff.ParentPid, handoff.ParentStartTicks, null))
                        try { ProcessStartInfo previous = new ProcessStartInfo(Path.Combine(root, "GarveNia.exe"), "--hub"); previous.UseShellExecute = false; previous.WorkingDirectory = root; using (Process.Start(previous)) { } } catch { }
                }
                return 1;
            }
        }

        /// <summary>
        /// Returns null when no acknowledgement exists yet and throws on any mismatch, which sends
        /// Run into rollback instead of waiting.
        /// </summary>
        private static HubRuntimeAck ReadAck(string root, HubRuntimeHandoff handoff, HubPackageRelease release, string expected)
        {
            // The acknowledgement file is limited to 4096 bytes.
            HubRuntimeAck ack = HubRuntime.ReadJson<HubRuntimeAck>(root, AckPath(root, handoff), 4096);
            if (ack == null) return null;
            // The pid comparison is skipped while ChildPid is zero, but the acknowledging process
            // must still be alive at the expected path.
            if (ack.Schema != 1 || ack.Token != handoff.Token || ack.Executable != expected || ack.Version != release.Version.ToString(4)
                || (handoff.ChildPid != 0 && (handoff.ChildPid != ack.Pid || handoff.ChildStartTicks != ack.StartTicks)) || !IsRunning(ack.Pid, ack.StartTicks, expected))
                throw new IOException("The launcher health acknowledgement does not belong to the requested live process.");
            return ack;
        }

        private static void Note(string root, string message)
        {
            // Appends one line per message with an ISO 8601 UTC timestamp; failures are ignored so
            // logging never changes an update's outcome.
            try { string path = Path.Combine(HubRuntime.StateDirectory(root), "update.log"); HubRuntime.CleanPath(root, path); File.AppendAllText(path, DateTime.UtcNow.ToString("o") + " " + message + Environment.NewLine); }
            catch { }
        }
    }

    // Plain data crossing the UI/background-worker boundary.
    public sealed class HubUpdateView
    {
        public string Version { get; set; }
        public string AvailableVersion { get; set; }
        /// <summary>
        /// State starts as "idle" and Summary as the check prompt until the worker fills them in.
        /// </summary>
        public string State { get; set; } = "idle";
        public string Summary { get; set; } = "Check for launcher updates.";
        public string Notes { get; set; } = "";
        /// <summary>
        /// Nullable, so a view can carry no percentage at all.
        /// </summary>
        public int? Progress { get; set; }
        public bool CanUpdate { get; set; }
        public bool FailedBefore { get; set; }
    }
}
