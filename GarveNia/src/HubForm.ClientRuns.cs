/*
 * Launches, checks and updates game clients and watches their progress. A profile inspection
 * resolves each slot's client, account and character and reports whether a saved sign-in could be
 * prepared. A profile launch prepares and applies those sign-ins, then hands the clients to
 * RunClients, which re-validates each slot before it starts. RunClients and RunClientBatch are the
 * shared path for single clients and groups: they reload the update source, open per-expansion
 * batch scopes, walk the clients in order, and record measurements, diagnostics and status. Fields
 * such as busy, completed, processes and launchedInBatch are shared across these methods, and
 * ClientStatusChanged pushes progress to the UI thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Norrimex.Updater;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {

        /// <summary>
        /// Reports, for each slot of a profile, whether it could launch now and why not, without
        /// writing anything. Preparation runs on the thread pool against a snapshot of running
        /// client ids, so a game that starts or stops meanwhile is not reflected. The detail text
        /// checks in a fixed order: prepared, then client files not ready, then already running,
        /// then the preparer's own reason.
        /// </summary>
        private async Task<object> InspectProfile(string id)
        {
            // The shared fields are copied to locals before the first await, so the rest of the
            // method keeps using the same store and vault even if the fields are replaced
            // meanwhile.
            HubLaunchProfiles store = profiles;
            HubGameCredentials vault = gameCredentials;
            HubAccountDirectory directory = await LoadProfileDirectory();
            var slots = store.Resolve(store.Find(id), library, directory);
            var running = new HashSet<string>(processes.Keys);
            return await Task.Run(() => slots.Select(
                delegate(HubResolvedLaunchSlot slot)
                {
                    HubSavedLogin.Plan plan = null;
                    string planDetail = null;
                    HubClient client = slot.Client;
                    string password;
                    vault.TryGet(slot.Account.Id, slot.Account.Username, out password);
                    // When the slot has no character, or the character has no realm name, a fixed
                    // default realm name is passed.
                    bool ready = client.CanLaunch && !running.Contains(client.Id) && HubSavedLogin.TryPrepare(client.Folder, slot.Account.Username, slot.Character == null ? null : slot.Character.Name, password, client.ProfileLogin, typeof(HubForm).Assembly.GetName().Version, out plan, out planDetail, client.Expansion, websiteEnvironment.IsDevelopment, slot.Character?.RealmName ?? "Norrimex TBC");
                    return new
                    {
                        clientId = client.Id,
                        ready = ready,
                        launcherUpdateRequired = ProfileLoginReview.RequiresLauncherUpdate(client.ProfileLogin, typeof(HubForm).Assembly.GetName().Version),
                        detail = ready ? "Game sign-in prepared; the password is checked only when the client connects." : !client.CanLaunch ? "Check or update the required client files first." : running.Contains(client.Id) ? "This client is already running." : planDetail
                    };
                }).ToList(), lifetime.Token);
        }

        /// <summary>
        /// Prepares saved sign-ins for every slot of a profile, applies them, and launches the
        /// clients through RunClients. It returns null when every client started, and otherwise an
        /// object carrying the stop message. The finally block undoes applied sign-ins for clients
        /// that did not end up running, in reverse order of application.
        /// </summary>
        private async Task<object> LaunchProfile(string id)
        {
            HubLaunchProfiles store = profiles;
            HubGameCredentials vault = gameCredentials;

            // The linked source ends when either this operation or the form's lifetime is
            // cancelled. It is passed to RunClients as profileOperation, so the batch neither
            // disposes it nor swallows its errors.
            CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            BeginClientOperation(operation, null);
            busy = true;
            status = "Checking launch profile…";
            PushState();
            // Each applied plan is paired with its client id, so the finally block can skip
            // restoring a plan whose client now has a tracked process.
            List<KeyValuePair<HubSavedLogin.Plan, string>> applied = new List<KeyValuePair<HubSavedLogin.Plan, string>>();
            List<HubClient> measuredTargets = new List<HubClient>();
            try
            {
                // Only registered clients named by the profile's slots are measured. Slots whose
                // client is not in the library are left out here.
                var clientIds = new HashSet<string>(store.Find(id).Slots.Select(s => s.ClientId));
                measuredTargets.AddRange(library.Clients.Where(client => clientIds.Contains(client.Id)));
                BeginMeasuredClients(measuredTargets, new[] { "launch" });
                HubAccountDirectory directory = await LoadProfileDirectory(operation.Token);
                var slots = store.Resolve(store.Find(id), library, directory);
                var running = new HashSet<string>(processes.Keys);
                // All plans are prepared before any is applied. A slot that is not ready, already
                // running or fails to prepare aborts the whole group with nothing written.
                List<HubSavedLogin.Plan> plans = await Task.Run(delegate()
                {
                    var preparedPlans = new List<HubSavedLogin.Plan>();
                    foreach (HubResolvedLaunchSlot slot in slots)
                    {
                        if (!slot.Client.CanLaunch || running.Contains(slot.Client.Id))
                        {
                            throw new InvalidOperationException(slot.Client.Name +
                                " must be ready and stopped before this group can launch.");
                        }
                        string canonicalFolder = HubLibrary.ValidateFolderForPlay(
                            slot.Client.Folder, slot.Client.Expansion);
                        // A trailing separator is trimmed and case is ignored before comparing.
                        // For example, a stored folder that ends in a separator and differs only
                        // in case from the validated folder still matches, while any other
                        // difference aborts the profile.
                        if (!string.Equals(
                            canonicalFolder,
                            slot.Client.Folder.TrimEnd(Path.DirectorySeparatorChar),
                            StringComparison.OrdinalIgnoreCase))
                            throw new IOException(
                                "A registered client folder changed while preparing the profile.");
                        HubSavedLogin.Plan plan;
                        string planDetail;
                        string password;
                        vault.TryGet(
                            slot.Account.Id,
                            slot.Account.Username,
                            out password);
                        if (!HubSavedLogin.TryPrepare(
                            canonicalFolder,
                            slot.Account.Username,
                            slot.Character == null
                                ? null
                                : slot.Character.Name,
                            password,
                            slot.Client.ProfileLogin,
                            typeof(HubForm).Assembly.GetName().Version,
                            out plan,
                            out planDetail,
                            slot.Client.Expansion,
                            websiteEnvironment.IsDevelopment,
                            slot.Character?.RealmName ?? "Norrimex TBC"))
                        {
                            throw new InvalidOperationException(
                                slot.Client.Name + ": " + planDetail);
                        }
                        // The account generation is captured per plan. StillAuthorized turns false
                        // once the launcher signs out, the generation moves on, or this operation
                        // or the form's lifetime is cancelled.
                        int preparedGeneration = accountGeneration;
                        plan.StillAuthorized = delegate()
                        {
                            return LauncherSignedIn &&
                                preparedGeneration == accountGeneration &&
                                !operation.IsCancellationRequested &&
                                !lifetime.IsCancellationRequested;
                        };
                        preparedPlans.Add(plan);
                    }
                    return preparedPlans;
                }, operation.Token);
                // Sign-in is re-checked after the background preparation, because the user could
                // have signed out while it ran.
                HubSignInGate.RequireCommand(LauncherSignedIn, "profileLaunch");
                store.Resolve(store.Find(id), library, await LoadProfileDirectory(operation.Token));
                // Plans are applied in slot order, so planIndex also indexes slots. Plans for the
                // "tbc" expansion are not applied here but are still recorded in applied.
                for (int planIndex = 0; planIndex < plans.Count; planIndex++)
                {
                    operation.Token.ThrowIfCancellationRequested();
                    HubSavedLogin.Plan plan = plans[planIndex];
                    string detail;
                    if (plan.Expansion != "tbc" && !HubSavedLogin.Apply(plan, out detail))
                        throw new InvalidOperationException(detail);
                    applied.Add(new KeyValuePair<HubSavedLogin.Plan, string>(plan, slots[planIndex].Client.Id));
                }
                // busy is cleared before handing off, because RunClients begins with RequireIdle,
                // and RunClientBatch sets busy again itself.
                busy = false;
                // The same set is stored in launchedInBatch. RunClientBatch adds each started
                // client to it, and it is read afterwards to find clients that did not start.
                var launched = launchedInBatch = new HashSet<string>(StringComparer.Ordinal);
                await RunClients(
                    ClientAction.Launch,
                    slots.Select(slot => slot.Client).ToList(),
                    applied.ToDictionary(
                        entry => entry.Value,
                        entry => entry.Key),
                    null,
                    async delegate(HubClient client)
                    {
                        HubLaunchProfiles liveProfiles = store;
                        HubLaunchProfile liveProfile = store.Find(id);
                        HubLibrary liveLibrary = library;
                        HubResolvedLaunchSlot expected = slots.Single(
                            candidate => candidate.Client.Id == client.Id);
                        List<HubResolvedLaunchSlot> liveSlots = liveProfiles.Resolve(
                            liveProfile,
                            liveLibrary,
                            await LoadProfileDirectory(operation.Token));
                        HubResolvedLaunchSlot liveSlot = liveSlots.SingleOrDefault(
                            candidate => candidate.Client.Id == client.Id);
                        if (liveSlot == null ||
                            liveSlot.Account.Id != expected.Account.Id ||
                            liveSlot.Account.Username != expected.Account.Username ||
                            liveSlot.Character?.Guid != expected.Character?.Guid ||
                            liveSlot.Character?.Name != expected.Character?.Name ||
                            liveSlot.Character?.RealmName != expected.Character?.RealmName)
                        {
                            throw new InvalidOperationException(
                                "The linked account or character changed. Check the profile again.");
                        }
                    }, operation, null);
                // A client can fail to start without an exception reaching here. RunClientBatch
                // then only counts it as failed, so membership in launched is what detects a
                // partial launch.
                if (slots.Any(slot => !launched.Contains(slot.Client.Id)))
                {
                    // If RunClientBatch left no message of its own, meaning status is still the
                    // initial text or is blank, a generic message is shown instead.
                    status = "Profile launch stopped: " + (status == "Checking launch profile…" || string.IsNullOrWhiteSpace(status)
                        ? "Not every client in this profile started. Open Clients for details."
                        : status);
                    PushState();
                    return new { stopped = status };
                }
                return null;
            }
            catch (Exception error)
            {
                // A cancellation that did not come through operation, which also covers the form's
                // lifetime since it is linked, is shown as a website timeout. It is wrapped as a
                // TimeoutException that keeps the original as its inner exception.
                Exception shown = error is OperationCanceledException && !operation.IsCancellationRequested
                    ? new TimeoutException("The website did not answer in time. Try again in a moment.", error)
                    : error;
                status = "Profile launch stopped: " + shown.Message;
                PushState();
                // Rethrowing with throw keeps the original stack when the exception was not
                // replaced.
                if (shown == error) throw;
                throw shown;
            }
            finally
            {
                FinishRemainingClients(measuredTargets, operation.IsCancellationRequested);
                if (applied.Count > 0)
                {
                    bool restoreFailed = false;
                    foreach (KeyValuePair<HubSavedLogin.Plan, string> entry in applied.AsEnumerable().Reverse())
                    {
                        string detail;
                        // A plan is restored only when its client has no tracked process. A game
                        // that did start keeps its applied settings.
                        if (!processes.ContainsKey(entry.Value) && !HubSavedLogin.Restore(entry.Key, out detail))
                            restoreFailed = true;
                    }
                    if (restoreFailed)
                        status += " Some saved-login settings could not be restored; check them in the client.";
                }
                EndClientOperation(operation);
                operation.Dispose();
                busy = false;
                PushState();
            }
        }

        /// <summary>
        /// Handles StatusChanged from the current launcher service and may run on worker threads.
        /// It forwards verification progress to the client's open diagnostic entry, to an active
        /// visual incident, and to action statistics for each measured action. Native progress
        /// takes precedence over the phase-derived stage.
        /// </summary>
        private void ClientStatusChanged(HubClient client)
        {
            string diagnostic;
            if (!string.IsNullOrWhiteSpace(client.VerificationPhase) ||
                client.VerificationProgress != null)
            {
                if (clientDiagnostics.TryGetValue(client.Id, out diagnostic))
                    operationHistory.Progress(diagnostic,
                        client.VerificationPhase, client.VerificationProgress);
            }
            string activeIncident;
            if (!string.IsNullOrWhiteSpace(client.VerificationPhase) &&
                visualIncidents != null &&
                visualIncidents.TryGetValue(client.Id, out activeIncident))
            {
                string category = HubOperationHistory.Stage(client.VerificationPhase);
                incidents?.Step(activeIncident, category, "none", false);
            }
            string[] actions;
            if (measuredClients != null && measuredClients.TryGetValue(client.Id, out actions))
                foreach (string action in actions)
                    if (client.NativeProgress != null)
                        actionStats.ObserveNative(action, client.NativeProgress);
                    else
                        actionStats.Progress(action,
                            HubOperationHistory.Stage(client.VerificationPhase), false);
            // Progress arrives on worker threads; rendering happens on the UI thread.
            if (!IsDisposed && IsHandleCreated)
                BeginInvoke(new Action(PushState));
        }

        /// <summary>
        /// Reloads the update-source settings just before client work, possibly replacing launcher.
        /// It returns false only when the reload throws. changed tells the caller whether a
        /// different source is now in use.
        /// </summary>
        private bool RefreshClientSource(out bool changed)
        {
            changed = false;
            // The old service is captured before Reload, because Reload can replace launcher
            // through the ref argument.
            HubLaunchService previous = launcher;
            // Only clients without a tracked process are invalidated or re-queued. Running clients
            // keep their state.
            var lifecycle = library.Clients.Where(client => !processes.ContainsKey(client.Id)).ToList();
            try
            {
                changed = HubClientSourceSettings.Reload(
                    dataDirectory, websiteEnvironment.IsDevelopment,
                    ref launcher, payloadCacheDirectory);
            }
            catch (Exception error)
            {
                HubClientSourceSettings.Invalidate(lifecycle, error.Message, true);
                status = error.Message;
                PushState();
                return false;
            }
            if (!changed) return true;
            // The status handler moves from the old service to the new one, so progress keeps
            // arriving and the old service no longer calls this form.
            previous.StatusChanged -= ClientStatusChanged;
            launcher.StatusChanged += ClientStatusChanged;
            HubClientSourceSettings.Invalidate(lifecycle,
                "The update source changed. Check this client again.", false);
            foreach (HubClient client in lifecycle) pendingClientChecks.Add(client.Id);
            PushState();
            return true;
        }

        /// <summary>
        /// Builds the exception for refused content. It is an IOException wrapping the result's
        /// diagnostic error when there is one, and otherwise an InvalidOperationException carrying
        /// only the detail.
        /// </summary>
        private static Exception ContentRefusal(string detail, HubCheckResult result)
        {
            if (result?.DiagnosticError != null)
                return new IOException(detail, result.DiagnosticError);
            return new InvalidOperationException(detail);
        }

        /// <summary>
        /// Runs one client as a batch of one and passes it as singleClient, so the returned result
        /// is that client's check or configuration result.
        /// </summary>
        private Task<HubCheckResult> RunSingleClient(ClientAction action, HubClient client, Action<HubClient> configure = null,
            string[] usage = null)
        {
            return RunClients(action, new List<HubClient> { client }, null, configure, null, null, client, usage);
        }

        /// <summary>
        /// Entry point for client batches. It demands an idle form, starts measurements for the
        /// requested usage, and registers a visual incident for single-client configuration runs.
        /// </summary>
        private async Task<HubCheckResult> RunClients(ClientAction action, List<HubClient> clients,
            IReadOnlyDictionary<string, HubSavedLogin.Plan> logins = null,
            Action<HubClient> configure = null,
            Func<HubClient, Task> profileAuthority = null,
            CancellationTokenSource profileOperation = null,
            HubClient singleClient = null,
            string[] usage = null)
        {
            RequireIdle();
            // When no usage is given, Launch is measured as "launch", Update as "repair", and any
            // other action records no usage.
            string[] measuredUsage = usage ?? (action == ClientAction.Launch
                ? new[] { "launch" }
                : action == ClientAction.Update ? new[] { "repair" } : new string[0]);
            BeginMeasuredClients(clients, measuredUsage);
            // Tracking needs an active incident, a configure action and a single client. TryAdd
            // also fails when that client already has an incident entry, and then the finally
            // block leaves that entry alone.
            bool tracking = currentIncident?.Value != null && configure != null
                && singleClient != null
                && visualIncidents.TryAdd(singleClient.Id, currentIncident.Value);
            try
            {
                return await RunClientBatch(action, clients, logins, configure, profileAuthority,
                    profileOperation, singleClient);
            }
            finally
            {
                if (tracking) visualIncidents.TryRemove(singleClient.Id, out _);
                // Measurements still open after the batch are finished here. They are marked as
                // cancelled only when a passed profile operation was cancelled.
                FinishRemainingClients(clients, profileOperation?.IsCancellationRequested ?? false);
            }
        }

        /// <summary>
        /// Runs the requested action over the clients one at a time and returns the single client's
        /// result, or null. Preconditions that are not met (signed out, source reload failure,
        /// empty list, unlaunchable clients) return null without throwing. Only a missing
        /// registration throws. Exceptions are rethrown only for callers that pass configure or
        /// profileOperation. Other callers get status text, recorded failures and a fault report
        /// instead.
        /// </summary>
        private async Task<HubCheckResult> RunClientBatch(ClientAction action, List<HubClient> clients,
            IReadOnlyDictionary<string, HubSavedLogin.Plan> logins = null,
            Action<HubClient> configure = null,
            Func<HubClient, Task> profileAuthority = null,
            CancellationTokenSource profileOperation = null,
            HubClient singleClient = null)
        {
            // Contains compares against the library's current list, so a client removed or
            // replaced since selection stops the batch.
            if (clients.Any(client => !library.Clients.Contains(client)))
            {
                throw new InvalidOperationException("A selected client is no longer registered. Select the clients again.");
            }
            if (!LauncherSignedIn) return null;
            // Reload the selected source immediately before the first possible download.
            bool sourceChanged;
            if (!RefreshClientSource(out sourceChanged)) return null;
            HubCheckResult singleClientResult = null;
            bool launch = action == ClientAction.Launch;
            if (clients.Count == 0)
            {
                status = action == ClientAction.Update
                    ? "No clients need this update."
                    : "Add and select clients first.";
                PushState();
                return null;
            }
            // A launch is all-or-nothing at this point. One unready or already running client
            // stops the whole batch before anything starts.
            if (launch && clients.Any(client => !client.CanLaunch || processes.ContainsKey(client.Id)))
            {
                status = "Every selected client must meet the requirements before launching. Open Require update for details.";
                PushState();
                return null;
            }

            busy = true;
            completed = 0;
            total = clients.Count;
            int started = 0;
            int failed = 0;
            string operationFailure = null;
            Exception batchError = null;
            bool checkFinished = false;
            Dictionary<string, string> clientFailures = new Dictionary<string, string>(StringComparer.Ordinal);
            // Spacing is in seconds and is waited between launches only.
            int spacing = library.Preferences.LaunchSpacing;
            List<IDisposable> updateBatches = new List<IDisposable>();
            // A profile launch passes its own source, which this method must not dispose.
            // Otherwise a new source linked to the form's lifetime is created and disposed in the
            // finally block.
            CancellationTokenSource operation =
                profileOperation ?? CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            BeginClientOperation(operation, singleClient);
            clientVerificationRunning = action == ClientAction.Check;
            CancellationToken token = operation.Token;
            diagnosticAction = action.ToString().ToLowerInvariant();
            diagnosticOutcome = "working";
            string operationAction = launch && profileOperation != null
                ? "profile-launch" : diagnosticAction;
            string activeDiagnostic = null;
            HubClient diagnosticClient = null;
            HubReliability.Attempt updateMeasurement = null;
            PushState();
            try
            {
                // One scope is opened per distinct expansion among the clients: an update batch
                // for Update and a read batch otherwise. A null scope is skipped. All scopes are
                // disposed in the finally block.
                foreach (string expansion in clients.Select(client => GameExpansion.Require(client.Expansion)).Distinct())
                {
                    HubLaunchService service = launcher.ForExpansion(expansion);
                    IDisposable scope = action == ClientAction.Update
                        ? service.BeginUpdateBatch() : service.BeginReadBatch();
                    if (scope != null) updateBatches.Add(scope);
                }
                foreach (HubClient client in clients)
                {
                    token.ThrowIfCancellationRequested();
                    // Sign-in is re-checked for every client, so signing out mid-batch throws and
                    // stops the remaining clients.
                    HubSignInGate.RequireCommand(LauncherSignedIn, "check");
                    pendingClientChecks.Remove(client.Id);
                    // A client that started running since selection is skipped. It counts as
                    // completed and is measured as failed, but it is not added to the failure
                    // count.
                    if (processes.ContainsKey(client.Id))
                    {
                        FinishMeasuredClient(client, "failed");
                        client.State = "running";
                        client.Detail = "This client is already running.";
                        client.CanLaunch = false;
                        client.UpdateAvailable = false;
                        completed++;
                        continue;
                    }
                    diagnosticClient = client;
                    // Reconcile first, then apply the requested local configuration.
                    if (configure != null)
                    {
                        HubCheckResult configurationResult =
                            await launcher.CheckAsync(client, token);
                        if (client == singleClient) singleClientResult = configurationResult;
                        library.AcknowledgeGraphics(client);
                        IncidentStep("configure");
                        configure(client);
                    }
                    // During Update, a client with no update and no pending configuration is
                    // skipped. If its folder is missing it counts as a failure, and otherwise its
                    // measurement outcome follows CanLaunch.
                    if (action == ClientAction.Update && !client.UpdateAvailable && !client.ConfigurationPending)
                    {
                        if (client.State == "missing")
                        {
                            failed++;
                            operationFailure = clientFailures[client.Id] =
                                "The client folder is unavailable. Reconnect its drive, then choose Check again.";
                        }
                        FinishMeasuredClient(client, client.CanLaunch ? "completed" : "failed",
                            HubOperationHistory.FailureCode(singleClientResult?.DiagnosticError));
                        diagnosticClient = null;
                        completed++;
                        continue;
                    }
                    client.State = "checking";
                    status = (action == ClientAction.Update ? "Updating " : "Checking ") + client.Name + "…";
                    PushState();
                    client.DiagnosticFiles.Clear();
                    // The diagnostic entry is given the client's 1-based position in the library,
                    // not its position in this batch.
                    activeDiagnostic = operationHistory.Begin(operationAction,
                        client.Expansion, library.Clients.IndexOf(client) + 1);
                    if (activeDiagnostic != null) clientDiagnostics[client.Id] = activeDiagnostic;
                    if (launch)
                    {
                        // For profile launches this re-validates the slot's account and character
                        // just before launching and throws if they changed.
                        if (profileAuthority != null)
                            await profileAuthority(client);
                        token.ThrowIfCancellationRequested();
                        // When logins is given, the indexer throws for a client without an entry.
                        // A null logins passes no plan.
                        HubLaunchResult result = await launcher.LaunchAsync(client, token, logins?[client.Id]);
                        if (result.Started && result.Process != null)
                        {
                            var learned = launcher.LastDiagnosticRelease(client);
                            // Only a start that returned a process is tracked. The entry keeps the
                            // diagnostic id, the account generation at launch and, when reports
                            // are on and no smoke directory is set, the report start time.
                            processes[client.Id] = new HubTrackedGame(
                                result.Process,
                                activeDiagnostic,
                                client.Expansion,
                                learned.Item2,
                                accountGeneration,
                                smokeDirectory == null && reports.Enabled
                                    ? (DateTimeOffset?)reports.Since
                                    : null,
                                client.Folder);
                            started++;
                            // restoredForGroup is cleared once any client starts. It is read by
                            // RestoreAfterGroupIfNeeded in the finally block.
                            restoredForGroup = false;
                            launchedInBatch?.Add(client.Id);
                        }
                        else
                        {
                            failed++;
                            clientFailures[client.Id] = result.Summary;
                        }
                        if (result.Started && result.Process != null)
                        {
                            DateTimeOffset startedAt = DateTimeOffset.UtcNow;
                            // Reading the process start time can throw if the process has already
                            // exited or cannot be queried. The current UTC time is used in that
                            // case.
                            try { startedAt = new DateTimeOffset(result.Process.StartTime.ToUniversalTime()); }
                            catch (Win32Exception) { }
                            catch (InvalidOperationException) { }
                            processes[client.Id].FirstInstall =
                                FinishMeasuredClient(client, "completed", null, startedAt);
                        }
                        else FinishMeasuredClient(client, "failed",
                            HubOperationHistory.FailureCode(result.DiagnosticError));
                        // The diagnostic outcome is based on result.Started alone, while the
                        // counters above also require a process.
                        FinishClientDiagnostic(
                            client, activeDiagnostic,
                            result.Started ? "completed" : "failed",
                            result.Started ? "none" : "launch-failed",
                            result.DiagnosticError, operationAction);
                    }
                    else
                    {
                        if (action == ClientAction.Update)
                        {
                            updateMeasurement = BeginReliability("update", client.Expansion);
                        }
                        // Update runs the update routine, which can queue clients for a later
                        // check through the callback. Any other action performs a plain check.
                        HubCheckResult result = action == ClientAction.Update
                            ? await HubClientUpdate.RunAsync(library, launcher, client, token,
                                later => pendingClientChecks.Add(later.Id))
                            : await launcher.CheckAsync(client, token);
                        library.AcknowledgeGraphics(client);
                        if (client == singleClient) singleClientResult = result;
                        // A check that only finds an available update still counts as failed, but
                        // it is not stored as a per-client failure message.
                        bool requiresUpdate = action == ClientAction.Check && result.UpdateAvailable;
                        if (!result.CanLaunch || (action == ClientAction.Update && client.ConfigurationPending))
                        {
                            failed++;
                            operationFailure = result.Summary;
                            if (!requiresUpdate) clientFailures[client.Id] = result.Summary;
                        }
                        FinishMeasuredClient(client,
                            result.CanLaunch && !client.ConfigurationPending ? "completed" :
                                token.IsCancellationRequested ? "cancelled" : "failed",
                            HubOperationHistory.FailureCode(result.DiagnosticError));
                        // The update measurement is finished here and then cleared, so the finally
                        // block only finishes one left open by an exception.
                        reliability?.Finish(updateMeasurement,
                            result.CanLaunch && !client.ConfigurationPending
                                ? "completed" : "failed");
                        updateMeasurement = null;
                        // Outcome precedence: completed, then blocked when the client is running,
                        // then needs-update for a check that found one, then failed.
                        FinishClientDiagnostic(
                            client, activeDiagnostic,
                            result.CanLaunch && !client.ConfigurationPending ? "completed" :
                                result.IsRunning ? "blocked" : requiresUpdate ? "needs-update" : "failed",
                            action == ClientAction.Update ? "update-failed" : "not-ready",
                            result.DiagnosticError);
                    }
                    activeDiagnostic = null;
                    diagnosticClient = null;
                    completed++;
                    PushState();
                    // No wait follows the last client. For example, with a spacing of 3 and four
                    // clients, three waits of 3000 ms add 9 seconds in total.
                    if (launch && spacing > 0 && completed < clients.Count) await Task.Delay(spacing * 1000, token);
                }
                token.ThrowIfCancellationRequested();
                // For an unsuccessful update, the last per-client summary wins. Otherwise the
                // message follows the first matching client state: missing, running, blocked, and
                // finally a count of clients needing an update.
                status = launch
                    ? started + " client" + (started == 1 ? "" : "s") + " launched" + (failed > 0 ? "; " + failed + " could not launch. Open Clients for details." : ".")
                    : action == ClientAction.Check
                        ? HubClientLifecycle.CheckSummary(clients)
                    : failed == 0
                        ? "Client updates applied. Ready to launch."
                        : operationFailure != null ? operationFailure
                        : clients.Any(client => client.State == "missing")
                            ? "The client folder is unavailable. Reconnect its drive, then choose Check again."
                        : clients.Any(client => client.State == "running")
                            ? "A checked client is running. Close its game window to prepare or launch this group."
                        : clients.Any(client => client.State == "blocked")
                            ? "One or more clients could not be verified. Open Check status for details."
                            : failed + " client" + (failed == 1 ? " requires" : "s require") + " an update. Open Require update for details.";
                // Minimise-to-tray is honoured only once every selected client
                // started with nothing failed.
                if (launch && started > 0 && failed == 0 && library.Preferences.AfterLaunch == "minimize") HideToTray();
                // Only a check that finished normally sets this. The group feedback then carries
                // no status text of its own.
                checkFinished = action == ClientAction.Check;
                diagnosticOutcome = failed == 0 ? "completed" : "needs attention";
                return singleClientResult;
            }
            catch (OperationCanceledException)
            {
                diagnosticOutcome = "cancelled";
                status = action == ClientAction.Update
                    ? "Updates stopped. Verified downloads are kept for the next attempt."
                    : "Client preparation cancelled. Any clients already launched stay open.";
                // Callers that configure a client or run a profile launch handle cancellation
                // themselves. Other callers have it swallowed and get singleClientResult from the
                // end of the method.
                if (configure != null || profileOperation != null) throw;
            }
            catch (Exception error)
            {
                diagnosticOutcome = "needs attention";
                status = error.Message;
                batchError = error;
                if (diagnosticClient != null)
                    FinishMeasuredClient(diagnosticClient,
                        token.IsCancellationRequested ? "cancelled" : "failed",
                        HubOperationHistory.FailureCode(error));
                // The error is recorded against the client being processed or, if none was active,
                // against every client in the batch.
                if (diagnosticClient != null)
                    clientFailures[diagnosticClient.Id] = error.Message;
                else foreach (HubClient client in clients) clientFailures[client.Id] = error.Message;
                // The rethrow comes before RecordReportFault, so faults passed on to configure or
                // profile callers are not reported here.
                if (configure != null || profileOperation != null) throw;
                RecordReportFault(error, operationAction);
            }
            finally
            {
                FinishRemainingClients(clients, token.IsCancellationRequested);
                // When the form's lifetime ended, a null outcome is passed. Otherwise a still-open
                // update measurement ends as cancelled or failed.
                reliability?.Finish(updateMeasurement,
                    lifetime.IsCancellationRequested
                        ? null
                        : token.IsCancellationRequested ? "cancelled" : "failed");
                statusGroup = new HubClientLifecycle.ManualGroupFeedback(
                    clients, clientFailures, checkFinished ? null : status);
                // This closes a diagnostic entry left open by an exception while a client was
                // being processed.
                if (activeDiagnostic != null && diagnosticClient != null)
                    FinishClientDiagnostic(diagnosticClient, activeDiagnostic,
                        token.IsCancellationRequested ? "cancelled" : "failed",
                        token.IsCancellationRequested ? "cancelled" : "unexpected",
                        batchError, operationAction);
                foreach (IDisposable updateBatch in updateBatches) updateBatch.Dispose();
                EndClientOperation(operation);
                // Only a source created by this method is disposed. A profile operation's source
                // belongs to its caller.
                if (profileOperation == null) operation.Dispose();
                clientVerificationRunning = false;
                busy = false;
                RestoreAfterGroupIfNeeded();
                PushState();
            }
            // Reached only after a swallowed exception, returning whatever single-client result
            // was gathered before it.
            return singleClientResult;
        }
    }
}
