/*
 * Tests add-on and renderer handling against the library directly, with no window and no network.
 * Each test instance makes one RSA key pair, and the helpers sign a catalogue or a renderer
 * release with it. Source and Fetcher supply the catalogue and the package bytes, so verification
 * runs on real signatures over bytes built here. Service wires a signed catalogue into a
 * HubAddonService and refreshes it before use, while Renderers plants a previously accepted
 * release on disk for RendererCatalogue to load. The refusal cases swap in a second key to show
 * what a key mismatch does.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Norrimex.Updater;
using Xunit;

namespace GarveNia.Tests
{
    /// <summary>
    /// A client's content through the library: the signed add-on catalogue and the signed renderer
    /// release, each signed with a key the test makes, and the packages they pin, made here too.
    /// </summary>
    public class ContentTests : IDisposable
    {
        /// <summary>
        /// The address the catalogue pins. Fetcher serves the test's bytes whatever address is
        /// asked for, so nothing is fetched from it.
        /// </summary>
        internal const string AddonUrl = "https://codeload.github.com/maker/quiet-bags/zip/0123456789abcdef0123456789abcdef01234567";
        private readonly string home = Launcher.NewHome();
        /// <summary>
        /// Made fresh for each test instance. Its public half, as XML, is the key the code under
        /// test trusts, and its private half signs the test's documents.
        /// </summary>
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);

        public void Dispose()
        {
            rsa.Dispose();
            Directory.Delete(home, true);
        }

        [Fact]
        public void SignedCatalogueAddonInstallsFromItsZipAndIsRemoved()
        {
            string client = FakeClient.Create(home, "vanilla");
            // The vanilla install accepts this interface line, and the refusal test below uses
            // 20400 instead.
            byte[] zip = AddonZip("QuietBags", "## Interface: 11200");
            HubAddonService service = Service(Catalogue(zip, "QuietBags"), zip);

            HubAddonView offered = service.List(client).Single();
            Assert.Equal("Install", offered.Action);
            Assert.True(offered.CanAct);

            // The fetched zip matches the hash and size the catalogue pins, so the install goes
            // through.
            AddonResult installed = service.Install(client, "QuietBags", null, CancellationToken.None);
            Assert.Equal(AddonOutcome.Installed, installed.Outcome);
            string folder = AddonLibrary.FolderFor(client, "QuietBags");
            // The toc lands directly in the add-on folder with the archive's top folder dropped,
            // and with RuntimeFilesOnly set the docs file is left out.
            Assert.True(File.Exists(Path.Combine(folder, "QuietBags.toc")));
            Assert.False(File.Exists(Path.Combine(folder, "docs", "notes.md")));
            HubAddonView listed = service.List(client).Single();
            Assert.Equal("Remove", listed.Action);
            Assert.True(listed.CanRemove);

            Assert.Equal(AddonOutcome.Removed, service.Remove(client, "QuietBags").Outcome);
            // Removal deletes the whole folder the launcher made.
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void AddonRefusalsKeepThePlayersFiles()
        {
            string client = FakeClient.Create(home, "vanilla");
            byte[] zip = AddonZip("QuietBags", "## Interface: 20400");
            byte[] catalogue = Catalogue(zip, "QuietBags");

            // A catalogue signed by another key is refused, and nothing is offered.
            using (var other = new RSACryptoServiceProvider(2048))
            {
                // Both the trusted key and the Source use the other key while the signature was
                // made with rsa, so Source.Fetch refuses it and Problem carries that refusal
                // reason.
                var store = new SignedAddonCatalogueStore(Path.Combine(home, "other"), other.ToXmlString(false), new Version(1, 1, 56, 0),
                    new Source(catalogue, rsa.SignData(catalogue, "SHA256"), other.ToXmlString(false)));
                store.Refresh(CancellationToken.None, true);
                Assert.Empty(store.Entries());
                Assert.StartsWith("Addon catalogue refused", store.Problem);
            }

            HubAddonService service = Service(catalogue, zip);
            AddonResult tbc = service.Install(client, "QuietBags", null, CancellationToken.None);
            Assert.Equal(AddonOutcome.Failed, tbc.Outcome);
            // An interface line of 20400 does not declare Vanilla compatibility, so the install
            // fails with this detail.
            Assert.Equal("this package does not declare Vanilla compatibility", tbc.Detail);

            // A folder the player made is neither replaced nor removed.
            string own = AddonLibrary.FolderFor(client, "QuietBags");
            Directory.CreateDirectory(own);
            File.WriteAllText(Path.Combine(own, "QuietBags.toc"), "## Title: mine");
            // The toc here is the player's own, so install stops and List reports the folder as
            // installed by the player.
            Assert.Equal("You already have an addon in that folder.", service.Install(client, "QuietBags", null, CancellationToken.None).Summary);
            Assert.StartsWith("installed by you", service.List(client).Single().Detail);
            // Removing a folder the player made throws, and the player's file is still there
            // afterwards.
            Assert.Throws<InvalidOperationException>(() => service.Remove(client, "QuietBags"));
            Assert.True(File.Exists(Path.Combine(own, "QuietBags.toc")));
        }

        [Fact]
        public void SignedRendererReleaseInstallsItsDllAndRemovesOnlyThat()
        {
            string client = FakeClient.Create(home, "vanilla");
            byte[] dll = Dll();
            byte[] archive = DxvkArchive("2.7.2", dll);
            // Current is the release Renderers stored, accepted because its signature checks out
            // against the same key, and its generation is 1.
            RendererRelease release = Renderers(archive, dll, rsa.ToXmlString(false)).Current;
            Assert.Equal(1L, release.Generation);
            string key = rsa.ToXmlString(false);

            // Installs from the archive Fetcher serves, and the status message explains any
            // failure.
            RendererStatus status = DxvkRenderer.Install(client, release, Path.Combine(home, "cache"), new Fetcher(archive), null, CancellationToken.None, key);
            Assert.True(status.Installed, status.Message);
            Assert.Equal(dll, File.ReadAllBytes(Path.Combine(client, "d3d9.dll")));
            // Inspect recognises the dll it wrote, so removal is offered.
            Assert.True(DxvkRenderer.Inspect(client, release, key).CanRemove);

            status = DxvkRenderer.Remove(client, release, key);
            Assert.False(status.Installed);
            Assert.False(File.Exists(Path.Combine(client, "d3d9.dll")));

            // A d3d9.dll it did not install is kept and blocks the install.
            File.WriteAllBytes(Path.Combine(client, "d3d9.dll"), new byte[600]);
            // A d3d9.dll with other contents is not the launcher's, so install refuses to
            // overwrite it and Remove refuses to delete it.
            IOException refused = Assert.Throws<IOException>(() =>
                DxvkRenderer.Install(client, release, Path.Combine(home, "cache"), new Fetcher(archive), null, CancellationToken.None, key));
            Assert.StartsWith("Another d3d9.dll is present", refused.Message);
            Assert.Throws<IOException>(() => DxvkRenderer.Remove(client, release, key));
            Assert.Equal(600, new FileInfo(Path.Combine(client, "d3d9.dll")).Length);

            // A stored release whose signature the key does not accept gives no release at all.
            using (var other = new RSACryptoServiceProvider(2048))
            {
                Assert.Null(Renderers(archive, dll, other.ToXmlString(false)).Current);
            }
        }

        private HubAddonService Service(byte[] catalogue, byte[] zip)
        {
            string key = rsa.ToXmlString(false);
            var store = new SignedAddonCatalogueStore(Path.Combine(home, "catalogue"), key, new Version(1, 1, 56, 0),
                new Source(catalogue, rsa.SignData(catalogue, "SHA256"), key));
            var service = new HubAddonService(Path.Combine(home, "addons"), new Fetcher(zip), store);
            service.RefreshCatalogue(CancellationToken.None, true);
            return service;
        }

        private static byte[] Catalogue(byte[] zip, string folder)
        {
            // One entry, pinning the zip by its SHA-256 and byte length.
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new SignedAddonDocument
            {
                Schema = 1, Kind = SignedAddonCatalogueRelease.Kind, Expansion = "vanilla", Generation = 1, MinimumLauncherVersion = "1.1.56.0",
                Addons = new System.Collections.Generic.List<SignedAddonEntry>
                {
                    new SignedAddonEntry { Folder = folder, Name = "Quiet Bags", Author = "Tester", Version = "1.0", Url = AddonUrl,
                        Sha256 = Hashing.Sha256Bytes(zip), Size = zip.Length, ArchiveSubdirectory = "", RuntimeFilesOnly = true }
                }
            }));
        }

        // A repository archive as the code host serves it: one top folder, with files the game
        // does not load beside the add-on's own.
        internal static byte[] AddonZip(string folder, string interfaceLine)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true so the memory stream survives the archive's disposal, when the
                // central directory is written; ToArray comes after that.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    foreach (var file in new[] { Tuple.Create(folder + ".toc", interfaceLine + "\n## Title: Quiet Bags\n## Version: 1.0\nmain.lua\n"),
                        Tuple.Create("main.lua", "-- bags\n"), Tuple.Create("docs/notes.md", "notes\n") })
                    {
                        // Disposing the writer closes the entry stream, which must happen before
                        // the next entry is created in Create mode.
                        using (var writer = new StreamWriter(zip.CreateEntry("quiet-bags-0123456/" + file.Item1).Open()))
                        {
                            writer.Write(file.Item2);
                        }
                    }
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Writes accepted.json into a fresh directory, so each call starts from this record alone.
        /// It then opens a RendererCatalogue on that directory with key as the trusted public key
        /// and launcher version 1.1.57.0.
        /// </summary>
        private RendererCatalogue Renderers(byte[] archive, byte[] dll, string key)
        {
            // The release a previous run accepted, as RendererCatalogue stores it.
            byte[] raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new RendererDocument
            {
                Schema = 1, Kind = RendererRelease.Kind, Expansion = "vanilla", Generation = 1, MinimumLauncherVersion = RendererRelease.MinimumVersion,
                Version = "2.7.2", ArchiveSha256 = Hashing.Sha256Bytes(archive), ArchiveSize = archive.Length,
                DllSha256 = Hashing.Sha256Bytes(dll), DllSize = dll.Length
            }));
            // A new guid on each call keeps two catalogues made in one test apart.
            string directory = Path.Combine(home, "renderers-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // The record is always signed with rsa, and only the key handed to the catalogue
            // changes, which is how the mismatch case gets no release.
            File.WriteAllText(Path.Combine(directory, "accepted.json"), JsonConvert.SerializeObject(new RendererTrustRecord
            {
                Schema = 1, Generation = 1, Sha256 = Hashing.Sha256Bytes(raw),
                Manifest = Convert.ToBase64String(raw), Signature = Convert.ToBase64String(rsa.SignData(raw, "SHA256"))
            }));
            return new RendererCatalogue(directory, key, new Version(1, 1, 57, 0));
        }

        // The smallest 32-bit DLL header the renderer accepts, followed by bytes that do not
        // compress, so the archive keeps the size a release must have.
        private static byte[] Dll()
        {
            // A fixed seed makes the bytes, and so the pinned hashes, the same on every run.
            byte[] dll = new byte[4096];
            new Random(11).NextBytes(dll);
            // Clears the first 128 bytes so that only the fields set below are non-zero in the
            // header.
            Array.Clear(dll, 0, 128);
            dll[0] = (byte)'M'; dll[1] = (byte)'Z';
            // Offset 60 holds where the PE signature begins, here 64, and the fields after it are
            // written at fixed distances from that point.
            BitConverter.GetBytes(64).CopyTo(dll, 60);
            dll[64] = (byte)'P'; dll[65] = (byte)'E';
            BitConverter.GetBytes((ushort)0x14c).CopyTo(dll, 68);
            BitConverter.GetBytes((ushort)0x2102).CopyTo(dll, 86);
            BitConverter.GetBytes((ushort)0x10b).CopyTo(dll, 88);
            return dll;
        }

        // A gzip'd ustar archive holding dxvk-VERSION/x32/d3d9.dll, as the DXVK releases are laid out.
        private static byte[] DxvkArchive(string version, byte[] dll)
        {
            byte[] header = new byte[512];
            // The header fields sit at their standard ustar offsets: name at 0, mode at 100, size
            // at 124, type flag at 156, and magic and version at 257.
            Encoding.ASCII.GetBytes("dxvk-" + version + "/x32/d3d9.dll").CopyTo(header, 0);
            Encoding.ASCII.GetBytes("0000644\0").CopyTo(header, 100);
            // The size is 11 octal digits and a NUL; 4096 bytes gives 00000010000.
            Encoding.ASCII.GetBytes(Convert.ToString(dll.Length, 8).PadLeft(11, '0') + "\0").CopyTo(header, 124);
            header[156] = (byte)'0';
            Encoding.ASCII.GetBytes("ustar\000").CopyTo(header, 257);
            // The checksum counts its own 8-byte field as spaces, hence 8 * 32 added to the other
            // header bytes. It is written at 148 as six octal digits, a NUL and a space.
            int sum = header.Sum(b => (int)b) + 8 * 32;
            Encoding.ASCII.GetBytes(Convert.ToString(sum, 8).PadLeft(6, '0') + "\0 ").CopyTo(header, 148);
            using (var memory = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray so its final block and trailer are in
                // memory, and MemoryStream.ToArray still works after the stream is closed.
                using (var gzip = new GZipStream(memory, CompressionMode.Compress))
                {
                    gzip.Write(header, 0, 512);
                    gzip.Write(dll, 0, dll.Length);
                    // Pads the dll to a 512-byte boundary and adds two zero blocks that end the
                    // archive. For 4096 bytes the pad is 0, so 1024 zero bytes follow.
                    gzip.Write(new byte[(512 - dll.Length % 512) % 512 + 1024], 0, (512 - dll.Length % 512) % 512 + 1024);
                }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Supplies the catalogue to SignedAddonCatalogueStore. Each Fetch verifies the same raw
        /// bytes and signature against key, and reports Available with the release or Refused with
        /// the reason after a fixed prefix.
        /// </summary>
        private sealed class Source : IAddonCatalogueSource
        {
            private readonly byte[] raw, signature;
            private readonly string key;

            public Source(byte[] raw, byte[] signature, string key)
            {
                this.raw = raw;
                this.signature = signature;
                this.key = key;
            }

            public AddonCatalogueFetch Fetch(CancellationToken cancel)
            {
                SignedAddonCatalogueRelease release;
                string reason;
                return SignedAddonCatalogueRelease.TryVerify(raw, signature, key, out release, out reason)
                    ? new AddonCatalogueFetch(AddonCatalogueFetchState.Available, release)
                    : new AddonCatalogueFetch(AddonCatalogueFetchState.Refused, null, "Addon catalogue refused: " + reason);
            }
        }

        // Serves the package the test made for whatever pinned address is asked for.
        internal sealed class Fetcher : IFileFetcher
        {
            private readonly byte[] bytes;

            public Fetcher(byte[] bytes)
            {
                this.bytes = bytes;
            }

            /// <summary>
            /// Ignores url and expectedSize, writes the whole package at once and reports its full
            /// length as progress.
            /// </summary>
            public void Fetch(string url, string destinationPath, long expectedSize, IProgress<long> bytesWritten, CancellationToken cancel)
            {
                File.WriteAllBytes(destinationPath, bytes);
                bytesWritten?.Report(bytes.Length);
            }
        }
    }
}
