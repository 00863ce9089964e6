/*
 * Tests the client download against a local Website process that serves a zip built here and signs
 * its package document with an RSA key made per test. Most tests sign in with a device code
 * through SignIn. They fetch the package and verify it with the key's public half. Then they
 * download it in chunks and compare the byte ranges the Website logged with the expected resume
 * points. One test instead drives the launcher window as a child process, sending commands to it
 * and reading the JSON lines on its output. The shared root and the key are released in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GarveNia.Tests
{
    /// <summary>
    /// The client download from the website stand-in, which offers a zip client made here and
    /// signs its package document with a key made here; that key's public half is passed where
    /// HubAccounts takes the package key.
    /// </summary>
    public class ClientDownloadTests : IDisposable
    {
        private readonly string root = Launcher.NewHome();
        /// <summary>
        /// The private half goes into key.xml for the Website to sign with. The public half, from
        /// ToXmlString(false), is what GetClientPackageAsync checks against.
        /// </summary>
        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);

        public void Dispose()
        {
            key.Dispose();
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task WindowRefusesTheStandInsSignatureAndReportsAStoppedWebsite()
        {
            // The window is not given this key, so its check of the package signature must fail.
            Website website = Offer(Zip(0));
            website.PointAt(root);
            Process window = Launcher.Start(root);
            try
            {
                var messages = new BlockingCollection<JObject>();
                // Only output lines starting with "{" are parsed, and the null that ends the
                // stream is skipped. Each message is queued for Next to match by predicate.
                window.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("{")) messages.Add(JObject.Parse(e.Data)); };
                // Reading standard error as well keeps that redirected pipe from filling while the
                // window runs.
                window.ErrorDataReceived += (s, e) => { };
                window.BeginOutputReadLine();
                window.BeginErrorReadLine();
                SignInTests.Post(window, "1", "ready");
                SignInTests.Post(window, "2", "connect");
                // The sign-in waits for a device code, approves it on the Website, and then waits
                // until signedIn is true before asking for the package.
                JObject state = SignInTests.Next(messages, m => m["state"]?["device"]?.Type == JTokenType.Object);
                website.Send("approve " + (string)state["state"]["device"]["userCode"]);
                SignInTests.Next(messages, m => (bool?)m["state"]?["signedIn"] == true);
                // The same form is sent for requests 3 and 4, so the only difference between them
                // is whether the Website is running.
                var form = new JObject { ["expansion"] = "vanilla", ["form"] = Guid.NewGuid().ToString("D"), ["intent"] = "open" };
                SignInTests.Post(window, "3", "clientPackage", form);
                Assert.Equal("The client package signature could not be verified.",
                    (string)SignInTests.Next(messages, m => (string)m["id"] == "3")["error"]);

                Uri address = website.Address;
                website.Dispose();
                website = null;
                // The reply carries the transport's own message for a website that does not answer.
                var refused = await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync(address));
                SignInTests.Post(window, "4", "clientPackage", form);
                Assert.Equal(refused.Message, (string)SignInTests.Next(messages, m => (string)m["id"] == "4")["error"]);
            }
            finally
            {
                // Signed in, the window closes to the tray and keeps running, so the test ends it.
                window.Kill();
                window.Dispose();
                website?.Dispose();
            }
        }

        [Fact]
        public async Task DownloadedClientIsInstalledAndFoundInTheLibrary()
        {
            using (var website = Offer(Zip(0)))
            using (HubAccounts accounts = await SignIn(website))
            {
                HubClientPackage package = await accounts.GetClientPackageAsync(CancellationToken.None, key.ToXmlString(false));
                string archive = await accounts.DownloadClientAsync(package, Path.Combine(root, "cache"), p => { }, CancellationToken.None);
                string data = Path.Combine(root, "data");
                var library = new HubLibrary(data);
                Directory.CreateDirectory(Path.Combine(root, "Games"));
                // The archive callback returns the file that was already downloaded, and
                // preparation is a completed task. The register callback verifies before it adds
                // the folder to the library.
                string folder = await HubClientInstaller.InstallAsync(package, reserve => Task.FromResult(archive),
                    Path.Combine(root, "Games", "Downloaded"), library.Clients,
                    // The window prepares through the signed release channel, which no stand-in can sign.
                    (stage, cancel) => Task.FromResult(0),
                    accounts.RequireClientDownloadAccessAsync, p => { }, CancellationToken.None,
                    Path.Combine(data, "ClientInstalls"), website.Address.AbsoluteUri, null,
                    (destination, verify) =>
                    {
                        verify();
                        library.AddValidated(destination, "Downloaded", null, package.Expansion);
                    }, "Downloaded");
                // A new HubLibrary reads the saved settings again, and Single proves exactly one
                // client was stored.
                HubClient client = new HubLibrary(data).Clients.Single();
                Assert.Equal(folder, client.Folder);
                Assert.Equal("vanilla", client.Expansion);
                Assert.True(File.Exists(Path.Combine(folder, "Data", "patch-2.MPQ")));
                Assert.StartsWith("set realmlist", File.ReadAllText(Path.Combine(folder, "realmlist.wtf")));
            }
        }

        [Fact]
        public async Task CutConnectionResumesAtTheSavedChunk()
        {
            // The filler makes the archive larger than one chunk. With chunk size C, the archive
            // is C bytes plus zip headers and the other client files, so the download needs two
            // ranges.
            using (var website = Offer(Zip(HubAccounts.ClientChunkBytes)))
            using (HubAccounts accounts = await SignIn(website))
            {
                HubClientPackage package = await accounts.GetClientPackageAsync(CancellationToken.None, key.ToXmlString(false));
                // The cut at C + 1000 bytes falls inside the second chunk. The logged ranges show
                // the first range once and the second range twice, so the retry starts again at C
                // and not where the cut happened.
                website.Send("cut " + (HubAccounts.ClientChunkBytes + 1000));
                // Waiting for the Website to acknowledge ensures the cut is in place before the
                // download starts.
                website.WaitFor(line => (string)line["event"] == "cut");
                string archive = await accounts.DownloadClientAsync(package, Path.Combine(root, "cache"), p => { }, CancellationToken.None);
                Assert.Equal(package.Size, new FileInfo(archive).Length);
                string second = "bytes=" + HubAccounts.ClientChunkBytes + "-" + (package.Size - 1);
                Assert.Equal(new[] { "bytes=0-" + (HubAccounts.ClientChunkBytes - 1), second, second }, Ranges(website));
            }
        }

        [Fact]
        public async Task CancelKeepsTheSavedChunksForTheNextDownload()
        {
            using (var website = Offer(Zip(HubAccounts.ClientChunkBytes)))
            using (HubAccounts accounts = await SignIn(website))
            {
                HubClientPackage package = await accounts.GetClientPackageAsync(CancellationToken.None, key.ToXmlString(false));
                string cache = Path.Combine(root, "cache");
                using (var cancel = new CancellationTokenSource())
                {
                    // Cancelled as the second chunk arrives, as cancelDownload cancels the window's download.
                    await Assert.ThrowsAnyAsync<OperationCanceledException>(() => accounts.DownloadClientAsync(package, cache,
                        p => { if (p.ObservedBytes > HubAccounts.ClientChunkBytes) cancel.Cancel(); }, cancel.Token));
                }
                // Exactly C bytes are kept, and the next download's last request starts at C.
                Assert.Equal(HubAccounts.ClientChunkBytes, accounts.SavedClientDownloadBytes(package, cache));
                await accounts.DownloadClientAsync(package, cache, p => { }, CancellationToken.None);
                Assert.Equal("bytes=" + HubAccounts.ClientChunkBytes + "-" + (package.Size - 1), Ranges(website).Last());
            }
        }

        [Fact]
        public async Task ArchiveOfAnotherHashOrSizeIsRefused()
        {
            string zip = Zip(0);
            using (var website = Offer(zip))
            using (HubAccounts accounts = await SignIn(website))
            {
                HubClientPackage package = await accounts.GetClientPackageAsync(CancellationToken.None, key.ToXmlString(false));
                string cache = Path.Combine(root, "cache");
                byte[] bytes = File.ReadAllBytes(zip);
                // Flipping a middle byte keeps the size but changes the hash. The download fails
                // verification and the saved chunks are discarded, so zero bytes remain.
                bytes[bytes.Length / 2] ^= 0xFF;
                File.WriteAllBytes(zip, bytes);
                var error = await Assert.ThrowsAsync<InvalidDataException>(() => accounts.DownloadClientAsync(package, cache, p => { }, CancellationToken.None));
                Assert.Equal("The downloaded client did not pass verification. Retry to download a fresh copy.", error.Message);
                Assert.Equal(0, accounts.SavedClientDownloadBytes(package, cache));
                // One extra byte changes the size the server reports, and the download rejects the
                // server's range as invalid.
                File.WriteAllBytes(zip, bytes.Concat(new byte[1]).ToArray());
                error = await Assert.ThrowsAsync<InvalidDataException>(() => accounts.DownloadClientAsync(package, cache, p => { }, CancellationToken.None));
                Assert.Equal("The client download server returned an invalid range. Retry the download.", error.Message);
            }
        }

        [Fact]
        public async Task DownloadNeedsRoomForTheArchiveAndTheInstall()
        {
            using (var website = Offer(Zip(0)))
            using (HubAccounts accounts = await SignIn(website))
            {
                HubClientPackage package = await accounts.GetClientPackageAsync(CancellationToken.None, key.ToXmlString(false));
                var error = await Assert.ThrowsAsync<IOException>(() => accounts.DownloadClientAsync(
                    package, Path.Combine(root, "cache"), p => { }, CancellationToken.None, 1L << 50));
                Assert.StartsWith("There is not enough free space on /. Free another ", error.Message);
                Assert.DoesNotContain(website.Received, line => line["range"] != null);
            }
        }

        /// <summary>A vanilla client zip, with a stored filler archive of the given size.</summary>
        private string Zip(int filler)
        {
            string folder = FakeClient.Create(Path.Combine(root, "source"), "vanilla");
            if (filler > 0)
            {
                var bytes = new byte[filler];
                // The fixed seed gives the same bytes on every run, and NoCompression keeps the
                // archive at least as large as the filler.
                new Random(7).NextBytes(bytes);
                File.WriteAllBytes(Path.Combine(folder, "Data", "speech.MPQ"), bytes);
            }
            string zip = Path.Combine(root, "client.zip");
            // With includeBaseDirectory false, the client's files sit at the top of the zip.
            ZipFile.CreateFromDirectory(folder, zip, CompressionLevel.NoCompression, false);
            return zip;
        }

        private Website Offer(string zip)
        {
            string keyFile = Path.Combine(root, "key.xml");
            File.WriteAllText(keyFile, key.ToXmlString(true));
            // The paths are quoted so that paths containing spaces stay single arguments.
            return new Website(Website.OneAccount, "--client", "vanilla=\"" + zip + "\"", "--sign", "\"" + keyFile + "\"");
        }

        /// <summary>A device sign-in approved on the stand-in; retries wait for nothing.</summary>
        private async Task<HubAccounts> SignIn(Website website)
        {
            // The HttpClient follows no redirects and uses no cookies or proxy, the clock is the
            // real UTC time, and the wait function returns at once, so retries take no time.
            var accounts = new HubAccounts(Path.Combine(root, "data"),
                new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }),
                () => DateTimeOffset.UtcNow, (wait, cancel) => Task.FromResult(0),
                HubWebsiteEnvironment.Development(website.Address));
            HubDeviceAuthorization device = await accounts.StartAsync(CancellationToken.None);
            website.Send("approve " + device.UserCode);
            // Waiting for the approved event before polling lets PollAsync return Authorized on
            // its first call.
            website.WaitFor(line => (string)line["event"] == "approved");
            Assert.Equal(HubAuthorizationStatus.Authorized, await accounts.PollAsync(CancellationToken.None));
            return accounts;
        }

        private static string[] Ranges(Website website)
        {
            // Lists the range of every logged request that had one, in the order the Website
            // received them.
            return website.Received.Where(line => line["range"] != null).Select(line => (string)line["range"]).ToArray();
        }
    }
}
