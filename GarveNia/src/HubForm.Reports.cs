/*
 * Handles the launcher's problem reports, the administrator's diagnostics views and its storage
 * commands. PollReports collects crash snapshots from detected game folders and then sends any
 * queued reports for the signed-in account. SendProblem queues a manual report and sends it at
 * once. Every administrator request goes through PublisherReportRequest, which uses the account
 * generation and revocation counters to drop responses that arrive after a sign-in change. Each
 * view checks the shape of its response before storing it. Storage commands scan client folders on
 * a worker thread and hold `busy` and a status message while they run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        /// <summary>
        /// Serializer settings: camel-case property names, no embedded type names, nesting capped
        /// at 16 levels, and date-like strings kept as strings rather than parsed.
        /// </summary>
        private static readonly JsonSerializerSettings Json = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = 16,
            DateParseHandling = DateParseHandling.None
        };
        private async Task PollReports()
        {
            // A pass is skipped during smoke runs, during exit, while another pass is running, or
            // after the form's lifetime is cancelled. The `pollingReports` flag keeps passes from
            // overlapping.
            if (smokeDirectory != null || exiting || pollingReports || lifetime.IsCancellationRequested)
            {
                return;
            }
            pollingReports = true;
            // The source is read once, so the worker loop, the owner lookup and the flush all
            // watch the same cancellation for this pass.
            CancellationTokenSource attempt = reportsCancel;
            try
            {
                RefreshReportSnapshot();
                if (reports.Enabled)
                {
                    // In each snapshot tuple, Item1 is the crash folder and Items 2 to 4 are
                    // passed to the scanner unchanged.
                    var clients = HubDiagnostics.GameCrashSnapshots(library.Clients, launcher.LastDiagnosticRelease,
                        typeof(HubForm).Assembly.GetName().Version.ToString(),
                        diagnosticAction, diagnosticOutcome, library.LoadError != null);
                    // Folders are registered before the scan so the report store knows the current
                    // set even if the scan is cancelled.
                    reports.SetCrashFolders(clients.Select(c => c.Item1));
                    // Scanning runs off the UI thread. Retain is called first with the full folder
                    // set, then clients are collected one at a time, and the loop stops between
                    // clients once this pass is cancelled.
                    await Task.Run(async () =>
                    {
                        reports.WowScanner.Retain(clients.Select(c => c.Item1));
                        foreach (var detected in clients)
                        {
                            if (attempt.IsCancellationRequested)
                            {
                                break;
                            }
                            await reports.WowScanner.CollectAsync(reports, detected.Item1, detected.Item2,
                                detected.Item3, detected.Item4, attempt.Token).ConfigureAwait(false);
                        }
                    }, attempt.Token);
                }
                // Sending needs a connected account and at least one queued report. Crash
                // collection above runs even when signed out.
                if (!accounts.IsConnected || reports.Pending == 0)
                {
                    return;
                }
                // The connection key is captured before the owner lookup awaits. If the key
                // changes meanwhile, the owner is discarded so reports are not tied to a different
                // connection.
                string connection = accounts.ReportConnectionKey;
                string owner = await accounts.ReportOwnerAsync(attempt.Token);
                if (attempt.IsCancellationRequested || connection != accounts.ReportConnectionKey)
                {
                    return;
                }
                reportOwner = owner;
                reports.SetOwner(owner, connection);
                // Each queued report is sent through SendReportAsync, bound to the captured
                // connection. This background flush passes false for the flag that SendProblem
                // passes as true.
                await reports.FlushAsync(owner, (report, token) => accounts.SendReportAsync(report, token, connection),
                    attempt.Token, accounts.SupportsReportHistory, accounts.SupportsInstallReports,
                    accounts.SupportsReportDetails, false, accounts.SupportsIncidentTimeline);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            finally
            {
                // Cleared in finally, so a cancelled or failed pass does not block later passes.
                pollingReports = false;
                if (!exiting)
                {
                    PushState();
                }
            }
        }
        private async Task<object> SendProblem(JObject args)
        {
            // A manual report needs a signed-in account. Otherwise the 401-coded accounts error is
            // thrown before anything is queued.
            if (!accounts.IsConnected)
            {
                throw new HubAccountsException("Log in to the launcher to send a report.", 401);
            }
            string summary = (string)args["summary"];
            string description = (string)args["description"];
            RefreshReportSnapshot();
            // The connection, account generation and expansion are captured before any await, so
            // later checks can detect a sign-in or expansion change.
            string connection = accounts.ReportConnectionKey;
            int generation = accountGeneration;
            string reportExpansion = currentExpansion;
            if (args["firstLaunchClient"] != null)
            {
                // The first-launch check inspects a new HubClient built from copied folder and
                // expansion values on a worker thread. Afterwards, any change to sign-in,
                // generation, connection, expansion, the library entry or its folder rejects the
                // report, because the attached summary might describe the wrong client.
                var chosen = FindClient(new JObject { ["id"] = args["firstLaunchClient"] });
                string expansion = currentExpansion;
                string folder = chosen.Folder;
                string summaryText = await Task.Run(() => HubFirstLaunchCheck.Inspect(
                    new HubClient { Folder = folder, Expansion = expansion }));
                if (!LauncherSignedIn || generation != accountGeneration
                    || connection != accounts.ReportConnectionKey
                    || currentExpansion != expansion || library.Find(chosen.Id) != chosen
                    || chosen.Folder != folder)
                {
                    throw new InvalidOperationException("The selected client or sign-in changed. Reopen the report.");
                }
                description = HubFirstLaunchCheck.Attach(description, summaryText);
            }
            string incidentId = (string)args["incident"];
            // A timeline is attached only when the preview and receipt still match this connection
            // and expansion. A null result for a requested incident means the previewed timeline
            // is no longer current.
            List<string> snapshot = incidentId == null ? null
                : incidents.FromPreview(connection, reportExpansion, incidentId,
                    args["preview"], (string)args["receipt"]);
            if (incidentId != null && snapshot == null)
            {
                throw new InvalidOperationException("The selected timeline changed. Review it again before sending.");
            }
            // The report is queued locally with an id before any network call. ManualResult later
            // uses that id to tell whether the server received it.
            string id = reports.Manual(summary, description, currentExpansion,
                reportGeneration, reportDiagnostics, connection, snapshot);
            try
            {
                // The owner lookup and flush use the form's lifetime token rather than the polling
                // token, so a manual send is not stopped by the polling cancellation.
                string owner = await accounts.ReportOwnerAsync(lifetime.Token);
                if (generation != accountGeneration || connection != accounts.ReportConnectionKey)
                {
                    PushState();
                    return null;
                }
                reports.SetOwner(owner, connection);
                reportOwner = owner;
                await reports.FlushAsync(owner, (report, token) => accounts.SendReportAsync(report, token, connection),
                    lifetime.Token, accounts.SupportsReportHistory, accounts.SupportsInstallReports,
                    accounts.SupportsReportDetails, true, accounts.SupportsIncidentTimeline);
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
            // Checked again after the flush. If the account changed during sending, no result is
            // returned for the old connection.
            if (generation != accountGeneration || connection != accounts.ReportConnectionKey)
            {
                PushState();
                return null;
            }
            bool received;
            string message = reports.ManualResult(connection, out received, id);
            PushState();
            return new { id, received, message };
        }
        private void FinishClientDiagnostic(HubClient client, string id, string outcome, string code,
            Exception error = null, string action = null)
        {
            // The last checked release for the client's own expansion gives the fallback version
            // evidence.
            ManifestFetchResult check = launcher.ForExpansion(client.Expansion).LastCheckedRelease;
            string documentedAction = action ?? diagnosticAction;
            // Launch actions on a client that has already played use the played manifest as the
            // previous version. Otherwise the last checked manifest is used, or null. Example:
            // action "launch" with PlayedGeneration 12 records 12 and PlayedManifestSha256. Action
            // "update" with a checked manifest at generation 30 records 30 and that check's
            // SHA-256.
            bool playedEvidence = (documentedAction == "launch" || documentedAction == "profile-launch")
                && client.PlayedGeneration > 0;
            long? previousGeneration = playedEvidence
                ? (long?)client.PlayedGeneration : check != null && check.Manifest != null ? (long?)check.Manifest.Generation : null;
            string previousSha = playedEvidence ? client.PlayedManifestSha256 : check == null ? null : check.Sha256;
            // Successful outcomes record the code "none". A supplied exception still replaces the
            // code with FailureCode(error).
            if (outcome == "completed" || outcome == "needs-update")
            {
                code = "none";
            }
            operationHistory.Finish(id, outcome, error == null ? code : HubOperationHistory.FailureCode(error),
                previousGeneration, previousSha, client.DiagnosticFiles, client);
            string ignored;
            // Removes the in-progress diagnostic entry for this client whatever the outcome.
            clientDiagnostics.TryRemove(client.Id, out ignored);
            // Only failed operations outside smoke runs become queued reports, and they include
            // this operation's history entries.
            if (smokeDirectory != null || outcome != "failed")
            {
                return;
            }
            RefreshReportSnapshot();
            reports.CaptureOperation(action ?? diagnosticAction, client.Expansion, previousGeneration,
                error == null ? code : HubOperationHistory.FailureCode(error), reportDiagnostics,
                null, null, null, null, operationHistory.For(id), error);
        }
        private async Task<JObject> PublisherReportRequest(string view, JObject body, Action<JObject> accept,
            bool overview = false)
        {
            // Administrator views require CanPublish. The check is repeated after the await
            // because the account can change while the request is in flight.
            if (!CanPublish)
            {
                throw new InvalidOperationException("Reports require a connected administrator account.");
            }
            int generation = accountGeneration;
            long revocation = publisherRevocation;
            // Each request gets an increasing number. publisherDecision keeps the highest number
            // whose response was accepted.
            long request = ++publisherRequest;
            try
            {
                JObject response = await accounts.ReportsAsync(view, body, lifetime.Token, accounts.ReportConnectionKey);
                // A response is applied only if publishing is still allowed and neither the
                // account generation nor the revocation counter moved. Otherwise null is returned,
                // and callers treat null as "nothing applied".
                if (!CanPublish || generation != accountGeneration || revocation != publisherRevocation)
                {
                    return null;
                }
                // The accept callback validates and stores the response. If it throws, the catch
                // below handles that exception like a failed request.
                accept(response);
                publisherDecision = Math.Max(publisherDecision, request);
                PushState();
                return response;
            }
            catch (Exception e)
            {
                // Access is marked failed only when the account is unchanged and the status is not
                // 400, 404, 409, 413 or 422. Overview requests count only 401 or 403. Example: a
                // 500 on a player list counts, the same 500 on an overview does not, and a
                // validation IOException (no status) counts only for non-overview requests. The
                // error is always rethrown.
                int? denied = (e as HubAccountsException)?.StatusCode;
                if (generation == accountGeneration && (!overview || denied == 401 || denied == 403)
                    && denied != 400 && denied != 404 && denied != 409 && denied != 413 && denied != 422)
                {
                    PublisherAccessFailed(e, request);
                }
                PushState();
                throw;
            }
        }
        private async Task<object> LoadReportOverview(string view)
        {
            try
            {
                return await PublisherReportRequest("view=" + view, null, response =>
                {
                    if (view == "journey")
                    {
                        // The journey view must cover 7 days, carry a boolean partial flag, and
                        // hold five arrays of at most 500 entries each.
                        if ((int?)response["days"] != 7 || response["partial"]?.Type != JTokenType.Boolean
                            || new[] { "forms", "blockers", "install_cohorts", "late_firsts", "first_minute" }
                                .Any(key => !(response[key] is JArray list) || list.Count > 500))
                        {
                            throw new IOException("Invalid onboarding diagnostics.");
                        }
                    }
                    else
                    {
                    // Shared issues come under "issues" with at most 50 entries. Other views use
                    // "rows" with at most 500. All of them need an integer total, and shared,
                    // action-stats, releases and delivery also need a boolean partial flag.
                    bool shared = view == "shared";
                    JArray root = response[shared ? "issues" : "rows"] as JArray;
                    // Per-view rules: releases and delivery need 7 days plus string from/through
                    // bounds. Signins allows at most 14 rows. Each row has method browser or
                    // device, a string day, and six non-negative counters where created equals the
                    // other five summed (waiting 2, prepared 1, expired 0 and 1, redeemed 6 gives
                    // created 10). Release rows need a known kind and positive attempts equal to
                    // failed+completed+cancelled+unfinished. Delivery needs origin-only coverage
                    // and non-negative row counters. Action-stats rows need three object fields.
                    if (root == null || root.Count > (shared ? 50 : 500)
                        || ((shared || view == "action-stats" || view == "releases" || view == "delivery")
                            && response["partial"]?.Type != JTokenType.Boolean)
                        || response["total"]?.Type != JTokenType.Integer
                        || ((view == "releases" || view == "delivery")
                            && ((int?)response["days"] != 7 || response["from"]?.Type != JTokenType.String
                                || response["through"]?.Type != JTokenType.String))
                        || (view == "signins" && ((int?)response["days"] != 7 || root.Count > 14
                            || root.Any(r => !(new[] { "browser", "device" }.Contains((string)r["method"])
                                && r["day"]?.Type == JTokenType.String
                                && !new[]{"created","waiting","prepared","expired_before","expired_after","redeemed"}
                                    .Any(k => r[k]?.Type != JTokenType.Integer || (long)r[k] < 0)
                                && (long)r["created"] == (long)r["waiting"] + (long)r["prepared"] + (long)r["expired_before"] + (long)r["expired_after"] + (long)r["redeemed"]))))
                        || (view == "releases" && root.Any(r => !(new[]{"signed","older","test","unverified"}.Contains((string)r["kind"])
                            && r["attempts"]?.Type == JTokenType.Integer && (int)r["attempts"] > 0
                            && !new[]{"failed","completed","cancelled","unfinished"}.Any(k => r[k]?.Type != JTokenType.Integer || (int)r[k] < 0)
                            && (long)r["failed"] + (long)r["completed"] + (long)r["cancelled"] + (long)r["unfinished"] == (long)r["attempts"])))
                        || (view == "delivery" && (response["sources"]?.Type != JTokenType.Integer
                            || response["expected"]?.Type != JTokenType.Integer || (string)response["cache_coverage"] != "origin-only"
                            || root.Any(r => new[] { "redirects", "full", "partial_responses", "errors", "head", "other", "generation" }
                                .Any(k => r[k]?.Type != JTokenType.Integer || (long)r[k] < 0))))
                        || (view == "action-stats"
                            && ((int?)response["days"] != 7
                                || root.Any(r => !(r["stages"] is JObject) || !(r["stage_sessions"] is JObject)
                                    || !(r["stopped"] is JObject)))))
                    {
                        throw new IOException("Invalid diagnostics overview.");
                    }
                    }
                }, true);
            }
            catch (HubAccountsException e) when (e.StatusCode == 400 || e.StatusCode == 404)
            {
                // 400 and 404 mean the site lacks this view, so they become a friendlier message.
                throw new InvalidOperationException("This website does not yet provide the diagnostics overview.");
            }
        }
        private async Task<object> LookupReportReference(JObject args)
        {
            // The reference is trimmed, lower-cased and must be exactly eight hex characters. For
            // example, " AB12CD34 " becomes "ab12cd34".
            string reference = ((string)args["reference"] ?? "").Trim().ToLowerInvariant();
            if (!Regex.IsMatch(reference, "\\A[a-f0-9]{8}\\z"))
            {
                throw new ArgumentException("Enter the eight characters from the player's received report.");
            }
            try
            {
                return await PublisherReportRequest("view=reference&ref=" + reference, null, response =>
                {
                    string state = (string)response["state"];
                    // The response must echo the reference and use one of four states. "found"
                    // needs a report whose 32-hex-character id starts with the reference (8 + 24).
                    // Every other state must carry no report.
                    if ((string)response["reference"] == reference
                        && new[] { "found", "not-found", "ambiguous", "incomplete" }.Contains(state)
                        && (state == "found"
                            ? response["report"] is JObject found && Regex.IsMatch((string)found["id"] ?? "",
                                "\\A" + reference + "[a-f0-9]{24}\\z")
                            : response["report"] == null))
                    {
                        return;
                    }
                    throw new IOException("Invalid support-reference response.");
                }, true);
            }
            catch (HubAccountsException e) when (e.StatusCode == 400 || e.StatusCode == 404)
            {
                throw new InvalidOperationException("This website does not yet support report-reference lookup.");
            }
        }
        private async Task<object> LoadPlayerReports(JObject args)
        {
            string group = (string)args["group"];
            // Without a group, the user list is loaded (at most 200 entries) and any open group
            // view is cleared.
            if (group == null)
            {
                return await PublisherReportRequest("view=users", null, response =>
                {
                    JArray users = response["users"] as JArray;
                    if (users == null || users.Count > 200)
                    {
                        throw new IOException("Invalid report list.");
                    }
                    reportUsers = users;
                    reportView = null;
                });
            }
            // A group is "p" plus a positive integer of up to 19 digits with no leading zero, "g"
            // plus 32 hex characters, or "s" plus one hex character. The value is also
            // URI-escaped.
            if (!Regex.IsMatch(group, "\\A(?:p[1-9][0-9]{0,18}|g[a-f0-9]{32}|s[a-f0-9])\\z"))
            {
                throw new ArgumentException("Choose a player report group.");
            }
            return await PublisherReportRequest("view=reports&group=" + Uri.EscapeDataString(group), null,
                response =>
                {
                    // The response must echo the requested group and hold at most 100 issues
                    // before it replaces the open view.
                    if ((string)response["group"] == group && response["issues"] is JArray issues
                        && issues.Count <= 100)
                    {
                        reportView = response;
                        return;
                    }
                    throw new IOException("Invalid player reports.");
                });
        }
        private async Task<object> ChangeReportStatus(JObject args)
        {
            // A status change posts a body with no view. The server must echo the requested status
            // string.
            JObject result = await PublisherReportRequest(null, new JObject
            {
                ["action"] = "status",
                ["group"] = args["group"],
                ["fingerprint"] = args["fingerprint"],
                ["status"] = args["status"]
            }, response =>
            {
                if (response["status"]?.Type != JTokenType.String || (string)response["status"] != (string)args["status"])
                {
                    throw new IOException("Invalid report status response.");
                }
            });
            // A stale response (account changed) returns null and skips the reload.
            if (result == null)
            {
                return null;
            }
            // On success, that group's report list is reloaded so it shows the new status.
            await LoadPlayerReports(new JObject { ["group"] = args["group"] });
            return result;
        }
        private void ClearReportAccount()
        {
            // Clears incident and report data tied to the previous account and unbinds action
            // statistics from any connection.
            startupIncident = null;
            if (incidents != null)
            {
                incidents.Clear();
            }
            reports?.ForgetIncidentReports();
            ResetActionTransport();
            actionStats?.BindConnection(null);
            // A new reliability source, linked to the form's lifetime, replaces the cancelled one
            // only if one existed, so later work can start again.
            CancellationTokenSource oldReliability = reliabilityCancel;
            if (oldReliability != null)
            {
                oldReliability.Cancel();
                oldReliability.Dispose();
                reliabilityCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            }
            reportOwner = null;
            // An empty owner with no connection leaves queued reports unassigned until the next
            // owner lookup.
            reports.SetOwner("", null);
            reportUsers = new JArray();
            reportView = null;
        }
        /// <summary>
        /// Shutdown order: unhook the unhandled-exception handler, cancel action work, stop the
        /// report timer, then cancel report polling and reliability work.
        /// </summary>
        private void DisposeReports()
        {
            if (reportFatalHandler != null)
            {
                AppDomain.CurrentDomain.UnhandledException -= reportFatalHandler;
            }
            if (actionCancel != null)
            {
                actionCancel.Cancel();
                actionCancel.Dispose();
                actionCancel = null;
            }
            reportsTimer.Stop();
            reportsTimer.Dispose();
            if (reportsCancel != null)
            {
                reportsCancel.Cancel();
            }
            CancellationTokenSource oldReliability = reliabilityCancel;
            // The field is cleared before the old source is cancelled and disposed, so it never
            // holds a disposed source afterwards.
            reliabilityCancel = null;
            if (oldReliability != null)
            {
                oldReliability.Cancel();
                oldReliability.Dispose();
            }
        }
        /// <summary>
        /// Copies and installs live under the data directory. The cache and user profile folders
        /// are also scanned.
        /// </summary>
        private HubStorageList.Places StoragePlaces()
        {
            return new HubStorageList.Places
            {
                Copies = Path.Combine(dataDirectory, "ClientCopies"),
                Installs = Path.Combine(dataDirectory, "ClientInstalls"),
                Cache = payloadCacheDirectory,
                Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
        }
        /// <summary>
        /// The predicate uses a snapshot taken now: the publishing flag, tracked process ids, and
        /// each client id's state (the first entry wins for duplicate ids). A client is busy while
        /// publishing, while tracked as running, while in a running, checking or updating state, or
        /// while a game process runs from its folder.
        /// </summary>
        private Func<HubClient, bool> StorageIdle()
        {
            bool working = publisherWorking;
            HashSet<string> running = new HashSet<string>(processes.Keys);
            Dictionary<string, string> states = library.Clients.GroupBy(client => client.Id)
                .ToDictionary(group => group.Key, group => group.First().State);
            return client =>
            {
                if (working || running.Contains(client.Id))
                {
                    return false;
                }
                string state;
                if (states.TryGetValue(client.Id, out state)
                    && (state == "running" || state == "checking" || state == "updating"))
                {
                    return false;
                }
                string ignored;
                return !GameProcess.IsRunningFrom(client.Folder, out ignored);
            };
        }
        private async Task<List<HubStorageList.Item>> ScanStorage(Func<HubClient, bool> idle)
        {
            // The client list is copied on the UI thread before the scan moves to a worker thread.
            List<HubClient> clients = library.Clients.ToList();
            HubStorageList.Places places = StoragePlaces();
            return await Task.Run(() => HubStorageList.Scan(clients, places, idle, lifetime.Token));
        }
        private async Task<object> StorageCommand(string command, JObject args)
        {
            if (library.LoadError != null)
            {
                throw new InvalidOperationException("Recover your client list first.");
            }
            // The idle predicate is built before `busy` is set, so the form's own storage work is
            // not counted as activity.
            RequireIdle(false);
            var idle = StorageIdle();
            string previous = status;
            bool keep = false;
            busy = true;
            status = "Checking storage…";
            PushState();
            try
            {
            // Every command rescans first, so removal and adding act on current disk contents
            // rather than an older list.
            var scanned = await ScanStorage(idle);
            if (command == "storageList")
            {
                return scanned;
            }
            // Ids are matched against the fresh scan. A missing id means the item changed since
            // the user last saw the list.
            var item = scanned.FirstOrDefault(entry => entry.Id == (string)args["id"])
                ?? throw new InvalidOperationException("This item changed. Check storage again.");
            if (command == "storageRemove")
            {
                var clients = library.Clients.ToList();
                status = "Removing " + item.Label + "…";
                PushState();
                await Task.Run(() => HubStorageList.Remove(item, clients, idle));
                status = "Removed " + item.Label + ".";
            }
            else if (command == "storageAdd")
            {
                // Only finished items marked addable can join the client list.
                if (!item.CanAdd || item.Finished == null)
                {
                    throw new InvalidOperationException("This item cannot be added.");
                }
                var added = await AddFinishedClient(item.Finished);
                status = added.Name + " is in your client list. Checking its files next…"
                    + (added.ScalingPending ? " Use Update to finish Windows scaling." : "");
            }
            else
            {
                throw new InvalidOperationException("Unknown storage action.");
            }
            // `keep` is set only after a remove or add succeeds. A plain list, an error or an
            // unknown command restores the previous status in finally.
            keep = true;
            // The final rescan uses a new idle predicate, because the action may have changed
            // processes or client states.
            return await ScanStorage(StorageIdle());
            }
            finally
            {
                if (!keep)
                {
                    status = previous;
                }
                busy = false;
                PushState();
            }
        }
        /// <summary>
        /// Holds the added client's name and whether Windows scaling still needs an update, for the
        /// status message.
        /// </summary>
        private sealed class AddedClient
        {
            internal string Name;
            internal bool ScalingPending;
        }
        private bool ActionsAvailable()
        {
            // Actions are allowed only when startup is finished and no other work is running: no
            // busy task, publishing, authorization, account refresh, discovery or launcher update
            // check, and the client list loaded without error.
            return ready && !busy && !publisherWorking && authorization == null && !refreshingAccounts
                && !discoveryRunning && !pollingHubUpdate && library.LoadError == null;
        }
    }
}
