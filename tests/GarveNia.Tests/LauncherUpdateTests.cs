/*
 * Tests the launcher's self-update both end to end and in its separate parts. A fresh RSA key
 * signs a channel document built here. A prepared update then writes a handoff file and a session
 * copy of the bootstrap helper. The helper starts the new launcher and either commits it once an
 * acknowledgement file appears or rolls it back when none arrives in time. Other tests call the
 * install decision and version comparison directly, check which keys and package hosts a channel
 * verifies against, and check the messages a fetch gives for a refused or unreachable address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Norrimex;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    // Its new launcher is the game stand-in, whose window title the game window tests look for.
    [Collection("Game window")]
    public class LauncherUpdateTests
    {
        [Fact]
        public void PreparedUpdateIsCommittedOnceTheNewLauncherAcknowledges()
        {
            // Each test gets its own root, which holds the launcher folder and its state
            // directory, with the package zip placed beside it.
            string root = Launcher.NewHome();
            // A fresh 2048-bit key per test; only its public half, as XML, is handed to the code
            // being tested.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string key = rsa.ToXmlString(false);
                string handoffPath = Prepare(root, rsa);
                HubRuntimeHandoff handoff = HubRuntimeUpdate.ReadHandoff(root);
                // Reading the proof with the test key gives the release whose app directory holds
                // the new GarveNia.exe.
                HubPackageRelease release = HubRuntime.ReadProof(handoff.Release, key, ReleaseChannel.Origins);
                string target = Path.Combine(HubRuntime.AppDirectory(root, release), "GarveNia.exe");
                string token = handoff.Token, own = Helper(root, handoff);
                // The helper runs on a background task because it blocks until the new launcher
                // acknowledges or it gives up.
                Task<int> helper = Task.Run(() => HubRuntimeBootstrap.Run(handoffPath, token, own, key, ReleaseChannel.Origins));
                while (!helper.IsCompleted && ((handoff = HubRuntimeUpdate.ReadHandoff(root)).Phase != "Starting" || handoff.ChildStartTicks == 0)) Thread.Sleep(100);
                // The failure message carries the helper's exit code followed by its update log.
                if (helper.IsCompleted) Assert.Fail(helper.Result + File.ReadAllText(Path.Combine(HubRuntime.StateDirectory(root), "update.log")));
                // Arguments in /proc/<pid>/cmdline are separated by NUL bytes, so this shows the
                // child received the acknowledgement flag with the handoff path as the very next
                // argument.
                Assert.Contains(HubRuntime.AckArgument + "\0" + handoffPath, File.ReadAllText("/proc/" + handoff.ChildPid + "/cmdline"));
                // What the new launcher writes once its window is ready (HubRuntimeBootstrap.Acknowledge,
                // which it reaches only with the release key).
                HubRuntime.WriteJson(root, HubRuntimeBootstrap.AckPath(root, handoff), new HubRuntimeAck
                {
                    Schema = 1, Token = handoff.Token, Pid = handoff.ChildPid, StartTicks = handoff.ChildStartTicks,
                    Executable = target, Version = release.Version.ToString(4)
                });
                // Result blocks until the helper returns; 0 is the committed outcome.
                Assert.Equal(0, helper.Result);
                Assert.Equal("Accepted", HubRuntimeUpdate.ReadHandoff(root).Phase);
                // The active marker exists after the commit; the rollback test asserts that it is
                // absent.
                Assert.True(File.Exists(Path.Combine(HubRuntime.StateDirectory(root), HubRuntime.ActiveName)));
                // The accepted launcher keeps running after the helper returns, so it is ended
                // here.
                Process.GetProcessById(handoff.ChildPid).Kill();
            }
        }

        [Fact]
        public void PreparedUpdateIsRolledBackWhenTheNewLauncherNeverAcknowledges()
        {
            string root = Launcher.NewHome();
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string handoffPath = Prepare(root, rsa);
                HubRuntimeHandoff handoff = HubRuntimeUpdate.ReadHandoff(root);
                // With no acknowledgement ever written, the helper waits its 3000 ms health
                // timeout and returns 1; restartPrevious is off here.
                Assert.Equal(1, HubRuntimeBootstrap.Run(handoffPath, handoff.Token, Helper(root, handoff), rsa.ToXmlString(false),
                    ReleaseChannel.Origins, healthTimeoutMs: 3000, restartPrevious: false));
                handoff = HubRuntimeUpdate.ReadHandoff(root);
                Assert.Equal("RolledBack", handoff.Phase);
                // The child started for the update is no longer running once the rollback is done.
                Assert.False(HubRuntimeBootstrap.IsRunning(handoff.ChildPid, handoff.ChildStartTicks, null));
                Assert.False(File.Exists(Path.Combine(HubRuntime.StateDirectory(root), HubRuntime.ActiveName)));
            }
        }

        [Fact]
        public void AutomaticInstallWaitsForAnIdleLauncherAndAVisibleWindow()
        {
            HubUpdateView offer = View("1.10.0.0");
            // Starting from this Install case, each line below flips one flag: flipping the fifth
            // boolean alone gives WaitForWindow, and flipping any other gives No.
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
            // An equal version is not newer, and neither is an older one.
            Assert.False(HubAutoUpdate.Newer(View("1.9.0.0")));
            Assert.False(HubAutoUpdate.Newer(View("1.8.0.0")));
            // A version that does not parse as numbers never counts.
            Assert.False(HubAutoUpdate.Newer(View("next")));
            HubUpdateView failed = View("1.10.0.0");
            // A newer offer that failed before is skipped.
            failed.FailedBefore = true;
            Assert.False(HubAutoUpdate.Newer(failed));
            HubUpdateView current = View("1.10.0.0");
            // Only the available state counts, whatever the version.
            current.State = "current";
            Assert.False(HubAutoUpdate.Newer(current));
            // A null offer gives false instead of throwing.
            Assert.False(HubAutoUpdate.Newer(null));
        }

        [Fact]
        public void ChannelIsRefusedUnlessSignedByTheKeyGivenAndServedFromTheOrigins()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string key = rsa.ToXmlString(false);
                // The package URL's host is among the release origins, so with the matching key
                // this channel verifies; the reason is shown if it does not.
                byte[] raw = Channel("1.13.0.0", "https://release-host.example/files/launcher/h2.zip");
                byte[] signature = rsa.SignData(raw, "SHA256");
                HubPackageRelease release;
                string reason;
                Assert.True(HubPackageRelease.TryVerify(raw, signature, key, ReleaseChannel.Origins, out release, out reason), reason);

                // The release key believes nothing the test key signed.
                Assert.False(HubPackageRelease.TryVerify(raw, signature, ReleaseChannel.PublicKeyXml, ReleaseChannel.Origins, out release, out reason));
                // A wrong key and altered bytes produce the same message.
                Assert.Equal("signature does not match the manifest", reason);
                byte[] changed = (byte[])raw.Clone();
                // Flipping the lowest bit of one byte near the end is enough to break the
                // signature.
                changed[changed.Length - 2] ^= 1;
                Assert.False(HubPackageRelease.TryVerify(changed, signature, key, ReleaseChannel.Origins, out release, out reason));
                Assert.Equal("signature does not match the manifest", reason);

                // This channel is correctly signed, but its package URL is on a host outside the
                // origins, and it is refused with the general unsupported-release reason.
                byte[] elsewhere = Channel("1.13.0.0", "https://mirror.example/files/launcher/h2.zip");
                Assert.False(HubPackageRelease.TryVerify(elsewhere, rsa.SignData(elsewhere, "SHA256"), key, ReleaseChannel.Origins, out release, out reason));
                Assert.Equal("The signed launcher release is not a supported complete Windows launcher.", reason);
                // A refused channel yields no release.
                Assert.Null(release);
            }
        }

        [Fact]
        public void ChannelAddressOutsideTheOriginsIsRefusedAndTheReleaseHostIsUnreachable()
        {
            // The channel address's host is not among the origins, so the fetch is refused with
            // that message.
            var refused = new HubPackageClient(ReleaseChannel.Origins, ReleaseChannel.PublicKeyXml, "https://updates.example/files/launcher/channel.json", "https://updates.example/files/launcher/channel.sig");
            Assert.Equal("The launcher update address was refused.", refused.Fetch(CancellationToken.None).Problem);
            // The host is an allowed origin but cannot be reached here, so the fetch ends with no
            // release and the unavailable message.
            var unreachable = new HubPackageClient(ReleaseChannel.Origins, ReleaseChannel.PublicKeyXml, "https://release-host.example/files/launcher/channel.json", "https://release-host.example/files/launcher/channel.sig");
            HubPackageFetch fetched = unreachable.Fetch(CancellationToken.None);
            Assert.Null(fetched.Release);
            Assert.Equal("Launcher updates are unavailable right now. Your current launcher still works.", fetched.Problem);
        }

        private static HubUpdateView View(string offered)
        {
            // Only the offered version varies; the running version, the available state and
            // CanUpdate stay fixed, so each check changes one thing.
            return new HubUpdateView { Version = "1.9.0.0", AvailableVersion = offered, State = "available", CanUpdate = true };
        }

        // A launcher folder whose entry is the game stand-in (1.12.1.5875), and an update to a complete package that
        // the test signs, prepared with the helper GarveNia.exe carries. The old launcher (this
        // process) is then marked as closed, which the helper waits for.
        private static string Prepare(string root, RSACryptoServiceProvider rsa)
        {
            // A format pattern filled with vanilla or tbc to pick one of the two executables
            // shipped in the test's game folder.
            string game = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game", "{0}", "WoW.exe");
            // The old entry is placed at root/GarveNia.exe, the path handed to HubRuntimeUpdate
            // below.
            File.Copy(string.Format(game, "vanilla"), Path.Combine(root, "GarveNia.exe"));
            // The package's entry is the newer game stand-in: it stays open as a launcher window does,
            // and its file version 2.4.3.8606 is the release's.
            string zip = root + ".zip";
            var files = new List<HubPackageFile>();
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                foreach (string path in HubPackageRelease.RequiredFiles)
                {
                    // Every file except the entry holds its own path as UTF-8 text, so each has a
                    // real size and hash that the channel lists.
                    byte[] content = path == "GarveNia.exe" ? File.ReadAllBytes(string.Format(game, "tbc")) : Encoding.UTF8.GetBytes(path);
                    // Entries sit under a GarveNia/ folder inside the zip.
                    using (Stream entry = archive.CreateEntry("GarveNia/" + path).Open()) entry.Write(content, 0, content.Length);
                    files.Add(new HubPackageFile { Path = path, Size = content.Length, Sha256 = Hashing.Sha256Bytes(content) });
                }
            }
            string key = rsa.ToXmlString(false);
            // Given the files and the zip, the channel carries the real size and SHA-256 of the
            // package and of each file rather than the defaults.
            byte[] raw = Channel("2.4.3.8606", "https://release-host.example/files/launcher/h2.zip", files, zip);
            var update = new HubRuntimeUpdate(Path.Combine(root, "GarveNia.exe"), key, ReleaseChannel.Origins,
                new SignedChannel(raw, rsa.SignData(raw, "SHA256"), key), new LocalFetcher(zip));
            update.Check(CancellationToken.None);
            // Check has verified the channel and reports the release as version 2.4.3.
            Assert.Equal("Launcher 2.4.3 is ready to install.", update.View.Summary);
            // Prepare takes the helper's bytes, read through SingleFile, and returns the path of
            // the handoff file.
            string handoffPath = update.Prepare(SingleFile.Read("NorrimexBootstrap.exe"), CancellationToken.None);
            HubRuntimeHandoff handoff = HubRuntimeUpdate.ReadHandoff(root);
            // The helper was written byte for byte into the session folder for this handoff's
            // token.
            Assert.Equal(SingleFile.Read("NorrimexBootstrap.exe"), File.ReadAllBytes(Helper(root, handoff)));
            handoff.ParentStartTicks = 1;
            // The changed parent start time is saved to the same handoff path the helper is given.
            HubRuntime.WriteJson(root, handoffPath, handoff);
            return handoffPath;
        }

        // The helper's own copy in the session folder, which it must run from.
        private static string Helper(string root, HubRuntimeHandoff handoff)
        {
            // One folder per handoff token under the state directory's sessions folder.
            return Path.Combine(HubRuntime.StateDirectory(root), "sessions", handoff.Token, "NorrimexBootstrap.exe");
        }

        // A channel document with every file a complete launcher needs.
        private static byte[] Channel(string version, string url, List<HubPackageFile> files = null, string zip = null)
        {
            // Without files, each required path gets size 10 and a 64-character hash of c; without
            // a zip, the package size is 4096 with a 64-character hash of b. Callers sign exactly
            // the returned bytes.
            var document = new HubPackageDocument
            {
                Schema = 1, Kind = HubPackageRelease.Kind, Architecture = "win-x64", Generation = 2, Version = version,
                MinimumEntryVersion = HubPackageRelease.BaseEntryVersion, Notes = "Faster start.", Url = url,
                Size = zip == null ? 4096 : new FileInfo(zip).Length, Sha256 = zip == null ? new string('b', 64) : Hashing.Sha256File(zip),
                Files = files ?? HubPackageRelease.RequiredFiles.Select(path => new HubPackageFile { Path = path, Size = 10, Sha256 = new string('c', 64) }).ToList()
            };
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(document));
        }

        // Serves the package from the test's folder in place of the release host.
        private sealed class LocalFetcher : IFileFetcher
        {
            private readonly string zip;

            internal LocalFetcher(string zip)
            {
                this.zip = zip;
            }

            /// <summary>
            /// Copies the test's zip to the destination, whatever URL is asked for.
            /// </summary>
            public void Fetch(string url, string destinationPath, long expectedSize, IProgress<long> bytesWritten, CancellationToken cancel)
            {
                File.Copy(zip, destinationPath);
            }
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

            /// <summary>
            /// Verifies against the channel origins with the key given; a refusal becomes a fetch
            /// with no release and the reason prefixed.
            /// </summary>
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
