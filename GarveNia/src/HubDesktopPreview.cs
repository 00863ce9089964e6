/*
 * Supplies a signed manifest and its payload files from a frozen local rehearsal folder instead of
 * the network, and only in a development build. Load reads a small JSON selector, pins the SHA-256
 * values of the manifest and signature and a test key, and ties the preview to a separate client
 * folder through a marker file. It then verifies the manifest once and records each payload URL it
 * allows, with that payload's local path, hash and size. Later calls from AssertBoundClient,
 * CreateService and both Fetch methods check the marker again, and for the manifest they also
 * check the pinned hashes, so changed files are refused rather than served. Load does not throw
 * for the expected read or format failures: it stores them in Error, and AssertBoundClient turns
 * Error into an IOException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal sealed class HubDesktopPreview : IManifestSource, IFileFetcher
    {
        internal const string FileName = "desktop-preview.json";
        internal const string MarkerPath = ".norrimex/desktop-preview.id";
        /// <summary>
        /// Local record of one permitted payload: its absolute path under the preview root, plus
        /// the SHA-256 hex and byte size taken from the verified manifest.
        /// </summary>
        private sealed class Payload
        {
            internal string Path;
            internal string Hash;
            internal long Size;
        }
        /// <summary>
        /// Keyed by exact URL with ordinal comparison, so the fetcher serves only URLs that match a
        /// registered one character for character.
        /// </summary>
        private readonly Dictionary<string, Payload> files = new Dictionary<string, Payload>(StringComparer.Ordinal);
        private string root;
        private string previewId;
        private string manifestHash;
        private string signatureHash;
        private string publicKey;
        public HubDesktopPreview() { }
        /// <summary>
        /// SHA-256 of the raw selector bytes followed by "/ready" or "/unavailable". It becomes
        /// "unreadable/unavailable" when the selector could not be read at all.
        /// </summary>
        internal string Identity { get; private set; }
        internal string Error { get; private set; }
        internal string ClientFolder { get; private set; }

        /// <summary>
        /// Returns null outside development or when no selector file exists. Otherwise it returns
        /// an instance, and that instance's Error is set when one of the listed exception types was
        /// caught.
        /// </summary>
        internal static HubDesktopPreview Load(string settingsDirectory, bool development)
        {
            if (!development) return null;
            string selector = Path.Combine(settingsDirectory, FileName);
            if (!File.Exists(selector)) return null;
            var preview = new HubDesktopPreview();
            try
            {
                // The selector must be non-empty and at most 24 KiB. Its hash is taken before
                // parsing, so any changed byte of the file changes Identity.
                byte[] data = ReadBounded(settingsDirectory, FileName, 24 * 1024);
                preview.Identity = Hashing.Sha256Bytes(data);
                // Duplicate property names throw instead of letting a later value silently win.
                JObject value = JObject.Parse(Encoding.UTF8.GetString(data), new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                var allowed = new HashSet<string>(new[] {
                    "schema", "kind", "previewId", "clientFolder", "root",
                    "manifestSha256", "signatureSha256", "publicKey" }, StringComparer.Ordinal);
                // Any unknown property, a schema other than 1, or a different kind rejects the
                // file. A missing schema reads as null and also fails.
                if (value.Properties().Any(p => !allowed.Contains(p.Name)) ||
                    (int?)value["schema"] != 1 || (string)value["kind"] != "signed-desktop-preview")
                    throw new InvalidDataException("The desktop preview setting has an unsupported format.");
                preview.previewId = (string)value["previewId"];
                Guid parsedId;
                // The N format needs exactly 32 hex digits with no hyphens or braces. The same
                // string must appear in the client's marker file.
                if (!Guid.TryParseExact(preview.previewId, "N", out parsedId))
                    throw new InvalidDataException("The desktop preview needs a unique client marker.");
                // Both folders are canonicalised before they are compared. Overlaps then rejects
                // equal folders and either folder nested inside the other.
                preview.root = CleanRoot((string)value["root"]);
                preview.ClientFolder = CleanRoot((string)value["clientFolder"]);
                if (Overlaps(preview.root, preview.ClientFolder))
                    throw new InvalidDataException("The preview payload and client must be separate folders.");
                preview.manifestHash = (string)value["manifestSha256"];
                preview.signatureHash = (string)value["signatureSha256"];
                preview.publicKey = (string)value["publicKey"];
                // Both pinned hashes must be well-formed SHA-256 text. The key must be non-empty,
                // at most 8192 characters, and different from the one embedded literal.
                if (!Hashing.IsWellFormedSha256(preview.manifestHash) ||
                    !Hashing.IsWellFormedSha256(preview.signatureHash) ||
                    string.IsNullOrEmpty(preview.publicKey) || preview.publicKey.Length > 8192 ||
                    preview.publicKey == "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>")
                    throw new InvalidDataException("Desktop previews need a pinned rehearsal signature and a separate test key.");
                // The marker is checked before any file under the preview root is read.
                preview.AssertMarker();
                JObject release = JObject.Parse(Encoding.UTF8.GetString(
                    ReadBounded(preview.root, "release.json", 24 * 1024)));
                // The rehearsal folder's own release.json must declare the rehearsal-only kind and
                // name the same key as the selector.
                if ((string)release["kind"] != "rehearsal-only" ||
                    (string)release["rehearsalPublicKey"] != preview.publicKey)
                    throw new InvalidDataException("Only a local rehearsal can supply desktop previews.");
                // Verifying once at load means Error is already set before any client uses the
                // preview. Multiple problems are joined into one message.
                ManifestFetchResult check = preview.ReadManifest(CancellationToken.None);
                if (!check.Ok) throw new InvalidDataException(string.Join("; ", check.Problems));
                if (check.Manifest.Graphics == null || check.Manifest.Launcher != null)
                    throw new InvalidDataException("A desktop preview needs graphics and cannot update the launcher executable.");

                // Lock the exact rehearsal asset URLs and hashes; Fetch then copies only those files.
                string prefix = "https://release-host.example/files/g" + check.Manifest.Generation + "/";
                // Only payloads of the manifest's own generation are accepted. With generation 7,
                // each URL must start with the fixed files prefix followed by "g7/".
                foreach (ValidatedFile file in check.Manifest.Files)
                    preview.AddPayload(prefix, file.Url, file.Sha256, file.Size);
                // Each graphics variant registers its file and, when it has a preview, its before
                // and after images.
                foreach (ValidatedGraphicsVariant graphics in check.Manifest.Graphics.Variants)
                {
                    preview.AddPayload(prefix, graphics.File.Url, graphics.File.Sha256, graphics.File.Size);
                    if (graphics.Preview != null)
                    {
                        preview.AddPayload(prefix, graphics.Preview.Before.Url,
                            graphics.Preview.Before.Sha256, graphics.Preview.Before.Size);
                        preview.AddPayload(prefix, graphics.Preview.After.Url,
                            graphics.Preview.After.Sha256, graphics.Preview.After.Size);
                    }
                }
            }
            catch (Exception caught)
            {
                // Only these expected failure types become Error; any other exception propagates
                // out of Load.
                if (!(caught is IOException || caught is UnauthorizedAccessException ||
                    caught is ArgumentException || caught is InvalidCastException ||
                    caught is FormatException || caught is OverflowException ||
                    caught is JsonException || caught is InvalidOperationException ||
                    caught is InvalidDataException)) throw;
                preview.Identity = preview.Identity ?? "unreadable";
                preview.Error = "The desktop preview is unavailable: " + caught.Message;
            }
            // The suffix lets callers compare identities and see readiness in one string.
            preview.Identity += preview.Error == null ? "/ready" : "/unavailable";
            return preview;
        }

        /// <summary>
        /// Throws unless all of the following hold: Load succeeded; the client is flagged as a
        /// desktop preview; the client's canonical folder equals ClientFolder, ignoring case; the
        /// marker still matches; and the manifest still hashes and verifies.
        /// </summary>
        internal void AssertBoundClient(HubClient client)
        {
            if (Error != null) throw new IOException(Error);
            if (client == null || !client.DesktopPreview ||
                !string.Equals(CleanRoot(client.Folder), ClientFolder, StringComparison.OrdinalIgnoreCase))
                throw new IOException("This rehearsal is restricted to its separate desktop preview client.");
            AssertMarker();
            ManifestFetchResult result = ReadManifest(CancellationToken.None);
            if (!result.Ok) throw new IOException(string.Join("; ", result.Problems));
        }

        /// <summary>
        /// Binds to the client first. It then builds a launch service whose manifest-source and
        /// file-fetcher factories both return this instance and whose verifying key is the
        /// preview's own key.
        /// </summary>
        internal HubLaunchService CreateService(HubClient client, string cacheDirectory)
        {
            AssertBoundClient(client);
            var service = new HubLaunchService(() => this,
                () => this, ReleaseChannel.Origins, publicKey, 1L, cacheDirectory,
                "vanilla") { DesktopPreviewRoot = ClientFolder };
            service.ConfigureDesktopPreview(this);
            return service;
        }

        /// <summary>
        /// Only the two fixed manifest and signature addresses are served. Any other pair returns a
        /// failed result instead of throwing.
        /// </summary>
        public ManifestFetchResult Fetch(string manifestUrl, string signatureUrl, CancellationToken cancel)
        {
            if (manifestUrl != "https://release-host.example/files/manifest.json" ||
                signatureUrl != "https://release-host.example/files/manifest.sig")
                return new ManifestFetchResult(null, null,
                    new[] { "The desktop preview manifest address was refused." }, null, null);
            try
            {
                return ReadManifest(cancel);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception caught)
            {
                // Read, access and argument failures become a failed result; cancellation and all
                // other exception types propagate.
                if (!(caught is IOException || caught is UnauthorizedAccessException ||
                    caught is ArgumentException))
                    throw;
                return new ManifestFetchResult(null, null,
                    new[] { "The desktop preview could not be read: " + caught.Message }, null, null);
            }
        }

        /// <summary>
        /// Re-reads the manifest (at most 1 MiB) and the signature (at most 4096 bytes) on every
        /// call. Their SHA-256 hex is compared with the pinned values in constant time before the
        /// signature is decoded and verified against the preview key.
        /// </summary>
        private ManifestFetchResult ReadManifest(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            AssertMarker();
            byte[] manifest = ReadBounded(root, "manifest.json", 1024 * 1024);
            byte[] signature = ReadBounded(root, "manifest.sig", 4096);
            if (!Hashing.ConstantTimeEquals(Hashing.Sha256Bytes(manifest), manifestHash) ||
                !Hashing.ConstantTimeEquals(Hashing.Sha256Bytes(signature), signatureHash))
                throw new IOException("The frozen desktop preview metadata changed. Prepare a new preview.");
            string decodeProblem;
            // The signature file is decoded as ASCII text. A decode failure becomes a failed
            // result carrying the decoder's message, or a default message when it gives none.
            byte[] decoded = ManifestVerifier.DecodeSignature(Encoding.ASCII.GetString(signature), out decodeProblem);
            if (decoded == null)
                return new ManifestFetchResult(null, null, new[] { decodeProblem ?? "Desktop preview signature failed." }, null, null);
            return ManifestClient.VerifyBytes(manifest, decoded, ReleaseChannel.Origins, publicKey);
        }

        /// <summary>
        /// Rejects a URL that is outside the generation prefix, contains a percent, question-mark
        /// or hash character, or is already registered. The remainder after the fixed host prefix,
        /// such as "g7/Data/patch.MPQ", is resolved under the preview root.
        /// </summary>
        private void AddPayload(string prefix, string url, string hash, long size)
        {
            if (!url.StartsWith(prefix, StringComparison.Ordinal) || url.IndexOfAny(new[] { '%', '?', '#' }) >= 0 ||
                files.ContainsKey(url)) throw new InvalidDataException("A rehearsal payload is outside its frozen local tree.");
            string relative = url.Substring("https://release-host.example/files/".Length);
            files.Add(url, new Payload { Path = Resolve(root, relative), Hash = hash, Size = size });
        }

        /// <summary>
        /// The URL must be registered and the caller's expected size must equal the manifest size;
        /// otherwise nothing is opened.
        /// </summary>
        public void Fetch(string url, string destinationPath, long expectedSize,
            IProgress<long> bytesWritten, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested(); AssertMarker();
            Payload payload;
            if (!files.TryGetValue(url, out payload) || payload.Size != expectedSize)
                throw new IOException("Only this rehearsal's exact signed payloads can be copied.");
            // Resolve is called here only for its checks. The payload path is re-resolved under
            // the root, and the destination name under its canonical folder, so this throws if
            // either path now leaves its folder or passes through a link.
            Resolve(root, payload.Path.Substring(root.Length + 1));
            Resolve(CleanRoot(Path.GetDirectoryName(Path.GetFullPath(destinationPath))),
                Path.GetFileName(destinationPath));
            // Keep a read handle through the copy.
            using (var source = new FileStream(payload.Path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // Length and hash are checked on the same handle that is then copied, and
                // FileShare.Read blocks other writers while that handle is open. The bytes checked
                // are therefore the bytes copied.
                if (source.Length != payload.Size || !Hashing.ConstantTimeEquals(
                    Hashing.ToHex(sha.ComputeHash(source)), payload.Hash))
                    throw new IOException("A desktop preview payload changed after it was prepared.");
                // Hashing read the stream to its end, so it is rewound before copying.
                source.Position = 0;
                // CreateNew throws if the destination already exists, rather than overwriting it.
                using (var target = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[64 * 1024];
                    int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        target.Write(buffer, 0, read);
                        // Reports the cumulative number of bytes written, not the size of the last
                        // chunk.
                        if (bytesWritten != null) bytesWritten.Report(target.Length);
                    }
                    // Flush(true) also pushes operating-system buffers to disk before the handle
                    // closes.
                    target.Flush(true);
                }
            }
        }

        /// <summary>
        /// Checks that the walk to the marker's fixed path under the canonical client folder is
        /// clean, then reads at most 64 bytes as ASCII and trims them. The result must equal
        /// previewId exactly.
        /// </summary>
        private void AssertMarker()
        {
            string clientRoot = CleanRoot(ClientFolder);
            string path = Path.Combine(clientRoot, MarkerPath.Replace('/', Path.DirectorySeparatorChar));
            string problem;
            if (!FileSystemGuard.WalkIsClean(clientRoot, path, out problem)) throw new IOException(problem);
            string marker = Encoding.ASCII.GetString(ReadBoundedFile(path, 64)).Trim();
            if (marker != previewId) throw new IOException("The separate desktop preview client's marker changed or is missing.");
        }

        /// <summary>
        /// True for equal paths or when one lies inside the other. Two paths that only share a name
        /// prefix, such as C:\Preview and C:\Preview2, do not overlap, because a separator is
        /// required after the shorter path.
        /// </summary>
        private static bool Overlaps(string first, string second)
            => string.Equals(first, second, StringComparison.OrdinalIgnoreCase) ||
                first.StartsWith(second + "\\", StringComparison.OrdinalIgnoreCase) ||
                second.StartsWith(first + "\\", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Accepts only rooted, non-UNC paths. It takes the full path without a trailing separator
        /// and returns the guard's canonical form, throwing with the guard's problem text when
        /// canonicalisation fails.
        /// </summary>
        private static string CleanRoot(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Path.IsPathRooted(directory) ||
                directory.StartsWith("\\\\", StringComparison.Ordinal))
                throw new IOException("Desktop previews require absolute local folders.");
            string problem;
            string clean = FileSystemGuard.CanonicalRoot(Path.GetFullPath(
                directory).TrimEnd(Path.DirectorySeparatorChar), out problem);
            if (clean == null) throw new IOException(problem);
            return clean;
        }
        /// <summary>
        /// Resolves a relative path, with forward slashes, inside the cleaned directory and
        /// requires the walk from the directory to the result to be clean; it throws otherwise.
        /// </summary>
        private static string Resolve(string directory, string relative)
        {
            string clean = CleanRoot(directory);
            string path;
            string problem;
            if (!SafePath.TryResolve(clean, relative.Replace('\\', '/'), out path, out problem) ||
                !FileSystemGuard.WalkIsClean(clean, path, out problem)) throw new IOException(problem ?? "A desktop preview file is linked or outside its folder.");
            return path;
        }
        private static byte[] ReadBounded(string directory, string relative, int maximum)
        {
            return ReadBoundedFile(Resolve(directory, relative), maximum);
        }
        /// <summary>
        /// Refuses empty files as well as oversized ones. The loop keeps reading because a single
        /// Read may return fewer bytes than asked, and a file that shrinks mid-read throws
        /// EndOfStreamException.
        /// </summary>
        private static byte[] ReadBoundedFile(string path, int maximum)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (stream.Length == 0 || stream.Length > maximum)
                    throw new IOException("A desktop preview file exceeds its size limit.");
                byte[] data = new byte[(int)stream.Length];
                int offset = 0;
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read == 0) throw new EndOfStreamException();
                    offset += read;
                }
                return data;
            }
        }
    }
}
