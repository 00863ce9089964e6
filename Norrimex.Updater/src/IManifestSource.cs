/*
 * Declares a cancellable fetch of a manifest and its signature by URL.
 */
using System.Threading;

namespace Norrimex.Updater
{
    public interface IManifestSource
    {
        ManifestFetchResult Fetch(string manifestUrl, string signatureUrl, CancellationToken cancel);
    }
}
