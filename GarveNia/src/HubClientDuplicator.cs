/*
 * Duplicates a registered game client folder into a new folder through a staging folder tracked by
 * HubCopyRecovery, so an interrupted copy can be resumed or cleaned up on a later run. Copy
 * validates the source and destination, locks the source, and scans it into a CopyFile list. It
 * then resumes a stage that InspectStage accepts, or retires the old stage and starts afresh. It
 * copies and hashes every file, checks stage and live source against the scan and the hashes,
 * moves the stage to the destination, checks again and registers. CheckIdentity ties each staged
 * file to its recovery record, so only files this attempt created are reused or deleted.
 * SuggestDestination and InPickedParent supply default destination names.
 */
using Norrimex.Updater;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

namespace GarveNia
{
    internal static class HubClientDuplicator
    {
        /// <summary>
        /// Tries "X Copy", then "X Copy 2" up to "X Copy 1000" beside the source, e.g.
        /// "D:\Games\WoW" gives "D:\Games\WoW Copy" first. A candidate must not exist as a file or
        /// folder and must not overlap any registered client folder. Throws IOException when all
        /// 1000 names are taken.
        /// </summary>
        internal static string SuggestDestination(string sourceFolder, IEnumerable<HubClient> clients)
        {
            if (string.IsNullOrWhiteSpace(sourceFolder)) throw new ArgumentException("Select a client to copy.");
            // Trimming the trailing separator keeps "D:\Games\WoW\" from becoming "D:\Games\WoW\
            // Copy", which would be a folder inside the source.
            string cleanSource = Path.GetFullPath(sourceFolder).TrimEnd(Path.DirectorySeparatorChar);
            for (int ordinal = 1; ordinal <= 1000; ordinal++)
            {
                string candidate = cleanSource + " Copy" + (ordinal == 1 ? "" : " " + ordinal);
                if (!File.Exists(candidate) && !Directory.Exists(candidate) &&
                    !clients.Any(client => Overlaps(candidate, client.Folder))) return candidate;
            }
            throw new IOException("Could not find a free name beside this client. Choose a destination folder yourself.");
        }

        /// <summary>
        /// Builds a destination inside the parent folder the user picked, keeping the typed leaf
        /// when usable. Otherwise it falls back, in order, to the suggested copy name, the source
        /// folder's own leaf plus " Copy", and a fixed name by expansion. Returns null when no
        /// parent was picked.
        /// </summary>
        internal static string InPickedParent(string parent, string typed, HubClient source, IEnumerable<HubClient> clients)
        {
            if (string.IsNullOrEmpty(parent)) return null;
            string leaf = UsableCopyLeaf(typed);
            if (leaf == null)
            {
                // Running out of suggested names only moves on to the next fallback.
                try { leaf = UsableCopyLeaf(SuggestDestination(source.Folder, clients)); }
                catch (IOException) { }
                if (leaf == null)
                {
                    string clientName = UsableCopyLeaf(source.Folder);
                    if (clientName != null) leaf = UsableCopyLeaf(clientName + " Copy");
                }
                // Last resort, e.g. "TBC client Copy" when the expansion is "tbc", otherwise
                // "Vanilla client Copy".
                if (leaf == null) leaf = (source.Expansion == "tbc" ? "TBC" : "Vanilla") + " client Copy";
            }
            return Path.Combine(parent, leaf);
        }

        /// <summary>
        /// Returns the last path segment when it can name a new folder, else null. Surrounding
        /// quotes are stripped, forward slashes normalized and trailing separators removed. The
        /// leaf is rejected when blank, over 255 characters, holding invalid file name characters,
        /// ending in a dot or space, a reserved device name, or a work-folder name.
        /// </summary>
        private static string UsableCopyLeaf(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
                value = value.Substring(1, value.Length - 2);
            string clean = value.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                                .TrimEnd(Path.DirectorySeparatorChar);
            if (clean.StartsWith(@"\\", StringComparison.Ordinal))
            {
                // A UNC path must reach past its share, e.g. "\\srv\share" finds the separator
                // after "srv" but none after "share" and yields null, while "\\srv\share\Games"
                // yields "Games". The "\\?\UNC\" prefix moves the search start to index 8.
                int rootStart = clean.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase) ? 8 : 2;
                int share = clean.IndexOf(Path.DirectorySeparatorChar, rootStart);
                if (share < 0 || clean.IndexOf(Path.DirectorySeparatorChar, share + 1) < 0) return null;
            }
            string leaf = clean.Substring(clean.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            return string.IsNullOrWhiteSpace(leaf) || leaf.Length > 255 || leaf.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                   leaf.EndsWith(".", StringComparison.Ordinal) || leaf.EndsWith(" ", StringComparison.Ordinal) ||
                   SafePath.IsReservedDeviceName(leaf) || HubClientWorkFolder.IsName(leaf) ? null : leaf;
        }

