/*
 * Keeps a crash-recoverable journal for building a client folder in a temporary stage beside its
 * destination, either copied from an existing client ("copy1") or installed from a package
 * ("install1"). The constructor derives a binding key from the source and destination, takes an
 * exclusive lock file in the recovery store and fixes the journal path. Either Load resumes an
 * earlier stage whose recorded directory identity still matches, or Start retires the old record
 * and reserves a fresh stage. As work proceeds, Record, PrepareDirectory and the preparation
 * methods append flushed lines, so a later run can tell which files and folders in the stage it
 * created. Win32 handle calls pin, identify and unlink those objects, and Forget or MarkFinishing
 * close out the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Norrimex.Updater;
using Microsoft.Win32.SafeHandles;

namespace GarveNia {
    /// <summary>
    /// Each instance serves one destination, and it must be disposed because it holds the lock file
    /// and possibly an open journal writer.
    /// </summary>
    internal sealed class HubCopyRecovery : IDisposable {
        /// <summary>
        /// binding is a hex SHA-256 that ties the journal to one source and destination, and
        /// receipt is store\binding.journal. parent is the destination's folder, where stages are
        /// created as prefix plus a 32-hex GUID.
        /// </summary>
        readonly string parent, receipt, binding, prefix, format, store, destination;
        /// <summary>
        /// These are only passed to the location sidecar by Start; the install constructor leaves
        /// placeSource null.
        /// </summary>
        string placeSource, placeExpansion;
        readonly FileStream lease;
        /// <summary>
        /// This is false when either side is not NTFS or ReFS; Load then never resumes, so every
        /// run starts a fresh stage.
        /// </summary>
        readonly bool stableVolume;
        /// <summary>
        /// Append opens this lazily and keeps it open across appends; KeepEarlierRecord and Forget
        /// close it before touching the journal path.
        /// </summary>
        FileStream journal;
        string stageIdentity;
        /// <summary>
        /// Copied files are keyed by the FileKey of their relative path; a null Hash means the
        /// journal recorded "-".
        /// </summary>
        readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        /// <summary>
        /// Subdirectories this journal created, keyed like entries and mapped to the identity read
        /// from their handle.
        /// </summary>
        readonly Dictionary<string, string> folders = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Holds install1 output files; each value is either an identity or identity|hash.
        /// </summary>
        readonly Dictionary<string, string> preparedOutputs = new Dictionary<string, string>(StringComparer.Ordinal);
        internal const string KeptExtension = ".kept";

        /// <summary>
        /// Every CreateFileW call below uses creation mode 3 (OPEN_EXISTING), so it only opens
        /// objects that already exist.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern SafeFileHandle CreateFileW(string file, uint access, FileShare sharing, IntPtr security, uint creation, uint flags, IntPtr template);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateDirectoryW(string path, IntPtr security);
        /// <summary>
        /// The first overload uses information class 0 (FILE_BASIC_INFO) for times and attributes.
        /// The second uses class 4 (FILE_DISPOSITION_INFO), whose single byte marks the object for
        /// deletion when its last handle closes.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref BasicInfo data, uint size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetFileInformationByHandle(SafeFileHandle file, int kind, ref byte flag, uint size);

        /// <summary>
        /// Callers set this before Start, which passes it to the location sidecar.
        /// </summary>
        internal string PlaceName { get; set; }

        /// <summary>
        /// Holds the full path of the stage folder; it stays null until Load or Start assigns it.
        /// </summary>
        internal string Stage { get; private set; }

        /// <summary>
        /// Holds the digest from the latest install1 "prepared" line; a later "preparing" line
        /// clears it.
        /// </summary>
        internal string PreparedDigest { get; private set; }

        /// <summary>
        /// Becomes true once an install1 "preparing" line is written or read; write and gone lines
        /// are accepted only after that.
        /// </summary>
        internal bool BaseVerified { get; private set; }

        /// <summary>
        /// The binding joins the hub client's Id, the upper-cased source root and that root's
        /// directory identity, so the same path pointing at a different folder gets a different
        /// journal.
        /// </summary>
        internal HubCopyRecovery(string store, HubClient source, string root, string destination)
            : this(store, destination, source.Id + "\n" + root.ToUpperInvariant() + "\n" + DirectoryId(root), ".norrimex-copy-", "copy1", StableVolume(root), root) {
            placeSource = source.Id;
            placeExpansion = source.Expansion;
        }
        /// <summary>
        /// The binding covers origin, expansion, locale and package SHA-256, so any package change
        /// starts a new journal; the source side counts as stable.
        /// </summary>
        internal HubCopyRecovery(string store, string destination, HubClientPackage package, string origin)
            : this(store, destination, origin + "\n" + package.Expansion + "\n" + package.Locale + "\n" + package.Sha256, ".norrimex-client-", "install1", true, null) {
            placeExpansion = package.Expansion;
        }
        HubCopyRecovery(string store, string destination, string sourceBinding, string prefix, string format, bool stableSource, string sourceRoot) {
            parent = Path.GetDirectoryName(destination);
            // && binds before ||, so the source root is tested only when one is given, while the
            // destination is always tested.
            bool clientOverlapsStore = sourceRoot != null && HubClientDuplicator.Overlaps(store, sourceRoot) || HubClientDuplicator.Overlaps(store, destination);
            if (clientOverlapsStore) throw new IOException("The client cannot contain the launcher's recovery folder.");
            CheckParents(store);
            Directory.CreateDirectory(store);
            // This check runs again because CreateDirectory may have made ancestors that the first
            // pass could not inspect.
            CheckParents(store);
            this.prefix = prefix;
            this.format = format;
            stableVolume = stableSource && StableVolume(destination);
            // Upper-casing makes the destination key case-insensitive; for example, C:\Games\X and
            // c:\games\x share one lock and one journal.
            string clientKey = Key(destination.ToUpperInvariant());
            binding = Key(sourceBinding + "\n" + clientKey);
            receipt = Path.Combine(store, binding + ".journal");
            this.store = store;
            this.destination = destination;
            // The lock name comes from the destination alone, so runs aimed at one destination
            // collide even with different sources; FileShare.None makes the second open fail while
            // the first holds it.
            string lockPath = Path.Combine(store, clientKey + ".lock");
            HubClientDuplicator.RefuseLink(lockPath);
            // A copy1 lease file disappears when closed, while an install1 lease stays on disk.
            var lockOptions = format == "install1" ? FileOptions.None : FileOptions.DeleteOnClose;
            lease = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096, lockOptions);
            if (format == "install1") {
                try {
                    // The lease persists but remains zero bytes. Between
                    // runs the file is unlocked and the next launcher opens
                    // it with delete disabled; never delete and recreate it.
                    HubLibrary.RefuseSharedWritableFile(lease, lockPath);
                    if (lease.Length != 0) throw new IOException("The install lease contains independent data.");
                } catch {
                    // The lock is released before rethrowing, because a throwing constructor gives
                    // the caller nothing to dispose.
                    lease.Dispose();
                    throw;
                }
            }
        }
        /// <summary>
        /// Returns the hex SHA-256 of the UTF-8 text, always 64 lowercase characters, which is the
        /// width Load checks for keys.
        /// </summary>
        internal static string Key(string value) {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
        }
        /// <summary>
        /// For example, bytes {0xAB, 0x01} become "AB-01" and then "ab01".
        /// </summary>
        internal static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Upper-casing first makes keys ignore case, so a\B.txt and A\b.TXT map to one entry.
        /// </summary>
        internal static string FileKey(string relative) { return Key(relative.ToUpperInvariant()); }

        /// <summary>
        /// Reads the file system of the path's drive root; only NTFS and ReFS count as stable.
        /// </summary>
        static bool StableVolume(string path) {
            string format = new DriveInfo(Path.GetPathRoot(path)).DriveFormat;
            return format.Equals("NTFS", StringComparison.OrdinalIgnoreCase) || format.Equals("ReFS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reopens the destination after the stage has been moved there and requires the identity
        /// recorded for the stage. On success the caller owns the returned handle.
        /// </summary>
        internal SafeFileHandle PinDestination(string path) {
            SafeFileHandle handle = PinDirectory(path);
            try {
                if (HubLibrary.CopyIdentity(handle, true) != stageIdentity) throw new IOException("The completed client folder was replaced.");
                return handle;
            } catch {
                handle.Dispose();
                throw;
            }
        }

        internal static SafeFileHandle PinDirectory(string path) { string identity; return PinDirectory(path, out identity, false); }

        /// <summary>
        /// Flags 0x02200000 combine backup semantics, which is needed to open a directory, with
        /// opening a reparse point itself rather than its target. With preventRename the handle
        /// requests traverse access, so a share mode without delete sharing blocks renaming while
        /// it is open.
        /// </summary>
        internal static SafeFileHandle PinDirectory(string path, out string identity, bool preventRename) {
            CheckParents(path);
            var handle = CreateFileW(path, (uint)(preventRename ? 0x20 : 0), FileShare.ReadWrite, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
            try { identity = HubLibrary.CopyIdentity(handle, true); return handle; } catch { handle.Dispose(); throw; }
        }

        /// <summary>
        /// A zero-access open with full sharing only reads the identity and does not block other
        /// handles.
        /// </summary>
        static string DirectoryId(string folder) {
            using (var handle = CreateFileW(folder, 0, FileShare.Read | FileShare.Write | FileShare.Delete, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero))
                return HubLibrary.CopyIdentity(handle, true);
        }

        // Private files must not be inherited either. They remain readable
        // until cleanup so the journal can be checked, then unlinking is
        // restricted to the exact file handle whose identity was recorded.
        internal static FileStream OpenOwnedFile(string path, bool remove, FileShare sharing = FileShare.None) {
            CheckParents(Path.GetDirectoryName(path));
            // Access is generic read plus write-attributes, with delete added when remove is set;
            // flag 0x00200000 opens a reparse point itself rather than following it.
            var handle = CreateFileW(path, 0x80000100u | (remove ? 0x00010000u : 0), sharing, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
            if (handle.IsInvalid) { handle.Dispose(); throw new IOException("A temporary client file is in use or inaccessible."); }
            // Mono's FileStream leaves a handle it is given open on Dispose, so there it owns the raw handle.
#pragma warning disable 618
            if (Type.GetType("Mono.Runtime") != null) { IntPtr raw = handle.DangerousGetHandle(); handle.SetHandleAsInvalid(); return new FileStream(raw, FileAccess.Read, true, 1); }
#pragma warning restore 618
            // A buffer size of 1 turns off FileStream's own buffering.
            return new FileStream(handle, FileAccess.Read, 1);
        }
        /// <summary>
        /// modified is a FILETIME value; zero in a timestamp field leaves that time unchanged.
        /// </summary>
        internal static void SetMetadata(FileStream file, long modified, FileAttributes attributes) {
            var info = new BasicInfo { Modified = modified, Attributes = (uint)attributes };
            if (!SetFileInformationByHandle(file.SafeFileHandle, 0, ref info, (uint)Marshal.SizeOf(typeof(BasicInfo))))
                throw new IOException("Could not restore a copied file's attributes.");
        }
        /// <summary>
        /// Attributes are reset to Normal first because a read-only file cannot be marked for
        /// deletion, and the 0 keeps its modified time. The handle needs delete access, which
        /// OpenOwnedFile grants when remove is set.
        /// </summary>
        internal static void Remove(FileStream file) {
            SetMetadata(file, 0, FileAttributes.Normal);
            UnlinkFile(file);
        }
        /// <summary>
        /// Sets delete-on-close on this exact handle, so the unlink reaches the recorded object
        /// even if another file is placed at the same path.
        /// </summary>
        internal static void UnlinkFile(FileStream file) {
            byte disposition = 1;
            if (!SetFileInformationByHandle(file.SafeFileHandle, 4, ref disposition, 1))
                throw new IOException("Could not retire an owned temporary client file.");
        }
        /// <summary>
        /// Opens the directory with delete access, checks the recorded identity, then marks it for
        /// deletion. Windows refuses this for a non-empty directory, and removal takes effect when
        /// the using block closes the handle.
        /// </summary>
        internal static void RemoveEmptyDirectory(string path, string expectedIdentity) {
            CheckParents(Path.GetDirectoryName(path));
            using (var handle = CreateFileW(path, 0x00010000, FileShare.ReadWrite, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero)) {
                if (HubLibrary.CopyIdentity(handle, true) != expectedIdentity) throw new IOException("The temporary directory changed during cleanup.");
                byte disposition = 1;
                if (!SetFileInformationByHandle(handle, 4, ref disposition, 1))
                    throw new IOException("The temporary directory is in use or contains independent files.");
            }
        }
        /// <summary>
        /// An empty relative path means the stage itself; any other folder must have been recorded
        /// by PrepareDirectory or by a loaded dir line.
        /// </summary>
        internal void RemoveDirectory(string relative) {
            if (string.IsNullOrEmpty(relative)) { RemoveEmptyDirectory(Stage, stageIdentity); return; }
            string identity;
            if (!folders.TryGetValue(FileKey(relative), out identity))
                throw new IOException("This temporary directory has no ownership record.");
            RemoveEmptyDirectory(Path.Combine(Stage, relative), identity);
        }

        /// <summary>
        /// Walks from the folder through each ancestor up to the drive root and applies RefuseLink
        /// to each one.
        /// </summary>
        internal static void CheckParents(string folder) {
            for (DirectoryInfo d = new DirectoryInfo(folder); d != null; d = d.Parent)
                HubClientDuplicator.RefuseLink(d.FullName);
        }
        /// <summary>
        /// Throws when the stage path now resolves to a different directory than the one in the
        /// journal header.
        /// </summary>
        internal void CheckStage() {
            CheckParents(Stage);
            if (DirectoryId(Stage) != stageIdentity) throw new IOException("The temporary client folder changed.");
        }
        /// <summary>
        /// Returns true only if the header matches this format and binding, the stage still exists
        /// with its identity, and every later line parses. Any malformed line rejects the whole
        /// journal. The header has the form format|binding|32-hex GUID|48-hex identity.
        /// </summary>
        internal bool Load() {
            if (!stableVolume || !File.Exists(receipt)) return false;
            HubClientDuplicator.RefuseLink(receipt);
            using (var file = new FileStream(receipt, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(file, Encoding.ASCII, false)) {
                HubLibrary.RefuseSharedWritableFile(file, receipt);
                // Journals larger than 128 MiB are not resumed.
                if (file.Length > 128 * 1024 * 1024) return false;
                string[] fields = (reader.ReadLine() ?? "").Split(new[] { '|' });
                Guid id;
                if (fields.Length != 4 || fields[0] != format || fields[1] != binding || !Guid.TryParseExact(fields[2], "N", out id) || !IsHex(fields[3], 48)) return false;
                // Stage and stageIdentity are set before the existence check, so after a false
                // result they can still hold stale values until Start replaces them.
                Stage = Path.Combine(parent, prefix + fields[2]);
                stageIdentity = fields[3];
                if (!Directory.Exists(Stage)) return false;
                CheckStage();
                string line;
                while ((line = reader.ReadLine()) != null) {
                    var parts = line.Split(new[] { '|' });
                    // A "preparing" line starts a new preparation round and voids any earlier
                    // sealed digest.
                    if (format == "install1" && line == "preparing") { BaseVerified = true; PreparedDigest = null; continue; }
                    // Before a preparing line, write and gone lines fall through to the entry
                    // check below, fail it and reject the journal.
                    if (format == "install1" && BaseVerified && parts.Length == 2 && parts[0] == "gone" && IsHex(parts[1], 64)) {
                        preparedOutputs.Remove(parts[1]);
                        continue;
                    }
                    if (format == "install1" && BaseVerified && (parts.Length == 3 || parts.Length == 4) && parts[0] == "write" && IsHex(parts[1], 64) && IsHex(parts[2], 48) && (parts.Length == 3 || IsHex(parts[3], 64))) {
                        // A four-part write line is stored as identity|hash, the same form
                        // MatchesPreparedObject builds for copied entries.
                        preparedOutputs[parts[1]] = parts.Length == 3 ? parts[2] : parts[2] + "|" + parts[3];
                        continue;
                    }
                    if (format == "install1" && parts.Length == 2 && parts[0] == "prepared" && IsHex(parts[1], 64)) { PreparedDigest = parts[1]; continue; }
                    // When a key repeats, the later line wins, which follows the order Append
                    // wrote them.
                    if (parts.Length == 3 && parts[0] == "dir" && IsHex(parts[1], 64) && IsHex(parts[2], 48)) { folders[parts[1]] = parts[2]; continue; }
                    // A plain entry line holds a 64-hex file key, a 48-hex identity, and either a
                    // 64-hex hash or "-".
                    if (parts.Length != 3 || !IsHex(parts[0], 64) || !IsHex(parts[1], 48) || (parts[2] != "-" && !IsHex(parts[2], 64))) return false;
                    entries[parts[0]] = new Entry { Identity = parts[1], Hash = parts[2] == "-" ? null : parts[2] };
                }
                return true;
            }
        }
        /// <summary>
        /// Only lowercase hex passes, which matches Hex's output; for example, "AB" fails while
        /// "ab" passes.
        /// </summary>
        static bool IsHex(string value, int width) {
            if (value.Length != width) return false;
            foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }
        /// <summary>
        /// The new stage is adopted and every in-memory record cleared only after the journal
        /// header is durably written.
        /// </summary>
        internal void Start() {
            KeepEarlierRecord();
            string guid = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(parent, prefix + guid);
            // CreateDirectoryW fails if the folder already exists, so an existing folder is never
            // adopted as the stage.
            if (!CreateDirectoryW(folder, IntPtr.Zero)) throw new IOException("Could not reserve a new temporary client folder.");
            try {
                string folderIdentity = DirectoryId(folder);
                // Writing the whole header replaces any journal still at the path, such as one
                // KeepEarlierRecord left in place because its header did not match.
                AtomicFile.Write(receipt, Encoding.ASCII.GetBytes(format + "|" + binding + "|" + guid + "|" + folderIdentity + "\n"));
                try {
                    HubStorageList.WriteWhere(receipt, folder, destination, placeSource, placeExpansion, PlaceName);
                } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) {
                    // The durable journal carries the frozen Launch command;
                    // the next list rebuilds its cosmetic sidecar.
                }
                Stage = folder;
                stageIdentity = folderIdentity;
                entries.Clear();
                folders.Clear();
                preparedOutputs.Clear();
                BaseVerified = false;
                PreparedDigest = null;
            } catch {
                // A non-recursive delete is enough here because nothing has been written into the
                // new folder yet.
                Directory.Delete(folder, false);
                throw;
            }
        }
        /// <summary>
        /// A previous journal whose stage still exists is copied into the store as
        /// prefix+GUID+.kept, and then the live journal is deleted. Only the format and GUID are
        /// compared, not the binding.
        /// </summary>
        void KeepEarlierRecord() {
            if (!File.Exists(receipt)) return;
            HubClientDuplicator.RefuseLink(receipt);
            string first;
            using (var file = new FileStream(receipt, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(file, Encoding.ASCII, false)) first = reader.ReadLine() ?? "";
            string[] fields = first.Split(new[] { '|' });
            Guid id;
            if (fields.Length != 4 || fields[0] != format || !Guid.TryParseExact(fields[2], "N", out id)) return;
            string old = Path.Combine(parent, prefix + fields[2]);
            if (!Directory.Exists(old)) return;
            // Close the active journal's writer before copying or deleting
            // its path. Otherwise this process could append to the retained
            // record and then discard the bytes it just wrote.
            if (journal != null) {
                journal.Dispose();
                journal = null;
            }
            string keptReceipt = Path.Combine(store, prefix + fields[2] + KeptExtension);
            HubClientDuplicator.RefuseLink(keptReceipt);
            File.Copy(receipt, keptReceipt, true);
            // For example, the path "C:\a" is written as where|433a5c61.
            File.AppendAllText(keptReceipt, "where|" + Hex(Encoding.UTF8.GetBytes(old)) + "\n", Encoding.ASCII);
            File.Delete(receipt);
        }
        /// <summary>
        /// The key must already be a FileKey hash; unknown keys give null.
        /// </summary>
        internal Entry Known(string key) { Entry e; return entries.TryGetValue(key, out e) ? e : null; }
        /// <summary>
        /// A preparing line is appended only when the state changes: no round has begun yet, or a
        /// sealed digest is being voided. Repeated calls within one round add nothing.
        /// </summary>
        internal void BeginPreparation() {
            if (!BaseVerified || PreparedDigest != null) Append("preparing");
            BaseVerified = true;
            PreparedDigest = null;
        }
        internal void RecordOutput(string relative, string identity) {
            string key = FileKey(relative);
            string old;
            // An unchanged identity writes nothing, so repeating a step leaves the journal as it
            // was.
            if (preparedOutputs.TryGetValue(key, out old) && old == identity) return;
            Append("write|" + key + "|" + identity);
            preparedOutputs[key] = identity;
        }
        internal void ForgetOutput(string relative) {
            string key = FileKey(relative);
            // Only outputs this journal recorded get a gone line.
            if (!preparedOutputs.ContainsKey(key)) return;
            Append("gone|" + key);
            preparedOutputs.Remove(key);
        }
        /// <summary>
        /// Prepared outputs are checked first, then created folders, then copied files. A copied
        /// file matches only if it has a hash; for example, entry (X, H) matches "X|H" but not "X".
        /// </summary>
        internal bool MatchesPreparedObject(string path, string identity) {
            string key = FileKey(path);
            string output;
            if (preparedOutputs.TryGetValue(key, out output)) return output == identity;
            string folder;
            if (folders.TryGetValue(key, out folder)) return folder == identity;
            Entry entry = Known(key);
            return entry != null && entry.Hash != null && entry.Identity + "|" + entry.Hash == identity;
        }
        /// <summary>
        /// Returns true when the paths cover every copied file and every prepared output; recorded
        /// folders are not required.
        /// </summary>
        internal bool IncludesRecordedObjects(IEnumerable<string> paths) {
            HashSet<string> keys = new HashSet<string>(paths.Select(path => FileKey(path)));
            return keys.IsSupersetOf(entries.Keys) && keys.IsSupersetOf(preparedOutputs.Keys);
        }
        internal void SealPrepared(string digest) { if (PreparedDigest != digest) { Append("prepared|" + digest); PreparedDigest = digest; } }
        internal int FileCount { get { return entries.Count; } }
        internal int FolderCount { get { return folders.Count; } }
        /// <summary>
        /// The key is used as given, without hashing; a null hash is written as "-" so that Load
        /// reads it back as null.
        /// </summary>
        internal void Record(string key, FileStream file, string hash) {
            string identity = HubLibrary.CopyIdentity(file.SafeFileHandle, false);
            Append(key + "|" + identity + "|" + (hash ?? "-"));
            entries[key] = new Entry { Identity = identity, Hash = hash };
        }
        internal bool OwnsDirectory(string relative) {
            string identity;
            return folders.TryGetValue(FileKey(relative), out identity) && identity == DirectoryId(Path.Combine(Stage, relative));
        }
        /// <summary>
        /// An existing folder is accepted only if this journal created it; otherwise one level is
        /// created and its identity is recorded.
        /// </summary>
        internal void PrepareDirectory(string relative) {
            string folder = Path.Combine(Stage, relative);
            CheckParents(Path.GetDirectoryName(folder));
            if (Directory.Exists(folder)) { if (!OwnsDirectory(relative)) throw new IOException("The temporary copy contains an independent directory."); return; }
            if (!CreateDirectoryW(folder, IntPtr.Zero)) throw new IOException("Could not create a directory in the client copy.");
            string key = FileKey(relative), identity = DirectoryId(folder);
            Append("dir|" + key + "|" + identity);
            folders[key] = identity;
        }
        /// <summary>
        /// The file must already exist from Start. Each line goes at the current end and is flushed
        /// to disk before returning, so a crash loses at most the line being written.
        /// </summary>
        void Append(string line) {
            if (journal == null) journal = new FileStream(receipt, FileMode.Open, FileAccess.Write, FileShare.Read);
            journal.Seek(0, SeekOrigin.End);
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\n"); journal.Write(bytes, 0, bytes.Length); journal.Flush(true);
        }
        /// <summary>
        /// Deletes the journal and its .where sidecar and ignores any failure to delete them.
        /// </summary>
        internal void Forget() {
            if (journal != null) journal.Dispose();
            journal = null;
            try { File.Delete(receipt); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            try { File.Delete(Path.ChangeExtension(receipt, ".where")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        internal void MarkFinishing(string destination, string name, string expansion, string copyFrom, string package = null) {
            // The finished client is recorded under the stage identity as "download" for install1
            // and "copy" otherwise.
            HubFinishedClients.Write(store, format == "install1" ? "download" : "copy", destination, stageIdentity, name, expansion, copyFrom, package);
        }
        internal void ForgetFinished(string destination) { HubFinishedClients.Discard(store, destination); }
        /// <summary>
        /// The lease is released even if closing the journal throws.
        /// </summary>
        public void Dispose() { try { if (journal != null) journal.Dispose(); } finally { lease.Dispose(); } }
        internal sealed class Entry { internal string Identity, Hash; }
        /// <summary>
        /// Follows the FILE_BASIC_INFO layout: four 64-bit timestamps and then the attribute word.
        /// </summary>
        struct BasicInfo { internal long Created, Accessed, Modified, Changed; internal uint Attributes; }
    }
}
