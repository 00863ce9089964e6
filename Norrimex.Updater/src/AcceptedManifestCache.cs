using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>
    /// The signed manifests of releases this folder accepted, kept in .norrimex as
    /// accepted-&lt;generation&gt;.json (the exact signed bytes) and .sig (the signature in
    /// base64), so an offline launch can still check the folder against them. Nothing read
    /// back is believed: every Read checks the hash and the signature again.
    /// </summary>
    public sealed class AcceptedManifestCache
    {
        private const string Prefix = "accepted-";
        private const string VisualSourcesName = "visual-sources.json";

        private readonly string _directory;
        private readonly ReleaseOrigin.Set _origins;
        private readonly string _publicKeyXml;

        public AcceptedManifestCache(string installRoot, ReleaseOrigin.Set origins, string publicKeyXml)
        {
            if (string.IsNullOrEmpty(installRoot))
                throw new ArgumentNullException("installRoot");
            _directory = InstallLock.DirectoryFor(installRoot);
            _origins = origins;
            _publicKeyXml = publicKeyXml;
        }

        private string ManifestPath(long generation)
        {
            return Path.Combine(_directory, Prefix + generation.ToString(CultureInfo.InvariantCulture) + ".json");
        }

        private string SignaturePath(long generation)
        {
            return Path.Combine(_directory, Prefix + generation.ToString(CultureInfo.InvariantCulture) + ".sig");
        }

        /// <summary>
        /// Keeps the signed bytes of one release. False with a reason when the bytes are not
        /// the release named or the files cannot be written.
        /// </summary>
        public bool Store(byte[] raw, byte[] signature, long generation, string manifestSha256, out string reason)
        {
            reason = null;
            if (raw == null || raw.Length == 0 || signature == null || signature.Length == 0 || generation <= 0)
            {
                reason = "the signed release to record is incomplete";
                return false;
            }
            // The cache is looked up by this hash later, so it must describe these exact bytes.
            if (!Hashing.IsWellFormedSha256(manifestSha256)
                || !Hashing.ConstantTimeEquals(Hashing.Sha256Bytes(raw), manifestSha256))
            {
                reason = "the signed release does not match its recorded hash";
                return false;
            }
            try
            {
                // The signature goes first. Until the manifest is swapped in, a Read of this
                // generation fails its checks rather than pairing bytes with a wrong signature.
                AtomicFile.Write(SignaturePath(generation), Encoding.ASCII.GetBytes(Convert.ToBase64String(signature)));
                AtomicFile.Write(ManifestPath(generation), raw);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                reason = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The cached release with this generation and manifest hash, verified again, or null
        /// with a reason.
        /// </summary>
        public ValidatedManifest Read(long generation, string manifestSha256, out string reason)
        {
            reason = null;
            if (generation <= 0 || !Hashing.IsWellFormedSha256(manifestSha256))
            {
                reason = "the accepted release has no usable identity";
                return null;
            }
            byte[] raw, signature;
            try
            {
                raw = ReadBounded(ManifestPath(generation), ManifestClient.MaxManifestBytes);
                byte[] text = ReadBounded(SignaturePath(generation), ManifestClient.MaxSignatureBytes * 2);
                if (raw == null || text == null)
                {
                    reason = "the signed release of generation " + generation + " is not kept in this folder";
                    return null;
                }
                signature = ManifestVerifier.DecodeSignature(Encoding.ASCII.GetString(text), out reason);
                if (signature == null) return null;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                reason = "the signed release of generation " + generation + " could not be read: " + ex.Message;
                return null;
            }
            if (!Hashing.ConstantTimeEquals(Hashing.Sha256Bytes(raw), manifestSha256))
            {
                reason = "the kept release of generation " + generation + " is not the one this folder accepted";
                return null;
            }
            ManifestFetchResult verified = ManifestClient.VerifyBytes(raw, signature, _origins, _publicKeyXml);
            if (!verified.Ok)
            {
                reason = string.Join("; ", verified.Problems);
                return null;
            }
            // The file name is not signed; the generation inside the signed bytes is.
            if (verified.Manifest.Generation != generation)
            {
                reason = "the kept release names generation " + verified.Manifest.Generation + ", not " + generation;
                return null;
            }
            return verified.Manifest;
        }

        /// <summary>
        /// Prunes every kept release except <paramref name="generation"/> and those in
        /// <paramref name="keep"/>. Pruning is housekeeping: a file that cannot be removed now
        /// is tried again on the next prune.
        /// </summary>
        public void Forget(long generation, ICollection<long> keep)
        {
            if (!Directory.Exists(_directory)) return;
            foreach (string path in Directory.GetFiles(_directory, Prefix + "*"))
            {
                long kept = KeptGeneration(Path.GetFileName(path));
                if (kept <= 0 || kept == generation || (keep != null && keep.Contains(kept))) continue;
                try
                {
                    ClientPreparationWrites.RemoveFile(path);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// The generation a kept file belongs to (its manifest, signature or visual catalogue),
        /// or 0 for any other name.
        /// </summary>
        private static long KeptGeneration(string name)
        {
            string rest = name.Substring(Prefix.Length);
            int dot = rest.IndexOf('.');
            if (dot <= 0) return 0;
            string suffix = rest.Substring(dot);
            if (suffix != ".json" && suffix != ".sig" && suffix != AcceptedGraphicsCatalogue.Suffix) return 0;
            long generation;
            string digits = rest.Substring(0, dot);
            // Only the canonical spelling counts, so "accepted-007.json" is never taken for 7.
            if (!long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out generation)
                || digits != generation.ToString(CultureInfo.InvariantCulture)) return 0;
            return generation;
        }

        /// <summary>
        /// Records the earlier releases that served as visual sources for the release about
        /// to be accepted, so a retry after the mark has moved can still find them. Throws
        /// when one of them is no longer known here.
        /// </summary>
        public void KeepVisualSources(AcceptedRelease accepted, long generation, ICollection<long> sources)
        {
            if (sources == null || sources.Count == 0) return;
            var known = new Dictionary<long, AcceptedRelease>();
            foreach (AcceptedRelease release in ReadVisualSources()) known[release.Generation] = release;
            if (accepted != null) known[accepted.Generation] = accepted;

            var kept = new List<AcceptedRelease>();
            foreach (long source in sources.Where(g => g < generation).Distinct().OrderByDescending(g => g))
            {
                AcceptedRelease release;
                if (!known.TryGetValue(source, out release) || !File.Exists(ManifestPath(source)))
                    throw new IOException("the signed release of generation " + source + " is no longer kept in this folder");
                kept.Add(new AcceptedRelease { Generation = release.Generation, ManifestSha256 = release.ManifestSha256, AcceptedUtc = release.AcceptedUtc });
            }
            if (kept.Count == 0) return;
            AtomicFile.Write(Path.Combine(_directory, VisualSourcesName),
                new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(kept, Formatting.Indented)));
        }

        /// <summary>Drops the visual source record once the update it served has applied.</summary>
        public void ForgetVisualSources()
        {
            string path = Path.Combine(_directory, VisualSourcesName);
            if (File.Exists(path)) ClientPreparationWrites.RemoveFile(path);
        }

        /// <summary>
        /// The verified releases older than <paramref name="generation"/> that may still
        /// describe the installed visuals: the accepted one and the recorded visual sources,
        /// newest first. Any that no longer verify are left out.
        /// </summary>
        public IEnumerable<ValidatedManifest> PreviousForGraphics(AcceptedRelease accepted, long generation)
        {
            var candidates = new List<AcceptedRelease>();
            if (accepted != null) candidates.Add(accepted);
            candidates.AddRange(ReadVisualSources());
            var result = new List<ValidatedManifest>();
            var seen = new HashSet<long>();
            foreach (AcceptedRelease candidate in candidates.OrderByDescending(r => r.Generation))
            {
                if (candidate.Generation >= generation || !seen.Add(candidate.Generation)) continue;
                string reason;
                ValidatedManifest release = Read(candidate.Generation, candidate.ManifestSha256, out reason);
                if (release != null) result.Add(release);
            }
            return result;
        }

        /// <summary>
        /// The recorded visual sources. A missing or unreadable record is treated as empty,
        /// since each entry is only a hint that Read verifies.
        /// </summary>
        private List<AcceptedRelease> ReadVisualSources()
        {
            string path = Path.Combine(_directory, VisualSourcesName);
            try
            {
                byte[] bytes = ReadBounded(path, 64 * 1024);
                if (bytes == null) return new List<AcceptedRelease>();
                var settings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Error,
                    TypeNameHandling = TypeNameHandling.None,
                    MaxDepth = 4
                };
                List<AcceptedRelease> releases = JsonConvert.DeserializeObject<List<AcceptedRelease>>(
                    new UTF8Encoding(false, true).GetString(bytes), settings);
                return releases == null ? new List<AcceptedRelease>()
                    : releases.Where(r => r != null && r.Generation > 0 && Hashing.IsWellFormedSha256(r.ManifestSha256)).ToList();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                || ex is JsonException || ex is ArgumentException)
            {
                return new List<AcceptedRelease>();
            }
        }

        /// <summary>The whole file, or null when it is absent or larger than the limit.</summary>
        private static byte[] ReadBounded(string path, int limit)
        {
            if (!File.Exists(path)) return null;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length > limit) return null;
                var bytes = new byte[stream.Length];
                int read = 0;
                while (read < bytes.Length)
                {
                    int count = stream.Read(bytes, read, bytes.Length - read);
                    // A file that shrank while being read is not a kept release.
                    if (count == 0) return null;
                    read += count;
                }
                return bytes;
            }
        }
    }
}
