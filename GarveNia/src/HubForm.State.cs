/*
 * Sends the launcher's complete UI state to the WebView2 page and runs the window's lifecycle:
 * hiding to the tray, restoring, the startup hand-off, closing and disposal. PushState builds one
 * anonymous "state" object from the form's fields, and Send serializes it with the shared Json
 * settings and posts it through PostWebMessageAsJson. Reply answers page requests over the same
 * channel. During startup, AdvanceStartup feeds milestones to the loading control,
 * TryFinishStartup waits for InterfaceReady and the minimum intro time, and ShowMainInterface
 * swaps in the browser and starts the timers and background checks. Website connection requests
 * that arrive before the form or page is ready are held in pendingWebsiteConnection and handled
 * later by CompleteWebsiteConnection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        private void PushState()
        {
            // This is the same guard Send uses. Returning here also skips the sign-in bookkeeping
            // below, so publishedSignIn keeps its old value and a sign-in transition is still
            // detected on the first push that gets through.
            if (!ready || IsDisposed || browser.CoreWebView2 == null) return;
            string realm;
            // publishedSignIn holds the sign-in value last published and is null before the first
            // push, which GetValueOrDefault reads as false. This condition and the next one are
            // therefore true only on the push where the launcher becomes signed in (null or false
            // to true). Here each client without a tracked process is queued for a check when
            // CheckOnOpen is on.
            if (!publishedSignIn.GetValueOrDefault() && LauncherSignedIn && library.Preferences.CheckOnOpen)
                foreach (HubClient client in library.Clients.Where(client => !processes.ContainsKey(client.Id)))
                    pendingClientChecks.Add(client.Id);
            if (!publishedSignIn.GetValueOrDefault() && LauncherSignedIn)
            {
                StartupTrail.Mark("sign-in-verified");
                startupIncident = null;
                // The && short-circuit means ClaimFirstOffer is called only when the library
                // loaded without error. The offer is claimed once per sign-in transition, not on
                // every push.
                showActionOffer = library.LoadError == null && actionStats?.ClaimFirstOffer() == true;
            }
            if (!LauncherSignedIn) showActionOffer = false;
            publishedSignIn = LauncherSignedIn;
            if (!LauncherSignedIn)
            {
                // This runs on every push while signed out, not only at sign-out. The ?. skips any
                // operation that never started, and already-cancelled sources are cancelled again
                // without effect.
                clientOperationCancel?.Cancel();
                downloadCancel?.Cancel();
                duplicateCancel?.Cancel();
                discoveryCancel?.Cancel();
                installEstimateCancel?.Cancel();
                estimateCancel?.Cancel();
            }
            // The snapshot is refreshed first and then cleared when CanPublish is false, so player
            // report data is sent only to users who can publish. The message also sets
            // playerReports to null in that case.
            RefreshReportSnapshot();
            if (!CanPublish)
            {
                reportUsers = new JArray();
                reportView = null;
            }
            // Nested objects such as clientOperation, duplicate, download, setupCopy and
            // manualGroupStatus are null while their operation is idle, so the page can test for
            // their presence. The expansion "wrath" is mapped to Publisher.Expansion before the
            // publisher state is requested.
            Send(new
            {
                type = "state",
                state = new
                {
                    screenPage = currentPage,
                    screenExpansion = currentExpansion,
                    screenRecovered = screenRecovery != null,
                    preferences = library.Preferences,
                    clients = library.Clients,
                    busy = busy || publisherWorking, launcherRestarting, status, completed, total,
                    manualGroupStatus = statusGroup == null || busy ? null : new
                    {
                        vanilla = statusGroup.For(library.Clients, "vanilla"),
                        tbc = statusGroup.For(library.Clients, "tbc")
                    },
                    clientCheck = clientVerificationRunning && !publisherWorking,
                    publisherWorking,
                    clientOperation = clientOperationCancel == null ? null : new
                    {
                        cancelling = clientOperationCancel.IsCancellationRequested, operationId = clientOperationId,
                        clientId = clientOperationOwner?.Id, expansion = clientOperationOwner?.Expansion
                    },
                    addonOperation = addonClientId == null ? null : new
                    {
                        clientId = addonClientId, folder = addonFolder, percent = addonPercent
                    },
                    rendererOperation,
                    libraryRecovery = library.LoadError,
                    libraryCanRecover = library.CanRecover,
                    libraryCanRestorePrevious = library.CanRestorePrevious,
                    hubUpdate = hubUpdate.View, updateWarning,
                    profiles = vanillaProfiles.Items.Concat(tbcProfiles.Items),
                    selectedProfileId = vanillaProfiles.SelectedProfileId,
                    selectedProfiles = new { vanilla = vanillaProfiles.SelectedProfileId, tbc = tbcProfiles.SelectedProfileId },
                    profileLoadError = profiles.LoadError,
                    profileRecoveryExpansion = currentExpansion,
                    profileCanRestore = profiles.CanRestore,
                    profilePasswordNotices = new
                    {
                        vanilla = HubGameCredentialDialog.StorageNotice("vanilla"),
                        tbc = HubGameCredentialDialog.StorageNotice("tbc")
                    },
                    tweakOptions = Norrimex.Updater.HubExecutableTweaks.Options,
                    realms = realmStatus.Realms,
                    tbcProfileRealmAvailable = !accountDirectoryStale && directory != null && directory.Realms.TryGetValue("tbc", out realm) && realm == "available",
                    notes,
                    notesStatus = notesReadFailed ? "Patch notes are available. Their read status could not be saved." : notesStatus,
                    unread = notes.Count > 0 && NotesFingerprint() != library.Preferences.LastReadNotes,
                    connected = accounts.IsConnected,
                    signedIn = LauncherSignedIn,
                    accountGeneration,
                    signingOut = disconnecting,
                    refreshingAccounts,
                    connectionStatus, connectionDetail,
                    websiteEnvironment = websiteEnvironment.IsDevelopment ? "development" : "production",
                    updateSource = launcher.UsesLocalPreview ? "local-preview" : "signed-release",
                    websiteAddress = websiteEnvironment.WebsiteUri.AbsoluteUri,
                    canManageWebsite = accounts.CanManageWebsite,
                    canPublish = CanPublish,
                    publisherAccessRetry = CanRetryPublisher,
                    checkingPublisherAccess,
                    publisher = CanPublish ? Publisher.StateForExpansion(
                        currentExpansion == "wrath" ? Publisher.Expansion : currentExpansion) : null,
                    publisherPhase = CanPublish ? publisherPhase : "",
                    showActionOffer,
                    reportIncidentEpoch = LauncherSignedIn ? incidents?.SelectionEpoch : null,
                    reportIncidents = LauncherSignedIn
                        ? incidents?.NamedChoices(accounts.ReportConnectionKey, currentExpansion, library.Clients) : null,
                    shareActionStats = actionStats?.Enabled == true,
                    actionStatsUnavailable = actionStats?.Unavailable == true,
                    shareReliability = reliability.Enabled,
                    reliabilityUnavailable = reliability.Unavailable,
                    reports = new
                    {
                        pending = reports.Pending,
                        status = reports.Status,
                        diagnostics = reportDiagnostics,
                        result = LauncherSignedIn ? reports.ManualResult(accounts.ReportConnectionKey, out _, null) : ""
                    },
                    startupIssue = startupIncident != null,
                    recoveryDiagnostics = !LauncherSignedIn && (startupIncident != null || operationHistory.HasFailure("accounts")),
                    playerReports = CanPublish ? new { users = reportUsers, view = reportView } : null,
                    accounts = directory == null ? new List<HubGameAccount>() : directory.Accounts,
                    device = device == null ? null : new { device.UserCode },
                    authorizing = authorization != null,
                    duplicate = duplicateCancel == null ? null : new
                    {
                        operationId = duplicateOperationId, clientId = duplicateSource.Id, expansion = duplicateSource.Expansion,
                        cancelling = duplicateCancel.IsCancellationRequested, percent = duplicatePercent, phase = duplicatePhase
                    },
                    download = downloadCancel == null ? null : new
                    {
                        operationId = downloadOperationId, expansion = activeInstallExpansion, percent = downloadPercent,
                        phase = downloadPhase, cancelling = downloadCancel.IsCancellationRequested
                    },
                    setupCopy = setupPhase == null ? null : new { percent = setupPercent, phase = setupPhase },
                    settingsPath = dataDirectory,
                    discovery = new
                    {
                        running = discoveryRunning, completed = discoveryCompleted, cancelled = discoveryCancelled,
                        status = discoveryStatus, scanned = discoveredDirectories, results = discoveredClients
                    }
                }
            });
            // This runs only after a state message has been built, that is, only on pushes that
            // passed the guard at the top.
            CapturePublisherLockDiagnostics();
        }
        private void Reply(string id, object result, string error)
        {
            // Replies without an id are dropped, so requests sent without an id never get an
            // answer.
            if (id != null) Send(new { type = "reply", id, result, error });
        }
        private void Send(object message)
        {
            // Messages sent before the page is ready or after disposal are discarded, not queued.
            // The page catches up on the next PushState, which always sends the full state.
            if (ready && !IsDisposed && browser.CoreWebView2 != null)
                browser.CoreWebView2.PostWebMessageAsJson(JsonConvert.SerializeObject(message, Json));
        }
        private Task ShowPage(string page)
        {
            // While signed out, every page request is redirected to "accounts". currentPage
            // changes even when the browser core is missing, so the next state push still carries
            // it. SerializeObject turns the name into a quoted, escaped JavaScript string literal.
            currentPage = LauncherSignedIn ? page : "accounts";
            return browser.CoreWebView2 == null ? Task.CompletedTask : browser.CoreWebView2.ExecuteScriptAsync(
                "window.norrimex.showPage(" + JsonConvert.SerializeObject(currentPage) + ")");
        }
        private async Task CompleteWebsiteConnection()
        {
            // websiteConnectionHandling makes any call that comes in during the awaits below
            // return at once.
            if (!ready || !pendingWebsiteConnection || websiteConnectionHandling || exiting || IsDisposed) return;
            // The pending flag is cleared before any await, so the same request is not handled
            // twice.
            pendingWebsiteConnection = false; websiteConnectionHandling = true;
            try
            {
                RestoreWindow(); await ShowPage("accounts");
                // An authorization is already under way, so no new connection is started. The
                // verification page is reopened only while the device code is still unexpired.
                if (authorization != null)
                {
                    if (device != null && device.ExpiresAt > DateTimeOffset.UtcNow)
                        OpenWebsite(device.VerificationUri);
                }
                else
                {
                    // Refreshing may find that the connection is gone, which is why IsConnected is
                    // checked again before starting a new connection.
                    if (accounts.IsConnected) await RefreshAccounts();
                    if (!accounts.IsConnected)
                        StartConnection(null);
                }
            }
            catch (Exception error)
            {
                // Any failure during restore, refresh or connect ends up here and is shown as the
                // connection status, not thrown to the caller.
                connectionStatus = "Website connection unavailable";
                connectionDetail = error.Message; PushState();
            }
            finally { websiteConnectionHandling = false; }
        }
        private void HideToTray()
        {
            // The tray icon stays visible while hidden, since it is the way back to the window.
            tray.Visible = true;
            // Hiding before startup completes counts as a background hand-off, so TryFinishStartup
            // skips the one-second intro wait.
            if (!startupCompleted) startupHiddenToTray = true;
            Hide();
            if (startupHiddenToTray) TryFinishStartup();
        }
        private void RestoreWindow()
        {
            tray.Visible = true;
            // Restoring cancels the background hand-off, so an unfinished startup goes back to
            // showing the intro.
            startupHiddenToTray = false;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            // An update that was held back until the window is visible is queued with BeginInvoke,
            // so it starts after the restore has finished.
            if (autoUpdateWaitingForWindow)
                BeginInvoke(new Action(async () => await InstallLauncherUpdateIfDue()));
        }
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The loading animation follows visibility only until startup completes. After that
            // the loading control is hidden and left paused.
            if (startupCompleted || !IsHandleCreated) return;
            if (Visible) loading.ResumeAnimation();
            else loading.PauseAnimation();
        }
        internal void ActivateFromOtherInstance()
        {
            // BeginInvoke needs a created handle, so a request that arrives before the handle
            // exists is dropped. The restore itself runs later on the form's thread.
            if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(RestoreWindow));
        }
        internal void ActivateConnectionFromWebsite()
        {
            if (IsDisposed) return;
            // With no handle yet, only the flag is set. ShowMainInterface checks it once startup
            // completes.
            if (!IsHandleCreated)
            {
                pendingWebsiteConnection = true;
                return;
            }
            BeginInvoke(new Action(() =>
            {
                RestoreWindow(); pendingWebsiteConnection = true;
                // If the page is not ready yet, the flag stays set and ShowMainInterface handles
                // the connection after startup.
                if (ready) BeginInvoke(new Action(async () => await CompleteWebsiteConnection()));
            }));
        }
        protected override void OnMove(EventArgs e)
        {
            base.OnMove(e);
            // Stop followed by Start restarts the timer's interval on every move, so a burst of
            // moves gives one tick after the last one. applyingBounds excludes moves made by the
            // code itself, and only the Normal state qualifies.
            if (ready && !applyingBounds && WindowState == FormWindowState.Normal)
            {
                boundsTimer.Stop();
                boundsTimer.Start();
            }
        }
        private void SaveBounds()
        {
            // Only the position of a normal window is stored, never minimized or maximized
            // coordinates. Nothing is written while the library has a load error.
            if (library.LoadError != null || !library.Preferences.RememberBounds || WindowState != FormWindowState.Normal) return;
            library.Preferences.WindowX = Left;
            library.Preferences.WindowY = Top;
            // A save failure only updates the status line. The new coordinates stay in Preferences
            // and are included in the next successful save.
            try { library.Save(); }
            catch (Exception error) { status = "Window position could not be saved: " + error.Message; PushState(); }
        }
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // An active publisher blocks every close, including explicit exits. exiting is reset
            // so that a later user close follows the close-to-tray rule again.
            if (publisher != null && publisher.Active)
            {
                e.Cancel = true;
                exiting = false;
                status = "Wait for Publisher to finish before exiting the launcher.";
                PushState();
                return;
            }
            // Only a user close with CloseToTray set is turned into hiding. An explicit exit, or
            // any other close reason, goes on to full teardown.
            if (!exiting && e.CloseReason == CloseReason.UserClosing && library.Preferences.CloseToTray)
            {
                e.Cancel = true;
                HideToTray();
                return;
            }
            // Each tracked process gets a final ObserveMinute call with the last argument true
            // before the form goes away.
            foreach (var process in processes.Values)
                process.ObserveMinute(actionStats, accounts.ReportConnectionKey, true);
            SaveBounds();
            // Cancelling lifetime signals any background work tied to it. The specific operations
            // below are cancelled directly.
            lifetime.Cancel();
            if (authorization != null) authorization.Cancel();
            if (discoveryCancel != null) discoveryCancel.Cancel();
            if (accountWindow != null && !accountWindow.IsDisposed) accountWindow.ExitWindow();
            loading.PauseAnimation(); openingDeadline.Stop();
            tray.Visible = false;
            processTimer.Stop();
            boundsTimer.Stop();
            realmTimer.Stop();
            accountTimer.Stop();
            updateTimer.Stop();
            reportsTimer.Stop();
            base.OnFormClosing(e);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Teardown also happens here because Dispose can run without a prior
                // OnFormClosing. lifetime is cancelled again, and repeating a cancel has no
                // effect.
                openingDeadline.Dispose();
                DisposeReports();
                lifetime.Cancel();
                tray.Dispose();
                processTimer.Dispose();
                boundsTimer.Dispose();
                realmTimer.Dispose();
                accountTimer.Dispose();
                updateTimer.Dispose();
                realmStatusService.Dispose();
                // Disposing a Process releases only its handle. It does not end the running game.
                foreach (var process in processes.Values) process.Process.Dispose();
                browser.Dispose();
                loading.Dispose();
            }
            base.Dispose(disposing);
        }
        private void AdvanceStartup(HubStartupMilestone milestone)
        {
            // Invalidate repaints the form so the new milestone appears at once.
            loading.ReportMilestone(milestone); Invalidate();
        }
        private void TryFinishStartup()
        {
            // startupFinishing keeps the finish from running twice while the delayed hand-off
            // below is pending.
            if (!ready || loading.Milestone != HubStartupMilestone.InterfaceReady ||
                exiting || IsDisposed || startupCompleted || startupFinishing) return;
            bool backgroundHandoff = !startupIntroEnabled || startupHiddenToTray;
            // When the intro is playing it runs for at least 1000 ms. For example, reaching
            // InterfaceReady at 600 ms returns here without finishing, so a later call has to
            // complete startup.
            if (!backgroundHandoff && loading.ElapsedMilliseconds < 1000) return;
            startupFinishing = true;
            // These values are recorded for WriteStartupDiagnostic, which runs from
            // ShowMainInterface.
            startupAnimationMilliseconds = loading.ElapsedMilliseconds;
            startupAnimationVerified = loading.PaintedMotion;
            loading.FinishAnimation(); Invalidate();
            if (backgroundHandoff)
            {
                ShowMainInterface();
                return;
            }
            // On the intro path, the interface appears 160 ms after FinishAnimation, not at once.
            BeginInvoke(new Action(async () =>
            {
                await Task.Delay(160); ShowMainInterface();
            }));
        }
        private void ShowMainInterface()
        {
            if (exiting || IsDisposed || startupCompleted) return;
            // When the page is not ready or a screen recovery is active, startupFinishing is reset
            // so a later TryFinishStartup can try again.
            if (!ready || screenRecovery != null) { startupFinishing = false; return; }
            startupCompleted = true;
            WriteStartupDiagnostic();
            // Clearing TransparencyKey turns off the transparency used while only the loading
            // control was shown.
            TransparencyKey = Color.Empty;
            loading.Visible = false;
            browser.Visible = true;
            browser.BringToFront();
            Invalidate();
            // Update forces a paint before the health handoff is acknowledged. Any failure sets
            // exiting and closes, so close-to-tray cannot turn the close into hiding.
            if (healthHandoff != null) BeginInvoke(new Action(() =>
            {
                try
                {
                    Update();
                    HubRuntimeBootstrap.Acknowledge(healthHandoff, Environment.GetEnvironmentVariable("NORRIMEX_HUB_UPDATE_TOKEN"),
                        Application.ExecutablePath,
                        "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                        ReleaseChannel.Origins);
                }
                catch { exiting = true; Close(); }
            }));
            // Smoke runs replace the normal timers, polling and startup checks entirely.
            if (smokeDirectory != null) BeginInvoke(new Action(async () => await RunSmoke()));
            else
            {
                realmTimer.Start(); accountTimer.Start(); updateTimer.Start(); reportsTimer.Start(); PollReports();
                PollReliability(); RetryStartupReports();
                // Realm status and startup checks are queued with BeginInvoke, so they run after
                // ShowMainInterface returns.
                BeginInvoke(new Action(async () => await RefreshRealmStatus()));
                BeginInvoke(new Action(async () => await StartupChecks()));
            }
            // This handles a website connection request held back before the handle existed or
            // while the page was not ready.
            if (pendingWebsiteConnection) BeginInvoke(new Action(async () => await CompleteWebsiteConnection()));
        }
        private void WriteStartupDiagnostic()
        {
            // The diagnostic is written only when the variable is exactly "1".
            if (Environment.GetEnvironmentVariable("NORRIMEX_STARTUP_DIAGNOSTICS") != "1") return;
            try
            {
                // The file is overwritten on each run. All errors are swallowed so diagnostics
                // never affect startup. secretFilesPresent checks for a file named after the
                // install folder with "-journal.json" appended.
                File.WriteAllText(Path.Combine(dataDirectory, "startup-diagnostic.json"),
                    JsonConvert.SerializeObject(new
                    {
                        startupIntroEnabled, startupHiddenToTray,
                        updateSource = launcher.UsesLocalPreview ? "local-preview" : "signed-release",
                        websiteEnvironment = websiteEnvironment.IsDevelopment ? "development" : "production",
                        settingsPath = dataDirectory, localSourceConfigPresent = File.Exists(Path.Combine(dataDirectory, "client-source.json")),
                        reducedInterfaceMotion = library.Preferences.ReduceMotion,
                        startupReadyMilliseconds, startupAnimationMilliseconds, startupAnimationVerified,
                        completedStartupMilestone = loading.Milestone.ToString(),
                        firstVisiblePaintHadActivity = loading.FirstVisiblePaintHadActivity, startupPaintedFrames = loading.PaintedFrames,
                        desktopPreviews = library.Clients.Where(client => client.DesktopPreview).Select(client => new
                        {
                            client.Expansion, client.Variant, client.Resolution, client.Performance,
                            client.FullscreenMain, visualOptionsAvailable = client.FullscreenMain,
                            localAccess = client.LocalAccess, secretFilesPresent = File.Exists(client.InstallFolder + "-journal.json")
                        }).ToArray()
                    }, Formatting.Indented));
            }
            catch { }
        }
        private async Task WriteDesktopPreviewDiagnostic()
        {
            // This runs only with diagnostics on, in the development environment, and with at
            // least one desktop preview client.
            if (Environment.GetEnvironmentVariable("NORRIMEX_STARTUP_DIAGNOSTICS") != "1" ||
                !websiteEnvironment.IsDevelopment || !library.Clients.Any(client => client.DesktopPreview)) return;
            try
            {
                // The 200 ms delay gives the page time to render the latest state before the DOM
                // is read.
                await Task.Delay(200);
                string json = await browser.CoreWebView2.ExecuteScriptAsync(@"JSON.stringify({
                    selectedClient: document.querySelector('[data-content-client]')?.selectedOptions[0]?.textContent,
                    visualOptions: [...document.querySelectorAll('[data-graphics-options=""content""] select option')].map(option => option.textContent),
                    previewLabel: document.querySelector('[data-graphics-options=""content""] .ml-label')?.textContent,
                    launcherVersion: document.querySelector('[data-hub-version]')?.textContent
                })");
                // ExecuteScriptAsync returns the script's result encoded as JSON. Because
                // JSON.stringify already produced a string, the result is a JSON string literal,
                // and DeserializeObject<string> unwraps it back to the object's JSON text.
                File.WriteAllText(Path.Combine(dataDirectory, "desktop-preview-diagnostic.json"),
                    JsonConvert.DeserializeObject<string>(json));
            }
            catch { }
        }
    }
}
