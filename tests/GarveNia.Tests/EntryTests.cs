using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    /// <summary>
    /// The single-file host Norrimex.Entry.exe: it refuses the bundle it is built with, whose channel
    /// only the release key could sign. What follows verification (extraction, the cache) is reached
    /// through the library calls the host makes, with a channel signed by a key the test makes.
    /// </summary>
    public class EntryTests : IDisposable
    {
        private static readonly string Host = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "..", "..", "..", "..", "..", "GarveNia", "Entry", "bin", "Debug", "net48", "Norrimex.Entry.exe"));

        private readonly string home = Launcher.NewHome();

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void HostRefusesTheBundleItIsBuiltWith()
        {
            string smoke = Path.Combine(home, "smoke");
            var start = new ProcessStartInfo("mono", "\"" + Host + "\" --hub-smoke \"" + smoke + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(60000));
                Assert.Equal(1, process.ExitCode);
            }
            Assert.Contains("The bundled launcher could not be verified. manifest has no signature",
                File.ReadAllText(Path.Combine(smoke, "error.txt")));
            Assert.False(Directory.Exists(Path.Combine(smoke, "portable-runtime")));
        }

        [Fact]
        public void TestSignedBundleUnpacksOnceThenStartsFromTheCache()
        {
            byte[] zip = Bundle(out HubPackageRelease release);
            string cache = Path.Combine(home, "portable-runtime");
            int opened = 0;
            Func<Stream> open = () => { opened++; return new MemoryStream(zip); };

            string exe = HubPortable.Install(cache, release, open);
            Assert.Equal(1, opened);
            Assert.Equal(HubPortable.RuntimeDirectory(cache, release), Path.GetDirectoryName(exe));
            Assert.Equal(Hashing.Sha256File(WoW), Hashing.Sha256File(exe));

            Assert.Equal(exe, HubPortable.Install(cache, release, open));
            Assert.Equal(1, opened);
        }

        [Fact]
        public void ChangedZipAndChannelSignedByAnotherKeyAreRefused()
        {
            byte[] zip = Bundle(out HubPackageRelease release);
            zip[zip.Length / 2] ^= 1;
            string cache = Path.Combine(home, "portable-runtime");
            IOException refused = Assert.Throws<IOException>(() => HubPortable.Install(cache, release, () => new MemoryStream(zip)));
            Assert.Contains("did not match its signed checksum", refused.Message);
            Assert.False(Directory.Exists(HubPortable.RuntimeDirectory(cache, release)));

            // The host's own key does not accept a channel the test signed.
            Assert.False(HubPackageRelease.TryVerify(release.Raw, release.Signature, ReleaseChannel.PublicKeyXml,
                ReleaseChannel.Origins, out HubPackageRelease accepted, out string reason));
            Assert.Equal("signature does not match the manifest", reason);
        }

        // Any managed exe with a version resource serves as GarveNia.exe: Install checks its hash and
        // that its file version is the signed one, and GarveNia's own build carries 1.0.0.0, below the
        // lowest version a release may declare.
        private static string WoW
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game", "vanilla", "WoW.exe"); }
        }

        /// <summary>
        /// Zips the files every release must hold under GarveNia/, as the host's build does, and
        /// signs a channel describing them with a key made here, verified as the host verifies.
        /// </summary>
        private static byte[] Bundle(out HubPackageRelease release)
        {
            var files = new List<HubPackageFile>();
            byte[] zip;
            using (var buffer = new MemoryStream())
            {
                using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (string path in HubPackageRelease.RequiredFiles)
                    {
                        byte[] content = path == "GarveNia.exe" ? File.ReadAllBytes(WoW) : Encoding.UTF8.GetBytes(path);
                        using (Stream entry = archive.CreateEntry("GarveNia/" + path).Open())
                        {
                            entry.Write(content, 0, content.Length);
                        }
                        files.Add(new HubPackageFile { Path = path, Size = content.Length, Sha256 = Hashing.Sha256Bytes(content) });
                    }
                }
                zip = buffer.ToArray();
            }
            string version = FileVersionInfo.GetVersionInfo(WoW).FileVersion;
            byte[] channel = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new HubPackageDocument
            {
                Schema = 1, Kind = HubPackageRelease.Kind, Architecture = "win-x64", Generation = 1,
                Version = version, MinimumEntryVersion = version,
                Url = "https://release-host.example/files/launcher/launcher.zip",
                Size = zip.Length, Sha256 = Hashing.Sha256Bytes(zip), Files = files
            }));
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string reason;
                Assert.True(HubPackageRelease.TryVerify(channel, rsa.SignData(channel, "SHA256"), rsa.ToXmlString(false),
                    ReleaseChannel.Origins, out release, out reason), reason);
            }
            return zip;
        }
    }
}
