/*
 * Declares a cancellable fetch that yields a HubPackageFetch result.
 */
using System.Threading;

namespace Norrimex.Updater
{
    public interface IHubPackageSource
    {
        HubPackageFetch Fetch(CancellationToken cancel);
    }
}
