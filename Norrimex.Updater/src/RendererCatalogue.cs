using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>
    /// Fetches the signed renderer release and keeps the accepted one on disk, the way
    /// SignedAddonCatalogueStore keeps the addon catalogue. Its generation never decreases, and a
    /// repeated generation must carry the same document hash. The lock serialises threads in this
    /// process, and the named mutex serialises processes that share the directory.
    /// </summary>
    public sealed class RendererCatalogue
    {
        /// <summary>
        /// The same release key DxvkRenderer checks ownership records with, so a release accepted
        /// here is one DxvkRenderer will trust again later.
        /// </summary>
        private const string PublicKeyXml = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private readonly object gate = new object();
        private readonly string directory, path, key;
        private readonly Version launcherVersion;
        private RendererRelease accepted;
        private bool damaged, refused;
        private DateTime nextCheck;

        public RendererCatalogue(string directory, Version launcherVersion)
            : this(directory, PublicKeyXml, launcherVersion)
        {
        }

        /// <summary>
        /// Takes the key as a parameter so tests can sign their own releases.
        /// </summary>
        internal RendererCatalogue(string directory, string key, Version launcherVersion)
        {
            // Only a local rooted path is accepted. UNC paths starting with "\\" are rejected.
            if (string.IsNullOrWhiteSpace(directory) || !Path.IsPathRooted(directory) || directory.StartsWith("\\\\", StringComparison.Ordinal))
            {
                throw new ArgumentException("A local renderer catalogue cache is required.");
            }
            this.directory = Path.GetFullPath(directory);
            path = Path.Combine(this.directory, "accepted.json");
            this.key = key;
            this.launcherVersion = launcherVersion ?? throw new ArgumentNullException(nameof(launcherVersion));
            // A bad cache does not throw here. It sets damaged instead.
            lock (gate) { ReadCache(); }
        }

        /// <summary>
        /// Damaged, refused with nothing accepted, or an accepted release that needs a newer
        /// launcher all give null, which DxvkRenderer treats as no verified release. With nothing
        /// accepted and nothing refused, the built-in release is returned.
        /// </summary>
        public RendererRelease Current
        {
            get
            {
                lock (gate)
                {
                    if (damaged)
                    {
                        return null;
                    }
                    if (accepted != null)
                    {
                        return launcherVersion < accepted.MinimumLauncherVersion ? null : accepted;
                    }
                    return refused ? null : RendererRelease.BuiltIn();
                }
            }
        }

        /// <summary>
        /// Throws unless FileSystemGuard.WalkIsClean accepts the path walked from the volume root.
        /// </summary>
        private void Clean(string file)
        {
            string reason;
            if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(directory), file, out reason))
            {
                throw new IOException("The renderer catalogue cache is linked or inaccessible.");
            }
        }

        /// <summary>
        /// Any failure sets damaged. Nothing in this class clears it, so from then on Refresh stops
        /// before fetching and Current is null.
        /// </summary>
        private void ReadCache()
        {
            try
            {
                Clean(path);
                if (!File.Exists(path))
                {
                    return;
                }
                if (new FileInfo(path).Length > 64 * 1024)
                {
                    throw new InvalidDataException("The renderer catalogue cache exceeds its limit.");
                }
                RendererTrustRecord record;
                string reason;
                // 22000 base64 characters covers the 16 KiB release limit, which encodes to 21848
                // characters. 1400 covers a 1024-byte signature, which encodes to 1368.
                if (!StrictJson.TryParse(File.ReadAllBytes(path), 4, out record, out reason) || record.Schema != 1 ||
                    record.Generation < 1 || record.Manifest == null || record.Manifest.Length > 22000 ||
                    record.Signature == null || record.Signature.Length > 1400)
                {
                    throw new InvalidDataException("The renderer catalogue cache is invalid.");
                }
                RendererRelease release;
                // The signature is checked again on every read, and the stored generation and hash
                // must match the signed document.
                if (!RendererRelease.TryVerify(Convert.FromBase64String(record.Manifest), Convert.FromBase64String(record.Signature), key, out release, out reason) ||
                    release.Generation != record.Generation || !Hashing.ConstantTimeEquals(release.DocumentSha256, record.Sha256))
                {
                    throw new InvalidDataException("The renderer catalogue cache does not match its signed identity.");
                }
                // A reread may pick up another process's write, and it is accepted only if it
                // moves forward.
                if (Older(release))
                {
                    throw new InvalidDataException("The renderer catalogue cache moved backwards or changed identity.");
                }
                accepted = release;
            }
            catch (Exception)
            {
                damaged = true;
            }
        }

        /// <summary>
        /// True when the release is behind the accepted one, or has its generation with another
        /// document.
        /// </summary>
        private bool Older(RendererRelease release)
        {
            return accepted != null && (release.Generation < accepted.Generation ||
                (release.Generation == accepted.Generation && release.DocumentSha256 != accepted.DocumentSha256));
        }

        public void Refresh(CancellationToken cancel, bool force = false)
        {
            lock (gate)
            {
                cancel.ThrowIfCancellationRequested();
                // There is at most one check every five minutes unless forced.
                if (!force && DateTime.UtcNow < nextCheck)
                {
                    return;
                }

                // The mutex name hashes the lowercased full directory path, so every process in
                // the session that uses the same cache directory shares one mutex.
                var mutexName = @"Local\NorrimexRendererCatalogue-" + Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(directory.ToLowerInvariant()));
                using (var mutex = new Mutex(false, mutexName))
                {
                    bool owned = false;
                    try
                    {
                        // Waits for either the mutex or cancellation. An abandoned mutex still
                        // grants ownership.
                        try { owned = WaitHandle.WaitAny(new[] { mutex, cancel.WaitHandle }) == 0; }
                        catch (AbandonedMutexException) { owned = true; }
                        cancel.ThrowIfCancellationRequested();

                        // The cache is read again under the mutex, so the checks below compare
                        // against whatever another process last wrote.
                        ReadCache();
                        if (damaged)
                        {
                            return;
                        }
                        // Absent and unavailable leave the accepted release as it is; a release
                        // that fails its checks, or goes backwards, is refused.
                        var release = Fetch(cancel, out refused);
                        if (release != null && Older(release))
                        {
                            refused = true;
                        }
                        else if (release != null && (accepted == null || accepted.DocumentSha256 != release.DocumentSha256))
                        {
                            // An identical hash skips the write. The walk is checked before and
                            // after creating the directory, because creation can add new path
                            // components.
                            Clean(path);
                            Directory.CreateDirectory(directory);
                            Clean(path);
                            var record = new RendererTrustRecord
                            {
                                Schema = 1,
                                Generation = release.Generation,
                                Sha256 = release.DocumentSha256,
                                Manifest = Convert.ToBase64String(release.Raw),
                                Signature = Convert.ToBase64String(release.Signature)
                            };
                            AtomicFile.Write(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record)));
                            accepted = release;
                        }
                        // This is not reached if Clean or AtomicFile.Write throws, so a failed
                        // attempt is retried on the next call.
                        nextCheck = DateTime.UtcNow.AddMinutes(5);
                    }
                    finally
                    {
                        if (owned)
                        {
                            mutex.ReleaseMutex();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The verified release, or null. 404 on both files means none is published, and any other
        /// failure means the server could not be asked; neither is a refusal. A 404 on only one
        /// file, or a release that fails verification, is. Cancellation still propagates.
        /// </summary>
        private RendererRelease Fetch(CancellationToken cancel, out bool refusal)
        {
            refusal = false;
            try
            {
                var raw = Get(RendererRelease.ManifestUrl, RendererRelease.MaxBytes, cancel);
                var signature = Get(RendererRelease.SignatureUrl, 4096, cancel);
                if (raw == null && signature == null)
                {
                    return null;
                }
                string reason;
                RendererRelease release = null;
                refusal = raw == null || signature == null ||
                    !RendererRelease.TryVerify(raw, ManifestVerifier.DecodeSignature(Encoding.ASCII.GetString(signature), out reason), key, out release, out reason);
                return refusal ? null : release;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Only 404 becomes null. Other web errors propagate to the catch in Fetch.
        /// </summary>
        private static byte[] Get(string url, int limit, CancellationToken cancel)
        {
            try { return HttpGet.Bytes(url, limit, null, cancel, false); }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound) { return null; }
        }
    }
}
