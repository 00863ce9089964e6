/*
 * Measures usage-sharing actions per game client and uploads them through the accounts service,
 * and picks per-expansion launch profiles and credentials. BeginMeasuredClients starts action ids
 * only while consent, settings, sign-in and a non-smoke run all allow it, and parks them in
 * measuredClients by client id. FinishMeasuredClient or FinishRemainingClients later removes and
 * closes them. PollActionStats sends due onboarding stats and journeys, throttled by the three
 * next-probe times and guarded by sendingActions. ResetActionTransport cancels in-flight sends and
 * clears those times, so a change of consent takes effect at the next poll.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Norrimex.Updater;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        /// <summary>
        /// Holds measured actions, the consent flag and the connection the actions are bound to;
        /// every upload re-checks it after each await.
        /// </summary>
        private HubActionStats actionStats;
        /// <summary>
        /// Linked to the form lifetime; it is replaced rather than reused on reset, so uploads
        /// still holding the old token stop without affecting new ones.
        /// </summary>
        private CancellationTokenSource actionCancel;
        /// <summary>
        /// Set before the first await in PollActionStats so a timer tick arriving mid-upload cannot
        /// start a second, overlapping send.
        /// </summary>
        private bool sendingActions;
        private bool showActionOffer;
        /// <summary>
        /// Earliest time the next upload may run; DateTimeOffset.MinValue means no wait.
        /// </summary>
        private DateTimeOffset nextActionPoll;
        private DateTimeOffset nextOnboardingProbe;
        private DateTimeOffset nextJourneyProbe;
        /// <summary>
        /// Standard Win32 values for a non-client double-click, the system-command message, the
        /// caption hit-test code and the maximize command.
        /// </summary>
        private const int WmNcLButtonDoubleClick = 0xA3;
        private const int WmSysCommand = 0x112;
        private const int HtCaption = 2;
        private const int ScMaximize = 0xF030;
        private const string UiHost = "norrimex.example";
        private const string UiAddress = "https://norrimex.example/index.html";
        private readonly HubLibrary library;
        /// <summary>
        /// Per-expansion stores; the profiles and gameCredentials properties choose between each
        /// pair from currentExpansion.
        /// </summary>
        private readonly HubLaunchProfiles vanillaProfiles;
        private readonly HubLaunchProfiles tbcProfiles;
        private readonly HubAccounts accounts;
        private readonly HubGameCredentials vanillaCredentials;
        private readonly HubGameCredentials tbcCredentials;
        private readonly HubWebsiteEnvironment websiteEnvironment;
        private HubLaunchService launcher;
        private readonly HubAddonService addons;
        private string addonClientId;
        private string addonFolder;
        private int? addonPercent;
        private readonly Norrimex.Updater.HubRuntimeUpdate hubUpdate;
        private readonly string healthHandoff;
        private readonly string updateWarning;
        private bool pollingHubUpdate;
        private bool refreshingRealms;
        private bool waitingForLateReady;
        private bool screenNavigationStarted;
        private bool browserClosed;
        private string openingTimeoutIncident;
        private CancellationTokenSource authorization;
        private TaskCompletionSource<HubAuthorizationCallback> browserCallback;
        private CancellationTokenSource discoveryCancel;
        private CancellationTokenSource duplicateCancel;
        private string duplicateOperationId;
        private HubClient duplicateSource;
        private CancellationTokenSource downloadCancel;
        private CancellationTokenSource estimateCancel;
        private CancellationTokenSource installEstimateCancel;
        private string downloadOperationId;
        private long estimateTicket;
        private long installEstimateTicket;
        private int? downloadPercent;
        private string downloadPhase;
        private CancellationTokenSource clientOperationCancel;
        private HubClient clientOperationOwner;
        private string clientOperationId;
        private bool clientVerificationRunning;
        private bool probingExternalClients;
        private string diagnosticAction;
        private string diagnosticOutcome;
        private int? duplicatePercent;
        private string duplicatePhase;
        private int? setupPercent;
        private string setupPhase;
        private bool discoveryRunning;
        private bool discoveryCompleted;
        private bool discoveryCancelled;
        private int discoveredDirectories;
        private bool pollingRelease;
        private readonly string dataDirectory;
        private readonly string webViewDirectory;
        private readonly string payloadCacheDirectory;
        private HubClientPackage downloadFormPackage;
        private readonly bool startupLaunch;
        private volatile bool pendingWebsiteConnection;
        private bool websiteConnectionHandling;
        private HubAccountWindow accountWindow;
        private bool refreshingAccounts;
        private bool accountDirectoryStale;
        private bool accountsRefreshRequested;
        private bool disconnecting;
        private readonly string smokeDirectory;
        private readonly bool startupIntroEnabled;
        private bool startupHiddenToTray;
        private bool autoUpdateTried;
        private bool autoUpdateWaitingForWindow;
        private bool launcherRestarting;
        private bool startupAnimationVerified;
        private bool startupFinishing;
        private bool startupCompleted;
        private double startupAnimationMilliseconds;
        private double startupReadyMilliseconds;
        private HubAccountDirectory directory;
        private bool notesReadFailed;
        private HubDeviceAuthorization device;
        private bool ready;
        private bool busy;
        private bool exiting;
        private bool applyingBounds;
        private TableLayoutPanel screenRecovery;
        private Button reloadScreen;
        private bool reloadRequested;
        private bool refreshingNotes;
        private int completed;
        private int total;
        private int accountGeneration;
        private bool? publishedSignIn;
        private CancellationTokenSource availabilityCancel;
        private string availabilityForm;
        private string readyJourneyForm;
        private string readyJourneyEpoch;
        private string readyJourneyConnection;
        private string readyJourneyExpansion;
        private bool readyJourneyShown;
        private bool readyJourneyFinished;
        private bool duplicateCancelledByPlayer;
        private bool downloadCancelledByPlayer;
        private HashSet<string> launchedInBatch;
        private RendererCatalogue rendererCatalogue;
        private object rendererOperation;
        private HubPublisher publisher;
        private bool publisherWorking;
        private bool publisherDiagnosticPending;
        private int? publisherRetryGeneration;
        private long publisherRequest;
        private long publisherDecision;
        private long publisherRevocation;
        private long directoryDecision;
        private bool checkingPublisherAccess;
        private HubReports reports;
        private HubReliability reliability;
        private CancellationTokenSource reliabilityCancel;
        private bool pollingReliability;
        private DateTimeOffset nextReliabilityTry;
        private HubOperationHistory operationHistory;
        private CancellationTokenSource reportsCancel;
        private UnhandledExceptionEventHandler reportFatalHandler;
        private bool pollingReports;
        private string activeInstallExpansion;
        // The usage receipt of the running download, which its install progress advances.
        private string activeInstallAction;
        private string reportOwner;
        private long? reportGeneration;
        private Newtonsoft.Json.Linq.JObject reportView;
        private HubIncidents incidents;
        private StartupSupport startupSupport;
        private string startupIncident;
        private bool sendingStartup;
        /// <summary>
        /// Reads the DPI awareness context attached to a window handle.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr GetWindowDpiAwarenessContext(IntPtr hwnd);
        /// <summary>
        /// Converts a DPI awareness context into its numeric awareness level.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);
        /// <summary>
        /// Win32 SendMessage, which blocks until the target window has handled the message.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// Does nothing before the transport exists, so a consent change during startup does not
        /// create a token source early.
        /// </summary>
        private void ResetActionTransport()
        {
            if (actionCancel == null)
            {
                return;
            }

            // Cancel comes before Dispose so any awaiting upload sees cancellation rather than a
            // disposed source.
            actionCancel.Cancel();
            actionCancel.Dispose();
            actionCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // Clearing all three throttles lets the next PollActionStats call run at once under
            // the new choice.
            nextActionPoll = nextOnboardingProbe = nextJourneyProbe = DateTimeOffset.MinValue;
        }

        /// <summary>
        /// Applies the player's usage-sharing choice; throws InvalidOperationException before
        /// changing anything if settings failed to load, and IOException for any later failure.
        /// </summary>
        private void SetActionConsent(bool enabled)
        {
            if (enabled && library.LoadError != null)
            {
                throw new InvalidOperationException("Restore the launcher settings before enabling usage sharing.");
            }

            showActionOffer = false;
            var incidentsCleared = true;
            // True when turning sharing off (even if it is already off) or turning it on from off;
            // re-enabling while already enabled leaves stored incidents untouched.
            if (enabled != actionStats.Enabled || !enabled)
            {
                // A missing incidents store counts as cleared, so only a real Clear failure makes
                // the save fail.
                incidentsCleared = incidents?.Clear() ?? true;
                reports?.ForgetIncidentReports();
            }

            // Reset before SetEnabled so uploads started under the old choice are cancelled before
            // the new choice is stored.
            ResetActionTransport();
            try
            {
                actionStats.SetEnabled(enabled);
                if (enabled)
                {
                    // Binds only when enabling, so new actions are attributed to the account
                    // connection active at consent time.
                    actionStats.BindConnection(accounts.ReportConnectionKey);
                }

                if (!incidentsCleared)
                {
                    // Reuses the catch below so an incident-clearing failure reports the same
                    // retry message as a failed save.
                    throw new IOException();
                }
            }
            catch
            {
                throw new IOException(
                    "Usage sharing is paused. Retry saving your choice before closing.");
            }
            finally
            {
                // Runs on success and failure alike, so the UI always reflects the state that was
                // actually stored.
                PushState();
            }
        }

        /// <summary>
        /// Returns null whenever an action must not be recorded; callers drop null ids rather than
        /// treating them as errors.
        /// </summary>
        private string BeginAction(
            string operation,
            string expansion,
            string client = null)
        {
            if (actionStats?.Enabled != true
                || library.LoadError != null
                || smokeDirectory != null
                || !LauncherSignedIn)
            {
                return null;
            }

            // Rebinding before Begin ties the new action to the connection that is current right
            // now.
            actionStats.BindConnection(accounts.ReportConnectionKey);
            return actionStats.Begin(operation, expansion, client);
        }

        /// <summary>
        /// Derives a stable key for one installed copy from its id and pinned folder path, so the
        /// same id in another folder yields a different key; empty on missing data or any failure.
        /// </summary>
        internal static string InstallClientKey(HubClient client)
        {
            if (client == null
                || string.IsNullOrEmpty(client.Id)
                || string.IsNullOrEmpty(client.Folder))
            {
                return "";
            }

            try
            {
                string pinnedPath;
                // The folder stays pinned while the key is computed, so the hashed path is the
                // resolved pinned path rather than the raw folder string.
                using (HubCopyRecovery.PinDirectory(client.Folder, out pinnedPath, false))
                {
                    return Norrimex.Updater.Hashing.Sha256Bytes(
                        System.Text.Encoding.UTF8.GetBytes(
                            client.Id
                            + "|"
                            + pinnedPath)).Substring(0, 32);
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Starts one action per requested operation for each client not already being measured.
        /// </summary>
        private void BeginMeasuredClients(
            IEnumerable<HubClient> clients,
            string[] operations)
        {
            if (operations.Length == 0 || actionStats?.Enabled != true)
            {
                return;
            }

            foreach (HubClient client in clients)
            {
                // Skipping clients already present prevents a repeated call from starting a second
                // set of ids that would never be finished.
                if (measuredClients.ContainsKey(client.Id))
                {
                    continue;
                }

                // The install key is computed only when a launch is measured; for example
                // operations {"launch","verify"} give two ids that both carry the key.
                var installKey = operations.Contains("launch")
                    ? InstallClientKey(client)
                    : null;
                var ids = operations.Select(operation => BeginAction(
                    operation,
                    client.Expansion,
                    installKey)).Where(id => id != null).ToArray();
                // If every BeginAction returned null, for example while signed out, the client is
                // not recorded at all.
                if (ids.Length != 0)
                {
                    measuredClients[client.Id] = ids;
                }
            }
        }

        /// <summary>
        /// Closes whatever measured actions are still open for the given clients, for example after
        /// a batch aborts.
        /// </summary>
        private void FinishRemainingClients(
            IEnumerable<HubClient> clients,
            bool cancelled = false)
        {
            if (measuredClients == null || measuredClients.IsEmpty)
            {
                return;
            }

            // During shutdown the outcome is null; otherwise it is "cancelled" when the caller
            // says so and "failed" in every other case.
            var outcome = lifetime.IsCancellationRequested
                ? null
                : cancelled
                    ? "cancelled"
                    : "failed";
            foreach (HubClient client in clients)
            {
                // Clients already finished were removed from measuredClients, so only still-open
                // ones receive this outcome.
                FinishMeasuredClient(client, outcome);
            }
        }

        /// <summary>
        /// Finishes all action ids of one client and returns a process receipt, or null when
        /// nothing was being measured.
        /// </summary>
        private string FinishMeasuredClient(
            HubClient client,
            string outcome,
            string cause = null,
            DateTimeOffset? startedAt = null)
        {
            string receipt = null;
            if (client != null
                && measuredClients != null
                && measuredClients.TryRemove(client.Id, out var ids))
            {
                // Only a completed outcome records the install key, tying the success to the exact
                // copy on disk.
                var installKey = outcome == "completed"
                    ? InstallClientKey(client)
                    : null;
                foreach (string id in ids)
                {
                    actionStats.FinishWithCause(
                        id,
                        outcome,
                        cause,
                        installKey,
                        startedAt);
                    // A later non-null receipt replaces an earlier one; a null result keeps the
                    // previous receipt.
                    receipt = actionStats.FirstProcessReceipt(id) ?? receipt;
                }
            }

            return receipt;
        }

        /// <summary>
        /// True only when journeys may be shared right now; reading it also rebinds actionStats to
        /// the current connection.
        /// </summary>
        private bool SharingJourney
        {
            get
            {
                if (smokeDirectory != null
                    || exiting
                    || !LauncherSignedIn
                    || library.LoadError != null
                    || actionStats?.Enabled != true)
                {
                    return false;
                }

                actionStats.BindConnection(accounts.ReportConnectionKey);
                // Checked after binding because the bind alone does not guarantee the stats
                // accepted the current key.
                return actionStats.IsBoundTo(accounts.ReportConnectionKey);
            }
        }

        /// <summary>
        /// Records blocked launch keys in order after an earlier recording task, but only if
        /// consent and the connection have not changed since the epoch and connection were
        /// captured.
        /// </summary>
        private static async Task RecordLaunchBlock(
            Task previous,
            Task<List<string>> keys,
            HubActionStats stats,
            string epoch,
            string connection,
            string expansion,
            string group,
            string reason)
        {
            // A failure of the earlier recording must not stop this one; it only fixes the order.
            try { await previous; } catch { }
            var recorded = await keys;
            // A changed ChoiceEpoch means consent was reset meanwhile, so these observations
            // belong to a discarded choice and are dropped.
            if (epoch == null
                || stats.ChoiceEpoch != epoch
                || !stats.IsBoundTo(connection))
            {
                return;
            }

            foreach (string key in recorded)
            {
                stats.ObserveBlock(key, expansion, group, reason);
            }
        }

        /// <summary>
        /// Compares component sets of two content options; for example {A,B} to {B,C} yields both
        /// "visual-install" and "visual-remove", and identical sets yield an empty array.
        /// </summary>
        private static string[] VisualDirections(
            string previous,
            string target,
            HubClient client)
        {
            var before = HubContentOptions.Components(previous, client.Graphics);
            var after = HubContentOptions.Components(target, client.Graphics);
            var directions = new List<string>();
            if (after.Except(before).Any())
            {
                directions.Add("visual-install");
            }
            if (before.Except(after).Any())
            {
                directions.Add("visual-remove");
            }

            return directions.ToArray();
        }

        /// <summary>
        /// Uploads due onboarding stats, then due journeys, at most one run at a time and only
        /// while sharing is allowed.
        /// </summary>
        private async Task PollActionStats()
        {
            if (smokeDirectory != null
                || exiting
                || sendingActions
                || library.LoadError != null
                || !LauncherSignedIn
                || actionStats?.Enabled != true
                || actionCancel == null
                || lifetime.IsCancellationRequested
                || DateTimeOffset.UtcNow < nextActionPoll)
            {
                return;
            }

            string connection = accounts.ReportConnectionKey;
            actionStats.BindConnection(connection);
            // Once the onboarding probe is due or the server supports onboarding, everything due
            // is considered; otherwise only items sendable with the current build and details
            // capabilities.
            var pending = DateTimeOffset.UtcNow >= nextOnboardingProbe || accounts.SupportsActionOnboarding
                ? actionStats.Due()
                : actionStats.DueForOnboarding(
                    accounts.SupportsActionBuild,
                    accounts.SupportsActionDetails,
                    false);
            // Avoids any network call when nothing is pending and journeys are either not yet due
            // or empty.
            if (pending.Count == 0
                && (DateTimeOffset.UtcNow < nextJourneyProbe
                    || actionStats.DueJourneys().Count == 0))
            {
                return;
            }

            sendingActions = true;
            var token = actionCancel.Token;
            try
            {
                await accounts.ReportOwnerAsync(token);
                // If the account switched while waiting, nothing is sent under the new connection.
                if (token.IsCancellationRequested || connection != accounts.ReportConnectionKey)
                {
                    return;
                }

                if (!accounts.SupportsActionStats)
                {
                    // A server without action-stats support is asked again only after an hour.
                    nextActionPoll = DateTimeOffset.UtcNow.AddHours(1);
                    return;
                }

                // When onboarding or journeys are unsupported their probes back off one hour;
                // MinValue means they are checked on every poll.
                nextOnboardingProbe = accounts.SupportsActionOnboarding
                    ? DateTimeOffset.MinValue
                    : DateTimeOffset.UtcNow.AddHours(1);
                nextJourneyProbe = accounts.SupportsJourney
                    ? DateTimeOffset.MinValue
                    : DateTimeOffset.UtcNow.AddHours(1);

                foreach (Newtonsoft.Json.Linq.JObject onboarding in
                    actionStats.DueForOnboarding(
                        accounts.SupportsActionBuild,
                        accounts.SupportsActionDetails,
                        accounts.SupportsActionOnboarding))
                {
                    // Re-checked each iteration because every await can interleave with sign-out,
                    // withdrawn consent or an account switch.
                    if (token.IsCancellationRequested
                        || !actionStats.Enabled
                        || !LauncherSignedIn
                        || connection != accounts.ReportConnectionKey)
                    {
                        return;
                    }

                    var id = (string)onboarding["id"];
                    var stats = actionStats.PrepareForOnboarding(
                        id,
                        accounts.SupportsActionBuild,
                        accounts.SupportsActionDetails,
                        accounts.SupportsActionOnboarding);
                    if (stats == null)
                    {
                        continue;
                    }

                    // The revision is read before the send so the acknowledgement names exactly
                    // the revision that was uploaded.
                    var revision = (int)stats["revision"];
                    try
                    {
                        await accounts.SendActionStatsAsync(stats, token, connection);
                    }
                    catch (HubAccountsException exception)
                        when (exception.StatusCode == 409
                            || exception.StatusCode == 422)
                    {
                        // A 409 or 422 rejection is acknowledged like a success, so the item is
                        // settled and the loop moves on.
                        if (!token.IsCancellationRequested
                            && connection == accounts.ReportConnectionKey)
                        {
                            actionStats.Acknowledge(id, revision);
                        }
                        continue;
                    }

                    if (!token.IsCancellationRequested
                        && connection == accounts.ReportConnectionKey)
                    {
                        actionStats.Acknowledge(id, revision);
                    }
                }

                if (accounts.SupportsJourney)
                {
                    foreach (Newtonsoft.Json.Linq.JObject journey in
                        actionStats.DueJourneys())
                    {
                        if (token.IsCancellationRequested
                            || !SharingJourney
                            || connection != accounts.ReportConnectionKey)
                        {
                            return;
                        }

                        string sealedBy;
                        try
                        {
                            sealedBy = await accounts.SendJourneyAsync(journey, token, connection);
                        }
                        catch (HubAccountsException exception)
                            when (exception.StatusCode == 409
                                || exception.StatusCode == 422)
                        {
                            if (!token.IsCancellationRequested
                                && SharingJourney
                                && connection == accounts.ReportConnectionKey)
                            {
                                // Rejected journeys are marked refused rather than acknowledged,
                                // keeping them apart from accepted ones.
                                actionStats.RefuseJourney(journey);
                            }
                            continue;
                        }

                        if (!token.IsCancellationRequested
                            && SharingJourney
                            && connection == accounts.ReportConnectionKey)
                        {
                            // The value returned by the server is stored with the acknowledged
                            // journey.
                            actionStats.AcknowledgeJourney(journey, sealedBy);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch
            {
                // Any other failure delays the next attempt by five minutes rather than retrying
                // on every tick.
                nextActionPoll = DateTimeOffset.UtcNow.AddMinutes(5);
            }
            finally
            {
                sendingActions = false;
            }
        }

        /// <summary>
        /// "tbc" selects the TBC store; any other value, null included, selects the vanilla store.
        /// </summary>
        private HubLaunchProfiles profiles
        {
            get { return currentExpansion == "tbc" ? tbcProfiles : vanillaProfiles; }
        }

        private HubGameCredentials gameCredentials
        {
            get { return currentExpansion == "tbc" ? tbcCredentials : vanillaCredentials; }
        }

        private string status
        {
            get { return statusText; }
            // Setting plain text clears statusGroup so an earlier grouped status does not stay
            // attached to the new message.
            set
            {
                statusText = value;
                statusGroup = null;
            }
        }

        /// <summary>
        /// Delegates to HubSignInGate with four facts: connection state, whether a directory is
        /// loaded, whether an authorization is in progress, and whether a disconnect is under way.
        /// </summary>
        private bool LauncherSignedIn
        {
            get
            {
                return HubSignInGate.IsSignedIn(
                    accounts.IsConnected,
                    directory != null,
                    authorization != null,
                    disconnecting);
            }
        }

        internal Uri WebsiteOrigin
        {
            get { return websiteEnvironment.WebsiteUri; }
        }
    }
}
