namespace Norrimex.Updater
{
    using System;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Threading;

    /// <summary>
    /// Small bounded GETs for signed documents and their signatures, and the
    /// request and read steps HttpFileFetcher shares. A status of 400 or more
    /// surfaces as an UpdateHttpException, which is a WebException carrying
    /// the HttpWebResponse, so a caller can tell a 404 from a failure.
    /// </summary>
    public static class HttpGet
    {
        // Bounds a silent host: the first for the answer, the second for each read.
        private const int ResponseTimeoutMs = 30000;
        private const int ReadTimeoutMs = 60000;
        private const int MaxRedirects = 5;
        private const int BufferBytes = 81920;

        private static readonly string DefaultAgent = AgentOf(typeof(HttpGet).Assembly.GetName());

        /// <summary>
        /// The body of url, refused when it is longer than limit. Without
        /// followRedirects a redirect is an error, so the bytes come from the
        /// address the caller checked and from nowhere else.
        /// </summary>
        public static byte[] Bytes(string url, int limit, IWebProxy proxy, CancellationToken cancel,
            bool followRedirects)
        {
            if (limit < 0) { throw new ArgumentOutOfRangeException("limit"); }
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                throw new ArgumentException("'" + url + "' is not an absolute address.", "url");
            }
            using (HttpWebResponse response = Open(uri, proxy, null, 0, followRedirects, cancel))
            {
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    throw new UpdateHttpException(url, (int)response.StatusCode);
                }
                if (response.ContentLength > limit)
                {
                    throw new InvalidDataException(url + " is larger than " + limit + " bytes.");
                }
                using (var body = new MemoryStream())
                {
                    ReadTo(response, body, limit, 0, null, cancel);
                    return body.ToArray();
                }
            }
        }

        /// <summary>
        /// Sends one GET and returns the answer for any status below 400.
        /// from above zero asks for the bytes from that offset on.
        /// </summary>
        internal static HttpWebResponse Open(Uri uri, IWebProxy proxy, string userAgent, long from,
            bool followRedirects, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = "GET";
            request.AllowAutoRedirect = followRedirects;
            if (followRedirects) { request.MaximumAutomaticRedirections = MaxRedirects; }
            request.Timeout = ResponseTimeoutMs;
            request.ReadWriteTimeout = ReadTimeoutMs;
            request.UserAgent = string.IsNullOrEmpty(userAgent) ? DefaultAgent : userAgent;
            // Null keeps the system proxy.
            if (proxy != null) { request.Proxy = proxy; }
            if (from > 0) { request.AddRange(from); }
            using (cancel.Register(request.Abort))
            {
                try
                {
                    return (HttpWebResponse)request.GetResponse();
                }
                catch (WebException) when (cancel.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancel);
                }
                catch (WebException error) when (error.Response is HttpWebResponse)
                {
                    var failed = (HttpWebResponse)error.Response;
                    throw new UpdateHttpException(uri.AbsoluteUri, (int)failed.StatusCode, failed);
                }
            }
        }

        /// <summary>
        /// Copies the body into target and returns the bytes copied. More than
        /// limit bytes is refused as soon as it is seen, so a host cannot fill
        /// the disk or memory. progress receives done plus the bytes so far.
        /// </summary>
        internal static long ReadTo(HttpWebResponse response, Stream target, long limit, long done,
            IProgress<long> progress, CancellationToken cancel)
        {
            byte[] buffer = new byte[BufferBytes];
            long copied = 0;
            // Closing the response is what ends a read that is blocked on the network.
            using (cancel.Register(response.Close))
            using (Stream body = response.GetResponseStream())
            {
                try
                {
                    int read;
                    while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (copied + read > limit)
                        {
                            throw new InvalidDataException(response.ResponseUri + " sent more than the expected "
                                + limit + " bytes.");
                        }
                        target.Write(buffer, 0, read);
                        copied += read;
                        if (progress != null) { progress.Report(done + copied); }
                    }
                }
                catch (Exception error) when (cancel.IsCancellationRequested && !(error is OperationCanceledException))
                {
                    throw new OperationCanceledException(cancel);
                }
            }
            return copied;
        }

        private static string AgentOf(AssemblyName name)
        {
            return name.Name + "/" + name.Version;
        }
    }
}
