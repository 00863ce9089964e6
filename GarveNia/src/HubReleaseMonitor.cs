/*
 * Accepts manifest fetch results only if they pass policy checks and never move backwards. It
 * remembers the highest accepted generation and the SHA-256 of its manifest. Observe returns true
 * only when a newer generation is accepted, or on the first acceptance if notifyFirst is set.
 */
using Norrimex.Updater;

namespace GarveNia;

// Retaining the old generation cannot authorize a previously received revision or a different artifact.
internal sealed class HubReleaseMonitor
{
    private readonly long minimumGeneration;
    private readonly string expansion;
    private long generation;
    private string? digest;

    internal HubReleaseMonitor(long minimumGeneration, string expansion = "vanilla")
    {
        this.minimumGeneration = minimumGeneration;
        this.expansion = GameExpansion.Require(expansion);
    }

    internal bool Observe(ManifestFetchResult result, bool notifyFirst = false)
    {
        // A failed fetch, a malformed digest, a generation below the floor, or a policy refusal
        // returns false and leaves the stored state untouched.
        if (result is null || !result.Ok || !Hashing.IsWellFormedSha256(result.Sha256)
            || result.Manifest.Generation < minimumGeneration
            || !HubReleasePolicy.AllowsLaunch(result.Manifest, expansion, out _))
        {
            return false;
        }

        long current = result.Manifest.Generation;
        // When the stored generation is 5, generation 4 is rejected, and generation 5 is rejected
        // unless its digest matches the stored one.
        if (digest is not null
            && (current < generation
                || (current == generation && !Hashing.ConstantTimeEquals(digest, result.Sha256))))
        {
            return false;
        }

        // A repeat of generation 5 with the same digest returns false, while generation 6 returns
        // true and replaces the stored pair.
        bool report = digest is null ? notifyFirst : current > generation;
        generation = current;
        digest = result.Sha256;
        return report;
    }
}
