/*
 * Runs a client's optional graphics changes, gates every publishing command behind verified
 * publisher access, reconnects a client to a moved folder, and sets up crash, startup, reliability
 * and action reporting. Account-sensitive commands snapshot accountGeneration and
 * publisherRevocation before awaiting and compare them afterwards, so results and progress from a
 * command whose access changed are dropped. Request numbers from publisherRequest are compared
 * with publisherDecision and directoryDecision, so an older reply cannot overrule a newer one. The
 * busy, publisherWorking and similar flags are set before the work starts and cleared in finally
 * blocks, followed by PushState, so the page always sees the final state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Norrimex.Updater;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        /// <summary>
        /// Sends the command to one of three paths: the skin commands, the three externalGraphics
        /// commands, or any other command as a renderer action. The checks for a Vanilla client,
        /// not a desktop preview, and no running game window all throw before any state changes.
        /// Only externalGraphicsRetire requires a launchable client with no pending configuration.
        /// Any failure sets status to the exception message and marks the diagnostic outcome before
        /// it is rethrown.
        /// </summary>
        async Task RunGraphicsAuxiliary(HubClient client, string command, JObject args)
        {
            if (client.Expansion != "vanilla" || client.DesktopPreview) throw new InvalidOperationException("Choose a regular Vanilla client.");
            bool reconcile = command == "externalGraphicsRetire";
            if (reconcile && (!client.CanLaunch || client.ConfigurationPending)) throw new InvalidOperationException("Update and check this client's required files before changing these options.");
            if (processes.ContainsKey(client.Id)) throw new InvalidOperationException("Close this client's game window first.");
            string root = HubLibrary.ValidateFolder(client.Folder, client.Expansion);
            // Linked to lifetime, so closing the launcher also cancels this operation; the outer
            // finally disposes it after the inner finally has released it.
            var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                BeginClientOperation(operation, client);
                busy = true;
                status = "Applying this client's graphics setting…";
                // Only rendererInstall and rendererUpdate report transfer progress; the other
                // renderer commands only get a plain status line.
                bool transferring = command == "rendererInstall" || command == "rendererUpdate";
                IProgress<UpdateProgress> rendererProgress = null;
                if (transferring)
                {
                    // Progress reports are posted to the UI thread and ignored while the form is
                    // hidden. The first call is made directly so that the checking phase appears
                    // before any release data arrives.
                    Action<UpdateProgress> showProgress = progress => BeginInvoke(new Action(() => { if (Visible) { rendererOperation = progress; status = "Transferring the optional renderer…"; PushState(); } }));
                    rendererProgress = new Progress<UpdateProgress>(showProgress);
                    showProgress(new UpdateProgress { Phase = "Checking renderer release…" });
                }
                else PushState();
                // These two fields feed RefreshReportSnapshot, which builds reportDiagnostics from
                // them. The outcome moves from working to completed, or to needs attention.
                diagnosticAction = command;
                diagnosticOutcome = "working";
                try
                {
                    if (reconcile)
                    {
                        // The flags tested before the try were cached; a fresh check re-tests them
                        // against the files as they are now.
                        await launcher.CheckAsync(client, operation.Token);
                        if (!client.CanLaunch || client.ConfigurationPending) throw new IOException("Update and check this client's required files before changing these options.");
                    }
                    operation.Token.ThrowIfCancellationRequested();
                    if (command == "skinSetting" || command == "skinRecovery" || command == "skinRollback")
                    {
                        // factor must be an integer token equal to 1 (standard) or 4 (higher). A
                        // missing factor gives a null Type and is rejected, and so is the string
                        // "4", because its token type is String.
                        if (command == "skinSetting" && (args["factor"]?.Type != JTokenType.Integer || ((long)args["factor"] != 1 && (long)args["factor"] != 4))) throw new InvalidOperationException("Choose standard or higher resolution textures.");
                        bool standard = command == "skinSetting" && (long)args["factor"] == 1;
                        string verifiedPatch = null;
                        // The verified patch hash is looked up for the standard setting and for
                        // recovery and rollback, but never for factor 4. If standard rendering is
                        // not possible, only the standard setting fails with the reason; recovery
                        // and rollback carry on with a null patch.
                        if (standard || command != "skinSetting")
                        {
                            HubCheckResult current = await launcher.CheckAsync(client, operation.Token);
                            string reason;
                            if (CharacterModelSupport.CanUseStandardRendering(client.GraphicsProfile, current.AppliedGraphicsProfile, current.GraphicsVerified, out reason)) verifiedPatch = current.VerifiedPatchSha256;
                            else if (standard) throw new IOException(reason);
                        }
                        // Recovery completes an interrupted change and rollback undoes the last
                        // one; both pass the verified patch, when there is one.
                        status = await Task.Run(() => new SkinSettingState { standard = standard, verifiedPatch = verifiedPatch, action = new RendererActionState { scope = new RendererOperationState { form = this, client = client, root = root, command = command, args = args, operation = operation } } }.ApplySkinSetting(), operation.Token);
                    }
                    else if (command == "externalGraphicsRetire" || command == "externalGraphicsRestore" || command == "externalGraphicsRecover")
                    {
                        // Check runs again after the reconcile, so the client's flags reflect what
                        // the reconcile changed.
                        status = await launcher.ReconcileExternalGraphicsAsync(client, command, operation.Token);
                        await launcher.CheckAsync(client, operation.Token);
                    }
                    else
                    {
                        // Transferring commands already show progress, so only the other renderer
                        // actions push a separate checking status.
                        if (!transferring) { status = "Checking the optional renderer…"; PushState(); }
                        // The work runs off the UI thread. The token passed to Task.Run only stops
                        // the task from starting; after that, cancellation depends on the
                        // operation object given to RunRendererAction.
                        status = await Task.Run(() => new RendererActionState { transferring = transferring, rendererProgress = rendererProgress, scope = new RendererOperationState { form = this, client = client, root = root, command = command, args = args, operation = operation } }.RunRendererAction(), operation.Token);
                    }
                    diagnosticOutcome = "completed";
                }
                catch (Exception ex) { status = ex.Message; diagnosticOutcome = "needs attention"; throw; }
                finally
                {
                    // Only the operation that still owns clientOperationCancel ends it and clears
                    // the renderer progress. A newer operation that replaced it keeps its own
                    // state.
                    if (ReferenceEquals(clientOperationCancel, operation)) { EndClientOperation(operation); rendererOperation = null; }
                    busy = false;
                    PushState();
                }
            }
            finally { operation?.Dispose(); }
        }

        /// <summary>
        /// Publishing needs both a launcher sign-in and the Publisher flag of the current account
        /// directory.
        /// </summary>
        bool CanPublish => LauncherSignedIn && directory.Publisher;
        /// <summary>
        /// True when PublisherAccessFailed recorded a recoverable failure for this same account
        /// generation and access is not granted at the moment.
        /// </summary>
        bool CanRetryPublisher => LauncherSignedIn && publisherRetryGeneration == accountGeneration && !CanPublish;

        /// <summary>
        /// A reply older than directoryDecision is discarded and returns false. If an authorization
        /// newer than this request has already decided access, the fresh directory's Publisher flag
        /// is replaced with the current CanPublish. For example, a directory reply numbered 5 that
        /// arrives after authorization request 7 cannot turn access back on or off. Otherwise this
        /// reply decides access. Losing access bumps publisherRevocation, which makes running
        /// commands fail PublisherCommandCurrent, and moves the user off the publisher page.
        /// </summary>
        bool AcceptAccountDirectory(HubAccountDirectory fresh, long request)
        {
            if (request < directoryDecision) return false;
            directoryDecision = request;
            accountDirectoryStale = false;
            if (request < publisherDecision)
                fresh.Publisher = CanPublish;
            else
            {
                publisherDecision = request;
                if (!fresh.Publisher)
                {
                    publisherRevocation++;
                    if (currentPage == "publisher") currentPage = "play";
                }
                publisherRetryGeneration = null;
            }
            directory = fresh;
            return true;
        }

        /// <summary>
        /// Uses the same ordering rule as AcceptAccountDirectory. It keeps the old directory but
        /// marks it stale, and treats the error as a publisher access failure under the same
        /// request number.
        /// </summary>
        bool RejectAccountDirectory(Exception error, long request)
        {
            if (request < directoryDecision) return false;
            directoryDecision = request;
            accountDirectoryStale = true;
            PublisherAccessFailed(error, request);
            return true;
        }

        /// <summary>
        /// A failure counts as transient for a connection failure, a cancellation, or status 408 or
        /// 429. It is recoverable only if it is transient, the launcher is not shutting down, and
        /// access was granted or already retryable; then the current generation is stored so
        /// CanRetryPublisher turns true. Every counted failure still revokes access, clears the
        /// phase, and bumps publisherRevocation. The user stays on the publisher page only when a
        /// retry is possible, because RetryPublisherAccess runs only from that page.
        /// </summary>
        void PublisherAccessFailed(Exception error, long request)
        {
            if (request < publisherDecision) return;
            publisherDecision = request;
            bool transient = HubReports.IsConnectionFailure(error) || error is OperationCanceledException || (error is HubAccountsException failure && (failure.StatusCode == 408 || failure.StatusCode == 429));
            bool recover = transient && !lifetime.IsCancellationRequested && (CanPublish || CanRetryPublisher);
            publisherRetryGeneration = recover ? accountGeneration : (int?)null;
            publisherRevocation++;
            if (directory != null) directory.Publisher = false;
            publisherPhase = "";
            if (!recover && currentPage == "publisher") currentPage = "play";
        }

        /// <summary>
        /// Created lazily on first use. Folder detection runs only at creation, and only if access
        /// is granted at that moment.
        /// </summary>
        HubPublisher Publisher
        {
            get
            {
                if (publisher == null)
                {
                    publisher = new HubPublisher(dataDirectory);
                    if (CanPublish) publisher.DetectFolders(null);
                }
                return publisher;
            }
        }
        /// <summary>
        /// Returns the name unchanged when HubPublisher accepts it as a section, and throws
        /// otherwise.
        /// </summary>
        static string PublisherPart(string part) { if (!HubPublisher.IsSection(part)) throw new InvalidOperationException("Unknown publishing section."); return part; }

        /// <summary>
        /// Throws HubBusyException, which RecordReportFault leaves out of crash reports, while the
        /// launcher restarts or another publishing operation is active.
        /// </summary>
        void RequirePublisherIdle()
        {
            if (launcherRestarting) throw new HubBusyException("The launcher is updating and restarts in a moment.");
            if (!HubPublisher.CanOperatePublisher(publisherWorking, Publisher.Active)) throw new HubBusyException("Wait for this publishing operation to finish.");
        }
        /// <summary>
        /// Snapshots the account generation and revocation count, and takes a new request number. A
        /// server failure for the same account is handled as an access failure under that number.
        /// After success, the command still fails if the account changed, access was revoked
        /// meanwhile, or access is no longer granted. Raising publisherDecision to this request
        /// makes AcceptAccountDirectory ignore the Publisher flag of older directory replies.
        /// </summary>
        async Task AuthorizePublisher(string operation)
        {
            if (!CanPublish) throw new InvalidOperationException("Publisher access must be verified first.");
            int generation = accountGeneration;
            long request = ++publisherRequest;
            long revocation = publisherRevocation;
            try { await accounts.AuthorizePublisherAsync(operation, lifetime.Token); }
            catch (Exception error)
            {
                if (generation == accountGeneration) PublisherAccessFailed(error, request);
                PushState();
                throw;
            }
            if (generation != accountGeneration || revocation != publisherRevocation || !CanPublish)
                throw new InvalidOperationException("Publisher access changed. Check access again.");
            publisherDecision = Math.Max(publisherDecision, request);
        }

        /// <summary>
        /// Does nothing unless a retry is pending, no check is already running, and the publisher
        /// page is showing. The website check and then the inspect authorization each await the
        /// server; after each one the retry is abandoned silently if the account changed, a newer
        /// decision was recorded, or a retry no longer applies. Success records this request as the
        /// decision and restores the Publisher flag. A failure goes through PublisherAccessFailed,
        /// which can leave another retry pending.
        /// </summary>
        async Task RetryPublisherAccess()
        {
            if (!CanRetryPublisher || checkingPublisherAccess || currentPage != "publisher") return;
            int generation = accountGeneration;
            long request = ++publisherRequest;
            checkingPublisherAccess = true;
            PushState();
            try
            {
                await websiteEnvironment.VerifyDevelopmentWebsiteAsync(lifetime.Token);
                if (generation != accountGeneration || request < publisherDecision || !CanRetryPublisher) return;
                await accounts.AuthorizePublisherAsync("inspect", lifetime.Token);
                if (generation != accountGeneration || request < publisherDecision || !CanRetryPublisher) return;
                publisherDecision = request;
                publisherRetryGeneration = null;
                directory.Publisher = true;
            }
            catch (Exception error)
            {
                if (generation == accountGeneration) PublisherAccessFailed(error, request);
            }
            finally
            {
                checkingPublisherAccess = false;
                PushState();
            }
        }

        /// <summary>
        /// The "source" folder is refused. "clearGraphics" clears the graphics bundle and switches
        /// back to the published graphics. Every other kind opens a folder picker, and closing the
        /// picker saves nothing. Changes are made on a copy of the settings and only take effect in
        /// Configure.
        /// </summary>
        async Task ConfigurePublisher(string folder)
        {
            if (folder == "source") throw new InvalidOperationException("Use the independent release folders instead of an installed client.");
            RequirePublisherIdle(); Publisher.SetExpansion(GameExpansion.Require(currentExpansion)); int generation = accountGeneration;
            long revocation = publisherRevocation;
            publisherWorking = true; PushState();
            try
            {
                await AuthorizePublisher("inspect"); var next = Publisher.Settings.Copy();
                if (folder == "clearGraphics") { next.GraphicsBundle = ""; next.GraphicsUsePublished = true; }
                else
                {
                    // The picker starts at the current folder of this kind, or at the workspace
                    // when that folder no longer exists.
                    string current = next.Folder(folder, currentExpansion); if (ModernFolderPicker.ExistingFolder(current) == null) current = next.Workspace;
                    string selected = ModernFolderPicker.Show(Handle, current, folder == "workspace" ? "Choose the launcher source folder containing Norrimex.sln" : folder == "source" ? "Choose the tested " + GameExpansion.Label(currentExpansion) + " client to publish" : folder == "graphics" ? "Choose the graphics folder containing bundle.json" : "Choose the " + folder + " publishing folder", "Use this folder"); if (selected == null) return;
                    // The picker is modal, so access is checked again after it and the choice is
                    // dropped if access changed. A workspace goes through SelectWorkspace, which
                    // returns new settings; other kinds are set for the current expansion.
                    if (!PublisherCommandCurrent(generation, revocation)) return; if (folder == "workspace") next = HubPublisherFolders.SelectWorkspace(next, selected); else next.SetFolder(folder, selected, currentExpansion);
                }
                Publisher.Configure(next); publisherPhase = "Folders saved. Select Publish when your changes are ready."; PushState();
            }
            finally { publisherWorking = false; PushState(); }
        }
        async Task OpenPublisherSource() { await OpenPublisherFolder("workspace"); }
        /// <summary>
        /// Authorizes an inspect, requires an existing folder of that kind, and opens it with
        /// explorer.exe on Windows and with xdg-open elsewhere.
        /// </summary>
        async Task OpenPublisherFolder(string kind)
        {
            RequirePublisherIdle(); publisherWorking = true; PushState();
            try
            {
                await AuthorizePublisher("inspect");
                string folder = Publisher.Settings.Folder(kind, currentExpansion);
                if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) throw new InvalidOperationException("Choose an existing publishing folder first.");
                HubPublisher.GuardDirectory(folder); Process.Start(new ProcessStartInfo(Environment.OSVersion.Platform == PlatformID.Win32NT ? "explorer.exe" : "xdg-open", HubRuntime.Quote(folder)) { UseShellExecute = true });
            }
            finally { publisherWorking = false; PushState(); }
        }

        /// <summary>
        /// True only when neither the account nor the revocation count has changed since the
        /// snapshot was taken, and access is still granted.
        /// </summary>
        bool PublisherCommandCurrent(int generation, long revocation) => generation == accountGeneration && revocation == publisherRevocation && CanPublish;
        /// <summary>
        /// Picks the path by the operation name. "publish-addons" becomes section "addons" through
        /// Substring(8); "status-" plus a section runs a status check under the inspect permission;
        /// any other name is authorized under its own name and run with the note. Results and phase
        /// text are applied only while PublisherCommandCurrent still holds. Otherwise the method
        /// returns null and leaves the phase to the newer state.
        /// </summary>
        async Task<object> RunPublisher(string operation, string note, string confirm = null, string retireOption = null, string retireFrom = null, string relistOption = null)
        {
            Publisher.SetExpansion(GameExpansion.Require(currentExpansion));
            RequirePublisherIdle(); publisherWorking = true; publisherPhase = "Checking publisher access…"; PushState();
            int generation = accountGeneration; long revocation = publisherRevocation;
            try
            {
                // Progress may come from a worker thread. It is posted to the UI thread only while
                // the form is alive with a handle, and applied only if the command is still
                // current.
                Action<string> progress = phase => { if (!exiting && !IsDisposed && IsHandleCreated) BeginInvoke((Action)(() => { if (PublisherCommandCurrent(generation, revocation)) { publisherPhase = phase; PushState(); } })); };
                if (operation.StartsWith("publish-", StringComparison.Ordinal))
                {
                    string part = operation.Substring(8);
                    // PublishAsync is given a callback that rechecks access and then authorizes
                    // each step it names, so a revocation during publishing stops the next step.
                    var outcome = await Publisher.PublishAsync(part, confirm, step => { if (!PublisherCommandCurrent(generation, revocation)) throw new InvalidOperationException("Publisher access changed. Review the files again before publishing."); return AuthorizePublisher(step); }, progress, lifetime.Token, retireOption, retireFrom, relistOption);
                    if (!PublisherCommandCurrent(generation, revocation)) return null;
                    // The add-on catalogue is refreshed only after a real add-on publication, not
                    // when everything was already up to date.
                    if (outcome == HubPublishOutcome.Published && operation == "publish-addons")
                        await Task.Run(() => addons.RefreshCatalogue(lifetime.Token, true));
                    if (!PublisherCommandCurrent(generation, revocation)) return null;
                    // When confirmation is needed, the page gets the section and a candidate hash
                    // built from its review view, so the later confirm call can refer to exactly
                    // the files shown.
                    if (outcome == HubPublishOutcome.AwaitingConfirmation) { publisherPhase = "Check the files below, then confirm to sign and publish exactly these."; return new { confirm = true, part, candidateHash = HubPublisher.ConfirmationIdentity(Publisher.View[HubPublisher.ReviewPart(part)]) }; }
                    publisherPhase = outcome == HubPublishOutcome.Published ? "Published and verified online." : "Already up to date. Nothing needed publishing.";
                    return null;
                }
                if (operation.StartsWith("status-", StringComparison.Ordinal))
                {
                    // Status checks use an empty note and pass the section name from after
                    // "status-".
                    await AuthorizePublisher("inspect"); await Publisher.ExecuteAsync("status", "", progress, lifetime.Token, operation.Substring(7));
                    if (!PublisherCommandCurrent(generation, revocation)) return null;
                    // Falls back to a fixed message when the view has no lastOperation message.
                    publisherPhase = (string)Publisher.View["lastOperation"]?["message"] ?? "Server status checked."; return null;
                }
                await AuthorizePublisher(operation); await Publisher.ExecuteAsync(operation, note, progress, lifetime.Token, null);
                if (!PublisherCommandCurrent(generation, revocation)) return null;
                // For "inspect" the phase is the view's last message, which may be null.
                publisherPhase = operation == "inspect" ? (string)Publisher.View["lastOperation"]?["message"] : "Update prepared."; return null;
            }
            catch (Exception error) { if (PublisherCommandCurrent(generation, revocation)) publisherPhase = error.Message; throw; }
            finally { publisherWorking = false; PushState(); }
        }
        /// <summary>
        /// An async void, fire-and-forget capture. It waits 100 ms, rechecks shutdown and the
        /// browser core, then reads button and page state from the page. Every exception is
        /// swallowed, and the pending flag is always cleared.
        /// </summary>
        async void CapturePublisherLockDiagnostics()
        {
            // Runs only when NORRIMEX_PUBLISHER_DIAGNOSTICS is exactly "1". The pending flag
            // allows one capture at a time.
            if (Environment.GetEnvironmentVariable("NORRIMEX_PUBLISHER_DIAGNOSTICS") != "1" || !CanPublish || publisherDiagnosticPending || exiting || IsDisposed) return;
            publisherDiagnosticPending = true; JObject report;
            try
            {
                await Task.Delay(100); if (exiting || IsDisposed || browser.CoreWebView2 == null) return;
                var json = await browser.CoreWebView2.ExecuteScriptAsync(@"JSON.stringify({schema:1,
                    page:window.norrimex.inspect().page,
                    launcherDisabled:document.querySelector('[data-publisher-publish=launcher]').disabled,
                    inspectDisabled:document.querySelector('[data-publisher-inspect]').disabled,
                    publisher:window.norrimex.inspect().publisher || null})");
                // ExecuteScriptAsync returns the script result JSON-encoded, so the string from
                // JSON.stringify is decoded once as a string and then parsed as an object. The
                // file gets a round-trip UTC timestamp and is written atomically.
                report = JObject.Parse(JsonConvert.DeserializeObject<string>(json)); report["observedUtc"] = DateTime.UtcNow.ToString("o"); string folder = Path.Combine(dataDirectory, "publisher"); byte[] bytes = Encoding.UTF8.GetBytes(report.ToString());
                await Task.Run(() => { HubPublisher.GuardDirectory(folder); Directory.CreateDirectory(folder); AtomicFile.Write(Path.Combine(folder, "button-diagnostic.json"), bytes); });
            }
            catch { return; } finally { publisherDiagnosticPending = false; }
        }
        /// <summary>
        /// Runs in two steps. With apply false, it inspects the chosen folder and returns the
        /// validated path with the identity of the pinned directory. With apply true, it refuses if
        /// that identity no longer matches, so a folder replaced between the two steps is caught.
        /// After each await, the client's registered folder is compared with oldFolder again. The
        /// chosen folder must be a rooted local path; paths starting with two backslashes are
        /// refused.
        /// </summary>
        async Task<object> ReconnectClient(JObject args, bool apply)
        {
            RequireIdle(false); HubClient client = FindClient(args); string oldFolder = (string)args["oldFolder"]; string folder = (string)args["folder"];
            InspectReconnectArguments(client, oldFolder);
            // Sign-in, account generation, expansion, a running game and a registered folder still
            // on disk are checked before the chosen folder is inspected or applied.
            new ReconnectFolderState { form = this, args = args, client = client, oldFolder = oldFolder, folder = folder }.VerifyReconnectTarget();
            if (string.IsNullOrWhiteSpace(folder) || !Path.IsPathRooted(folder) || folder.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidOperationException("Choose a local client folder.");
            busy = true; PushState();
            try
            {
                // The identity is read through the pin, and the pin stays open until inspection or
                // the reconnect finishes.
                using (var pin = HubCopyRecovery.PinDirectory(folder))
                {
                    string identity = HubLibrary.CopyIdentity(pin, true);
                    if (apply && identity != (string)args["folderIdentity"]) throw new IOException("The chosen folder was replaced. Choose it again.");
                    if (!apply)
                    {
                        string inspected = await Task.Run(() => InspectReconnectFolder(folder, client.Expansion), lifetime.Token);
                        InspectReconnectArguments(client, oldFolder);
                        library.RequireIndependent(inspected);
                        return new { folder = inspected, folderIdentity = identity };
                    }
                    // After yielding, the registered folder is compared again before the
                    // synchronous validation and reconnect, with no await in between.
                    await Task.Yield(); InspectReconnectArguments(client, oldFolder);
                    string prepared = InspectReconnectFolder(folder, client.Expansion);
                    library.ReconnectValidated(client, oldFolder, prepared);
                    // The client is queued for a required-files check, and crash reporting is told
                    // the new set of client folders.
                    pendingClientChecks.Add(client.Id); statusGroup = null; reports?.SetCrashFolders(library.Clients.Select(c => c.Folder));
                    status = "Folder reconnected. Checking the required files before launch."; return client.Id;
                }
            }
            finally { busy = false; PushState(); }
        }

        /// <summary>
        /// An ordinal comparison, so any difference, including letter case, counts as a change.
        /// </summary>
        static void InspectReconnectArguments(HubClient client, string oldFolder)
        {
            if (!string.Equals(client.Folder, oldFolder, StringComparison.Ordinal)) throw new InvalidOperationException("The client folder changed. Choose it again.");
        }
        /// <summary>
        /// The folder must validate for the expansion, pass CleanAncestors, have no desktop-preview
        /// marker file, and have no game running from it.
        /// </summary>
        static string InspectReconnectFolder(string folder, string expansion)
        {
            string prepared = HubLibrary.ValidateFolder(folder, expansion);
            if (!HubDiscovery.CleanAncestors(prepared) || !HubLibrary.PathIsMissing(Path.Combine(prepared, ".norrimex/desktop-preview.id"))) throw new IOException("Choose a finished, regular client installation.");
            if (GameProcess.IsRunningFrom(prepared)) throw new IOException("Close the game in the chosen folder, then retry.");
            return prepared;
        }

        /// <summary>
        /// Marks the step, if any, and then the stage in the trail, and freezes an incident. Smoke
        /// runs, or a missing startup support, stop after that. Otherwise the incident is queued
        /// when reporting is enabled and a flush starts without being awaited. All exceptions are
        /// swallowed.
        /// </summary>
        void SeedStartupIssue(string stage, string step = null)
        {
            if (step != null) StartupTrail.Mark(step);
            StartupTrail.Mark(stage);
            startupIncident = StartupSupport.FreezeAt(stage, step);
            try
            {
                if (smokeDirectory != null || startupSupport == null) return;
                if (startupSupport.Enabled) startupSupport.Queue(startupIncident, false, true);
                RetryStartupReports();
            }
            catch { }
        }
        /// <summary>
        /// sendingStartup prevents overlapping flushes and is reset even when the flush throws.
        /// </summary>
        async Task RetryStartupReports()
        {
            if (sendingStartup || smokeDirectory != null || startupSupport == null || exiting) return;
            sendingStartup = true;
            try { await startupSupport.Flush(lifetime.Token, null); }
            finally { sendingStartup = false; }
        }

        /// <summary>
        /// Most report stores are created under the account data directory. Startup support uses
        /// dataDirectory, with the legacy directory replaced by dataDirectory in smoke runs. Errors
        /// while creating or rechecking startup support are ignored, and later code checks it for
        /// null.
        /// </summary>
        void InitializeReports()
        {
            actionStats = new HubActionStats(websiteEnvironment.GetAccountDataDirectory(dataDirectory), typeof(HubForm).Assembly.GetName().Version.ToString(), null);
            actionCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            reliability = new HubReliability(websiteEnvironment.GetAccountDataDirectory(dataDirectory), typeof(HubForm).Assembly.GetName().Version.ToString(), null);
            reliabilityCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            operationHistory = new HubOperationHistory(websiteEnvironment.GetAccountDataDirectory(dataDirectory), null);
            string dataRoot = websiteEnvironment.GetAccountDataDirectory(dataDirectory);
            incidents = new HubIncidents(dataRoot);
            try
            {
                string legacy = smokeDirectory == null ? new HubStorage(null, null).LegacyDirectory : dataDirectory;
                startupSupport = new StartupSupport(dataDirectory, legacy, HubLibrary.ReportingChoice); startupSupport.Recheck();
            }
            catch { }
            // The library loaded without error, but library.json is missing while a report queue
            // still exists; in that case crash reporting is switched off in the preferences.
            bool resetInterruptedRemoval = library.LoadError == null && HubLibrary.PathIsMissing(Path.Combine(dataDirectory, "library.json")) && !HubLibrary.PathIsMissing(Path.Combine(dataRoot, "Reports", "queue.json"));
            if (resetInterruptedRemoval) library.Preferences.SendCrashReports = false;
            bool libraryNeedsAttention = library.LoadError != null || resetInterruptedRemoval;
            // A library that needs attention gives HubReports a true second argument even if the
            // preference is off, and the same flag as its last argument.
            reports = new HubReports(dataRoot, libraryNeedsAttention || library.Preferences.SendCrashReports, null, null, libraryNeedsAttention);
            if (!libraryNeedsAttention && library.Preferences.SendCrashReports) startupSupport?.RecognizeNewQueue(reports.NewlyCreatedInstallation);
            // Unless action stats are enabled, stored incident reports are forgotten.
            if (actionStats?.Enabled != true) reports.ForgetIncidentReports();
            reportsCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            if (!accounts.IsConnected) reports.SetOwner("", null);
            RefreshReportSnapshot();
            // Each tick starts all four pollers together, and each one returns early when its own
            // guards fail.
            reportsTimer.Tick += async (sender, args) => await Task.WhenAll(PollReports(), PollReliability(), PollActionStats(), RetryStartupReports());
            // Smoke runs and exception objects that are not Exception are ignored. Before the
            // launcher is ready or signed in, the failure is queued as a fatal startup issue.
            // Afterwards it is captured as fatal, using the install expansion, no generation and
            // the client-install action while an install is running.
            reportFatalHandler = (sender, args) => { if (smokeDirectory != null || !(args.ExceptionObject is Exception error)) return; if (!ready || !LauncherSignedIn) QueueFatalStartup(startupSupport); else reports.Capture(error, true, activeInstallExpansion ?? currentExpansion, activeInstallExpansion == null ? reportGeneration : null, activeInstallExpansion == null ? reportAction : "client-install", reportDiagnostics, null); };
            AppDomain.CurrentDomain.UnhandledException += reportFatalHandler;
        }
        void RefreshReportSnapshot()
        {
            // Any expansion other than "tbc" reads the Vanilla launcher's generation.
            reportGeneration = launcher.ForExpansion(currentExpansion == "tbc" ? "tbc" : "vanilla").LastCheckedRelease?.Manifest?.Generation;
            // Install diagnostics are built with no generation, unlike the general diagnostics.
            reportDiagnostics = diagnosticAction == "client-install" ? InstallDiagnostics(diagnosticOutcome) : HubDiagnostics.Build(typeof(HubForm).Assembly.GetName().Version.ToString(), launcher.UsesLocalPreview, reportGeneration, diagnosticAction, diagnosticOutcome, library.Clients, library.LoadError != null);
        }
        string InstallDiagnostics(string outcome) => HubDiagnostics.Build(typeof(HubForm).Assembly.GetName().Version.ToString(), launcher.UsesLocalPreview, null, "client-install", outcome, library.Clients, library.LoadError != null);
        /// <summary>
        /// Every fault is written to operation history first, unless this is a smoke run or reports
        /// are missing; historyOnly stops there. Non-fatal argument, cancellation and busy errors,
        /// and account errors below 500, are not captured. For example, a non-fatal 404 stays in
        /// history only, while a 503 is captured. Actions in the "report" category are never
        /// captured.
        /// </summary>
        void RecordReportFault(Exception error, string action, bool fatal = false, bool historyOnly = false)
        {
            if (smokeDirectory != null || reports == null) return;
            string failureReference = operationHistory.Failure(action, currentExpansion, error, null);
            if (historyOnly) return;
            if (!fatal && (error is ArgumentException || error is OperationCanceledException || error is HubBusyException || (error is HubAccountsException accountsError && accountsError.StatusCode < 500))) return;
            if (HubReports.Category(action) == "report") return;
            reports.Capture(error, fatal, currentExpansion, reportGeneration, action, reportDiagnostics, operationHistory.For(failureReference));
        }
        /// <summary>
        /// Swallows every exception. It opens startup support when none is passed in and queues a
        /// runtime-failed incident only if that support is enabled.
        /// </summary>
        internal static void QueueFatalStartup(StartupSupport service = null)
        {
            try
            {
                StartupTrail.Mark("runtime-failed");
                service = service ?? StartupSupport.Open(HubLibrary.ReportingChoice);
                if (service.Enabled) service.Queue(StartupSupport.Freeze("runtime-failed"), false, true);
            }
            catch { }
        }
        /// <summary>
        /// Replacing the token source cancels report work started under the old preference before
        /// the new one is applied. Turning reports off also withdraws queued startup reports. When
        /// reports are enabled, a poll starts without being awaited.
        /// </summary>
        void ApplyReportPreference()
        {
            reportsCancel.Cancel(); reportsCancel.Dispose(); reportsCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            reports.SetEnabled(library.Preferences.SendCrashReports);
            if (!library.Preferences.SendCrashReports) startupSupport?.Withdraw();
            reports.SuspendAutomatic(library.LoadError != null);
            if (reports.Enabled) PollReports();
        }
        /// <summary>
        /// Returns null when the library failed to load or reliability is missing, so callers must
        /// accept no attempt.
        /// </summary>
        HubReliability.Attempt BeginReliability(string operation, string expansion)
        {
            if (library.LoadError != null) return null;
            return reliability?.Begin(operation, expansion);
        }
        /// <summary>
        /// Enabling is refused while the library has a load error. The token is replaced first so
        /// that sends already running stop. A failed save is reported as an IOException; a
        /// successful one clears the back-off and the deferred buckets. PushState runs either way.
        /// </summary>
        void SetReliabilityConsent(bool enabled)
        {
            if (enabled && library.LoadError != null) throw new InvalidOperationException("Restore the launcher settings before enabling sharing.");
            reliabilityCancel.Cancel(); reliabilityCancel.Dispose(); reliabilityCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try { reliability.SetEnabled(enabled); nextReliabilityTry = DateTimeOffset.MinValue; deferredReliability.Clear(); }
            catch (Exception) { throw new IOException("Sharing is paused. The choice could not be saved. Retry before closing the launcher."); }
            finally { PushState(); }
        }
        /// <summary>
        /// Returns early during back-off, while another poll runs, or when the launcher is not
        /// signed in or sharing is disabled. Deferrals that have expired are removed before the due
        /// buckets are chosen. The connection key is snapshotted, and sending stops if it changes.
        /// A server without reliability support is retried after one hour. A 409 or 422 defers only
        /// that bucket for an hour. Any other failure backs off for five minutes, and cancellation
        /// just stops.
        /// </summary>
        async Task PollReliability()
        {
            if (smokeDirectory != null || exiting || pollingReliability || library.LoadError != null || !LauncherSignedIn || !reliability.Enabled || lifetime.IsCancellationRequested || DateTimeOffset.UtcNow < nextReliabilityTry) return;
            var now = DateTimeOffset.UtcNow;
            foreach (string id in deferredReliability.Where(pair => pair.Value <= now).Select(pair => pair.Key).ToArray()) deferredReliability.Remove(id);
            List<HubReliability.Bucket> due = reliability.Due(bucket => !deferredReliability.ContainsKey(bucket.Id)); if (due.Count == 0) return;
            pollingReliability = true; var cancel = reliabilityCancel.Token;
            try
            {
                string connection = accounts.ReportConnectionKey;
                await accounts.ReportOwnerAsync(cancel);
                if (!LauncherSignedIn || connection != accounts.ReportConnectionKey || cancel.IsCancellationRequested) return;
                if (!accounts.SupportsReliability) { nextReliabilityTry = DateTimeOffset.UtcNow.AddHours(1); return; }
                foreach (HubReliability.Bucket bucket in due)
                {
                    cancel.ThrowIfCancellationRequested(); if (!LauncherSignedIn || connection != accounts.ReportConnectionKey) return;
                    try { await accounts.SendReliabilityAsync(bucket, cancel, connection); }
                    catch (HubAccountsException error) when (error.StatusCode == 409 || error.StatusCode == 422) { deferredReliability[bucket.Id] = DateTimeOffset.UtcNow.AddHours(1); continue; }
                    // A bucket is acknowledged only after its send succeeded and no cancellation
                    // came in.
                    cancel.ThrowIfCancellationRequested(); reliability.Acknowledge(bucket);
                }
            }
            catch (OperationCanceledException) { }
            catch { nextReliabilityTry = DateTimeOffset.UtcNow.AddMinutes(5); }
            finally { pollingReliability = false; }
        }
        /// <summary>
        /// Uses the owner only if the connection key is unchanged after the await. A failure clears
        /// reportOwner but does not call SetOwner, and cancellation changes nothing.
        /// </summary>
        async Task RestoreReportOwner()
        {
            if (smokeDirectory != null || !accounts.IsConnected) return;
            try
            {
                string connection = accounts.ReportConnectionKey;
                string owner = await accounts.ReportOwnerAsync(lifetime.Token);
                if (connection != accounts.ReportConnectionKey) return;
                reportOwner = owner;
                reports.SetOwner(owner, connection);
            }
            catch (OperationCanceledException) { }
            catch { reportOwner = null; }
        }
    }
}
