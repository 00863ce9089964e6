using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Norrimex;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    public class LauncherUpdateTests
    {
        [Fact]
        public void SignedReleaseIsOfferedAndDueAtOnceButTheRestartHelperIsMissing()
        {
            // The stable entry is the game stand-in under the launcher's name: its file version
            // 1.12.1.5875 is at least the channel's minimum entry version.
            string root = Launcher.NewHome();
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game", "vanilla", "WoW.exe"), Path.Combine(root, "GarveNia.exe"));
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string key = rsa.ToXmlString(false);
                byte[] raw = Channel("1.13.0.0", "https://release-host.example/files/launcher/h2.zip");
                var update = new HubRuntimeUpdate(Path.Combine(root, "GarveNia.exe"), key, ReleaseChannel.Origins,
                    new SignedChannel(raw, rsa.SignData(raw, "SHA256"), key), ReleaseChannel.CreateFetcher());

                update.Check(CancellationToken.None);
                Assert.Equal("available", update.View.State);
                Assert.Equal("Launcher 1.13.0 is ready to install.", update.View.Summary);
                Assert.Equal("1.13.0.0", update.View.AvailableVersion);
                Assert.Equal(HubAutoUpdate.Decision.Install, HubAutoUpdate.Decide(update.View, true, false, true, false, false, false));
                // This build embeds no restart helper, so preparing says so and leaves no handoff.
                IOException missing = Assert.Throws<IOException>(() => update.Prepare(SingleFile.Read("NorrimexBootstrap.exe"), CancellationToken.None));
                Assert.Equal("The launcher restart helper is missing.", missing.Message);
                Assert.Null(HubRuntimeUpdate.ReadHandoff(root));
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void AutomaticInstallWaitsForAnIdleLauncherAndAVisibleWindow()
        {
            HubUpdateView offer = View("1.10.0.0");
            Assert.Equal(HubAutoUpdate.Decision.Install, HubAutoUpdate.Decide(offer, true, false, true, false, false, false));
            Assert.Equal(HubAutoUpdate.Decision.WaitForWindow, HubAutoUpdate.Decide(offer, true, false, true, false, true, false));
            Assert.Equal(HubAutoUpdate.Decision.No, HubAutoUpdate.Decide(offer, true, false, true, true, false, false));
            Assert.Equal(HubAutoUpdate.Decision.No, HubAutoUpdate.Decide(offer, true, false, false, false, false, false));
            Assert.Equal(HubAutoUpdate.Decision.No, HubAutoUpdate.Decide(offer, false, false, true, false, false, false));
            Assert.Equal(HubAutoUpdate.Decision.No, HubAutoUpdate.Decide(offer, true, true, true, false, false, false));
            Assert.Equal(HubAutoUpdate.Decision.No, HubAutoUpdate.Decide(offer, true, false, true, false, false, true));
        }

        [Fact]
        public void OnlyANewerAvailableOfferThatNeverFailedCounts()
        {
            // Versions compare as numbers: 1.10 is newer than the running 1.9.
            Assert.True(HubAutoUpdate.Newer(View("1.10.0.0")));
            Assert.False(HubAutoUpdate.Newer(View("1.9.0.0")));
            Assert.False(HubAutoUpdate.Newer(View("1.8.0.0")));
            Assert.False(HubAutoUpdate.Newer(View("next")));
            HubUpdateView failed = View("1.10.0.0");
            failed.FailedBefore = true;
            Assert.False(HubAutoUpdate.Newer(failed));
            HubUpdateView current = View("1.10.0.0");
            current.State = "current";
            Assert.False(HubAutoUpdate.Newer(current));
            Assert.False(HubAutoUpdate.Newer(null));
        }

        [Fact]
        public void ChannelIsRefusedUnlessSignedByTheKeyGivenAndServedFromTheOrigins()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string key = rsa.ToXmlString(false);
                byte[] raw = Channel("1.13.0.0", "https://release-host.example/files/launcher/h2.zip");
                byte[] signature = rsa.SignData(raw, "SHA256");
                HubPackageRelease release;
                string reason;
                Assert.True(HubPackageRelease.TryVerify(raw, signature, key, ReleaseChannel.Origins, out release, out reason), reason);

                // The release key believes nothing the test key signed.
                Assert.False(HubPackageRelease.TryVerify(raw, signature, ReleaseChannel.PublicKeyXml, ReleaseChannel.Origins, out release, out reason));
                Assert.Equal("signature does not match the manifest", reason);
                byte[] changed = (byte[])raw.Clone();
                changed[changed.Length - 2] ^= 1;
                Assert.False(HubPackageRelease.TryVerify(changed, signature, key, ReleaseChannel.Origins, out release, out reason));
                Assert.Equal("signature does not match the manifest", reason);

                byte[] elsewhere = Channel("1.13.0.0", "https://mirror.example/files/launcher/h2.zip");
                Assert.False(HubPackageRelease.TryVerify(elsewhere, rsa.SignData(elsewhere, "SHA256"), key, ReleaseChannel.Origins, out release, out reason));
                Assert.Equal("The signed launcher release is not a supported complete Windows launcher.", reason);
                Assert.Null(release);
            }
        }

        [Fact]
        public void ChannelAddressOutsideTheOriginsIsRefusedAndTheReleaseHostIsUnreachable()
        {
            var refused = new HubPackageClient(ReleaseChannel.Origins, ReleaseChannel.PublicKeyXml, "https://updates.example/files/launcher/channel.json", "https://updates.example/files/launcher/channel.sig");
            Assert.Equal("The launcher update address was refused.", refused.Fetch(CancellationToken.None).Problem);
            var unreachable = new HubPackageClient(ReleaseChannel.Origins, ReleaseChannel.PublicKeyXml, "https://release-host.example/files/launcher/channel.json", "https://release-host.example/files/launcher/channel.sig");
            HubPackageFetch fetched = unreachable.Fetch(CancellationToken.None);
            Assert.Null(fetched.Release);
            Assert.Equal("Launcher updates are unavailable right now. Your current launcher still works.", fetched.Problem);
        }

        private static HubUpdateView View(string offered)
        {
            return new HubUpdateView { Version = "1.9.0.0", AvailableVersion = offered, State = "available", CanUpdate = true };
        }

        // A channel document with every file a complete launcher needs.
        private static byte[] Channel(string version, string url)
        {
            var document = new HubPackageDocument
            {
                Schema = 1, Kind = HubPackageRelease.Kind, Architecture = "win-x64", Generation = 2, Version = version,
                MinimumEntryVersion = HubPackageRelease.BaseEntryVersion, Notes = "Faster start.", Url = url, Size = 4096,
                Sha256 = new string('b', 64),
                Files = HubPackageRelease.RequiredFiles.Select(path => new HubPackageFile { Path = path, Size = 10, Sha256 = new string('c', 64) }).ToList()
            };
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(document));
        }

        // What HubPackageClient does once it has the channel's bytes: verify them with the key given.
        private sealed class SignedChannel : IHubPackageSource
        {
            private readonly byte[] raw;
            private readonly byte[] signature;
            private readonly string key;

            internal SignedChannel(byte[] raw, byte[] signature, string key)
            {
                this.raw = raw;
                this.signature = signature;
                this.key = key;
            }

            public HubPackageFetch Fetch(CancellationToken cancel)
            {
                HubPackageRelease release;
                string reason;
                return HubPackageRelease.TryVerify(raw, signature, key, ReleaseChannel.Origins, out release, out reason)
                    ? new HubPackageFetch(release, null)
                    : new HubPackageFetch(null, "Launcher release refused: " + reason);
            }
        }
    }
}
