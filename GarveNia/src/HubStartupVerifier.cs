using System;
using System.Linq;

namespace GarveNia
{
    /// <summary>
    /// Puts what the deferred client pass found back into the library. The pass ran on a
    /// snapshot, so a client removed meanwhile is skipped rather than brought back.
    /// </summary>
    internal static class HubStartupVerifier
    {
        /// <summary>True when any client's state or detail changed, so the library needs saving.</summary>
        internal static bool Merge(HubLibrary library, HubClientIntegrity.Report report)
        {
            bool changed = false;
            foreach (HubClientIntegrity.Entry entry in report.Clients)
            {
                HubClient client = library.Clients.FirstOrDefault(candidate => candidate.Id == entry.Id);
                if (client == null || (client.State == entry.State && client.Detail == entry.Detail)) continue;
                client.State = entry.State;
                client.Detail = entry.Detail;
                changed = true;
            }
            return changed;
        }
    }
}
