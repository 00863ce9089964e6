using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// The quick pass over clients whose check was deferred (a game closed, a client was added):
    /// is the game still running from the folder, and is the folder still a usable client. Only
    /// the file check itself can make a client ready again.
    /// </summary>
    internal static class HubClientIntegrity
    {
        internal sealed class Entry
        {
            internal string Id { get; set; }
            /// <summary>"running", "missing" or "unchecked", as HubClient.State uses them.</summary>
            internal string State { get; set; }
            internal string Detail { get; set; }
        }

        internal sealed class Report
        {
            internal List<Entry> Clients { get; } = new List<Entry>();
        }

        /// <summary>
        /// Reads nothing but the clients named; an id no longer in the library is skipped.
        /// Cancellation throws between clients.
        /// </summary>
        internal static Report ProcessClients(HubLibrary library, CancellationToken cancel, IEnumerable<string> ids)
        {
            var report = new Report();
            foreach (string id in ids.Distinct(StringComparer.Ordinal))
            {
                cancel.ThrowIfCancellationRequested();
                HubClient client = library.Clients.FirstOrDefault(candidate => candidate.Id == id);
                if (client == null) continue;
                string reason;
                if (GameProcess.IsRunningFrom(client.Folder, out reason))
                {
                    report.Clients.Add(new Entry { Id = id, State = "running", Detail = reason ?? "World of Warcraft is running." });
                    continue;
                }
                try
                {
                    HubLibrary.ValidateFolder(client.Folder, client.Expansion);
                    report.Clients.Add(new Entry { Id = id, State = "unchecked", Detail = "Check the required files before the next launch." });
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                    || error is InvalidOperationException || error is ArgumentException)
                {
                    report.Clients.Add(new Entry { Id = id, State = "missing", Detail = error.Message });
                }
            }
            return report;
        }
    }
}
