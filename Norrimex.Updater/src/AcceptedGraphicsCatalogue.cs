using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace Norrimex.Updater
{
    /// <summary>
    /// A copy of an accepted release's signed visual catalogue, kept in .norrimex as
    /// accepted-&lt;generation&gt;.catalogue.gz beside the accepted manifest, so the installed
    /// visual choice can be checked and rebuilt offline after the shared download cache has
    /// been pruned. The release's signed size and hash are checked on every open.
    /// </summary>
    public static class AcceptedGraphicsCatalogue
    {
        internal const string Suffix = ".catalogue.gz";

        private static string PathFor(string root, long generation)
        {
            return Path.Combine(InstallLock.DirectoryFor(root),
                "accepted-" + generation.ToString(CultureInfo.InvariantCulture) + Suffix);
        }

        /// <summary>
        /// Keeps the catalogue of <paramref name="release"/>, downloading it into the shared
        /// cache first when it is not there yet.
        /// </summary>
        public static void Store(string root, ValidatedManifest release, SharedPayloadCache cache,
            IFileFetcher fetcher, CancellationToken cancel)
        {
            Keep(root, release, cache, fetcher, true, cancel);
        }

        /// <summary>
        /// Keeps the catalogue of <paramref name="release"/> only from a verified copy already
        /// in the shared cache; a missing copy throws GraphicsPreparationRequired.
        /// </summary>
        public static void RememberCached(string root, ValidatedManifest release, SharedPayloadCache cache,
            CancellationToken cancel)
        {
            Keep(root, release, cache, null, false, cancel);
        }

        /// <summary>
        /// The kept catalogue of <paramref name="release"/> for the client whose patch is at
        /// <paramref name="patchPath"/> (its Data/patch-3.MPQ), open and verified, or null
        /// when there is none that matches the signed release.
        /// </summary>
        internal static SharedPayloadCache.VerifiedPayload OpenForPatch(string patchPath, ValidatedManifest release,
            CancellationToken cancel)
        {
            ValidatedGraphicsPayload catalogue = release?.Graphics?.Modular?.Catalogue;
            if (string.IsNullOrEmpty(patchPath) || catalogue == null) return null;
            try
            {
                // The patch lives in <root>/Data, so the client root is two levels up.
                string data = Path.GetDirectoryName(Path.GetFullPath(patchPath));
                string root = string.IsNullOrEmpty(data) ? null : Path.GetDirectoryName(data);
                if (string.IsNullOrEmpty(root)) return null;
                string path = PathFor(root, release.Generation);
                if (!File.Exists(path)) return null;
                return SharedPayloadCache.OpenVerified(path, catalogue, cancel);
            }
            // A kept copy that is unreadable or differs is simply not used; the caller falls
            // back to the shared cache.
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (ArgumentException) { return null; }
            catch (NotSupportedException) { return null; }
        }

        private static void Keep(string root, ValidatedManifest release, SharedPayloadCache cache,
            IFileFetcher fetcher, bool download, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentNullException("root");
            ValidatedGraphicsPayload catalogue = release?.Graphics?.Modular?.Catalogue;
            if (catalogue == null) return;
            string path = PathFor(root, release.Generation);
            // A kept copy that still verifies is left as it is.
            if (File.Exists(path))
            {
                try
                {
                    using (SharedPayloadCache.VerifiedPayload kept = SharedPayloadCache.OpenVerified(path, catalogue, cancel))
                    {
                        return;
                    }
                }
                catch (InvalidDataException)
                {
                    // Replaced below.
                }
            }
            using (var owned = cache == null ? new SharedPayloadCache(ModularGraphics.DownloadRoot) : null)
            using (SharedPayloadCache.VerifiedPayload lease = (cache ?? owned).Lease(catalogue, fetcher, download, cancel, null, "Visual catalogue"))
            {
                // The lease holds the verified entry open against writers, and the catalogue
                // is at most 4 MiB, so it is copied whole.
                byte[] bytes = File.ReadAllBytes(lease.Path);
                if (bytes.Length != catalogue.Size
                    || !Hashing.ConstantTimeEquals(Hashing.Sha256Bytes(bytes), catalogue.Sha256))
                    throw new InvalidDataException("The visual catalogue changed while it was being kept.");
                AtomicFile.Write(path, bytes);
            }
        }
    }
}
