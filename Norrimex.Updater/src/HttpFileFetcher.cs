namespace Norrimex.Updater
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Threading;

    /// <summary>
    /// Downloads release payloads over HTTPS from the payload origins only.
    /// Redirects are followed by hand, one hop at a time, and every hop must
    /// be on an allowed origin too, so a host outside the set never serves a
    /// byte. The size is enforced here; the caller checks the hash.
    /// </summary>
    public sealed class HttpFileFetcher : IResumableFileFetcher
    {
        private const int MaxHops = 5;

        private readonly ReleaseOrigin.Set origins;
        private readonly IWebProxy proxy;
        private readonly string userAgent;

        public HttpFileFetcher(ReleaseOrigin.Set origins, IWebProxy proxy, string userAgent)
        {
            if (origins == null) { throw new ArgumentNullException("origins"); }
            this.origins = origins;
            this.proxy = proxy;
            this.userAgent = userAgent;
        }

        /// <summary>
        /// Resuming asks for a byte range; a host that ignores it sends the
        /// whole file, which FetchRemaining takes from the start.
        /// </summary>
        public bool SupportsResume { get { return true; } }

        /// <summary>
        /// True when url is an address on one of the payload origins.
        /// </summary>
        public static bool IsAllowedHop(string url, ReleaseOrigin.Set origins, out string reason)
        {
            reason = null;
            if (origins == null) { reason = "no release origins are configured"; return false; }
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                reason = "'" + url + "' is not an absolute address";
                return false;
            }
            if (!origins.AllowsPayload(url))
            {
                reason = uri.Scheme + "://" + uri.Authority + " is not an allowed release origin";
                return false;
            }
            return true;
        }

        public void Fetch(string url, string destinationPath, long expectedSize,
                          IProgress<long> bytesWritten, CancellationToken cancel)
        {
            if (string.IsNullOrEmpty(destinationPath)) { throw new ArgumentNullException("destinationPath"); }
            if (expectedSize < 0) { throw new ArgumentOutOfRangeException("expectedSize"); }
            using (HttpWebResponse response = Follow(url, 0, cancel))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new UpdateHttpException(url, (int)response.StatusCode);
                }
                RequireLength(response, expectedSize, url);
                using (var file = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    long written = HttpGet.ReadTo(response, file, expectedSize, 0, bytesWritten, cancel);
                    if (written != expectedSize)
                    {
                        throw new IOException("The download of " + url + " ended after " + written + " of "
                            + expectedSize + " bytes.");
                    }
                }
            }
        }

        /// <summary>
        /// Appends the rest of the file to partial, from its current length up
        /// to size. A short transfer leaves what arrived: the caller keeps it
        /// for the next attempt and checks the finished file against
        /// expectedHash itself, so the hash is not needed to fetch.
        /// </summary>
        public void FetchRemaining(string url, FileStream partial, long size, string expectedHash,
                                   IProgress<long> progress, CancellationToken cancel)
        {
            if (partial == null) { throw new ArgumentNullException("partial"); }
            long from = partial.Length;
            if (from > size)
            {
                throw new InvalidDataException("The partial download is longer than the file it is part of.");
            }
            if (from == size) { return; }
            using (HttpWebResponse response = Follow(url, from, cancel))
            {
                long start;
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    start = RangeStart(response);
                    if (start != from)
                    {
                        throw new InvalidDataException(url + " resumed at byte " + start + " instead of " + from + ".");
                    }
                }
                else if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The host ignored the range and sends the whole file, so the kept bytes go.
                    start = 0;
                    partial.SetLength(0);
                }
                else
                {
                    throw new UpdateHttpException(url, (int)response.StatusCode);
                }
                RequireLength(response, size - start, url);
                partial.Position = start;
                HttpGet.ReadTo(response, partial, size - start, start, progress, cancel);
            }
        }

        /// <summary>
        /// The answer for url or the address its redirects lead to, each hop
        /// checked against the origins before it is requested.
        /// </summary>
        private HttpWebResponse Follow(string url, long from, CancellationToken cancel)
        {
            string current = url;
            for (int hop = 0; ; hop++)
            {
                string reason;
                if (!IsAllowedHop(current, origins, out reason))
                {
                    throw new InvalidDataException("The download address was refused: " + reason + ".");
                }
                HttpWebResponse response = HttpGet.Open(new Uri(current), proxy, userAgent, from, false, cancel);
                int status = (int)response.StatusCode;
                if (status != 301 && status != 302 && status != 303 && status != 307 && status != 308)
                {
                    return response;
                }
                string location = response.Headers[HttpResponseHeader.Location];
                response.Close();
                Uri next;
                if (hop == MaxHops || string.IsNullOrEmpty(location)
                    || !Uri.TryCreate(new Uri(current), location, out next))
                {
                    throw new UpdateHttpException(current, status);
                }
                current = next.AbsoluteUri;
            }
        }

        /// <summary>
        /// A declared length that differs from what is expected fails before
        /// any byte is written. Hosts that declare none are bounded while reading.
        /// </summary>
        private static void RequireLength(HttpWebResponse response, long expected, string url)
        {
            if (response.ContentLength >= 0 && response.ContentLength != expected)
            {
                throw new InvalidDataException(url + " offers " + response.ContentLength + " bytes, "
                    + expected + " were expected.");
            }
        }

        /// <summary>
        /// The first byte of a "Content-Range: bytes first-last/total" answer.
        /// </summary>
        private static long RangeStart(HttpWebResponse response)
        {
            string range = response.Headers[HttpResponseHeader.ContentRange];
            long start;
            if (range != null && range.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase))
            {
                string rest = range.Substring(6).Trim();
                int dash = rest.IndexOf('-');
                if (dash > 0 && long.TryParse(rest.Substring(0, dash), NumberStyles.None,
                    CultureInfo.InvariantCulture, out start))
                {
                    return start;
                }
            }
            throw new InvalidDataException(response.ResponseUri + " sent a partial answer without a usable range.");
        }
    }
}