        /// <summary>
        /// Copies source into a new folder and returns the canonical destination, which may differ
        /// in form from requestedDestination. register, when given, receives the destination and
        /// the final inventory check to run. Otherwise the check runs directly. name is the display
        /// name recorded for a finishing copy.
        /// </summary>
        internal static string Copy(HubClient source, string requestedDestination, IEnumerable<HubClient> clients,
            Action<HubCopyProgress> progress, CancellationToken cancel, string recoveryDirectory,
            Action<string, Action> register = null, string name = null)
        {
            if (source == null) throw new ArgumentNullException("source");
            if (progress == null) throw new ArgumentNullException("progress");
            cancel.ThrowIfCancellationRequested();
            // The validated root is used from here on in place of source.Folder.
            string root = HubLibrary.ValidateFolder(source.Folder, source.Expansion);
            // Materialized once because the client list is checked several times during the copy.
            List<HubClient> registered = clients.ToList();
            string destination = Destination(requestedDestination, registered);
            // Overlap either way is refused: a destination inside the source would be scanned into
            // itself.
            if (Overlaps(root, destination)) throw new InvalidOperationException("Choose a new folder outside the client being copied.");
            RequireIdleSource(root);
            // The install lock is held until the finally block at the end of this method.
            InstallLock sourceLock = InstallLock.TryAcquire(root, out string lockError);
            if (sourceLock == null) throw new IOException(lockError);
            try
            {
                using (var attempt = new HubCopyRecovery(recoveryDirectory, source, root, destination))
                {
                    attempt.PlaceName = name;
                    progress(new HubCopyProgress("Scanning client files…", null));
                    var directories = new List<string>();
                    // Scan fills directories as it goes, with parents listed before their
                    // children.
                    List<CopyFile> files = Scan(root, directories, cancel);
                    // Keyed case-insensitively, so a source holding two names that differ only by
                    // case throws here.
                    var expected = files.ToDictionary(f => f.Relative, StringComparer.OrdinalIgnoreCase);
                    var expectedFolders = new HashSet<string>(directories, StringComparer.OrdinalIgnoreCase);
                    // One 1 MiB buffer is shared by every sequential read in this call.
                    byte[] buffer = new byte[1024 * 1024];
                    bool resuming; bool loaded = false;
                    try
                    {
                        // A loaded record is resumed only when its stage overlaps no registered
                        // client and no game runs from it.
                        loaded = attempt.Load(); resuming = loaded && AvailableStage(attempt, registered);
                        if (resuming)
                        {
                            // Hashing the recovered stage may run for a long time; keep the phase-specific label even though the copy is resuming.
                            progress(new HubCopyProgress("Checking the interrupted copy…", null));
                            // InspectStage marks Reuse and ExistingLength on the entries it
                            // accepts, and may have marked some before returning false.
                            resuming = InspectStage(attempt, root, expected, expectedFolders, buffer, cancel);
                        }
                    }
                    catch (IOException) { resuming = false; } catch (UnauthorizedAccessException) { resuming = false; }
                    if (!resuming)
                    {
                        // A stage from an earlier attempt that cannot be resumed is deleted where
                        // possible before a fresh start.
                        if (loaded) RetireEarlierStage(attempt, registered, root, buffer, cancel);
                        // Clears marks that a rejected inspection may have left, so no stale
                        // partial file is trusted.
                        foreach (CopyFile file in files) { file.Reuse = false; file.ExistingLength = 0; }
                        attempt.Start();
                    }
                    bool committed = false;
                    try
                    {
                        // Only bytes not already staged are required, e.g. a 10 MB file with 4 MB
                        // staged needs 6 MB.
                        long requiredSpace = files.Sum(file => Math.Max(0, file.Length - file.ExistingLength));
                        if (new DriveInfo(Path.GetPathRoot(destination)).AvailableFreeSpace < requiredSpace)
                            throw new IOException("There is not enough free space to finish this client copy.");
                        // Progress counts five reads of every byte. Copying reads the source once,
                        // the pre-move check reads stage and source, and the post-move check reads
                        // destination and source. With 200 MB total, finishing the copy phase
                        // reports 100 × 200 / 1000 = 20%.
                        long totalBytes = files.Sum(file => file.Length);
                        long processed = 0; var clock = Stopwatch.StartNew();
                        int lastPercent = -1;
                        Action<string, bool> report = (phase, force) =>
                        {
                            // Capped at 99 so 100 is reported only by the final "Copy complete."
                            // message.
                            int percent = totalBytes == 0 ? 0 : (int)Math.Min(99, 100.0 * processed / (5.0 * totalBytes));
                            // Unforced reports are dropped when the percent is unchanged or less
                            // than 100 ms passed since the last one.
                            if (!force && (percent == lastPercent || clock.ElapsedMilliseconds < 100)) return;
                            lastPercent = percent; clock.Restart(); progress(new HubCopyProgress(phase, percent));
                        };
                        report("Copying client files…", true);
                        attempt.CheckStage();
                        // Folders are prepared before files, parents first, so every file's folder
                        // exists.
                        foreach (string folder in directories) { cancel.ThrowIfCancellationRequested(); attempt.PrepareDirectory(folder); }
                        Action<int> advanceCopy = delegate(int count) { processed += count; report("Copying client files…", false); };
                        foreach (CopyFile file in files)
                        {
                            cancel.ThrowIfCancellationRequested();
                            // A reused file counts as copied without being read again.
                            if (file.Reuse) { processed += file.Length; report("Copying client files…", false); }
                            else CopyOne(attempt, root, file, buffer, cancel, advanceCopy);
                            string copiedPath = Path.Combine(attempt.Stage, file.Relative);
                            // Timestamp and attributes are restored only when they differ. The
                            // exclusive handle keeps others out while identity is checked and
                            // metadata set, and the reparse point bit is masked out.
                            if (File.GetLastWriteTimeUtc(copiedPath) != file.Modified || File.GetAttributes(copiedPath) != file.Attributes)
                            {
                                using (FileStream finalized = HubCopyRecovery.OpenOwnedFile(copiedPath, false, FileShare.None))
                                {
                                    CheckIdentity(attempt, file.Relative, finalized);
                                    // A reused file was hashed through an earlier handle, so it is
                                    // hashed again under this exclusive one. A freshly copied file
                                    // was hashed while being written.
                                    if (file.Reuse && ReadHash(finalized, buffer, cancel, null, null) != file.Hash)
                                        throw new IOException("The recovered file changed before restoring its attributes: " + file.Relative);
                                    HubCopyRecovery.SetMetadata(finalized, file.Modified.ToFileTimeUtc(),
                                        file.Attributes & ~FileAttributes.ReparsePoint);
                                }
                            }
                        }
                        report("Verifying copied files…", true);
                        attempt.CheckStage();
                        // Stage and source must list the same folders and files with the same
                        // lengths. Only the source scan skips its root .norrimex folder.
                        RequireInventory(attempt.Stage, expected, expectedFolders, false, cancel);
                        RequireInventory(root, expected, expectedFolders, true, cancel);
                        Action<int> advanceVerify = delegate(int count) { processed += count; report("Verifying copied files…", false); };
                        // Each pinned file stays open with read-only sharing until its ReadLocks
                        // is disposed, so neither tree can be written during the check.
                        using (ReadLocks sourceFiles = new ReadLocks())
                        {
                            using (ReadLocks candidateFiles = new ReadLocks())
                            {
                                foreach (CopyFile file in files)
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    FileStream liveSource = sourceFiles.Pin(Path.Combine(root, file.Relative));
                                    FileStream candidate = candidateFiles.Pin(Path.Combine(attempt.Stage, file.Relative));
                                    CheckIdentity(attempt, file.Relative, candidate);
                                    // Both the staged copy and the live source must still hash to
                                    // the value taken when the file was copied or inspected.
                                    if (ReadHash(candidate, buffer, cancel, advanceVerify, null) != file.Hash
                                        || ReadHash(liveSource, buffer, cancel, advanceVerify, null) != file.Hash)
                                        throw new IOException("A copied file did not match the current source: " + file.Relative);
                                    // The source's length and write time must also still match the
                                    // scan.
                                    CheckSource(Path.Combine(root, file.Relative), file);
                                }
                                // A write between copying and a point-in-time inventory comparison fails this stage.
                                HubLibrary.ValidateFolder(attempt.Stage, source.Expansion);
                                RequireInventory(attempt.Stage, expected, expectedFolders, false, cancel);
                                RequireInventory(root, expected, expectedFolders, true, cancel);
                                // Run again for its checks only: it fails if the destination
                                // appeared or a registered client now overlaps it.
                                Destination(destination, registered);
                            }
                            // Disposing closes and clears the source pins, so the same instance
                            // can pin the source again after the move. The enclosing using closes
                            // those later pins.
                            sourceFiles.Dispose();
                            RequireIdleSource(root);
                            if (!AvailableStage(attempt, registered)) throw new IOException("The temporary client copy is now in use.");
                            cancel.ThrowIfCancellationRequested();
                            attempt.CheckStage();
                            // If this launcher stops here, discovery offers to import the complete client.
                            attempt.MarkFinishing(destination, string.IsNullOrWhiteSpace(name) ? Path.GetFileName(destination) : name, source.Expansion, source.Id);
                            Directory.Move(attempt.Stage, destination);
                            // From here a cancellation keeps the moved client instead of removing
                            // it.
                            committed = true;
                            using (attempt.PinDestination(destination))
                            using (ReadLocks committedFiles = new ReadLocks())
                            {
                                foreach (CopyFile file in files)
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    FileStream committedFile = committedFiles.Pin(Path.Combine(destination, file.Relative));
                                    // The source is pinned again so it cannot change while the
                                    // committed copy is compared with it.
                                    FileStream sourceFile = sourceFiles.Pin(Path.Combine(root, file.Relative));
                                    CheckIdentity(attempt, file.Relative, committedFile);
                                    if (ReadHash(committedFile, buffer, cancel, advanceVerify, null) != file.Hash
                                        || ReadHash(sourceFile, buffer, cancel, advanceVerify, null) != file.Hash)
                                        throw new IOException("The completed client changed before registration: " + file.Relative);
                                }
                                RequireInventory(root, expected, expectedFolders, true, cancel);
                                // The destination's inventory must match the original scan before
                                // it is treated as added.
                                Action add = delegate { RequireInventory(destination, expected, expectedFolders, false, cancel); };
                                if (register == null) add();
                                else register(destination, add);
                                attempt.ForgetFinished(destination);
                            }
                        }
                        // Any exception other than cancellation skips this and leaves the stage
                        // and its record in place, so a later Copy call can resume from them.
                        attempt.Forget();
                        progress(new HubCopyProgress("Copy complete.", 100));
                        return destination;
                    }
                    catch (OperationCanceledException)
                    {
                        // After the move the record is dropped and the caller learns the
                        // destination was kept.
                        if (committed) { attempt.Forget(); throw new HubCopyKeptException(destination, cancel); }
                        // Before the move the stage is removed only when it is available and
                        // inspection, run without cancellation, accepts it. Otherwise it stays for
                        // the next run.
                        if (Directory.Exists(attempt.Stage) && AvailableStage(attempt, registered) &&
                            InspectStage(attempt, root, expected, expectedFolders, buffer, CancellationToken.None))
                            RemoveOwnedStage(attempt, root, expected, expectedFolders, buffer);
                        throw;
                    }
                }
            }
            finally { sourceLock.DiscardIfNothingWasEstablished(); }
        }

        /// <summary>
        /// Relative, Length, Modified and Attributes come from Scan. Hash is the SHA-256 hex set by
        /// CopyOne or InspectStage. Reuse marks a complete staged file, and ExistingLength counts
        /// bytes already staged.
        /// </summary>
        private sealed class CopyFile
        {
            internal string Relative; internal long Length; internal DateTime Modified; internal FileAttributes Attributes;
            internal string Hash; internal bool Reuse; internal long ExistingLength;
        }

        /// <summary>
        /// Collects open read handles so a whole tree can be held against writers and released
        /// together.
        /// </summary>
        private sealed class ReadLocks : IDisposable
        {
            private readonly List<FileStream> held = new List<FileStream>();

            internal FileStream Pin(string path)
            {
                FileStream stream = OpenRead(path);
                held.Add(stream);
                return stream;
            }

            /// <summary>
            /// Clearing the list lets the same instance pin files again after disposal.
            /// </summary>
            public void Dispose() { foreach (FileStream gate in held) gate.Dispose(); held.Clear(); }
        }

        /// <summary>
        /// Refuses when a game runs from root, using the detector's message when it gives one. Also
        /// refuses when the configured accountName starts with the pending-launch marker.
        /// </summary>
        private static void RequireIdleSource(string root)
        {
            if (GameProcess.IsRunningFrom(root, out string error)) throw new IOException(error ?? "Close this client's game window before copying it.");
            string accountValue = GameConfig.Read(root, "accountName");
            if (accountValue != null && accountValue.StartsWith("~norrimex-tbc-request-v1~", StringComparison.Ordinal))
                throw new IOException("Finish or recover the pending TBC profile launch before duplicating this client.");
        }

        /// <summary>
        /// The stage must not overlap any registered client folder and no game may run from it. The
        /// detector's error text is ignored.
        /// </summary>
        private static bool AvailableStage(HubCopyRecovery attempt, List<HubClient> clients)
        {
            attempt.CheckStage();
            return !clients.Any(client => Overlaps(attempt.Stage, client.Folder)) &&
                   !GameProcess.IsRunningFrom(attempt.Stage, out string activeError);
        }

        /// <summary>
        /// Checks the parent chain and the file itself for links before opening. Read sharing
        /// blocks writers while the stream is open.
        /// </summary>
        private static FileStream OpenRead(string path)
        {
            HubCopyRecovery.CheckParents(Path.GetDirectoryName(path));
            RefuseLink(path);
            // A buffer size of 1 turns off FileStream's own buffering.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1);
        }

        /// <summary>
        /// Hashes from the stream's current position to its end, or to limit bytes, and may copy
        /// what it reads to output. The first verifiedPrefix bytes are not written because output
        /// already holds them. With 2.5 MiB staged and a 1 MiB buffer, the first two reads write
        /// nothing and the third writes only its last 0.5 MiB. The stream is left at its end, so
        /// callers use fresh streams or reset Position.
        /// </summary>
        private static string ReadHash(FileStream input, byte[] buffer, CancellationToken cancel,
            Action<int> advance = null, FileStream output = null, long? limit = null, long verifiedPrefix = 0)
        {
            using (var hash = SHA256.Create())
            {
                // A null limit reads to the end of the stream.
                long remaining = limit ?? long.MaxValue;
                int count;
                while (remaining > 0 && (count = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining))) != 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    if (output != null)
                    {
                        int avoid = (int)Math.Min(count, verifiedPrefix);
                        if (avoid < count) output.Write(buffer, avoid, count - avoid);
                        verifiedPrefix -= avoid;
                    }
                    hash.TransformBlock(buffer, 0, count, buffer, 0);
                    if (advance != null) advance(count);
                    remaining -= count;
                }
                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return HubCopyRecovery.Hex(hash.Hash);
            }
        }

        /// <summary>
        /// The file's handle identity must equal the one recorded for its key. A missing or
        /// different record means the file was not created by this attempt, and the copy stops.
        /// Returns the record so callers can use its hash.
        /// </summary>
        private static HubCopyRecovery.Entry CheckIdentity(HubCopyRecovery attempt, string relative, FileStream stream)
        {
            HubCopyRecovery.Entry expected = attempt.Known(HubCopyRecovery.FileKey(relative));
            if (expected == null || expected.Identity != HubLibrary.CopyIdentity(stream.SafeFileHandle, false))
                throw new IOException("The temporary copy contains an independent file: " + relative);
            return expected;
        }

        /// <summary>
        /// Decides whether the existing stage can be resumed. Every stage folder must be expected
        /// and owned, and every stage file expected and identity-checked. A finished file (recorded
        /// hash) must match that hash and the source length. An unfinished file must be no longer
        /// than the source. Every file must equal the live source's prefix. E.g. 4 MB staged of a
        /// 10 MB source gives Reuse false and ExistingLength 4 MB. An empty stage is accepted.
        /// </summary>
        private static bool InspectStage(HubCopyRecovery attempt, string root, Dictionary<string, CopyFile> expected,
            HashSet<string> expectedFolders, byte[] buffer, CancellationToken cancel)
        {
            var folders = new List<string>();
            List<CopyFile> temporary = Scan(attempt.Stage, folders, cancel, false);
            // The stage scan keeps a root .norrimex folder, which is never expected, so such a
            // stage fails.
            if (!expectedFolders.IsSupersetOf(folders) || folders.Any(folder => !attempt.OwnsDirectory(folder))) return false;
            foreach (CopyFile file in temporary)
            {
                if (!expected.TryGetValue(file.Relative, out CopyFile source)) return false;
                using (FileStream proposal = OpenRead(Path.Combine(attempt.Stage, source.Relative)))
                using (FileStream live = OpenRead(Path.Combine(root, source.Relative)))
                {
                    HubCopyRecovery.Entry recorded = CheckIdentity(attempt, source.Relative, proposal);
                    string tempHash = ReadHash(proposal, buffer, cancel, null, null);
                    if (recorded.Hash != null && recorded.Hash != tempHash) return false;
                    if (recorded.Hash == null && file.Length > source.Length) return false;
                    bool valid = (file.Length == source.Length || recorded.Hash == null) &&
                        tempHash == ReadHash(live, buffer, cancel, null, null, file.Length);
                    if (!valid) return false;
                    source.Reuse = valid && file.Length == source.Length;
                    source.ExistingLength = file.Length;
                    if (source.Reuse) source.Hash = tempHash; // Reuse already required this length and hash.
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the staged file, or resumes one that is unfinished in the record, no longer than
        /// the source and equal to the source's prefix. The entry is recorded with no hash before
        /// writing and with the final hash after flushing. CreateNew fails if the file appeared
        /// since the resume check.
        /// </summary>
        private static void CopyOne(HubCopyRecovery attempt, string root, CopyFile file, byte[] buffer,
            CancellationToken cancel, Action<int> advance)
        {
            string sourcePath = Path.Combine(root, file.Relative);
            string destinationPath = Path.Combine(attempt.Stage, file.Relative);
            string key = HubCopyRecovery.FileKey(file.Relative);
            HubCopyRecovery.CheckParents(Path.GetDirectoryName(destinationPath));
            bool resume = File.Exists(destinationPath);
            using (FileStream source = OpenRead(sourcePath))
            using (FileStream target = new FileStream(destinationPath, resume ? FileMode.Open : FileMode.CreateNew,
                resume ? FileAccess.ReadWrite : FileAccess.Write, FileShare.None))
            {
                if (resume)
                {
                    if (CheckIdentity(attempt, file.Relative, target).Hash != null || target.Length > source.Length ||
                        ReadHash(target, buffer, cancel, null, null) != ReadHash(source, buffer, cancel, null, null, target.Length))
                        throw new IOException("The unfinished file changed before it could be resumed: " + file.Relative);
                    // The whole source is read again so the final hash covers every byte, while
                    // only the missing tail is written.
                    source.Position = 0;
                }
                attempt.Record(key, target, null);
                file.Hash = ReadHash(source, buffer, cancel, advance, target, null, target.Position);
                target.Flush(); attempt.Record(key, target, file.Hash);
            }
            // The source's length and write time must not have changed during the copy.
            CheckSource(sourcePath, file);
        }

        /// <summary>
        /// Rescans root and requires the same folder set and the same files with the same lengths
        /// as the original scan. Write times are not compared here. source selects whether the root
        /// .norrimex entry is skipped.
        /// </summary>
        private static void RequireInventory(string root, Dictionary<string, CopyFile> expected, HashSet<string> directories,
            bool source, CancellationToken cancel)
        {
            var scannedFolders = new List<string>();
            List<CopyFile> actual = Scan(root, scannedFolders, cancel, source);
            if (!directories.SetEquals(scannedFolders) || actual.Count != expected.Count ||
                actual.Any(f => !expected.TryGetValue(f.Relative, out CopyFile e) || e.Length != f.Length))
                throw new IOException("The client file list changed during the copy.");
        }

        /// <summary>
        /// Deletes the stage after a cancelled copy, but only contents this attempt owns. Every
        /// folder and file must be expected, and every file's identity is checked before anything
        /// is deleted. Each file is then checked against its record or the source prefix and
        /// removed. The first mismatch stops silently and leaves the rest.
        /// </summary>
        private static void RemoveOwnedStage(HubCopyRecovery attempt, string root,
            Dictionary<string, CopyFile> expected, HashSet<string> directories, byte[] buffer)
        {
            var proposalFolders = new List<string>();
            List<CopyFile> proposal = Scan(attempt.Stage, proposalFolders, CancellationToken.None, false);
            if (!directories.IsSupersetOf(proposalFolders) || proposalFolders.Any(folder => !attempt.OwnsDirectory(folder)) ||
                proposal.Any(file => !expected.ContainsKey(file.Relative))) return;
            foreach (CopyFile file in proposal)
                using (FileStream candidate = OpenRead(Path.Combine(attempt.Stage, file.Relative)))
                    CheckIdentity(attempt, file.Relative, candidate);
            foreach (CopyFile file in proposal)
            using (FileStream candidate = HubCopyRecovery.OpenOwnedFile(Path.Combine(attempt.Stage, file.Relative), true, FileShare.None))
            using (FileStream sourceFile = OpenRead(Path.Combine(root, file.Relative)))
            {
                HubCopyRecovery.Entry owned = CheckIdentity(attempt, file.Relative, candidate);
                string candidateHash = ReadHash(candidate, buffer, CancellationToken.None, null, null);
                // A finished file must match its recorded hash. An unfinished one must be no
                // longer than the source and equal to its prefix.
                if (owned.Hash != null ? candidateHash != owned.Hash : candidate.Length > sourceFile.Length ||
                    candidateHash != ReadHash(sourceFile, buffer, CancellationToken.None, null, null, candidate.Length)) return;
                HubCopyRecovery.Remove(candidate);
            }
            // Longest paths first, so "Data\enUS" is deleted before "Data". Non-recursive deletes
            // fail on a folder that is not empty.
            foreach (string folder in proposalFolders.OrderByDescending(p => p.Length))
            {
                if (!attempt.OwnsDirectory(folder)) return;
                Directory.Delete(Path.Combine(attempt.Stage, folder), false);
            }
            attempt.CheckStage();
            Directory.Delete(attempt.Stage, false); attempt.Forget();
        }

        /// <summary>
        /// Best-effort removal of a stage left by an earlier attempt that cannot be resumed. I/O
        /// and access failures leave the stage in place. The record is forgotten only when removal
        /// completes.
        /// </summary>
        private static void RetireEarlierStage(HubCopyRecovery attempt, List<HubClient> registered, string root, byte[] buffer, CancellationToken cancel)
        {
            try
            {
                if (Directory.Exists(attempt.Stage) && AvailableStage(attempt, registered) && RetireStage(attempt, root, buffer, cancel))
                    attempt.Forget();
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Unlike RemoveOwnedStage, files need not be in the current scan, since the source may
        /// have changed. All files stay open exclusively until every one is checked, so nothing is
        /// removed unless all pass. A false result leaves the stage untouched.
        /// </summary>
        private static bool RetireStage(HubCopyRecovery attempt, string root, byte[] buffer, CancellationToken cancel)
        {
            var proposalFolders = new List<string>();
            List<CopyFile> proposal = Scan(attempt.Stage, proposalFolders, cancel, false);
            if (proposalFolders.Any(folder => !attempt.OwnsDirectory(folder))) return false;
            var proposalFiles = new List<FileStream>();
            try
            {
                foreach (CopyFile file in proposal)
                {
                    FileStream candidate = HubCopyRecovery.OpenOwnedFile(Path.Combine(attempt.Stage, file.Relative), true, FileShare.None);
                    proposalFiles.Add(candidate);
                    HubCopyRecovery.Entry expected = attempt.Known(HubCopyRecovery.FileKey(file.Relative));
                    if (expected == null || expected.Identity != HubLibrary.CopyIdentity(candidate.SafeFileHandle, false)) return false;
                    string hash = ReadHash(candidate, buffer, cancel, null, null);
                    if (expected.Hash != null) { if (hash != expected.Hash) return false; continue; }
                    using (FileStream live = OpenRead(Path.Combine(root, file.Relative)))
                        if (candidate.Length > live.Length || hash != ReadHash(live, buffer, cancel, null, null, candidate.Length)) return false;
                }
                foreach (var candidate in proposalFiles) HubCopyRecovery.Remove(candidate);
            }
            finally { foreach (var candidate in proposalFiles) candidate.Dispose(); }
            foreach (string folder in proposalFolders.OrderByDescending(p => p.Length))
            {
                if (!attempt.OwnsDirectory(folder)) return false;
                Directory.Delete(Path.Combine(attempt.Stage, folder), false);
            }
            attempt.CheckStage(); Directory.Delete(attempt.Stage, false); return true;
        }

        /// <summary>
        /// Validates a requested destination and returns it rebuilt on the parent's canonical root.
        /// Rejects blank, relative and UNC paths. The new name must not be blank or end in a dot or
        /// space, and the parent must exist. No ancestor may be a link. The destination must not
        /// already exist or overlap any registered client folder.
        /// </summary>
        internal static string Destination(string requested, IEnumerable<HubClient> clients)
        {
            if (string.IsNullOrWhiteSpace(requested) || !Path.IsPathRooted(requested) || requested.StartsWith(@"\\", StringComparison.Ordinal))
                throw new ArgumentException("Choose an absolute folder path on a local drive.");
            string text = requested.Trim();
            // IsPathRooted also accepts "\dir" and "C:dir". Only a drive letter, a colon and a
            // separator pass. Off Windows a rooted path has no drive letter.
            if (Path.DirectorySeparatorChar == '\\' && (text.Length < 3 || !char.IsLetter(text[0]) || text[1] != ':' || (text[2] != '\\' && text[2] != '/')))
                throw new ArgumentException("Choose an absolute folder path on a local drive.");
            string destination = Path.GetFullPath(requested.Trim());
            string parent = Path.GetDirectoryName(destination.TrimEnd(Path.DirectorySeparatorChar));
            string name = Path.GetFileName(destination.TrimEnd(Path.DirectorySeparatorChar));
            if (string.IsNullOrWhiteSpace(name) || name.EndsWith(".", StringComparison.Ordinal) || name.EndsWith(" ", StringComparison.Ordinal) || !Directory.Exists(parent))
                throw new ArgumentException("Choose a new folder inside an existing parent folder.");
            // Each ancestor up to the drive root is checked, so no link anywhere on the path can
            // redirect the copy.
            for (string probe = parent; !string.IsNullOrEmpty(probe); probe = Path.GetDirectoryName(probe))
            {
                RefuseLink(probe);
                if (Path.GetDirectoryName(probe) == probe) break;
            }
            string parentRoot = FileSystemGuard.CanonicalRoot(parent, out string guardError);
            if (parentRoot == null) throw new IOException(guardError);
            // A bare "C:" gets a separator so Path.Combine yields "C:\name" rather than the
            // drive-relative "C:name".
            if (parentRoot.EndsWith(":", StringComparison.Ordinal)) parentRoot += Path.DirectorySeparatorChar;
            destination = Path.Combine(parentRoot, name);
            HubDiscovery.RequireFinishedFolder(destination);
            if (Directory.Exists(destination) || File.Exists(destination))
                throw new IOException("That destination already exists. Choose a new folder name, or use Add client to connect an existing copy.");
            if (clients.Any(client => Overlaps(destination, client.Folder)))
                throw new InvalidOperationException("The copy must be outside every registered client folder.");
            return destination;
        }

        /// <summary>
        /// Walks the tree with an explicit stack and returns files by relative path, adding every
        /// folder to directories. Any link throws. More than 250000 files throws after the 250001st
        /// is added; folders are not counted.
        /// </summary>
        private static List<CopyFile> Scan(string root, List<string> directories, CancellationToken cancel, bool skipSourceState = true)
        {
            var files = new List<CopyFile>(); var pending = new Stack<string>(); pending.Push("");
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                string folder = pending.Pop();
                foreach (string path in Directory.EnumerateFileSystemEntries(Path.Combine(root, folder)))
                {
                    cancel.ThrowIfCancellationRequested();
                    // Exclude only the root state folder.
                    string name = Path.GetFileName(path);
                    // Only the source scan skips the root .norrimex folder. A stage scan includes
                    // it, so a stage holding one fails the comparison.
                    if (skipSourceState && folder.Length == 0 && string.Equals(name, ".norrimex", StringComparison.OrdinalIgnoreCase)) continue;
                    string relative = folder.Length == 0 ? name : Path.Combine(folder, name);
                    FileAttributes attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Linked files or folders cannot be copied: " + relative);
                    if ((attributes & FileAttributes.Directory) != 0) { directories.Add(relative); pending.Push(relative); continue; }
                    FileInfo info = new FileInfo(path);
                    files.Add(new CopyFile { Relative = relative, Length = info.Length, Modified = info.LastWriteTimeUtc, Attributes = attributes });
                    if (files.Count > 250000) throw new IOException("This client contains too many files to copy safely.");
                }
            }
            return files;
        }

        /// <summary>
        /// Throws when the file's length or write time differs from its scan, or when it is now a
        /// link.
        /// </summary>
        private static void CheckSource(string path, CopyFile file)
        {
            RefuseLink(path); FileInfo now = new FileInfo(path);
            if (now.Length != file.Length || now.LastWriteTimeUtc != file.Modified) throw new IOException("A source file changed during the copy: " + file.Relative);
        }

        /// <summary>
        /// Throws when the path is a link, or when the link check itself reports an error.
        /// </summary>
        internal static void RefuseLink(string path)
        {
            if (FileSystemGuard.IsReparsePoint(path, out string error)) throw new IOException("Linked files or folders cannot be used for a client copy: " + path);
            if (error != null) throw new IOException(error);
        }
        /// <summary>
        /// True when the paths are equal or one lies inside the other, ignoring case. Appending the
        /// separator keeps "C:\Games\WoW" from matching "C:\Games\WoW Copy".
        /// </summary>
        internal static bool Overlaps(string first, string second)
        {
            first = Path.GetFullPath(first).TrimEnd(Path.DirectorySeparatorChar); second = Path.GetFullPath(second).TrimEnd(Path.DirectorySeparatorChar);
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase)
                || first.StartsWith(second + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                || second.StartsWith(first + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
