/*
 * Updates a client and undoes any withdrawn graphics preference removal when the update leaves the
 * client unable to launch. If the first update reports withdrawn graphics, the preference is
 * removed and the update runs again. On cancellation or an unplayable result, Restore puts the
 * preference back, but only if the accepted release identity is unchanged. A client that was
 * playable beforehand is queued for a later check.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GarveNia
{
    /// <summary>Applies a client update and rolls back one-time graphics cleanup if the client is unusable.</summary>
    internal static class HubClientUpdate
    {
        internal static async Task<HubCheckResult> RunAsync(HubLibrary library, HubLaunchService launcher,
            HubClient client, CancellationToken token, System.Action<HubClient> checkLater = null)
        {
            var playableBefore = client.CanLaunch;
            var acceptedBefore = HubLaunchService.AcceptedReleaseIdentity(client.Folder);
            HubContentOptions.GraphicsPreference removed = null;
            HubCheckResult result;
            try
            {
                result = await launcher.UpdateAsync(client, token).ConfigureAwait(true);
                // A second update runs only when a preference was actually removed; the assignment
                // inside the condition records it for Restore.
                if (result.GraphicsWithdrawn &&
                    (removed = HubContentOptions.RemoveWithdrawn(library, client)) != null)
                {
                    result = await launcher.UpdateAsync(client, token).ConfigureAwait(true);
                }
            }
            catch (System.OperationCanceledException)
            {
                // Cancellation restores before rethrowing, so an interrupted retry does not lose
                // the preference.
                Restore(ref removed, acceptedBefore, client, library);
                if (playableBefore) checkLater?.Invoke(client);
                throw;
            }
            if (result.CanLaunch) return result;
            Restore(ref removed, acceptedBefore, client, library);
            if (playableBefore) checkLater?.Invoke(client);
            return result;
        }

        private static void Restore(ref HubContentOptions.GraphicsPreference removed, string acceptedBefore,
            HubClient client, HubLibrary library)
        {
            // A different accepted release means the update took hold, so the removal is kept;
            // nothing removed also means nothing to restore.
            if (removed == null ||
                HubLaunchService.AcceptedReleaseIdentity(client.Folder) != acceptedBefore)
                return;
            HubContentOptions.Restore(library, client, removed);
        }
    }
}
