/*
 * Produces a short plain-text diagnostics report for the launcher state. GameCrashSnapshots groups
 * clients by expansion and by where and at what generation they were last checked. It builds one
 * report per group with Build and pairs every client in the group with that shared report. Build
 * writes only fixed labels and whitelisted words, so unrecognised version, action or outcome
 * values appear as placeholders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Norrimex.Updater;

namespace GarveNia
{
    internal static class HubDiagnostics
    {
        internal static (string Folder, string Expansion, long? Generation, string Diagnostics)[]
            GameCrashSnapshots(IReadOnlyCollection<HubClient> clients,
                Func<HubClient, (bool Local, long? Generation)> lastChecked,
                string version, string action, string outcome, bool recovery)
            => clients.Select(client => new { Client = client, Checked = lastChecked(client) })
                .GroupBy(entry => (entry.Client.Expansion, entry.Checked.Local, entry.Checked.Generation))
                .SelectMany(group =>
                {
                    // Generations outside 1 to int.MaxValue become null, so a generation of 0 or
                    // below is reported as not checked.
                    long? generation = group.Key.Generation is long value && value > 0 && value <= int.MaxValue
                        ? group.Key.Generation : null;
                    // The state counts in each report cover all clients passed in, not only the
                    // clients in this group.
                    string diagnostics = Build(version, group.Key.Local, generation, action, outcome,
                        clients, recovery);
                    return group.Select(entry => (entry.Client.Folder, group.Key.Expansion, generation, diagnostics));
                }).ToArray();

        internal static string Build(string version, bool local, long? generation, string action,
            string outcome, IEnumerable<HubClient> clients, bool recovery)
        {
            var text = new StringBuilder("GarveNia diagnostics\r\n");
            Version parsedVersion;
            text.AppendLine("Version: " + (Version.TryParse(version, out parsedVersion) ? parsedVersion.ToString() : "unknown"));
            text.AppendLine("Update source: " + (local ? "development preview" : "signed player release"));
            // A null generation compares as false against 0, so it prints "not checked".
            text.AppendLine("Authenticated generation: " + (generation > 0 ? generation.ToString() : "not checked"));
            text.AppendLine("Last action: " + (new[] { "check", "update", "launch", "client-install" }.Contains(action) ? action : "none"));
            text.AppendLine("Result: " + (new[] { "working", "completed", "needs attention", "cancelled" }.Contains(outcome) ? outcome : "not checked"));
            text.AppendLine("Client-list recovery needed: " + (recovery ? "yes" : "no"));
            foreach (var state in new[] { "unchecked", "ready", "running", "checking", "updating",
                "update", "blocked", "missing", "error" })
                text.AppendLine(state + ": " + clients.Count(client => client.State == state));
            return text.ToString();
        }
    }
}
