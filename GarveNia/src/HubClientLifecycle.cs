/*
 * Turns each client's State string and flags into status text and client lists for the hub.
 * CheckSummary counts clients by state and returns either one uniform message or a joined tally.
 * ManualGroupFeedback wraps it for the selected clients of one expansion, preferring a group
 * message, then the first per-client failure. RequiredUpdates and StoppedExternal select clients
 * by state. GameClosed returns a client to "unchecked" so it must be checked again before
 * launching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norrimex.Updater;
namespace GarveNia {
// Keeps Check-all wording consistent across group and client buttons.
internal static class HubClientLifecycle {
    /// <summary>
    /// A "ready" client counts as ready only with CanLaunch set; without it, it falls into
    /// unverified, as do "unchecked" and any other state. Example with four clients (two ready, one
    /// "update", one "unchecked"): none of the uniform cases match, so the result is "2 ready · 1
    /// to update · 1 unverified." An empty collection matches the first test and reports all ready.
    /// </summary>
    internal static string CheckSummary(IReadOnlyCollection<HubClient> clients) {
        int running=clients.Count(client => client.State=="running");
        int ready=clients.Count(client => client.State=="ready" && client.CanLaunch);
        int unavailable=clients.Count(client => client.State=="missing");
        int update=clients.Count(client => client.State=="update");
        int unverified=clients.Count - running - ready - unavailable - update;
        if(ready==clients.Count) return "All checked clients are ready.";
        if(running==clients.Count) return running==1?"1 client is already running.":running + " clients are already running.";
        if(unavailable==clients.Count) return "The client folder is unavailable. Reconnect its drive, then choose Check again.";
        // An all-"unchecked" group would also satisfy the unverified test below, so this test must
        // stay above it.
        if(clients.All(client => client.State=="unchecked")) return "Choose Check to verify the required files.";
        if(unverified==clients.Count) return "One or more clients could not be verified. Open Check status for details.";
        if(update==clients.Count) return update + (update==1?" client requires":" clients require") + " an update. Open Require update for details.";
        List<string> parts=new List<string>();
        if(ready > 0) parts.Add(ready + " ready");
        if(running > 0) parts.Add(running + " already running");
        if(unavailable > 0) parts.Add(unavailable + (unavailable==1?" folder unavailable":" folders unavailable"));
        if(update > 0) parts.Add(update + " to update");
        if(unverified > 0) parts.Add(unverified + " unverified");
        return string.Join(" · ", parts) + ".";
    }

    // Ready clients must still join a required update after their assets check.
    internal static List<HubClient> RequiredUpdates(IEnumerable<HubClient> clients) {
        // Two cases qualify: a blocked "update" client, or a launchable "ready" client that has
        // both an update and a visual update waiting.
        return clients.Where(client =>
            (client.State=="update" && !client.CanLaunch && client.UpdateAvailable) ||
            (client.State=="ready" && client.CanLaunch && client.UpdateAvailable && client.VisualUpdateAvailable))
            .ToList();
    }

    // Running clients started outside this launcher may still be foreign.
    internal static List<string> StoppedExternal(
        IEnumerable<HubClient> clients,
        IEnumerable<string> owned,
        Func<string,bool> running) {
        // Owned IDs compare ordinally. The running callback is only called for "running" clients
        // this launcher does not own, and the result lists those whose folder no longer runs.
        HashSet<string> own=new HashSet<string>(owned, StringComparer.Ordinal);
        return clients.Where(c => c.State=="running" && !own.Contains(c.Id))
            .Where(c => !running(c.Folder))
            .Select(c => c.Id).ToList();
    }

    // A disconnected saved client returns to Check and cannot launch.
    internal static void GameClosed(HubClient client) {
        // Clearing CanLaunch, ProfileLogin and Requirements forces a full check before the next
        // launch.
        client.State="unchecked";
        client.CanLaunch=false;
        client.UpdateAvailable=false;
        client.RepairAvailable=false;
        client.ProfileLogin=null;
        client.Requirements=HubRequirement.Unknown();
        client.TweaksAvailable=false;
        client.TweakReason="Check the client again to see its current options.";
        client.Detail="Game closed. Checking the required files before the next launch.";
    }

    // When every shown client changes together, say that once and let
    // each row retain any individual failure.
    internal sealed class ManualGroupFeedback {
        private readonly HashSet<string> affected;
        private readonly IReadOnlyDictionary<string,string> failures;
        private readonly string groupMessage;
        internal ManualGroupFeedback(
            IEnumerable<HubClient> clients,
            IReadOnlyDictionary<string,string> failures,
            string groupMessage) {
            // The affected IDs are fixed here; later changes to the clients do not alter which set
            // the group message covers.
            affected=new HashSet<string>(clients.Select(client => client.Id),
                StringComparer.Ordinal);
            this.failures=failures;
            this.groupMessage=groupMessage;
        }
        internal string For(IEnumerable<HubClient> library, string expansion) {
            var visible=library.Where(client => client.Selected &&
                GameExpansion.Require(client.Expansion)==expansion).ToList();
            // No selected client of this expansion: the text depends on whether the expansion has
            // any clients at all.
            if(visible.Count==0) {
                bool hasExpansion=library.Any(client => GameExpansion.Require(client.Expansion)==expansion);
                return hasExpansion ? "Select a client below, or choose a launch profile." : "Add a client to get started.";
            }
            // The group message applies only when the visible IDs are exactly the affected set.
            // Otherwise the first non-empty failure in library order wins, and only then the
            // summary.
            if(groupMessage!=null && affected.SetEquals(visible.Select(client => client.Id))) return groupMessage;
            foreach(var client in visible) {
                string failure;
                if(failures.TryGetValue(client.Id, out failure) && !string.IsNullOrEmpty(failure)) return failure;
            }
            return CheckSummary(visible);
        }
    }
}
}
