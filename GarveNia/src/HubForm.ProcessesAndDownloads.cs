/*
 * Polls the game processes the launcher started and records each exit. Client file checks are
 * queued and run later, when the launcher is idle, and running clients the launcher did not start
 * are watched too. Alongside that it refreshes patch notes and realm status, runs sign-in
 * (including a browser callback flow), and serves the client download form and the install itself.
 * Form fields such as busy, processes, pendingClientChecks, downloadCancel and the readyJourney
 * fields carry state between these paths, and PushState publishes the result. Network and disk
 * work runs in Task.Run, and UI-field updates from background callbacks are posted back with
 * BeginInvoke.
 */
using Norrimex.Updater;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        /// <summary>
        /// Runs once per poll. Each live tracked process gets a minute observation. An exited one
        /// gets a final observation and an exit record, is disposed, leaves processes, and its
        /// library client is marked closed. Afterwards the poll may restore the window, probe
        /// externally started clients, and start the deferred client checks.
        /// </summary>
        private void ObserveProcesses()
        {
            // Set when any tracked process left during this poll, so state is pushed once for the
            // whole batch of exits rather than once per exit.
            bool changed = false;
            // Republishes state whenever the sign-in flag differs from what was last published,
            // independent of any process exit.
            if (publishedSignIn != LauncherSignedIn)
            {
                PushState();
            }
            // ToList copies the entries so that removing exited ones from processes inside the
            // loop does not break the enumeration.
            foreach (var entry in processes.ToList())
            {
                entry.Value.ObserveMinute(actionStats, accounts.ReportConnectionKey);
                bool exited;
                // HasExited throws when no process is associated or the handle cannot be queried;
                // any such failure counts as exited, so the entry is not polled forever.
                try
                {
                    exited = entry.Value.Process.HasExited;
                }
                catch
                {
                    exited = true;
                }
                if (exited)
                {
                    // The extra true argument marks this as the last observation for the process,
                    // taken before RecordExit and Dispose.
                    entry.Value.ObserveMinute(actionStats, accounts.ReportConnectionKey, true);
                    entry.Value.RecordExit(operationHistory, reports, accountGeneration);
                    entry.Value.Process.Dispose();
                    processes.Remove(entry.Key);
                    changed = true;
                    // If the client was removed from the library meanwhile, the process entry is
                    // still dropped but no lifecycle change or check is queued.
                    var client = library.Clients.FirstOrDefault(c => c.Id == entry.Key);
                    if (client != null)
                    {
                        HubClientLifecycle.GameClosed(client);
                        // The game may have written cookies (for example an
                        // expired session) after its own exit probe ran.
                        pendingClientChecks.Add(client.Id);
                    }
                }
            }
            // Every game of the group is gone now: restore the launcher
            // window, if the preference is on.
            if (changed && !busy && processes.Count == 0 && !restoredForGroup)
            {
                RestoreAfterGroupIfNeeded();
            }
            if (changed)
            {
                PushState();
            }

            // A running client the launcher did not start (a previous
            // launcher session's child) can be checked too, but only
            // when nothing else is working the library.
            if (!busy && !probingExternalClients && !exiting
                && library.Clients.Any(c => c.State == "running" && !processes.ContainsKey(c.Id)))
            {
                ObserveExternalClients();
            }
            // Freshly exited clients whose check was deferred: check them
            // once the launcher is next idle.
            if (LauncherSignedIn
                && pendingClientChecks.Count > 0 && !busy && !publisherWorking
                && !exiting && !lifetime.IsCancellationRequested)
            {
                // The ids are copied and the set cleared before posting, so the next poll does not
                // post the same checks again while this work waits for the UI thread.
                var recheckIds = pendingClientChecks.ToList();
                pendingClientChecks.Clear();
                // BeginInvoke runs the lambda as a later UI message, which is why busy is tested
                // again inside it.
                BeginInvoke(new Action(async () =>
                {
                    // A launch may have started during the hop to the
                    // UI thread — the checks then wait for the next poll.
                    if (busy)
                    {
                        // Requeues every taken id unchanged, so nothing is lost when a launch wins
                        // the race.
                        foreach (var id in recheckIds)
                        {
                            pendingClientChecks.Add(id);
                        }
                        return;
                    }
                    // busy, set on the UI thread, blocks launches and a second pass of this branch
                    // until the finally block clears it.
                    busy = true;
                    status = "Checking your clients…";
                    PushState();
                    try
                    {
                        // ProcessClients runs off the UI thread, limited to the taken ids and
                        // cancelled by the launcher's lifetime token.
                        var report = await Task.Run(() =>
                            HubClientIntegrity.ProcessClients(library,
                                lifetime.Token, recheckIds));
                        // Merge is attempted only when the first save succeeded; the second save
                        // persists the merged result only when Merge returns true.
                        if (library.Save()
                            && HubStartupVerifier.Merge(library, report))
                        {
                            library.Save();
                        }
                        await MirrorRosterSafelyAsync();
                        status = Describe(report);
                        RestoreAfterGroupIfNeeded();
                    }
                    catch (Exception error)
                    {
                        // Any failure becomes the visible status; the ids already taken from
                        // pendingClientChecks are not requeued.
                        status = "Client check failed: " + error.Message;
                    }
                    finally
                    {
                        busy = false;
                        PushState();
                    }
                }));
            }
        }

        /// <summary>
        /// Finds running library clients the launcher does not track and marks those whose games
        /// have stopped as closed, queuing a file check for each. The snapshot copies Id, Folder
        /// and State into new HubClient objects so the background test does not read the live
        /// library records.
        /// </summary>
        private async Task ObserveExternalClients()
        {
            probingExternalClients = true;
            var snapshot = library.Clients
                .Where(c => c.State == "running" && !processes.ContainsKey(c.Id))
                .Select(c => new HubClient
                {
                    Id = c.Id,
                    Folder = c.Folder,
                    State = c.State
                })
                .ToList();
            try
            {
                // StoppedExternal gets the snapshot, an empty array and GameProcess.IsRunningFrom
                // as the running test, and returns the ids judged stopped.
                var stopped = await Task.Run(() => HubClientLifecycle.StoppedExternal(
                    snapshot,
                    new string[0],
                    GameProcess.IsRunningFrom));
                // The form may have begun closing during the background probe; then no library
                // state or UI is touched.
                if (exiting || IsDisposed)
                {
                    return;
                }
                foreach (var id in stopped)
                {
                    var client = library.Clients.FirstOrDefault(c => c.Id == id);
                    // Losing the opportunistic start-of-launch race must not
                    // overwrite the newly launched game's transition.
                    if (client != null && client.State == "running"
                        && !processes.ContainsKey(id))
                    {
                        HubClientLifecycle.GameClosed(client);
                        pendingClientChecks.Add(id);
                    }
                }
                // State is pushed only when at least one client changed.
                if (stopped.Count > 0)
                {
                    PushState();
                }
            }
            catch (Exception)
            {
                // Observation is best-effort. It is retried every poll.
            }
            finally
            {
                probingExternalClients = false;
            }
        }

        /// <summary>
        /// Restores the launcher window once per group of games, after the last one exits. It
        /// returns without effect while a task is busy, the form is exiting or disposed, lifetime
        /// is cancelled, any tracked process is still running, or this group already restored.
        /// </summary>
        private void RestoreAfterGroupIfNeeded()
        {
            if (busy || exiting || IsDisposed || lifetime.IsCancellationRequested
                || processes.Count > 0 || restoredForGroup)
            {
                return;
            }
            // The flag is set even when the preference is off or the window is already showing, so
            // the decision is taken only once per group.
            restoredForGroup = true;
            // Only a hidden or minimized window is restored; a visible, normal window is left
            // where it is.
            if (library.Preferences.RestoreAfterExit
                && (!Visible || WindowState == FormWindowState.Minimized))
            {
                RestoreWindow();
            }
        }

        // Fetches the published patch notes.
        private async Task RefreshNotes()
        {
            // refreshingNotes keeps fetches from overlapping; a call made while one is in flight
            // returns at once without changing status.
            if (refreshingNotes)
            {
                return;
            }
            refreshingNotes = true;
            try
            {
                notesStatus = "Checking patch notes…";
                PushState();
                string problem = null;
                // Changelog.Fetch signals failure by returning null, with the reason in problem,
                // which holds the background call's value once the await resumes.
                var fetched = await Task.Run(() => Changelog.Fetch(
                    ReleaseChannel.ChangelogUrl,
                    ReleaseChannel.Origins,
                    null,
                    lifetime.Token,
                    out problem));
                if (fetched != null)
                {
                    notes = fetched;
                    // An empty list is a successful fetch and is shown differently from the null
                    // failure case.
                    notesStatus = notes.Count == 0
                        ? "No patch notes published yet."
                        : "Latest from the server";
                    // Notes count as read only when the player is already looking at the vanilla
                    // notes page; otherwise the fingerprint stays unchanged.
                    if (currentPage == "notes" && currentExpansion == "vanilla")
                    {
                        MarkNotesRead();
                    }
                }
                else
                {
                    notesStatus = "Patch notes could not be loaded. " + problem;
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown only; never overwrite a successful snapshot.
            }
            catch (Exception error)
            {
                notesStatus = "Patch notes could not be loaded. " + error.Message;
            }
            finally
            {
                refreshingNotes = false;
                PushState();
            }
        }

        /// <summary>
        /// Refreshes the realm status snapshot, skipping the call when a refresh is already running
        /// or the form is closing. Cancellation leaves the previous snapshot; any other failure
        /// replaces it with HubRealmStatusSnapshot.Unknown, so old data is not shown as current.
        /// </summary>
        private async Task RefreshRealmStatus()
        {
            if (refreshingRealms || exiting || IsDisposed || lifetime.IsCancellationRequested)
            {
                return;
            }
            refreshingRealms = true;
            try
            {
                var snapshot = await realmStatusService.FetchAsync(lifetime.Token);
                // The form may have begun closing during the fetch; the result is then dropped.
                if (!exiting && !IsDisposed)
                {
                    realmStatus = snapshot;
                    PushState();
                }
            }
            catch (OperationCanceledException)
            {
                // Shutdown is not a result; every other probe failure reports unknown.
            }
            catch (Exception)
            {
                if (!exiting && !IsDisposed)
                {
                    realmStatus = HubRealmStatusSnapshot.Unknown();
                    PushState();
                }
            }
            finally
            {
                refreshingRealms = false;
            }
        }

        // Identifies the note set currently presented.
        private string NotesFingerprint()
        {
            // No notes give an empty fingerprint; otherwise the value comes from
            // HubNoteIdentity.LatestDayFingerprint over the whole list.
            return notes.Count == 0 ? "" : HubNoteIdentity.LatestDayFingerprint(notes);
        }

        /// <summary>
        /// Stores the current notes fingerprint as LastReadNotes and saves the library, setting
        /// notesReadFailed when the save fails with a file or data error.
        /// </summary>
        private void MarkNotesRead()
        {
            // Nothing is saved while there are no notes or while the library reports a load error.
            if (notes.Count == 0 || library.LoadError != null)
            {
                return;
            }
            string previous = library.Preferences.LastReadNotes;
            string fingerprint = NotesFingerprint();
            // Revisit of the same note set: nothing to persist.
            if (fingerprint == previous)
            {
                notesReadFailed = false;
                return;
            }
            // The preference is set before Save so the save includes it; on failure the old value
            // is put back so memory matches what is on disk.
            library.Preferences.LastReadNotes = fingerprint;
            try
            {
                library.Save();
                notesReadFailed = false;
            }
            catch (Exception error)
            {
                library.Preferences.LastReadNotes = previous;
                // Only IO, access, invalid-data and invalid-operation failures are absorbed and
                // flagged; any other exception propagates after the rollback.
                if (!(error is IOException) && !(error is UnauthorizedAccessException)
                    && !(error is InvalidDataException)
                    && !(error is InvalidOperationException))
                {
                    throw;
                }
                notesReadFailed = true;
            }
        }

        /// <summary>
        /// The busy and pending checks throw to the caller synchronously. Failures inside
        /// TrySignInAsync surface only in the posted continuation.
        /// </summary>
        private void StartConnection(string embeddedMode)
        {
            if (disconnecting)
            {
                throw new HubBusyException("Wait for sign-out to finish.");
            }
            if (launcherRestarting)
            {
                throw new HubBusyException(
                    "The launcher is updating and restarts in a moment. " +
                    "Sign in after it opens again.");
            }
            if (authorization != null)
            {
                throw new InvalidOperationException("An approval is already pending.");
            }
            // Each sign-in attempt bumps accountGeneration, the same counter ObserveProcesses
            // passes to RecordExit.
            accountGeneration++;
            startupIncident = null;
            // An older directory would still reveal expansions unless its own refresh
            // wins a later race, so hide it before making the new request visible.
            directory = null;
            // Linked to lifetime so shutdown cancels a pending approval. A non-null authorization
            // is what makes a second StartConnection throw.
            authorization = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            PushState();
            // A non-null mode shows the account window, owned by this form, before the sign-in
            // work is posted.
            if (embeddedMode != null)
            {
                var embeddedWindow = GetAccountWindow();
                embeddedWindow.Show(this);
                embeddedWindow.Activate();
            }
            // Posting lets this method return before sign-in begins, so only the guard exceptions
            // above reach the caller.
            BeginInvoke(new Action(async () =>
            {
                await TrySignInAsync(embeddedMode);
            }));
        }

        /// <summary>
        /// Delivers a browser callback to the waiting TryConnectBrowser. It ignores a null
        /// callback, a closing form or a missing handle, and callbacks whose state
        /// accounts.IsBrowserAttempt does not accept.
        /// </summary>
        internal void ReceiveAuthorizationCallback(HubAuthorizationCallback callback)
        {
            if (callback == null || exiting || IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                // browserCallback is read and completed on the UI thread; TrySetResult does
                // nothing if the completion already finished, so a duplicate callback is harmless.
                BeginInvoke(new Action(() =>
                {
                    if (browserCallback != null && accounts.IsBrowserAttempt(
                        callback.State))
                    {
                        browserCallback.TrySetResult(callback);
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                // The UI closed between dispatcher validation and posting.
            }
        }

        /// <summary>
        /// Returns false only when the site answers the browser start with 400 or 404, letting the
        /// caller use another sign-in path. It returns true after a completed code exchange, and
        /// any other failure throws.
        /// </summary>
        private async Task<bool> TryConnectBrowser(
            CancellationToken cancel, Action<string> step)
        {
            step("sign-in-browser-start");
            HubBrowserAuthorization requested;
            try
            {
                requested = await accounts
                    .StartBrowserAsync(cancel);
            }
            catch (HubAccountsException error) when (
                error.StatusCode == 400 || error.StatusCode == 404)
            {
                // Only a site that clearly predates browser callback
                // support falls back. Timeouts, connection refusals,
                // other response problems, and new sites' server
                // errors all propagate rather than silently retrying.
                return false;
            }

            connectionStatus = "Waiting for website sign-in";
            connectionDetail =
                "Sign in on the website opened in your browser. " +
                "The launcher will connect automatically.";
            PushState();
            // RunContinuationsAsynchronously keeps the awaiting code from running inline inside
            // TrySetResult in the posted callback.
            var completion = new TaskCompletionSource<HubAuthorizationCallback>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Publishing the completion lets ReceiveAuthorizationCallback find and complete it.
            browserCallback = completion;
            try
            {
                step("sign-in-browser-wait");
                OpenWebsite(requested.AuthorizationUri);
                // The wait is bounded by the server's expiry. For example, ExpiresAt five minutes
                // ahead gives a five-minute deadline, while an expiry already past throws the 422
                // error before anything is awaited.
                var ttl = requested.ExpiresAt - DateTimeOffset.UtcNow;
                if (ttl <= TimeSpan.Zero)
                {
                    throw new HubAccountsException(
                        "Website sign-in expired. Choose Log in again.", 422);
                }
                using (var deadline = CancellationTokenSource
                    .CreateLinkedTokenSource(cancel))
                {
                    // deadline is cancelled either when ttl elapses or when the outer cancel
                    // fires.
                    deadline.CancelAfter(ttl);
                    // The registration turns cancellation into a cancelled task, so the await
                    // below throws OperationCanceledException instead of waiting forever.
                    using (deadline.Token.Register(() => completion
                        .TrySetCanceled()))
                    {
                        HubAuthorizationCallback callback;
                        try
                        {
                            callback = await completion.Task;
                        }
                        catch (OperationCanceledException)
                            when (!cancel.IsCancellationRequested)
                        {
                            throw new HubAccountsException(
                                "Website sign-in expired. Choose Log in again.", 422);
                        }
                        step("sign-in-browser-exchange");
                        try
                        {
                            // The exchange uses the deadline token, so it is also cut off when the
                            // sign-in window expires.
                            await accounts.CompleteBrowserAsync(
                                callback.State, callback.Code, deadline.Token);
                        }
                        catch (OperationCanceledException)
                            when (deadline.IsCancellationRequested
                                && !cancel.IsCancellationRequested)
                        {
                            throw new HubAccountsException(
                                "Website sign-in expired. Choose Log in again.", 422);
                        }
                    }
                }
                return true;
            }
            finally
            {
                // Only clears the field if it still holds this attempt's completion, since a newer
                // attempt may already have replaced it.
                if (ReferenceEquals(browserCallback, completion))
                {
                    browserCallback = null;
                }
            }
        }

        /// <summary>
        /// Reuses the account window while it is usable. A window whose initialization failed is
        /// exited and replaced, and a disposed one is recreated.
        /// </summary>
        private HubAccountWindow GetAccountWindow()
        {
            if (accountWindow != null && !accountWindow.IsDisposed
                && accountWindow.InitializationFailed)
            {
                accountWindow.ExitWindow();
                accountWindow = null;
            }
            if (accountWindow == null || accountWindow.IsDisposed)
            {
                accountWindow = new HubAccountWindow(
                    websiteEnvironment.GetAccountWebViewDirectory(webViewDirectory),
                    websiteEnvironment)
                {
                    Icon = Icon
                };
                // The handler is attached only when a window is created, so each window refreshes
                // accounts through a single subscription.
                accountWindow.AccountPageChanged += async (s, e) =>
                {
                    // Accounts refresh only while connected, with no approval pending, no sign-out
                    // running and lifetime not cancelled.
                    if (authorization == null && !disconnecting && accounts.IsConnected && !lifetime.IsCancellationRequested)
                    {
                        await RefreshAccounts();
                    }
                };
            }
            return accountWindow;
        }

        /// <summary>
        /// Treats cancellation and timeout as a timed-out sign-in, including an
        /// InvalidOperationException that wraps either; for example,
        /// InvalidOperationException(inner: TimeoutException) returns true.
        /// </summary>
        private static bool SignInTimedOut(Exception error)
        {
            return error is OperationCanceledException
                || error is TimeoutException
                || (error is InvalidOperationException
                    && (error.InnerException is OperationCanceledException
                        || error.InnerException is TimeoutException));
        }

        private Task RefreshAccounts()
        {
            return RefreshAccountsCore(null);
        }

        /// <summary>
        /// Installs a client through operationHistory.TrackClientInstallAsync, which drives
        /// InstallClient, and files the outcome in actionStats and the diagnostic fields. Errors
        /// are rethrown after being recorded.
        /// </summary>
        private async Task<string> DownloadClient(JObject args)
        {
            // A native input/name form can commit just before the player
            // clicks Cancel. If that slower form message then reaches the UI
            // thread, it must not claim or download the other expansion.
            string downloadExpansion = HubClientDownloadIntent.Require(
                (string)args["expansion"], currentExpansion);
            string measurementId = BeginAction("download", downloadExpansion);
            // Installation can outlive the measurement window; filing this
            // completion under the later current label would falsify the
            // original choice.
            string installedKey = null;
            // activeInstallAction is what InstallClient's progress callback uses to file install
            // progress under this measurement.
            activeInstallExpansion = downloadExpansion;
            activeInstallAction = measurementId;
            diagnosticAction = "client-install";
            diagnosticOutcome = "working";
            try
            {
                // The registration callback captures the connection key at the moment the client
                // is added, for use when the completion is filed below.
                string installedClientId = await operationHistory.TrackClientInstallAsync(
                    downloadExpansion,
                    record => InstallClient(args, downloadExpansion, record,
                        client => installedKey = accounts.ReportConnectionKey),
                    lifetime.Token,
                    (error, clientId) => actionStats?.FinishWithCause(
                        measurementId, "failed", HubOperationHistory.FailureCode(error)));
                actionStats?.Finish(measurementId, "completed", installedKey);
                diagnosticOutcome = "completed";
                return installedClientId;
            }
            catch (Exception error)
            {
                string cause = HubOperationHistory.FailureCode(error);
                bool cancelled = cause == "cancelled";
                // A null outcome is passed while the launcher is shutting down, so shutdown is
                // recorded as neither a cancellation nor a failure.
                actionStats?.FinishWithCause(measurementId,
                    lifetime.IsCancellationRequested ? null
                        : cancelled ? "cancelled" : "failed", cause);
                diagnosticOutcome = cancelled ? "cancelled" : "needs attention";
                throw;
            }
            finally
            {
                activeInstallExpansion = null;
                PushState();
            }
        }

        /// <summary>
        /// Records a download form outcome for the current ready journey. Any mismatch in page,
        /// visibility, form id, connection, choice epoch or expansion silently ignores the message.
        /// </summary>
        private void RecordDownloadFormOutcome(JObject args)
        {
            Guid form;
            if (!SharingJourney || readyJourneyFinished
                || currentPage != "clients" || !Visible
                || WindowState == FormWindowState.Minimized
                || (string)args["form"] != readyJourneyForm
                || readyJourneyConnection != accounts.ReportConnectionKey
                || readyJourneyEpoch != actionStats.ChoiceEpoch
                || readyJourneyExpansion != currentExpansion
                || (string)args["expansion"] != currentExpansion
                || !Guid.TryParseExact(readyJourneyForm, "D", out form)) return;
            string outcome = (string)args["outcome"];
            // ready is recorded once per journey; install or closed is recorded only after ready
            // and finishes the journey; any other outcome is ignored.
            if (outcome == "ready")
            {
                if (readyJourneyShown) return;
                readyJourneyShown = true;
            }
            else if (readyJourneyShown && (outcome == "install" || outcome == "closed"))
            {
                readyJourneyFinished = true;
            }
            else return;
            // The id was accepted only in the hyphenated D format and is recorded in the N format,
            // 32 hex digits without hyphens.
            actionStats.FormOutcome(form.ToString("N"), currentExpansion, outcome);
        }

        /// <summary>
        /// Builds the download offer for the form. With cacheOnly it reuses downloadFormPackage
        /// without contacting the server and returns null whenever the answer would be stale.
        /// Otherwise it requires idle, replaces any earlier availability request, fetches the
        /// package and measures the action.
        /// </summary>
        private async Task<object> ReadDownloadAvailability(
            JObject args, bool cacheOnly)
        {
            if (cacheOnly && (busy || publisherWorking || library.LoadError != null
                || (string)args["expansion"] != currentExpansion))
            {
                return null;
            }
            if (!cacheOnly)
            {
                RequireIdle();
            }
            string expansion = HubClientDownloadIntent.Require(
                (string)args["expansion"], currentExpansion);
            string connection = accounts.ReportConnectionKey;
            string measurement = null;
            string formEpoch = null;
            CancellationTokenSource attempt = null;
            if (!cacheOnly)
            {
                // Cancelling the previous attempt leaves only the latest form request live.
                availabilityCancel?.Cancel();
                attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                availabilityCancel = attempt;
                availabilityForm = (string)args["form"];
                measurement = BeginAction((string)args["intent"] == "retry"
                    ? "availability-retry" : "availability-open", expansion);
                // The choice epoch is captured only when the action is being measured, and later
                // decides whether the ready journey restarts.
                formEpoch = measurement != null ? actionStats.ChoiceEpoch : null;
                // Form metadata can legitimately outlive the action's
                // measurement limit, so its late completion must use the
                // original connection label below.
                actionStats?.Progress(measurement, "contact", false);
                IncidentStep("contact");
            }
            // A cacheOnly read has no attempt of its own and uses the lifetime token.
            CancellationToken token = attempt?.Token ?? lifetime.Token;
            try
            {
                HubClientPackage package = cacheOnly ? downloadFormPackage
                    : await accounts.GetClientPackageAsync(token,
                        "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                        expansion);
                // A null package gives null here, which fails this comparison just as a package
                // for another expansion does.
                if (package?.Expansion != expansion)
                {
                    if (cacheOnly) return null;
                    throw new InvalidDataException("This download belongs to a different expansion.");
                }
                // SavedClientDownloadBytes reports how much of this package already sits in the
                // payload cache, used for the resume figures below.
                long saved = await Task.Run(
                    () => accounts.SavedClientDownloadBytes(package, payloadCacheDirectory),
                    token);
                token.ThrowIfCancellationRequested();
                // If the account or the selected expansion changed during the awaits, the result
                // belongs to a form that no longer exists.
                if (connection != accounts.ReportConnectionKey
                    || expansion != currentExpansion)
                {
                    if (cacheOnly) return null;
                    throw new OperationCanceledException("The download form changed.", token);
                }
                // A cache read is dropped if a task started or a newer fetch replaced the cached
                // package meanwhile.
                if (cacheOnly && (busy || !ReferenceEquals(
                    package, downloadFormPackage)))
                {
                    return null;
                }
                // Saved bytes change what is shown. For example, a Size of 2,000,000,000 with
                // 500,000,000 saved gives a remainingSize of 1,500,000,000 bytes formatted, while
                // saved 0 leaves both savedSize and remainingSize null.
                var offer = new
                {
                    downloadSize = HubAccounts.FormatBytes(package.Size),
                    installedSize = HubAccounts.FormatBytes(package.InstalledSize),
                    savedSize = saved > 0 ? HubAccounts.FormatBytes(saved) : null,
                    remainingSize = saved > 0
                        ? HubAccounts.FormatBytes(package.Size - saved) : null,
                    folder = cacheOnly ? null
                        : HubClientDownloadIntent.SuggestedFolder(
                            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                            expansion, library.Clients),
                    expansion
                };
                if (!cacheOnly)
                {
                    // The package is kept for later cacheOnly reads, and the journey fields reset
                    // only when form, connection or epoch differ from the current journey.
                    downloadFormPackage = package;
                    string form = (string)args["form"];
                    if (form != readyJourneyForm || readyJourneyConnection != connection || readyJourneyEpoch != formEpoch)
                    {
                        readyJourneyForm = form;
                        readyJourneyEpoch = formEpoch;
                        readyJourneyConnection = connection;
                        readyJourneyExpansion = expansion;
                        readyJourneyShown = readyJourneyFinished = false;
                    }
                }
                actionStats?.Finish(measurement, "completed");
                return offer;
            }
            catch (Exception error)
            {
                // The failure counts as aborted if this attempt was cancelled, the expansion
                // changed, or the connection changed and the error did not come from the accounts
                // service.
                bool aborted = token.IsCancellationRequested
                    || currentExpansion != expansion
                    || (connection != accounts.ReportConnectionKey
                        && !(error is HubAccountsException));
                // An OperationCanceledException the form did not cause is filed as a timeout
                // rather than a cancellation.
                string cause = error is OperationCanceledException && !aborted
                    ? "timeout" : HubOperationHistory.FailureCode(error);
                actionStats?.FinishWithCause(measurement,
                    aborted ? "cancelled" : "failed", cause);
                // Aborted failures are rethrown as cancellations so callers treat a closed form as
                // cancelled, with the real error kept as the inner exception.
                if (aborted && !(error is OperationCanceledException))
                {
                    throw new OperationCanceledException(
                        "The download form closed.", error, token);
                }
                throw;
            }
            finally
            {
                if (attempt != null)
                {
                    actionStats?.Finish(measurement, "cancelled");
                    // The shared fields are cleared only if no newer request has replaced this
                    // attempt.
                    if (ReferenceEquals(availabilityCancel, attempt))
                    {
                        availabilityCancel = null;
                        availabilityForm = null;
                    }
                    attempt.Dispose();
                }
            }
        }

        /// <summary>
        /// Downloads, installs and registers one client, returning its library id. The steps are:
        /// validate, fetch the package, download the archive to the payload cache, install it to
        /// the requested folder, then queue a file check. It marks the form busy until done, owns
        /// downloadCancel for the duration, and maps failures to status text.
        /// </summary>
        private async Task<string> InstallClient(JObject args, string downloadExpansion,
            Action<HubCopyProgress> record, Action<HubClient> registeredClient)
        {
            if (!accounts.IsConnected)
            {
                throw new HubAccountsException(
                    "Log in to the launcher to download a client.", 401);
            }
            if (launcher.UsesLocalPreview)
            {
                throw new InvalidOperationException(
                    "Client downloads require the signed Norrimex update channel.");
            }
            // The name is trimmed and must be 1 to 100 characters with no control characters; an
            // absent name counts as empty.
            string name = ((string)args["name"] ?? "").Trim();
            if (name.Length == 0 || name.Length > 100
                || name.Any(char.IsControl))
            {
                throw new ArgumentException(
                    "Enter a client name of at most 100 characters.");
            }
            if (library.Clients.Count >= 5000)
            {
                throw new InvalidOperationException("The client library is full.");
            }
            // The snapshot of registered clients both chooses the destination and is handed to the
            // installer.
            var registered = library.Clients.ToList();
            var requested = HubClientDuplicator.Destination(
                (string)args["folder"], registered);
            // One client installs at a time: the download cancel only
            // knows the current transfer, so a second one behind it would
            // be unstoppable. Each attempt owns its cancellation source:
            // a late or duplicate cancel of a finished transfer must not
            // abort the next attempt that reuses the same destination.
            var measurement = BeginReliability("install", downloadExpansion);
            // Linked to lifetime, so shutdown also cancels the transfer.
            var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            long savedBytes = 0;
            downloadCancel = attempt;
            downloadOperationId = Guid.NewGuid().ToString("N");
            downloadCancelledByPlayer = false;
            downloadPercent = null;
            downloadPhase = "Checking the client download…";
            busy = true;
            status = downloadPhase;
            PushState();
            // The window that owns this installation records its own
            // durable incident: the current-window slot can belong to a
            // newer check or another flow overlapping the download.
            string installingIncident = currentIncident?.Value;
            // Progress arrives from background work. Only the attempt that still owns
            // downloadCancel updates the shared UI fields and stats; incident steps go to the
            // incident captured at start when there is one.
            Action<HubCopyProgress> progress = i =>
            {
                if (ReferenceEquals(downloadCancel, attempt))
                {
                    // An install is its own named operation; stepping an
                    // unrelated launch or startup incident from here would
                    // cross bundles belonging to other operation ids.
                    actionStats?.ObserveInstall(activeInstallAction, i);
                    // The percent and phase fields are written on the UI thread.
                    BeginInvoke((Action)(() =>
                    {
                        downloadPercent = i.Percent;
                        downloadPhase = i.Text;
                    }));
                }
                if (i.Step != null)
                {
                    if (installingIncident != null) IncidentStepFor(installingIncident, i.Step);
                    else IncidentStep(i.Step);
                }
            };
            try
            {
                IncidentStep("contact");
                record(new HubCopyProgress(
                    downloadPhase, null, "contact", false));
                var package = await accounts.GetClientPackageAsync(attempt.Token,
                    "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                    downloadExpansion);
                if (package.Expansion != downloadExpansion)
                {
                    throw new IOException("The download expansion changed.");
                }
                // savedBytes follows what the download has persisted, so the cancel and timeout
                // messages can offer a resume.
                string archiveRoot = await Task.Run(() =>
                    accounts.DownloadClientAsync(package,
                        payloadCacheDirectory,
                        progress,
                        attempt.Token, 0, saved => savedBytes = saved),
                    attempt.Token);
                bool sameDrive = string.Equals(
                    Path.GetPathRoot(Path.GetFullPath(archiveRoot)),
                    Path.GetPathRoot(requested),
                    StringComparison.OrdinalIgnoreCase);
                downloadFormPackage = package;
                HubClient added = null;
                string folder = await Task.Run(async () =>
                {
                    // The installer receives the downloaded archive root, a preparation step run
                    // on a temporary HubClient with a new id pointing at the staging folder, and a
                    // final callback that adds the library record.
                    return await HubClientInstaller.InstallAsync(package,
                        reserve => Task.FromResult(archiveRoot), requested, registered,
                        (stage, token) => launcher.PrepareDownloadedClientAsync(new HubClient { Id = Guid.NewGuid().ToString("N"),
                            Name = name, Folder = stage, Expansion = package.Expansion }, token, progress),
                        accounts.RequireClientDownloadAccessAsync, progress, attempt.Token,
                        Path.Combine(dataDirectory, "ClientInstalls"), websiteEnvironment.WebsiteUri.AbsoluteUri, null,
                        (destination, verify) =>
                        {
                            // verify runs before the library entry is added, so a failed
                            // verification leaves no record.
                            verify();
                            HubClient client = library.AddValidated(destination, name, null, package.Expansion);
                            // Expose the fresh record before backup planning
                            // or final persistence can fail.
                            added = client;
                            registeredClient(client);
                        },
                        name);
                }, attempt.Token);
                // added has been set by the installer's final callback by this point, and its file
                // check waits for the next idle poll.
                pendingClientChecks.Add(added.Id);
                // Vanilla clients need an extra scaling step. Its failure throws, but the client
                // stays installed and registered.
                if (downloadExpansion == "vanilla")
                {
                    string scalingProblem;
                    if (!HubClientInstaller.FinishVanillaScaling(folder, out scalingProblem))
                    {
                        throw new IOException(
                            "The client is installed and registered. Use Update to finish Windows scaling. "
                            + scalingProblem);
                    }
                    progress(new HubCopyProgress("Client installed.", 100, "apply", false, "register"));
                }
                status = name + " is installed. Checking its files next…";
                reliability?.Finish(measurement, "completed");
                return added.Id;
            }
            catch (OperationCanceledException error) when (attempt.IsCancellationRequested)
            {
                reliability?.Finish(measurement, lifetime.IsCancellationRequested ? null : "cancelled");
                status = "Download canceled." + (savedBytes > 0 ? " Retry to resume the saved download." : "");
                throw new OperationCanceledException(status, error, attempt.Token);
            }
            catch (Exception error) when (error is TimeoutException || error is OperationCanceledException)
            {
                reliability?.Finish(measurement, "failed");
                status = "The client download connection timed out." + (savedBytes > 0
                    ? " Retry to resume the saved download."
                    : " Retry the download.");
                throw new TimeoutException(status, error);
            }
            catch (Exception error)
            {
                reliability?.Finish(measurement, "failed");
                status = "Client download stopped: " + error.Message;
                // A partial install is discarded only after an IOException that followed a player
                // cancel, never on shutdown.
                if (error is IOException && downloadCancelledByPlayer
                    && !lifetime.IsCancellationRequested)
                {
                    // Only a confirmed player cancellation discards the
                    // partially installed client.
                    HubFinishedClients.Discard(
                        Path.Combine(dataDirectory, "ClientInstalls"), requested);
                }
                throw;
            }
            finally
            {
                // The cancel source and operation id are cleared only if a newer attempt has not
                // replaced them; busy and progress fields always reset.
                if (ReferenceEquals(downloadCancel, attempt))
                {
                    downloadCancel = null;
                    downloadOperationId = null;
                }
                attempt.Dispose();
                downloadPercent = null;
                downloadPhase = null;
                busy = false;
                PushState();
            }
        }

        /// <summary>
        /// Opens a website address in the browser. Any address that
        /// websiteEnvironment.IsTrustedAddress rejects is refused before a process starts.
        /// </summary>
        private void OpenWebsite(Uri uri)
        {
            if (!websiteEnvironment.IsTrustedAddress(uri))
            {
                throw new InvalidOperationException("Unrecognized website address.");
            }
            // Shell execution opens the address in the default browser; Mono's shell cannot open an
            // address, so off Windows the desktop's opener does.
            Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(uri.AbsoluteUri)
                { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + uri.AbsoluteUri + "\"") { UseShellExecute = false });
        }
    }
}
