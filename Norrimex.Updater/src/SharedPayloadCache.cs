/*
 * Keeps downloaded payload files in a folder under names built from their SHA-256 and byte size,
 * and hands them out only after hashing them again. Lease and StageOrFetch serialize work on one
 * entry across processes through a named mutex derived from the entry path: they check the cache
 * first and otherwise download to a temporary or resumable file, verify it, and move it into
 * place. Every path is checked with FileSystemGuard.WalkIsClean before it is opened, moved or
 * deleted. A persistent cache evicts the oldest files on Dispose until the total fits its byte
 * limit, ordering them by last-write times that Touch refreshes on each use. A temporary cache
 * instead deletes the files it added and then its folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Norrimex.Updater
{
    public sealed class SharedPayloadCache : IDisposable
    {
        private readonly string _directory;
        /// <summary>
        /// True only for the directory constructor. It turns on resumable downloads and makes
        /// Dispose prune by size instead of deleting everything.
        /// </summary>
        private readonly bool _persistent;
        /// <summary>
        /// Byte limit that Prune enforces across entries, partial downloads and Composed archives.
        /// It stays 0 for a temporary cache, which never prunes.
        /// </summary>
        private readonly long _maximumBytes;
        private bool _disposed;
        /// <summary>
        /// Entries that this instance moved into place. Dispose of a temporary cache deletes
        /// exactly these; the comparison ignores case, like Windows paths.
        /// </summary>
        private readonly HashSet<string> _files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        internal string DirectoryPath { get { return _directory; } }
        internal Func<string, VisualVolume> MeasureSpace { get; set; }

        /// <summary>
        /// Creates a private cache in a new folder under the system temp path. The GUID suffix
        /// makes the folder unique to this instance, so nothing else should be sharing its entries.
        /// </summary>
        public SharedPayloadCache()
        {
            MeasureSpace = VisualVolume.Read;
            _directory = Path.Combine(Path.GetTempPath(), "GarveNia-batch-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_directory);
        }

        /// <summary>
        /// Opens a persistent cache in a caller-chosen absolute folder. The byte limit must lie in
        /// 1..17179869184, which is 16 GiB, and that is also the default.
        /// </summary>
        public SharedPayloadCache(string directory, long maximumBytes = 17179869184L)
        {
            // The root must be at least three characters, as in "C:\". A bare "\" root names no
            // drive. Off Windows the root is "/".
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory) ||
                Path.GetPathRoot(directory).Length < (Path.DirectorySeparatorChar == '\\' ? 3 : 1))
                throw new ArgumentException("An absolute download cache folder is required.", "directory");
            // Zero, negative or larger-than-default limits are refused here, before any folder is
            // created.
            if (maximumBytes <= 0 || maximumBytes > 17179869184L)
                throw new ArgumentOutOfRangeException("maximumBytes");
            MeasureSpace = VisualVolume.Read;
            _directory = Path.GetFullPath(directory);
            _persistent = true;
            _maximumBytes = maximumBytes;
            // The path is walked before the folder is created and again afterwards. Either a
            // pre-existing folder or one created in between must pass the link check, or the
            // constructor throws.
            if (!IsClean(_directory)) throw new IOException("The download cache uses a linked or inaccessible folder.");
            Directory.CreateDirectory(_directory);
            if (!IsClean(_directory)) throw new IOException("The download cache uses a linked or inaccessible folder.");
        }

        private static bool IsClean(string path)
        {
            string broken;
            return FileSystemGuard.WalkIsClean(Path.GetPathRoot(path), path, out broken);
        }

        private string Entry(string sha256, long size)
        {
            return EntryPath(_directory, sha256, size);
        }

        /// <summary>
        /// Builds the canonical entry file name: lowercase hex hash, a dash, then the decimal size,
        /// for example "&lt;64 hex&gt;-1048576" for a 1 MiB payload. Sizes must be in 1..4294967296
        /// (4 GiB), the same range IsEntryName accepts.
        /// </summary>
        internal static string EntryPath(string directory, string sha256, long size)
        {
            if (!Hashing.IsWellFormedSha256(sha256) || size <= 0 || size > 4294967296L)
                throw new ArgumentException("The cache entry is not a validated release file.");
            return Path.Combine(directory, sha256.ToLowerInvariant() + "-" +
                size.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Checks only that a link-free file exists under the entry name. It does not hash the
        /// file; AdditionalVisualBytes and Lease do that.
        /// </summary>
        public bool HasCandidate(string sha256, long size)
        {
            if (_disposed) throw new ObjectDisposedException("SharedPayloadCache");
            string entry = Entry(sha256, size);
            return IsClean(entry) && File.Exists(entry);
        }

        /// <summary>
        /// Estimates how many bytes a Lease would still have to download. It returns 0 for an entry
        /// that hashes correctly and the missing tail for a usable partial; otherwise it returns
        /// the full size. Example: for a 1000-byte payload with a 400-byte ".resume" file and a
        /// resumable fetcher, the result is 600.
        /// </summary>
        internal long AdditionalVisualBytes(ValidatedGraphicsPayload payload, IFileFetcher fetcher,
            CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            string entry = Entry(payload.Sha256, payload.Size);
            // A failed size or hash check, an I/O error or a denied access just falls through to
            // the download estimate. The file is not deleted here; Lease deletes it later if its
            // hash is wrong.
            if (HasCandidate(payload.Sha256, payload.Size))
            {
                try
                {
                    using (SharedPayloadCache.OpenVerified(entry, payload, cancel)) return 0;
                }
                catch (IOException)
                {
                }
                catch (InvalidDataException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            // Partial files are counted only when Lease would actually resume them: the cache is
            // persistent and the fetcher supports resume.
            string partial = entry + ".resume";
            if (_persistent && fetcher as IResumableFileFetcher != null &&
                ((IResumableFileFetcher)fetcher).SupportsResume && IsClean(partial) &&
                File.Exists(partial))
            {
                try
                {
                    using (FileStream stream = new FileStream(partial, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite))
                    {
                        // A partial longer than the payload is ignored here, and CompletePartial
                        // would truncate it to zero, so the full size is reported.
                        if (FileSystemGuard.IsSingleFile(stream) && stream.Length <= payload.Size)
                            return payload.Size - stream.Length;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
            return payload.Size;
        }

        /// <summary>
        /// Returns an open, hash-verified handle to the payload, downloading it first if needed and
        /// allowed. The returned VerifiedPayload must be disposed to release the file, and disposal
        /// refreshes its timestamp. With download false and no valid entry, it throws
        /// GraphicsPreparationRequired instead of fetching.
        /// </summary>
        internal SharedPayloadCache.VerifiedPayload Lease(ValidatedGraphicsPayload payload,
            IFileFetcher fetcher, bool download, CancellationToken cancel, IProgress<UpdateProgress> progress = null,
            string label = "Visual source", IProgress<long> transferBytes = null)
        {
            if (_disposed) throw new ObjectDisposedException("SharedPayloadCache");
            string entry = Entry(payload.Sha256, payload.Size);
            UpdateByteProgress checking = progress == null ? null :
                new UpdateByteProgress(progress, "Checking visual source", label, payload.Size);
            // Same name scheme as StageOrFetch, TryRemoveStored and Evict, so all of them exclude
            // one another on the same entry, also across processes in the same session.
            string mutexName = MutexName(entry);
            using (Mutex mutex = new Mutex(false, mutexName))
            {
                bool owner = false;
                try
                {
                    // WaitAny returns 0 only when the mutex is acquired; a cancellation wakes the
                    // wait with index 1, so owner stays false and the next line throws. An
                    // abandoned mutex is still acquired, so ownership is taken.
                    try { owner = WaitHandle.WaitAny(new WaitHandle[] { mutex, cancel.WaitHandle }) == 0; }
                    catch (AbandonedMutexException) { owner = true; }
                    cancel.ThrowIfCancellationRequested();
                    if (!IsClean(entry)) throw new IOException("The visual source cache uses a linked folder.");
                    // An existing entry is re-hashed. On a hash or size mismatch it is deleted and
                    // the method goes on to download a fresh copy.
                    if (File.Exists(entry))
                    {
                        Touch(entry);
                        try { return VerifyLease(entry, payload, cancel, checking); }
                        catch (InvalidDataException)
                        {
                            DeleteIfClean(entry);
                        }
                    }
                    // Checked only after the cache lookup, so callers can probe with download
                    // false without needing a fetcher.
                    if (!download) throw new GraphicsPreparationRequired();
                    if (fetcher == null) throw new ArgumentNullException("fetcher");
                    IResumableFileFetcher resumable = fetcher as IResumableFileFetcher;
                    // Persistent caches with a resuming fetcher download into "<entry>.resume",
                    // which survives cancellation and is continued by a later call.
                    if (_persistent && resumable != null && resumable.SupportsResume)
                    {
                        DownloadResumable(entry, payload, resumable, transferBytes ?? (progress == null ? null :
                            new UpdateByteProgress(progress, "Downloading visual source", label,
                                payload.Size)), checking, cancel);
                        Touch(entry);
                        return VerifyLease(entry, payload, cancel, checking);
                    }
                    // The GUID keeps concurrent or leftover stage files apart. Prune removes such
                    // "<entry>.<guid>.part" files once they are over a day old.
                    string stage = entry + "." + Guid.NewGuid().ToString("N") + ".part";
                    try
                    {
                        IProgress<long> receivedBytes = transferBytes ?? (progress == null ? null :
                            new UpdateByteProgress(progress, "Downloading visual source", label, payload.Size));
                        if (receivedBytes != null) receivedBytes.Report(0);
                        fetcher.Fetch(payload.Url, stage, payload.Size, receivedBytes, cancel);
                        // The stage is hashed before the move, so a bad download never takes the
                        // entry name. The lease opened for this check is closed immediately so the
                        // file can be moved.
                        using (VerifyLease(stage, payload, cancel, checking)) { }
                        // The walk is repeated just before the move because the folder could have
                        // changed while the download ran.
                        if (!IsClean(entry) || !IsClean(stage))
                            throw new IOException("The visual source cache changed.");
                        File.Move(stage, entry);
                        // Records the entry so a temporary cache deletes it on Dispose.
                        lock (_files) _files.Add(entry);
                        Touch(entry);
                        return VerifyLease(entry, payload, cancel, checking);
                    }
                    finally { DeleteIfClean(stage); }
                }
                finally { if (owner) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Finishes or restarts the ".resume" file until it matches the payload, then renames it to
        /// the entry. CompletePartial throws on a bad result, so nothing reaches the move
        /// unverified.
        /// </summary>
        private void DownloadResumable(string entry, ValidatedGraphicsPayload payload,
            IResumableFileFetcher fetcher, IProgress<long> progress, IProgress<long> checking,
            CancellationToken cancel)
        {
            string partial = entry + ".resume";
            CompletePartial(partial, payload, fetcher, progress, checking, cancel);
            cancel.ThrowIfCancellationRequested();
            if (!IsClean(partial) || !IsClean(entry)) throw new IOException("The visual cache path changed.");
            File.Move(partial, entry);
        }

        /// <summary>
        /// Brings the file at path to exactly payload.Size bytes with the right hash, continuing
        /// from whatever length is already on disk. The stream is opened with FileShare.None so no
        /// other writer can touch it meanwhile.
        /// </summary>
        internal static void CompletePartial(string path, ValidatedGraphicsPayload payload,
            IResumableFileFetcher fetcher, IProgress<long> progress, IProgress<long> checking,
            CancellationToken cancel)
        {
            if (!IsClean(path)) throw new IOException("The partial visual download uses a linked path.");
            using (FileStream stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                FileShare.None))
            {
                if (!FileSystemGuard.IsSingleFile(stream) || !IsClean(path))
                    throw new IOException("The partial visual download is linked or inaccessible.");
                // A partial longer than the payload cannot be a prefix of it and is discarded.
                if (stream.Length > payload.Size) stream.SetLength(0);
                long before;
                // At most two passes. If a resumed file fails the hash, it is truncated and
                // fetched again from byte 0. If a download that started from 0 fails, the loop
                // ends and the method throws. Example: 600 of 1000 bytes on disk, the tail is
                // fetched, the hash fails; the file is set to 0 and the second pass fetches all
                // 1000 bytes.
                do
                {
                    before = stream.Length;
                    stream.Position = before;
                    // Report the bytes already on disk before the transfer resumes.
                    if (progress != null) progress.Report(before);
                    // A partial that is already full length skips the fetch and goes straight to
                    // hashing.
                    if (before != payload.Size)
                        fetcher.FetchRemaining(payload.Url, stream, payload.Size, payload.Sha256,
                            progress, cancel);
                    stream.Flush(true);
                    // A short file after the fetch keeps its bytes, so a later call resumes from
                    // there instead of starting over.
                    if (stream.Length != payload.Size)
                        throw new IOException("The visual download was interrupted. Retry to resume.");
                    stream.Position = 0;
                    if (MatchesPayload(stream, payload, checking, cancel)) return;
                    stream.SetLength(0);
                } while (before != 0);
                throw new InvalidDataException("The visual download differs from its signed checksum.");
            }
        }

        /// <summary>
        /// Opens a verified lease whose release refreshes the entry's timestamp, which moves it
        /// back in Prune's oldest-first order.
        /// </summary>
        private SharedPayloadCache.VerifiedPayload VerifyLease(string path, ValidatedGraphicsPayload payload,
            CancellationToken cancel, IProgress<long> progress)
        {
            return OpenVerified(path, payload, cancel, progress, delegate { Touch(path); });
        }

        /// <summary>
        /// Hashes the whole file and returns it rewound to position 0, still open with
        /// FileShare.Read. Other readers can open it, but nobody can write it while the lease
        /// lives. On any failure the stream is closed before the exception leaves.
        /// </summary>
        internal static SharedPayloadCache.VerifiedPayload OpenVerified(string path,
            ValidatedGraphicsPayload payload, CancellationToken cancel, IProgress<long> progress = null,
            Action released = null)
        {
            if (!IsClean(path)) throw new IOException("The visual source cache changed.");
            FileStream lease = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (lease.Length != payload.Size)
                    throw new InvalidDataException("A cached visual source has a different size.");
                if (!MatchesPayload(lease, payload, progress, cancel))
                    throw new InvalidDataException("A cached visual source has a different hash.");
                lease.Position = 0;
                return new SharedPayloadCache.VerifiedPayload(path, lease, released);
            }
            catch { lease.Dispose(); throw; }
        }

        private static bool MatchesPayload(FileStream stream, ValidatedGraphicsPayload payload,
            IProgress<long> progress, CancellationToken cancel)
        {
            return Hashing.ConstantTimeEquals(Hashing.Sha256Stream(stream, cancel, progress),
                payload.Sha256);
        }

        /// <summary>
        /// Copies the payload to destination from the cache, or runs download to produce
        /// destination and then stores a copy with Remember. The caller's download action must
        /// write a file at destination that is already verified, since Remember only copies what
        /// matches.
        /// </summary>
        public void StageOrFetch(string sha256, long size, string destination, Action download,
            CancellationToken cancel, IProgress<long> progress = null)
        {
            if (download == null) throw new ArgumentNullException("download");
            if (TryStage(sha256, size, destination, cancel, progress)) return;
            string name = MutexName(Entry(sha256, size));
            Mutex mutex = null;
            // If the named mutex cannot be created or opened, the work proceeds without
            // cross-process locking instead of failing.
            try { mutex = new Mutex(false, name); }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            if (mutex == null) { download(); Remember(sha256, size, destination, cancel); return; }
            using (mutex)
            {
                bool owner = false;
                try
                {
                    try { owner = WaitHandle.WaitAny(new WaitHandle[] { mutex, cancel.WaitHandle }) == 0; }
                    catch (AbandonedMutexException) { owner = true; }
                    cancel.ThrowIfCancellationRequested();
                    // Re-checked after the wait, because another process holding the mutex may
                    // have filled the cache in the meantime.
                    if (TryStage(sha256, size, destination, cancel, progress)) return;
                    download();
                    Remember(sha256, size, destination, cancel);
                }
                finally { if (owner) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Copies a cached entry to a new destination file while hashing the copy, and returns true
        /// only when size and hash both match. Destination must not exist (FileMode.CreateNew); if
        /// it does, the I/O error gives false and the existing file is left alone.
        /// </summary>
        public bool TryStage(string sha256, long size, string destination, CancellationToken cancel,
            IProgress<long> progress = null)
        {
            if (_disposed) throw new ObjectDisposedException("SharedPayloadCache");
            string entry = Entry(sha256, size);
            // Link checks and file opens come after this cheap existence test, so a missing entry
            // costs only one lookup.
            if (!File.Exists(entry)) return false;
            if (!IsClean(entry)) return false;
            bool ok = false;
            bool started = false;
            bool stale = false;
            try
            {
                cancel.ThrowIfCancellationRequested();
                using (FileStream input = new FileStream(entry, FileMode.Open, FileAccess.Read,
                    FileShare.Read))
                {
                    // A size mismatch marks the entry stale, so the finally block deletes it. No
                    // destination has been created yet.
                    if (input.Length != size)
                    {
                        stale = true;
                        return false;
                    }
                    using (FileStream output = new FileStream(destination, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None))
                    using (SHA256 hash = SHA256.Create())
                    {
                        started = true;
                        byte[] buffer = new byte[65536];
                        long copied = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            copied += read;
                            // More bytes than the file's length showed when it was opened means it
                            // grew while being read. The copy is abandoned and the entry treated
                            // as stale.
                            if (copied > size)
                            {
                                stale = true;
                                break;
                            }
                            output.Write(buffer, 0, read);
                            hash.TransformBlock(buffer, 0, read, buffer, 0);
                            // A throwing progress handler cannot abort the copy.
                            try { if (progress != null) progress.Report(copied); }
                            catch { }
                        }
                        cancel.ThrowIfCancellationRequested();
                        hash.TransformFinalBlock(new byte[0], 0, 0);
                        output.Flush(true);
                        // Both the byte count and the hex digest must match the expected values.
                        ok = copied == size && Hashing.ConstantTimeEquals(Hashing.ToHex(hash.Hash),
                            sha256);
                        stale = !ok;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally
            {
                // A partial destination is always removed on failure. The cache entry is removed
                // only when it proved wrong (stale), not after an I/O error or a cancellation.
                if (!ok)
                {
                    if (started) DeleteIfClean(destination);
                    if (stale) DeleteIfClean(entry);
                }
            }
            if (ok) Touch(entry);
            return ok;
        }

        /// <summary>
        /// Copies a file that the caller has already verified into the cache, re-hashing it on the
        /// way. Any mismatch, I/O error or denied access leaves the cache unchanged without
        /// throwing; only cancellation propagates.
        /// </summary>
        public void Remember(string sha256, long size, string verifiedStage, CancellationToken cancel)
        {
            if (_disposed) throw new ObjectDisposedException("SharedPayloadCache");
            string entry = Entry(sha256, size);
            // An existing entry is kept as is; Lease and TryStage re-verify entries when they read
            // them.
            if (File.Exists(entry)) return;
            string temp = entry + "." + Guid.NewGuid().ToString("N") + ".part";
            bool started = false;
            try
            {
                cancel.ThrowIfCancellationRequested();
                // Nothing has been created yet, so this return needs no cleanup.
                if (!IsClean(temp)) return;
                using (FileStream input = new FileStream(verifiedStage, FileMode.Open, FileAccess.Read,
                    FileShare.Read))
                using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None))
                using (SHA256 hash = SHA256.Create())
                {
                    started = true;
                    // From here on the temp file exists, so every return, including this one, goes
                    // through the finally block that deletes it.
                    if (input.Length != size) return;
                    byte[] buffer = new byte[65536];
                    long copied = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        copied += read;
                        if (copied > size) return;
                        output.Write(buffer, 0, read);
                        hash.TransformBlock(buffer, 0, read, buffer, 0);
                    }
                    cancel.ThrowIfCancellationRequested();
                    hash.TransformFinalBlock(new byte[0], 0, 0);
                    // The flush to disk happens only after the hash matches, just before the move.
                    if (copied != size || !Hashing.ConstantTimeEquals(Hashing.ToHex(hash.Hash), sha256)) return;
                    output.Flush(true);
                }
                if (!IsClean(entry) || !IsClean(temp)) return;
                // If another writer placed the entry first, the move is skipped and the finally
                // block deletes this copy.
                if (!File.Exists(entry)) File.Move(temp, entry);
                _files.Add(entry);
                Touch(entry);
            }
            catch (OperationCanceledException) { throw; }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally { if (started) DeleteIfClean(temp); }
        }

        /// <summary>
        /// Refreshes the last-write time, which is the only recency signal Prune uses. Failures are
        /// ignored because a stale timestamp only affects eviction order.
        /// </summary>
        private void Touch(string path)
        {
            try
            {
                if (IsClean(path)) File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Returns true when the path is free of links and no file remains afterwards, including
        /// when there was none to begin with.
        /// </summary>
        private bool DeleteIfClean(string path)
        {
            try
            {
                if (!IsClean(path)) return false;
                if (File.Exists(path)) File.Delete(path);
                return !File.Exists(path);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Lists the cache contents for display or removal: entries, ".resume" partials and
        /// "{hash}.MPQ" files in the Composed subfolder. An I/O or access error ends the scan and
        /// returns what was collected so far.
        /// </summary>
        public static List<SharedPayloadCache.StoredDownload> ListStored(string directory)
        {
            List<SharedPayloadCache.StoredDownload> result = new List<SharedPayloadCache.StoredDownload>();
            try
            {
                directory = Path.GetFullPath(directory);
                if (!IsClean(directory) || !Directory.Exists(directory)) return result;
                foreach (string file in Directory.GetFiles(directory))
                {
                    string name = Path.GetFileName(file);
                    // The ordinal suffix check and the strip below turn "<entry>.resume" back into
                    // its entry name, so partials pass the same IsEntryName test.
                    bool partial = name.EndsWith(".resume", StringComparison.Ordinal);
                    string entryName = partial ? name.Substring(0, name.Length - ".resume".Length) : name;
                    if (IsEntryName(entryName) && IsClean(file))
                    {
                        FileInfo info = new FileInfo(file);
                        // Size is parsed from the name after the dash at index 64, while Bytes is
                        // the length on disk. For a partial, Bytes is smaller than Size.
                        result.Add(new SharedPayloadCache.StoredDownload(file, entryName,
                            long.Parse(entryName.Substring(65), NumberStyles.None, CultureInfo.InvariantCulture), info.Length,
                            false, partial, info.LastWriteTimeUtc));
                    }
                }
                string prepared = Path.Combine(directory, "Composed");
                if (IsClean(prepared) && Directory.Exists(prepared))
                    foreach (string file in Directory.GetFiles(prepared))
                    {
                        string preparedName = Path.GetFileName(file);
                        // 68 characters is a 64-character hash plus ".MPQ". Prepared items report
                        // their disk length as both Size and Bytes.
                        if (preparedName.Length == 68 &&
                            preparedName.EndsWith(".MPQ", StringComparison.Ordinal) &&
                            Hashing.IsWellFormedSha256(preparedName.Substring(0, 64)) && IsClean(file))
                        {
                            FileInfo info = new FileInfo(file);
                            result.Add(new SharedPayloadCache.StoredDownload(file,
                                preparedName.Substring(0, 64), info.Length, info.Length, true, false,
                                info.LastWriteTimeUtc));
                        }
                    }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return result;
        }

        /// <summary>
        /// Deletes a listed item if it still matches its listing, without blocking on locks held
        /// elsewhere. The path's file and folder name must again fit the item's kind, so an item
        /// with an arbitrary Path is refused.
        /// </summary>
        public static bool TryRemoveStored(SharedPayloadCache.StoredDownload item)
        {
            if (item == null) return false;
            string parent = Path.GetDirectoryName(item.Path);
            string file = Path.GetFileName(item.Path);
            if (item.Prepared)
            {
                if (file != item.Name + ".MPQ" || !Hashing.IsWellFormedSha256(item.Name) ||
                    !string.Equals(Path.GetFileName(parent), "Composed",
                        StringComparison.Ordinal))
                    return false;
                // Never wait behind a composition in progress.
                if (!Monitor.TryEnter(ModularGraphics.ComposeLock)) return false;
                try
                {
                    return RemoveListed(item);
                }
                finally
                {
                    Monitor.Exit(ModularGraphics.ComposeLock);
                }
            }
            // For entries and partials, the file name must be the canonical entry name, plus
            // ".resume" when Partial is set.
            if (!IsEntryName(item.Name) || file != item.Name + (item.Partial ? ".resume" : ""))
                return false;
            // Partials share the entry's mutex name, so removing a ".resume" file also excludes a
            // running Lease on that entry.
            using (Mutex mutex = new Mutex(false, MutexName(Path.Combine(parent, item.Name))))
            {
                bool owner = false;
                try
                {
                    // Removal never waits for another holder of this entry's lock;
                    // the caller may retry later.
                    try { owner = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owner = true; }
                    return owner && RemoveListed(item);
                }
                finally { if (owner) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Deletes the file only if it is unchanged since listing and reports whether it is gone.
        /// Errors yield false.
        /// </summary>
        private static bool RemoveListed(SharedPayloadCache.StoredDownload item)
        {
            try
            {
                // The file may have changed since it was listed. Never delete bytes
                // whose size or timestamp no longer match the listed row.
                if (!IsClean(item.Path) || !File.Exists(item.Path)) return false;
                FileInfo current = new FileInfo(item.Path);
                if (current.Length != item.Bytes || current.LastWriteTimeUtc != item.LastWriteUtc)
                    return false;
                File.Delete(item.Path);
                return !File.Exists(item.Path);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Accepts only canonical entry names, the exact output of EntryPath. The round-trip
        /// comparison rejects uppercase hex, leading zeros and other variants that would still
        /// parse. Example: "&lt;hash&gt;-0100" parses as 100 but rebuilds as "&lt;hash&gt;-100", so
        /// it fails.
        /// </summary>
        private static bool IsEntryName(string name)
        {
            long size;
            return name.Length > 65 && name[64] == '-' &&
                Hashing.IsWellFormedSha256(name.Substring(0, 64)) &&
                long.TryParse(name.Substring(65), NumberStyles.None, CultureInfo.InvariantCulture,
                    out size) && size > 0 && size <= 4294967296L &&
                name == name.Substring(0, 64).ToLowerInvariant() + "-" +
                    size.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lowercasing makes paths that differ only by case share one mutex. The "Local\" prefix
        /// limits the mutex to the current session.
        /// </summary>
        internal static string MutexName(string entry)
        {
            return "Local\\NorrimexPayload-" + Hashing.Sha256Bytes(
                Encoding.UTF8.GetBytes(entry.ToLowerInvariant()));
        }

        /// <summary>
        /// Deletes one file for Prune and returns whether it is gone. Entries and their partials
        /// are deleted only when their mutex is free right now.
        /// </summary>
        private bool Evict(FileInfo file)
        {
            string name = file.Name.EndsWith(".resume", StringComparison.Ordinal) ?
                Path.GetFileNameWithoutExtension(file.Name) : file.Name;
            // Any other name, including Composed archives, is deleted directly without taking a
            // per-entry mutex.
            if (!IsEntryName(name)) return DeleteIfClean(file.FullName);
            using (Mutex mutex = new Mutex(false, MutexName(Path.Combine(_directory, name))))
            {
                bool owner = false;
                try
                {
                    // Skip a payload whose lock another process holds; a later pass
                    // can retry.
                    try { owner = mutex.WaitOne(0); }
                    catch (AbandonedMutexException) { owner = true; }
                    return owner && DeleteIfClean(file.FullName);
                }
                finally { if (owner) mutex.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Removes day-old stage files, then deletes the oldest entries, partials and Composed
        /// archives until the total fits _maximumBytes. Errors stop the pass silently.
        /// </summary>
        private void Prune()
        {
            try
            {
                if (!IsClean(_directory) || !Directory.Exists(_directory)) return;
                List<FileInfo> files = new List<FileInfo>();
                long total = 0;
                foreach (string path in Directory.GetFiles(_directory))
                {
                    if (!IsClean(path)) continue;
                    FileInfo file = new FileInfo(path);
                    if (IsEntryName(file.Name) ||
                        (file.Name.EndsWith(".resume", StringComparison.Ordinal) &&
                            IsEntryName(Path.GetFileNameWithoutExtension(file.Name))))
                    {
                        files.Add(file);
                        total += file.Length;
                        continue;
                    }
                    // Interrupted atomic writes use `entry.guid.part`. Recent ones are
                    // kept; those older than a day are removed.
                    string[] writerParts = file.Name.Split('.');
                    Guid guid;
                    // An entry name contains no dots, so a stage file splits into exactly three
                    // parts.
                    if (writerParts.Length == 3 && IsEntryName(writerParts[0]) &&
                        Guid.TryParseExact(writerParts[1], "N", out guid) && writerParts[2] == "part" &&
                        file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1)) DeleteIfClean(path);
                }
                // Composed archives count toward the same limit; their stale
                // temporary parts are removed.
                string prepared = Path.Combine(_directory, "Composed");
                if (IsClean(prepared) && Directory.Exists(prepared))
                    foreach (string path in Directory.GetFiles(prepared))
                    {
                        if (!IsClean(path)) continue;
                        FileInfo file = new FileInfo(path);
                        if (file.Name.Length == 68 &&
                            file.Name.EndsWith(".MPQ", StringComparison.Ordinal) &&
                            Hashing.IsWellFormedSha256(file.Name.Substring(0, 64)))
                        {
                            files.Add(file);
                            total += file.Length;
                        }
                        else if (file.Name.EndsWith(".part", StringComparison.Ordinal) &&
                            file.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-1))
                        {
                            // `{hash}.MPQ.{guid}.part`; recent writes are never removed.
                            string[] parts = file.Name.Split('.');
                            Guid preparedGuid;
                            if (parts.Length == 4 && Hashing.IsWellFormedSha256(parts[0]) &&
                                parts[1] == "MPQ" && Guid.TryParseExact(parts[2], "N", out preparedGuid))
                                DeleteIfClean(path);
                        }
                    }
                // Oldest last-write time first, so recently touched files are evicted last.
                files.Sort(delegate(FileInfo left, FileInfo right) {
                    return left.LastWriteTimeUtc.CompareTo(right.LastWriteTimeUtc); });
                foreach (FileInfo file in files)
                {
                    // Example: with a 10 GiB limit and files of 4, 5 and 3 GiB (oldest first, 12
                    // GiB total), the 4 GiB file is removed and the loop stops at 8 GiB. A
                    // skipped, locked file does not lower the total, so the next one is tried.
                    if (total <= _maximumBytes) break;
                    long length = file.Length;
                    if (Evict(file)) total -= length;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // A persistent cache keeps its files and only trims them to the limit.
            if (_persistent) { Prune(); return; }
            // A temporary cache deletes only the entries it recorded. Directory.Delete is not
            // recursive, so a folder that still holds files stays and the error is swallowed.
            foreach (string path in _files) DeleteIfClean(path);
            try
            {
                if (IsClean(_directory) && Directory.Exists(_directory)) Directory.Delete(_directory);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Keeps the verified file open for reading until Dispose, so it cannot be rewritten while
        /// in use. The release action runs after the stream is closed.
        /// </summary>
        internal sealed class VerifiedPayload : IDisposable
        {
            private readonly FileStream stream;
            private readonly Action released;
            internal VerifiedPayload(string path, FileStream held, Action release = null)
            {
                Path = path;
                stream = held;
                released = release;
            }
            internal string Path { get; private set; }
            public void Dispose()
            {
                stream.Dispose();
                if (released != null) released();
            }
        }

        /// <summary>
        /// One row of ListStored, also used by TryRemoveStored and RemoveListed. Path, Bytes and
        /// LastWriteUtc are compared with the current file before deletion.
        /// </summary>
        public sealed class StoredDownload
        {
            internal StoredDownload(string path, string name, long size, long bytes, bool prepared,
                bool partial, DateTime lastWriteUtc)
            {
                Path = path; Name = name; Size = size; Bytes = bytes;
                Prepared = prepared; Partial = partial; LastWriteUtc = lastWriteUtc;
            }
            public string Path { get; private set; }
            public string Name { get; private set; }
            public long Size { get; private set; }
            public long Bytes { get; private set; }
            public bool Prepared { get; private set; }
            public bool Partial { get; private set; }
            public DateTime LastWriteUtc { get; private set; }
        }
    }
}
