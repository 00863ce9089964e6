/*
 * Runs bridge commands from the UI and wraps each one in an incident record when the launcher is
 * signed in and the library loaded. A failure that is not a cancellation or a busy refusal becomes
 * a report only if the reporting state is unchanged since the call began. Client work such as
 * add-on changes holds one cancellable operation slot through BeginClientOperation and
 * EndClientOperation plus the shared busy flag, and each state change ends in PushState.
 * Preference edits roll back to a deep copy if anything fails. Startup and polling methods check
 * for hub and client releases, gated by the busy, publisherWorking, exiting and smoke flags, and a
 * due launcher update starts a helper process and closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal sealed partial class HubForm : Form
    {
        /// <summary>
        /// Returns whatever HandleBridgeCommand returns; incident tracking is attempted only when
        /// incidents exists, the launcher is signed in and the library has no load error, otherwise
        /// the command runs untracked.
        /// </summary>
        private async Task<object> Execute(string command, JObject args)
        {
            if (this.incidents == null) return await this.HandleBridgeCommand(args, command);
            string connection = this.accounts.ReportConnectionKey;
            // Only a JSON string is taken from args, so a numeric or missing "expansion" falls
            // back to the current profile expansion.
            string expansion = args["expansion"]?.Type == JTokenType.String ? (string)args["expansion"] : this.currentExpansion;
            string id = null;
            if (this.LauncherSignedIn && this.library.LoadError == null) {
                // A throwing Begin is swallowed and leaves id null, so incident tracking can never
                // stop the command from running.
                try { id = this.incidents?.Begin(connection, expansion, command, args); }
                catch { }
            }
            if (id == null) return await this.HandleBridgeCommand(args, command);
            // Captured before the command runs so the catch can tell whether the automatic grant
            // changed meanwhile; it stays null while action stats are off, which rules out report
            // capture.
            long? automaticGrant = this.actionStats?.Enabled == true ? this.reports?.AutomaticGrant : null;
            // The previous incident is kept so finally can restore it, and IncidentStep calls made
            // during the command attach to this id.
            string prior = this.currentIncident.Value;
            this.currentIncident.Value = id;
            try {
                object result = await this.HandleBridgeCommand(args, command);
                // Reached only when the handler returns without throwing; the catch records
                // cancelled or failed instead.
                this.incidents.Step(id, "completed", "none", true);
                return result;
            } catch (Exception exception) {
                string failure = HubOperationHistory.FailureCode(exception);
                this.incidents.Step(id, exception is OperationCanceledException ? "cancelled" : "failed", failure, true);
                // A report is captured only for real failures outside smoke mode, and only while
                // the grant, the stats switch, the connection key and sign-in all still match the
                // values from before the command, so it is never filed against a connection that
                // changed mid-command.
                if (!(exception is OperationCanceledException) && !(exception is HubBusyException) && this.smokeDirectory == null &&
                    automaticGrant.HasValue && this.reports.AutomaticGrant == automaticGrant && this.actionStats.Enabled &&
                    connection == this.accounts.ReportConnectionKey && this.LauncherSignedIn) {
                    List<string> sequence = this.incidents.Snapshot(connection, expansion, id);
                    // Snapshot can return null, and then no report is captured.
                    if (sequence != null)
                        this.reports.CaptureOperation(command, expansion, null, failure, this.reportDiagnostics, null, null, sequence, connection, null, exception);
                }
                // The original exception reaches the bridge caller after the incident and any
                // report are recorded.
                throw;
            } finally {
                this.currentIncident.Value = prior;
                this.PushState();
            }
        }

        /// <summary>
        /// Steps logged here carry "none" and false, and attach to whichever incident Execute has
        /// made current.
        /// </summary>
        private void IncidentStep(string stage) => this.incidents?.Step(this.currentIncident.Value, stage, "none", false);

        private IEnumerable<HubClient> ExpansionClients()
        {
            // Each client's expansion goes through GameExpansion.Require before it is compared
            // with the current profile expansion.
            return this.library.Clients.Where(client => GameExpansion.Require(client.Expansion) == this.currentExpansion);
        }

        private void RequireProfileExpansion()
        {
            GameExpansion.Require(this.currentExpansion);
        }

        private HubClient FindClient(JObject args)
        {
            // Only current-expansion clients are searched, so an id registered under another
            // expansion gets the same "no longer registered" error.
            return this.ExpansionClients().FirstOrDefault(client => client.Id == (string)args["id"])
                ?? throw new InvalidOperationException("This client is no longer registered.");
        }

        /// <summary>
        /// Claims the single client operation slot; an owner gets a fresh 32-hex-digit id from the
        /// "N" format, and a null owner leaves the id null.
        /// </summary>
        private void BeginClientOperation(CancellationTokenSource operation, HubClient owner = null)
        {
            this.clientOperationCancel = operation;
            this.clientOperationOwner = owner;
            this.clientOperationId = owner == null ? null : Guid.NewGuid().ToString("N");
        }

        private void EndClientOperation(CancellationTokenSource operation)
        {
            // Only the source that began the operation may clear the slot, so a late finally from
            // an older operation cannot wipe a newer one.
            if (this.clientOperationCancel != operation) return;
            this.clientOperationCancel = null;
            this.clientOperationOwner = null;
            this.clientOperationId = null;
        }

        private void RequireIdle(bool allowClientCheck = false)
        {
            // The verification flag is passed only when the caller opts in; the message names
            // publishing when publisherWorking is set, and client preparation otherwise.
            if (!HubPublisher.CanOperate(this.busy, allowClientCheck && this.clientVerificationRunning, this.publisherWorking))
                throw new HubBusyException(this.publisherWorking ? "Wait for publishing to finish." : "Wait for client preparation to finish.");
            if (this.library.LoadError != null) throw new InvalidOperationException(this.library.LoadError);
        }

        /// <summary>
        /// Three checks before a client's setup is copied: the folder validates, the validated path
        /// equals the stored one, and no game runs from it.
        /// </summary>
        private static void RequireSetupClient(HubClient client)
        {
            string folder;
            try
            {
                folder = HubLibrary.ValidateFolder(client.Folder, client.Expansion);
            }
            catch (Exception exception) when (exception is InvalidOperationException || exception is IOException || exception is UnauthorizedAccessException)
            {
                // Only the three listed exception types are rewrapped with the client's name; any
                // other type propagates unchanged.
                throw new IOException("Check " + client.Name + " before copying its setup. " + exception.Message, exception);
            }
            // The paths are compared case-insensitively after trailing separators are trimmed, so
            // "C:\Game\" and "c:\game" match, and any other difference means the folder moved.
            if (!string.Equals(folder.TrimEnd(Path.DirectorySeparatorChar), client.Folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                throw new IOException("The folder for " + client.Name + " changed. Reconnect it before copying.");
            if (GameProcess.IsRunningFrom(folder, out _))
                throw new IOException("Close " + client.Name + " before copying its setup.");
        }

        /// <summary>
        /// Installs or removes a catalogue add-on folder; it returns null on success and the status
        /// text on cancellation, and rethrows any other failure.
        /// </summary>
        private async Task<string> RunAddon(HubClient client, string folder, bool remove)
        {
            if (this.processes.ContainsKey(client.Id)) throw new InvalidOperationException("Close this client's game window first.");
            CatalogueEntry entry = this.addons.FindEntry(folder);
            // A folder with no catalogue entry is shown by its folder name and gets no percentage.
            string name = entry?.Name ?? folder;
            // Status and group are restored only on success; cancellation and failure leave their
            // own message.
            string previousStatus = this.status;
            HubClientLifecycle.ManualGroupFeedback previousGroup = this.statusGroup;
            // Linked to the hub lifetime, so shutting down cancels the add-on work too.
            CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(this.lifetime.Token);
            this.BeginClientOperation(operation, client);
            this.busy = true;
            this.addonClientId = client.Id;
            this.addonFolder = folder;
            this.addonPercent = null;
            this.status = (remove ? "Removing " : "Preparing ") + name + " for " + client.Name + "…";
            this.PushState();
            try
            {
                // Callbacks are dropped once this operation is no longer current, is cancelled, or
                // the hub is exiting, so late reports cannot overwrite a newer status.
                var progress = new Progress<long>(count =>
                {
                    if (this.clientOperationCancel != operation || operation.IsCancellationRequested || this.exiting) return;
                    // Capped at 90 percent of the entry size: 50 of 200 bytes gives 4500 / 200 =
                    // 22.
                    this.addonPercent = entry != null ? (int?)(int)Math.Min(90L, count * 90L / entry.Size) : null;
                    // With no entry, count < null is false, so the text reads "Checking and
                    // installing" from the first report.
                    this.status = (count < entry?.Size ? "Downloading or copying " : "Checking and installing ") + name + "…";
                    this.PushState();
                });
                AddonResult result = await Task.Run(() =>
                {
                    // The client folder is validated again on the worker thread, with no expansion
                    // given, before any add-on files are touched.
                    string verified = HubLibrary.ValidateFolder(client.Folder, null);
                    operation.Token.ThrowIfCancellationRequested();
                    // Install gets the progress sink and token; Remove gets neither, so a removal
                    // cannot be cancelled once it starts.
                    if (!remove) return this.addons.Install(verified, folder, progress, operation.Token);
                    return this.addons.Remove(verified, folder);
                }, operation.Token);
                // Diagnostics are set before the Ok check so failed outcomes are recorded too.
                this.diagnosticAction = remove ? "addon-remove" : "addon-install";
                this.diagnosticOutcome = result.Outcome.ToString();
                if (!result.Ok) throw new InvalidOperationException(result.Summary);
                this.status = previousStatus;
                this.statusGroup = previousGroup;
                return null;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is returned as a message rather than thrown.
                this.status = "Add-on installation cancelled. Your existing add-on was kept.";
                return this.status;
            }
            catch (Exception exception)
            {
                this.status = exception.Message;
                throw;
            }
            finally
            {
                // The slot is released before disposal and before busy clears, so progress
                // callbacks already see a mismatch and return.
                this.EndClientOperation(operation);
                operation.Dispose();
                this.addonClientId = null;
                this.addonFolder = null;
                this.addonPercent = null;
                this.busy = false;
                this.PushState();
            }
        }

        /// <summary>
        /// Changes the in-memory preferences only; a JToken cast throws for a wrong type, an
        /// unknown name throws, and Validate checks the whole set afterwards.
        /// </summary>
        private void SetPreference(string name, JToken value)
        {
            HubPreferences preferences = this.library.Preferences;
            switch (name)
            {
                case "windowSize": preferences.WindowSize = (string)value; break;
                case "rememberBounds": preferences.RememberBounds = (bool)value; break;
                case "startPage": preferences.StartPage = (string)value; break;
                case "reduceMotion": preferences.ReduceMotion = (bool)value; break;
                case "afterLaunch": preferences.AfterLaunch = (string)value; break;
                case "startWithWindows": preferences.StartWithWindows = (bool)value; break;
                case "startMinimized": preferences.StartMinimized = (bool)value; break;
                case "closeToTray": preferences.CloseToTray = (bool)value; break;
                case "restoreAfterExit": preferences.RestoreAfterExit = (bool)value; break;
                case "launchSpacing": preferences.LaunchSpacing = (int)value; break;
                case "checkOnOpen": preferences.CheckOnOpen = (bool)value; break;
                case "checkWhileOpen": preferences.CheckWhileOpen = (bool)value; break;
                case "sendCrashReports": preferences.SendCrashReports = (bool)value; break;
                default: throw new InvalidOperationException("That preference is unavailable.");
            }
            preferences.Validate();
        }

        private void PersistPreferences(Action change)
        {
            // A JSON round trip makes a deep copy that mutations made inside change cannot reach.
            HubPreferences previous = JsonConvert.DeserializeObject<HubPreferences>(JsonConvert.SerializeObject(this.library.Preferences));
            try
            {
                change();
                this.library.Preferences.Validate();
                this.library.Save();
                // Windows startup is touched only outside smoke mode, and only when the startup
                // flag actually changed.
                if (this.smokeDirectory == null && this.library.Preferences.StartWithWindows != previous.StartWithWindows)
                    HubWindowsStartup.Synchronize(this.library.Preferences.StartWithWindows, HubRuntime.StableEntry(Application.ExecutablePath));
            }
            catch
            {
                // Any failure in change, Validate, Save or the startup sync restores the copy and
                // tries to save it again; a failed restore only sets status, and the original
                // exception is rethrown.
                this.library.Preferences = previous;
                try { this.library.Save(); }
                catch { this.status = "Settings could not be restored after a save failure."; }
                if (this.smokeDirectory == null)
                {
                    try { HubWindowsStartup.Synchronize(previous.StartWithWindows, HubRuntime.StableEntry(Application.ExecutablePath)); }
                    catch { this.status = "Windows startup could not be restored after a save failure."; }
                }
                this.PushState();
                throw;
            }
        }

        private void ApplyWindowSize()
        {
            this.applyingBounds = true;
            string windowSize = this.library.Preferences.WindowSize;
            // Unknown sizes fall back to the middle 1024×720 preset.
            Size preferred = windowSize == "compact" ? new Size(900, 640) : windowSize == "large" ? new Size(1200, 820) : new Size(1024, 720);
            Rectangle area = Screen.FromControl(this).WorkingArea;
            double scale = this.DeviceDpi / 96d;
            // Scaled by DPI and clamped to the working area: "large" at 144 DPI is 1800×1230,
            // which becomes 1800×1040 on a 1920×1040 area.
            Size scaled = new Size(Math.Min((int)Math.Round(preferred.Width * scale), area.Width), Math.Min((int)Math.Round(preferred.Height * scale), area.Height));
            // Min and max are cleared first because Size is held inside their old limits; setting
            // all three to one value then fixes the window's size.
            this.MinimumSize = Size.Empty;
            this.MaximumSize = Size.Empty;
            this.Size = scaled;
            this.MinimumSize = scaled;
            this.MaximumSize = scaled;
            if (this.IsHandleCreated)
                this.Location = new Point(Math.Max(area.Left, Math.Min(this.Left, area.Right - this.Width)), Math.Max(area.Top, Math.Min(this.Top, area.Bottom - this.Height)));
            this.applyingBounds = false;
        }

        protected override void WndProc(ref Message message)
        {
            // Caption double-clicks and maximize commands are swallowed so the fixed-size window
            // cannot be maximized; 0xFFF0 clears the low four bits Windows reserves in system
            // command values.
            if (message.Msg == WmNcLButtonDoubleClick && message.WParam.ToInt64() == HtCaption ||
                message.Msg == WmSysCommand && (message.WParam.ToInt64() & 0xFFF0) == ScMaximize) return;
            base.WndProc(ref message);
        }

        // Mono's WinForms has no DPI change event or DeviceDpi, so both are reached only through
        // methods that are never compiled there.
        private static readonly bool MonoForms = Type.GetType("Mono.Runtime") != null;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void WatchDpiChanges()
        {
            // The resize is deferred with BeginInvoke and skipped until the library exists and the
            // window has a handle.
            this.DpiChanged += (sender, e) =>
            {
                if (this.library != null && this.IsHandleCreated) this.BeginInvoke(new Action(this.ApplyWindowSize));
            };
        }

        /// <summary>
        /// On Mono this returns 96, so ApplyWindowSize scales by exactly 1.
        /// </summary>
        private new int DeviceDpi => MonoForms ? 96 : this.FormDeviceDpi();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int FormDeviceDpi() => base.DeviceDpi;

        /// <summary>
        /// Finished clients are recovered first, then the hub check, account refresh and notes run
        /// together, and only then may a launcher update close the form, which the exiting check
        /// catches.
        /// </summary>
        private async Task StartupChecks()
        {
            await this.RecoverFinishedClients();
            Task hubCheck = this.library.Preferences.CheckOnOpen ? this.CheckHubUpdate() : Task.CompletedTask;
            Task accountRefresh = this.accounts.IsConnected ? this.RefreshAccounts() : Task.CompletedTask;
            await Task.WhenAll(hubCheck, accountRefresh, this.RefreshNotes());
            await this.InstallLauncherUpdateIfDue();
            if (this.exiting) return;
            // The startup check covers every client, whatever its expansion.
            if (this.LauncherSignedIn && this.library.Preferences.CheckOnOpen && this.library.Clients.Count > 0 && !this.busy && !this.publisherWorking)
                await this.RunClients(ClientAction.Check, this.library.Clients.ToList(), null, null, null, null, null, null);
            // Each monitor is given its launcher's last checked release with false, the same flag
            // PollRelease passes while initializing.
            this.ObserveCheckedReleases();
            await this.PollRelease(true);
            this.WriteStartupDiagnostic();
            await this.WriteDesktopPreviewDiagnostic();
        }

        private async Task PollRelease(bool initializing = false)
        {
            // The hub check runs before the gates below, so it is not held back by pollingRelease.
            if (!initializing && this.library.Preferences.CheckWhileOpen) await this.CheckHubUpdate();
            if (!this.LauncherSignedIn || !this.ready || this.busy || this.publisherWorking || this.pollingRelease || this.exiting ||
                this.lifetime.IsCancellationRequested || !this.library.Preferences.CheckWhileOpen || this.smokeDirectory != null) return;
            // Prevents overlapping polls; reset in finally on every path.
            this.pollingRelease = true;
            try
            {
                // A failed source refresh ends the poll; a changed source rechecks every idle
                // client and skips the per-expansion comparison.
                if (!this.RefreshClientSource(out bool sourceChanged)) return;
                if (sourceChanged)
                {
                    List<HubClient> idle = this.library.Clients.Where(client => !this.processes.ContainsKey(client.Id)).ToList();
                    if (idle.Count > 0) await this.RunClients(ClientAction.Check, idle, null, null, null, null, null, null);
                    this.ObserveCheckedReleases();
                    return;
                }
                var changedExpansions = new HashSet<string>();
                List<string> expansions = this.library.Clients.Select(client => GameExpansion.Require(client.Expansion)).Distinct().ToList();
                foreach (string expansion in expansions)
                {
                    // Expansions without a monitor are skipped, and so is vanilla while the
                    // launcher uses a local preview.
                    if (!this.releaseMonitors.ContainsKey(expansion) || expansion == "vanilla" && this.launcher.UsesLocalPreview) continue;
                    ManifestFetchResult release;
                    try
                    {
                        release = await this.launcher.ForExpansion(expansion).FetchReleaseMetadataAsync(this.lifetime.Token);
                    }
                    catch (Exception) when (!this.lifetime.IsCancellationRequested)
                    {
                        continue;
                    }
                    if (this.releaseMonitors[expansion].Observe(release, !initializing)) changedExpansions.Add(expansion);
                }
                if (changedExpansions.Count == 0) return;
                List<HubClient> changed = this.library.Clients
                    .Where(client => changedExpansions.Contains(GameExpansion.Require(client.Expansion)) && !this.processes.ContainsKey(client.Id))
                    .ToList();
                if (changed.Count == 0) return;
                this.status = "A new client update is available. Use Update to apply it.";
                // Ids are queued first and dequeued only when the check can run now; while busy or
                // publishing they stay pending.
                foreach (HubClient client in changed) this.pendingClientChecks.Add(client.Id);
                if (!this.busy && !this.publisherWorking)
                {
                    foreach (HubClient client in changed) this.pendingClientChecks.Remove(client.Id);
                    await this.RunClients(ClientAction.Check, changed, null, null, null, null, null, null);
                }
                this.PushState();
            }
            catch (OperationCanceledException) { }
            catch (Exception) { }
            finally
            {
                this.pollingRelease = false;
            }
        }

        private void ObserveCheckedReleases()
        {
            foreach (KeyValuePair<string, HubReleaseMonitor> monitor in this.releaseMonitors)
                monitor.Value.Observe(this.launcher.ForExpansion(monitor.Key).LastCheckedRelease, false);
        }

        /// <summary>
        /// Only cancellation is caught here, so other failures of the check reach the caller once
        /// the flag is reset.
        /// </summary>
        private async Task CheckHubUpdate()
        {
            if (!this.ready || this.busy || this.publisherWorking || this.pollingHubUpdate || this.exiting || this.smokeDirectory != null) return;
            this.pollingHubUpdate = true;
            try
            {
                await Task.Run(() => { this.hubUpdate.Check(this.lifetime.Token); });
            }
            catch (OperationCanceledException) { }
            finally
            {
                this.pollingHubUpdate = false;
                if (!this.exiting) this.PushState();
            }
        }

        /// <summary>
        /// Prepares a handoff from the bootstrap executable, starts a helper with the current
        /// handoff token, then marks the hub exiting and closes it.
        /// </summary>
        private async Task InstallHubUpdate()
        {
            this.RequireIdle();
            // Sign-in, account refresh, discovery and hub checks must also be idle, since the form
            // closes once the helper starts.
            if (this.authorization != null || this.refreshingAccounts || this.discoveryRunning || this.pollingHubUpdate)
                throw new HubBusyException("Wait for the current connection or check to finish before restarting the launcher.");
            this.busy = true;
            this.launcherRestarting = true;
            this.PushState();
            string handoff = null;
            try
            {
                handoff = await Task.Run(() => this.hubUpdate.Prepare(SingleFile.Read("NorrimexBootstrap.exe"), this.lifetime.Token));
                HubRuntimeHandoff current = HubRuntimeUpdate.ReadHandoff(HubRuntime.EntryRoot(Application.ExecutablePath));
                // The using block disposes only the Process handle; the helper keeps running.
                using (Process helper = Process.Start(HubRuntimeUpdate.HelperStart(handoff, current.Token)))
                {
                    if (helper == null) throw new IOException("The launcher restart helper could not start.");
                }
                this.exiting = true;
                this.Close();
            }
            catch
            {
                // A handoff that was prepared but never handed over is abandoned before the error
                // propagates.
                if (handoff != null) HubRuntimeUpdate.AbandonUnstarted(handoff);
                throw;
            }
            finally
            {
                this.busy = false;
                // After a successful start, exiting stays true and launcherRestarting stays set,
                // so no state is pushed.
                if (!this.exiting)
                {
                    this.launcherRestarting = false;
                    this.PushState();
                }
            }
        }

        private async Task InstallLauncherUpdateIfDue()
        {
            try
            {
                if (this.autoUpdateTried || this.exiting || this.hubUpdate == null || this.library == null) return;
                bool smoke = this.smokeDirectory != null;
                // A first cheap decision with every other check passed as false avoids scanning
                // client folders when no update is wanted.
                if (HubAutoUpdate.Decide(this.hubUpdate.View, this.library.Preferences.CheckOnOpen, false, this.ActionsAvailable(), false, false, smoke) == HubAutoUpdate.Decision.No)
                {
                    this.autoUpdateWaitingForWindow = false;
                    return;
                }
                List<string> folders = this.library.Clients.Select(client => client.Folder).Where(folder => !string.IsNullOrEmpty(folder)).ToList();
                bool clientsRunning = this.processes.Count > 0 || await Task.Run(() => folders.Any(folder =>
                {
                    // A folder whose check throws counts as running, so an unreadable folder holds
                    // the update back.
                    try { return GameProcess.IsRunningFrom(folder); }
                    catch { return true; }
                }));
                HubAutoUpdate.Decision decision = HubAutoUpdate.Decide(this.hubUpdate.View, this.library.Preferences.CheckOnOpen, this.autoUpdateTried, this.ActionsAvailable(),
                    clientsRunning || this.processes.Count > 0, this.startupHiddenToTray, smoke);
                this.autoUpdateWaitingForWindow = decision == HubAutoUpdate.Decision.WaitForWindow;
                if (decision != HubAutoUpdate.Decision.Install || this.exiting) return;
                // Set before installing, so every later call returns at the first check.
                this.autoUpdateTried = true;
                this.status = "Updating the launcher to " + this.hubUpdate.View.AvailableVersion + ". It restarts by itself in a moment.";
                this.PushState();
                await this.InstallHubUpdate();
            }
            catch (Exception exception)
            {
                // Errors during exit are ignored; otherwise the status advice depends on sign-in
                // and the fault is recorded.
                if (this.exiting) return;
                this.status = this.LauncherSignedIn
                    ? "The launcher update did not start. You can install it from Settings, Updates."
                    : "The launcher update did not start. After you sign in, you can install it from Settings, Updates.";
                this.RecordReportFault(exception, "hubUpdate", false, !this.LauncherSignedIn);
                this.PushState();
            }
        }

        private void ApplyDiscoveryProgress(DiscoveryProgress progress)
        {
            if (this.IsDisposed) return;
            this.discoveredDirectories = progress.DirectoriesScanned;
            this.discoveryStatus = progress.Status;
            // Each discovered client is reduced to its folder, name and expansion for the state.
            this.discoveredClients = progress.Clients.Select(client => (object)new { client.Folder, client.Name, client.Expansion }).ToList();
            this.PushState();
        }

        private async Task<HubAccountDirectory> LoadProfileDirectory(CancellationToken? operationToken = null)
        {
            if (!this.accounts.IsConnected) throw new InvalidOperationException("Connect the website to verify this profile's accounts before using it.");
            // The generation snapshot detects an account change that happens during the awaits
            // below.
            int generation = this.accountGeneration;
            CancellationToken token = operationToken ?? this.lifetime.Token;
            token.ThrowIfCancellationRequested();
            // Each read takes a new request number, which the accept and reject calls receive.
            long publisherRead = ++this.publisherRequest;
            HubAccountDirectory loaded;
            try
            {
                await this.websiteEnvironment.VerifyDevelopmentWebsiteAsync(token);
                loaded = await this.accounts.LoadAccountsAsync(token);
            }
            catch (Exception exception) when (!token.IsCancellationRequested)
            {
                // With the generation unchanged, a rejected directory pushes state and rethrows,
                // while a signed-in hub with a fresh directory returns the cached one instead of
                // throwing.
                if (generation == this.accountGeneration)
                {
                    if (this.RejectAccountDirectory(exception, publisherRead)) this.PushState();
                    else if (this.LauncherSignedIn && !this.accountDirectoryStale) return this.directory;
                }
                throw;
            }
            token.ThrowIfCancellationRequested();
            if (generation != this.accountGeneration) throw new InvalidOperationException("Log in or create an account before using the launcher.");
            // The sign-in's own read (under its token) is not refused as a pending approval.
            HubSignInGate.RequireCommand(HubSignInGate.IsSignedIn(this.accounts.IsConnected, true, this.authorization != null && operationToken != this.authorization.Token, this.disconnecting), "launch");
            // A refused directory falls back to the cached one unless it is stale or missing.
            if (!this.AcceptAccountDirectory(loaded, publisherRead))
            {
                if (this.accountDirectoryStale || this.directory == null) throw new InvalidOperationException("Refresh accounts to verify this profile.");
                return this.directory;
            }
            this.connectionStatus = "Website connected";
            this.connectionDetail = loaded.Accounts.Count + " linked game accounts. Account changes are shared with the website.";
            this.PushState();
            return loaded;
        }
    }
}
