/*
 * Builds the list of cards for leftover launcher storage and removes the data behind one card on
 * request. Scan collects several kinds of card: each owned client's backups and world download
 * state, work folders and kept archives beside clients and journal stages, the cache's archives
 * and saved downloads, and finished clients in the copy and install stores. It then gives every
 * card an ID derived from its target and record. Remove takes a card from an earlier scan and
 * checks the live state again before deleting: the client must still be idle, the journal must
 * still match the folder, and Walk must find no linked entries. Journals are line files read by
 * ReadJournal, with optional .where JSON sidecars written by WriteWhere. Saved downloads are
 * classified by matching their names against sha-size keys built from each client's accepted
 * release manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Norrimex.Updater;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    /// <summary>
    /// Makes unfinished work visible and removable. Nothing here guesses: owned work folders
    /// have a journal whose identity must still match before a launcher component resumes or
    /// removes it, and every removal first proves the walked tree is only what the launcher
    /// made. Anything unrecognised is left in place and reported instead of deleted.
    /// </summary>
    internal static class HubStorageList
    {
        /// <summary>
        /// One card as serialised to JSON. The JsonIgnore members stay on this side and carry what
        /// Remove and the add action need. Target and Record feed the card ID, and Kind picks the
        /// removal path in Remove.
        /// </summary>
        internal sealed class Item
        {
            public string Id { get; set; }
            public string Kind { get; set; }
            public string ClientId { get; set; }
            public string Label { get; set; }
            public string Folder { get; set; }
            public long Bytes { get; set; }
            public string When { get; set; }
            public bool CanResume { get; set; }
            public bool CanAdd { get; set; }
            public bool CanRemove { get; set; }
            public string Note { get; set; }
            public string Group { get; set; }
            /// <summary>
            /// A command object that continues the work when present. It is only set for unfinished
            /// copies and downloads that have a live, non-kept journal and a known destination.
            /// </summary>
            public JObject Resume { get; set; }
            [JsonIgnore] internal string Target { get; set; }
            /// <summary>
            /// Depends on the kind: the journal path, the backup generation, the archive's lock
            /// path, the saved-download kind, or the finished client's record.
            /// </summary>
            [JsonIgnore] internal string Record { get; set; }
            [JsonIgnore] internal HubFinishedClients.Found Finished { get; set; }
            [JsonIgnore] internal List<SharedPayloadCache.StoredDownload> Downloads { get; set; }
        }

        /// <summary>
        /// Roots searched by Scan: the copy and install journal stores, the shared cache, and the
        /// profile folder, whose children are also checked for work folders.
        /// </summary>
        internal sealed class Places
        {
            internal string Copies;
            internal string Installs;
            internal string Cache;
            internal string Profile;
        }

        /// <summary>
        /// Contents of a journal's .where sidecar (schema 1), saying where the work was headed and
        /// what is needed to resume it.
        /// </summary>
        private sealed class Place
        {
            internal string Stage;
            internal string Destination;
            internal string Source;
            internal string Expansion;
            internal string Name;
        }

        /// <summary>
        /// Parsed journal. Files and Writes map a 64-hex file key to an identity and an optional
        /// digest, and Folders maps a folder key to its identity. Kept marks a .kept journal, which
        /// is listed but never offered for resume.
        /// </summary>
        private sealed class Journal
        {
            internal string Path;
            internal string Format;
            internal string Id;
            internal string Identity;
            internal string Stage;
            internal bool Kept;
            internal Place Where;
            internal readonly Dictionary<string, string[]> Files = new Dictionary<string, string[]>(StringComparer.Ordinal);
            internal readonly Dictionary<string, string[]> Writes = new Dictionary<string, string[]>(StringComparer.Ordinal);
            internal readonly Dictionary<string, string> Folders = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// Writes is consulted before Files, and the first table whose entry for the key
            /// carries this identity decides. An entry with no digest, or with "-", is accepted on
            /// identity alone; otherwise the digest delegate runs, so a file is hashed only when
            /// the journal recorded a digest to compare. A key found in neither table, or only with
            /// another identity, is not owned.
            /// </summary>
            internal bool Owns(string key, string identity, Func<string> digest)
            {
                foreach (Dictionary<string, string[]> table in new[] { Writes, Files })
                {
                    string[] f;
                    if (!table.TryGetValue(key, out f) || f[0] != identity) continue;
                    return f.Length < 2 || f[1] == "-" || f[1] == digest();
                }
                return false;
            }
        }

        /// <summary>
        /// Path.ChangeExtension turns "run.journal" into "run.where", so the writer and the reader
        /// of the sidecar find the same file.
        /// </summary>
        internal const string WhereExtension = ".where";
        private const string Busy = "Close the game and wait for this client's current work to finish first.";

        /// <summary>Group that every saved download card belongs to.</summary>
        internal const string SavedDownloadsGroup = "Saved downloads";

        /// <summary>
        /// 8 MiB (8 × 2^20 = 8,388,608 bytes), the largest locator or manifest that ReadSmall will
        /// load.
        /// </summary>
        private const long MaximumReleaseRecord = 8L << 20;

        internal static List<Item> Scan(IReadOnlyCollection<HubClient> clients, Places places,
            Func<HubClient, bool> idle, CancellationToken cancel)
        {
            List<Item> items = new List<Item>();
            // Desktop preview clients are skipped for backups, world downloads, copy sources and
            // finished-client matching. AddSavedDownloads still receives the full client list.
            List<HubClient> owned = clients.Where(delegate (HubClient client) { return !client.DesktopPreview; }).ToList();
            foreach (HubClient client in owned)
            {
                cancel.ThrowIfCancellationRequested();
                // A missing or linked client folder adds no cards of its own, but its parent
                // folder is still searched below.
                if (!Plain(client.Folder)) continue;
                // Idle is asked once per client, so that client's backup and world cards agree on
                // whether they can be removed.
                bool clientIdle = idle(client);
                AddBackups(items, client, clientIdle);
                AddWorldDownloads(items, client, clientIdle);
            }
            // Journals from both stores are read once here and shared by every work folder match.
            List<Journal> journals = new[] { places.Copies, places.Installs }.SelectMany(delegate (string store) { return Journals(store); }).ToList();
            HashSet<string> parents = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(places.Profile)) parents.Add(places.Profile);
            // Work folders sit beside clients or beside a journal's recorded stage, so the parents
            // of both are searched, along with the profile folder itself.
            foreach (string folder in owned.Select(delegate (HubClient client) { return client.Folder; }).Concat(journals.Select(delegate (Journal journal) { return journal.Stage; })))
            {
                if (string.IsNullOrEmpty(folder)) continue;
                try
                {
                    // The trailing separator is trimmed first. Example: "C:\Games\Client\" gives
                    // the parent "C:\Games"; without the trim, GetDirectoryName would return
                    // "C:\Games\Client".
                    string parent = Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar));
                    if (parent != null) parents.Add(parent);
                }
                catch (Exception exception) when (exception is ArgumentException || exception is NotSupportedException || exception is PathTooLongException) { }
            }
            foreach (string parent in parents)
            {
                cancel.ThrowIfCancellationRequested();
                if (!Plain(parent)) continue;
                string[] children;
                try { children = Directory.GetDirectories(parent); }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { continue; }
                foreach (string folder in children)
                {
                    string name = Path.GetFileName(folder);
                    // Children of a parent that are neither a work folder name nor the client
                    // archive folder are ignored.
                    if (HubClientWorkFolder.IsName(name)) AddWorkFolder(items, folder, journals, owned);
                    else if (string.Equals(name, ".norrimex-client-archive", StringComparison.OrdinalIgnoreCase)) AddArchives(items, folder, true);
                }
            }
            AddArchives(items, places.Cache, false);
            AddSavedDownloads(items, places.Cache, clients, cancel);
            // Finished clients are offered for adding, not removal, so CanRemove stays false on
            // these cards.
            foreach (HubFinishedClients.Found found in HubFinishedClients.Find(new[] { places.Copies, places.Installs }, owned))
            {
                items.Add(new Item { Kind = "finished", Label = "Finished client not in your list: " + found.Name, Folder = found.Folder, Target = found.Folder,
                    Record = found.Record, CanAdd = true, Finished = found, Note = "Add puts it in your client list and checks its files." });
            }
            // Restart and re-scan must not show two cards for one piece of work (stable across runs).
            foreach (Item item in items) item.Id = item.Kind + "-" + HubCopyRecovery.Key((item.Target ?? "").ToUpperInvariant() + "|" + item.Record).Substring(0, 24);
            return items;
        }

        /// <summary>
        /// Adds one card per existing backup generation, and a generation whose set cannot be read
        /// is still listed as unrestorable. Removal needs the client to be idle with no unfinished
        /// update. When both reasons apply, the note gives the update reason rather than the busy
        /// one.
        /// </summary>
        private static void AddBackups(List<Item> items, HubClient client, bool idle)
        {
            BackupVault vault = new BackupVault(client.Folder);
            if (!Plain(vault.Root)) return;
            // Checked once for all generations of this client.
            bool inProgress = UnfinishedUpdate(client.Folder);
            foreach (string generation in vault.Existing())
            {
                string folder = Path.Combine(vault.Root, generation);
                BackupSet set = vault.Read(generation);
                items.Add(new Item { Kind = "backup", ClientId = client.Id, Target = folder, Record = generation, Folder = folder,
                    Bytes = Size(folder), When = set?.CreatedUtc,
                    Label = set == null ? "Unfinished backup that cannot be restored"
                        : "Backup made before update " + set.Generation.ToString(CultureInfo.InvariantCulture),
                    CanRemove = idle && !inProgress,
                    Note = inProgress ? "Kept while an update of this client is unfinished."
                        : idle ? "Lets this client go back if an update goes wrong." : Busy });
            }
        }

        /// <summary>
        /// Adds at most one card per client, totalling the keyed state files and everything under
        /// WorldDownloads. A total of zero adds nothing, and that includes a file list that came
        /// back empty because of an error.
        /// </summary>
        private static void AddWorldDownloads(List<Item> items, HubClient client, bool idle)
        {
            long bytes = WorldDownloadFiles(client.Folder).Sum(delegate (string file) { return Length(file); });
            if (bytes <= 0) return;
            items.Add(new Item { Kind = "world", ClientId = client.Id, Label = "Saved Better world downloads", Bytes = bytes,
                CanRemove = idle, Folder = Path.Combine(InstallLock.DirectoryFor(client.Folder), "WorldDownloads"),
                Target = client.Folder, Note = idle ? "Downloaded again if Better world is chosen later." : Busy });
        }

        /// <summary>
        /// Lists one client's world download files: the state-folder files named as IsWorldKey
        /// expects, plus every file under WorldDownloads. Any IO or access error empties the list,
        /// including the IOException Walk raises for a linked entry, so callers never get only part
        /// of it.
        /// </summary>
        private static List<string> WorldDownloadFiles(string root)
        {
            string stateFolder = InstallLock.DirectoryFor(root);
            List<string> files = new List<string>();
            if (!Plain(stateFolder)) return files;
            try
            {
                files.AddRange(Directory.GetFiles(stateFolder).Where(delegate (string path) { return IsWorldKey(Path.GetFileName(path)); }));
                string downloads = Path.Combine(stateFolder, "WorldDownloads");
                if (Plain(downloads)) files.AddRange(Walk(downloads).Where(delegate (string path) { return !path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal); }));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { files.Clear(); }
            return files;
        }

        private static bool IsWorldKey(string name)
        {
            // Example: "w" followed by 64 lowercase hex characters, 65 characters in all, passes;
            // uppercase hex or any other length does not.
            return name.Length == 65 && name[0] == 'w' && IsHex(name.Substring(1), 64);
        }

        /// <summary>
        /// The folder name decides between a copy and a client download, and the text after the
        /// prefix is the journal ID. A journal counts only when its ID, its format and its recorded
        /// identity all match the folder as pinned now, so a folder recreated under the same name
        /// loses its journal. Without a journal the card is still shown, but it cannot be removed
        /// or resumed.
        /// </summary>
        private static void AddWorkFolder(List<Item> items, string folder, List<Journal> journals, List<HubClient> clients)
        {
            bool copy = Path.GetFileName(folder).StartsWith(".norrimex-copy-", StringComparison.OrdinalIgnoreCase);
            string id = Path.GetFileName(folder).Substring((copy ? ".norrimex-copy-" : ".norrimex-client-").Length);
            string identity = null;
            // The handle is only used to read the identity. If pinning fails, identity stays null,
            // and no journal can match, because ReadJournal only accepts identities of 48 hex
            // characters.
            try { using (SafeFileHandle handle = HubCopyRecovery.PinDirectory(folder, out identity, false)) { } }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { }
            Journal journal = journals.FirstOrDefault(delegate (Journal j) { return j.Id == id && j.Identity == identity && j.Format == (copy ? "copy1" : "install1"); });
            Place place = journal?.Where;
            // A copy the person started is labelled by its source; any other copy says so plainly.
            HubClient source = copy && place?.Source != null ? clients.FirstOrDefault(delegate (HubClient client) { return client.Id == place.Source; }) : null;
            Item item = new Item { Kind = copy ? "copy" : "download", Folder = folder, Target = folder,
                Record = journal?.Path, Bytes = Size(folder), ClientId = source?.Id, CanRemove = journal != null,
                Label = copy ? "Unfinished copy" + (source != null ? " of " + source.Name : "") : "Unfinished client download",
                Note = journal == null ? "Not removed: the launcher cannot prove it made every file here."
                    : place?.Destination != null ? "Meant for " + place.Destination + "." : null };
            // Kept journals, and journals without a destination, give a card with no resume. A
            // copy resumes as a duplicate of its source client and uses the destination's folder
            // name when no name was saved. A download needs the expansion. CanResume then follows
            // whether either command was built.
            if (journal != null && !journal.Kept && place?.Destination != null)
            {
                if (copy && source != null) item.Resume = new JObject { ["command"] = "duplicate", ["id"] = source.Id, ["expansion"] = source.Expansion, ["destination"] = place.Destination, ["name"] = string.IsNullOrWhiteSpace(place.Name) ? Path.GetFileName(place.Destination) : place.Name };
                else if (!copy && place.Expansion != null) item.Resume = new JObject { ["command"] = "downloadClient", ["expansion"] = place.Expansion, ["folder"] = place.Destination, ["name"] = place.Name };
                item.CanResume = item.Resume != null;
            }
            items.Add(item);
        }

        /// <summary>
        /// Reads root/clients/&lt;bucket&gt;/ and lists files named as 64 lowercase hex characters
        /// with .zip (complete) or .part (unfinished). Linked buckets are skipped. Each card's
        /// Record is the matching .lock file, which RemoveArchive holds as its gate.
        /// </summary>
        private static void AddArchives(List<Item> items, string root, bool beside)
        {
            if (string.IsNullOrEmpty(root)) return;
            string archives = Path.Combine(root, "clients");
            if (!Plain(archives)) return;
            string[] buckets;
            try { buckets = Directory.GetDirectories(archives); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { return; }
            foreach (string bucket in buckets.Where(Plain))
            {
                string[] bucketFiles;
                try { bucketFiles = Directory.GetFiles(bucket); } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { continue; }
                foreach (string file in bucketFiles)
                {
                    string name = Path.GetFileName(file);
                    string extension = Path.GetExtension(name);
                    string digest = Path.GetFileNameWithoutExtension(name);
                    // The && tests bind before the ||, so a file is skipped when its extension is
                    // neither .zip nor .part, or when its name part is not 64 hex characters.
                    if (extension != ".zip" && extension != ".part" || !IsHex(digest, 64)) continue;
                    bool complete = extension == ".zip";
                    items.Add(new Item { Kind = "archive", Folder = bucket, Target = file,
                        Record = Path.Combine(bucket, digest + ".lock"), Bytes = Length(file),
                        Label = complete ? "Saved client download" : "Unfinished client download archive", CanRemove = true,
                        Note = complete ? "A client already installed from it does not need it." : "The next download of this client continues from it." });
                }
            }
        }

        /// <summary>Removes one entry.</summary>
        internal static void Remove(Item item, IReadOnlyCollection<HubClient> clients, Func<HubClient, bool> idle)
        {
            // Items come from an earlier scan, so CanRemove is only the first gate. Each branch
            // below checks the live state again before deleting anything.
            if (!item.CanRemove) throw new InvalidOperationException(item.Note ?? "This item cannot be removed.");
            // A missing ClientId, or a client no longer in the list, leaves client null, and the
            // backup and world branches then refuse.
            HubClient client = item.ClientId == null ? null : clients.FirstOrDefault(delegate (HubClient c) { return c.Id == item.ClientId; });
            switch (item.Kind)
            {
                case "backup":
                    // An unfinished update still needs its backups, so the idle and update checks
                    // from the scan are repeated now.
                    if (client == null || !idle(client) || UnfinishedUpdate(client.Folder)) throw new InvalidOperationException(Busy);
                    BackupVault vault = new BackupVault(client.Folder);
                    string refused;
                    // WalkIsClean checks the path from the client folder down to the backup, the
                    // target itself must not be a link, and any refusal reason left set also stops
                    // the removal.
                    if (!FileSystemGuard.WalkIsClean(client.Folder, item.Target, out refused)
                        || FileSystemGuard.IsReparsePoint(item.Target, out refused) || refused != null)
                        throw new IOException(refused ?? "The backup folder could not be checked.");
                    // Only a direct child of the current vault root is removed, so a target that
                    // no longer sits there is left alone.
                    if (!string.Equals(Path.GetDirectoryName(item.Target), vault.Root, StringComparison.OrdinalIgnoreCase)) throw new IOException("The backup folder moved.");
                    // RemoveTree with no predicate walks first, so a link, or more than 300000
                    // entries, throws before the recursive delete.
                    RemoveTree(item.Target, null);
                    break;
                case "world":
                    if (client == null || !idle(client)) throw new InvalidOperationException(Busy);
                    // The list is rebuilt now rather than taken from the card. Every file is
                    // checked before any is deleted, so one blocked path leaves all of them in
                    // place.
                    List<string> files = WorldDownloadFiles(client.Folder);
                    foreach (string file in files)
                    {
                        string blocked;
                        if (!FileSystemGuard.WalkIsClean(client.Folder, file, out blocked)) throw new IOException(blocked);
                    }
                    foreach (string file in files) File.Delete(file);
                    string downloads = Path.Combine(InstallLock.DirectoryFor(client.Folder), "WorldDownloads");
                    // Only emptied folders are removed, deepest first, so anything added since the
                    // list was built keeps its folder.
                    if (Plain(downloads)) RemoveTree(downloads, delegate (string path) { return Directory.GetFileSystemEntries(path).Length == 0; });
                    break;
                case "copy":
                case "download":
                    RemoveWorkFolder(item);
                    break;
                case "archive":
                    RemoveArchive(item);
                    break;
                case "visual":
                case "spare":
                case "older":
                case "prepared":
                case "partial":
                    // TryRemoveStored is tried on every download. The call throws only when none
                    // of them could be removed; when some were in use and others went, it returns
                    // normally.
                    if (item.Downloads.Count(delegate (SharedPayloadCache.StoredDownload download) { return !SharedPayloadCache.TryRemoveStored(download); }) == item.Downloads.Count)
                        throw new IOException("A download or an update is using it right now. Try again once that finishes.");
                    break;
                default:
                    throw new InvalidOperationException("This item cannot be removed.");
            }
        }

        /// <summary>
        /// Removes one work folder on an all-or-nothing basis. Every folder and file under it must
        /// be listed in the journal with its current identity, and a file with a recorded digest
        /// must still hash to it. Nothing is removed until the whole walk passes. Files stay open
        /// from their check to their removal, and folders are then deleted bottom-up without
        /// recursion.
        /// </summary>
        private static void RemoveWorkFolder(Item item)
        {
            // The recorded journal must exist and still name this exact folder and its files,
            // or nothing is ours to remove.
            Journal journal = ReadJournal(item.Record);
            string folderIdentity;
            // Unlike the scan, a pin failure here is not caught; it reaches the caller before
            // anything is touched.
            using (SafeFileHandle handle = HubCopyRecovery.PinDirectory(item.Target, out folderIdentity, false)) { }
            // A vanished journal and a folder with a new identity both stop here, before any file
            // is opened.
            if (journal == null || folderIdentity != journal.Identity)
                throw new IOException("The launcher can no longer prove it made this folder. Nothing was removed.");
            List<string> paths = Walk(item.Target);
            List<FileStream> open = new List<FileStream>();
            // One 1 MiB buffer (1 << 20 = 1,048,576 bytes) is reused by every digest.
            byte[] buffer = new byte[1 << 20];
            try
            {
                foreach (string path in paths)
                {
                    bool directory = path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);
                    // Relies on each walked path starting with Target plus one separator. Example:
                    // with Target C:\W\work and the path C:\W\work\a\b\, the relative part is a\b
                    // after its trailing separator is trimmed, and FileKey turns that into the
                    // journal key.
                    string key = HubCopyRecovery.FileKey(path.Substring(item.Target.Length + 1).TrimEnd(Path.DirectorySeparatorChar));
                    if (directory)
                    {
                        string identity;
                        using (SafeFileHandle folderHandle = HubCopyRecovery.PinDirectory(path.TrimEnd(Path.DirectorySeparatorChar), out identity, false)) { }
                        string owned;
                        string[] write;
                        // A folder belongs to the work when the journal recorded it as a made
                        // folder, or as a write, with the same identity.
                        if (!((journal.Folders.TryGetValue(key, out owned) && owned == identity) || (journal.Writes.TryGetValue(key, out write) && write[0] == identity))) throw new IOException("This folder holds a folder the launcher did not make. Nothing was removed.");
                        continue;
                    }
                    // Requested with FileShare.None and kept in the open list until the end, so
                    // each checked file stays held from its check until its removal.
                    FileStream file = HubCopyRecovery.OpenOwnedFile(path, true, FileShare.None);
                    open.Add(file);
                    string fileIdentity = HubLibrary.CopyIdentity(file.SafeFileHandle, false);
                    // The digest is computed only if Owns needs it, and it reads from this same
                    // open stream.
                    if (!journal.Owns(key, fileIdentity, delegate { return HubInstallArchive.Digest(file, file.Length, buffer, CancellationToken.None, null); }))
                        throw new IOException("This folder holds a file the launcher did not write. Nothing was removed.");
                }
                // Reached only after every entry has passed, so a single file the journal does not
                // own leaves the whole folder as it was.
                foreach (FileStream file in open) HubCopyRecovery.Remove(file);
            }
            finally { foreach (FileStream file in open) file.Dispose(); }
            // Longer paths are deeper, so children are deleted before their parents. The
            // non-recursive Delete fails if anything new has appeared inside.
            foreach (string folder in paths.Where(delegate (string e) { return e.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal); }).OrderByDescending(delegate (string e) { return e.Length; }))
                Directory.Delete(folder.TrimEnd(Path.DirectorySeparatorChar), false);
            // The root is handed to RemoveEmptyDirectory together with the identity checked at the
            // start.
            HubCopyRecovery.RemoveEmptyDirectory(item.Target, folderIdentity);
            // The journal and its sidecar go last, and failures are ignored: the folder is already
            // gone, so a leftover journal has no folder to match here.
            foreach (string file in new[] { journal.Path, Path.ChangeExtension(journal.Path, WhereExtension) })
                try { if (File.Exists(file)) File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Deletes the archive while holding its .lock file open with FileShare.None, creating the
        /// lock file if it is missing. The deletion therefore happens only while this process holds
        /// that file exclusively. Folders are tidied afterwards only for archives kept beside
        /// clients.
        /// </summary>
        private static void RemoveArchive(Item item)
        {
            HubClientInstaller.RefuseAncestors(item.Record);
            using (FileStream gate = new FileStream(item.Record, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                HubLibrary.RefuseSharedWritableFile(gate, item.Record);
                HubClientInstaller.RefuseAncestors(item.Target);
                if (File.Exists(item.Target)) File.Delete(item.Target);
            }
            // Example: for <root>\clients\<bucket>\<hex>.zip, these three are <bucket>, clients
            // and <root>.
            string bucket = Path.GetDirectoryName(item.Target);
            string clients = Path.GetDirectoryName(bucket);
            string root = Path.GetDirectoryName(clients);
            // Folders are tidied only for archives kept beside clients, under
            // .norrimex-client-archive. Archives in the cache leave their folders as they are.
            if (!string.Equals(Path.GetFileName(root), ".norrimex-client-archive", StringComparison.OrdinalIgnoreCase)) return;
            // A bucket that still holds any non-lock file, such as another archive, is left alone.
            if (!Directory.GetFiles(bucket).All(delegate (string path) { return path.EndsWith(".lock", StringComparison.OrdinalIgnoreCase); })) return;
            foreach (string lockFile in Directory.GetFiles(bucket))
                try { File.Delete(lockFile); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Each level is removed only when it is empty, going upward from the bucket, so a
            // folder still shared with other buckets stays.
            foreach (string leftover in new[] { bucket, clients, root })
                if (Directory.Exists(leftover) && Directory.GetFileSystemEntries(leftover).Length == 0) Directory.Delete(leftover, false);
        }

        /// <summary>
        /// Written with the journal a fresh command creates. It says where the work was meant
        /// for, so a card can say so and a later run can continue it. Loss of it only makes the
        /// card unable to resume; it never makes removal less careful.
        /// </summary>
        internal static void WriteWhere(string journal, string stage, string destination, string source,
            string expansion, string name = null)
        {
            // Schema 1 is the only version ReadJournal accepts. A null source or name is stored as
            // JSON null and read back as null.
            JObject meta = new JObject
            {
                ["schema"] = 1, ["stage"] = stage, ["destination"] = destination,
                ["source"] = source, ["expansion"] = expansion, ["name"] = name
            };
            // Written through AtomicFile next to the journal, so run.journal gets run.where.
            AtomicFile.Write(Path.ChangeExtension(journal, WhereExtension), Encoding.UTF8.GetBytes(meta.ToString(Formatting.None)));
        }

        /// <summary>
        /// Reads both .journal and .kept files from one store. Unreadable or malformed journals are
        /// dropped, and a listing error yields none at all.
        /// </summary>
        private static IEnumerable<Journal> Journals(string store)
        {
            if (string.IsNullOrEmpty(store) || !Plain(store)) return Enumerable.Empty<Journal>();
            try
            {
                return Directory.GetFiles(store, "*.journal").Concat(Directory.GetFiles(store, "*.kept"))
                    .Select(ReadJournal).Where(delegate (Journal journal) { return journal != null; }).ToList();
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { return Enumerable.Empty<Journal>(); }
        }

        /// <summary>
        /// Returns null for anything it cannot fully parse, so a journal with even one unknown line
        /// is treated as absent and its folder cannot be removed. Files over 128 MiB (128 &lt;&lt;
        /// 20 bytes) and links are refused before any reading.
        /// </summary>
        private static Journal ReadJournal(string path)
        {
            try
            {
                if (path == null || !File.Exists(path)) return null;
                FileInfo info = new FileInfo(path);
                if (info.Length > (128L << 20) || (info.Attributes & FileAttributes.ReparsePoint) != 0) return null;
                string[] lines;
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream, Encoding.ASCII, false))
                    lines = reader.ReadToEnd().Split('\n').Select(delegate (string l) { return l.TrimEnd('\r'); }).Where(delegate (string l, int i) { return l.Length > 0 || i == 0; }).ToArray();
                string[] header = lines.Length == 0 ? new string[0] : lines[0].Split('|');
                Guid id;
                // The header has four fields: the format, a second field that is not checked, a
                // GUID in N form, and a 48-hex identity. The GUID text is kept as Id and must
                // equal the folder name's suffix.
                if (header.Length != 4 || (header[0] != "copy1" && header[0] != "install1")
                    || !Guid.TryParseExact(header[2], "N", out id) || !IsHex(header[3], 48)) return null;
                Journal journal = new Journal { Path = path, Format = header[0], Id = header[2], Identity = header[3],
                    Kept = path.EndsWith(".kept", StringComparison.OrdinalIgnoreCase) };
                // Record types: "write|key|identity[|extra]" goes to Writes, "dir|key|identity"
                // goes to Folders, and a bare "key|identity|digest-or-dash" goes to Files.
                // "gone|key" drops a write, and "preparing" or "prepared|x" are skipped. Keys are
                // 64 and identities 48 lowercase hex characters.
                foreach (string line in lines.Skip(1))
                {
                    string[] fields = line.Split('|');
                    // Lines are applied in order, so a later gone line undoes an earlier write of
                    // the same key, and a later write replaces an earlier one.
                    if (line.Length == 0 || line == "preparing") continue;
                    if (fields.Length == 2 && fields[0] == "prepared") continue;
                    // A where line holds the stage path as hex of its UTF-8 bytes. IsHex with the
                    // field's own length only checks for non-empty lowercase hex, and the
                    // even-length test ensures whole bytes. Example: "6162" becomes "ab".
                    if (fields.Length == 2 && fields[0] == "where" && IsHex(fields[1], fields[1].Length) && fields[1].Length % 2 == 0)
                        journal.Stage = Encoding.UTF8.GetString(Enumerable.Range(0, fields[1].Length / 2)
                            .Select(delegate (int i) { return Convert.ToByte(fields[1].Substring(i * 2, 2), 16); }).ToArray());
                    else if (fields.Length == 2 && fields[0] == "gone") journal.Writes.Remove(fields[1]);
                    else if ((fields.Length == 3 || fields.Length == 4) && fields[0] == "write" && IsHex(fields[1], 64) && IsHex(fields[2], 48)) journal.Writes[fields[1]] = fields.Skip(2).ToArray();
                    else if (fields.Length == 3 && fields[0] == "dir" && IsHex(fields[1], 64) && IsHex(fields[2], 48)) journal.Folders[fields[1]] = fields[2];
                    else if (fields.Length == 3 && IsHex(fields[0], 64) && IsHex(fields[1], 48) && (fields[2] == "-" || IsHex(fields[2], 64))) journal.Files[fields[0]] = new[] { fields[1], fields[2] };
                    else return null;
                }
                // The sidecar is read only for journals that are not kept, and only when it is at
                // most 8192 bytes. Its stage, when set, overrides one taken from a where line.
                string meta = Path.ChangeExtension(path, WhereExtension);
                if (!journal.Kept && File.Exists(meta) && new FileInfo(meta).Length <= 8192)
                {
                    // A parse error here surfaces as JsonException and fails the whole journal,
                    // not just its sidecar.
                    JObject json = JObject.Parse(File.ReadAllText(meta, Encoding.UTF8));
                    // Only schema 1 fills Where. Any other value leaves Where null, so the card
                    // has no destination and no resume.
                    if ((int?)json["schema"] == 1) journal.Where = new Place { Stage = (string)json["stage"], Destination = (string)json["destination"],
                        Source = (string)json["source"], Expansion = (string)json["expansion"], Name = (string)json["name"] };
                    if (journal.Where?.Stage != null) journal.Stage = journal.Where.Stage;
                }
                return journal;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException || exception is ArgumentException || exception is FormatException || exception is InvalidCastException) { return null; }
        }

        /// <summary>
        /// Lists every entry below root, depth first using a stack; root itself is not included.
        /// Folders carry a trailing separator, which is how callers tell them apart from files. It
        /// throws instead of returning a partial list when it meets a link or passes 300000
        /// entries.
        /// </summary>
        private static List<string> Walk(string root)
        {
            List<string> paths = new List<string>();
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count > 0)
                foreach (string entry in Directory.EnumerateFileSystemEntries(pending.Pop()))
                {
                    FileAttributes attributes = File.GetAttributes(entry);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("A linked file or folder was found, so nothing was removed.");
                    if ((attributes & FileAttributes.Directory) != 0) { paths.Add(entry + Path.DirectorySeparatorChar); pending.Push(entry); }
                    else paths.Add(entry);
                    if (paths.Count > 300000) throw new IOException("This folder holds too many files to check.");
                }
            return paths;
        }

        /// <summary>
        /// With no predicate, the walk serves only as a check before the recursive delete. With a
        /// predicate, each folder below root, deepest first, and then root itself is deleted
        /// non-recursively when the predicate allows it.
        /// </summary>
        private static void RemoveTree(string root, Func<string, bool> keepUnless)
        {
            if (keepUnless == null) { Walk(root); Directory.Delete(root, true); return; }
            foreach (string folder in Walk(root).Where(delegate (string e) { return e.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal); })
                .Select(delegate (string e) { return e.TrimEnd(Path.DirectorySeparatorChar); }).OrderByDescending(delegate (string e) { return e.Length; })
                .Concat(new[] { root })) if (keepUnless(folder)) Directory.Delete(folder, false);
        }

        /// <summary>
        /// Any entry in the client's transactions folder means an update is unfinished. An error
        /// reading that folder is also treated as unfinished, so removal is withheld rather than
        /// allowed.
        /// </summary>
        private static bool UnfinishedUpdate(string root)
        {
            string transactions = Path.Combine(InstallLock.DirectoryFor(root), "transactions");
            try { return Directory.Exists(transactions) && Directory.EnumerateFileSystemEntries(transactions).Any(); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// True for an existing folder that is not itself a link. A file path, a bad path or any
        /// lookup error gives false.
        /// </summary>
        private static bool Plain(string path)
        {
            try { return !string.IsNullOrEmpty(path) && Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0; }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException || exception is NotSupportedException) { return false; }
        }

        /// <summary>
        /// Zero when the size cannot be read.
        /// </summary>
        private static long Length(string file)
        {
            try { return new FileInfo(file).Length; } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { return 0; }
        }

        /// <summary>
        /// Sums the file sizes under the folder. A link anywhere, too many entries or an access
        /// error makes the size 0.
        /// </summary>
        private static long Size(string folder)
        {
            try { return Walk(folder).Where(delegate (string e) { return !e.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal); }).Sum(Length); }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException) { return 0; }
        }

        /// <summary>
        /// Only lowercase hex counts, and a width of zero is always false, so an empty value never
        /// passes.
        /// </summary>
        private static bool IsHex(string value, int width)
        {
            if (value == null || value.Length != width || width == 0) return false;
            foreach (char c in value) if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            return true;
        }

        /// <summary>How the clients' releases use one stored download.</summary>
        private sealed class DownloadUse
        {
            /// <summary>
            /// Set when a release's file list or its catalogue names this download.
            /// </summary>
            internal bool ReleaseFile;
            /// <summary>
            /// Option labels this download serves, shown in card titles.
            /// </summary>
            internal readonly SortedSet<string> Labels = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            /// <summary>
            /// Clients that need this download now.
            /// </summary>
            internal readonly SortedSet<string> Users = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            /// <summary>
            /// Clients whose installed graphics choice is not known yet; they also keep the
            /// download.
            /// </summary>
            internal readonly SortedSet<string> Unchecked = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
            internal bool Kept { get { return Users.Count != 0 || Unchecked.Count != 0; } }
        }

        /// <summary>
        /// Matches each stored cache download against the use gathered from every client that has a
        /// folder, then sorts it into one card kind. Release files and older downloads are pooled
        /// into one group card each, and the rest get their own cards, all under the saved
        /// downloads group. An unfinished update of any client makes every removable card here
        /// unremovable for now.
        /// </summary>
        private static void AddSavedDownloads(List<Item> items, string cache, IReadOnlyCollection<HubClient> clients,
            CancellationToken cancel)
        {
            if (!Plain(cache)) return;
            List<SharedPayloadCache.StoredDownload> all = SharedPayloadCache.ListStored(cache);
            if (all.Count == 0) return;
            Dictionary<string, DownloadUse> uses = new Dictionary<string, DownloadUse>(StringComparer.Ordinal);
            Dictionary<string, Dictionary<string, HashSet<int>>> catalogues =
                new Dictionary<string, Dictionary<string, HashSet<int>>>(StringComparer.Ordinal);
            foreach (HubClient client in clients.Where(delegate (HubClient client) { return !string.IsNullOrEmpty(client.Folder); }))
            {
                cancel.ThrowIfCancellationRequested();
                // ReadReleaseUse fills uses, keyed by sha-size, and caches catalogue source maps
                // so clients sharing a catalogue read it only once.
                ReadReleaseUse(client, cache, uses, catalogues);
            }
            Dictionary<string, SortedSet<string>> patches = InstalledPatches(clients);
            List<string> updating = clients.Where(delegate (HubClient client) { return !string.IsNullOrEmpty(client.Folder) && UnfinishedUpdate(client.Folder); })
                .Select(Name).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
            List<SharedPayloadCache.StoredDownload> releaseFiles = new List<SharedPayloadCache.StoredDownload>();
            List<SharedPayloadCache.StoredDownload> older = new List<SharedPayloadCache.StoredDownload>();
            List<Item> individual = new List<Item>();
            // Largest downloads come first, so cards and group members appear in descending size.
            // The checks below run in order and the first match wins. No use but the same bytes as
            // an installed patch gives spare; partial gives partial; prepared and still needed
            // gives a kept prepared card. Prepared or unused joins older, and a release file joins
            // the kept group. Anything else is a visual option card, removable only when no client
            // keeps it.
            foreach (SharedPayloadCache.StoredDownload download in all.OrderByDescending(delegate (SharedPayloadCache.StoredDownload d) { return d.Bytes; }))
            {
                DownloadUse use;
                // The lookup relies on a stored download's Name having the same sha-size form that
                // Key builds.
                uses.TryGetValue(download.Name, out use);
                string named = use == null ? "" : Named(use);
                SortedSet<string> same;
                if (use == null && patches.TryGetValue(download.Name, out same))
                    individual.Add(Saved("spare", download, "Spare copy of the patch installed in " + string.Join(", ", same), true,
                        "The same bytes as the patch in " + string.Join(", ", same) + ", which stays. It is copied or prepared again if a repair needs it."));
                else if (download.Partial)
                    individual.Add(Saved("partial", download, "Unfinished download" + named, true,
                        "A later download of it continues from here unless it is removed."));
                else if (download.Prepared && use != null && use.Kept)
                    individual.Add(Saved("prepared", download, "Prepared visual patch" + named, false, KeptBecause(use)));
                else if (download.Prepared || use == null) older.Add(download);
                else if (use.ReleaseFile) releaseFiles.Add(download);
                else individual.Add(Saved("visual", download, "Visual option download" + named, !use.Kept,
                    use.Kept ? KeptBecause(use)
                        : "No client in your list has this option chosen. It downloads again if it is chosen later."));
            }
            // The release group is never removable; the older group is removable unless an update
            // is unfinished.
            if (releaseFiles.Count != 0) individual.Add(SavedGroup("kept", cache, releaseFiles, "Game files of your clients' current releases", false, Count(releaseFiles) + " kept, so a new client or a repair needs no download."));
            if (older.Count != 0) individual.Add(SavedGroup("older", cache, older, "Older downloads no client in your list uses", true, Count(older) + " from earlier releases or choices. Any that is needed again is downloaded or prepared again."));
            // Applied after grouping, so it reaches the group cards too. The reason is put in
            // front of the existing note.
            if (updating.Count != 0)
                foreach (Item entry in individual.Where(delegate (Item item) { return item.CanRemove; }))
                {
                    entry.CanRemove = false;
                    entry.Note = "Kept while an update of " + string.Join(", ", updating) + " is unfinished. " + entry.Note;
                }
            items.AddRange(individual);
        }

        private static string Named(DownloadUse use)
        {
            return use.Labels.Count == 0 ? "" : ": " + string.Join(", ", use.Labels);
        }

        /// <summary>
        /// Falls back to the client folder's last name, trimming a trailing separator so
        /// "D:\Games\Client\" gives "Client".
        /// </summary>
        private static string Name(HubClient client)
        {
            return string.IsNullOrWhiteSpace(client.Name) ? Path.GetFileName((client.Folder ?? "").TrimEnd(Path.DirectorySeparatorChar)) : client.Name;
        }

        /// <summary>
        /// Gives "One file" for one download, otherwise the count in the current culture, such as
        /// "3 files".
        /// </summary>
        private static string Count(List<SharedPayloadCache.StoredDownload> downloads)
        {
            return downloads.Count == 1 ? "One file" : downloads.Count.ToString(CultureInfo.CurrentCulture) + " files";
        }

        /// <summary>
        /// Only called for kept uses. With no current users, the unchecked clients are named
        /// instead.
        /// </summary>
        private static string KeptBecause(DownloadUse use)
        {
            return use.Users.Count == 0 ? "Kept until " + string.Join(", ", use.Unchecked) + " checks ready; its visual options are not known yet."
                : "Used by " + string.Join(", ", use.Users) + ", so it is kept.";
        }

        /// <summary>
        /// Record is the kind, so the card ID depends on the kind and on Target, which is the
        /// download's path.
        /// </summary>
        private static Item Saved(string kind, SharedPayloadCache.StoredDownload download, string label, bool removable, string note)
        {
            return new Item { Kind = kind, Group = SavedDownloadsGroup, Label = label, Bytes = download.Bytes,
                When = download.LastWriteUtc.ToString("o", CultureInfo.InvariantCulture), Target = download.Path, Record = kind,
                CanRemove = removable, Note = note, Downloads = new List<SharedPayloadCache.StoredDownload> { download } };
        }

        /// <summary>
        /// Record adds a SHA-256 of the member paths, sorted case-insensitively and joined by
        /// newlines. The group's ID therefore stays the same across scans until its membership
        /// changes.
        /// </summary>
        private static Item SavedGroup(string kind, string cache, List<SharedPayloadCache.StoredDownload> downloads, string label, bool removable, string note)
        {
            return new Item { Kind = kind, Group = SavedDownloadsGroup, Label = label, Bytes = downloads.Sum(delegate (SharedPayloadCache.StoredDownload d) { return d.Bytes; }),
                Folder = cache, Target = cache, Record = kind + "|" + Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(string.Join("\n", downloads.Select(delegate (SharedPayloadCache.StoredDownload d) { return d.Path; }).OrderBy(delegate (string p) { return p; }, StringComparer.OrdinalIgnoreCase)))),
                CanRemove = removable, Note = note, Downloads = downloads };
        }

        /// <summary>
        /// Files whose installed bytes are the same picked patch: the SHA and size from a client's diagnostic report.
        /// </summary>
        private static Dictionary<string, SortedSet<string>> InstalledPatches(IEnumerable<HubClient> clients)
        {
            // Keys use the same sha-size form as Key. Clients without a well-formed observed
            // SHA-256, or without a positive size, for their patch entry are left out.
            Dictionary<string, SortedSet<string>> result = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
            foreach (HubClient client in clients)
            {
                HubFileIdentity file = client.DiagnosticFiles?.FirstOrDefault(delegate (HubFileIdentity entry) { return entry.File == "patch"; });
                if (file == null || !Hashing.IsWellFormedSha256(file.Observed) || file.Size <= 0) continue;
                string key = file.Observed + "-" + file.Size.ToString(CultureInfo.InvariantCulture);
                SortedSet<string> set;
                if (!result.TryGetValue(key, out set)) result[key] = set = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
                set.Add(Name(client));
            }
            return result;
        }

        /// <summary>
        /// Records which stored downloads one client's accepted release needs. The locator
        /// accepted.json must name a generation above zero and the manifest's SHA-256.
        /// accepted-&lt;generation&gt;.json is used only when its bytes hash to that value, and any
        /// read or parse error leaves this client out entirely. Release files and the catalogue
        /// count as used by this client. Graphics pieces are labelled, and counted only for options
        /// the client has chosen or may still have.
        /// </summary>
        private static void ReadReleaseUse(HubClient client, string cache, Dictionary<string, DownloadUse> uses,
            Dictionary<string, Dictionary<string, HashSet<int>>> catalogues)
        {
            string store;
            long generation;
            JObject manifest;
            try
            {
                store = InstallLock.DirectoryFor(client.Folder);
                if (!Plain(store)) return;
                JObject locator = ReadRecord(Path.Combine(store, "accepted.json"));
                if (locator == null) return;
                // A missing or non-integer Generation becomes 0, which is rejected below.
                generation = locator["Generation"]?.Type == JTokenType.Integer ? locator.Value<long>("Generation") : 0;
                string recordSha = locator.Value<string>("ManifestSha256");
                if (generation <= 0 || !Hashing.IsWellFormedSha256(recordSha)) return;
                byte[] bytes = ReadSmall(Path.Combine(store, "accepted-" + generation.ToString(CultureInfo.InvariantCulture) + ".json"));
                if (bytes == null || Hashing.Sha256Bytes(bytes) != recordSha) return;
                manifest = JObject.Parse(Text(bytes));
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is Newtonsoft.Json.JsonException || exception is ArgumentException || exception is FormatException || exception is InvalidCastException || exception is DecoderFallbackException) { return; }
            // Each release file with a valid key is marked as a release file used by this client.
            List<JObject> pieces = (manifest["files"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            foreach (JObject file in pieces)
            {
                string key = Key(file);
                if (key != null) { DownloadUse use = Use(uses, key); use.ReleaseFile = true; use.Users.Add(Name(client)); }
            }
            JObject graphics = manifest["graphics"] as JObject;
            if (graphics == null) return;
            Dictionary<string, string> labels = new Dictionary<string, string>(StringComparer.Ordinal);
            List<JObject> variants = (graphics["variants"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            foreach (JObject variant in variants)
            {
                string id = variant.Value<string>("id");
                // The first variant with a given ID sets its label, and an empty label falls back
                // to the ID.
                if (!string.IsNullOrEmpty(id) && !labels.ContainsKey(id))
                    labels[id] = string.IsNullOrWhiteSpace(variant.Value<string>("label")) ? id : variant.Value<string>("label");
            }
            // The chosen, applied and pending baseline profiles all count, and each is expanded to
            // its option IDs. A profile that does not expand is skipped.
            List<string> choices = new[] { client.GraphicsProfile, client.AppliedGraphicsProfile, client.PendingGraphicsBaseline }
                .Where(delegate (string s) { return !string.IsNullOrEmpty(s); }).Distinct(StringComparer.Ordinal).ToList();
            List<string[]> chosen = new List<string[]>();
            foreach (string profile in choices)
                try { chosen.Add(ModularGraphics.Components(profile, labels.Keys)); }
                catch (InvalidOperationException) { }
            HashSet<string> picked = new HashSet<string>(chosen.SelectMany(delegate (string[] ids) { return ids; }), StringComparer.Ordinal);
            // When installed graphics are kept but neither verified nor applied, the options in
            // use are not known. Each option download is then held as unchecked for this client
            // rather than freed.
            bool unknown = client.KeepInstalledGraphics && !client.GraphicsVerified && client.AppliedGraphicsProfile == null;
            // Adds the option label to the download, then counts the client as a user when the
            // option is picked, or as unchecked when its choice is unknown.
            Action<string, string> mark = delegate (string key, string id)
            {
                DownloadUse use = Use(uses, key);
                // An option missing from the variant labels shows its ID instead.
                use.Labels.Add(labels.TryGetValue(id, out string label) ? label : id);
                if (picked.Contains(id)) use.Users.Add(Name(client));
                else if (unknown) use.Unchecked.Add(Name(client));
            };
            foreach (JObject variant in variants)
            {
                string id = variant.Value<string>("id");
                if (string.IsNullOrEmpty(id)) continue;
                string sourceKey = Key(variant["file"] as JObject);
                if (sourceKey != null) mark(sourceKey, id);
                foreach (JObject archive in (variant["archives"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    string archiveKey = Key(archive["file"] as JObject);
                    if (archiveKey != null) mark(archiveKey, id);
                }
            }
            // Without a modular catalogue that has a valid key, no option source or prepared patch
            // is marked.
            JObject modular = graphics["modular"] as JObject;
            JObject catalogue = modular == null ? null : modular["catalogue"] as JObject;
            string catalogueKey = catalogue == null ? null : Key(catalogue);
            if (catalogueKey == null) return;
            DownloadUse releaseCatalogue = Use(uses, catalogueKey);
            releaseCatalogue.ReleaseFile = true;
            releaseCatalogue.Users.Add(Name(client));
            List<JObject> optionSources = (modular["sources"] as JArray ?? new JArray()).OfType<JObject>().ToList();
            // The source map is looked up once per catalogue key across clients: first the copy
            // beside this release, then the cache file named by the key. A failed read is not
            // remembered, so the next client tries again.
            if (!catalogues.TryGetValue(catalogueKey, out Dictionary<string, HashSet<int>> sources))
                sources = ReadOptionSources(Path.Combine(store, "accepted-" + generation.ToString(CultureInfo.InvariantCulture) + ".catalogue.gz"), catalogue)
                    ?? ReadOptionSources(Path.Combine(cache, catalogueKey), catalogue);
            if (sources != null)
            {
                catalogues[catalogueKey] = sources;
                foreach (KeyValuePair<string, HashSet<int>> entry in sources)
                    foreach (int index in entry.Value)
                        if (index >= 0 && index < optionSources.Count)
                        {
                            string sourceKey = Key(optionSources[index]);
                            if (sourceKey != null) mark(sourceKey, entry.Key);
                        }
            }
            // The prepared patch key is built from this base file's SHA-256, the catalogue's
            // SHA-256 and the chosen IDs. Without a well-formed base SHA-256, no prepared patch is
            // marked.
            string baseSha = pieces.FirstOrDefault(delegate (JObject file) { return string.Equals(file.Value<string>("path"), "Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase); })?.Value<string>("sha256");
            if (!Hashing.IsWellFormedSha256(baseSha)) return;
            foreach (string[] ids in chosen.Where(delegate (string[] ids) { return ids.Length != 0; }))
            {
                DownloadUse use = Use(uses, ModularGraphics.PreparedPatchKey(baseSha, catalogue.Value<string>("sha256"), ids));
                use.Labels.Add(string.Join(", ", ids.Select(delegate (string id) { return labels[id]; })));
                use.Users.Add(Name(client));
            }
        }

        /// <summary>A compressed catalogue's source map, read only when its size and SHA-256 match the release's locator.</summary>
        private static Dictionary<string, HashSet<int>> ReadOptionSources(string path, JObject catalogue)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // A link, a size other than the locator's or a different hash gives null, and so
                // does any read or decode error below.
                if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length != catalogue.Value<long>("size") || Hashing.Sha256File(path) != catalogue.Value<string>("sha256")) return null;
                return ModularGraphics.OptionSources(path);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is JsonException || exception is InvalidDataException || exception is FormatException || exception is InvalidCastException || exception is DecoderFallbackException || exception is ArgumentException || exception is NotSupportedException) { return null; }
        }

        /// <summary>
        /// Example: a well-formed sha256 and a size of 1048576 give "&lt;sha&gt;-1048576". A
        /// malformed SHA, or a missing, non-integer or non-positive size, gives null.
        /// </summary>
        private static string Key(JObject payload)
        {
            string sha = payload == null ? null : payload.Value<string>("sha256");
            if (!Hashing.IsWellFormedSha256(sha) || payload["size"]?.Type != JTokenType.Integer) return null;
            long size = payload.Value<long>("size");
            return size <= 0 ? null : sha + "-" + size.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets or creates the entry, so several sources can add to one download's use.
        /// </summary>
        private static DownloadUse Use(Dictionary<string, DownloadUse> uses, string key)
        {
            DownloadUse use;
            if (!uses.TryGetValue(key, out use)) uses[key] = use = new DownloadUse();
            return use;
        }

        /// <summary>
        /// Null when the file is missing, linked or too large. Malformed JSON throws to the
        /// caller's catch.
        /// </summary>
        private static JObject ReadRecord(string path)
        {
            byte[] bytes = ReadSmall(path);
            return bytes == null ? null : JObject.Parse(Text(bytes));
        }

        private static string Text(byte[] bytes)
        {
            // Strict decoding throws DecoderFallbackException on invalid UTF-8, and a leading byte
            // order mark is removed before parsing.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }

        /// <summary>
        /// Loads a file of at most 8 MiB whole, checking the size again on the open stream. Others
        /// may keep writing to the file or delete it while it is read. If the stream ends before
        /// the expected length, null is returned rather than a short array.
        /// </summary>
        private static byte[] ReadSmall(string path)
        {
            FileInfo info = new FileInfo(path);
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length > MaximumReleaseRecord) return null;
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                if (stream.Length > MaximumReleaseRecord) return null;
                byte[] bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int r = stream.Read(bytes, read, bytes.Length - read);
                    if (r == 0) return null;
                    read += r;
                }
                return bytes;
            }
        }
    }
}
