/*
 * Produces one verified graphics file at a destination path, by one of three routes chosen in
 * Fetch. The routes are copying a locally generated file, fetching or staging a whole payload, and
 * rebuilding the file from a shared source plus a delta recipe. OpenVerified checks each input
 * against its signed size and SHA-256 before use, and Reconstruct hashes the rebuilt output as it
 * writes. Outputs are created with CreateNew. When a step fails, DeleteOwned removes a partly
 * written output or a stage file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Norrimex.Updater
{
    public static class GraphicsComposer
    {
        /// <summary>
        /// Fixed ASCII header that every delta recipe must start with.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("MBGRv1\r\n");
        /// <summary>
        /// A recipe count of zero or above this limit is rejected before any output file is
        /// created.
        /// </summary>
        public const int MaxOperations = 128;

        internal static void Fetch(
            ValidatedFile file, IFileFetcher fetcher, SharedPayloadCache cache, string destination, IProgress<long> progress,
            CancellationToken cancel, Action directWorld = null)
        {
            // A generated file is checked again on open and copied in 64 KiB blocks. started turns
            // true only once the destination exists, so a pre-existing file that made CreateNew
            // fail is never deleted.
            if (file.GeneratedPath != null)
            {
                bool started = false, completed = false;
                try
                {
                    using (var source = OpenVerified(file.GeneratedPath, file.Sha256, file.Size, cancel))
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        started = true;
                        byte[] buffer = new byte[64 * 1024];
                        int read;
                        long copied = 0;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            copied += read;
                            if (progress != null) progress.Report(copied);
                        }
                        output.Flush(true);
                        completed = true;
                    }
                }
                finally
                {
                    if (started && !completed) DeleteOwned(destination);
                }
                return;
            }

            if (file.Composition == null)
            {
                // World graphics with a cache try a verified lease and stage from it. Access
                // denied, the listed IO error codes, or a TryStage that returns false all fall
                // through to directWorld, or to a plain fetch when no callback is given.
                if (cache != null && WorldGraphics.IsPath(file.Path))
                {
                    var source = new ValidatedGraphicsPayload(file.Sha256, file.Size, file.Url);
                    try
                    {
                        using (var verified = cache.Lease(source, fetcher, true, cancel, null, "Visual source", progress))
                        {
                            if (cache.TryStage(file.Sha256, file.Size, destination, cancel)) return;
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    catch (IOException ex) when ((ex.HResult & 0xFFFF) == 112 ||
                                                 (ex.HResult & 0xFFFF) == 39 ||
                                                 (ex.HResult & 0xFFFF) == 19)
                    {
                    }
                    cancel.ThrowIfCancellationRequested();
                    if (directWorld != null)
                    {
                        directWorld();
                        return;
                    }
                    fetcher.Fetch(file.Url, destination, file.Size, progress, cancel);
                    return;
                }
                if (directWorld != null && WorldGraphics.IsPath(file.Path))
                {
                    directWorld();
                    return;
                }
                fetcher.Fetch(file.Url, destination, file.Size, progress, cancel);
                return;
            }

            // Source and delta are staged beside the destination with fixed suffixes. An existing
            // stage file stops the run instead of being reused.
            string sourcePath = destination + ".s", deltaPath = destination + ".d";
            if (File.Exists(sourcePath) || File.Exists(deltaPath))
                throw new IOException("The private visual preparation stage already exists.");
            try
            {
                // Progress is split in halves. With Size 1000 and a 400-byte source, 200 source
                // bytes report 200*1000/800 = 250. The delta then reports nothing, then 500 is
                // reported, and 600 rebuilt bytes report 500 + 300 = 800. The decimal product
                // keeps n times Size from overflowing a long.
                FetchVerified(file.Composition.Source, fetcher, cache, sourcePath, cancel,
                    new CopyProgress(n => progress?.Report((long)((decimal)n * file.Size / (2L * file.Composition.Source.Size)))));
                FetchVerified(file.Composition.Delta, fetcher, cache, deltaPath, cancel, null);
                progress?.Report(file.Size / 2);
                Reconstruct(file, sourcePath, deltaPath, destination, cancel,
                    new CopyProgress(n => progress?.Report(file.Size / 2 + n / 2)));
            }
            finally
            {
                // Stage files are removed whether or not the rebuild succeeded; Reconstruct
                // removes its own partial destination.
                DeleteOwned(sourcePath);
                DeleteOwned(deltaPath);
            }
        }

        static void FetchVerified(ValidatedGraphicsPayload payload, IFileFetcher fetcher, SharedPayloadCache cache,
            string path, CancellationToken cancel, IProgress<long> progress)
        {
            // A download counts only once the fetched file passes the size and hash check. With a
            // cache, StageOrFetch runs it only as its fallback.
            Action download = () =>
            {
                fetcher.Fetch(payload.Url, path, payload.Size, progress, cancel);
                using (OpenVerified(path, payload.Sha256, payload.Size, cancel)) { }
            };
            if (cache == null) download();
            else cache.StageOrFetch(payload.Sha256, payload.Size, path, download, cancel, progress);
        }

        /// <summary>
        /// Swallows every exception from the callback, so a failing progress report cannot abort a
        /// download or rebuild.
        /// </summary>
        sealed class CopyProgress : IProgress<long>
        {
            readonly Action<long> callback;
            internal CopyProgress(Action<long> callback) { this.callback = callback; }

            public void Report(long value)
            {
                try { callback(value); }
                catch { }
            }
        }

        /// <summary>Streams the seven-opcode recipe format without materialising live
        /// graphics in the outer transaction. Sizes, ranges and exhausted streams are bounded.</summary>
        public static void Reconstruct(
            ValidatedFile file, string sourcePath, string deltaPath, string destination, CancellationToken cancel,
            IProgress<long> progress = null)
        {
            if (file == null || file.Composition == null)
                throw new ArgumentException("A signed graphics composition is required.");
            bool started = false, completed = false;
            try
            {
                using (var source = OpenVerified(sourcePath, file.Composition.Source.Sha256, file.Composition.Source.Size, cancel))
                using (var delta = OpenVerified(deltaPath, file.Composition.Delta.Sha256, file.Composition.Delta.Size, cancel))
                using (var reader = new BinaryReader(delta, Encoding.ASCII, true))
                {
                    // Header layout is the fixed magic, then a 64-bit output size that must equal
                    // the signed size, then a 32-bit operation count.
                    if (!Equal(reader.ReadBytes(Magic.Length), Magic) || (long)reader.ReadUInt64() != file.Size)
                        throw new InvalidDataException("The visual recipe has an invalid header or output size.");
                    uint count = reader.ReadUInt32();
                    if (count < 1 || count > MaxOperations)
                        throw new InvalidDataException("The visual recipe has too many ranges.");
                    using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    using (var sha = SHA256.Create())
                    {
                        started = true;
                        byte[] buffer = new byte[64 * 1024];
                        long written = 0;
                        for (uint operation = 0; operation < count; operation++)
                        {
                            cancel.ThrowIfCancellationRequested();
                            // Each operation is a code byte followed by its fields. Code 1 copies
                            // from the source at a 64-bit offset for a 64-bit length. Code 2 gives
                            // a 64-bit length of literal bytes that follow inline in the delta.
                            // Example with Size 350: (1, 100, 300) copies source bytes 100 to 399,
                            // then (2, 50) copies the next 50 delta bytes.
                            byte code = reader.ReadByte();
                            long offset = 0;
                            if (code == 1) offset = Bounded(reader.ReadUInt64(), source.Length);
                            else if (code != 2) throw new InvalidDataException("The visual recipe contains an unknown range.");
                            // Each length is capped by the output still owed, so the total can
                            // never exceed Size. For example, after 300 of 350 bytes, a length of
                            // 60 is rejected.
                            long remaining = Bounded(reader.ReadUInt64(), file.Size - written);
                            if (remaining == 0) throw new InvalidDataException("The visual recipe contains an empty range.");
                            Stream input;
                            if (code == 1)
                            {
                                // Source ranges are checked against the source end, and literal
                                // ranges against the bytes left in the delta, before copying
                                // starts.
                                if (remaining > source.Length - offset)
                                    throw new InvalidDataException("The visual recipe reads past its shared source.");
                                source.Position = offset;
                                input = source;
                            }
                            else
                            {
                                if (remaining > delta.Length - delta.Position)
                                    throw new InvalidDataException("The visual recipe has truncated literal bytes.");
                                input = delta;
                            }
                            while (remaining > 0)
                            {
                                cancel.ThrowIfCancellationRequested();
                                int got = input.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                                if (got == 0) throw new EndOfStreamException("The visual recipe is truncated.");
                                output.Write(buffer, 0, got);
                                sha.TransformBlock(buffer, 0, got, buffer, 0);
                                written += got;
                                remaining -= got;
                                if (progress != null) progress.Report(written);
                            }
                        }
                        // The delta must be consumed exactly and the output hash must match before
                        // the file is flushed and kept. Otherwise the finally block deletes it.
                        if (written != file.Size || delta.Position != delta.Length)
                            throw new InvalidDataException("The visual recipe has an incomplete output or trailing bytes.");
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        if (!Hashing.ConstantTimeEquals(Hashing.ToHex(sha.Hash), file.Sha256))
                            throw new InvalidDataException("The reconstructed visuals differ from the signed release.");
                        cancel.ThrowIfCancellationRequested();
                        output.Flush(true);
                        completed = true;
                    }
                }
            }
            finally
            {
                if (started && !completed) DeleteOwned(destination);
            }
        }

        /// <summary>
        /// Rejects a value above maximum, or any value when maximum is negative, so the cast to
        /// long cannot wrap.
        /// </summary>
        static long Bounded(ulong value, long maximum)
        {
            if (maximum < 0 || value > (ulong)maximum)
                throw new InvalidDataException("The visual recipe range is outside its signed bounds.");
            return (long)value;
        }

        static bool Equal(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Shares the file for reading only, so no other writer can change it while the returned
        /// stream is held. The stream is rewound after hashing, or disposed if any check fails.
        /// </summary>
        static FileStream OpenVerified(string path, string expectedHash, long expectedSize, CancellationToken cancel)
        {
            var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                if (file.Length != expectedSize)
                    throw new InvalidDataException("The shared visual download has an incorrect size.");
                using (var sha = SHA256.Create())
                {
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        sha.TransformBlock(buffer, 0, read, buffer, 0);
                    }
                    sha.TransformFinalBlock(new byte[0], 0, 0);
                    if (!Hashing.ConstantTimeEquals(Hashing.ToHex(sha.Hash), expectedHash))
                        throw new InvalidDataException("The shared visual download differs from its signed hash.");
                }
                cancel.ThrowIfCancellationRequested();
                file.Position = 0;
                return file;
            }
            catch
            {
                file.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Deletes only when the guard finds a clean walk from the volume root to the path. IO and
        /// access errors are ignored, so cleanup inside a finally block does not mask the original
        /// failure.
        /// </summary>
        static void DeleteOwned(string path)
        {
            try
            {
                string reason;
                if (FileSystemGuard.WalkIsClean(Path.GetPathRoot(path), path, out reason) && File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
