using System;
using System.Collections.Generic;
using System.Net;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// Where the launcher looks for releases, and which host's code it is prepared to run.
    /// </summary>
    public static class ReleaseChannel
    {
        /// <summary>
        /// The published file channel.
        /// </summary>
        public const string ManifestUrl = "https://release-host.example/files/manifest.json";
        public const string SignatureUrl = "https://release-host.example/files/manifest.sig";
        /// <summary>
        /// The TBC channel, signed by the same key as the root one.
        /// </summary>
        public const string TbcManifestUrl = "https://release-host.example/files/tbc/manifest.json";
        public const string TbcSignatureUrl = "https://release-host.example/files/tbc/manifest.sig";

        public const long TbcMinimumGeneration = 1;
        public const string ChangelogUrl = "https://release-host.example/files/changelog.json";
        public const string AddonsUrl = "https://release-host.example/files/addons.json";

        public const long MinimumGeneration = 12;
        public const int BackupsKept = 3;

        internal const string PublicKeyXml = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// The published channel an expansion's client follows.
        /// Vanilla is served from the root.
        /// </summary>
        public static string ManifestFor(string expansion)
        {
            // Every expansion other than Tbc is sent to the root channel.
            return GameExpansion.Require(expansion) == GameExpansion.Tbc ? TbcManifestUrl : ManifestUrl;
        }

        public static string SignatureFor(string expansion)
        {
            // Kept in step with ManifestFor so a manifest and its signature always come from the
            // same channel.
            return GameExpansion.Require(expansion) == GameExpansion.Tbc ? TbcSignatureUrl : SignatureUrl;
        }

        /// <summary>
        /// One host serves as both the payload and the changelog origin, which keeps both lists
        /// non-empty as IsUsable requires.
        /// </summary>
        static readonly ReleaseOrigin.Set Trusted = new ReleaseOrigin.Set(
            new List<ReleaseOrigin> { ReleaseOrigin.Https("release-host.example") },
            new List<ReleaseOrigin> { ReleaseOrigin.Https("release-host.example") });

        /// <summary>
        /// The origins this build will take bytes from.
        /// </summary>
        public static ReleaseOrigin.Set Origins { get { return Trusted; } }

        /// <summary>
        /// True when this build has pages to read and a public key to believe them with.
        /// </summary>
        public static bool IsConfigured
        {
            get { return IsUsable(ManifestUrl, SignatureUrl, ChangelogUrl, PublicKeyXml, Trusted); }
        }

        /// <summary>
        /// True only when the pages this build points at are inside the origin set it was built
        /// with.
        /// </summary>
        public static bool IsUsable(string manifestUrl, string signatureUrl, string changelogUrl,
            string publicKeyXml, ReleaseOrigin.Set origins)
        {
            // Without a public key no signature can be checked, so a missing key alone makes the
            // build unusable.
            if (string.IsNullOrEmpty(publicKeyXml)) return false;
            // Both origin lists must be non-empty. A null set, or either list being empty, makes
            // the build unusable.
            if (origins == null || origins.Payload.Count == 0 || origins.Changelog.Count == 0) return false;
            if (!origins.AllowsPayload(manifestUrl) || !origins.AllowsPayload(signatureUrl)) return false;
            // An empty changelog URL is accepted. Only a changelog URL that is actually given must
            // fall inside the changelog origins.
            return string.IsNullOrEmpty(changelogUrl) || origins.AllowsChangelog(changelogUrl);
        }

        /// <summary>
        /// The source for a check: the pinned client when this build has a channel to point at,
        /// otherwise a source that declines.
        /// </summary>
        public static IManifestSource CreateManifestSource()
        {
            // An unconfigured build gets a source that returns an explanatory message instead of
            // contacting any host.
            return IsConfigured
                ? (IManifestSource)new ManifestClient(Origins, PublicKeyXml, null)
                : new Unconfigured();
        }

        public static IFileFetcher CreateFetcher()
        {
            return new HttpFileFetcher(Origins, null, "GarveNia");
        }

        sealed class Unconfigured : IManifestSource
        {
            /// <summary>
            /// Returns its reason as a message with every other field null, and never touches the
            /// network.
            /// </summary>
            public ManifestFetchResult Fetch(string manifestUrl, string signatureUrl, System.Threading.CancellationToken cancel)
            {
                return new ManifestFetchResult(null,
                    null,
                    new List<string> { "this build has no update channel yet, so there is nowhere to check" },
                    null,
                    null);
            }
        }
    }

    public static class UpdateCheck
    {
        public static LauncherStatus.View Run(string installRoot, IProgress<UpdateProgress> progress,
            System.Threading.CancellationToken cancel, bool startedByBootstrapper)
        {
            // Cancellation is rethrown so the caller sees it. Any other exception becomes a
            // faulted status carrying its message.
            try
            {
                // This check always uses the root channel and "vanilla", whatever expansion the
                // client follows.
                var coordinator = new UpdateCoordinator(
                    ReleaseChannel.CreateManifestSource(), ReleaseChannel.CreateFetcher(),
                    ReleaseChannel.Origins, ReleaseChannel.PublicKeyXml,
                    ReleaseChannel.MinimumGeneration, ReleaseChannel.BackupsKept, null,
                    "vanilla");
                return LauncherStatus.Describe(
                    coordinator.Run(installRoot, ReleaseChannel.ManifestUrl, ReleaseChannel.SignatureUrl,
                        progress, cancel, startedByBootstrapper), ReleaseChannel.IsConfigured);
            }
            catch (System.OperationCanceledException) { throw; }
            catch (Exception ex) { return LauncherStatus.Faulted(ex.Message); }
        }
    }
}
