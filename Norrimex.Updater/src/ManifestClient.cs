/*
 * Fetches the signed release manifest and its signature over HTTP and turns them into a validated
 * manifest or a list of problems. Fetch checks both addresses against the release origins,
 * downloads each under a size cap and decodes the signature text. VerifyBytes then applies the
 * size limits, the RSA signature check, strict JSON parsing and Manifest.Validate, in that order.
 * Every outcome is wrapped in a ManifestFetchResult, whose Ok is true only when a validated
 * manifest is present.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Norrimex.Updater {

    /// <summary>
    /// Manifest files may use only "repair" or "once"; the "remove" policy comes only from managed
    /// removals, so a file declaring it is refused.
    /// </summary>
    public static class FilePolicy {
        public const string Repair = "repair";
        public const string Once = "once";

        public static bool IsKnown(string policy) {
            return policy == Repair || policy == Once;
        }
    }

    /// <summary>
    /// Sha256 is filled once the signature passes, even if parsing or validation then fails;
    /// RawBytes and RawSignature are kept only on success.
    /// </summary>
    public sealed class ManifestFetchResult {
        public ManifestFetchResult(ValidatedManifest manifest, string sha256, IList<string> problems,
            byte[] rawBytes = null, byte[] rawSignature = null) {
            this.Manifest = manifest;
            Sha256 = sha256;
            // A null problem list becomes an empty one so callers can always enumerate it.
            Problems = problems ?? new List<string>();
            RawBytes = rawBytes;
            RawSignature = rawSignature;
        }

        public ValidatedManifest Manifest { get; private set; }
        public string Sha256 { get; private set; }
        public byte[] RawBytes { get; private set; }
        public byte[] RawSignature { get; private set; }
        public IList<string> Problems { get; private set; }
        public bool Ok { get { return this.Manifest != null; } }
    }

    /// Fetches and verifies the release manifest. Metadata is size-bounded
    /// and parsed strictly with a depth limit.
    public sealed class ManifestClient : IManifestSource {
        public const int MaxManifestBytes = 1024 * 1024;
        public const int MaxSignatureBytes = 4096;
        public const int MaxJsonDepth = 8;
        private readonly ReleaseOrigin.Set _origins;
        private readonly string _publicKeyXml;
        private readonly IWebProxy _proxy;

        public ManifestClient(ReleaseOrigin.Set origins, string publicKeyXml, IWebProxy proxy) {
            if (origins == null) throw new ArgumentNullException("origins");
            _origins = origins;
            _publicKeyXml = publicKeyXml;
            _proxy = proxy;
        }

        public ManifestFetchResult Fetch(string manifestUrl, string signatureUrl,
                System.Threading.CancellationToken cancel) {
            var problems = new List<string>();
            string reason;
            // Both addresses are checked before any request, so a refused one means neither file
            // is downloaded.
            if (!HttpFileFetcher.IsAllowedHop(manifestUrl, _origins, out reason))
                { problems.Add("the update list address was refused: " + reason); return new ManifestFetchResult(null, null, problems); }
            if (!HttpFileFetcher.IsAllowedHop(signatureUrl, _origins, out reason))
                { problems.Add("the signature address was refused: " + reason); return new ManifestFetchResult(null, null, problems); }
            byte[] raw, signature;
            try {
                raw = Get(manifestUrl, MaxManifestBytes, cancel);
                // The signature is downloaded as text, read as ASCII and decoded; a null result
                // carries its reason.
                signature = ManifestVerifier.DecodeSignature(Encoding.ASCII.GetString(
                    Get(signatureUrl, MaxSignatureBytes, cancel)), out reason);
                if (signature == null) { problems.Add(reason); return new ManifestFetchResult(null, null, problems); }
            } catch (OperationCanceledException) { throw; }
            catch (Exception ex) {
                problems.Add("could not reach the update server: " + ex.Message);
                return new ManifestFetchResult(null, null, problems);
            }
            return VerifyBytes(raw, signature, _origins, _publicKeyXml);
        }

        /// Verifies an already-downloaded manifest/signature pair. RSA is
        /// checked before JSON parsing.
        public static ManifestFetchResult VerifyBytes(byte[] raw, byte[] signature,
                ReleaseOrigin.Set origins, string publicKeyXml) {
            var problems = new List<string>();
            // Missing, empty or oversized inputs are refused before any signature work is done.
            if (raw == null || raw.Length == 0 || raw.Length > MaxManifestBytes || signature == null
                    || signature.Length == 0 || signature.Length > MaxSignatureBytes || origins == null)
                return new ManifestFetchResult(null, null, new[] {
                    "The signed metadata is missing or exceeds its size limit." });
            string reason;
            // The signature covers the exact raw bytes, so it is checked before any parsing
            // touches them.
            if (!ManifestVerifier.Verify(raw, signature, publicKeyXml, out reason)) {
                // A failed RSA signature is what catches a tampered mirror.
                problems.Add("the update list is not correctly signed: " + reason);
                return new ManifestFetchResult(null, null, problems);
            }
            // Hash of the exact signed bytes, reported even when parsing or validation fails
            // afterwards.
            var sha256 = Hashing.Sha256Bytes(raw);
            Manifest manifest;
            if (!TryParseStrictly(raw, out manifest, out reason)) {
                problems.Add("the update list could not be read: " + reason);
                return new ManifestFetchResult(null, sha256, problems);
            }
            ValidatedManifest validated;
            var manifestProblems = manifest.Validate(origins, out validated);
            if (manifestProblems.Count > 0)
                return new ManifestFetchResult(null, sha256, manifestProblems);
            return new ManifestFetchResult(validated, sha256, problems, raw, signature);
        }

        internal static bool TryParseStrictly(byte[] raw, out Manifest manifest, out string reason) {
            // Parsing stops at a nesting depth of 8, which bounds the work spent on deeply nested
            // input.
            return StrictJson.TryParse(raw, MaxJsonDepth, out manifest, out reason);
        }

        private byte[] Get(string url, int limit, System.Threading.CancellationToken cancel) {
            return HttpGet.Bytes(url, limit, _proxy, cancel, false);
        }
    }
}
