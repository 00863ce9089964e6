/*
 * Declares reading a validated payload's visual catalogue into bytes, with cancellation.
 */
using System.IO.Compression;
using System.Threading;

namespace Norrimex.Updater
{
    internal interface IVisualCatalogueReader
    {
        byte[] ReadVisualCatalogue(ValidatedGraphicsPayload catalogue, CancellationToken cancel);
    }
}
