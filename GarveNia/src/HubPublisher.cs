/*
 * Runs a local publishing workflow. It keeps workstation folder settings and a saved comparison
 * view as JSON under a resolved publisher folder, and hands each comparison, status check, review
 * or publish to an external PowerShell worker script as a job. ExecuteAsync and PublishAsync
 * serialize work through an in-process semaphore and an exclusive lock file, reload the saved
 * records, then call ExecuteOperationAsync. That method writes request.json, starts the worker,
 * streams its output into a log and progress callbacks, and merges result.json back into View. A
 * review counts as pending once it has a built value or is signing but is not yet published, and a
 * pending review blocks new reviews and workspace changes in its channel. State returns a
 * deep-copied snapshot under progressSync, the same lock that guards View updates made from the
 * output reader.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    /// <summary>
    /// One instance serves one settings directory. Concurrent work inside the process is refused
    /// through gate. Concurrent work across instances or processes is refused through an exclusive
    /// handle on publisher.lock under root. ExecuteAsync, PublishAsync, Configure and DetectFolders
    /// each hold that handle while they read and rewrite records.
    /// </summary>
    public sealed class HubPublisher
    {
        /// <summary>
        /// Canonical absolute storage folder returned by ResolveWorkingDirectory. workstation.json,
        /// view.json, publisher.lock and the jobs folder, with one subfolder per worker run, all
        /// sit directly beneath it.
        /// </summary>
        private readonly string root;
        private readonly string settingsPath;
        /// <summary>
        /// Single-slot semaphore taken with a zero timeout. A second ExecuteAsync or PublishAsync
        /// call therefore fails at once with "Another publishing operation is active" instead of
        /// queueing behind the first.
        /// </summary>
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards View, the progress fields and the timestamps. These are written from the stdout
        /// reader and read by State and Heartbeat on other threads; the output callback swaps View
        /// sections only while holding this lock.
        /// </summary>
        private readonly object progressSync = new object();
        /// <summary>
        /// Set when workstation.json exists but could not be deserialized at construction. While it
        /// is set, DetectFolders does nothing, so defaults never replace the unreadable file.
        /// ReloadRecords(true) lets Configure tolerate the corrupt JSON until valid folders are
        /// saved over it.
        /// </summary>
        private bool settingsUnreadable;
        /// <summary>
        /// Last progress object accepted for the running job, reset to an empty object at each job
        /// start. Heartbeat repeats its message, and State falls back to a copy of it when no
        /// tracker exists.
        /// </summary>
        private JObject operationProgress = new JObject();
        /// <summary>
        /// Per-job tracker created with the job id. Its Accept decides which progress observations
        /// are kept, and State prefers its Snapshot over operationProgress.
        /// </summary>
        private HubPublisherProgress measuredProgress;
        /// <summary>
        /// Section of the running non-inspect operation; null for inspect and when idle.
        /// SaveOperationResult stores it in lastOperation so the saved result names its section.
        /// </summary>
        private string activeSection;
        /// <summary>
        /// Set together with lastProgress at job start. State turns the two into elapsedSeconds and
        /// quietSeconds while Active.
        /// </summary>
        private DateTime operationStarted;
        private DateTime lastProgress;
        /// <summary>
        /// Cache for the one-time legacy scan. ReadSavedView runs FindLegacyComparison at most once
        /// per instance and reuses the record, possibly null, for every later read of an older view
        /// file.
        /// </summary>
        private bool legacyHistoryRead;
        private JObject legacyComparison;
        /// <summary>
        /// Section keys with the labels used in comparison log lines and failure messages. Its keys
        /// are the sections IncompleteComparison examines, and SectionFailure over them yields the
        /// per-section messages that ParseView accepts in a saved failedComparison.
        /// </summary>
        private static readonly Dictionary<string, string> ComparisonSections =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "launcher", "Launcher" }, { "exe", "WoW.exe" }, { "patch", "patch-3.MPQ" },
                { "controlpanel", "Norrimex Control Panel" }, { "graphics", "Visual options" },
                { "client", "Signed client release" }, { "addons", "Add-on catalogue" },
                { "renderer", "DXVK renderer" }
            };
        /// <summary>
        /// These fixed texts, together with the SectionFailure messages, are the only values a
        /// saved failedComparison message may hold. ParseView drops any other value, so a record
        /// cannot carry free text there.
        /// </summary>
        private const string WorkerStartFailure =
            "The comparison worker could not start.";
        private const string WorkerReceiptFailure =
            "The worker did not return a readable comparison result.";
        private const string WorkerComparisonFailure =
            "The worker reported that the comparison failed.";
        private const string MultipleSectionFailure =
            "Several Publisher sections could not be compared.";
        /// <summary>
        /// View keys that may hold a review object. vanillaClient and tbcClient are the
        /// per-expansion stashes of client kept by SwitchExpansion, so pending checks over these
        /// keys also see a pending client review of the expansion not currently shown.
        /// </summary>
        private static readonly string[] ReviewKeys = { "client", "launcher", "addons", "renderer", "vanillaClient", "tbcClient" };

        /// <summary>
        /// Replaced rather than edited in place by Configure, DetectFolders and ReloadRecords;
        /// Configure stores a copy of the caller's object.
        /// </summary>
        public HubPublisherSettings Settings { get; private set; }
        /// <summary>
        /// The whole saved comparison record: per-section reviews; online and components for the
        /// current expansion; their per-expansion stashes; lastOperation; failedComparison; and the
        /// expansion name. State hands out deep clones only.
        /// </summary>
        public JObject View { get; private set; }

        /// <summary>
        /// Indexes ComparisonSections directly, so the section must be one of its keys. For
        /// example, launcher gives "Launcher comparison failed.".
        /// </summary>
        private static string SectionFailure(string section)
        {
            return ComparisonSections[section] + " comparison failed.";
        }

        /// <summary>
        /// Decides whether an otherwise successful inspect left sections uncompared. It returns
        /// null when none did, a SectionFailure message when exactly one did, and
        /// MultipleSectionFailure for two or more. log is null during the legacy scan, which needs
        /// only the verdict.
        /// </summary>
        private static string IncompleteComparison(
            JObject result, JObject request, TextWriter log)
        {
            List<string> failed = new List<string>();
            // Unless the request names vanilla, the graphics, addons and renderer sections are not
            // examined, so their absence there is not a failure.
            bool broadVanilla = (string)request["expansion"] == "vanilla";
            foreach (string section in ComparisonSections.Keys) {
                if (!broadVanilla
                    && (section == "graphics" || section == "addons"
                        || section == "renderer"))
                    continue;
                // Finds the folder the request asked to compare for this section. Launcher reads
                // launcherFolder, graphics reads graphicsBundle, controlpanel reads the addons
                // entry of sourceFolders, and the rest read sourceFolders by their own key. The
                // requests built by ExecuteOperationAsync only have exe, patch and addons entries,
                // so client and renderer resolve to null and can fail only through an online
                // message.
                JToken request_scope = section == "launcher"
                    ? request["launcherFolder"]
                    : section == "graphics"
                        ? request["graphicsBundle"]
                        : request["sourceFolders"]?[
                            section == "controlpanel" ? "addons" : section];
                JToken result_scope = section == "launcher"
                    ? result["launcher"]
                    : result["components"]?[section];
                // A local comparison counts as failed only when that folder was requested and
                // either the section is launcher or its component row reports available false; the
                // unavailable text is then the reason. Example: patch requested with
                // components.patch {available: false, unavailable: "missing"} yields "missing".
                // The same row with available true yields null.
                string unavailable =
                    !string.IsNullOrWhiteSpace((string)request_scope)
                    && (section == "launcher"
                        || (bool?)result_scope?["available"] == false)
                        ? (string)result_scope?["unavailable"]
                        : null;
                // Independently, the result's online object may carry a "<section>Unavailable"
                // text such as launcherUnavailable, which also marks the section failed.
                string online = (string)result["online"]?[section + "Unavailable"];
                if (string.IsNullOrWhiteSpace(unavailable)
                    && string.IsNullOrWhiteSpace(online))
                    continue;
                failed.Add(section);
                if (log == null) continue;
                // Each reason is cut by HubReports.Clean to 600 characters and has its line breaks
                // flattened, so one reason occupies one log line.
                foreach (string message in new[] { unavailable, online }
                    .Where(value => !string.IsNullOrWhiteSpace(value)))
                    log.WriteLine(ComparisonSections[section] + ": " +
                        HubReports.Clean(message, 600).Replace('\r', ' ')
                            .Replace('\n', ' '));
            }
            // Example: reasons for both exe and patch give MultipleSectionFailure; a reason only
            // for launcher gives "Launcher comparison failed.".
            return failed.Count == 0 ? null
                : failed.Count == 1 ? SectionFailure(failed[0])
                : MultipleSectionFailure;
        }

        /// <summary>
        /// Builds the failedComparison entry. Only the job folder name is kept, which
        /// FailedComparisonLog later checks with IsJobName and rejoins under root/jobs. The time is
        /// written in round-trip "o" format, the only format ParseView accepts.
        /// </summary>
        private static JObject ComparisonRecord(
            string job, string expansion, string issue, DateTime utc)
        {
            return new JObject {
                ["job"] = Path.GetFileName(job),
                ["expansion"] = expansion, ["message"] = issue,
                ["utc"] = utc.ToString("o")
            };
        }

        /// <summary>
        /// Returns the path of operation.log for the job named in View.failedComparison. It returns
        /// null when the name is missing or malformed, a folder on the way is a link, the log is
        /// absent or is itself a reparse point, or the file system refuses access. State reports
        /// only whether it is non-null.
        /// </summary>
        internal string FailedComparisonLog {
            get {
                JObject failed = View["failedComparison"] as JObject;
                // job must be a JSON string; a number or any other token gives null rather than
                // converted text.
                string name = failed?["job"]?.Type == JTokenType.String
                    ? (string)failed["job"] : null;
                if (!IsJobName(name)) return null;
                string job = Path.Combine(root, "jobs", name);
                string log = Path.Combine(job, "operation.log");
                try {
                    GuardDirectory(job);
                    return File.Exists(log) && (File.GetAttributes(log)
                        & FileAttributes.ReparsePoint) == 0 ? log : null;
                } catch (IOException) {
                    return null;
                } catch (UnauthorizedAccessException) {
                    return null;
                }
            }
        }

        /// <summary>
        /// Accepts exactly the job folder names ExecuteOperationAsync creates: eight digits, a
        /// hyphen, six digits, a hyphen and 32 lowercase hex digits. \A and \z anchor the whole
        /// string without the trailing-newline allowance of ^ and $, so no separator, dot segment
        /// or extra character can reach Path.Combine.
        /// </summary>
        private static bool IsJobName(string name) {
            return name != null && Regex.IsMatch(name,
                @"\A[0-9]{8}-[0-9]{6}-[a-f0-9]{32}\z");
        }

        /// <summary>
        /// Reads view.json through Read's size and link checks, then parses and validates it. A
        /// record that already has failedComparison or comparisonHistoryVersion is returned
        /// untouched. An older record gets the newest failed legacy comparison from the jobs
        /// folder, if any, and is stamped with version 1, so once it is saved again later reads
        /// skip the scan.
        /// </summary>
        private JObject ReadSavedView(string path) {
            JObject value = ParseView(Read(path));
            ValidateView(value);
            if (value["failedComparison"] != null
                || value["comparisonHistoryVersion"] != null) return value;
            if (!legacyHistoryRead) {
                legacyComparison = FindLegacyComparison();
                legacyHistoryRead = true;
            }
            // A clone is attached because a token can have only one parent and the cached record
            // is reused for later reads.
            if (legacyComparison != null)
                value["failedComparison"] = legacyComparison.DeepClone();
            value["comparisonHistoryVersion"] = 1;
            return value;
        }

        /// <summary>
        /// Walks job folders whose names pass IsJobName and that are not links, taking their
        /// result.json files newest write time first, with ties broken by descending folder name.
        /// Only inspect requests for vanilla or tbc count; a missing expansion means vanilla. The
        /// first result with ok false, or with ok true but an incomplete comparison, becomes the
        /// record, dated by the result file's write time. Results without a boolean ok, and
        /// complete successful ones, are passed over, so an older failure can still be found behind
        /// them.
        /// </summary>
        private JObject FindLegacyComparison() {
            string jobs = Path.Combine(root, "jobs");
            try {
                GuardDirectory(jobs);
                if (!Directory.Exists(jobs)) return null;
                foreach (FileInfo result in new DirectoryInfo(jobs).EnumerateDirectories()
                    .Where(dir => IsJobName(dir.Name)
                        && (dir.Attributes & FileAttributes.ReparsePoint) == 0)
                    .Select(dir => new FileInfo(Path.Combine(dir.FullName, "result.json")))
                    .Where(file => file.Exists
                        && (file.Attributes & FileAttributes.ReparsePoint) == 0)
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .ThenByDescending(file => file.DirectoryName, StringComparer.Ordinal)) {
                    try {
                        string job = result.DirectoryName;
                        JObject request = ParseView(Read(Path.Combine(job, "request.json")));
                        if ((string)request["operation"] != "inspect") continue;
                        string expansion = request.Value<string>("expansion") ?? "vanilla";
                        if (expansion != "vanilla" && expansion != "tbc") continue;
                        JObject value = ParseView(Read(result.FullName));
                        ValidateView(value);
                        if (value["ok"]?.Type != JTokenType.Boolean) continue;
                        string issue = (bool)value["ok"]
                            ? IncompleteComparison(value, request, null)
                            : WorkerComparisonFailure;
                        if (issue != null)
                            return ComparisonRecord(job, expansion, issue,
                                result.LastWriteTimeUtc);
                    } catch (Exception ex) when (
                        ex is IOException || ex is UnauthorizedAccessException
                        || ex is JsonException || ex is ArgumentException
                        || ex is InvalidOperationException
                        || ex is FormatException
                        || ex is InvalidCastException || ex is OverflowException) {
                        // A malformed old result only contributes nothing.
                    }
                }
            } catch (Exception ex) when (ex is IOException
                || ex is UnauthorizedAccessException) {
                // Preserve the ordinary saved Publisher if the jobs directory
                // is removed or otherwise unreadable.
            }
            return null;
        }

        /// <summary>
        /// Expansion whose client, online and components sections are live in View. The constructor
        /// replaces the default with the saved record's expansion.
        /// </summary>
        public string Expansion { get; private set; } = "vanilla";

        /// <summary>
        /// The name first passes GameExpansion.Require, and an unchanged expansion returns before
        /// the Active check. A real switch is refused while a job runs, because jobs read and write
        /// the live sections.
        /// </summary>
        public void SetExpansion(string expansion) {
            expansion = GameExpansion.Require(expansion);
            if (Expansion == expansion) return;
            if (Active) throw new InvalidOperationException("Wait for publishing to finish before switching expansion.");
            SwitchExpansion(expansion);
        }

        /// <summary>
        /// Stashes the live client, online and components sections under keys prefixed with the old
        /// expansion, then loads the new expansion's stashes into the live keys. Example: vanilla
        /// to tbc copies client to vanillaClient, then copies tbcClient into client, leaving client
        /// empty when tbc was never compared. Deep clones keep the stash and the live key from
        /// sharing tokens. Nothing is saved here.
        /// </summary>
        private void SwitchExpansion(string expansion) {
            if (Expansion == expansion) return;
            View[Expansion + "Client"] = View["client"]?.DeepClone();
            View[Expansion + "Online"] = View["online"]?.DeepClone();
            View[Expansion + "Components"] = View["components"]?.DeepClone();
            Expansion = expansion;
            View["expansion"] = expansion;
            View["client"] = View[expansion + "Client"]?.DeepClone();
            View["online"] = View[expansion + "Online"]?.DeepClone();
            View["components"] = View[expansion + "Components"]?.DeepClone();
        }

        /// <summary>
        /// Unreadable records are caught rather than failing construction. Bad settings set
        /// settingsUnreadable and keep defaults. A bad view becomes an error-only view while the
        /// file stays on disk. When both fail, the settings message wins because it is written
        /// last.
        /// </summary>
        public HubPublisher(string settingsDirectory)
        {
            root = ResolveWorkingDirectory(Path.Combine(settingsDirectory, "publisher"));
            settingsPath = Path.Combine(root, "workstation.json");
            Settings = new HubPublisherSettings();
            View = new JObject();
            try {
                // A file containing JSON null deserializes to null and keeps the default settings
                // without setting the unreadable flag.
                if (File.Exists(settingsPath)) Settings = JsonConvert.DeserializeObject<HubPublisherSettings>(Read(settingsPath)) ?? Settings;
            } catch {
                settingsUnreadable = true;
            }
            try {
                string viewPath = Path.Combine(root, "view.json");
                if (File.Exists(viewPath)) View = ReadSavedView(viewPath);
            } catch {
                View = new JObject { ["error"] = "The saved publishing comparison could not be read. Select Publish to prepare it again. The original record is preserved." };
            }
            if (settingsUnreadable) View["error"] = "Saved publishing folders could not be read. The original file was preserved. Choose its folders again.";
            Expansion = GameExpansion.Require((string)View["expansion"]);
        }

        /// <summary>
        /// Fills empty folder settings from candidates found under searchRoots or
        /// HubPublisherFolders.DefaultRoots. It returns true only when a changed settings file was
        /// saved. Nothing runs while a job is active or the settings file is unreadable, and an
        /// unchanged result returns before any file is locked.
        /// </summary>
        internal bool DetectFolders(IEnumerable<string> searchRoots = null) {
            if (Active || settingsUnreadable) return false;
            string[] roots = searchRoots == null
                ? HubPublisherFolders.DefaultRoots().ToArray()
                : searchRoots.ToArray();
            HubPublisherSettings detected = HubPublisherFolders.FillEmpty(Settings, roots);
            if (HubPublisherFolders.Same(Settings, detected)) return false;
            // Under the exclusive lock, the stored file is read again, since another instance may
            // have saved folders after this one loaded. Detection is then redone from that stored
            // copy before anything is written.
            try {
                EnsureRoot();
                using (FileStream locked = File.Open(Path.Combine(root, "publisher.lock"),
                                                     FileMode.OpenOrCreate,
                                                     FileAccess.ReadWrite,
                                                     FileShare.None)) {
                    // A file that deserializes to null counts as unreadable here and lands in the
                    // catch, leaving the file unchanged. A missing file falls back to the
                    // in-memory settings.
                    HubPublisherSettings stored = File.Exists(settingsPath)
                        ? JsonConvert.DeserializeObject<HubPublisherSettings>(Read(settingsPath))
                            ?? throw new IOException("Invalid saved publishing folders.")
                        : Settings;
                    // A default Norrimex folder is never authoritative when a
                    // pending review already names another publishing workspace.
                    // Leave its old folders in the text boxes for review without
                    // recording them.
                    string viewPath = Path.Combine(root, "view.json");
                    if (File.Exists(viewPath)) {
                        JObject saved = ParseView(Read(viewPath));
                        ValidateView(saved);
                        // Example: a saved client review with a string built value is pending. If
                        // detection proposes a workspace different from the stored one, the method
                        // returns false and saves nothing.
                        if (ReviewKeys.Any(part => Pending(saved[part])) &&
                            detected.Workspace != stored.Workspace) {
                            return false;
                        }
                    }
                    // Settings is refreshed to the stored copy even when nothing new is saved, so
                    // the instance reflects the file it just read.
                    detected = HubPublisherFolders.FillEmpty(stored, roots);
                    Settings = stored;
                    if (HubPublisherFolders.Same(stored, detected)) return false;
                    Save(settingsPath, JObject.FromObject(detected));
                    Settings = detected;
                    return true;
                }
            } catch (Exception ex) when (
                ex is IOException || ex is UnauthorizedAccessException || ex is JsonException) {
                // Startup detection must not be the failed operation that
                // replaces an unreadable settings file with defaults.
                View["error"] = "Publishing folders could not be saved automatically. Existing records were preserved; use Browse to choose them.";
                return false;
            }
        }

        /// <summary>
        /// True from just before the lock file is opened until the finally block of ExecuteAsync or
        /// PublishAsync. SetExpansion, Configure and DetectFolders refuse or skip while it is set.
        /// </summary>
        public bool Active { get; private set; }
        /// <summary>
        /// Set to the job's operation.log before the worker starts, so the log of a failed or
        /// still-running job can be opened. It keeps pointing at the last job afterwards.
        /// </summary>
        public string LastLog { get; private set; }
        /// <summary>
        /// Builds an anonymous snapshot for the UI under progressSync. SourceClient is always
        /// empty, the graphics bundle is hidden for tbc, and the three source folders are chosen
        /// per expansion by Settings.Folder. Elapsed and quiet times are whole seconds clamped at
        /// zero, and both are 0 when idle. hasLog and hasFailedComparisonLog query the file system
        /// while the lock is held.
        /// </summary>
        public object State {
            get {
                // Returned JSON is a consistent snapshot, never a live tree.
                lock (progressSync) return new {
                    settings = new { Settings.Workspace, SourceClient = "",
                                     GraphicsBundle = Expansion == "tbc" ? "" : Settings.GraphicsBundle,
                                     Settings.LauncherFolder,
                                     ExecutableFolder = Settings.Folder("exe", Expansion),
                                     PatchFolder = Settings.Folder("patch", Expansion),
                                     AddonsFolder = Settings.Folder("addons", Expansion) },
                    expansion = Expansion,
                    configured = IsConfigured(Settings), view = View.DeepClone(),
                    active = Active, activeSection,
                    hasLog = LastLog != null && File.Exists(LastLog),
                    hasFailedComparisonLog = FailedComparisonLog != null,
                    progress = measuredProgress?.Snapshot(DateTime.UtcNow)
                        ?? operationProgress.DeepClone(),
                    elapsedSeconds = Active ? Math.Max(0L, (long)(
                        DateTime.UtcNow - operationStarted).TotalSeconds) : 0L,
                    quietSeconds = Active ? Math.Max(0L, (long)(
                        DateTime.UtcNow - lastProgress).TotalSeconds) : 0L
                };
            }
        }
        /// <summary>
        /// Switching happens first, so asking for another expansion while a job runs throws instead
        /// of returning state.
        /// </summary>
        public object StateForExpansion(string expansion) { SetExpansion(expansion); return State; }

        /// <summary>
        /// Example: client busy with checkingOnly true and not publishing gives true; client busy
        /// with checkingOnly false gives false; publishing true gives false in every case.
        /// </summary>
        public static bool CanOperate(bool clientBusy, bool checkingOnly, bool publishing)
        {
            return !publishing && (!clientBusy || checkingOnly);
        }

        /// <summary>
        /// True only when no publish is under way and no publisher job is active.
        /// </summary>
        public static bool CanOperatePublisher(bool publishing, bool active)
        {
            return !publishing && !active;
        }

        /// <summary>
        /// True when folder lies strictly inside &lt;Workspace&gt;\release after full-path
        /// normalization, compared without case. Example with workspace C:\w: C:\w\release\exe
        /// passes, while C:\w\release itself and C:\w\release2\exe fail because the prefix carries
        /// a trailing separator. A relative, UNC or linked folder throws from GuardDirectory rather
        /// than returning false.
        /// </summary>
        internal static bool IsStagingFolder(HubPublisherSettings settings, string folder)
        {
            if (settings == null || String.IsNullOrWhiteSpace(settings.Workspace)
                || String.IsNullOrWhiteSpace(folder)) return false;
            GuardDirectory(folder);
            string releaseFolder = Path.GetFullPath(Path.Combine(
                settings.Workspace, "release")).TrimEnd(Path.DirectorySeparatorChar);
            string candidate = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            return candidate.StartsWith(releaseFolder + Path.DirectorySeparatorChar,
                                        StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A workspace counts as configured only when it contains tools/publisher-console.ps1, the
        /// worker script that ExecuteOperationAsync starts.
        /// </summary>
        public static bool IsConfigured(HubPublisherSettings settings) { return settings != null && !String.IsNullOrEmpty(settings.Workspace) && File.Exists(Path.Combine(settings.Workspace, "tools", "publisher-console.ps1")); }
        /// <summary>
        /// The eight sections that status checks and PublishAsync accept; ValidateView uses the
        /// same list for a review's section field.
        /// </summary>
        public static bool IsSection(string part) { return new[] { "client", "exe", "patch", "controlpanel", "graphics", "launcher", "addons", "renderer" }.Contains(part); }
        /// <summary>
        /// Maps a section to the View key holding its review. Launcher, addons and renderer keep
        /// their own keys, while exe, patch, controlpanel, graphics and client all share the client
        /// review, so only one of them can hold a review at a time.
        /// </summary>
        internal static string ReviewPart(string section) {
            return section == "launcher" || section == "addons"
                || section == "renderer" ? section : "client";
        }
        /// <summary>
        /// Maps a section to the worker operation family: launcher, addons and renderer run
        /// review-launcher and publish-launcher, and every other section runs the client pair.
        /// </summary>
        private static string OperationPart(string section) {
            return section == "launcher" || section == "addons"
                || section == "renderer" ? "launcher" : "client";
        }

        /// <summary>
        /// Replaces the folder settings after checking every path, then discards comparisons made
        /// with the old folders.
        /// </summary>
        public void Configure(HubPublisherSettings settings)
        {
            if (Active) throw new InvalidOperationException("Wait for publishing to finish.");
            if (settings == null) throw new ArgumentNullException("settings");
            // Working on a copy keeps later changes to the caller's object out of Settings.
            settings = settings.Copy();
            GuardDirectory(settings.Workspace);
            // Every non-empty source folder, for both expansions, must sit inside the workspace
            // release folder. The workspace itself need only pass GuardDirectory and IsConfigured.
            foreach (string path in new[] { settings.GraphicsBundle, settings.LauncherFolder,
                settings.ExecutableFolder, settings.PatchFolder, settings.AddonsFolder,
                settings.TbcExecutableFolder, settings.TbcPatchFolder,
                settings.TbcAddonsFolder }.Where(p => !String.IsNullOrEmpty(p)))
            {
                if (!IsStagingFolder(settings, path))
                    throw new InvalidOperationException("Publishing files must stay in the launcher source folder's release folders, outside installed clients.");
            }
            if (!IsConfigured(settings)) throw new InvalidOperationException("Choose the launcher source folder containing tools/publisher-console.ps1.");
            EnsureRoot();
            // Same gate as PublishAsync: never change settings or save
            // sanitized review pointers while another work item is active.
            using (FileStream singleFlight = File.Open(Path.Combine(root, "publisher.lock"),
                                                       FileMode.OpenOrCreate,
                                                       FileAccess.ReadWrite,
                                                       FileShare.None)) {
                // Reloads under the lock with forConfiguration set. A corrupt settings file is
                // then tolerated when already flagged, and the pending check below sees a view
                // other instances may have saved.
                ReloadRecords(true);
                // The workspace is compared case-insensitively, so changing only its case is
                // allowed while a signed update is pending. Any other workspace change is refused
                // while a review stays pending.
                if (HasPendingPublication()
                    && !String.Equals(settings.Workspace, Settings.Workspace,
                                      StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException(
                        "Keep this publishing workspace while a saved signed update is pending.");
                }
                // Identical settings save nothing but still clear settingsUnreadable.
                if (HubPublisherFolders.Same(settings, Settings)) {
                    settingsUnreadable = false;
                    return;
                }
                Save(settingsPath, JObject.FromObject(settings));
                Settings = settings;
                settingsUnreadable = false;
                // Pending reviews survive so a signed update can still be retried. Other reviews
                // and every component comparison described the previous folders and are removed
                // before the view is saved.
                foreach (string part in ReviewKeys.Where(key => !Pending(View[key])).ToArray())
                    View.Remove(part);
                foreach (string part in new[] { "components", "vanillaComponents", "tbcComponents" })
                    View.Remove(part);
                View["expansion"] = Expansion;
                Save(Path.Combine(root, "view.json"), View);
            }
        }

        /// <summary>
        /// Runs inspect, status, review-client, review-launcher, publish-client or publish-launcher
        /// directly, without PublishAsync's confirmation and authorization steps. Validation
        /// happens before the gate is taken, and a held gate fails at once instead of waiting.
        /// </summary>
        public async Task ExecuteAsync(
            string operation, string note, Action<string> progress, CancellationToken cancel,
            string section = null)
        {
            if (!new[] { "inspect", "status", "review-client", "review-launcher",
                         "publish-client", "publish-launcher" }.Contains(operation))
                throw new ArgumentException("Unknown publisher operation.");
            if (operation == "status" && !IsSection(section))
                throw new ArgumentException("Choose a saved publishing section.");
            // note must be non-null even for operations that ignore it. The 1,000-character cap
            // and the NUL ban apply before it is written into request.json.
            if (note == null || note.Length > 1000 || note.IndexOf('\0') >= 0)
                throw new ArgumentException("Use release notes of at most 1,000 characters.");
            if (!IsConfigured(Settings)) throw new InvalidOperationException("Choose the publishing workspace first.");
            if (!await gate.WaitAsync(0, cancel).ConfigureAwait(false)) throw new InvalidOperationException("Another publishing operation is active.");
            try {
                // Active is set before the lock file is opened. The finally block clears it, the
                // active section and the gate even when another process holds the lock and
                // File.Open throws.
                EnsureRoot(); Active = true;
                using (FileStream singleFlight = File.Open(Path.Combine(root, "publisher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    ReloadRecords();
                    // A status check needs a pending review for the section in the same channel.
                    // Example: status for patch under tbc needs View.client pending with a tbc or
                    // absent expansion, as SameDomain decides.
                    if (operation == "status") {
                        string statusPart = ReviewPart(section);
                        if (!Pending(View[statusPart])
                            || !SameDomain(View[statusPart], statusPart,
                                section, Expansion))
                            throw new InvalidOperationException(
                                "This section has no saved publication to check.");
                    }
                    await ExecuteOperationAsync(operation, note, progress, cancel,
                        section).ConfigureAwait(false);
                }
            } finally { Active = false; activeSection = null; gate.Release(); }
        }

        /// <summary>
        /// Picks the hash a user confirms: confirmationHash when present, otherwise candidateHash,
        /// otherwise packageHash. It gives null when the review is null or has none of them.
        /// </summary>
        internal static string ConfirmationIdentity(JToken review) {
            return (string)review?["confirmationHash"]
                ?? (string)review?["candidateHash"]
                ?? (string)review?["packageHash"];
        }

        /// <summary>
        /// Public entry for ordinary publishing, without the visual option retire or re-list
        /// arguments.
        /// </summary>
        public Task<HubPublishOutcome> PublishAsync(
            string part, string confirm, Func<string, Task> authorize,
            Action<string> progress, CancellationToken cancel)
        { return PublishAsync(part, confirm, authorize, progress, cancel, null, null, null); }

        /// <summary>
        /// Handles two-step publishing plus retry. A first call with confirm null runs a review job
        /// and returns AwaitingConfirmation. A second call, passing that prepared identity as
        /// confirm, publishes the saved review. A call while this section has a pending review
        /// retries it. authorize is awaited with the operation name before any worker runs.
        /// </summary>
        internal async Task<HubPublishOutcome> PublishAsync(
            string part, string confirm, Func<string, Task> authorize,
            Action<string> progress, CancellationToken cancel, string retireOption,
            string retireFrom, string relistOption = null)
        {
            // Retire and re-list apply only to Vanilla graphics, one at a time, with a valid
            // option id and a well-formed SHA-256 of the online state in retireFrom. confirm must
            // be null because the review job produces the identity to confirm.
            if ((retireOption != null || relistOption != null)
                && (part != "graphics" || Expansion != "vanilla"
                    || (retireOption != null && relistOption != null)
                    || !GraphicsRelease.IsId(retireOption ?? relistOption)
                    || !Hashing.IsWellFormedSha256(retireFrom)
                    || confirm != null))
                throw new InvalidOperationException(
                    "Choose one visual option from the current Vanilla comparison.");
            if (!IsSection(part)) throw new ArgumentException("Unknown publishing section.");
            // Graphics, addons, and DXVK are Vanilla-only.
            // TBC has no visual collection or add-on catalogue.
            if (Expansion == "tbc"
                && (part == "graphics" || part == "addons" || part == "renderer")) {
                throw new InvalidOperationException(
                    "This section is available for Vanilla only.");
            }
            if (authorize == null) throw new ArgumentNullException("authorize");
            if (!IsConfigured(Settings)) throw new InvalidOperationException("Choose the publishing workspace first.");
            if (!await gate.WaitAsync(0, cancel)) throw new InvalidOperationException("Another publishing operation is active.");
            try {
                EnsureRoot(); Active = true;
                using (FileStream singleFlight = File.Open(Path.Combine(root, "publisher.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
                    ReloadRecords();
                    cancel.ThrowIfCancellationRequested();
                    // Example: part patch gives review key client and operation client; part
                    // renderer gives key renderer and operation launcher.
                    string key = ReviewPart(part), operation = OperationPart(part);
                    // A pending review already stored for this key is retried as it is instead of
                    // being reviewed again.
                    JToken own = Pending(View[key]) ? View[key] : null;
                    // Refuses when a different pending review exists in the same channel. A
                    // pending stash equal to own, such as vanillaClient mirroring client, does not
                    // block.
                    if (ReviewKeys.Any(other => Pending(View[other])
                        && SameDomain(View[other], other, part, Expansion)
                        && !JToken.DeepEquals(View[other], own)))
                        throw new InvalidOperationException(
                            "Retry the pending signed publication in its original section before publishing another section.");
                    // confirm with no pending review marks the second step of a fresh publish.
                    // confirm beside a pending review must instead match that review's identity.
                    bool confirmed = own == null && confirm != null;
                    if (retireOption != null || relistOption != null) {
                        if (own != null)
                            throw new InvalidOperationException(
                                "Finish the saved publication before changing another visual option.");
                    }
                    if (own != null && confirm != null
                        && !string.Equals(ConfirmationIdentity(own), confirm,
                            StringComparison.Ordinal))
                        throw new InvalidOperationException("A different publication of this channel is waiting to be retried. Refresh the Publisher and retry that one first.");
                    // Three paths. A retry only authorizes inspect and reuses the pending review.
                    // A first call authorizes and runs a review job. A confirmed second call runs
                    // nothing here and relies on the review that ReloadRecords just read back from
                    // view.json.
                    if (own != null) {
                        RequireSection(own, part);
                        await authorize("inspect");
                    } else if (!confirmed) {
                        await authorize("review-" + operation);
                        await ExecuteOperationAsync(
                            "review-" + operation, "", progress, cancel, part,
                            retireOption, retireFrom, null, relistOption);
                    }
                    // Whichever path ran, the review to publish is what View now holds for the
                    // key, and its section must still match the requested part.
                    JObject prepared = View[key] as JObject;
                    if (prepared == null) throw new IOException("Publishing did not prepare an update.");
                    RequireSection(prepared, part);
                    // A blocked review is never published.
                    if (!String.IsNullOrEmpty((string)prepared["blocked"]))
                        throw new InvalidOperationException((string)prepared["blocked"]);
                    // The worker must echo the requested option, the same online hash the caller
                    // chose from, and a well-formed confirmation hash. Otherwise the prepared
                    // review is not the retirement that was asked for. The re-list check below
                    // mirrors this.
                    if (retireOption != null &&
                        ((string)prepared["retireGraphicsOption"] != retireOption ||
                        (string)prepared["onlineHash"] != retireFrom ||
                        !Hashing.IsWellFormedSha256(
                            (string)prepared["confirmationHash"])))
                        throw new InvalidOperationException(
                            "The Publisher tools did not prepare the selected retirement. Refresh the workspace tools.");
                    if (relistOption != null &&
                        ((string)prepared["relistGraphicsOption"] != relistOption ||
                        (string)prepared["onlineHash"] != retireFrom ||
                        !Hashing.IsWellFormedSha256(
                            (string)prepared["confirmationHash"])))
                        throw new InvalidOperationException(
                            "The Publisher tools did not prepare the selected re-list. Refresh the workspace tools.");
                    // A review with zero changes ends without publishing; on a first call it also
                    // skips asking for confirmation.
                    if ((long)prepared["changed"] == 0) return HubPublishOutcome.NothingToPublish;
                    // Fresh publish only. The first call returns the identity for the caller to
                    // show. The second succeeds only when confirm equals the identity of the
                    // review now on disk, so a review that changed between the two calls is
                    // refused.
                    if (own == null) {
                        if (!confirmed) {
                            // Return the prepared identity for confirmation
                            // rather than publishing it right away.
                            if (!Hashing.IsWellFormedSha256(ConfirmationIdentity(prepared)))
                                throw new InvalidOperationException("The publishing tools did not prepare a list to confirm. Refresh the workspace tools, then select Publish again.");
                            return HubPublishOutcome.AwaitingConfirmation;
                        }
                        string prepared_confirmation = ConfirmationIdentity(prepared);
                        if (!Hashing.IsWellFormedSha256(prepared_confirmation) ||
                            !String.Equals(prepared_confirmation, confirm, StringComparison.Ordinal))
                            throw new InvalidOperationException("The prepared files changed after you saw them. Select Publish again to review the current list.");
                    }
                    cancel.ThrowIfCancellationRequested();
                    // Publishing is authorized before the worker can stage,
                    // ask for signatures, or upload.
                    await authorize("publish-" + operation);
                    // The publish job's note comes from the prepared review. The confirmed
                    // retirement or re-list identity is passed only when the prepared review
                    // carries that option. It comes from confirm on a fresh publish and from the
                    // pending review on a retry.
                    await ExecuteOperationAsync(
                        "publish-" + operation, (string)prepared["note"] ?? "",
                        progress, cancel, part, null, null,
                        prepared["retireGraphicsOption"] == null ? null
                            : own == null ? confirm : ConfirmationIdentity(own),
                        null,
                        prepared["relistGraphicsOption"] == null ? null
                            : own == null ? confirm : ConfirmationIdentity(own));
                    return HubPublishOutcome.Published;
                }
            } finally { Active = false; activeSection = null; gate.Release(); }
        }

        /// <summary>
        /// A review without a section field is accepted only for client or launcher publishing. Any
        /// other part needs an exact match, so a review prepared for one client-domain section
        /// cannot be published as another.
        /// </summary>
        private static void RequireSection(JToken review, string section) {
            string prepared = (string)review["section"];
            if (prepared == null && (section == "client" || section == "launcher")) return;
            if (prepared != section)
                throw new InvalidOperationException("The prepared publication belongs to a different section, or the publishing tools need updating. Refresh the comparison before publishing.");
        }

        /// <summary>
        /// Brings Settings and View back in line with disk under the lock before each operation.
        /// Ordinary reloads need readable settings naming a configured, link-free workspace. A
        /// missing settings file leaves Settings unchanged, and a missing view file leaves View
        /// unchanged.
        /// </summary>
        private void ReloadRecords(bool forConfiguration = false) {
            string settingsFile = Path.Combine(root, "workstation.json");
            if (File.Exists(settingsFile)) {
                HubPublisherSettings saved;
                try {
                    saved = JsonConvert.DeserializeObject<HubPublisherSettings>(Read(settingsFile));
                } catch (JsonException) when (forConfiguration && settingsUnreadable) {
                    // Replace a corrupt settings file only after the folders
                    // are revalidated and committed.
                    saved = null;
                }
                // A file that deserializes to null is handled like corrupt JSON: it is allowed
                // only while Configure is replacing a file already flagged unreadable.
                if (saved == null) {
                    if (!forConfiguration || !settingsUnreadable)
                        throw new IOException("The saved publishing folders could not be read. Choose its folders again.");
                } else {
                    // Configure validates its own new settings, so the workspace checks apply only
                    // to ordinary reloads.
                    if (!forConfiguration) {
                        if (!IsConfigured(saved))
                            throw new IOException("The saved publishing workspace is unavailable. Choose its folders again.");
                        GuardDirectory(saved.Workspace);
                    }
                    Settings = saved;
                }
            }
            string viewFile = Path.Combine(root, "view.json");
            if (!File.Exists(viewFile)) return;
            // The loaded view first takes the expansion it was saved with, then SwitchExpansion
            // moves back to this instance's expansion, so the in-memory choice wins. Example: a
            // file saved under tbc, reloaded by a vanilla instance, has its live sections stashed
            // as tbc copies and the vanilla stashes loaded.
            JObject loaded = ReadSavedView(viewFile);
            string current = Expansion;
            lock (progressSync) {
                View = loaded; Expansion = GameExpansion.Require((string)View["expansion"]);
                SwitchExpansion(current);
            }
        }

        /// <summary>
        /// Returns the application's base folder, without a trailing separator, only when both
        /// assemblies sit in it; otherwise it returns an empty string. The value becomes
        /// validatorFolder in request.json.
        /// </summary>
        internal static string OwnValidatorFolder() {
            string folder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar);
            return File.Exists(Path.Combine(folder, "Norrimex.Updater.dll"))
                && File.Exists(Path.Combine(folder, "Newtonsoft.Json.dll"))
                    ? folder : "";
        }

        /// <summary>
        /// Runs one worker job end to end. It prepares the job folder and request.json, marks the
        /// last operation unknown, starts the worker, consumes its output, merges result.json into
        /// View and records the final status. Failures from the log file onward save an unknown
        /// status and, for inspect, a failedComparison before rethrowing.
        /// </summary>
        private async Task ExecuteOperationAsync(
            string operation, string note, Action<string> progress, CancellationToken cancel,
            string section = null, string retireOption = null, string retireFrom = null,
            string confirmedRetirement = null, string relistOption = null,
            string confirmedRelist = null)
        {
            // Without a section, operation names ending in client use client, and everything else,
            // such as inspect, uses launcher. The review key then follows from ReviewPart.
            section = section ?? (operation.EndsWith("client", StringComparison.Ordinal)
                ? "client" : "launcher");
            string part = ReviewPart(section);
            activeSection = operation == "inspect" ? null : section;
            // A new comparison supersedes a same-channel publication error, even
            // when selecting Publish instead of the separate Compare control.
            if (operation.StartsWith("review-", StringComparison.Ordinal)) {
                // A second update beside a pending signed envelope in the same
                // channel is never acceptable.
                if (ReviewKeys.Any(candidate => Pending(View[candidate])
                    && SameDomain(View[candidate], candidate, section, Expansion)))
                    throw new InvalidOperationException("Retry the saved signed update in this publishing section before preparing another update in the same channel.");
                // The old review for this key is removed and saved before the worker runs, so a
                // failed review leaves no stale review behind that could be published.
                View.Remove(part);
                Save(Path.Combine(root, "view.json"), View);
            }
            // Job folder name: UTC time as yyyyMMdd-HHmmss, a hyphen and a 32-digit lowercase
            // GUID, the shape IsJobName accepts.
            string job = Path.Combine(root, "jobs", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                + "-" + Guid.NewGuid().ToString("N"));
            GuardDirectory(job); Directory.CreateDirectory(job);
            string requestPath = Path.Combine(job, "request.json"), resultPath = Path.Combine(job, "result.json");
            // The worker's complete input. Graphics and add-on folders are blank for tbc, and the
            // exe, patch and addons sources follow the current expansion. review carries a copy of
            // the current saved review so publish and status jobs act on that exact record.
            JObject request = new JObject {
                ["schema"] = 1, ["operation"] = operation, ["workspace"] = Settings.Workspace,
                ["sourceClient"] = "",
                ["graphicsBundle"] = Expansion == "tbc" ? "" : Settings.GraphicsBundle,
                ["note"] = note, ["launcherFolder"] = Settings.LauncherFolder,
                ["validatorFolder"] = OwnValidatorFolder(),
                ["addonsFolder"] = Expansion == "tbc" ? "" : Settings.AddonsFolder,
                ["sourceFolders"] = new JObject {
                    ["exe"] = Settings.Folder("exe", Expansion),
                    ["patch"] = Settings.Folder("patch", Expansion),
                    ["addons"] = Settings.Folder("addons", Expansion)
                },
                ["expansion"] = Expansion,
                ["section"] = section,
                ["publicKey"] = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
                ["root"] = root, ["review"] = View[part]?.DeepClone()
            };
            if (retireOption != null) {
                request["retireGraphicsOption"] = retireOption;
                request["retireFrom"] = retireFrom;
            }
            if (confirmedRetirement != null)
                request["confirmedRetirement"] = confirmedRetirement;
            // A re-list reuses retireFrom as its online hash, since PublishAsync passes both
            // options' source hash through the same parameter.
            if (relistOption != null) {
                request["relistGraphicsOption"] = relistOption;
                request["relistFrom"] = retireFrom;
            }
            if (confirmedRelist != null)
                request["confirmedRelist"] = confirmedRelist;
            Save(requestPath, request);
            LastLog = Path.Combine(job, "operation.log");
            // A second GUID, distinct from the folder's, identifies this run. It reaches the
            // worker through an environment variable and the progress tracker, whose Accept judges
            // each observation.
            string jobId = Guid.NewGuid().ToString("N");
            lock (progressSync) {
                // Both timestamps start equal, so quietSeconds counts from job start until the
                // first accepted progress.
                lastProgress = operationStarted = DateTime.UtcNow;
                operationProgress = new JObject();
                measuredProgress = new HubPublisherProgress(jobId);
            }
            progress?.Invoke(operation == "status"
                ? "Checking the saved server operation…"
                : operation.StartsWith("publish-", StringComparison.Ordinal)
                    ? "Publishing the update…"
                    : "Preparing and checking the update…");
            // PowerShell is started from its absolute Windows path rather than through a PATH
            // lookup. Off Windows there is none: the workspace's tool is started itself, with the
            // same arguments, and its own first line names what runs it.
            string powershell = Environment.OSVersion.Platform == PlatformID.Win32NT ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "WindowsPowerShell", "v1.0", "powershell.exe") : Path.Combine(Settings.Workspace, "tools", "publisher-console.ps1");
            string script = Path.Combine(Settings.Workspace, "tools", "publisher-console.ps1");
            // Tracks which failedComparison message an inspect failure records. It holds the start
            // failure until the process starts, then the missing or unreadable receipt message,
            // then the comparison failure once the worker reports ok false or exits nonzero.
            string comparisonFailure = WorkerStartFailure;
            try {
                // UTF-8 without a byte order mark, flushed on each write so the log can be read
                // while the worker runs. Both output readers share this writer.
                using (var log = new StreamWriter(LastLog, false, new UTF8Encoding(false)) { AutoFlush = true })
                using (var process = new Process {
                    StartInfo = new ProcessStartInfo(powershell,
                        "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -File " + HubRuntime.Quote(script) + " -RequestPath " + HubRuntime.Quote(requestPath) + " -ResultPath " + HubRuntime.Quote(resultPath)) {
                        UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                        RedirectStandardOutput = true, RedirectStandardError = true,
                        WorkingDirectory = Settings.Workspace,
                        StandardOutputEncoding = Encoding.UTF8,
                        StandardErrorEncoding = Encoding.UTF8
                    }
                }) {
                    process.StartInfo.EnvironmentVariables["NORRIMEX_PUBLISHER_JOB"] = jobId;
                    cancel.ThrowIfCancellationRequested();
                    // Never classify the previous operation's log while a new,
                    // possibly server-mutating worker is still running. Keep a
                    // startup failure or user cancellation as an unknown state.
                    SaveOperationResult("unknown",
                        "The last operation has no verified completion yet. Check its status before retrying.");
                    // Once the process has started, a missing or unreadable result is reported as
                    // a receipt failure rather than a start failure.
                    if (!process.Start()) throw new IOException("Publishing tools could not start.");
                    comparisonFailure = WorkerReceiptFailure;
                    // Standard output drives the UI through three line prefixes; all other lines
                    // only go to the log.
                    Task output = Drain(process.StandardOutput, log, line => {
                        // Partial comparison: only the marker naming this job's view key counts,
                        // so a patch job waits for PUBLISHER_COMPARISON:client. The current
                        // result.json is read and validated, and its online, review and components
                        // sections replace the live ones in memory; nothing is saved at this
                        // point.
                        if (line == "PUBLISHER_COMPARISON:" + part && File.Exists(resultPath)) {
                            JObject fragment;
                            try {
                                fragment = ParseView(Read(resultPath));
                                ValidateView(fragment);
                            } catch (Exception ex) when (
                                ex is IOException || ex is UnauthorizedAccessException
                                || ex is JsonException || ex is ArgumentException
                                || ex is InvalidOperationException
                                || ex is FormatException
                                || ex is InvalidCastException || ex is OverflowException) {
                                // An unreadable partial result is not shown; reading continues
                                // and the final result is checked after the worker exits.
                                return;
                            }
                            lock (progressSync) {
                                if (fragment["online"] is JObject) View["online"] = fragment["online"].DeepClone();
                                if (fragment[part] is JObject) View[part] = fragment[part].DeepClone();
                                if (fragment["components"] is JObject) View["components"] = fragment["components"].DeepClone();
                            }
                            progress?.Invoke("File comparison ready. Preparing only the changed content…");
                        } else if (line.StartsWith("PUBLISHER_PROGRESS:", StringComparison.Ordinal)) {
                            // 19 is the length of the PUBLISHER_PROGRESS: prefix. A line that
                            // fails ParseProgress is dropped, and one the tracker rejects changes
                            // neither the shown progress nor the quiet timer.
                            JObject measured = ParseProgress(line.Substring(19));
                            if (measured == null) return;
                            lock (progressSync) {
                                // Accept only a complete receipt embedded in one
                                // observation.
                                if (!measuredProgress.Accept(measured, DateTime.UtcNow))
                                    return;
                                operationProgress = measured;
                                lastProgress = DateTime.UtcNow;
                            }
                            progress?.Invoke((string)measured["message"]);
                        } else if (line.StartsWith("PUBLISHER_STAGE:", StringComparison.Ordinal)) {
                            // 16 is the length of PUBLISHER_STAGE:. The free text, at most 600
                            // characters with no control characters, is wrapped in a schema 1
                            // prepare object with zero counts so it passes the same ParseProgress
                            // checks. Unlike progress lines, it is shown even when the tracker's
                            // Accept returns false.
                            string staged = line.Substring(16);
                            if (staged.Length > 600
                                || staged.Any(char.IsControl)) return;
                            JObject stage = ParseProgress(new JObject {
                                ["schema"] = 1, ["phase"] = "prepare",
                                ["message"] = staged, ["file"] = "",
                                ["unit"] = "files", ["completed"] = 0,
                                ["total"] = 0, ["uploadBytes"] = 0,
                                ["reusedBytes"] = 0
                            }.ToString());
                            lock (progressSync) {
                                measuredProgress.Accept(stage, DateTime.UtcNow);
                                lastProgress = DateTime.UtcNow;
                                operationProgress = stage;
                            }
                            progress?.Invoke(staged);
                        }
                    });
                    // Standard error is only logged, sharing the writer and the per-line and
                    // length limits of Drain.
                    Task errors = Drain(process.StandardError, log, null);
                    using (var stop = new CancellationTokenSource()) {
                        // While the job waits, the heartbeat repeats the latest progress message
                        // every second.
                        Task heartbeat = Heartbeat(progress, stop.Token);
                        object failure = null;
                        try {
                            // WaitForExit blocks a thread-pool thread. The drain tasks are awaited
                            // afterwards, so every output line has been logged and handled before
                            // result.json is read.
                            await Task.Run(() => process.WaitForExit()).ConfigureAwait(false);
                            await Task.WhenAll(output, errors).ConfigureAwait(false);
                        } catch (Exception ex) {
                            failure = ex;
                        }
                        // Always stop the heartbeat before a failure propagates.
                        stop.Cancel();
                        await heartbeat.ConfigureAwait(false);
                        // ExceptionDispatchInfo rethrows the captured exception with its original
                        // stack trace once the heartbeat has ended.
                        if (failure is Exception propagated) {
                            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(
                                propagated).Throw();
                        }
                    }
                    // The final result goes through the same size, link and shape checks as saved
                    // views, even when the worker exited with an error, so its reviews and message
                    // are kept.
                    if (File.Exists(resultPath)) {
                        JObject result = ParseView(Read(resultPath));
                        ValidateView(result);
                        // Only inspect checks for uncompared sections; its reasons are written
                        // into the job log.
                        string comparisonIssue = operation == "inspect"
                            ? IncompleteComparison(result, request, log) : null;
                        lock (progressSync) {
                            if (comparisonIssue != null)
                                View["failedComparison"] = ComparisonRecord(
                                    job, Expansion, comparisonIssue, DateTime.UtcNow);
                            // Overlay only the reviews that were actually compared
                            // now; an inspect keeps any pending review.
                            if (result["online"] is JObject) View["online"] = result["online"].DeepClone();
                            // Review overlay: a review or publish job replaces only its own key.
                            // An inspect replaces each of client, launcher, addons and renderer
                            // that the result includes, except keys holding a pending review.
                            // Example: an inspect with a pending launcher review updates client,
                            // addons and renderer but keeps launcher.
                            foreach (string saved in new[] { "client", "launcher", "addons", "renderer" })
                                if (saved == part || operation == "inspect")
                                    if (result[saved] is JObject
                                        && (operation != "inspect" || !Pending(View[saved])))
                                        View[saved] = result[saved].DeepClone();
                            if (result["components"] is JObject) View["components"] = result["components"].DeepClone();
                            if (result["publication"] is JObject) View["publication"] = result["publication"].DeepClone();
                            View["expansion"] = Expansion;
                            // The current expansion's stashes are refreshed too, so a later
                            // SwitchExpansion keeps this result.
                            View[Expansion + "Client"] = View["client"]?.DeepClone();
                            View[Expansion + "Online"] = View["online"]?.DeepClone();
                            View[Expansion + "Components"] = View["components"]?.DeepClone();
                            Save(Path.Combine(root, "view.json"), View);
                        }
                        // A nonzero exit, or a result whose ok is not true, marks the last
                        // operation unknown and fails with the worker's message or a generic one.
                        if (process.ExitCode != 0 || result["ok"]?.Type != JTokenType.Boolean || !(bool)result["ok"]) {
                            comparisonFailure = WorkerComparisonFailure;
                            SaveOperationResult("unknown",
                                "Publishing did not finish. Check the saved operation before retrying.");
                            throw new InvalidOperationException((string)result["message"] ?? "Publishing could not finish. Open the publishing log for details.");
                        }
                        // A status result must carry a serverStatus with a known state and a
                        // one-line message of at most 600 characters. running and complete record
                        // checked; failed and unknown record unknown.
                        if (operation == "status") {
                            JObject serverStatus = result["serverStatus"] as JObject;
                            string message = serverStatus?["message"]?.Type == JTokenType.String
                                ? (string)serverStatus["message"] : null;
                            if (serverStatus == null
                                || serverStatus["state"]?.Type != JTokenType.String
                                || !new[] { "running", "complete", "failed", "unknown" }.Contains(
                                    (string)serverStatus["state"])
                                || String.IsNullOrEmpty(message)
                                || message.Length > 600
                                || message.Any(char.IsControl))
                                throw new IOException("Invalid server job status.");
                            SaveOperationResult((string)serverStatus["state"] == "unknown"
                                    || (string)serverStatus["state"] == "failed"
                                ? "unknown" : "checked", message);
                        }
                        else if (comparisonIssue != null)
                            // Never overwrite the real failure with "complete".
                            // Comparator output is retained in the worker log.
                            SaveOperationResult("checked", comparisonIssue);
                        else
                            SaveOperationResult(operation.StartsWith("publish-", StringComparison.Ordinal) ? "published" : "checked",
                                operation.StartsWith("publish-", StringComparison.Ordinal) ? "Published and verified online." : "Preparation and checks finished.");
                    } else {
                        // A missing result file is always recorded as unknown and raised as an
                        // error, whatever the exit code.
                        SaveOperationResult("unknown",
                            "No completion receipt. Check the saved operation before retrying.");
                        throw new IOException("Publishing did not return a completion receipt. Open the log before retrying.");
                    }
                }
            } catch (Exception failure) {
                try {
                    lock (progressSync) {
                        if (operation == "inspect"
                            && !(failure is OperationCanceledException))
                            View["failedComparison"] = ComparisonRecord(
                                job, Expansion, comparisonFailure,
                                DateTime.UtcNow);
                        SaveOperationResult("unknown",
                            "No verified completion. Check the saved operation before retrying.");
                    }
                } catch (IOException) {
                    // The original failure is more actionable than derived
                    // status-recording I/O.
                }
                throw;
            }
        }

        /// <summary>
        /// Stamps the history version, so this view is never treated as a legacy record, and writes
        /// lastOperation with the active section and the current UTC time, saving the whole view at
        /// once. ValidateView later requires the message to be one line of at most 600 characters.
        /// </summary>
        private void SaveOperationResult(string status, string message) {
            lock (progressSync) {
                View["comparisonHistoryVersion"] = 1;
                View["lastOperation"] = new JObject {
                    ["status"] = status, ["message"] = message,
                    ["section"] = activeSection,
                    ["utc"] = DateTime.UtcNow.ToString("o")
                };
                Save(Path.Combine(root, "view.json"), View);
            }
        }

        /// <summary>
        /// Validates one worker progress observation and returns a trimmed copy, or null for
        /// anything malformed.
        /// </summary>
        internal static JObject ParseProgress(string text) {
            // Oversized text is refused before parsing. DateParseHandling.None keeps ISO time text
            // as strings, so the schema 2 utc check sees a String token.
            if (text == null || text.Length > 8192) return null;
            try {
                JObject value;
                using (var reader = new JsonTextReader(new StringReader(text))) {
                    reader.DateParseHandling = DateParseHandling.None;
                    value = JObject.Load(reader);
                }
                // Schema 1 carries the common fields; schema 2 adds job and sequence identity.
                if (value["schema"]?.Type != JTokenType.Integer
                    || ((long)value["schema"] != 1 && (long)value["schema"] != 2))
                    return null;
                foreach (string string_property in new[] {
                    "phase", "message", "file", "unit"
                })
                    if (value[string_property]?.Type != JTokenType.String
                        || ((string)value[string_property]).Length > 600
                        || ((string)value[string_property]).Any(char.IsControl))
                        return null;
                // Counts must be integers from 0 to 17179869184 (16 GiB); a decimal or a larger
                // number gives null.
                foreach (string number in new[] {
                    "completed", "total", "uploadBytes", "reusedBytes"
                })
                    if (value[number]?.Type != JTokenType.Integer
                        || (long)value[number] < 0
                        || (long)value[number] > 17179869184L) return null;
                // completed may exceed total only when total is 0, an unknown total. Example: 5 of
                // 3 is refused, while 5 of 0 is accepted.
                if ((long)value["completed"] > (long)value["total"]
                    && (long)value["total"] > 0) return null;
                // Schema 2 requires a 32-hex jobId and source, short step and utc texts, a
                // sequence from 1 to 10000000, and known stage and origin names.
                if ((long)value["schema"] == 2) {
                    foreach (string id in new[] { "jobId", "source" })
                        if (value[id]?.Type != JTokenType.String
                            || !Regex.IsMatch((string)value[id], "^[a-f0-9]{32}$"))
                            return null;
                    foreach (string text_property in new[] { "step", "utc" })
                        if (value[text_property]?.Type != JTokenType.String
                            || ((string)value[text_property]).Length > 100
                            || ((string)value[text_property]).Any(char.IsControl))
                            return null;
                    if (value["sequence"]?.Type != JTokenType.Integer
                        || (long)value["sequence"] < 1
                        || (long)value["sequence"] > 10000000
                        || value["stage"]?.Type != JTokenType.String
                        || !new[] { "prepare", "upload", "verify", "downloads",
                                    "publish" }.Contains((string)value["stage"])
                        || value["origin"]?.Type != JTokenType.String
                        || !new[] { "local", "server", "sent" }.Contains(
                            (string)value["origin"]))
                        return null;
                }
                // Drop any field outside the accepted schema.
                string[] accepted = new[] {
                    "schema", "phase", "message", "file", "unit", "completed",
                    "total", "uploadBytes", "reusedBytes"
                }.Concat((long)value["schema"] == 2 ? new[] {
                    "jobId", "source", "sequence", "utc", "stage", "step", "origin"
                } : new string[0]).ToArray();
                // Unknown properties are removed rather than rejected, so only the listed fields
                // are ever kept in operationProgress.
                foreach (JProperty property in value.Properties().ToArray())
                    if (!accepted.Contains(property.Name, StringComparer.Ordinal))
                        property.Remove();
                return value;
            } catch (Exception ex) when (
                ex is JsonException || ex is FormatException
                || ex is OverflowException)
            {
                // Malformed JSON, a non-object top level and out-of-range numbers all give null
                // like any other rejection.
                return null;
            }
        }

        /// <summary>
        /// Reports the latest progress message once per second until cancel fires. The fallback
        /// text covers jobs that have sent no progress yet. Cancellation ends the loop through the
        /// exception from Task.Delay, which is swallowed, so awaiting the task does not throw on
        /// cancellation.
        /// </summary>
        private async Task Heartbeat(Action<string> progress, CancellationToken cancel)
        {
            try {
                while (true) {
                    await Task.Delay(1000, cancel).ConfigureAwait(false);
                    string message;
                    lock (progressSync)
                        message = (string)operationProgress["message"]
                            ?? "Preparing and checking the update…";
                    progress?.Invoke(message);
                }
            } catch (OperationCanceledException) {
            }
        }

        /// <summary>
        /// Reads one stream to its end. Every line goes uncut to receive, and each logged line is
        /// cut to 4096 characters. The counter is local to the call, so each stream has its own
        /// budget: logging stops once about 8 Mi characters are written, possibly overshooting by
        /// one line. Example: a 10,000-character line logs 4,096 and adds 4,096. The lock
        /// serializes the two readers that share the writer.
        /// </summary>
        private static async Task Drain(StreamReader reader, StreamWriter log, Action<string> receive)
        {
            int length = 0; string line;
            while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null) {
                receive?.Invoke(line);
                lock (log) if (length < 8 * 1024 * 1024) { string safe = line.Substring(0, Math.Min(line.Length, 4096)); log.WriteLine(safe); length += safe.Length; }
            }
        }

        /// <summary>
        /// Guards the root chain before creating it, so directories are not created through a link.
        /// </summary>
        private void EnsureRoot() { GuardDirectory(root); Directory.CreateDirectory(root); }
        /// <summary>
        /// Canonicalizes a storage path that may not exist yet. Example: for D:\data\app\publisher
        /// where only D:\data\app exists, existing is D:\data\app, FileSystemGuard.CanonicalRoot
        /// resolves it, and the suffix is publisher. The result is the resolved folder plus
        /// publisher, guarded once more.
        /// </summary>
        private static string ResolveWorkingDirectory(string path) {
            GuardDirectory(path);
            string absolute = Path.GetFullPath(path);
            // A newly selected workstation folder may not contain publisher/ yet.
            // The nearest existing ancestor must still have a resolved local drive root.
            string existing = absolute;
            while (!Directory.Exists(existing)) {
                existing = Path.GetDirectoryName(existing);
                // Walking up past the drive root yields an empty parent, meaning no part of the
                // path exists.
                if (String.IsNullOrEmpty(existing))
                    throw new IOException("Publishing storage is not on an available local drive.");
            }
            string reason, root = FileSystemGuard.CanonicalRoot(
                existing, out reason);
            if (root == null)
                throw new IOException("Publishing storage could not be resolved safely. " + reason);
            // The exact resolved root still must not be a junction or other
            // reparse point.
            GuardDirectory(root);
            string suffix = absolute.Substring(existing.TrimEnd(
                Path.DirectorySeparatorChar).Length).TrimStart(
                Path.DirectorySeparatorChar);
            string resolved = Path.Combine(root, suffix);
            GuardDirectory(resolved);
            return resolved;
        }

        /// <summary>
        /// A review is pending when it is an object, not marked published, and either has a string
        /// built value or has signing true. Example: {built: "x"} is pending, {built: "x",
        /// published: true} is not, and {signing: false} is not.
        /// </summary>
        private static bool Pending(JToken review) { return review is JObject && (bool?)review["published"] != true && (review["built"]?.Type == JTokenType.String || (bool?)review["signing"] == true); }
        /// <summary>
        /// Checks every review key, including the per-expansion stashes, so a pending update in the
        /// other expansion also blocks a workspace change in Configure.
        /// </summary>
        private bool HasPendingPublication() {
            return ReviewKeys.Any(part => Pending(View[part]));
        }
        /// <summary>
        /// Decides whether a stored review shares a publishing channel with section under
        /// expansion. Launcher, addons and renderer each form their own channel, matched by section
        /// alone. The client-domain sections share one channel per expansion.
        /// </summary>
        internal static bool SameDomain(JToken review, string key, string section,
            string expansion)
        {
            // A missing section defaults from the key, with the stashed client keys meaning
            // client.
            string reviewSection = (string)review?["section"]
                ?? (key == "vanillaClient" || key == "tbcClient" ? "client" : key);
            string[] launcherDomain = { "launcher", "addons", "renderer" };
            // Launcher, add-ons, and DXVK form their own sections.
            // Keep them coherent; do not invent a TBC domain.
            if (launcherDomain.Contains(section)
                || launcherDomain.Contains(reviewSection))
                return reviewSection == section;
            // A missing expansion defaults from the stash key, or to the current expansion for the
            // live client key. Example: a tbcClient review without expansion never matches a
            // vanilla request, while a client review with section exe and no expansion matches
            // graphics under the current expansion.
            string reviewExpansion = (string)review?["expansion"]
                ?? (key == "tbcClient" ? "tbc"
                    : key == "vanillaClient" ? "vanilla" : expansion);
            return reviewExpansion == expansion;
        }

        /// <summary>
        /// Parses one JSON object without date conversion. A failedComparison entry is dropped,
        /// rather than failing the whole record, unless it is an object with a known fixed message,
        /// a vanilla or tbc expansion and a round-trip utc. Anything after the object other than
        /// comments is rejected.
        /// </summary>
        private static JObject ParseView(string text) {
            using (var reader = new StringReader(text)) using (var json = new JsonTextReader(reader) { DateParseHandling = DateParseHandling.None }) {
                JObject value = JObject.Load(json);
                if (value["failedComparison"] != null) {
                    JObject failed = value["failedComparison"] as JObject;
                    bool valid = failed != null
                        && failed["message"]?.Type == JTokenType.String
                        && (new[] { WorkerStartFailure, WorkerReceiptFailure,
                                    WorkerComparisonFailure, MultipleSectionFailure }
                            .Concat(ComparisonSections.Keys.Select(SectionFailure))
                            .Contains((string)failed["message"], StringComparer.Ordinal))
                        && failed["expansion"]?.Type == JTokenType.String
                        && new[] { "vanilla", "tbc" }.Contains((string)failed["expansion"])
                        && failed["utc"]?.Type == JTokenType.String
                        && DateTimeOffset.TryParseExact(
                            (string)failed["utc"], "o",
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None, out var _);
                    if (!valid) value.Remove("failedComparison");
                }
                while (json.Read()) if (json.TokenType != JsonToken.Comment) throw new IOException("Invalid publishing comparison content.");
                return value;
            }
        }

        /// <summary>
        /// Throws IOException on the first shape error. The constructor turns that into an error
        /// view, and the reload paths pass it to the caller. Apart from lastOperation, it checks
        /// structure only and leaves free text unchecked.
        /// </summary>
        private static void ValidateView(JObject view) {
            if (view["lastOperation"] != null) {
                JObject lastOperation = view["lastOperation"] as JObject;
                if (lastOperation == null)
                    throw new IOException("Invalid last publishing result.");
                if (!new[] { "published", "checked", "unknown" }.Contains(
                    (string)lastOperation["status"]))
                    throw new IOException("Invalid last publishing status.");
                foreach (string text in new[] { "message", "utc" })
                    if (lastOperation[text]?.Type != JTokenType.String
                        || ((string)lastOperation[text]).Length > 600
                        || ((string)lastOperation[text]).Any(char.IsControl))
                        throw new IOException(
                            "Invalid last publishing summary.");
            }
            // expansion must be text when present; it then goes through GameExpansion.Require like
            // any loaded expansion.
            if (view["expansion"] != null && view["expansion"].Type != JTokenType.String)
                throw new IOException("Invalid publishing expansion.");
            GameExpansion.Require((string)view["expansion"]);
            // Each known section is absent, JSON null or an object.
            foreach (string part in new[] { "client", "launcher", "addons", "renderer",
                "online", "publication", "components", "vanillaClient", "tbcClient",
                "vanillaOnline", "tbcOnline", "vanillaComponents",
                "tbcComponents" })
                if (view[part] != null && view[part].Type != JTokenType.Null
                    && view[part].Type != JTokenType.Object)
                    throw new IOException("Invalid publishing comparison.");
            // Every review object needs a non-negative integer changed count. section, published,
            // signing, rows, files and upload sizes are checked only when present, with uploads
            // capped at 16 GiB.
            foreach (string key in ReviewKeys) {
                JObject review = view[key] as JObject;
                if (review == null) continue;
                if (review["section"] != null
                    && (review["section"].Type != JTokenType.String
                        || !IsSection((string)review["section"])))
                    throw new IOException("Invalid publishing section.");
                foreach (string field in new[] { "published", "signing" })
                    if (review[field] != null && review[field].Type != JTokenType.Boolean)
                        throw new IOException("Invalid publishing state.");
                if (review["changed"] == null || review["changed"].Type != JTokenType.Integer || (long)review["changed"] < 0)
                    throw new IOException("Invalid publishing change count.");
                foreach (string array in new[] { "rows", "files" })
                    if (review[array] != null && review[array].Type != JTokenType.Array)
                        throw new IOException("Invalid publishing file list.");
                foreach (string length in new[] { "uploadBytes", "uploadFiles" })
                    if (review[length] != null && review[length].Type != JTokenType.Null)
                        if (review[length].Type != JTokenType.Integer
                            || (long)review[length] < 0
                            || (long)review[length] > 17179869184L)
                            throw new IOException("Invalid publishing upload size.");
                if (review["files"] is JArray files) ValidateFiles(files);
                // Each row needs a name, a files array and a non-negative changed count, and its
                // files are checked like the review's own list.
                if (review["rows"] is JArray rows) foreach (JToken rowToken in rows) {
                    JObject row = rowToken as JObject;
                    if (row?["name"]?.Type != JTokenType.String ||
                        row["files"] as JArray == null ||
                        row["changed"]?.Type != JTokenType.Integer ||
                        (long)row["changed"] < 0)
                        throw new IOException("Invalid publishing component.");
                    ValidateFiles(row["files"] as JArray);
                }
            }
            // Component tables may hold only exe, patch, controlpanel and graphics rows, each an
            // object whose optional fields must have the expected types.
            foreach (string part in new[] { "components", "vanillaComponents", "tbcComponents" })
                if (view[part] is JObject components) foreach (JProperty property in components.Properties()) {
                    if (!new[] { "exe", "patch", "controlpanel", "graphics" }
                        .Contains(property.Name) || !(property.Value is JObject row))
                        throw new IOException("Invalid publishing component.");
                    if (row["changed"] != null && (row["changed"].Type != JTokenType.Integer || (long)row["changed"] < 0))
                        throw new IOException("Invalid publishing change count.");
                    if (row["files"] != null) {
                        if (!(row["files"] is JArray files))
                            throw new IOException("Invalid publishing file list.");
                        ValidateFiles(files);
                    }
                    if (row["available"] != null && row["available"].Type != JTokenType.Boolean)
                        throw new IOException("Invalid publishing availability.");
                    foreach (string field in new[] { "name", "onlineHash", "unavailable",
                                                     "message", "note", "comparedUtc" })
                        if (row[field] != null &&
                            row[field].Type != JTokenType.Null &&
                            row[field].Type != JTokenType.String)
                            throw new IOException("Invalid publishing comparison metadata.");
                    // An executable identity is allowed only on the exe row. It needs a known
                    // kind, a boolean canonical flag, positive sizes, well-formed digests where
                    // present, and no more options than HubExecutableTweaks lists.
                    if (row["executable"] != null &&
                        row["executable"].Type != JTokenType.Null) {
                        JObject state = property.Name == "exe"
                            ? row["executable"] as JObject : null;
                        if (state == null ||
                            state["kind"]?.Type != JTokenType.String ||
                            !new[] { "exact-signed", "approved-variant",
                                     "reviewed-base", "unsupported" }
                                .Contains((string)state["kind"]) ||
                            state["canonical"]?.Type != JTokenType.Boolean ||
                            !(state["options"] is JArray options) ||
                            options.Count > HubExecutableTweaks.Options.Count)
                            throw new IOException(
                                "Invalid publishing executable identity.");
                        foreach (string field in new[] {
                            "localSha256", "signedSha256", "reviewedBaseSha256" })
                            if (state[field] != null && state[field].Type !=
                                JTokenType.Null && (
                                state[field].Type != JTokenType.String ||
                                !Hashing.IsWellFormedSha256((string)state[field])))
                                throw new IOException(
                                    "Invalid publishing executable digest.");
                        foreach (string field in new[] { "localSize", "signedSize" })
                            if (state[field]?.Type != JTokenType.Integer ||
                                (long)state[field] <= 0)
                                throw new IOException(
                                    "Invalid publishing executable size.");
                        foreach (string field in new[] {
                            "baseLabel", "minimumLauncherVersion", "message",
                            "publicationMessage" })
                            if (state[field] != null && state[field].Type !=
                                JTokenType.Null && state[field].Type !=
                                JTokenType.String)
                                throw new IOException(
                                    "Invalid publishing executable explanation.");
                        // Each option must match a known option by both id and label, and an id
                        // may appear only once, so a saved list cannot repeat or invent options.
                        HashSet<string> seen = new HashSet<string>(
                            StringComparer.Ordinal);
                        foreach (JToken token in options) {
                            JObject option = token as JObject;
                            if (option?["id"]?.Type != JTokenType.String ||
                                option["label"]?.Type != JTokenType.String ||
                                !HubExecutableTweaks.Options.Any(known =>
                                    known.Id == (string)option["id"] &&
                                    known.Label == (string)option["label"]) ||
                                !seen.Add((string)option["id"]))
                                throw new IOException(
                                    "Invalid publishing executable option.");
                        }
                    }
                    // A Control Panel block is allowed only on the controlpanel row and needs
                    // seven non-negative integer counts and four text fields.
                    if (row["controlPanel"] != null && row["controlPanel"].Type != JTokenType.Null) {
                        if (property.Name != "controlpanel" || !(row["controlPanel"] is JObject cp))
                            throw new IOException("Invalid publishing Control Panel comparison.");
                        foreach (string count in new[] { "generation", "added", "modified", "removed", "unchanged", "signedFiles", "localFiles" })
                            if (cp[count]?.Type != JTokenType.Integer || (long)cp[count] < 0)
                                throw new IOException("Invalid publishing Control Panel count.");
                        foreach (string text in new[] { "sourceClient", "manifestSha256", "localVersion", "message" })
                            if (cp[text]?.Type != JTokenType.String)
                                throw new IOException("Invalid publishing Control Panel provenance.");
                    }
                }
        }

        /// <summary>
        /// Each file entry needs a text path and one of the statuses same, changed, added or
        /// removed. Digests must be text and sizes non-negative integers when present.
        /// </summary>
        private static void ValidateFiles(JArray files) {
            foreach (JToken item in files) {
                if (!(item is JObject file) || file["path"]?.Type != JTokenType.String || file["status"]?.Type != JTokenType.String || !new[] { "same", "changed", "added", "removed" }.Contains((string)file["status"]))
                    throw new IOException("Invalid publishing file comparison.");
                foreach (string field in new[] { "before", "after" })
                    if (file[field] != null && file[field].Type != JTokenType.Null && file[field].Type != JTokenType.String)
                        throw new IOException("Invalid publishing file digest.");
                foreach (string field in new[] { "beforeSize", "afterSize" })
                    if (file[field] != null && file[field].Type != JTokenType.Null && (file[field].Type != JTokenType.Integer || (long)file[field] < 0))
                        throw new IOException("Invalid publishing file size.");
            }
        }
        /// <summary>
        /// Rejects relative paths, paths starting with two backslashes (UNC and device forms) and
        /// embedded NUL characters. It then walks from the full path up to its root, refusing any
        /// existing directory on the way that is a reparse point. Components that do not exist yet
        /// are skipped, so folders can be guarded before creation. Example: C:\a\b\c with C:\a a
        /// junction throws even when c does not exist.
        /// </summary>
        public static void GuardDirectory(string path) {
            if (!Path.IsPathRooted(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.IndexOf('\0') >= 0)
                throw new IOException("Publishing requires a local absolute folder path.");
            string current = Path.GetFullPath(path);
            while (!String.IsNullOrEmpty(current)) { if (Directory.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Publishing folders cannot contain links."); current = Path.GetDirectoryName(current); }
        }
        /// <summary>
        /// Guards the containing folder chain, then refuses a reparse-point file or one over
        /// 1,048,576 bytes before reading the text.
        /// </summary>
        private static string Read(string path) {
            GuardDirectory(Path.GetDirectoryName(path));
            FileInfo info = new FileInfo(path);
            // Saved settings and reviews are never multi-megabyte local records.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0
                || info.Length > 1024 * 1024)
                throw new IOException("Invalid publishing record.");
            return File.ReadAllText(path);
        }
        /// <summary>
        /// Serializes the value as indented JSON in UTF-8 without a byte order mark and hands the
        /// bytes to AtomicFile.Write.
        /// </summary>
        private static void Save(string path, JToken value) { AtomicFile.Write(path, Encoding.UTF8.GetBytes(value.ToString(Formatting.Indented))); }
    }
}
