/*
 * Runs the launcher's self-update. Check fetches a signed release and refuses any release older
 * than, or conflicting with, the baseline saved in observed.json. It then decides whether to offer
 * that release. Prepare holds the maintenance lock while it downloads and verifies the package
 * into a per-release app folder, writes the restart helper and records a handoff JSON in the
 * Requested phase. HelperStart, ResumePending and AbandonUnstarted act on that handoff from
 * outside an instance. ReconcilePendingLocked rolls back an open handoff whose files fail
 * verification once no related process is alive. HubSingleFileRelease binds a signed single-file
 * launcher document to an already verified runtime release, and Prepare depends on the offer and
 * baseline that Check leaves behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Norrimex.Updater
{
    /// <summary>Checked, verified update of the launcher itself.</summary>
    public sealed class HubRuntimeUpdate
    {
        /// <summary>
        /// File name of the restart request in the state directory; ReadHandoffRoot only accepts a
        /// path ending in this name under a folder named .hub-runtime.
        /// </summary>
        public const string HandoffName = "handoff.json";
        public const string AckName = "healthy.json";

        /// <summary>
        /// Full path of the running launcher; its version decides the up-to-date answers, and its
        /// location decides which cached runtime folder may not be replaced.
        /// </summary>
        readonly string executable;
        /// <summary>
        /// Install root derived from the executable; every state, session and app path below is
        /// built from it.
        /// </summary>
        readonly string root;
        readonly string key;
        readonly ReleaseOrigin.Set origins;
        readonly IHubPackageSource source;
        readonly IFileFetcher fetcher;
        /// <summary>
        /// Release accepted by the last Check that got past the baseline tests; Prepare also
        /// requires View.CanUpdate, which every Show call without available=true clears.
        /// </summary>
        HubPackageRelease offered;
        /// <summary>
        /// Mutated in place by Show and Check and announced through Changed, so subscribers read
        /// the same instance every time.
        /// </summary>
        public HubUpdateView View { get; private set; }
        public event Action Changed;

        public HubRuntimeUpdate(string executable, string key, ReleaseOrigin.Set origins,
            IHubPackageSource source, IFileFetcher fetcher)
        {
            this.executable = Path.GetFullPath(executable);
            root = HubRuntime.EntryRoot(executable);
            this.key = key;
            this.origins = origins;
            this.source = source;
            this.fetcher = fetcher;
            // Shows the running executable's own version, which can differ from the stable
            // GarveNia.exe in the root.
            View = new HubUpdateView { Version = HubRuntime.ReadVersion(executable).ToString(4) };
        }

        /// <summary>
        /// Every state change goes through here so the four fields and the Changed event stay in
        /// step; percent is null when no progress value applies.
        /// </summary>
        void Show(string state, string text, int? percent = null, bool available = false)
        {
            View.State = state;
            View.Summary = text;
            View.Progress = percent;
            View.CanUpdate = available;
            // Exceptions thrown by subscribers are swallowed so a failing UI handler cannot abort
            // a check or a download midway.
            try { if (Changed != null) Changed(); } catch { }
        }

        public void Check(CancellationToken cancel)
        {
            // Cleared first so a warning from an earlier check does not carry over when this one
            // ends without reaching the rolled-back branch.
            View.FailedBefore = false;
            Show("checking", "Checking for launcher updates…");
            try
            {
                var fetched = source.Fetch(cancel);
                if (fetched.Release == null)
                {
                    // A missing release is reported as unavailable, not as an error, using the
                    // source's own problem text when it gives one.
                    Show("unavailable", fetched.Problem ?? "Launcher updates are unavailable.");
                    return;
                }
                var release = fetched.Release;
                string observedPath = Path.Combine(HubRuntime.StateDirectory(root), "observed.json");
                var previous = HubRuntime.ReadJson<HubRuntimeBaseline>(root, observedPath, 4096);
                System.Version previousVersion;
                // A stored baseline that exists but is malformed stops the check instead of being
                // overwritten. Malformed means a schema other than 1, a generation below 1, an
                // inexact version, or a hash that is not 64 lowercase hex digits. This keeps the
                // rollback floor from being reset by a fresh fetch.
                if (previous != null && (previous.Schema != 1 || previous.Generation < 1L ||
                    !HubPackageRelease.ExactVersion(previous.Version, out previousVersion) ||
                    previous.Sha256 == null || !Regex.IsMatch(previous.Sha256, "^[a-f0-9]{64}$")))
                    throw new IOException("The saved launcher update record needs recovery.");
                if (previous != null && (release.Generation < previous.Generation ||
                    (release.Generation == previous.Generation &&
                        !Hashing.ConstantTimeEquals(release.DocumentSha256, previous.Sha256)) ||
                    release.Version < Version.Parse(previous.Version)))
                    throw new IOException("An older or conflicting launcher release was refused.");
                // The minimum applies to the stable GarveNia.exe in the root, not to the running
                // executable.
                if (release.MinimumEntryVersion > HubRuntime.ReadVersion(Path.Combine(root, "GarveNia.exe")))
                    throw new IOException(
                        "Install the newer complete launcher package before using this update channel.");
                // The baseline is raised only after every test above passes and before the version
                // comparison, so even an up-to-date answer moves the floor used by later checks
                // and by Prepare's staleness test.
                HubRuntime.WriteJson(root, observedPath, new HubRuntimeBaseline
                {
                    Schema = 1, Generation = release.Generation, Sha256 = release.DocumentSha256,
                    Version = release.Version.ToString(4)
                });
                offered = release;
                View.AvailableVersion = release.Version.ToString(4);
                View.Notes = release.Notes;

                // May take the maintenance lock and rewrite a stale open handoff as RolledBack; a
                // lock held elsewhere throws and ends the check in the error state.
                var pending = ReconcilePending(cancel);
                var entry = HubRuntime.ReadVersion(executable);
                // Entry is the running executable's version; a published build below it is never
                // offered.
                bool older = release.Version < entry;
                if (older)
                {
                    Show("current", "Your launcher is newer than the published build.");
                    return;
                }
                if (release.Version == entry)
                {
                    // A same-version release may replace immutable pointers without
                    // bumping the version; keep the old up-to-date answer only if
                    // every file under the embedded runtime and bootstrap root is
                    // exactly the signed release.
                    try
                    {
                        // Verification covers the root and the executable's folder. An IOException
                        // means some file differs from the signed release, so control falls
                        // through and the same version is offered as a repair.
                        HubRuntime.VerifyExpectedFiles(root,
                            Path.GetDirectoryName(executable), release, cancel);
                        Show("current", "Your launcher is up to date.");
                        return;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (IOException) { }
                }
                // A handoff still in Requested or Starting belongs to a restart in progress, so no
                // second install is offered.
                if (pending != null && pending.Phase != "Accepted" && pending.Phase != "RolledBack")
                    throw new IOException("Finish the pending launcher restart before installing another version.");
                // Three rolled-back attempts of the same signed document end the offer. ReadProof
                // checks the saved release against the key and origins, and any failure there ends
                // the check as an error.
                if (pending != null && pending.Phase == "RolledBack" &&
                    pending.Attempt >= 3 && HubRuntime.ReadProof(
                        pending.Release, key, origins).DocumentSha256 == release.DocumentSha256)
                    throw new IOException(
                        "This launcher version could not start after three attempts. The previous version remains available.");
                if (pending != null && pending.Phase == "RolledBack")
                {
                    try
                    {
                        // Flags that this exact document was tried before; if the saved proof
                        // cannot be read, the warning is shown anyway.
                        View.FailedBefore = HubRuntime.ReadProof(
                            pending.Release, key, origins).DocumentSha256 == release.DocumentSha256;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception) { View.FailedBefore = true; }
                }
                // An equal version only gets here after verification found a mismatch, hence the
                // repair wording; otherwise the three-part version is shown.
                Show("available", release.Version == entry
                    ? "The complete launcher build is available to repair this installation."
                    : "Launcher " + release.Version.ToString(3) + " is ready to install.",
                    null, true);
            }
            catch (OperationCanceledException)
            {
                // Cancellation returns to idle and propagates; every other failure becomes the
                // error state and is not rethrown.
                Show("idle", "Launcher update check cancelled.");
                throw;
            }
            catch (Exception ex) { Show("error", ex.Message); }
        }

        /// <summary>Prepare the verified package and write the helper handoff; returns its path.</summary>
        public string Prepare(byte[] bootstrapBytes, CancellationToken cancel)
        {
            // Requires a preceding Check that ended with an offer; the offered release is reused,
            // not fetched again.
            if (!View.CanUpdate || offered == null)
                throw new InvalidOperationException("Check for an available launcher update first.");
            string state = HubRuntime.StateDirectory(root);
            string handoff = Path.Combine(state, HandoffName);
            HubRuntime.CleanPath(root, state);
            Directory.CreateDirectory(state);
            string reason;
            // Held for the whole preparation, download included, so a second Prepare or a
            // ResumePending on the same folder gets null and fails instead of touching the same
            // files.
            using (var maintenance = InstallLock.TryAcquireAt(Path.Combine(state, "maintenance.lock"), out reason))
            {
                if (maintenance == null)
                    throw new IOException("Another launcher update is already preparing this folder.");
                // Calls the locked variant directly because this method already holds the lock
                // that ReconcilePending would try to take again.
                var existing = ReconcilePendingLocked(root, key, origins, cancel);
                if (existing != null && existing.Phase != "Accepted" && existing.Phase != "RolledBack")
                    throw new IOException("A pending launcher restart must finish first.");
                // Rereads the baseline under the lock. If another check wrote a different
                // generation or hash after this offer, the offer is stale and is refused.
                var latest = HubRuntime.ReadJson<HubRuntimeBaseline>(root,
                    Path.Combine(state, "observed.json"), 4096);
                if (latest == null || latest.Schema != 1 || latest.Generation != offered.Generation ||
                    !Hashing.ConstantTimeEquals(latest.Sha256 ?? "", offered.DocumentSha256))
                    throw new IOException(
                        "A newer or changed launcher check superseded this offer. Check again before updating.");

                // Counts retries of the same document only. A RolledBack handoff at attempt 2 for
                // this document gives 3, and at attempt 3 gives 4, which is refused below; any
                // other document starts again at 1.
                int attempt = existing != null && existing.Phase == "RolledBack" &&
                    HubRuntime.ReadProof(existing.Release, key, origins).DocumentSha256 == offered.DocumentSha256
                    ? existing.Attempt + 1 : 1;
                if (attempt > 3) throw new IOException(
                    "This version needs a corrected release before trying again.");
                if (bootstrapBytes == null || bootstrapBytes.Length == 0)
                    throw new IOException("The launcher restart helper is missing.");
                // Format N yields 32 lowercase hex digits, the exact form ReadHandoff requires;
                // the token names the session folder and is later passed to the helper.
                string token = Guid.NewGuid().ToString("N");
                string sessions = Path.Combine(state, "sessions");
                string session = Path.Combine(sessions, token);
                HubRuntime.CleanPath(root, session);
                Directory.CreateDirectory(session);
                string archive = Path.Combine(session, "package.zip");
                try
                {
                    Show("downloading", "Downloading launcher " + offered.Version.ToString(3) + "…", 0);
                    // Download progress fills 0 to 70 percent. With Size 1,000,000 and 500,000
                    // bytes received, 500,000 * 70 / 1,000,000 = 35. Bytes are clamped to Size, so
                    // a larger count cannot pass 70.
                    fetcher.Fetch(offered.Url, archive, offered.Size, new BytesProgress(delegate(long bytes)
                    {
                        Show("downloading", "Downloading launcher " + offered.Version.ToString(3) + "…",
                            (int)(Math.Max(0L, Math.Min(bytes, offered.Size)) * 70 / offered.Size));
                    }), cancel);
                    string staged = Path.Combine(session, "app");
                    Show("preparing", "Checking the complete launcher package…", 70);
                    // Extraction maps its own 0 to 100 onto 70 to 90; for example, 50 becomes 70 +
                    // 50 * 20 / 100 = 80.
                    HubRuntime.Extract(root, archive, staged, offered, cancel,
                        delegate(int percent, string text)
                    {
                        Show("preparing", text, 70 + percent * 20 / 100);
                    });
                    string app = HubRuntime.AppDirectory(root, offered);
                    HubRuntime.CleanPath(root, app);
                    Directory.CreateDirectory(Path.GetDirectoryName(app));
                    // Decides whether an existing app folder is reused, replaced through
                    // quarantine, or created from the staged copy.
                    InstallPreparedRuntime(staged, app, offered, cancel);
                    string helper = Path.Combine(session, "NorrimexBootstrap.exe");
                    // The helper is read back from disk and its hash compared with the supplied
                    // bytes, so a short or altered write fails here instead of at restart.
                    AtomicFile.Write(helper, bootstrapBytes);
                    if (!Hashing.ConstantTimeEquals(Hashing.Sha256File(helper),
                        Hashing.Sha256Bytes(bootstrapBytes)))
                        throw new IOException("The restart helper did not verify.");
                    // Pairing the PID with the process start time lets later IsRunning checks
                    // match this exact process, not merely its PID.
                    using (Process parent = Process.GetCurrentProcess())
                    {
                        var request = new HubRuntimeHandoff
                        {
                            Schema = 1, Root = root, Token = token, ParentPid = parent.Id,
                            ParentStartTicks = parent.StartTime.ToUniversalTime().Ticks,
                            Phase = "Requested", Attempt = attempt, Release = HubRuntime.Proof(offered)
                        };
                        // Written last, so a Requested handoff is only recorded after its app
                        // folder and helper have verified; the caller passes the returned path to
                        // HelperStart.
                        HubRuntime.WriteJson(root, handoff, request);
                    }
                    Show("restarting", "Launcher files verified. Restarting…", 95);
                    return handoff;
                }
                catch (OperationCanceledException)
                {
                    // Cancel and failure both leave the offer available for a retry and let the
                    // exception propagate.
                    Show("available", "Launcher update cancelled. Your current launcher is unchanged.", null, true);
                    throw;
                }
                catch (Exception ex)
                {
                    Show("available", "The launcher update could not be prepared. " + ex.Message, null, true);
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the helper launch but does not start it. The root is recovered from the handoff
        /// path, and the handoff there must carry the caller's token or nothing is launched. The
        /// helper is taken from that token's session folder, and the token is also passed in an
        /// environment variable.
        /// </summary>
        public static ProcessStartInfo HelperStart(string handoffPath, string token)
        {
            string r = Path.GetFullPath(ReadHandoffRoot(handoffPath));
            var request = ReadHandoff(r);
            if (request == null || request.Token != token)
                throw new IOException("The launcher restart request changed.");
            var helper = Path.Combine(HubRuntime.StateDirectory(r), "sessions",
                token, "NorrimexBootstrap.exe");
            HubRuntime.CleanPath(r, helper);
            var info = new ProcessStartInfo(helper,
                "--hub-runtime " + HubRuntime.Quote(handoffPath)) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = r
            };
            info.EnvironmentVariables["NORRIMEX_HUB_UPDATE_TOKEN"] = token;
            return info;
        }

        /// <summary>Restart the helper of an interrupted launcher update.</summary>
        public static bool ResumePending(string executable, byte[] bootstrapBytes, string key,
            ReleaseOrigin.Set origins, out string warning)
        {
            // Returns true when a helper is running or was started. Returns false when there is
            // nothing to resume or the launcher that wrote the handoff is still alive. Every
            // failure is caught and described in warning, never thrown.
            warning = null;
            try
            {
                string r = HubRuntime.EntryRoot(executable);
                var request = ReadHandoff(r);
                if (request == null || request.Phase == "Accepted" || request.Phase == "RolledBack") return false;
                var helper = Path.Combine(HubRuntime.StateDirectory(r), "sessions", request.Token,
                    "NorrimexBootstrap.exe");
                // An already running helper for this token counts as resumed, checked before the
                // lock is taken.
                if (HubRuntimeBootstrap.IsRunning(
                    request.HelperPid, request.HelperStartTicks, helper)) return true;
                string reason;
                using (var maintenance = InstallLock.TryAcquireAt(Path.Combine(
                    HubRuntime.StateDirectory(r), "maintenance.lock"), out reason))
                {
                    if (maintenance == null)
                        throw new IOException("Launcher maintenance is still active. Try again when it finishes.");
                    // Reconciled again under the lock because the handoff may have changed since
                    // the unlocked read.
                    request = ReconcilePendingLocked(r, key, origins, CancellationToken.None);
                    if (request == null || request.Phase == "Accepted" || request.Phase == "RolledBack")
                    {
                        // A terminal phase after reconciliation, such as one just rolled back,
                        // yields no restart but a warning.
                        warning = "The damaged pending launcher update was set aside. Check for updates to retry.";
                        return false;
                    }
                    var release = HubRuntime.ReadProof(request.Release, key, origins);
                    // The prepared app folder must still verify before a helper is relaunched for
                    // it; a mismatch throws into the warning path.
                    HubRuntime.VerifyFiles(r, HubRuntime.AppDirectory(r, release), release,
                        CancellationToken.None);
                    // While the launcher that wrote the handoff is alive, it is left to drive the
                    // restart itself.
                    if (HubRuntimeBootstrap.IsRunning(
                        request.ParentPid, request.ParentStartTicks, null)) return false;
                    if (bootstrapBytes == null || bootstrapBytes.Length == 0)
                        throw new IOException("The launcher recovery helper is missing.");
                    helper = Path.Combine(HubRuntime.StateDirectory(r), "sessions", request.Token,
                        "NorrimexBootstrap.exe");
                    HubRuntime.CleanPath(r, helper);
                    Directory.CreateDirectory(Path.GetDirectoryName(helper));
                    // The helper is rewritten from the supplied bytes, replacing any file left in
                    // the session folder.
                    AtomicFile.Write(helper, bootstrapBytes);
                }
                // Started after the lock is released; HelperStart rereads the handoff and checks
                // the token once more.
                using (Process started = Process.Start(
                    HelperStart(Path.Combine(HubRuntime.StateDirectory(r), HandoffName), request.Token)))
                {
                    if (started == null) throw new IOException("The launcher recovery helper could not start.");
                }
                return true;
            }
            catch (Exception ex)
            {
                warning = "The pending launcher update could not be recovered. " + ex.Message;
                return false;
            }
        }

        HubRuntimeHandoff ReconcilePending(CancellationToken cancel)
        {
            var request = ReadHandoff(root);
            // Missing and terminal handoffs are returned without taking the lock; only an open one
            // is reconciled under it.
            if (request == null || request.Phase == "Accepted" || request.Phase == "RolledBack") return request;
            string reason;
            using (var maintenance = InstallLock.TryAcquireAt(
                Path.Combine(HubRuntime.StateDirectory(root), "maintenance.lock"), out reason))
            {
                if (maintenance == null) throw new IOException(
                    "Launcher maintenance is still active. Try again when it finishes.");
                return ReconcilePendingLocked(root, key, origins, cancel);
            }
        }

        /// <summary>
        /// Caller must hold the maintenance lock. An open handoff is kept if its app folder
        /// verifies or if its parent, helper or child is still alive. Otherwise, once no launcher
        /// runs from the app folder, the original is copied to recovered-handoff.json and the live
        /// handoff is rewritten as RolledBack with attempt 1.
        /// </summary>
        static HubRuntimeHandoff ReconcilePendingLocked(string root, string key,
            ReleaseOrigin.Set origins, CancellationToken cancel)
        {
            var request = ReadHandoff(root);
            if (request == null || request.Phase == "Accepted" || request.Phase == "RolledBack") return request;
            // ReadProof failures are not caught here, so a handoff whose saved release no longer
            // verifies throws to the caller.
            var release = HubRuntime.ReadProof(request.Release, key, origins);
            string app = HubRuntime.AppDirectory(root, release);
            try
            {
                HubRuntime.VerifyFiles(root, app, release, cancel);
                return request;
            }
            catch (IOException) { }
            string helper = Path.Combine(HubRuntime.StateDirectory(root), "sessions",
                request.Token, "NorrimexBootstrap.exe");
            // The helper is matched by PID, start time and its session path; parent and child are
            // matched by PID and start time only.
            if (HubRuntimeBootstrap.IsRunning(request.ParentPid,
                request.ParentStartTicks, null) || HubRuntimeBootstrap.IsRunning(
                request.HelperPid, request.HelperStartTicks, helper) || HubRuntimeBootstrap.IsRunning(
                request.ChildPid, request.ChildStartTicks, null)) return request;
            EnsureRuntimeInactive(app);
            // The pre-rollback request is saved in its session folder before the live handoff is
            // overwritten.
            HubRuntime.WriteJson(root, Path.Combine(HubRuntime.StateDirectory(root), "sessions",
                request.Token, "recovered-handoff.json"), request);
            request.Phase = "RolledBack";
            request.Attempt = 1;
            HubRuntime.WriteJson(root, Path.Combine(HubRuntime.StateDirectory(root), HandoffName), request);
            return request;
        }

        /// <summary>
        /// An existing app folder that verifies is kept and the staged copy goes unused. One that
        /// fails verification is moved to quarantine and replaced by the staged copy. A missing one
        /// is created by moving the staged copy. The last two paths end with a final verification
        /// of app.
        /// </summary>
        void InstallPreparedRuntime(string staged, string app, HubPackageRelease release, CancellationToken cancel)
        {
            if (Directory.Exists(app))
            {
                try { HubRuntime.VerifyFiles(root, app, release, cancel); return; }
                catch (IOException)
                {
                    EnsureRuntimeInactive(app);
                    // Never quarantine this process's own runtime folder, or moving
                    // it would strand the shortcut.
                    string liveExe = Path.GetFullPath(executable);
                    // Comparing with a trailing separator avoids prefix matches, so an app folder
                    // ending in 1.2 does not claim an executable under a sibling 1.20.
                    if (liveExe.StartsWith(app + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase))
                        throw new IOException(
                            "Close this cached launcher and reopen the stable shortcut before repairing it.");
                    HubRuntime.SafeFiles(root, app);
                    string quarantine = Path.Combine(HubRuntime.StateDirectory(root), "quarantine",
                        Path.GetFileName(app) + "-" + Guid.NewGuid().ToString("N"));
                    HubRuntime.CleanPath(root, quarantine);
                    Directory.CreateDirectory(Path.GetDirectoryName(quarantine));
                    // The staged copy must verify before the old folder is moved away, so a bad
                    // download does not displace the cached runtime.
                    HubRuntime.VerifyFiles(root, staged, release, cancel);
                    HubRuntime.CleanPath(root, app);
                    Directory.Move(app, quarantine);
                    try
                    {
                        HubRuntime.CleanPath(root, staged);
                        Directory.Move(staged, app);
                    }
                    catch
                    {
                        // Restores the quarantined folder only when app is absent; if something
                        // already sits at app it is left there, and the original error propagates.
                        if (!Directory.Exists(app))
                        {
                            // A failed second move must not leave the previous
                            // cache only under quarantine.
                            HubRuntime.CleanPath(root, quarantine);
                            Directory.Move(quarantine, app);
                        }
                        throw;
                    }
                }
            }
            else
            {
                HubRuntime.CleanPath(root, staged);
                HubRuntime.CleanPath(root, app);
                Directory.Move(staged, app);
            }
            HubRuntime.VerifyFiles(root, app, release, cancel);
        }

        /// <summary>
        /// Throws if any running GarveNia process has its main module inside app. Processes that
        /// have exited, or exit during the check, are skipped. Any other failure to read a
        /// process's path, such as denied access, counts as a blocker because its location cannot
        /// be ruled out.
        /// </summary>
        static void EnsureRuntimeInactive(string app)
        {
            foreach (Process process in Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension("GarveNia.exe")))
                using (process)
                {
                    string module;
                    try
                    {
                        if (process.HasExited) continue;
                        module = process.MainModule.FileName;
                    }
                    catch (InvalidOperationException) { continue; }
                    catch (Exception) { throw new IOException(
                        "A running launcher's location could not be checked. Close it before repairing the cache."); }
                    if (module.StartsWith(app + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase)) throw new IOException(
                        "A launcher is still running from this runtime. Close it before repairing the cache.");
                }
        }

        /// <summary>Marks a requested update whose helper never started as rolled back.</summary>
        public static void AbandonUnstarted(string handoffPath)
        {
            string r = ReadHandoffRoot(handoffPath);
            var request = ReadHandoff(r);
            // Only a Requested handoff with no helper PID is rolled back; once a helper PID is
            // present the handoff is left unchanged.
            if (request != null && request.Phase == "Requested" && request.HelperPid == 0)
            {
                request.Phase = "RolledBack";
                HubRuntime.WriteJson(r, handoffPath, request);
            }
        }

        /// <summary>
        /// Returns null when no handoff exists, and throws when one exists but breaks any rule. The
        /// rules are: schema 1, a root string equal to the given root, a 32-hex token, a positive
        /// parent PID and start time, an attempt of 1 to 3, and one of the four known phases.
        /// Helper and child PIDs may be 0, but a non-zero PID needs positive start ticks.
        /// </summary>
        public static HubRuntimeHandoff ReadHandoff(string root)
        {
            var request = HubRuntime.ReadJson<HubRuntimeHandoff>(root,
                Path.Combine(HubRuntime.StateDirectory(root), HandoffName), 1048576);
            if (request == null) return null;
            if (request.Schema != 1 || request.Root != root || request.Token == null ||
                !Regex.IsMatch(request.Token, "^[a-f0-9]{32}$") || request.ParentPid <= 0 ||
                request.ParentStartTicks <= 0L || request.Attempt < 1 || request.Attempt > 3 ||
                request.ChildPid < 0 || request.HelperPid < 0 ||
                (request.ChildPid > 0 && request.ChildStartTicks <= 0L) ||
                (request.HelperPid > 0 && request.HelperStartTicks <= 0L) ||
                !new[] { "Requested", "Starting", "Accepted", "RolledBack" }.Contains(request.Phase))
                throw new IOException("The launcher restart request is invalid.");
            return request;
        }

        /// <summary>
        /// Accepts only a path whose file is named handoff.json inside a folder named .hub-runtime,
        /// and returns that folder's parent: C:\X\.hub-runtime\handoff.json gives C:\X. The parent
        /// must also equal the root EntryRoot derives from its own GarveNia.exe. Both name tests
        /// are case-sensitive.
        /// </summary>
        internal static string ReadHandoffRoot(string handoffPath)
        {
            string full = Path.GetFullPath(handoffPath);
            if (Path.GetFileName(full) != HandoffName ||
                new DirectoryInfo(Path.GetDirectoryName(full)).Name != ".hub-runtime")
                throw new IOException("The launcher restart path is not supported.");
            string candidate = Directory.GetParent(Path.GetDirectoryName(full)).FullName;
            if (HubRuntime.EntryRoot(Path.Combine(candidate, "GarveNia.exe")) != candidate)
                throw new IOException("The launcher root changed.");
            HubRuntime.CleanPath(candidate, full);
            return candidate;
        }

        /// <summary>Passes on rising download progress at most every 100 ms.</summary>
        sealed class BytesProgress : IProgress<long>
        {
            readonly Action<long> callback;
            long previous;
            long notified;
            readonly Stopwatch clock = Stopwatch.StartNew();

            public BytesProgress(Action<long> callback) { this.callback = callback; }

            /// <summary>
            /// Values that do not rise are dropped. The first rising value is forwarded at once,
            /// later ones only when 100 ms have passed since the last forward. For reports of 10 at
            /// 0 ms, 20 at 50 ms and 30 at 120 ms, the callback sees 10 and 30, while 20 only
            /// raises the floor.
            /// </summary>
            public void Report(long value)
            {
                if (value <= previous) return;
                previous = value;
                // notified stays 0 only until the first forward, because any forwarded value lies
                // above the starting floor of 0.
                if (notified != 0L && clock.ElapsedMilliseconds < 100L)
                    return;
                notified = value;
                clock.Restart();
                callback(value);
            }
        }
    }

    /// <summary>
    /// Signed description of the single-file launcher that belongs to one
    /// runtime release.
    /// </summary>
    public sealed class HubSingleFileDocument
    {
        public int Schema { get; set; }
        public string Kind { get; set; }
        public long Generation { get; set; }
        public string Version { get; set; }
        public string ChannelSha256 { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    public static class HubSingleFileRelease
    {
        /// <summary>Verify the single-file launcher named by the already-verified runtime release.</summary>
        public static HubSingleFileDocument Verify(byte[] raw, byte[] signature, string key,
            HubPackageRelease runtime, ReleaseOrigin.Set origins)
        {
            string reason;
            HubSingleFileDocument single;
            // The document must be at most 8192 bytes and the signature at most 1024. The
            // signature is checked over the raw bytes before they are parsed, and each of these
            // failures gives the same message.
            if (raw == null || raw.Length > 8192 || signature == null || signature.Length > 1024 ||
                !ManifestVerifier.Verify(raw, signature, key, out reason) ||
                !StrictJson.TryParse(raw, 4, out single, out reason))
                throw new IOException("The single-file launcher signature could not be verified.");
            Version parsed;
            var sha256Pattern = new Regex("^[a-f0-9]{64}$", RegexOptions.CultureInvariant);
            // Binds the single-file document to the runtime release: same generation, exact same
            // version, and a channel hash equal to the runtime document hash. The size must be 1
            // to 268435456 bytes, and the URL must be the runtime URL with its last segment
            // replaced by GarveNia.exe.
            if (runtime == null || single.Schema != 1 || single.Kind != "norrimex-hub-single-file" ||
                single.Generation != runtime.Generation || !HubPackageRelease.ExactVersion(single.Version, out parsed) ||
                parsed != runtime.Version || single.ChannelSha256 != runtime.DocumentSha256 ||
                single.Size <= 0 || single.Size > 268435456L ||
                single.Sha256 == null || !sha256Pattern.IsMatch(single.Sha256) || origins == null ||
                !origins.AllowsPayload(single.Url) || single.Url !=
                new Uri(new Uri(runtime.Url), "GarveNia.exe").AbsoluteUri)
                throw new IOException("The single-file launcher does not match the signed current release.");
            return single;
        }
    }
}
