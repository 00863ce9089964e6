/*
 * Data types for a client folder search. Options bound the search's size, and each found client is
 * described by expansion, name, folder and layout. Progress snapshots share their fields with the
 * final result, which adds whether a starting folder was unavailable.
 */
using System;
using System.Collections.Generic;

namespace GarveNia
{
    public sealed class DiscoveredClient
    {
        public string Expansion { get; internal set; }
        public string Name { get; internal set; }
        public string Folder { get; internal set; }
        public string Layout { get; internal set; }
    }

    public sealed class DiscoveryOptions
    {
        public int MaxDirectories { get; set; } = 20000;
        public int MaxResults { get; set; } = 100;
        public int MaxDepth { get; set; } = 8;
        public TimeSpan MaxDuration { get; set; } = TimeSpan.FromSeconds(20);
    }

    public class DiscoveryProgress
    {
        public IList<DiscoveredClient> Clients { get; internal set; }
        public int DirectoriesScanned { get; internal set; }
        public int SkippedDirectories { get; internal set; }
        public string CurrentFolder { get; internal set; }
        public string Status { get; internal set; }
        public bool LimitReached { get; internal set; }
        public bool Cancelled { get; internal set; }
    }

    public sealed class DiscoveryResult : DiscoveryProgress
    {
        public bool RootUnavailable { get; private set; }
        /// <summary>
        /// True only when the search was not cancelled, was not cut short by a limit, and had every
        /// starting folder available.
        /// </summary>
        public bool Completed => !Cancelled && !LimitReached && !RootUnavailable;

        /// <summary>
        /// Counts one skipped folder. A skipped search root also marks the whole result as having
        /// an unavailable root.
        /// </summary>
        internal void SkipDirectory(bool isRoot)
        {
            SkippedDirectories++;
            if (isRoot) RootUnavailable = true;
        }
    }
}
