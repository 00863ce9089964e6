/*
 * Declares fetching a URL into a destination file, with an expected size, byte-count progress and
 * cancellation. It also declares a resumable variant that continues into an already open partial
 * FileStream against an expected hash.
 */
using System;
using System.IO;
using System.Threading;

namespace Norrimex.Updater
{
    public interface IFileFetcher
    {
        /// <summary>
        /// Fetches <paramref name="url"/> to <paramref name="destinationPath"/>.
        /// </summary>
        void Fetch(string url, string destinationPath, long expectedSize,
                   IProgress<long> bytesWritten, CancellationToken cancel);
    }

    public interface IResumableFileFetcher : IFileFetcher
    {
        bool SupportsResume { get; }

        void FetchRemaining(string url, FileStream partial, long size, string expectedHash,
                            IProgress<long> progress, CancellationToken cancel);
    }
}
