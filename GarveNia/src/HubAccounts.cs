/*
 * Connects the launcher to a website account and uses that connection to download the game client
 * and send reports. A bearer token comes from a device-code flow (StartAsync, then PollAsync until
 * authorized) or a browser flow with a one-use state and code verifier (StartBrowserAsync, then
 * CompleteBrowserAsync). The token is saved encrypted for the current user and restored by the
 * constructor. Once connected, the token reads the account directory, opens website sessions,
 * authorizes publisher operations, exchanges reports, fetches the signed client manifest and
 * downloads the client archive in verified byte ranges into a per-origin cache. One SemaphoreSlim
 * serializes the calls that read or change token and attempt state. Downloads hold it only while
 * each range request is sent, and recheck after each step that the sign-in has not changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Authentication;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    /// <summary>
    /// Dispose disposes the HttpClient, whether the constructor created it or received it, so an
    /// instance owns its client.
    /// </summary>
    public sealed class HubAccounts : IDisposable
    {
        public static readonly Uri WebsiteUri = new Uri("https://hub-site.example/");
        public static readonly Uri Endpoint = new Uri("https://hub-site.example/api/launcher/");
        public static readonly Uri WebsiteSessionUri = new Uri("https://hub-site.example/account/launcher-session/");
        // DPAPI scope is versioned independently from a token whose permissions
        // are deliberately read-only.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("GarveNia.accounts:read.v1");
        /// <summary>
        /// Anchored with \A and \z, so a trailing newline does not match as it would with $. The
        /// pattern is 24 lowercase hex digits, a dot, then 64 lowercase hex digits. Tokens are
        /// checked against it before they are saved and again when they are loaded.
        /// </summary>
        private static readonly Regex TokenPattern = new Regex(
            @"\A[a-f0-9]{24}\.[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// WebException statuses that IsRetryableClientTransfer treats as transient. If a
        /// WebException anywhere in an error's inner chain has a status not listed here, the range
        /// retry stops.
        /// </summary>
        private static readonly WebExceptionStatus[] RetryableConnections = new[] {
            WebExceptionStatus.Timeout, WebExceptionStatus.ConnectionClosed,
            WebExceptionStatus.ConnectFailure, WebExceptionStatus.NameResolutionFailure,
            WebExceptionStatus.ProxyNameResolutionFailure, WebExceptionStatus.KeepAliveFailure,
            WebExceptionStatus.PipelineFailure, WebExceptionStatus.SendFailure,
            WebExceptionStatus.ReceiveFailure
        };

        /// <summary>
        /// NormalizeScope maps the stored and received scope strings onto these two constants. Only
        /// WebsiteScope enables CanManageWebsite and the browser sign-in.
        /// </summary>
        public const string ReadScope = "accounts:read";
        public const string WebsiteScope = "accounts:read website:session";
        /// <summary>
        /// Size of one range request: 16 × 1024 × 1024 = 16,777,216 bytes. A 40,000,000-byte
        /// package takes three requests: 0–16,777,215, 16,777,216–33,554,431 and
        /// 33,554,432–39,999,999.
        /// </summary>
        internal const int ClientChunkBytes = 16 * 1024 * 1024;
        /// <summary>
        /// One message for all download timeouts: the access check, the per-read deadline and the
        /// HttpClient timeout while headers are awaited.
        /// </summary>
        internal const string ClientDownloadTimeout = "The client download connection timed out.";
        /// <summary>
        /// Retries allowed per chunk. The counter resets after each chunk succeeds, so three
        /// failures in a row on the same range end the download. The backoff delays are 1 s and
        /// then 2 s.
        /// </summary>
        private const int MaxRangeRetries = 2;
        private readonly HttpClient client;
        private readonly HubWebsiteEnvironment environment;
        /// <summary>
        /// An async mutex around token, scope, device and browser attempt state and the network
        /// calls that use them. SemaphoreSlim is not reentrant: code already holding it must not
        /// call a method that waits on it. For that reason the wrappers that call gated methods,
        /// such as RequireClientDownloadAccessAsync and ReportOwnerAsync, do not take it
        /// themselves.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// In-process lock around opening and inspecting the cache .lock files. The lock file
        /// itself, opened with FileShare.None, keeps other handles out while a download or
        /// retirement holds it.
        /// </summary>
        private readonly object clientCacheInspection = new object();
        private readonly string tokenPath;
        /// <summary>
        /// The clock and the delay are injected so the internal constructors can replace them.
        /// Every expiry and poll time in this class is measured with now().
        /// </summary>
        private readonly Func<DateTimeOffset> now;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        /// <summary>
        /// Null while disconnected. It is replaced as a whole, never mutated in place, so downloads
        /// can compare a snapshot against the current value.
        /// </summary>
        private string token;
        private string tokenScope;
        private DateTimeOffset tokenExpires;
        /// <summary>
        /// Device-flow attempt state. It is set by StartAsync and cleared by ClearAttempt.
        /// deviceCode is null whenever no attempt is live.
        /// </summary>
        private string deviceCode;
        private DateTimeOffset deviceExpires;
        private DateTimeOffset nextPoll;
        /// <summary>
        /// Seconds between polls. StartAsync sets it from the server's interval (5–60), and it only
        /// grows during an attempt, up to 60.
        /// </summary>
        private int pollSeconds = 5;
        /// <summary>
        /// Browser-flow attempt state. The verifier stays in memory until CompleteBrowserAsync
        /// redeems the code or a new start replaces it.
        /// </summary>
        private string browserState;
        private string browserVerifier;
        private DateTimeOffset browserExpires;

        /// <summary>
        /// Checks that the saved sign-in can still read the account directory; the directory itself
        /// is discarded. A 401 erases the token on the way. The stalled-read option disposes the
        /// body stream after 20 s. Cancellation that did not come from the caller's token, meaning
        /// the HttpClient timeout or that stall, becomes a TimeoutException.
        /// </summary>
        internal async Task RequireClientDownloadAccessAsync(CancellationToken cancel)
        {
            try
            {
                await ReadAccountDirectoryAsync(cancel, true).ConfigureAwait(false);
            }
            catch (OperationCanceledException error)
            when (!cancel.IsCancellationRequested)
            {
                throw new TimeoutException(ClientDownloadTimeout, error);
            }
        }

        /// <summary>
        /// Fetches the current package manifest and signature for an expansion under the gate. It
        /// hands both, with the publicKey argument, to HubClientPackage.Read. A missing manifest
        /// becomes an empty byte array, and bad Base64 becomes InvalidDataException. Timeouts that
        /// are not caller cancellations become TimeoutException.
        /// </summary>
        internal async Task<HubClientPackage> GetClientPackageAsync(CancellationToken cancel,
                                                                    string publicKey = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                                                                    string expansion = "vanilla")
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // Fails with a 401 HubAccountsException before any network traffic when there is
                // no live token.
                RequireClientConnection();
                // A null hash asks for the current package information rather than a specific
                // package's bytes.
                using (var request = ClientRequest(null, GameExpansion.Require(expansion)))
                using (var response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    await ClientSuccess(response, cancel, expansion).ConfigureAwait(false);
                    // Stall protection is on here, so a body that stops arriving is aborted after
                    // 20 s instead of holding the gate.
                    JObject json = await ReadJson(response, cancel, 1024 * 1024, true).ConfigureAwait(false);
                    byte[] manifest;
                    try { manifest = Convert.FromBase64String((string)json["manifest"] ?? ""); }
                    catch (FormatException error)
                    { throw new InvalidDataException("The client package information is invalid.", error); }
                    return HubClientPackage.Read(manifest, (string)json["signature"], publicKey, expansion);
                }
            }
            catch (OperationCanceledException error) when (!cancel.IsCancellationRequested)
            {
                throw new TimeoutException("The client download connection timed out. Retry checking availability.", error);
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Cache subfolder for the current website origin: cacheRoot/clients/ followed by a digest
        /// of the origin's absolute URI. Two environments with different website URIs never share
        /// cached archives, even for the same package hash.
        /// </summary>
        private string ClientCacheFolder(string cacheRoot)
        {
            // Resolve the website origin before scoping the package identity: a
            // verified archive for one signed package of another website origin
            // must never be reused.
            byte[] identity = Encoding.UTF8.GetBytes(environment.WebsiteUri.AbsoluteUri);
            return Path.Combine(cacheRoot, "clients", Hashing.Sha256Bytes(identity));
        }

        /// <summary>
        /// Reports how many bytes of a package are already cached, for progress estimates. The .zip
        /// is checked first, then the .part. A file counts in full when its length equals
        /// package.Size. A .part counts at its own length when that is between 1 and Size − 1.
        /// Example with Size 100: no .zip and a 40-byte .part gives 40, while a 120-byte .part
        /// gives 0. Any IO or access failure, including a lock file held exclusively by a running
        /// download, also gives 0.
        /// </summary>
        internal long SavedClientDownloadBytes(HubClientPackage package, string cacheRoot)
        {
            string basePath = Path.Combine(ClientCacheFolder(cacheRoot), package.Sha256);
            try
            {
                string lockFile = basePath + ".lock";
                HubClientInstaller.RefuseAncestors(lockFile);
                lock (clientCacheInspection)
                {
                    // A running download holds the lock file with FileShare.None, so this
                    // read-only open then throws IOException and the method reports 0 instead of
                    // waiting. If there is no lock file, the using block receives null, which C#
                    // allows.
                    using (FileStream cacheLock = File.Exists(lockFile)
                        ? File.Open(lockFile, FileMode.Open, FileAccess.Read, FileShare.Read) : null)
                    {
                        if (cacheLock != null) HubLibrary.RefuseSharedWritableFile(cacheLock, lockFile);
                        foreach (string extension in new[] { ".zip", ".part" })
                        {
                            string file = basePath + extension;
                            HubClientInstaller.RefuseAncestors(file);
                            if (!File.Exists(file)) continue;
                            using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read,
                                extension == ".zip" ? FileShare.Read | FileShare.Delete : FileShare.Read))
                            {
                                if (extension == ".part") HubLibrary.RefuseSharedWritableFile(stream, file);
                                long length = stream.Length;
                                if (length == package.Size ||
                                    extension == ".part" && length > 0 && length < package.Size)
                                {
                                    return length;
                                }
                            }
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return 0;
        }

        /// <summary>
        /// Overload that takes the hash from the package.
        /// </summary>
        internal void RetireClientDownload(HubClientPackage package, string cacheRoot, bool ownFolder)
        {
            RetireClientDownload(package.Sha256, cacheRoot, ownFolder);
        }

        /// <summary>
        /// Deletes the cached .zip for one hash while holding its lock file exclusively. Malformed
        /// hashes and hashes without a lock file return without touching the disk. If another
        /// process holds the lock, the exclusive open throws IOException to the caller. With
        /// ownFolder, the lock file and any folders left empty are removed too.
        /// </summary>
        internal void RetireClientDownload(string sha256, string cacheRoot, bool ownFolder)
        {
            if (!Hashing.IsWellFormedSha256(sha256)) return;
            string folder = ClientCacheFolder(cacheRoot);
            string archive = Path.Combine(folder, sha256 + ".zip");
            string lockFile = Path.Combine(folder, sha256 + ".lock");
            HubClientInstaller.RefuseAncestors(lockFile);
            if (!File.Exists(lockFile)) return;
            lock (clientCacheInspection)
            {
                using (var cacheLock = new FileStream(lockFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    HubLibrary.RefuseSharedWritableFile(cacheLock, lockFile);
                    HubClientInstaller.RefuseAncestors(archive);
                    if (File.Exists(archive)) File.Delete(archive);
                }
                // The lock file is deleted only after its FileShare.None handle is closed.
                // Deleting it while that handle was open would fail.
                if (!ownFolder) return;
                File.Delete(lockFile);
                // Walks from the origin folder up through "clients" to cacheRoot, removing each
                // one only if it is empty. Deletion is non-recursive, so another origin's folder
                // keeps the shared parents alive.
                foreach (string directory in new[] { folder, Path.GetDirectoryName(folder), cacheRoot })
                {
                    if (Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0)
                        Directory.Delete(directory, false);
                }
            }
        }

        /// <summary>
        /// Runs the full open, resume and verify sequence, then disposes the returned archive
        /// handle and keeps only its path.
        /// </summary>
        internal async Task<string> DownloadClientAsync(HubClientPackage package, string cacheRoot,
                                                        Action<HubCopyProgress> progress,
                                                        CancellationToken cancel,
                                                        long installationReserve = 0,
                                                        Action<long> savedBytes = null)
        {
            using (HubVerifiedClientArchive archive = await OpenClientDownloadAsync(
                package, cacheRoot, progress, cancel, installationReserve, savedBytes).ConfigureAwait(false))
            {
                return archive.Path;
            }
        }

        /// <summary>
        /// Produces a verified archive for the package, which the caller must dispose. It snapshots
        /// the token first, takes the cache lock, and reuses a saved .zip or full-length .part if
        /// it verifies. Otherwise it resumes the .part in ranged chunks, verifies it and promotes
        /// it to .zip. Between steps, RequireDownloadSession ends the download with 401 if the
        /// sign-in was erased or replaced.
        /// </summary>
        internal async Task<HubVerifiedClientArchive> OpenClientDownloadAsync(HubClientPackage package, string cacheRoot,
                                                                              Action<HubCopyProgress> progress,
                                                                              CancellationToken cancel,
                                                                              long installationReserve = 0,
                                                                              Action<long> savedBytes = null)
        {
            // The whole download is bound to this token value. Signing out or signing in again
            // mid-download changes the field, and the next session check fails.
            string accessToken = Volatile.Read(ref token);
            RequireDownloadSession(accessToken);
            if (installationReserve < 0) throw new ArgumentOutOfRangeException("installationReserve");
            // From here on cacheRoot is the per-origin folder, not the directory the caller passed
            // in.
            cacheRoot = ClientCacheFolder(cacheRoot);
            HubClientInstaller.RefuseAncestors(cacheRoot);
            Directory.CreateDirectory(cacheRoot);
            string partialFile = Path.Combine(cacheRoot, package.Sha256 + ".part");
            string completeFile = Path.Combine(cacheRoot, package.Sha256 + ".zip");
            string lockFile = Path.Combine(cacheRoot, package.Sha256 + ".lock");
            HubClientInstaller.RefuseAncestors(lockFile);
            FileStream cacheLock;
            // The lock file is created under the in-process lock. Its FileShare.None handle then
            // excludes other downloads and retirements of the same hash until the using block
            // ends, which spans reuse, download, verification and promotion.
            lock (clientCacheInspection)
            {
                cacheLock = new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            using (cacheLock)
            {
                HubLibrary.RefuseSharedWritableFile(cacheLock, lockFile);
                // The complete archive is tried before the partial one, so an already promoted
                // download is preferred.
                foreach (string file in new[] { completeFile, partialFile })
                {
                    HubClientInstaller.RefuseAncestors(file);
                    if (!File.Exists(file)) continue;
                    bool isPartial = file == partialFile;
                    // A .part shorter than the package is not verified here; the download loop
                    // resumes it from its current length.
                    if (isPartial && new FileInfo(file).Length < package.Size) continue;
                    HubVerifiedClientArchive saved = await Task.Run(() => HubVerifiedClientArchive.TryOpen(
                        file, package, "Checking saved client download…", progress, cancel,
                        isPartial ? HubVerifiedClientArchive.Source.Partial : HubVerifiedClientArchive.Source.Complete),
                        cancel).ConfigureAwait(false);
                    // A complete file that fails the first check is tried a second time with
                    // Source.RecheckComplete before it is passed over.
                    if (saved == null && !isPartial)
                    {
                        saved = await Task.Run(() => HubVerifiedClientArchive.TryOpen(
                            file, package, "Checking saved client download…", progress, cancel,
                            HubVerifiedClientArchive.Source.RecheckComplete), cancel).ConfigureAwait(false);
                    }
                    if (saved != null)
                    {
                        try
                        {
                            // The sign-in is checked again before a saved archive is promoted or
                            // returned, so the download is never handed back under a different
                            // sign-in.
                            RequireDownloadSession(accessToken);
                            if (isPartial) saved.Promote(completeFile);
                            savedBytes?.Invoke(package.Size);
                            progress(new HubCopyProgress("Using the saved client download.", 100, "verify", false));
                            return saved;
                        }
                        catch
                        {
                            saved.Dispose();
                            throw;
                        }
                    }
                }
                // OpenOrCreate keeps existing partial bytes, which makes the download resume
                // rather than restart.
                using (var output = new FileStream(partialFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    HubLibrary.RefuseSharedWritableFile(output, partialFile);
                    // Free space needed is the bytes still missing, plus the caller's installation
                    // reserve, plus a 64 MiB margin. Example: a 3 GiB package with 1 GiB saved and
                    // a 5 GiB reserve needs 7 GiB + 64 MiB. checked turns arithmetic overflow into
                    // an OverflowException.
                    long free = new DriveInfo(Path.GetPathRoot(cacheRoot)).AvailableFreeSpace;
                    HubClientInstaller.RequireSpace(cacheRoot,
                        checked(package.Size - output.Length + installationReserve + 64 * 1024 * 1024), free);
                    // New bytes are appended after whatever the partial file already holds.
                    output.Position = output.Length;
                    savedBytes?.Invoke(output.Length);
                    int retries = 0;
                    // The first progress report reflects saved bytes: 1 GiB saved of 4 GiB shows
                    // 25.
                    progress(new HubCopyProgress("Downloading client…",
                        (int)(100.0 * output.Length / package.Size), "download", false) { ObservedBytes = output.Length });
                    // The file length is the loop's only position, so each chunk request starts
                    // exactly where the previous write ended.
                    while (output.Length < package.Size)
                    {
                        cancel.ThrowIfCancellationRequested();
                        long start = output.Length;
                        // Range ends are inclusive, so end is start + 16,777,215, capped at the
                        // last byte (Size − 1).
                        long end = Math.Min(package.Size - 1, start + ClientChunkBytes - 1);
                        try
                        {
                            await DownloadClientChunk(package, output, start, end, accessToken, progress, cancel)
                                .ConfigureAwait(false);
                            RequireDownloadSession(accessToken);
                        }
                        catch (Exception error)
                        {
                            // Drop any incomplete tail so a retry resumes at the chunk start.
                            output.SetLength(start);
                            // The chunk's partial bytes were cut off above, and the truncation is
                            // flushed before deciding whether to retry. A later resume then starts
                            // at a chunk boundary.
                            output.Position = start;
                            output.Flush(true);
                            // A caller cancellation is reported as cancellation, not as the
                            // transfer error, once the file is consistent again.
                            cancel.ThrowIfCancellationRequested();
                            // Errors that are not retryable, and the third consecutive failure of
                            // a chunk, propagate with the file truncated to the chunk start.
                            if (retries >= MaxRangeRetries || !IsRetryableClientTransfer(error)) throw;
                            retries++;
                            progress(new HubCopyProgress(
                                string.Format("Connection interrupted. Retrying download ({0}/{1})…", retries, MaxRangeRetries),
                                (int)(100.0 * start / package.Size), "download", true) { ObservedBytes = start });
                            // Linear backoff through the injected delay: 1 s before the first
                            // retry, 2 s before the second.
                            await delay(TimeSpan.FromSeconds(retries), cancel).ConfigureAwait(false);
                            continue;
                        }
                        // The write is flushed to disk before savedBytes reports the new length,
                        // so the reported count is durable.
                        output.Flush(true);
                        savedBytes?.Invoke(output.Length);
                        retries = 0;
                    }
                }
                // The whole partial file is verified against the package before it may be
                // promoted.
                HubVerifiedClientArchive archive = await Task.Run(() => HubVerifiedClientArchive.TryOpen(
                    partialFile, package, "Verifying downloaded client…", progress, cancel,
                    HubVerifiedClientArchive.Source.Partial), cancel).ConfigureAwait(false);
                // Verification failed, so saved progress is reported as zero and the caller is
                // told to retry.
                if (archive == null)
                {
                    savedBytes?.Invoke(0);
                    throw new InvalidDataException("The downloaded client did not pass verification. Retry to download a fresh copy.");
                }
                try
                {
                    RequireDownloadSession(accessToken);
                    archive.Promote(completeFile);
                    return archive;
                }
                catch
                {
                    archive.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Decides whether a failed chunk may be retried. The outer error must be
        /// HttpRequestException, WebException, TimeoutException or EndOfStreamException. Then the
        /// whole inner chain is scanned, and any authentication, data, protocol or account error,
        /// or any WebException with an unlisted status, rules out a retry. Example:
        /// HttpRequestException wrapping IOException retries, while an InvalidDataException for a
        /// bad range header does not.
        /// </summary>
        private static bool IsRetryableClientTransfer(Exception error)
        {
            if (!(error is HttpRequestException || error is WebException ||
                  error is TimeoutException || error is EndOfStreamException))
            {
                return false;
            }
            for (Exception current = error; current != null; current = current.InnerException)
            {
                if (current is AuthenticationException || current is InvalidDataException ||
                    current is ProtocolViolationException || current is HubAccountsException)
                {
                    return false;
                }
                var web = current as WebException;
                if (web != null && Array.IndexOf(RetryableConnections, web.Status) < 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Fetches one inclusive byte range and appends it to output. The response headers must
        /// describe exactly the requested bytes, and each read has its own 30 s deadline. The body
        /// must contain exactly end − start + 1 bytes. Stalls become TimeoutException, a short body
        /// becomes EndOfStreamException and broken streams become HttpRequestException, all of
        /// which IsRetryableClientTransfer accepts.
        /// </summary>
        private async Task DownloadClientChunk(HubClientPackage package, FileStream output,
                                               long start, long end, string accessToken,
                                               Action<HubCopyProgress> progress,
                                               CancellationToken cancel)
        {
            try
            {
                using (var response = await OpenClientRange(package, start, end, accessToken, cancel)
                    .ConfigureAwait(false))
                {
                    ContentRangeHeaderValue range = response.Content.Headers.ContentRange;
                    // Inclusive length: start 0 and end 16,777,215 expect 16,777,216 bytes.
                    long expected = end - start + 1;
                    // Guard the exact requested range and the signed ETag.
                    if (response.StatusCode != HttpStatusCode.PartialContent || range == null ||
                        range.Unit != "bytes" || range.From != start || range.To != end ||
                        range.Length != package.Size || response.Content.Headers.ContentLength != expected ||
                        response.Content.Headers.ContentEncoding.Any(encoding =>
                            !string.Equals(encoding, "identity", StringComparison.OrdinalIgnoreCase)) ||
                        response.Headers.ETag?.Tag != "\"" + package.Sha256 + "\"")
                    {
                        // Any mismatch in status 206, byte unit, From/To, total length,
                        // Content-Length, content encoding or ETag ends here with
                        // InvalidDataException, which is never retried.
                        throw new InvalidDataException("The client download server returned an invalid range. Retry the download.");
                    }
                    // Cancelling the linked source disposes the stream through the registration,
                    // which breaks a read that does not observe its token.
                    using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var readDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                    using (readDeadline.Token.Register(stream.Dispose))
                    {
                        var buffer = new byte[256 * 1024];
                        long received = 0;
                        DateTime lastReport = DateTime.MinValue;
                        while (true)
                        {
                            // The deadline restarts before each read, so it limits the time
                            // between packets rather than the whole chunk.
                            readDeadline.CancelAfter(TimeSpan.FromSeconds(30));
                            int read;
                            try
                            {
                                read = await stream.ReadAsync(buffer, 0, buffer.Length, readDeadline.Token).ConfigureAwait(false);
                                // A read that returns after the deadline fired, for example 0 from
                                // the disposed stream, still counts as a timeout instead of a
                                // clean end of body.
                                readDeadline.Token.ThrowIfCancellationRequested();
                            }
                            catch (Exception error)
                            when (readDeadline.IsCancellationRequested)
                            {
                                // Caller cancellation takes precedence. A changed sign-in is then
                                // reported as 401 rather than as a retryable timeout.
                                cancel.ThrowIfCancellationRequested();
                                RequireDownloadSession(accessToken);
                                throw new TimeoutException(HubAccounts.ClientDownloadTimeout, error);
                            }
                            catch (IOException error)
                            {
                                // IOException from the body is recast as HttpRequestException so
                                // that the retry logic treats it as a transport failure.
                                throw new HttpRequestException("The client download connection was interrupted.", error);
                            }
                            finally { readDeadline.CancelAfter(Timeout.Infinite); }
                            // The sign-in is checked after every read, so a sign-out stops the
                            // transfer within one buffer.
                            RequireDownloadSession(accessToken);
                            if (read == 0) break;
                            received += read;
                            // The running count is checked before writing, so excess bytes never
                            // reach the file.
                            if (received > expected)
                                throw new InvalidDataException("The client download exceeds its signed size.");
                            await output.WriteAsync(buffer, 0, read, cancel).ConfigureAwait(false);
                            // Progress is reported at most every 150 ms. Example: 17,777,216 bytes
                            // of a 2,147,483,648-byte package shows "0.02 GB / 2.00 GB" and 0
                            // percent.
                            if (DateTime.UtcNow - lastReport >= TimeSpan.FromMilliseconds(150))
                            {
                                progress(new HubCopyProgress(
                                    (package.Expansion == "tbc" ? "Downloading TBC client… " : "Downloading Vanilla client… ") +
                                    HubAccounts.FormatBytes(start + received) + " / " + HubAccounts.FormatBytes(package.Size),
                                    (int)(100.0 * (start + received) / package.Size),
                                    "download", false) { ObservedBytes = start + received });
                                lastReport = DateTime.UtcNow;
                            }
                        }
                        // A body that ended early leaves received below expected. It is reported
                        // as EndOfStreamException so the chunk is retried.
                        if (received != expected)
                            throw new EndOfStreamException("The client download was interrupted. Retry the download.");
                    }
                }
            }
            catch (OperationCanceledException error) when (!cancel.IsCancellationRequested)
            {
                // Here cancellation not requested by the caller is the HttpClient timeout while
                // headers were awaited.
                throw new TimeoutException(ClientDownloadTimeout, error);
            }
        }

        /// <summary>
        /// Sends one range request while holding the gate and checks its status. It returns the
        /// response still streaming, and the caller disposes it. The gate is released before the
        /// body is read, so other account calls can run between chunks.
        /// </summary>
        private async Task<HttpResponseMessage> OpenClientRange(HubClientPackage package,
                                                                long start, long end,
                                                                string accessToken,
                                                                CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                RequireDownloadSession(accessToken);
                using (var request = ClientRequest(package.Sha256, package.Expansion))
                {
                    // The Range header asks for exactly start–end. The If-Match header names the
                    // package hash as the expected ETag, and DownloadClientChunk checks the echoed
                    // ETag.
                    request.Headers.Range = new RangeHeaderValue(start, end);
                    // Match the exact signed representation rather than merely
                    // accepting whichever file happens to be live at the path.
                    request.Headers.IfMatch.Add(new EntityTagHeaderValue("\"" + package.Sha256 + "\""));
                    // ResponseHeadersRead returns as soon as headers arrive, which leaves the body
                    // to DownloadClientChunk's own deadlines.
                    HttpResponseMessage response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
                    try
                    {
                        await ClientSuccess(response, cancel, package.Expansion).ConfigureAwait(false);
                        return response;
                    }
                    // The exchange never becomes visible to the caller on an
                    // error, so it cannot own the failed response.
                    catch { response.Dispose(); throw; }
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Passes only while a live token exists and it is ordinally equal to the snapshot taken
        /// when the download began. A null snapshot never passes.
        /// </summary>
        private void RequireDownloadSession(string accessToken)
        {
            RequireClientConnection();
            if (accessToken == null
                || !string.Equals(accessToken, Volatile.Read(ref token), StringComparison.Ordinal))
                throw new HubAccountsException("The website sign-in changed. Start the download again.", 401);
        }

        /// <summary>
        /// Builds the client endpoint request relative to the website origin. With vanilla and no
        /// hash the target is "api/launcher-client/". With vanilla and a hash it adds "?package="
        /// and the hash. TBC adds "?expansion=tbc", followed by "&amp;package=" and the hash when
        /// one is given. The bearer is the current token field.
        /// </summary>
        private HttpRequestMessage ClientRequest(string hash, string expansion)
        {
            expansion = GameExpansion.Require(expansion);
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(
                environment.WebsiteUri,
                "api/launcher-client/" + (expansion == "tbc"
                    ? "?expansion=tbc" + (hash == null ? "" : "&package=" + hash)
                    : hash == null ? "" : "?package=" + hash))) {
                Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) }
            };
            // The authenticated full-file digest already validates the complete
            // byte stream. A nested gzip/compress/deflate body would hide range
            // byte offsets and would require an unnecessary transformation.
            request.Headers.AcceptEncoding.ParseAdd("identity");
            // Only the identity encoding is offered; DownloadClientChunk rejects any other
            // encoding the server reports.
            return request;
        }

        /// <summary>
        /// Reports not connected when the token is null or expired by the injected clock.
        /// </summary>
        private void RequireClientConnection()
        {
            if (!IsConnected)
            {
                throw new HubAccountsException("Log in to the launcher to download a client.", 401);
            }
        }

        /// <summary>
        /// Maps client-endpoint statuses. A 401 erases the saved token, and 404 or 503 mean the
        /// chosen expansion's download is not offered. Any other non-success status goes through
        /// the generic RequireSuccess messages.
        /// </summary>
        private async Task ClientSuccess(HttpResponseMessage response, CancellationToken cancel,
                                         string expansion)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                EraseToken();
                throw new HubAccountsException("Your website sign-in expired. Log in again to retry the download.", 401);
            }
            if (response.StatusCode == HttpStatusCode.NotFound
                || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                throw new HubAccountsException("The " + (expansion == "tbc" ? "TBC" : "Vanilla") +
                    " client download is not available yet. Please try again later.", (int)response.StatusCode);
            await RequireSuccess(response, cancel).ConfigureAwait(false);
        }

        internal static string FormatBytes(long size)
        {
            // Binary gigabytes with two decimals and invariant formatting: 1,610,612,736 gives
            // "1.50 GB".
            return (size / (1024.0 * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
        }

        public HubAccounts(string dataDirectory)
            : this(dataDirectory, HubWebsiteEnvironment.Production)
        {
        }

        /// <summary>
        /// Production wiring: a client from CreateClient, the UTC clock and Task.Delay.
        /// </summary>
        public HubAccounts(string dataDirectory, HubWebsiteEnvironment environment)
            : this(dataDirectory, CreateClient(environment), () => DateTimeOffset.UtcNow,
                  (duration, cancel) => Task.Delay(duration, cancel), environment)
        {
        }

        internal HubAccounts(string dataDirectory, HttpClient client,
                             Func<DateTimeOffset> now,
                             Func<TimeSpan, CancellationToken, Task> delay)
            : this(dataDirectory, client, now, delay, HubWebsiteEnvironment.Production)
        {
        }

        /// <summary>
        /// Validates its dependencies, places the token file under the environment's account data
        /// folder for the full data path, and restores any saved sign-in. Failures reading a stored
        /// token do not throw from here; they surface through LoadError and LoadFailure.
        /// </summary>
        internal HubAccounts(string dataDirectory, HttpClient client,
                             Func<DateTimeOffset> now,
                             Func<TimeSpan, CancellationToken, Task> delay,
                             HubWebsiteEnvironment environment)
        {
            // Empty and whitespace-only paths are rejected here as well, all with
            // ArgumentNullException.
            if (string.IsNullOrWhiteSpace(dataDirectory)) throw new ArgumentNullException("dataDirectory");
            this.client = client ?? throw new ArgumentNullException("client");
            this.environment = environment ?? throw new ArgumentNullException("environment");
            this.now = now ?? throw new ArgumentNullException("now");
            this.delay = delay ?? throw new ArgumentNullException("delay");
            tokenPath = Path.Combine(
                environment.GetAccountDataDirectory(Path.GetFullPath(dataDirectory)),
                "website-account.dpapi");
            LoadToken();
        }

        public bool IsConnected
        {
            // An expired token reads as disconnected but stays in memory until an operation calls
            // EraseToken.
            get { return token != null && tokenExpires > now(); }
        }

        /// <summary>
        /// Set only when the token file could not be read for IO, access or security reasons. It is
        /// never cleared afterwards within this instance.
        /// </summary>
        public string LoadError { get; private set; }
        internal Exception LoadFailure { get; private set; }

        public bool CanManageWebsite
        {
            get
            {
                // Tokens stored under the read-only scope stay connected but cannot open website
                // sessions.
                return IsConnected && tokenScope == WebsiteScope;
            }
        }

        internal bool IsBrowserAttempt(string state)
        {
            // Null never matches, and the stored state stops matching once browserExpires passes.
            return state != null && state == browserState && now() < browserExpires;
        }

        /// <summary>
        /// Begins a browser sign-in. The previous attempt is wiped before anything else, so a
        /// failed start leaves no usable state. A new verifier and its SHA-256 challenge are sent
        /// with a random 64-hex-digit state. The returned authorization URI must equal the website
        /// origin plus "#account-launcher-auto=" and the same state. The attempt is stored only
        /// after that check, and it lasts 1–600 s.
        /// </summary>
        public async Task<HubBrowserAuthorization> StartBrowserAsync(CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                browserState = null;
                browserVerifier = null;
                browserExpires = DateTimeOffset.MinValue;
                string verifier = CreateVerifier();
                string challenge;
                using (SHA256 sha = SHA256.Create())
                {
                    // The challenge is the Base64Url SHA-256 of the verifier's ASCII text; only
                    // the challenge is sent now.
                    challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                }
                byte[] stateBytes = new byte[32];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(stateBytes);
                // BitConverter output such as "AB-CD-..." loses its dashes and is lowercased,
                // giving 64 hex digits for 32 bytes.
                string state = BitConverter.ToString(stateBytes).Replace("-", "").ToLowerInvariant();
                // The raw random bytes are wiped once the text form exists.
                Array.Clear(stateBytes, 0, stateBytes.Length);
                // POST prevents the one-use fragment from entering access logs through the begin-request URI.
                using (HttpRequestMessage request = Form("browser-start",
                    "state", state, "code_challenge", challenge))
                using (HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    await RequireSuccess(response, cancel).ConfigureAwait(false);
                    JObject json = await ReadJson(response, cancel, 1024 * 1024)
                        .ConfigureAwait(false);
                    string uri = String(json, "authorization_uri");
                    Uri authorization;
                    // The exact comparison rejects any other host, path or fragment, so the
                    // browser is only sent to this origin with this state.
                    if (!Uri.TryCreate(uri, UriKind.Absolute, out authorization)
                        || authorization.AbsoluteUri
                            != environment.WebsiteUri.AbsoluteUri + "#account-launcher-auto=" + state)
                    {
                        throw InvalidResponse();
                    }
                    // expires_in outside 1–600 or not a JSON integer makes the whole start fail.
                    DateTimeOffset expiresAt = now().AddSeconds(Integer(json, "expires_in", 1, 600));
                    browserState = state;
                    browserVerifier = verifier;
                    browserExpires = expiresAt;
                    return new HubBrowserAuthorization(authorization, state, expiresAt);
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Redeems a browser code for a token. The state must match the live attempt, and the code
        /// must be 64 lowercase hex digits. The response must report authorized, Bearer, the full
        /// website scope and a well-formed token. Unlike PollAsync, a read-only scope is rejected
        /// here. A failed redeem leaves the attempt in place until it expires.
        /// </summary>
        public async Task CompleteBrowserAsync(string state, string code, CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // The state and code are checked before the verifier is sent anywhere.
                if (!IsBrowserAttempt(state) || !Regex.IsMatch(code ?? "", @"\A[a-f0-9]{64}\z"))
                {
                    throw new HubAccountsException("Launcher sign-in expired or returned an invalid response. Try again.", 422);
                }
                using (HttpRequestMessage request = Form("browser-redeem", "code", code, "code_verifier", browserVerifier))
                using (HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    await RequireSuccess(response, cancel).ConfigureAwait(false);
                    JObject json = await ReadJson(response, cancel, 1024 * 1024)
                        .ConfigureAwait(false);
                    string access = String(json, "access_token");
                    string scope = NormalizeScope(String(json, "scope"));
                    // String returns null for absent or non-string members, so those fail these
                    // equality checks.
                    if (String(json, "status") != "authorized"
                        || String(json, "token_type") != "Bearer"
                        || scope != WebsiteScope || !TokenPattern.IsMatch(access ?? ""))
                    {
                        throw InvalidResponse();
                    }
                    // Lifetimes from 1 s up to 31,622,400 s (366 days) are accepted.
                    DateTimeOffset expiresAt = now().AddSeconds(
                        Integer(json, "expires_in", 1, 31622400));
                    // The token is persisted before the in-memory fields change, so a failed write
                    // leaves the previous connection in effect.
                    SaveToken(access, expiresAt, scope);
                    token = access;
                    tokenExpires = expiresAt;
                    tokenScope = scope;
                    browserState = null;
                    browserVerifier = null;
                    browserExpires = DateTimeOffset.MinValue;
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Begins a device sign-in asking for the full website scope. The response must carry a
        /// 64-hex-digit device code and a user code shaped "XXXXX-XXXXX" in uppercase hex. The
        /// verification URI must equal the origin plus "#account-launcher=" and the user code
        /// without its dash: "AB12C-3D4EF" gives "#account-launcher=AB12C3D4EF". Expiry must be
        /// 1–600 s and the interval 5–60 s.
        /// </summary>
        public async Task<HubDeviceAuthorization> StartAsync(CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // Any earlier device attempt is dropped before the request, so a failed start
                // leaves none.
                ClearAttempt();
                using (HttpRequestMessage request = Form("start", "label", "GarveNia", "scope", WebsiteScope))
                using (HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    await RequireSuccess(response, cancel).ConfigureAwait(false);
                    JObject json = await ReadJson(response, cancel, 1024 * 1024)
                        .ConfigureAwait(false);
                    string code = (string)json["device_code"];
                    string user = (string)json["user_code"];
                    string completeUri = (string)json["verification_uri_complete"];
                    Uri verification;
                    // Integer throws for out-of-range values before the string checks run; both
                    // paths end in InvalidResponse.
                    int expiresIn = Integer(json, "expires_in", 1, 600);
                    int interval = Integer(json, "interval", 5, 60);
                    if (!Regex.IsMatch(code ?? "", @"\A[a-f0-9]{64}\z")
                        || !Regex.IsMatch(user ?? "", @"\A[A-F0-9]{5}-[A-F0-9]{5}\z")
                        || !Uri.TryCreate(completeUri, UriKind.Absolute, out verification)
                        || !string.Equals(verification.AbsoluteUri,
                            environment.WebsiteUri.AbsoluteUri + "#account-launcher="
                            + user.Replace("-", ""),
                            StringComparison.Ordinal))
                    {
                        throw InvalidResponse();
                    }
                    deviceCode = code;
                    deviceExpires = now().AddSeconds(expiresIn);
                    pollSeconds = interval;
                    // The first poll may not happen before one full interval has passed.
                    nextPoll = now().AddSeconds(interval);
                    return new HubDeviceAuthorization(user, verification, deviceExpires, interval);
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Makes one poll, first waiting until the scheduled time without waiting past the
        /// attempt's expiry. It returns Pending for rate limits and authorization_pending, and
        /// Authorized after saving a token. Expiry, 403, 422 and invalid replies end the attempt
        /// with an exception.
        /// </summary>
        public async Task<HubAuthorizationStatus> PollAsync(CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                RequireAttempt();
                TimeSpan wait = nextPoll - now();
                // The wait is capped at the expiry. Example: next poll in 5 s but expiry in 3 s
                // waits 3 s, and the second RequireAttempt then fails with 422.
                if (now() + wait > deviceExpires) wait = deviceExpires - now();
                if (wait > TimeSpan.Zero) await delay(wait, cancel).ConfigureAwait(false);
                // Checked again because the attempt may expire or be cleared during the delay.
                RequireAttempt();
                using (HttpRequestMessage request = Form("poll", "device_code", deviceCode))
                using (HttpResponseMessage response = await client.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    // The schedule restarts from the moment the response arrives, at the current
                    // interval.
                    nextPoll = now().AddSeconds(pollSeconds);
                    if (response.StatusCode == (HttpStatusCode)429)
                    {
                        var retry = response.Headers.RetryAfter;
                        // The wait comes from Retry-After as a delta or as a date, and without
                        // that header it is pollSeconds + 5.
                        double seconds = retry == null ? pollSeconds + 5 :
                            retry.Delta.HasValue ? retry.Delta.Value.TotalSeconds :
                            retry.Date.HasValue ? (retry.Date.Value - now()).TotalSeconds : pollSeconds + 5;
                        // Each 429 lengthens the interval by 5 s, up to 60. The next poll then
                        // waits for the larger of that interval and the server's wait clamped to
                        // 5–600 s. Example: at 5 s, Retry-After 2 gives an interval of 10 and a
                        // wait of 10 s, while Retry-After 120 gives 120 s.
                        pollSeconds = Math.Min(60, pollSeconds + 5);
                        nextPoll = now().AddSeconds(Math.Max(pollSeconds, Math.Min(600, Math.Max(5, seconds))));
                        return HubAuthorizationStatus.Pending;
                    }
                    // A 403 or 422 ends the attempt: the approval was refused or has lapsed.
                    if (response.StatusCode == HttpStatusCode.Forbidden ||
                        response.StatusCode == (HttpStatusCode)422)
                    {
                        ClearAttempt();
                        throw new HubAccountsException("Website approval expired or was revoked. Connect again.", (int)response.StatusCode);
                    }
                    await RequireSuccess(response, cancel).ConfigureAwait(false);
                    JObject json = await ReadJson(response, cancel, 1024 * 1024)
                        .ConfigureAwait(false);
                    string status = (string)json["status"];
                    if (status == "authorization_pending")
                    {
                        // The interval a pending reply suggests can only lengthen the polling,
                        // never shorten it.
                        pollSeconds = Math.Max(pollSeconds, Integer(json, "interval", 5, 60));
                        nextPoll = now().AddSeconds(pollSeconds);
                        return HubAuthorizationStatus.Pending;
                    }
                    string access = (string)json["access_token"];
                    string scope = NormalizeScope(String(json, "scope"));
                    // Either recognized scope is accepted here, so a device approval may yield a
                    // read-only connection.
                    if (status != "authorized" || scope == null || (string)json["token_type"] != "Bearer"
                        || !TokenPattern.IsMatch(access ?? ""))
                    {
                        ClearAttempt();
                        throw InvalidResponse();
                    }
                    DateTimeOffset expiresAt = now().AddSeconds(
                        Integer(json, "expires_in", 1, 31622400));
                    // As in the browser flow, the token is saved before the in-memory fields
                    // change.
                    SaveToken(access, expiresAt, scope);
                    token = access;
                    tokenExpires = expiresAt;
                    tokenScope = scope;
                    ClearAttempt();
                    return HubAuthorizationStatus.Authorized;
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Prepares a one-time website session for an allowed page. It needs a live token with the
        /// full scope, and sends only a S256 challenge. The reply must name method POST, a
        /// 64-hex-digit handoff code and exactly the environment's session URI, valid for 1–60 s.
        /// The result is a form body with the handoff code, the verifier and the view, which the
        /// caller submits to that URI.
        /// </summary>
        public async Task<HubWebsiteSession> GetWebsiteSessionAsync(string view, CancellationToken cancel)
        {
            // The view is checked before the gate, so an unsupported page costs no wait and no
            // request.
            if (!AllowedWebsiteView(view)) throw new ArgumentException("Choose a supported account page.", "view");
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // An expired token is erased here so a restart does not restore it.
                if (!IsConnected)
                {
                    EraseToken();
                    throw new HubAccountsException("Connect your website account to manage your accounts.", 401);
                }
                // A read-only connection is refused with 403 without contacting the server.
                if (!CanManageWebsite)
                {
                    throw new HubAccountsException(
                        "Reconnect your website account to enable account management in the launcher.", 403);
                }
                string verifier = CreateVerifier();
                string challenge;
                using (SHA256 sha = SHA256.Create())
                {
                    challenge = Base64Url(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
                }
                using (HttpRequestMessage request = Form("web-session", "code_challenge", challenge, "code_challenge_method", "S256"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (HttpResponseMessage response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                    {
                        // A 401 erases the token. A 403 keeps it, since the connection still works
                        // for reading accounts.
                        if (response.StatusCode == HttpStatusCode.Unauthorized) { EraseToken(); throw new HubAccountsException("Website connection expired or was revoked. Connect again.", 401); }
                        if (response.StatusCode == HttpStatusCode.Forbidden)
                            throw new HubAccountsException("Reconnect your website account to enable account management in the launcher.", 403);
                        await RequireSuccess(response, cancel).ConfigureAwait(false);
                        JObject json = await ReadJson(response, cancel, 1024 * 1024)
                            .ConfigureAwait(false);
                        string code = String(json, "handoff_code");
                        Uri uri;
                        if (String(json, "method") != "POST"
                            || !Regex.IsMatch(code ?? "", @"\A[a-f0-9]{64}\z",
                                RegexOptions.CultureInvariant)
                            || !Uri.TryCreate(String(json, "session_uri"), UriKind.Absolute, out uri)
                            || !string.Equals(uri.AbsoluteUri, environment.WebsiteSessionUri.AbsoluteUri,
                                StringComparison.Ordinal))
                        {
                            throw InvalidResponse();
                        }
                        DateTimeOffset expires = now().AddSeconds(Integer(json, "expires_in", 1, 60));
                        // FormUrlEncodedContent is used only to produce the encoded body text; it
                        // is never sent from here.
                        using (var form = new FormUrlEncodedContent(new Dictionary<string, string>
                        {
                            { "handoff_code", code }, { "code_verifier", verifier }, { "view", view }
                        }))
                        {
                            string body = await form.ReadAsStringAsync().ConfigureAwait(false);
                            return new HubWebsiteSession(uri, body, expires);
                        }
                    }
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Public read without stall protection; only the client download check enables it.
        /// </summary>
        public Task<HubAccountDirectory> LoadAccountsAsync(CancellationToken cancel)
        {
            return ReadAccountDirectoryAsync(cancel, false);
        }

        /// <summary>
        /// Reads the account directory under the gate and validates it before returning it. Any
        /// malformed account or character rejects the whole directory with InvalidResponse.
        /// </summary>
        private async Task<HubAccountDirectory> ReadAccountDirectoryAsync(CancellationToken cancel,
                                                                  bool abortStalledRead)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                if (!IsConnected)
                {
                    EraseToken();
                    throw new HubAccountsException("Connect your website account to view accounts and characters.", 401);
                }
                // The bearer token is not encoded in the URL. ReadJson caps both
                // the encoded body and its decoded JSON depth.
                using (var request = new HttpRequestMessage(HttpMethod.Get, environment.LauncherEndpoint))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (HttpResponseMessage response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            EraseToken();
                            throw new HubAccountsException("Website connection expired or was revoked. Connect again.", 401);
                        }
                        await RequireSuccess(response, cancel).ConfigureAwait(false);
                        JObject json = await ReadJson(response, cancel, 1024 * 1024, abortStalledRead)
                            .ConfigureAwait(false);
                        // When present, publisher must be a JSON boolean.
                        if (json["publisher"] != null
                            && json["publisher"].Type != JTokenType.Boolean)
                        {
                            throw InvalidResponse();
                        }
                        var accounts = json["accounts"] as JArray;
                        // The raw JSON shape is checked before deserializing, so missing or
                        // wrongly typed members fail fast.
                        var realms = json["realms"] as JObject;
                        // A decoded response cannot exhaust launcher memory by
                        // sending an arbitrarily large account array.
                        if (accounts == null || realms == null ||
                            accounts.Count > 10000)
                        {
                            throw InvalidResponse();
                        }
                        HubAccountDirectory directory;
                        try
                        {
                            // Json.NET conversion errors become the uniform invalid-response
                            // error.
                            directory = json.ToObject<HubAccountDirectory>();
                        }
                        catch (JsonException)
                        {
                            throw InvalidResponse();
                        }
                        if (directory == null || directory.Accounts == null || directory.Realms == null)
                        {
                            throw InvalidResponse();
                        }
                        // Account ids must be unique: two accounts with Id 7 fail because the
                        // second Add returns false.
                        var seen = new HashSet<long>();
                        foreach (HubGameAccount account in directory.Accounts)
                        {
                            // Each account needs an id of at least 1, a non-blank username of at
                            // most 255 characters, and non-null expansion and character lists.
                            if (account == null || account.Id < 1 || !seen.Add(account.Id) ||
                                string.IsNullOrWhiteSpace(account.Username) ||
                                account.Username.Length > 255 || account.Expansions == null ||
                                account.Characters == null)
                            {
                                throw InvalidResponse();
                            }
                            foreach (HubCharacter character in account.Characters)
                            {
                                // Each character must point back to the account that lists it, and
                                // needs a positive guid and realm, a non-blank name of at most 255
                                // characters and a non-empty expansion.
                                if (character == null || character.Account != account.Id ||
                                    character.Guid < 1 ||
                                    string.IsNullOrWhiteSpace(character.Name) ||
                                    character.Name.Length > 255 || character.Realm < 1 ||
                                    string.IsNullOrEmpty(character.Expansion))
                                {
                                    throw InvalidResponse();
                                }
                            }
                        }
                        return directory;
                    }
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Revokes the connection on the server, then deletes it locally. With no token it only
        /// removes any leftover file. A 401 counts as already revoked. Otherwise the reply must say
        /// "disconnected" before the token is erased. Transport failures and HttpClient timeouts
        /// become DisconnectUnconfirmed, with the local token kept. Caller cancellation propagates
        /// as it is.
        /// </summary>
        public async Task DisconnectAsync(CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // The device attempt is dropped whatever the server later answers.
                ClearAttempt();
                if (token == null)
                {
                    EraseToken();
                    return;
                }
                using (HttpRequestMessage request = Form("disconnect"))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (HttpResponseMessage response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                    {
                        // The token is already rejected by the server, so the local copy is
                        // removed without reading a body.
                        if (response.StatusCode != HttpStatusCode.Unauthorized)
                        {
                            await RequireSuccess(response, cancel).ConfigureAwait(false);
                            JObject json = await ReadJson(response, cancel, 1024 * 1024)
                                .ConfigureAwait(false);
                            if (String(json, "status") != "disconnected") throw InvalidResponse();
                        }
                        EraseToken();
                    }
                }
            }
            catch (HttpRequestException) { throw DisconnectUnconfirmed(); }
            catch (OperationCanceledException) when (!cancel.IsCancellationRequested) { throw DisconnectUnconfirmed(); }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Local-only sign-out: the file and the in-memory token go, and nothing is sent to the
        /// server.
        /// </summary>
        public async Task ForgetLocalAsync(CancellationToken cancel)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                ClearAttempt();
                EraseToken();
            }
            finally { gate.Release(); }
        }

        public void Dispose()
        {
            // The gate is not disposed, so only the network client is released.
            client.Dispose();
        }

        /// <summary>
        /// Builds the production client. Redirects are not followed, so a 3xx reaches
        /// RequireSuccess as an unexpected redirect, and cookies are not stored. Every request
        /// defaults to accepting JSON and sends a fixed user agent.
        /// </summary>
        private static HttpClient CreateClient(HubWebsiteEnvironment environment)
        {
            if (environment == null) throw new ArgumentNullException("environment");
            var client = new HttpClient(new HttpClientHandler {
                AllowAutoRedirect = false, UseCookies = false,
                // Keep local development traffic host-private and deterministic.
                UseProxy = !environment.IsDevelopment
            });
            // All requests use ResponseHeadersRead, so this limit covers waiting for headers. Body
            // reads are bounded by ReadJson and DownloadClientChunk.
            client.Timeout = TimeSpan.FromSeconds(20);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("GarveNia/1.0");
            return client;
        }

        /// <summary>
        /// Builds a form POST to the launcher endpoint with the action plus key/value pairs.
        /// Form("poll", "device_code", x) sends action=poll and device_code=x. The fields must come
        /// in pairs: an odd count throws IndexOutOfRangeException, and a repeated key throws
        /// ArgumentException.
        /// </summary>
        private HttpRequestMessage Form(string action, params string[] fields)
        {
            var values = new Dictionary<string, string> { { "action", action } };
            for (int i = 0; i < fields.Length; i += 2) values.Add(fields[i], fields[i + 1]);
            return new HttpRequestMessage(HttpMethod.Post, environment.LauncherEndpoint)
            {
                Content = new FormUrlEncodedContent(values)
            };
        }

        /// <summary>
        /// Synchronous check returned as a completed task. Caller cancellation is tested first. Any
        /// non-success status becomes a HubAccountsException carrying that status, with messages
        /// for 429, 404, redirects and everything else.
        /// </summary>
        private static Task RequireSuccess(HttpResponseMessage response, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (!response.IsSuccessStatusCode)
            {
                int status = (int)response.StatusCode;
                string message;
                switch (status)
                {
                    case 429:
                        message = "Too many connection attempts. Please wait before connecting again.";
                        break;
                    case 404:
                        message = "Website account connection is not available on the server yet.";
                        break;
                    default:
                        if (status >= 300 && status < 400)
                        {
                            message = "Website account connection returned an unexpected redirect.";
                        }
                        else
                        {
                            message = "Website account services are unavailable. Please try again later.";
                        }
                        break;
                }
                throw new HubAccountsException(message, status);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads a JSON reply of at most limit bytes within 20 s, then parses it strictly. The
        /// input must be valid UTF-8 and nest at most 32 levels deep. It must be a single object
        /// with a boolean "ok" equal to expectedOk and nothing after it. Every parse failure
        /// becomes InvalidResponse.
        /// </summary>
        private static async Task<JObject> ReadJson(HttpResponseMessage response,
                                                    CancellationToken cancel,
                                                    int limit = 1024 * 1024,
                                                    bool abortStalledRead = false,
                                                    bool expectedOk = true)
        {
            // A declared length over the limit is refused before reading. Undeclared lengths are
            // capped while streaming.
            if (response.Content != null &&
                response.Content.Headers.ContentLength > limit)
            {
                throw InvalidResponse();
            }
            // The deadline covers the whole body. With abortStalledRead, the registration also
            // disposes the stream when the deadline fires.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            using (Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (abortStalledRead ? timeout.Token.Register(body.Dispose)
                : default(CancellationTokenRegistration))
            using (var bytes = new MemoryStream())
            {
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                var buffer = new byte[8192];
                int read;
                try
                {
                    while ((read = await body.ReadAsync(buffer, 0, buffer.Length,
                        timeout.Token).ConfigureAwait(false)) > 0)
                    {
                        // Example with a limit of 4,096: 4,000 bytes held plus a 200-byte read is
                        // 4,200, which is rejected.
                        if (bytes.Length + read > limit) throw InvalidResponse();
                        bytes.Write(buffer, 0, read);
                    }
                    // A disposed stream can end the loop with 0. Raising the cancellation here
                    // keeps a truncated body from being parsed.
                    if (abortStalledRead) timeout.Token.ThrowIfCancellationRequested();
                }
                catch (Exception error)
                when (abortStalledRead && timeout.IsCancellationRequested)
                {
                    // Stalls in this mode surface as OperationCanceledException. Callers treat it
                    // as a timeout when the caller's token was not cancelled.
                    throw new OperationCanceledException(
                        "The metadata read was interrupted.", error, timeout.Token);
                }
                catch (IOException error)
                {
                    // Keep transport failures on the connection path.
                    throw new HttpRequestException(
                        "The website connection closed before its reply was complete.", error);
                }
                bytes.Position = 0;
                // The strict UTF8Encoding throws DecoderFallbackException on invalid bytes, which
                // the catch below maps to InvalidResponse.
                using (var text = new StreamReader(bytes, new UTF8Encoding(false, true)))
                using (var reader = new JsonTextReader(text)
                {
                    MaxDepth = 32, DateParseHandling = DateParseHandling.None
                })
                {
                    try
                    {
                        var value = JObject.Load(reader);
                        // The check needs a real JSON boolean: "ok": "true" or 1 is rejected.
                        if (value["ok"]?.Type != JTokenType.Boolean || (bool)value["ok"] != expectedOk)
                        {
                            throw InvalidResponse();
                        }
                        // Any token after the first object, for example a second object, makes the
                        // reply invalid.
                        if (reader.Read())
                        {
                            throw InvalidResponse();
                        }
                        return value;
                    }
                    catch (JsonException) { throw InvalidResponse(); }
                    catch (DecoderFallbackException) { throw InvalidResponse(); }
                }
            }
        }

        /// <summary>
        /// Returns a member that must be a JSON integer within the bounds. "600" as a string,
        /// 600.0, a value beyond the long range and 601 against a maximum of 600 are all rejected.
        /// The final cast cannot overflow because the bounds are ints.
        /// </summary>
        private static int Integer(JObject json, string key, int minimum, int maximum)
        {
            JToken token = json[key];
            long value;
            if (token == null || token.Type != JTokenType.Integer ||
                !long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ||
                value < minimum || value > maximum)
            {
                throw InvalidResponse();
            }
            return (int)value;
        }

        /// <summary>
        /// Fails with 422 and clears the attempt when there is no device code or the device code
        /// has expired.
        /// </summary>
        private void RequireAttempt()
        {
            if (deviceCode == null || now() >= deviceExpires)
            {
                ClearAttempt();
                throw new HubAccountsException("Website approval expired. Connect again.", 422);
            }
        }

        /// <summary>
        /// pollSeconds is left as it is; the next StartAsync sets it again.
        /// </summary>
        private void ClearAttempt()
        {
            deviceCode = null;
            deviceExpires = DateTimeOffset.MinValue;
            nextPoll = DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Stores the token, its expiry, the endpoint it was issued for and its scope as JSON. The
        /// JSON is encrypted with DPAPI for the current user and the entropy above. The plaintext
        /// buffer is wiped even if the write fails. Write failures propagate, and callers update
        /// memory only after this returns.
        /// </summary>
        private void SaveToken(string accessToken, DateTimeOffset expiry, string scope)
        {
            byte[] json = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new StoredAccess
            {
                Token = accessToken,
                Expires = expiry,
                // Separate trees for unrelated website deployments.
                Issuer = environment.LauncherEndpoint.AbsoluteUri,
                Scope = scope
            }));
            try
            {
                AtomicFile.Write(tokenPath, ProtectedData.Protect(
                    json, Entropy, DataProtectionScope.CurrentUser));
            }
            finally { Array.Clear(json, 0, json.Length); }
        }

        private void LoadToken()
        {
            // IO, access and security failures leave the launcher disconnected with LoadError set
            // but keep the file, so a later start can read it. This includes failures while
            // EraseToken deletes the file.
            try { LoadStoredToken(); }
            catch (IOException error) { UnavailableStoredAccess(error); }
            catch (UnauthorizedAccessException error) { UnavailableStoredAccess(error); }
            catch (SecurityException error) { UnavailableStoredAccess(error); }
        }

        private void UnavailableStoredAccess(Exception error)
        {
            token = null;
            tokenScope = null;
            tokenExpires = DateTimeOffset.MinValue;
            LoadFailure = error;
            LoadError = "Saved website access could not be read. Close any program using the launcher settings and reopen the launcher to retry.";
        }

        /// <summary>
        /// Restores a saved token when the file decrypts, parses and still applies. Files over
        /// 16,384 bytes, undecryptable or unparsable stores, other issuers, unknown scopes,
        /// malformed tokens and expired entries are erased. A missing file simply leaves the
        /// launcher disconnected.
        /// </summary>
        private void LoadStoredToken()
        {
            if (!File.Exists(tokenPath)) return;
            try
            {
                if (new FileInfo(tokenPath).Length > 16384)
                {
                    // A malformed or over-long store is deterministic local
                    // garbage, not a transient retry condition.
                    EraseToken();
                    return;
                }
                byte[] protectedBytes = File.ReadAllBytes(tokenPath);
                byte[] bytes = ProtectedData.Unprotect(
                    protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    StoredAccess stored = JsonConvert.DeserializeObject<StoredAccess>(Encoding.UTF8.GetString(bytes));
                    // A store with no Scope member is read as the read-only scope.
                    string scope = stored == null ? null : NormalizeScope(stored.Scope ?? ReadScope);
                    // Issuer is compared with the current environment's endpoint, so a store
                    // written for another deployment is not reused.
                    if (stored == null || stored.Issuer != environment.LauncherEndpoint.AbsoluteUri
                        || scope == null
                        || !TokenPattern.IsMatch(stored.Token ?? "") || stored.Expires <= now())
                    {
                        EraseToken();
                        return;
                    }
                    token = stored.Token;
                    tokenExpires = stored.Expires;
                    tokenScope = scope;
                }
                finally { Array.Clear(bytes, 0, bytes.Length); }
            }
            catch (CryptographicException) { EraseToken(); }
            catch (JsonException) { EraseToken(); }
        }

        /// <summary>
        /// Clears memory before deleting the file, so the launcher is disconnected even if the
        /// delete throws.
        /// </summary>
        private void EraseToken()
        {
            token = null;
            tokenScope = null;
            tokenExpires = DateTimeOffset.MinValue;
            // Otherwise a later restart would restore the removed connection.
            if (File.Exists(tokenPath)) File.Delete(tokenPath);
        }

        private static HubAccountsException InvalidResponse()
        {
            return new HubAccountsException("Website account services returned an invalid response.", 0);
        }

        private static HubAccountsException DisconnectUnconfirmed()
        {
            return new HubAccountsException(
                "The website could not confirm disconnection. Retry, or remove local access and revoke this device later in website Devices.", 0);
        }

        private static string String(JObject json, string key)
        {
            JToken value = json[key];
            // Null for absent members and for numbers, booleans or other non-string values.
            return value == null || value.Type != JTokenType.String ? null : (string)value;
        }

        private static string NormalizeScope(string scope)
        {
            if (scope == ReadScope) return ReadScope;
            // Either order of the two website scopes is accepted. Any other spelling, extra spaces
            // included, gives null.
            if (scope == WebsiteScope || scope == "website:session accounts:read") return WebsiteScope;
            return null;
        }

        private static bool AllowedWebsiteView(string view)
        {
            // Exact, case-sensitive names. Null falls to the default case and is refused.
            switch (view)
            {
                case "login":
                case "register":
                case "accounts":
                case "security":
                case "activity":
                case "devices":
                case "donations":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 32 random bytes encode to a 43-character Base64Url verifier. The byte buffer is wiped
        /// once the string exists.
        /// </summary>
        private static string CreateVerifier()
        {
            byte[] verifier = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(verifier);
            }
            try { return Base64Url(verifier); }
            finally { Array.Clear(verifier, 0, verifier.Length); }
        }

        private static string Base64Url(byte[] bytes)
        {
            // Base64Url without padding: bytes FB FF encode as "+/8=" and become "-_8".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// JSON shape of the encrypted token file, using Json.NET's default property names.
        /// </summary>
        private sealed class StoredAccess
        {
            public string Token { get; set; }
            public string Issuer { get; set; }
            public string Scope { get; set; }
            public DateTimeOffset Expires { get; set; }
        }

        public async Task AuthorizePublisherAsync(string operation, CancellationToken cancel)
        {
            // Only these five operation names reach the server.
            if (!new HashSet<string>(StringComparer.Ordinal) {
                "inspect", "review-client", "review-launcher",
                "publish-client", "publish-launcher"
            }.Contains(operation)) throw new ArgumentException("Unknown publisher operation.", "operation");
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                // An expired or missing token is refused with 401 before any request is sent.
                if (!IsConnected) throw new HubAccountsException("Log in to an administrator website account to use Publisher.", 401);
                using (HttpRequestMessage request = Form("publisher-authorize", "operation", operation))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    using (HttpResponseMessage response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                    {
                        // The token is erased on 401, and RequireSuccess then throws for that
                        // status.
                        if (response.StatusCode == HttpStatusCode.Unauthorized) EraseToken();
                        await RequireSuccess(response, cancel).ConfigureAwait(false);
                        JObject json = await ReadJson(response, cancel)
                            .ConfigureAwait(false);
                        // The server must grant publisher as a JSON true and echo the requested
                        // operation. Otherwise the call fails, so returning normally means
                        // authorized.
                        if (json["publisher"]?.Type != JTokenType.Boolean || !(bool)json["publisher"]
                            || json["action"]?.Type != JTokenType.String || (string)json["action"] != operation)
                            throw InvalidResponse();
                        return;
                    }
                }
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Capability flags from the report context. All stay false until ReportOwnerAsync reads
        /// them, and a non-boolean value leaves a flag false.
        /// </summary>
        internal bool SupportsReportHistory
        {
            get { return reportsHistorySupported; }
        }
        internal bool SupportsInstallReports { get; private set; }
        internal bool SupportsReportDetails { get; private set; }
        internal bool SupportsReliability { get; private set; }
        internal bool SupportsIncidentTimeline { get; private set; }
        internal bool SupportsActionBuild { get; private set; }
        internal bool SupportsActionStats { get; private set; }
        internal bool SupportsActionDetails { get; private set; }
        internal bool SupportsActionOnboarding { get; private set; }
        internal bool SupportsJourney { get; private set; }
        /// <summary>
        /// Digest of the website origin, "|" and the current token. It is null while disconnected
        /// and changes whenever the sign-in or origin changes.
        /// </summary>
        internal string ReportConnectionKey
        {
            get
            {
                if (!IsConnected) return null;
                // Account owner alone is too weak for ownership/idempotency: a
                // user may intentionally switch website origins or revoke and
                // reconnect the same account. Key to the live origin/token.
                return Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(environment.WebsiteUri.AbsoluteUri + "|" + token));
            }
        }
        private bool reportsHistorySupported;
        /// <summary>
        /// Calls the reports endpoint under the gate. With no body it sends a GET using view as the
        /// query, so "view=context" targets "api/launcher-reports/?view=context". With a body it
        /// POSTs JSON. A non-null connection that no longer matches ReportConnectionKey cancels the
        /// call. Bodies over 65,536 UTF-8 bytes are rejected. Replies are capped at 2 MiB.
        /// </summary>
        internal async Task<JObject> ReportsAsync(string view, JObject body,
                                                  CancellationToken cancel,
                                                  string connection = null)
        {
            await gate.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                if (!IsConnected) throw new HubAccountsException("Log in to the launcher to send or view reports.", 401);
                // Queued items carry the key they were made under, so they are never sent under a
                // different sign-in.
                if (connection != null && connection != ReportConnectionKey)
                    throw new OperationCanceledException("The report connection changed.");
                Uri target = new Uri(environment.WebsiteUri,
                    "api/launcher-reports/" + (body == null ? "?" + view : ""));
                using (HttpRequestMessage request =
                    new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, target))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    if (body != null)
                    {
                        string text = JsonConvert.SerializeObject(body);
                        if (Encoding.UTF8.GetByteCount(text) > 65536)
                            throw new HubReportItemRejected("Report is too large.");
                        request.Content = new StringContent(text, Encoding.UTF8, "application/json");
                    }
                    using (HttpResponseMessage response = await client.SendAsync(
                        request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                    {
                        // The token is erased on 401, and RequireSuccess then reports the failure.
                        if (response.StatusCode == HttpStatusCode.Unauthorized) EraseToken();
                        // A 409 on submit whose "ok": false reply carries exactly this message
                        // becomes an item rejection. Any other 409 ends in RequireSuccess's
                        // generic error.
                        if (response.StatusCode == HttpStatusCode.Conflict
                            && (string)body?["action"] == "submit"
                            && (string)(await ReadJson(response, cancel, 4096, true, false).ConfigureAwait(false))["message"]
                                == "Report identifier conflict.")
                            throw new HubReportItemRejected("Report identifier conflict.");
                        await RequireSuccess(response, cancel).ConfigureAwait(false);
                        return await ReadJson(response, cancel, 2 * 1024 * 1024).ConfigureAwait(false);
                    }
                }
            }
            finally { gate.Release(); }
        }

        internal async Task<string> ReportOwnerAsync(CancellationToken cancel)
        {
            // Even its one-time owner handshake must not straddle a revoke or
            // origin change, or the reporter could store the new account's never
            // delivered queue under a prior account's proof.
            string connection = ReportConnectionKey;
            // The gate is released between the key capture and this call, so the key is compared
            // again once the reply has arrived.
            JObject context = await ReportsAsync("view=context", null, cancel).ConfigureAwait(false);
            if (connection == null || connection != ReportConnectionKey)
                throw new OperationCanceledException("The report connection changed.");
            string owner = (string)context["owner"];
            // The owner must be 64 lowercase hex digits.
            if (!Regex.IsMatch(owner ?? "", @"\A[a-f0-9]{64}\z"))
                throw InvalidResponse();
            // Only strict JSON booleans enable capabilities: truthy strings,
            // numbers, arrays, or objects from an old/odd server do not.
            reportsHistorySupported = context["operation_history"]?.Type == JTokenType.Boolean
                && (bool)context["operation_history"];
            // All flags follow the same rule: true only when the member is a JSON boolean true.
            SupportsInstallReports = context["client_install_history"]?.Type == JTokenType.Boolean
                && (bool)context["client_install_history"];
            SupportsReportDetails = context["report_details_v1"]?.Type == JTokenType.Boolean
                && (bool)context["report_details_v1"];
            SupportsIncidentTimeline = context["incident_v1"]?.Type == JTokenType.Boolean
                && (bool)context["incident_v1"];
            SupportsActionOnboarding = context["action_onboarding_v1"]?.Type == JTokenType.Boolean
                && (bool)context["action_onboarding_v1"];
            SupportsJourney = context["onboarding_journey_v1"]?.Type == JTokenType.Boolean
                && (bool)context["onboarding_journey_v1"];
            SupportsActionDetails = context["action_details_v1"]?.Type == JTokenType.Boolean
                && (bool)context["action_details_v1"];
            SupportsActionBuild = context["action_build_v1"]?.Type == JTokenType.Boolean
                && (bool)context["action_build_v1"];
            SupportsActionStats = context["action_stats_v1"]?.Type == JTokenType.Boolean
                && (bool)context["action_stats_v1"];
            SupportsReliability = context["reliability_v1"]?.Type == JTokenType.Boolean
                && (bool)context["reliability_v1"];
            return owner;
        }

        /// <summary>
        /// Sends one action-stats event. The reply must echo the event's id, and its revision must
        /// be a JSON integer equal to the event's revision.
        /// </summary>
        internal async Task SendActionStatsAsync(JObject item,
                                                 CancellationToken cancel,
                                                 string connection)
        {
            JObject accepted = await ReportsAsync(null, new JObject {
                ["action"] = "action-stats",
                ["event"] = item
            }, cancel, connection).ConfigureAwait(false);
            if ((string)accepted["id"] != (string)item["id"] ||
                accepted["revision"]?.Type != JTokenType.Integer ||
                (long)accepted["revision"] != (int)item["revision"])
                throw InvalidResponse();
        }

        /// <summary>
        /// Sends a journey event with the same id and revision echo as action stats. The returned
        /// proof must be a well-formed SHA-256 only for the first revision of an install event; for
        /// other events it may be null.
        /// </summary>
        internal async Task<string> SendJourneyAsync(JObject item,
                                                     CancellationToken cancel,
                                                     string connection)
        {
            JObject accepted = await ReportsAsync(null, new JObject {
                ["action"] = "journey",
                ["event"] = item
            }, cancel, connection).ConfigureAwait(false);
            if ((string)accepted["id"] != (string)item["id"] ||
                accepted["revision"]?.Type != JTokenType.Integer ||
                (long)accepted["revision"] != (int)item["revision"])
                throw InvalidResponse();
            string proof = (string)accepted["proof"];
            if ((string)item["kind"] == "install" && (int)item["revision"] == 1 &&
                !Hashing.IsWellFormedSha256(proof)) throw InvalidResponse();
            return proof;
        }

        /// <summary>
        /// Sends a reliability bucket. The reply must echo the bucket id and revision as a JSON
        /// integer.
        /// </summary>
        internal async Task SendReliabilityAsync(HubReliability.Bucket bucket,
                                                 CancellationToken cancel,
                                                 string connection)
        {
            JObject accepted = await ReportsAsync(null, new JObject {
                ["action"] = "reliability",
                ["bucket"] = bucket.Payload()
            }, cancel, connection).ConfigureAwait(false);
            if ((string)accepted["bucket_id"] != bucket.Id ||
                accepted["revision"]?.Type != JTokenType.Integer ||
                (long)accepted["revision"] != bucket.Revision)
                throw InvalidResponse();
        }

        /// <summary>
        /// Submits a report. Success requires the server to echo the report id with status
        /// "received".
        /// </summary>
        internal async Task SendReportAsync(HubReport report, CancellationToken cancel,
                                            string connection = null)
        {
            JObject payload = ReportPayload(report);
            JObject accepted = await ReportsAsync(null, new JObject {
                ["action"] = "submit", ["report"] = payload
            }, cancel, connection).ConfigureAwait(false);
            if ((string)accepted["report_id"] != report.Id
                || (string)accepted["status"] != "received")
                throw InvalidResponse();
        }

        /// <summary>
        /// Validates a report and turns it into its wire JSON. Internal underscore members are
        /// removed. Optional parts are dropped or rewritten when their wire flag is not true, a
        /// null flag counting as false. Without the install flag, client-install becomes idle.
        /// Without the details flag, detail members are removed and actions are translated with
        /// HubReports.LegacyAction.
        /// </summary>
        internal static JObject ReportPayload(HubReport report)
        {
            HubReports.Validate(report);
            JObject payload = JObject.FromObject(report);
            payload.Remove("_timelineWire");
            payload.Remove("_incidentConnection");
            // Timeline is sent only when its flag is set.
            if (!report.TimelineWire.GetValueOrDefault()) payload.Remove("timeline");
            // A report with no verified history sends no member.
            if (!report.HistoryWire.GetValueOrDefault()) payload.Remove("history");
            if (!report.InstallWire.GetValueOrDefault())
            {
                // The install rewrite runs before the legacy translation, so the translation sees
                // idle rather than client-install.
                if (report.Action == "client-install")
                    payload["action"] = "idle";
                payload["diagnostics"] = report.Diagnostics.Replace(
                    "Last action: client-install", "Last action: none");
                var lines = payload["history"] as JArray;
                if (lines != null) for (int i = 0; i < lines.Count; i++)
                {
                    string line = (string)lines[i];
                    // A matching line is cut at its last " retries=" and renamed. "...
                    // client-install ok retries=2" becomes "... idle ok".
                    if (line.Contains(" client-install "))
                        lines[i] = line.Substring(0, line.LastIndexOf(" retries=",
                                StringComparison.Ordinal)).Replace(" client-install ", " idle ");
                }
            }
            if (!report.DetailsWire.GetValueOrDefault())
            {
                // Detail members that are only sent when the details flag is set.
                payload.Remove("webview");
                payload.Remove("game_exit");
                payload["action"] = HubReports.LegacyAction((string)payload["action"]);
                var lines = payload["history"] as JArray;
                // Apply the legacy action translation to every operation line.
                if (lines != null) for (int i = 0; i < lines.Count; i++)
                {
                    string line = (string)lines[i];
                    // Only lines starting with "Operation " are translated. The third
                    // space-separated word is taken as the action, so "Operation 12 accounts ok"
                    // translates "accounts".
                    if (!line.StartsWith("Operation ", StringComparison.Ordinal)) continue;
                    string[] words = line.Split(' ');
                    words[2] = HubReports.LegacyAction(words[2]);
                    lines[i] = string.Join(" ", words);
                }
            }
            // Internal flags are stripped after all the decisions above, which read them from the
            // report object rather than from the payload.
            payload.Remove("_detailsWire");
            payload.Remove("_installWire");
            payload.Remove("_historyWire");
            payload.Remove("_pendingOwner");
            payload.Remove("_connection");
            return payload;
        }
    }
}
