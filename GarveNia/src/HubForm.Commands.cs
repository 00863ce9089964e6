/*
 * Turns commands sent by the embedded web interface into launcher actions, and hands back a value,
 * null, true or false as the reply. Each command first goes to HubSignInGate.RequireCommand with
 * the sign-in state. Commands starting with "publisher" also need publishing rights, and commands
 * starting with "profile" must name the expansion tab now shown. Most commands that change clients
 * or files call RequireIdle, set the shared busy flag and status text, and call PushState so the
 * interface redraws. Long jobs such as downloads, copies and estimates keep their own
 * CancellationTokenSource and operation id in fields, so a later cancel command stops only the job
 * it names.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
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
        /// <summary>
        /// Replies are null for commands that only cause an effect, true or false for dialog-driven
        /// commands (false when the player dismisses the dialog), and an id, path or anonymous
        /// object for queries. Exceptions thrown here go back to the caller of this method.
        /// </summary>
        private async Task<object> HandleBridgeCommand(JObject args, string command)
        {
            HubSignInGate.RequireCommand(LauncherSignedIn, command);
            // The Ordinal prefix test catches every publisher command. publisherRetryAccess is the
            // one exception, because it is the way back to access when CanPublish is false. For
            // example, "publisherInspect" without publishing rights throws, but
            // "publisherRetryAccess" goes through.
            if (command.StartsWith("publisher", StringComparison.Ordinal) && command != "publisherRetryAccess" && !CanPublish)
            {
                throw new InvalidOperationException("Publisher access must be verified first.");
            }
            // This prefix covers profileRestore, profileSave, profileRemove, profileSelect,
            // profileInspect, profilePassword, profileUpdate and profileLaunch. A request from a
            // page drawn for another expansion is refused before any of them run.
            if (command.StartsWith("profile", StringComparison.Ordinal))
            {
                RequireProfileExpansion();
                if ((string)args["expansion"] != currentExpansion)
                {
                    throw new InvalidOperationException("The profile belongs to another expansion. Reopen it on its own tab.");
                }
            }
            // The profile set is captured once here. profileRestore and profileSave use this local
            // after awaits and modal dialogs, so they keep working on the set that was current
            // when the command arrived, even if the field changes in the meantime.
            var commandProfiles = this.profiles;
            switch (command)
            {
                case "browse":
                case "browseDiscovery":
                    // Both browse commands open the same picker with the folder sent by the
                    // interface, and return the picker's result as the reply.
                    return ModernFolderPicker.Show(Handle, (string)args["folder"], "Choose a World of Warcraft client folder", "Select folder");
                case "browseDownload":
                    // DownloadFolderHint reshapes the sent folder before it becomes the picker's
                    // starting point.
                    return ModernFolderPicker.Show(Handle, ModernFolderPicker.DownloadFolderHint((string)args["folder"]), "Choose where to install your new client", "Use this folder");
                case "clientPackageCache":
                case "clientPackage":
                    // The two commands share one reader; only the cached variant passes true as
                    // the second argument.
                    return await ReadDownloadAvailability(args, command == "clientPackageCache");
                case "dismissDownloadAvailability":
                    // The lookup is cancelled only when the dismissal names the form now tracked.
                    // A dismissal from an older form, or one that arrives when no form is tracked,
                    // does nothing.
                    if (availabilityForm != null && availabilityForm == (string)args["form"])
                    {
                        availabilityCancel?.Cancel();
                    }
                    return null;
                case "downloadFormOutcome":
                    RecordDownloadFormOutcome(args);
                    return null;
                case "downloadClient":
                    RequireIdle();
                    return await DownloadClient(args);
                case "cancelDownload":
                    // Every condition must hold: same operation id, same expansion in the request
                    // and on the current tab, and a token not already cancelled. A stale or
                    // repeated cancel therefore does nothing.
                    if (downloadCancel != null && downloadOperationId != null && downloadOperationId == (string)args["operationId"] &&
                        activeInstallExpansion == (string)args["expansion"] && activeInstallExpansion == currentExpansion &&
                        !downloadCancel.IsCancellationRequested)
                    {
                        // The flag is set before Cancel, so anything reacting to the cancelled
                        // token already sees that the player asked for it.
                        downloadCancelledByPlayer = true;
                        downloadCancel.Cancel();
                        PushState();
                    }
                    return null;
                case "discover":
                    if (discoveryRunning) { throw new InvalidOperationException("A client search is already running."); }
                    // A search is refused on the wrath tab, and when the request came from a
                    // different tab than the one now shown.
                    if ((string)args["expansion"] != currentExpansion || currentExpansion == "wrath")
                    {
                        throw new InvalidOperationException("Reopen Detect clients in the selected expansion.");
                    }
                    // DiscoverClients is called without awaiting, so the reply is null right away.
                    DiscoverClients((string)args["root"]);
                    return null;
                case "cancelDiscovery":
                    // Unlike the other cancels, this one checks no id and stops whichever search
                    // is running.
                    if (discoveryCancel != null) { discoveryCancel.Cancel(); }
                    return null;
                case "openSettingsFolder":
                    // The folder is created first, so opening it works even before the launcher
                    // has written any settings.
                    Directory.CreateDirectory(dataDirectory);
                    // The path is quoted so a folder with spaces reaches Explorer as one argument; off
                    // Windows the desktop's opener shows the folder.
                    Process.Start(new ProcessStartInfo(Environment.OSVersion.Platform == PlatformID.Win32NT ? "explorer.exe" : "xdg-open", "\"" + dataDirectory + "\"") { UseShellExecute = true });
                    return null;
                case "publisherRetryAccess":
                    await RetryPublisherAccess();
                    return null;
                case "publisherSetup":
                    await ConfigurePublisher((string)args["folder"]);
                    return null;
                case "publisherOpenSource":
                    await OpenPublisherSource();
                    return null;
                case "publisherOpenFolder":
                    await OpenPublisherFolder((string)args["folder"]);
                    return null;
                case "publisherInspect":
                    // Inspection runs under the name "inspect" with an empty second argument.
                    await RunPublisher("inspect", "");
                    return null;
                case "publisherStatus":
                    // The command name is built as "status-" followed by whatever PublisherPart
                    // returns for the requested part.
                    await RunPublisher("status-" + PublisherPart((string)args["part"]), "");
                    return null;
                case "publisherPublish":
                    // A confirmation counts only if it is a JSON string; any other type becomes
                    // null rather than being converted.
                    string confirmation = args["confirm"]?.Type == JTokenType.String ? (string)args["confirm"] : null;
                    // retireFrom takes priority, and relistFrom is used only when retireFrom is
                    // absent. Unlike the other publisher commands, this one returns RunPublisher's
                    // result as the reply.
                    return await RunPublisher("publish-" + PublisherPart((string)args["part"]), "", confirmation, (string)args["retireOption"], (string)args["retireFrom"] ?? (string)args["relistFrom"], (string)args["relistOption"]);
                case "publisherLog":
                    // Access is checked again with the "inspect" action before any log file is
                    // opened.
                    await AuthorizePublisher("inspect");
                    // Only the value "failed-comparison" picks the comparison log; any other
                    // value, including a missing one, picks the last log.
                    string logPath = (string)args["which"] == "failed-comparison" ? Publisher.FailedComparisonLog : Publisher.LastLog;
                    // A path that was never set and a file deleted since it was written both end
                    // in the same FileNotFoundException.
                    if (logPath == null || !File.Exists(logPath))
                    {
                        throw new FileNotFoundException("This publishing log is no longer available.");
                    }
                    // Mono's shell cannot open a document, so off Windows the desktop's opener does.
                    Process.Start(Environment.OSVersion.Platform == PlatformID.Win32NT ? new ProcessStartInfo(logPath) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + logPath + "\""));
                    return null;
                case "copyDiagnostics":
                    // The report snapshot is refreshed before the export text is built, so the
                    // copied text reflects the current state.
                    RefreshReportSnapshot();
                    Clipboard.SetText(ExportSupportDiagnostics());
                    return null;
                case "exportDiagnostics":
                    using (SaveFileDialog save = new SaveFileDialog { Title = "Save launcher diagnostics", Filter = "Diagnostic text (*.txt)|*.txt", FileName = "Norrimex-diagnostics.txt", AddExtension = true, DefaultExt = "txt" })
                    {
                        // Cancelling the save dialog replies false and writes nothing.
                        if (save.ShowDialog(this) != DialogResult.OK) { return false; }
                        RefreshReportSnapshot();
                        // The snapshot is refreshed only after a file name is chosen, then written
                        // as UTF-8.
                        File.WriteAllText(save.FileName, ExportSupportDiagnostics(), Encoding.UTF8);
                        return true;
                    }
                case "uiFault":
                    // Failures from the web interface are recorded under the "startup" operation
                    // with the source "javascript".
                    operationHistory.Failure("startup", currentExpansion, null, "javascript");
                    // A report is captured only when the interface has reported ready, the player
                    // is signed in and smokeDirectory is null. Otherwise only the history entry
                    // above is kept.
                    if (ready && LauncherSignedIn && smokeDirectory == null) { reports.CaptureOperation("startup", currentExpansion, reportGeneration, "javascript", reportDiagnostics); }
                    return null;
                case "recoverLibrary":
                    // Recovery checks busy and publisherWorking directly and throws
                    // HubBusyException while either is set.
                    if (busy || publisherWorking)
                    {
                        throw new HubBusyException("Wait for the current operation to finish.");
                    }
                    if (!library.CanRecover)
                    {
                        throw new InvalidOperationException("Reopen the launcher to check the client list again.");
                    }
                    string recoveryMode = (string)args["mode"];
                    // Only a JSON boolean true enables reports. A string such as "true", or a
                    // missing value, counts as false.
                    bool recoveryReports = args["sendCrashReports"]?.Type == JTokenType.Boolean && (bool)args["sendCrashReports"];
                    string backupPath = null;
                    // The restore mode asks for a backup file. Closing the dialog replies false
                    // before the library is touched.
                    if ((string)args["mode"] == "restore")
                    {
                        using (OpenFileDialog open = new OpenFileDialog { Title = "Restore a launcher client-list backup", Filter = "Client-list backups (*.json)|*.json", CheckFileExists = true })
                        {
                            if (open.ShowDialog(this) != DialogResult.OK) { return false; }
                            backupPath = open.FileName;
                        }
                    }
                    else
                    {
                        // Apart from "restore", only "new" and "previous" are accepted; any other
                        // mode, including a missing one, is refused.
                        if (recoveryMode != "new" && recoveryMode != "previous")
                        {
                            throw new InvalidOperationException("Choose a recovery option.");
                        }
                        // Starting a new list needs explicit confirmation, and Cancel replies
                        // false without changing anything.
                        if (recoveryMode == "new" && MessageBox.Show(this,
                            "Start a new client list?\n\nThe unreadable list will be backed up. You will need to add your game folders again. Website accounts, saved passwords, launch profiles and game files stay in place.",
                            "Recover client list", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                        {
                            return false;
                        }
                    }
                    // "previous" uses its own recovery path. "restore" and "new" both go to
                    // Recover: restore passes the chosen file, and new passes the null backupPath.
                    if (recoveryMode == "previous")
                    {
                        library.RecoverPrevious(recoveryReports);
                    }
                    else
                    {
                        library.Recover(backupPath, recoveryReports);
                    }
                    // The recovered library may carry different preferences, so the report
                    // setting, the notes-read mark and the window size are applied again.
                    ApplyReportPreference();
                    if (currentPage == "notes" && currentExpansion == "vanilla") { MarkNotesRead(); }
                    ApplyWindowSize();
                    // Every client in the recovered list is queued for a check, because its
                    // folders have not been checked since the list was replaced.
                    foreach (HubClient recovered in library.Clients)
                    {
                        pendingClientChecks.Add(recovered.Id);
                    }
                    status = recoveryMode == "new" ? "New client list created. Add your existing game folders in Clients." : "Client list restored. Checking its game folders next…";
                    PushState();
                    // true tells the interface that recovery ran, as opposed to the false replies
                    // for dismissed dialogs above.
                    return true;
                case "openWebsite":
                    OpenWebsite(websiteEnvironment.WebsiteUri);
                    return null;
                case "hubCheck":
                    RequireIdle();
                    await CheckHubUpdate();
                    return null;
                case "hubUpdate":
                    await InstallHubUpdate();
                    return null;
                case "add":
                    RequireIdle();
                    string addExpansion = (string)args["expansion"];
                    // && binds tighter than ||. The request is refused when its expansion differs
                    // from the current tab, or when it is neither "vanilla" nor "tbc". For
                    // example, "wrath" sent from the wrath tab is still refused.
                    if (addExpansion != currentExpansion || addExpansion != "vanilla" && addExpansion != "tbc")
                    {
                        throw new InvalidOperationException("Open Add client in the expansion this folder belongs to.");
                    }
                    // busy is raised before the folder picker opens, so the checks on busy
                    // elsewhere in this method refuse other work while the folder is picked and
                    // inspected.
                    busy = true;
                    status = "Inspecting client folder…";
                    PushState();
                    try
                    {
                        string folder = ModernFolderPicker.Show(Handle, (string)args["folder"], "Choose a World of Warcraft client folder", "Select folder");
                        HubClient client = library.AddInspectedFolder(folder, (string)args["name"], addExpansion);
                        // When smokeDirectory is set, the new client is not queued for a follow-up
                        // check.
                        if (smokeDirectory == null) { pendingClientChecks.Add(client.Id); }
                        status = "Client added. Checking its required files next…";
                        // The id is returned from inside try, but the finally block below still
                        // clears busy and pushes the final status in one update.
                        return client.Id;
                    }
                    catch
                    {
                        // The status is changed for the interface, and then the original exception
                        // is thrown again unchanged.
                        status = "The client could not be added. Check the folder details in Clients.";
                        throw;
                    }
                    finally
                    {
                        busy = false;
                        PushState();
                    }
                case "prepareReconnect":
                case "reconnectClient":
                    // Both commands share one handler; only reconnectClient passes true.
                    return await ReconnectClient(args, command == "reconnectClient");
                case "storageList":
                case "storageAdd":
                case "storageRemove":
                    return await StorageCommand(command, args);
                case "duplicateDestination":
                    // The suggestion is based on the source client's folder and the clients
                    // already registered.
                    return HubClientDuplicator.SuggestDestination(FindClient(args).Folder, library.Clients);
                case "browseDuplicate":
                    HubClient source = FindClient(args);
                    // The picked parent folder is combined with the requested destination name for
                    // the copy of this source.
                    return HubClientDuplicator.InPickedParent(
                        ModernFolderPicker.Show(Handle, (string)args["folder"], "Choose the parent folder for the copied client", "Use this folder"),
                        (string)args["destination"],
                        source,
                        library.Clients);
                case "duplicate":
                    RequireIdle();
                    HubClient copySource = FindClient(args);
                    // A copy is refused when its source is a desktop preview client.
                    if (copySource.DesktopPreview)
                    {
                        throw new InvalidOperationException("Desktop preview clients are isolated. Duplicate a regular client instead.");
                    }
                    string copyName = (string)args["name"];
                    // The name must not be blank, must be at most 100 characters after trimming,
                    // and must contain no control character anywhere. For example, "  Alt  " trims
                    // to 3 characters and passes, while a name with a tab inside fails.
                    if (string.IsNullOrWhiteSpace(copyName) || copyName.Trim().Length > 100 || copyName.Any(char.IsControl))
                    {
                        throw new ArgumentException("Enter a new client name of at most 100 characters.");
                    }
                    // The library is capped at 5000 clients before any copying starts.
                    if (library.Clients.Count >= 5000)
                    {
                        throw new InvalidOperationException("The client library is full.");
                    }
                    // The attempt's token is linked to the form's lifetime, so closing the
                    // launcher also cancels the copy.
                    CancellationTokenSource copyAttempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    // The operation id, source and token are published in fields so that
                    // cancelDuplicate and the interface can match this exact copy. The "N" format
                    // gives 32 hex digits with no dashes.
                    duplicateOperationId = Guid.NewGuid().ToString("N");
                    duplicateSource = copySource;
                    duplicateCancel = copyAttempt;
                    duplicatePercent = null;
                    duplicatePhase = "Scanning client files…";
                    // The flag is reset so that a cancel from an earlier copy cannot be mistaken
                    // for one of this copy.
                    duplicateCancelledByPlayer = false;
                    busy = true;
                    status = "Preparing a copy of " + copySource.Name + "…";
                    PushState();
                    try
                    {
                        // The worker thread gets a fixed list instead of reading the live client
                        // collection while the UI thread may change it.
                        List<HubClient> registered = library.Clients.ToList();
                        HubClient copiedClient = null;
                        // Passing the token to Task.Run means a cancel that arrives before the
                        // work starts ends the task without running the copy.
                        await Task.Run(() =>
                        {
                            // Progress arrives on the copying thread, so the state is set and pushed
                            // on the UI thread.
                            string copiedFolder = HubClientDuplicator.Copy(copySource, (string)args["destination"], registered, cancel: copyAttempt.Token, recoveryDirectory: Path.Combine(dataDirectory, "ClientCopies"), name: copyName, progress: progress => BeginInvoke((Action)(() =>
                            {
                                duplicatePercent = progress.Percent;
                                duplicatePhase = progress.Phase;
                                PushState();
                            })));
                            // The copy is registered only after Copy returns a folder, so a
                            // failed or cancelled copy is never added.
                            copiedClient = library.AddExistingFolder(copiedFolder, copyName, copySource.Expansion);
                            return copiedFolder;
                        }, copyAttempt.Token);
                        // copiedClient was set inside the worker delegate, and the await makes
                        // that value visible here.
                        if (smokeDirectory == null) { pendingClientChecks.Add(copiedClient.Id); }
                        status = "Copied " + copySource.Name + " as " + copiedClient.Name + ". Checking its required files next…";
                        return copiedClient.Id;
                    }
                    catch (OperationCanceledException oce)
                    {
                        // A HubCopyKeptException carries the folder that was left behind. That
                        // folder is discarded from the ClientCopies recovery area only when the
                        // player cancelled and the form is not shutting down, so a copy
                        // interrupted by shutdown stays on disk.
                        var kept = oce as HubCopyKeptException;
                        if (kept != null && duplicateCancelledByPlayer && !lifetime.IsCancellationRequested)
                        {
                            HubFinishedClients.Discard(Path.Combine(dataDirectory, "ClientCopies"), kept.Folder);
                        }
                        // For a kept copy, that exception's own message becomes the status; any
                        // other cancellation reports that nothing was registered.
                        status = oce is HubCopyKeptException ? oce.Message : "Client copy canceled. No new client was registered.";
                        throw;
                    }
                    catch (Exception ex)
                    {
                        status = "Client copy failed: " + ex.Message;
                        throw;
                    }
                    finally
                    {
                        // The shared copy state is cleared only if it still belongs to this
                        // attempt. The token source is disposed in every case.
                        if (ReferenceEquals(duplicateCancel, copyAttempt))
                        {
                            duplicateCancel = null;
                            duplicateOperationId = null;
                            duplicateSource = null;
                            duplicatePercent = null;
                            duplicatePhase = null;
                            busy = false;
                        }
                        copyAttempt.Dispose();
                        PushState();
                    }
                case "cancelDuplicate":
                    // duplicateSource and duplicateCancel are set and cleared together with
                    // duplicateOperationId, so they are present whenever the id matches. Id,
                    // client, expansion and current tab must all match, and a second cancel is
                    // ignored.
                    if (duplicateOperationId != null && duplicateOperationId == (string)args["operationId"] &&
                        duplicateSource.Id == (string)args["id"] && duplicateSource.Expansion == (string)args["expansion"] &&
                        duplicateSource.Expansion == currentExpansion && !duplicateCancel.IsCancellationRequested)
                    {
                        duplicateCancelledByPlayer = true;
                        duplicateCancel.Cancel();
                        PushState();
                    }
                    return null;
                case "setupInfo":
                    RequireIdle();
                    HubClient setupSource = FindClient(args);
                    // The source contexts are gathered on a worker thread; the client itself was
                    // resolved on the UI thread first.
                    return await Task.Run(delegate
                    {
                        return HubSetupTransfer.SourceContexts(library, setupSource, websiteEnvironment);
                    });
                case "setupPlan":
                    RequireIdle();
                    HubClient planSource = FindClient(args);
                    JArray rawTargets = args["targets"] as JArray;
                    // Targets must be a JSON array whose entries are all strings. A missing or
                    // mixed array is refused.
                    if (rawTargets == null || rawTargets.Any(id => id.Type != JTokenType.String)) { throw new InvalidOperationException("Choose destination clients."); }
                    // Preferences are passed on only when they are a string, and as null
                    // otherwise.
                    string planContext = args["preferences"]?.Type == JTokenType.String ? (string)args["preferences"] : null;
                    // Targets are resolved against the library on the UI thread before planning
                    // moves to a worker thread.
                    List<HubClient> planTargets = HubSetupTransfer.Targets(library, planSource, rawTargets.Values<string>());
                    return await Task.Run(delegate
                    {
                        return HubSetupTransfer.Plan(planSource, planTargets, planContext, websiteEnvironment);
                    });
                case "copySetup":
                    RequireIdle();
                    return await CopySetup(args);
                case "removalImpact":
                    RequireIdle();
                    HubClient removalClient = FindClient(args);
                    // Removal is refused while the profiles failed to load, because their
                    // references to the client cannot be checked.
                    if (profiles.LoadError != null)
                    {
                        throw new InvalidOperationException("Repair the launch profiles before removing a client.");
                    }
                    var affectedProfiles = profiles.UsingClient(removalClient.Id);
                    var affectedNames = affectedProfiles.Select(p => p.Name).ToList();
                    // The fingerprint goes back to the interface. reassignClient and remove later
                    // compare it, to confirm that the affected profiles are still the ones the
                    // player reviewed.
                    string removalFingerprint = profiles.RemovalFingerprint(removalClient.Id);
                    // Replacement candidates are other launchable clients of the same expansion.
                    // They are copied into plain objects on the UI thread.
                    var candidates = library.Clients
                        .Where(c => c.Expansion == removalClient.Expansion && c.Id != removalClient.Id && c.Launchable)
                        .Select(c => new { c.Id, c.Name, c.Folder, c.Expansion })
                        .ToList();
                    // The worker only reshapes the list already built above into id and name pairs
                    // for the reply.
                    var replacements = await Task.Run(delegate
                    {
                        return candidates.Select(c => new { id = c.Id, name = c.Name }).ToList();
                    });
                    return new
                    {
                        profiles = affectedNames,
                        fingerprint = removalFingerprint,
                        replacements = replacements
                    };
                case "reassignClient":
                    RequireIdle();
                    HubClient original = FindClient(args);
                    // A changed or missing acknowledgement means the profiles changed after
                    // review, and nothing is reassigned.
                    if ((string)args["acknowledge"] != profiles.RemovalFingerprint(original.Id))
                    {
                        throw new InvalidOperationException("The affected profiles changed. Review them again.");
                    }
                    profiles.ReassignClient(original.Id, (string)args["replacement"], library);
                    status = "Profiles reassigned. The original client is still registered until you remove it.";
                    PushState();
                    return null;
                case "remove":
                    RequireIdle();
                    HubClient removedClient = FindClient(args);
                    // A client is counted as running when processes holds an entry under its id,
                    // and a running client cannot be removed.
                    if (processes.ContainsKey(removedClient.Id))
                    {
                        throw new InvalidOperationException("Close this client's game window before removing it.");
                    }
                    if (profiles.LoadError != null)
                    {
                        throw new InvalidOperationException("Repair the launch profiles before removing a client, so their references can be checked.");
                    }
                    // An acknowledgement is required only when at least one profile uses the
                    // client. A client with no profiles can be removed without one.
                    if (profiles.UsingClient(removedClient.Id).Count > 0 && (string)args["acknowledge"] != profiles.RemovalFingerprint(removedClient.Id))
                    {
                        throw new InvalidOperationException("Review the profiles that use this client before removing it.");
                    }
                    library.Remove(removedClient.Id);
                    // The crash folders are reset from the clients that remain, so the removed
                    // client's folder is no longer included.
                    reports.SetCrashFolders(library.Clients.Select(c => c.Folder));
                    PushState();
                    return null;
                case "edit":
                    RequireIdle();
                    HubClient editedClient = FindClient(args);
                    // Editing rewrites the name, account and character but keeps the client's
                    // current Selected value.
                    library.Update(editedClient.Id, (string)args["name"], (string)args["account"], (string)args["character"], editedClient.Selected);
                    PushState();
                    return null;
                case "select":
                    RequireIdle();
                    HubClient chosen = FindClient(args);
                    // Selecting is the same update with the stored text fields kept and only the
                    // selection flag taken from the request.
                    library.Update(chosen.Id, chosen.Name, chosen.Account, chosen.Character, (bool)args["selected"]);
                    PushState();
                    return null;
                case "moveClient":
                    RequireIdle();
                    HubClient movedClient = FindClient(args);
                    // A missing "after" value is treated as false.
                    library.Move(movedClient.Id, (string)args["target"], (bool?)args["after"] ?? false);
                    PushState();
                    return null;
                case "preferences":
                    // The preference change runs inside PersistPreferences. Only sendCrashReports
                    // and windowSize need a follow-up step here.
                    PersistPreferences(delegate { SetPreference((string)args["name"], args["value"]); });
                    if ((string)args["name"] == "sendCrashReports") { ApplyReportPreference(); }
                    if ((string)args["name"] == "windowSize") { ApplyWindowSize(); }
                    PushState();
                    return null;
                case "defaults":
                    // The notes-read mark and the crash-report choice are read before the reset
                    // and passed back in, so restoring defaults keeps them.
                    string lastRead = library.Preferences.LastReadNotes;
                    bool? reportChoice = library.Preferences.SendCrashReports;
                    PersistPreferences(delegate
                    {
                        library.SetPreferences(false, lastRead, reportChoice);
                        // The profile selection is cleared only when the profiles loaded.
                        if (profiles.LoadError == null) profiles.Select("");
                    });
                    ApplyWindowSize();
                    PushState();
                    return null;
                case "notes":
                    // Only the vanilla tab refreshes notes; on any other tab the command does
                    // nothing.
                    if (currentExpansion == "vanilla") { await RefreshNotes(); }
                    return null;
                case "check":
                    RequireIdle();
                    // With an id, one client is checked; without one, every client of the current
                    // expansion is checked.
                    if (args["id"] != null)
                    {
                        await RunSingleClient(ClientAction.Check, FindClient(args));
                    }
                    else
                    {
                        await RunClients(ClientAction.Check, ExpansionClients().ToList(), null, null);
                    }
                    return null;
                case "cancelClientOperation":
                case "cancelClients":
                    // cancelClientOperation must match the running client, operation id and
                    // expansion, and otherwise does nothing. cancelClients skips these checks and
                    // stops whatever client operation is running.
                    if (command == "cancelClientOperation" &&
                        (clientOperationCancel == null || clientOperationOwner == null || clientOperationOwner.Id != (string)args["id"] ||
                        clientOperationId != (string)args["operationId"] || clientOperationOwner.Expansion != currentExpansion ||
                        currentExpansion != (string)args["expansion"]))
                    {
                        return null;
                    }
                    if (clientOperationCancel != null)
                    {
                        clientOperationCancel.Cancel();
                        status = "Stopping safely. Any file installation already underway will finish first.";
                        PushState();
                    }
                    return null;
                case "clientContent":
                    HubClient contentClient = FindClient(args);
                    // The folder is validated on a worker thread. The root it returns is used by
                    // every inspection below, and a validation failure ends the command.
                    string contentRoot = await Task.Run(() => HubLibrary.ValidateFolder(contentClient.Folder, contentClient.Expansion));
                    // For tbc clients the reply is an empty add-on list with no other fields.
                    if (contentClient.Expansion == "tbc")
                    {
                        return new { id = contentClient.Id, addons = new object[0] };
                    }
                    // Only a JSON boolean true limits the reply to the skin inspection.
                    if (args["skinsOnly"]?.Type == JTokenType.Boolean && (bool)args["skinsOnly"])
                    {
                        return await Task.Run(() => new
                        {
                            id = contentClient.Id,
                            skin = CharacterSkinSettings.Inspect(contentRoot)
                        });
                    }
                    // The full content summary is built on a worker thread: add-ons, graphics,
                    // skin, tweaks, renderer and external graphics review.
                    return await Task.Run(() => new
                    {
                        id = contentClient.Id,
                        addons = this.addons.List(contentRoot),
                        graphics = HubContentOptions.GraphicsSummary(contentClient, contentRoot, library),
                        skin = HubContentOptions.CharacterSkinSummary(contentClient, contentRoot, library),
                        tweaks = HubExecutableTweaks.Options,
                        renderer = DxvkRenderer.Inspect(contentRoot, Renderers.Current),
                        graphicsReview = HubContentOptions.ExternalGraphicsReview(library, contentClient, contentRoot)
                    });
                case "openApproval":
                    // The approval page opens only while a device request exists and has not
                    // expired; otherwise the command does nothing.
                    if (device != null && device.ExpiresAt > DateTimeOffset.UtcNow)
                    {
                        OpenWebsite(device.VerificationUri);
                    }
                    return null;
                case "rendererInstall":
                case "rendererUpdate":
                case "rendererRemove":
                case "rendererRecovery":
                case "externalGraphicsRetire":
                case "skinSetting":
                case "skinRecovery":
                case "skinRollback":
                case "externalGraphicsRecover":
                    // These graphics and skin commands share one handler, which receives the
                    // command name and the full arguments.
                    RequireIdle();
                    await RunGraphicsAuxiliary(FindClient(args), command, args);
                    return null;
                case "addonInstall":
                case "addonRemove":
                    RequireIdle();
                    // Installing and removing add-ons share one handler; only addonRemove passes
                    // true.
                    return await RunAddon(FindClient(args), (string)args["folder"], command == "addonRemove");
                case "cancelPendingVisual":
                    RequireIdle();
                    HubClient pendingClient = FindClient(args);
                    if (processes.ContainsKey(pendingClient.Id))
                    {
                        throw new InvalidOperationException("Close this client's game window first.");
                    }
                    // The option must be a JSON string before it is read.
                    if (args["option"]?.Type != JTokenType.String)
                    {
                        throw new InvalidOperationException("Choose a pending visual option.");
                    }
                    string pendingOption = (string)args["option"];
                    // GameExpansion.Require checks the client's expansion, and only a vanilla
                    // client may cancel a pending visual.
                    if (GameExpansion.Require(pendingClient.Expansion) != "vanilla")
                    {
                        throw new InvalidOperationException("Choose a Vanilla client first.");
                    }
                    // A check run is used, with a delegate that receives the client and cancels
                    // the named pending option.
                    await RunSingleClient(ClientAction.Check, pendingClient, delegate(HubClient selected)
                    {
                        library.CancelPendingVisual(selected.Id, pendingOption);
                    });
                    return null;
                case "applyVisualSelection":
                    RequireIdle();
                    HubClient selectedClient = FindClient(args);
                    // Release, starting profile and target must all be strings, that is, a
                    // reviewed selection.
                    if (args["release"]?.Type != JTokenType.String || args["startingProfile"]?.Type != JTokenType.String || args["target"]?.Type != JTokenType.String)
                    {
                        throw new InvalidOperationException("Review the visual changes for this client first.");
                    }
                    // The selection is applied through an update run. VisualDirections is built
                    // from the starting profile and target.
                    HubCheckResult visualResult = await RunSingleClient(ClientAction.Update, selectedClient, delegate(HubClient selected)
                    {
                        library.SetVisualSelection(selected.Id, (string)args["release"], (string)args["startingProfile"], (string)args["target"]);
                    }, HubForm.VisualDirections(
                        (string)args["startingProfile"], (string)args["target"], selectedClient));
                    // If the client still cannot launch, or its configuration is still pending
                    // after the update, the command fails with the client's detail and the run's
                    // result.
                    if (!selectedClient.CanLaunch || selectedClient.ConfigurationPending)
                    {
                        throw ContentRefusal(selectedClient.Detail, visualResult);
                    }
                    return null;
                case "contentOption":
                    RequireIdle();
                    HubClient optionClient = FindClient(args);
                    // Kind, option and install are all type-checked before any of them are cast.
                    if (args["kind"]?.Type != JTokenType.String || args["option"]?.Type != JTokenType.String || args["install"]?.Type != JTokenType.Boolean)
                    {
                        throw new InvalidOperationException("Choose a content option from this client.");
                    }
                    HubCheckResult contentResult = await RunSingleClient(ClientAction.Update, optionClient, delegate(HubClient selected)
                    {
                        library.SetContentOption(selected.Id, (string)args["kind"], (string)args["option"], (bool)args["install"]);
                    }, (string)args["kind"] == "graphics" || (string)args["kind"] == "restoreGraphics"
                        ? new[] { (bool)args["install"] ? "visual-install" : "visual-remove" }
                        : Array.Empty<string>());
                    if (!optionClient.CanLaunch || optionClient.ConfigurationPending)
                    {
                        // A non-blank ConfigurationError is preferred over the general detail when
                        // explaining the refusal.
                        throw ContentRefusal(string.IsNullOrWhiteSpace(optionClient.ConfigurationError) ? optionClient.Detail : optionClient.ConfigurationError, contentResult);
                    }
                    return null;
                case "clientConfiguration":
                    RequireIdle();
                    HubClient tweakClient = FindClient(args);
                    // When tweaks are not available, the client's own TweakReason becomes the
                    // error message.
                    if (!tweakClient.TweaksAvailable)
                    {
                        throw new InvalidOperationException(tweakClient.TweakReason);
                    }
                    if (processes.ContainsKey(tweakClient.Id))
                    {
                        throw new InvalidOperationException("Close this client's game window before changing its options.");
                    }
                    JArray selectedChoices = args["tweaks"] as JArray;
                    // Choices must be a JSON array of strings; the array may be empty.
                    if (selectedChoices == null || selectedChoices.Any(choice => choice.Type != JTokenType.String))
                    {
                        throw new InvalidOperationException("Choose options from this client's configuration.");
                    }
                    library.SetOptionalTweaks(tweakClient.Id, selectedChoices.Values<string>());
                    // The status is chosen after saving, so it reflects whether the new choices
                    // left work pending for an update.
                    status = tweakClient.ConfigurationPending ? "Choices saved. Select Update to apply them." : "This client's options are up to date.";
                    PushState();
                    return null;
                case "clientAutoLogin":
                    RequireIdle();
                    HubClient loginClient = FindClient(args);
                    if (processes.ContainsKey(loginClient.Id))
                    {
                        throw new InvalidOperationException("Close this client's game window before changing its options.");
                    }
                    // The choice must be a JSON boolean; a missing value or a string is refused.
                    if (args["enabled"]?.Type != JTokenType.Boolean)
                    {
                        throw new InvalidOperationException("Choose whether to enable auto-login.");
                    }
                    library.SetAutoLogin(loginClient.Id, (bool)args["enabled"]);
                    status = loginClient.ConfigurationPending ? "Choices saved. Select Update to apply them." : "This client's options are up to date.";
                    PushState();
                    return null;
                case "graphicsConfiguration":
                    RequireIdle();
                    HubClient graphicsClient = FindClient(args);
                    if (processes.ContainsKey(graphicsClient.Id))
                    {
                        throw new InvalidOperationException("Close this client's game window before changing its options.");
                    }
                    // The profile must be a JSON string before it is stored.
                    if (args["profile"]?.Type != JTokenType.String)
                    {
                        throw new InvalidOperationException("Choose a graphics profile.");
                    }
                    library.SetGraphicsProfile(graphicsClient.Id, (string)args["profile"]);
                    status = graphicsClient.ConfigurationPending ? "Choices saved. Select Update to apply them." : "This client's options are up to date.";
                    PushState();
                    return null;
                case "graphicsEstimate":
                    RequireIdle();
                    // Inline and review estimates use separate slots, each with its own token
                    // source and ticket, so a new request replaces only the estimate in its own
                    // slot.
                    bool inlineEstimate = (bool?)args["inline"] == true;
                    HubClient estimateClient = FindClient(args);
                    string estimateProfile = (string)args["profile"];
                    // A missing ticket is stored as 0.
                    long requestedTicket = (long?)args["ticket"] ?? 0;
                    // A new request cancels the previous estimate in the same slot before taking
                    // over the slot.
                    if (inlineEstimate) { installEstimateCancel?.Cancel(); } else { estimateCancel?.Cancel(); }
                    // The new attempt is linked to the form's lifetime, so shutdown cancels it as
                    // well.
                    CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    if (inlineEstimate)
                    {
                        installEstimateCancel = attempt;
                        installEstimateTicket = requestedTicket;
                    }
                    else
                    {
                        estimateCancel = attempt;
                        estimateTicket = requestedTicket;
                    }
                    try
                    {
                        // estimateGate lets estimates run one at a time. If this attempt is
                        // cancelled while waiting, WaitAsync throws, and the gate is not released
                        // because it was never taken.
                        await estimateGate.WaitAsync(attempt.Token);
                        try
                        {
                            // A selection object means the estimate covers a reviewed visual
                            // selection, which RequireReviewedSelection checks first. Without one,
                            // the plain download estimate for the profile is returned.
                            if (args["selection"] is JObject selection)
                            {
                                HubContentOptions.RequireReviewedSelection(library, estimateClient,
                                    (string)selection["release"], (string)selection["startingProfile"],
                                    (string)selection["baseline"], (string)selection["applied"], estimateProfile);
                                return await launcher.EstimateGraphicsSelectionAsync(estimateClient, estimateProfile, attempt.Token);
                            }
                            return await launcher.EstimateGraphicsDownloadAsync(estimateClient, estimateProfile, attempt.Token);
                        }
                        finally { estimateGate.Release(); }
                    }
                    finally
                    {
                        // A slot is cleared only if a newer request has not already replaced it
                        // with its own attempt.
                        if (ReferenceEquals(estimateCancel, attempt)) { estimateCancel = null; }
                        if (ReferenceEquals(installEstimateCancel, attempt)) { installEstimateCancel = null; }
                        attempt.Dispose();
                    }
                case "cancelGraphicsEstimate":
                    // Cancellation is scoped to a proposed selection. A stale close
                    // or navigation message must not cancel the active review.
                    bool cancelInline = (bool?)args["inline"] == true;
                    if (cancelInline)
                    {
                        // Ticket values decide which estimate is cancelled. For example, if
                        // estimate 7 was replaced by estimate 8, a cancel carrying 7 does nothing.
                        // A missing ticket is null, which never equals a stored value, so it
                        // cancels nothing.
                        if ((long?)args["ticket"] == installEstimateTicket) { installEstimateCancel?.Cancel(); }
                    }
                    else if ((long?)args["ticket"] == estimateTicket) { estimateCancel?.Cancel(); }
                    return null;
                case "graphicsPreview":
                    RequireIdle();
                    // The preview can be cancelled only through the form's lifetime token, not by
                    // a separate command.
                    return await launcher.GraphicsPreviewAsync(FindClient(args), (string)args["profile"], lifetime.Token);
                case "update":
                    RequireIdle();
                    // Without an id, the update covers the selected clients of the current
                    // expansion that have an update available or pending configuration.
                    HubClient targetClient = args["id"] == null ? null : FindClient(args);
                    List<HubClient> requiredClients = targetClient != null
                        ? new List<HubClient> { targetClient }
                        : ExpansionClients().Where(c => c.Selected && (c.UpdateAvailable || c.ConfigurationPending)).ToList();
                    // requiredOnly narrows the list through RequiredUpdates, and the single target
                    // client is passed last.
                    bool requiredOnly = (bool?)args["requiredOnly"] == true;
                    await RunClients(ClientAction.Update, requiredOnly ? HubClientLifecycle.RequiredUpdates(requiredClients) : requiredClients, null, null, null, null, targetClient);
                    return null;
                case "updateAllRequired":
                    RequireIdle();
                    // Every client of the current expansion is offered to RequiredUpdates, not
                    // only the selected ones.
                    await RunClients(ClientAction.Update, HubClientLifecycle.RequiredUpdates(ExpansionClients()), null, null, null, null);
                    return null;
                case "launch":
                    RequireIdle();
                    // The selected clients are captured once, so measuring, launching and the
                    // final cleanup all use the same list.
                    List<HubClient> selectedClients = ExpansionClients().Where(c => c.Selected).ToList();
                    BeginMeasuredClients(selectedClients, new[] { "launch" });
                    // busy covers only the profile directory load and is cleared before the
                    // clients run.
                    busy = true;
                    PushState();
                    try
                    {
                        await LoadProfileDirectory();
                        // Sign-in is checked again after the await, because the player may have
                        // signed out while the directory loaded.
                        HubSignInGate.RequireCommand(LauncherSignedIn, command);
                        busy = false;
                        await RunClients(ClientAction.Launch, selectedClients, null, null);
                    }
                    finally { FinishRemainingClients(selectedClients); busy = false; PushState(); }
                    return null;
                case "profileRestore":
                    // Restoring checks busy and publisherWorking directly and throws
                    // HubBusyException while either is set.
                    if (busy || publisherWorking)
                    {
                        throw new HubBusyException("Wait for the current operation to finish.");
                    }
                    if (!commandProfiles.CanRestore)
                    {
                        throw new InvalidOperationException("No verified profile backup is available.");
                    }
                    // The account generation is captured before the dialog and compared after it.
                    int restoreGeneration = accountGeneration;
                    string expansionLabel = currentExpansion == "tbc" ? "The Burning Crusade" : "Vanilla";
                    // Button2 makes Cancel the default, so pressing Enter does not restore.
                    if (MessageBox.Show(this,
                        "Restore the last good " + expansionLabel +
                        " profiles? Your most recent edit may be missing. The launcher keeps a copy of the damaged file.",
                        "Restore profiles", MessageBoxButtons.OKCancel, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.OK)
                    {
                        return false;
                    }
                    // While the modal dialog was open, the state may have moved on: work may have
                    // started, the tab's expansion changed, or the account signed out or changed.
                    // Any of these stops the restore.
                    if (busy || publisherWorking || currentExpansion != commandProfiles.Expansion ||
                        restoreGeneration != accountGeneration || !LauncherSignedIn)
                    {
                        throw new InvalidOperationException("Reopen profiles for this expansion and website account.");
                    }
                    commandProfiles.Restore();
                    status = "Saved profiles restored.";
                    PushState();
                    return true;
                case "profileSave":
                    RequireIdle();
                    JArray rawSlots = args["slots"] as JArray;
                    // The slots must be a JSON array of at most ten entries. An empty array passes
                    // this check.
                    if (rawSlots == null || rawSlots.Count > 10)
                    {
                        throw new InvalidOperationException("Choose up to ten profile slots.");
                    }
                    busy = true;
                    PushState();
                    try
                    {
                        HubAccountDirectory directory = await LoadProfileDirectory();
                        // The slots are converted to HubLaunchSlot objects and saved against the
                        // library and the freshly loaded account directory.
                        var profile = commandProfiles.Save((string)args["id"], (string)args["name"],
                            rawSlots.ToObject<List<HubLaunchSlot>>(), library, directory);
                        status = "Launch profile saved. No game files were changed.";
                        // The reply is the saved profile's id, and the finally block still clears
                        // busy.
                        return profile.Id;
                    }
                    finally
                    {
                        busy = false;
                        PushState();
                    }
                case "profileRemove":
                    RequireIdle();
                    profiles.Remove((string)args["id"]);
                    status = "Launch profile removed. Client files were left alone.";
                    PushState();
                    return null;
                case "profileSelect":
                    profiles.Select((string)args["id"]);
                    PushState();
                    return null;
                case "profileInspect":
                    RequireIdle();
                    busy = true;
                    PushState();
                    try
                    {
                        // The inspection result is returned, and busy is cleared in the finally
                        // block whether it succeeds or fails.
                        return await InspectProfile((string)args["id"]);
                    }
                    finally
                    {
                        busy = false;
                        PushState();
                    }
                case "profilePassword":
                    RequireIdle();
                    return await SaveProfilePassword(args);
                case "profileUpdate":
                    RequireIdle();
                    RequireProfileExpansion();
                    // Each slot of the profile is mapped to its library client by client id.
                    IEnumerable<HubClient> profileClients = profiles.Find((string)args["id"])
                        .Slots.Select(delegate(HubLaunchSlot slot) { return library.Find(slot.ClientId); });
                    // Only clients with an update available or pending configuration are kept;
                    // requiredOnly narrows them further.
                    List<HubClient> profileRequired = profileClients
                        .Where(client => client.UpdateAvailable || client.ConfigurationPending)
                        .ToList();
                    bool profileRequiredOnly = (bool?)args["requiredOnly"] == true;
                    await RunClients(ClientAction.Update,
                        profileRequiredOnly ? HubClientLifecycle.RequiredUpdates(profileRequired) : profileRequired, null, null);
                    return null;
                case "profileLaunch":
                    RequireIdle();
                    RequireProfileExpansion();
                    return await LaunchProfile((string)args["id"]);
                case "connect":
                    StartConnection(null);
                    return null;
                case "accountWindow":
                    if (disconnecting) { throw new HubBusyException("Wait for sign-out to finish."); }
                    string accountMode = (string)args["mode"];
                    if (accountMode != "login" && accountMode != "register") { throw new InvalidOperationException("Unknown account page."); }
                    // "login" starts the connection with null and "register" with "register"; any
                    // other mode was refused above.
                    if (accountMode == "login") { StartConnection(null); } else { StartConnection("register"); }
                    return null;
                case "openAccountsWebsite":
                    // The accounts section is reached by adding the "#account" fragment to the
                    // website address.
                    OpenWebsite(new Uri(websiteEnvironment.WebsiteUri, "#account"));
                    return null;
                case "cancelConnect":
                    if (authorization != null) { authorization.Cancel(); }
                    return null;
                case "refreshAccounts":
                    await RefreshAccounts();
                    return null;
                case "sendProblem":
                    return await SendProblem(args);
                case "actionStatsConsent":
                    // Consent must be a JSON boolean; a missing value or text is refused.
                    if (!(args["enabled"]?.Type == JTokenType.Boolean)) { throw new ArgumentException("Choose whether to share usage statistics."); }
                    SetActionConsent((bool)args["enabled"]);
                    return null;
                case "reliabilityConsent":
                    if (!(args["enabled"]?.Type == JTokenType.Boolean)) { throw new ArgumentException("Choose whether to share daily totals."); }
                    SetReliabilityConsent((bool)args["enabled"]);
                    return null;
                case "reliabilityReports":
                    return await LoadReportOverview("reliability");
                case "startupSupport":
                    // Support is offered when the player is signed in or a startup incident is
                    // recorded. The incident is passed only while the player is signed out.
                    if (startupIncident == null && !LauncherSignedIn) { throw new InvalidOperationException("No startup failure to review."); }
                    StartupRecovery.Show(this, startupSupport, LauncherSignedIn ? null : startupIncident);
                    return null;
                case "actionStatsReports":
                    return await LoadReportOverview("action-stats");
                case "sharedReports":
                    return await LoadReportOverview("shared");
                case "deliveryReports":
                    return await LoadReportOverview("delivery");
                case "signInReports":
                    return await LoadReportOverview("signins");
                case "journeyReports":
                    return await LoadReportOverview("journey");
                case "releaseReports":
                    return await LoadReportOverview("releases");
                case "reportReference":
                    return await LookupReportReference(args);
                case "loadReports":
                    return await LoadPlayerReports(args);
                case "reportStatus":
                    return await ChangeReportStatus(args);
                case "forgetConnection":
                case "disconnect":
                    // The flag blocks a second sign-out and the account window command until the
                    // finally block below clears it.
                    if (disconnecting) { throw new InvalidOperationException("Sign-out is already in progress."); }
                    disconnecting = true;
                    // Raising the generation makes a profileRestore that was waiting on its dialog
                    // refuse to continue.
                    accountGeneration++;
                    directory = null;
                    // Every running download, client operation, copy and search is cancelled
                    // before the account is released.
                    downloadCancel?.Cancel();
                    clientOperationCancel?.Cancel();
                    duplicateCancel?.Cancel();
                    discoveryCancel?.Cancel();
                    if (authorization != null)
                    {
                        authorization.Cancel();
                    }
                    if (accountWindow != null) { accountWindow.InvalidateNavigations(); }
                    // The state is pushed before the await, so the interface shows sign-out in
                    // progress.
                    PushState();
                    try
                    {
                        // forgetConnection calls ForgetLocalAsync and disconnect calls
                        // DisconnectAsync. Both use the lifetime token.
                        if (command == "forgetConnection")
                        {
                            await accounts.ForgetLocalAsync(lifetime.Token);
                        }
                        else
                        {
                            await accounts.DisconnectAsync(lifetime.Token);
                        }
                        // The directory is cleared again after the await.
                        directory = null;
                        ClearReportAccount();
                        connectionStatus = "Website not connected";
                        connectionDetail = command == "disconnect"
                            ? "This launcher's access and account session have been revoked."
                            : "Removed from this computer. Revoke its access in the website's Devices page when you are online.";
                        string accountDirectory = websiteEnvironment.GetAccountWebViewDirectory(webViewDirectory);
                        // The embedded website session is cleared when the account window exists
                        // or its data folder is on disk.
                        if (accountWindow != null || Directory.Exists(accountDirectory))
                        {
                            try
                            {
                                HubAccountWindow window = GetAccountWindow();
                                await window.ClearSession();
                                window.Hide();
                            }
                            catch
                            {
                                // Failing to clear the session does not fail sign-out; a warning
                                // is added to the connection detail instead.
                                connectionDetail += " The embedded website session could not be cleared; sign out there before sharing this computer.";
                            }
                        }
                    }
                    finally
                    {
                        // disconnecting is reset even when the account call throws, so a later
                        // sign-out can still be tried.
                        disconnecting = false;
                        PushState();
                    }
                    PushState();
                    return null;
                case "window":
                    if ((string)args["action"] == "close")
                    {
                        // exiting is set before Close only when the player is not signed in.
                        if (!LauncherSignedIn) { exiting = true; }
                        Close();
                    }
                    else if ((string)args["action"] == "minimize")
                    {
                        // Any action other than "close" or "minimize" does nothing.
                        WindowState = FormWindowState.Minimized;
                    }
                    return null;
                case "observeLaunchBlock":
                    await RecordLaunchBlock(args);
                    return null;
                case "ready":
                    // The startup time is recorded only for the first ready signal; later screen
                    // reloads keep the original value.
                    if (!ready)
                    {
                        startupReadyMilliseconds = loading.ElapsedMilliseconds;
                    }
                    openingDeadline.Stop();
                    // The opening deadline is stopped and any download availability lookup still
                    // running is cancelled.
                    availabilityCancel?.Cancel();
                    // The startup incident is cleared only when it is the one raised by the
                    // opening timeout, so other incidents stay on record.
                    if (openingTimeoutIncident != null && startupIncident == openingTimeoutIncident)
                    {
                        startupIncident = null;
                    }
                    openingTimeoutIncident = null;
                    StartupTrail.Mark("interface-ready");
                    if (!accounts.IsConnected) { StartupTrail.Mark("sign-in-needed"); }
                    AdvanceStartup(HubStartupMilestone.InterfaceReady);
                    // ready is set before the state push and the startup completion steps.
                    ready = true;
                    PushState();
                    FinishScreenReload();
                    TryFinishStartup();
                    return null;
                case "page":
                    string page = (string)args["page"];
                    // Only these seven pages are accepted.
                    if (!new[] { "play", "clients", "notes", "accounts", "content", "publisher", "settings" }.Contains(page))
                    {
                        throw new InvalidOperationException("Unknown page.");
                    }
                    // The publisher page is open to accounts that can publish or can retry
                    // publisher access.
                    if (page == "publisher" && !CanPublish && !CanRetryPublisher) { throw new InvalidOperationException("Publisher requires an administrator website account."); }
                    // A missing expansion defaults to "vanilla". "wrath" skips the
                    // GameExpansion.Require check, while any other value must pass it.
                    string requestedExpansion = (string)args["expansion"] ?? "vanilla";
                    if (requestedExpansion != "wrath") { GameExpansion.Require(requestedExpansion); }
                    // The expansion cannot change while publishing runs; moving between pages
                    // within the same expansion is still allowed.
                    if (publisherWorking && requestedExpansion != currentExpansion)
                    {
                        throw new HubBusyException("Wait for publishing to finish before switching expansion.");
                    }
                    // A pending availability lookup is cancelled only when the expansion actually
                    // changes.
                    if (currentExpansion != requestedExpansion) { availabilityCancel?.Cancel(); }
                    currentPage = page;
                    currentExpansion = requestedExpansion;
                    // The publisher follows the new expansion except on the wrath tab.
                    if (publisher != null && currentExpansion != "wrath") { Publisher.SetExpansion(currentExpansion); }
                    // Opening notes on the vanilla tab marks them as read.
                    if (page == "notes" && currentExpansion == "vanilla") { MarkNotesRead(); }
                    PushState();
                    return null;
                default:
                    // Any command name not listed above is refused.
                    throw new InvalidOperationException("Unknown launcher command.");
            }
        }
    }
}
