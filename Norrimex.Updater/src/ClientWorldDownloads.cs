/*
 * Manages partly downloaded world archives that are kept under the install lock directory, so they
 * can be resumed, seeded from a shared payload cache, moved into place when complete and cleaned
 * up after a release changes. Partial gives the deterministic path for a slot, hash and size.
 * Retained reports how many usable bytes that path holds, Prepare fills it, and TryStage moves a
 * complete one to its destination and verifies it. ReclaimPrevious deletes partials that belong to
 * older copies. Paths are checked with FileSystemGuard before they are opened, moved or deleted.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Norrimex.Updater
{
    internal static class ClientWorldDownloads
    {
        /// <summary>
        /// This is true only when the fetcher implements IResumableFileFetcher and also reports
        /// that it supports resuming.
        /// </summary>
        internal static bool CanResume(IFileFetcher fetcher)
        {
            return fetcher is IResumableFileFetcher resumable && resumable.SupportsResume;
        }

        /// <summary>
        /// The preferred path is the cache entry path under WorldDownloads and the slot's file name
        /// without extension, with ".resume" added. When that path is too long for PathBudget, a
        /// flat name in the lock directory is used instead. That name is "w" followed by the
        /// SHA-256 of the upper-cased slot, a slash and the entry's file name. The same arguments
        /// always give the same path, and slots differing only in case share it.
        /// </summary>
        private static string Partial(string root, string slot, string hash, long size)
        {
            if (!WorldGraphics.IsPath(slot))
            {
                throw new ArgumentException("Choose a Better world archive.", nameof(slot));
            }

            string final = SharedPayloadCache.EntryPath(
                Path.Combine(
                    InstallLock.DirectoryFor(root),
                    "WorldDownloads",
                    Path.GetFileNameWithoutExtension(slot)),
                hash,
                size);
            string preferred = final + ".resume";
            if (PathBudget.Fits(preferred))
            {
                return preferred;
            }

            string identity = slot.ToUpperInvariant() + "/" + Path.GetFileName(final);
            return Path.Combine(
                InstallLock.DirectoryFor(root),
                "w" + Hashing.Sha256Bytes(System.Text.Encoding.UTF8.GetBytes(identity)));
        }

        /// <summary>
        /// Returns 0 when the file is missing, the path walk is not clean, the stream is not a
        /// single file, the file is longer than size, or opening it fails. Otherwise it returns the
        /// length. With size 1000, a 400-byte partial gives 400, which lets a download resume,
        /// while a 1200-byte partial gives 0.
        /// </summary>
        internal static long Retained(string root, string slot, string hash, long size)
        {
            string partial = Partial(root, slot, hash, size);
            if (!File.Exists(partial) || !FileSystemGuard.WalkIsClean(root, partial, out _))
            {
                return 0L;
            }

            try
            {
                using (FileStream stream = new FileStream(partial, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return FileSystemGuard.IsSingleFile(stream) && stream.Length <= size ? stream.Length : 0L;
                }
            }
            catch (IOException)
            {
                return 0L;
            }
            catch (UnauthorizedAccessException)
            {
                return 0L;
            }
        }

        internal static void Prepare(string root, ValidatedFile file, IResumableFileFetcher fetcher,
            IProgress<long> progress, CancellationToken cancel, SharedPayloadCache cache)
        {
            string partial = Partial(root, file.Path, file.Sha256, file.Size);
            string parent = Path.GetDirectoryName(partial);
            // The walk is checked again after CreateDirectory, because creating the directories
            // may have added or replaced path components.
            RequireClean(root, partial);
            Directory.CreateDirectory(parent);
            RequireClean(root, partial);

            var identity = new ValidatedGraphicsPayload(file.Sha256, file.Size, file.Url);
            // The "== true" comparison treats a null cache the same as a cache with no candidate.
            if (cache?.HasCandidate(file.Sha256, file.Size) == true)
            {
                SharedPayloadCache.VerifiedPayload source = null;
                try
                {
                    // Failures of these three kinds are swallowed, so the code falls through to
                    // fetching the file.
                    source = cache.Lease(identity, null, false, cancel, null, "Visual source");
                }
                catch (GraphicsPreparationRequired)
                {
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }

                if (source != null)
                {
                    using (source)
                    using (FileStream input = File.OpenRead(source.Path))
                    using (FileStream output = new FileStream(
                        partial,
                        FileMode.OpenOrCreate,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        // OpenOrCreate reuses an existing partial and writes from offset 0, and
                        // the single-file check rejects a linked target before any byte is
                        // written.
                        if (!FileSystemGuard.IsSingleFile(output))
                        {
                            throw new IOException("The saved world download is linked.");
                        }
                        byte[] buffer = new byte[1 << 16];
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            if (progress != null)
                            {
                                // Progress reports the absolute number of bytes written, not the
                                // increment since the last report.
                                progress.Report(output.Position);
                            }
                        }
                        // Setting the length to exactly file.Size drops any tail left by a longer
                        // earlier partial.
                        output.SetLength(file.Size);
                        output.Flush(true);
                    }
                    return;
                }
            }

            // Without a usable cached copy, the partial is completed through the fetcher.
            SharedPayloadCache.CompletePartial(partial, identity, fetcher, progress, null, cancel);
        }

        /// <summary>
        /// This only succeeds when ReplacementCopies is set and the partial already holds exactly
        /// file.Size bytes. After the move the partial no longer exists, whatever the outcome. If
        /// the size or SHA-256 does not match, the destination is deleted and the method returns
        /// false.
        /// </summary>
        internal static bool TryStage(string root, ValidatedFile file, string destination, CancellationToken cancel)
        {
            if (file?.ReplacementCopies == null ||
                Retained(root, file.Path, file.Sha256, file.Size) != file.Size)
            {
                return false;
            }

            string partial = Partial(root, file.Path, file.Sha256, file.Size);
            RequireClean(root, destination);
            RequireClean(root, partial);
            File.Move(partial, destination);
            using (FileStream final = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (FileSystemGuard.IsSingleFile(final) && final.Length == file.Size &&
                    Hashing.ConstantTimeEquals(Hashing.Sha256Stream(final, cancel), file.Sha256))
                {
                    return true;
                }
            }
            File.Delete(destination);
            return false;
        }

        internal static void ReclaimPrevious(string root, ValidatedManifest release, string selection, Version version,
            CancellationToken cancel, Func<ValidatedManifest> previousRelease)
        {
            // The first variant that has any archives is treated as the world variant.
            ValidatedGraphicsVariant world = release.Graphics?.Variants
                .FirstOrDefault(v => v.Archives.Count > 0);
            // Nothing is reclaimed unless the launcher version meets both minimums and the
            // selection includes the world variant.
            if (world == null ||
                version == null ||
                version < release.MinimumLauncherVersion ||
                version < release.Graphics.MinimumLauncherVersion ||
                !ModularGraphics.Components(
                    selection,
                    release.Graphics.Variants.Select(v => v.Id)).Contains(world.Id))
            {
                return;
            }

            ValidatedManifest previous = previousRelease.Invoke();
            // The previous release's variant is used only when its expansion equals the current
            // one.
            ValidatedGraphicsVariant retained = previous?.Expansion == release.Expansion
                ? previous.Graphics?.Variants.FirstOrDefault(v => v.Id == world.Id)
                : null;
            foreach (ValidatedGraphicsArchive slot in world.Archives)
            {
                IEnumerable<ValidatedGraphicsCopy> copies = slot.PreviousCopies.AsEnumerable();
                ValidatedGraphicsArchive previousSlot = retained?.Archives.FirstOrDefault(a => a.Path == slot.Path);
                if (previousSlot != null)
                {
                    // Besides the listed PreviousCopies, the file the previous release had in this
                    // slot is also a candidate for removal.
                    copies = copies.Concat(new[] {
                        new ValidatedGraphicsCopy(previousSlot.File.Sha256, previousSlot.File.Size)
                    });
                }
                foreach (ValidatedGraphicsCopy copy in copies)
                {
                    cancel.ThrowIfCancellationRequested();
                    // A copy with the current hash is kept because it is still the active
                    // download. A copy with nothing retained has nothing to delete.
                    if (copy.Sha256 == slot.File.Sha256 ||
                        Retained(root, slot.Path, copy.Sha256, copy.Size) == 0L)
                    {
                        continue;
                    }

                    string partial = Partial(root, slot.Path, copy.Sha256, copy.Size);
                    try
                    {
                        // Failures while deleting are ignored, so one locked partial does not stop
                        // reclaiming the rest.
                        RequireClean(root, partial);
                        File.Delete(partial);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        private static void RequireClean(string root, string path)
        {
            if (!FileSystemGuard.WalkIsClean(root, path, out string reason))
            {
                // The exception message is the reason the walk failed.
                throw new IOException(reason);
            }
        }
    }
}
