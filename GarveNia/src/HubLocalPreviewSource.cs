/*
 * Lets the development launcher use a client folder on the same computer as the reference for a
 * preview, instead of a signed release. Load builds an instance only in development mode and only
 * from a small JSON file. ValidateSource re-checks that reference folder every time it is called:
 * its path, its WoW.exe and patch-3.MPQ against the pinned hashes, and its control panel add-on.
 * Check and CheckCore compare a target client with those pins. Update stages the stale files,
 * swaps them in with a rollback, and verifies again. Launch verifies again while holding read
 * handles and then starts the game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    /// <summary>Optional same-computer source for a development preview.</summary>
    internal sealed class HubLocalPreviewSource
    {
        /// <summary>
        /// Name of the configuration file that Load looks for in the settings directory.
        /// </summary>
        internal const string FileName = "client-source.json";
        /// <summary>
        /// Full path with no trailing separator; ValidateSource compares it with the canonical
        /// root, and Update builds prefix checks from it.
        /// </summary>
        private readonly string sourceRoot;
        /// <summary>
        /// Pinned SHA-256 of the reference WoW.exe. Comparisons are case-insensitive, so upper- and
        /// lower-case hex both match.
        /// </summary>
        private readonly string expectedExe;
        private readonly string expectedPatch;

        /// <summary>
        /// Rejects a blank or relative folder and any hash that Hashing.IsWellFormedSha256 refuses,
        /// so an instance always holds an absolute root and two well-formed pins.
        /// </summary>
        internal HubLocalPreviewSource(string sourceRoot, string expectedExe, string expectedPatch)
        {
            if (string.IsNullOrWhiteSpace(sourceRoot) || !Path.IsPathRooted(sourceRoot) || !Hashing.IsWellFormedSha256(expectedExe) || !Hashing.IsWellFormedSha256(expectedPatch))
                throw new InvalidDataException("The local Vanilla source needs an absolute folder and two SHA-256 hashes.");
            // Trimming the separator keeps later string comparisons consistent: "D:\Ref\" and
            // "D:\Ref" both become "D:\Ref", which then equals the canonical root and forms the
            // prefix "D:\Ref\" in Update.
            this.sourceRoot = Path.GetFullPath(sourceRoot).TrimEnd(Path.DirectorySeparatorChar);
            // A path that starts with two backslashes is a UNC network path, so it is refused
            // here.
            if (this.sourceRoot.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException("The local Vanilla source must be on this computer.");
            this.expectedExe = expectedExe; this.expectedPatch = expectedPatch;
        }

        /// <summary>
        /// Returns null outside development mode or when the file is absent. A present but bad file
        /// becomes one InvalidDataException, so the launcher stops instead of silently falling
        /// back.
        /// </summary>
        internal static HubLocalPreviewSource Load(string settingsDirectory, bool development)
        {
            if (!development) return null;
            string path = Path.Combine(settingsDirectory, FileName); if (!File.Exists(path)) return null;
            try
            {
                // The size is checked before the file is read, so an oversized file is never
                // parsed.
                if (new FileInfo(path).Length > 4096) throw new InvalidDataException("The local source configuration is too large.");
                JObject root = JObject.Parse(File.ReadAllText(path));
                // A missing "mode" casts to null and fails this test. A missing "source" or hash
                // reaches the constructor as null and is rejected there.
                if ((string)root["mode"] != "local-preview") throw new InvalidDataException("Unknown local source mode.");
                return new HubLocalPreviewSource((string)root["source"], (string)root["wow_sha256"], (string)root["patch_sha256"]);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is JsonException || ex is InvalidDataException || ex is NotSupportedException)
            { throw new InvalidDataException("Launcher client-source.json is invalid. Correct or remove it before opening the development launcher.", ex); }
        }

        /// <summary>
        /// Nothing about the source is cached between calls, so each caller sees the folder as it
        /// is now. Progress spans 0 to 50: WoW.exe 0–20, patch-3.MPQ 20–40, control panel 40–50.
        /// </summary>
        private SourceSnapshot ValidateSource(CancellationToken cancel, Action<int, string> progress = null)
        {
            cancel.ThrowIfCancellationRequested();
            string reason;
            string canonical = FileSystemGuard.CanonicalRoot(sourceRoot, out reason);
            if (canonical == null) throw new IOException(reason);
            // If the canonical form differs from the stored root, the configured path now resolves
            // somewhere else, for example through a link, so the source is refused.
            if (!string.Equals(canonical, sourceRoot, StringComparison.OrdinalIgnoreCase)) throw new IOException("The local Vanilla source folder changed or is linked.");
            InstallScanResult scan = InstallScan.Scan(canonical);
            if (!scan.LooksLikeVanilla) throw new IOException("The local Vanilla source is not a valid client: " + string.Join("; ", scan.Problems));
            string exe = FileAt(canonical, "WoW.exe"), patch = FileAt(canonical, "Data/patch-3.MPQ");
            if (!File.Exists(exe) || !File.Exists(patch)) throw new IOException("The local Vanilla reference is missing WoW.exe or patch-3.MPQ.");
            // Both files are hashed before either result is checked, so the progress bar passes
            // through both slices before the combined check below.
            bool exeMatch = string.Equals(HashFile(exe, cancel, Stage(progress, 0, 20, "Verifying source WoW.exe")), expectedExe, StringComparison.OrdinalIgnoreCase);
            bool patchMatch = string.Equals(HashFile(patch, cancel, Stage(progress, 20, 40, "Verifying source patch-3.MPQ")), expectedPatch, StringComparison.OrdinalIgnoreCase);
            if (!exeMatch || !patchMatch) throw new IOException("The local Vanilla reference changed since it was selected: " + sourceRoot + ". Review and pin its new files before updating clients.");
            progress?.Invoke(40, "Verifying source Norrimex Control Panel");
            // Integer math multiplies before dividing: done 3 of total 6 gives 40 + 30/6 = 45.
            // Math.Max keeps a total of 0 from dividing by zero.
            HubRequiredCcp ccp = HubRequiredCcp.Read(canonical, cancel, true, delegate (int done, int total) { progress?.Invoke(40 + 10 * done / Math.Max(1, total), "Verifying source Norrimex Control Panel"); });
            if (ccp == null) throw new IOException("The local Vanilla reference is missing Norrimex Control Panel.");
            // The snapshot keeps the control panel data as it was read, so Update and Launch can
            // compare a later read with it to detect changes.
            return new SourceSnapshot(canonical, ccp);
        }

        /// <summary>
        /// Returns null when there is no progress callback, which makes HashFile take its plain
        /// path. Example: start 50, end 70, 300 of 600 bytes gives 50 + 20*300/600 = 60. Math.Min
        /// clamps done to total, Math.Max avoids dividing by 0, and the product is a long, so large
        /// files do not overflow.
        /// </summary>
        private static Action<long, long> Stage(Action<int, string> progress, int start, int end, string label)
        {
            if (progress == null) return null;
            return delegate (long done, long total) { progress(start + (int)((end - start) * Math.Min(done, total) / Math.Max(1L, total)), label); };
        }

        /// <summary>
        /// Without progress it defers to Hashing.Sha256File. With progress it hashes the stream in
        /// chunks, checking for cancellation and reporting after each chunk, so large MPQ files can
        /// be stopped and show movement.
        /// </summary>
        private static string HashFile(string path, CancellationToken cancel, Action<long, long> progress)
        {
            if (progress == null) return Hashing.Sha256File(path);
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 sha = SHA256.Create())
            {
                long total = stream.Length, done = 0;
                // 256 << 10 is 262,144 bytes per read.
                byte[] buffer = new byte[256 << 10];
                progress(0, total);
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, count, buffer, 0);
                    done += count;
                    progress(done, total);
                }
                // The empty final block finishes the hash; sha.Hash is only available after this
                // call.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                return Hashing.ToHex(sha.Hash);
            }
        }

        /// <summary>
        /// Resolves a relative client path under root. It throws instead of returning null when the
        /// path escapes root or the walk is not clean, and uses a default message when no reason
        /// comes back.
        /// </summary>
        private static string FileAt(string root, string relative)
        {
            string path, reason;
            if (!SafePath.TryResolve(root, relative, out path, out reason) || !FileSystemGuard.WalkIsClean(root, path, out reason))
                throw new IOException(reason ?? "A Vanilla client file is linked or outside its folder.");
            return path;
        }

        /// <summary>
        /// Refuses a folder where an earlier update did not finish: any subfolder under the lock
        /// directory's transactions folder, or a bootstrap-phase.json state file.
        /// </summary>
        private static void RefusePending(string root)
        {
            string transactions = Path.Combine(InstallLock.DirectoryFor(root), "transactions");
            if (Directory.Exists(transactions) && Directory.GetDirectories(transactions).Length != 0) throw new IOException("Finish the interrupted signed update before using the local Vanilla preview.");
            if (File.Exists(Path.Combine(LauncherSelfUpdate.StateDirectory(root), "bootstrap-phase.json")))
                throw new IOException("Finish the legacy launcher update in this client before using the local Vanilla preview.");
        }

        /// <summary>
        /// Cancellation still propagates. Any other failure becomes a result with UpdateAvailable
        /// false and the exception message in Detail, so callers get a status rather than an
        /// exception.
        /// </summary>
        internal HubCheckResult Check(string folder, CancellationToken cancel, IEnumerable<string> desired = null, Action<int, string> progress = null)
        {
            try { return CheckCore(folder, cancel, desired, progress); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { return new HubCheckResult { UpdateAvailable = false, Summary = "The local Vanilla reference is unavailable.", Detail = ex.Message }; }
        }

        /// <summary>
        /// Progress layout: 0–50 source, 50–70 client WoW.exe, 70–90 patch-3.MPQ, 90–100 control
        /// panel. A running game returns early before any client file is hashed. The "ccp"
        /// requirement is judged against the source add-on; every other requirement is hashed at
        /// its Path.
        /// </summary>
        private HubCheckResult CheckCore(string folder, CancellationToken cancel, IEnumerable<string> desired = null, Action<int, string> progress = null)
        {
            progress?.Invoke(0, "Checking the local Vanilla source");
            SourceSnapshot source = ValidateSource(cancel, progress);
            progress?.Invoke(50, "Checking the client folder");
            string root = HubLibrary.ValidateFolder(folder, null); RefusePending(root);
            string reason;
            if (GameProcess.IsRunningFrom(root, out reason)) return new HubCheckResult { IsRunning = true, UpdateAvailable = false, Summary = "This client is already running.", Detail = reason };
            List<HubRequirement> reqs = HubRequirement.Unknown();
            // Keyed by relative path with a case-insensitive comparer, so a requirement's Path
            // finds its pin whatever its casing.
            Dictionary<string, string> expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "WoW.exe", expectedExe }, { "Data/patch-3.MPQ", expectedPatch } };
            List<string> applied = new List<string>();
            List<string> supported = HubExecutableTweaks.SupportedLocalPreviewOptions(expectedExe);
            string tweakReason = "Optional EXE switches are unavailable for this local Vanilla source.";
            bool exeTweaksAvailable = false;
            foreach (HubRequirement req in reqs)
            {
                cancel.ThrowIfCancellationRequested();
                if (req.Id == "ccp")
                {
                    progress?.Invoke(90, "Checking client Norrimex Control Panel");
                    HubRequiredCcp current = HubRequiredCcp.Read(root, cancel, false, delegate (int done, int total) { progress?.Invoke(90 + 10 * done / Math.Max(1, total), "Checking client Norrimex Control Panel"); });
                    // Missing when no add-on is read, ready when it matches the source, otherwise
                    // outdated. A pending migration then downgrades ready to outdated.
                    req.Status = current == null ? "missing" : source.Ccp.Matches(current) ? "ready" : "outdated";
                    if (req.Status == "ready" && HubControlPanelMigration.IsPending(root, cancel)) req.Status = "outdated";
                    // For outdated, the detail separates a matching add-on that still needs
                    // migration from an add-on of another version.
                    req.Detail = req.Status == "ready" ? "Norrimex Control Panel " + source.Ccp.Version + " is up to date." : req.Status == "missing" ? "Norrimex Control Panel is required for this client." : (current != null && source.Ccp.Matches(current) ? "Update to finish migrating the old CCP add-on and settings." : "Update Norrimex Control Panel to " + source.Ccp.Version + ".");
                    continue;
                }
                string path = FileAt(root, req.Path);
                bool exists = File.Exists(path), isExe = string.Equals(req.Path, "WoW.exe", StringComparison.OrdinalIgnoreCase);
                Action<long, long> fileProgress = isExe ? Stage(progress, 50, 70, "Checking client WoW.exe") : Stage(progress, 70, 90, "Checking client patch-3.MPQ");
                string actual = exists ? HashFile(path, cancel, fileProgress) : null;
                // A missing file still fills its progress slice, so the bar does not stall below
                // the next stage.
                if (!exists && fileProgress != null) fileProgress(1, 1);
                bool match = actual != null && string.Equals(actual, expected[req.Path], StringComparison.OrdinalIgnoreCase);
                // An executable that is not an exact match still counts as ready when
                // TryInspectLocalPreview accepts it. That inspection also fills applied with the
                // tweaks it found.
                if (isExe && exists)
                {
                    progress?.Invoke(70, "Checking optional EXE settings");
                    using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        exeTweaksAvailable = HubExecutableTweaks.TryInspectLocalPreview(stream, expectedExe, out applied, out tweakReason);
                    if (!match) match = exeTweaksAvailable;
                }
                req.Status = !exists ? "missing" : match ? "ready" : "outdated";
                // The ready text tells an exact copy apart from the pinned executable carrying
                // optional tweaks.
                req.Detail = !exists ? "Missing from this client." : match ? (isExe && actual != null && !string.Equals(actual, expectedExe, StringComparison.OrdinalIgnoreCase) ? "Required local version verified with optional tweaks." : "Matches the selected local Vanilla client.") : "Use Update to copy the selected local Vanilla version.";
            }
            progress?.Invoke(100, "Verification complete");
            bool canLaunch = reqs.All(delegate (HubRequirement item) { return item.Status == "ready"; });
            // Only computed when the caller passes a selection and the executable could be
            // inspected. Comparing as sets ignores order and duplicates: desired {a, b} against
            // applied {b, a} is not pending.
            bool configPending = desired != null && exeTweaksAvailable && !new HashSet<string>(HubExecutableTweaks.ValidateSelection(desired, supported), StringComparer.Ordinal).SetEquals(applied);
            // VerifiedRoot is set only when every requirement is ready, so a non-null value means
            // the folder passed this check.
            return new HubCheckResult {
                CanLaunch = canLaunch, UpdateAvailable = !canLaunch || configPending, VerifiedRoot = canLaunch ? root : null,
                Requirements = reqs, TweaksAvailable = exeTweaksAvailable, AppliedTweaks = applied, SupportedTweaks = supported, ConfigurationPending = configPending, TweakReason = exeTweaksAvailable ? "Optional changes keep the required executable verified." : tweakReason,
                Summary = canLaunch ? "This client matches the local Vanilla reference." : "Update required.",
                Detail = canLaunch ? "Local development preview; no signed player release was installed." : null
            };
        }

        /// <summary>
        /// Steps: validate the source, refuse overlapping folders, take the install lock,
        /// re-validate, stage copies and check their hashes, swap them in, migrate, verify, and
        /// apply tweaks. Any failure after the swap begins is rolled back in reverse order.
        /// </summary>
        internal HubCheckResult Update(string folder, CancellationToken cancel, IEnumerable<string> desired = null)
        {
            SourceSnapshot source = ValidateSource(cancel);
            string sourceCopy = source.Root;
            string target = HubLibrary.ValidateFolder(folder, null);
            // Appending the separator keeps sibling names apart: "D:\Wow" and "D:\Wow2" do not
            // overlap, but "D:\Wow" and "D:\Wow\Sub" do.
            if (target.StartsWith(sourceCopy + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || sourceCopy.StartsWith(target + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The reference and target client folders overlap.");
            // When the target is the reference itself there is nothing to copy, so only the check
            // result is returned.
            if (string.Equals(target, sourceCopy, StringComparison.OrdinalIgnoreCase)) return CheckCore(target, cancel, desired);
            RefusePending(target); string reason;
            using (InstallLock installLock = InstallLock.TryAcquire(target, out reason))
            {
                if (installLock == null) throw new IOException(reason);
                if (GameProcess.IsRunningFrom(target, out reason)) throw new IOException(reason ?? "Close the game before updating this client.");
                // The source is re-validated after the lock is held, which catches a control panel
                // change between the first validation and now.
                SourceSnapshot after = ValidateSource(cancel);
                if (!source.Ccp.Matches(after.Ccp)) throw new IOException("The local Vanilla CCP source changed during the update.");
                HubCheckResult current = CheckCore(target, cancel, desired);
                // With no selection from the caller, the tweaks already applied are kept, so a
                // freshly copied executable gets them back.
                IEnumerable<string> desiredOptions = desired ?? (current.TweaksAvailable ? current.AppliedTweaks : null);
                if (current.CanLaunch)
                {
                    // The executable is already verified, so only the optional settings are
                    // applied. The result is read from the fresh check, not from configReason.
                    if (current.ConfigurationPending)
                    {
                        string configReason;
                        HubOptionalUpdate.ApplyLocalPreview(target, installLock, expectedExe, desired, cancel, out configReason);
                    }
                    return CheckCore(target, cancel, desired);
                }
                // A UTC timestamp plus a GUID keeps the names of two backups in the same second
                // apart.
                string backup = Path.Combine(InstallLock.DirectoryFor(target), "local-preview", "backup-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                if (!FileSystemGuard.WalkIsClean(target, backup, out reason)) throw new IOException(reason);
                Directory.CreateDirectory(backup);
                // The executable and patch are chosen by requirement id, while the control panel
                // is compared again by reading the target add-on directly.
                bool needsExe = current.Requirements.Any(delegate (HubRequirement item) { return item.Id == "executable" && item.Status != "ready"; });
                bool needsPatch = current.Requirements.Any(delegate (HubRequirement item) { return item.Id == "patch" && item.Status != "ready"; });
                bool needsCcp = !source.Ccp.Matches(HubRequiredCcp.Read(target, cancel, false, null));
                var copies = new List<CopyEntry>();
                if (needsExe) copies.Add(new CopyEntry(FileAt(sourceCopy, "WoW.exe"), FileAt(target, "WoW.exe"), Path.Combine(backup, "WoW.exe.new"), Path.Combine(backup, "WoW.exe.before"), expectedExe));
                if (needsPatch) copies.Add(new CopyEntry(FileAt(sourceCopy, "Data/patch-3.MPQ"), FileAt(target, "Data/patch-3.MPQ"), Path.Combine(backup, "patch-3.MPQ.new"), Path.Combine(backup, "patch-3.MPQ.before"), expectedPatch));
                string addonRoot = FileAt(target, "Interface/AddOns/NorrimexControlPanel"), stagedAddon = Path.Combine(backup, "NorrimexControlPanel.new"), oldAddon = Path.Combine(backup, "NorrimexControlPanel.before");
                // These flags and the flags on each CopyEntry record which moves really happened,
                // so rollback undoes only those.
                bool movedOldAddon = false, movedNewAddon = false; HubControlPanelMigration.MovedLegacy migration = null;
                try
                {
                    // Staging phase: each file is copied into the backup folder and hashed against
                    // its pin before anything in the client is touched. Read-only is cleared so
                    // the placed file can later be moved or deleted.
                    foreach (CopyEntry copy in copies)
                    {
                        cancel.ThrowIfCancellationRequested();
                        File.Copy(copy.Source, copy.Staged);
                        if (!string.Equals(Hashing.Sha256File(copy.Staged), copy.Hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("The local Vanilla source changed while it was being copied.");
                        File.SetAttributes(copy.Staged, File.GetAttributes(copy.Staged) & ~FileAttributes.ReadOnly);
                    }
                    if (needsCcp) source.Ccp.CopyFrom(sourceCopy, stagedAddon, cancel);
                    // The source is checked once more after staging, so a control panel that
                    // changed while it was being copied is refused.
                    SourceSnapshot stagedSource = ValidateSource(cancel); if (!source.Ccp.Matches(stagedSource.Ccp)) throw new IOException("The local Vanilla CCP source changed during the update.");
                    // Swap phase: each file is re-checked right before it is touched, the old file
                    // goes to the backup folder, and then the staged file moves in. The flags are
                    // set right after each move for rollback.
                    foreach (CopyEntry copy in copies)
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (!FileSystemGuard.WalkIsClean(target, copy.Target, out reason)) throw new IOException(reason);
                        if (GameProcess.IsRunningFrom(target, out reason)) throw new IOException(reason ?? "The game started during the update.");
                        if (File.Exists(copy.Target)) { File.Move(copy.Target, copy.Backup); copy.OldMoved = true; }
                        File.Move(copy.Staged, copy.Target); copy.NewMoved = true;
                    }
                    if (needsCcp)
                    {
                        cancel.ThrowIfCancellationRequested();
                        if (!FileSystemGuard.WalkIsClean(target, addonRoot, out reason)) throw new IOException(reason);
                        if (GameProcess.IsRunningFrom(target, out reason)) throw new IOException(reason ?? "The game started during the update.");
                        // A plain file at the add-on path cannot be moved aside as a folder, so
                        // the update stops here.
                        if (File.Exists(addonRoot)) throw new IOException("A file blocks the required CCP folder.");
                        Directory.CreateDirectory(Path.GetDirectoryName(addonRoot));
                        if (Directory.Exists(addonRoot)) { Directory.Move(addonRoot, oldAddon); movedOldAddon = true; }
                        Directory.Move(stagedAddon, addonRoot); movedNewAddon = true;
                    }
                    // Migration runs after the new add-on is in place, and the handle it returns
                    // lets rollback restore the legacy files.
                    migration = HubControlPanelMigration.Apply(target, cancel);
                    // Checked without a tweak selection, so only the required files decide; a
                    // failure here goes to rollback.
                    if (!CheckCore(target, cancel).CanLaunch) throw new IOException("The copied local Vanilla files did not pass final verification.");
                    // A freshly copied executable has the pinned bytes with no tweaks, so the
                    // selection is applied again when the executable was replaced or settings were
                    // pending.
                    if (desiredOptions != null && (needsExe || current.ConfigurationPending))
                    {
                        string configReason;
                        HubOptionalUpdate.ApplyLocalPreview(target, installLock, expectedExe, desiredOptions, cancel, out configReason);
                    }
                    // GameCache.ClearWdb runs only when patch-3.MPQ was replaced.
                    if (needsPatch) GameCache.ClearWdb(target);
                    return CheckCore(target, cancel, desired);
                }
                catch
                {
                    // Undoes the steps in reverse order: migration, then the add-on folder, then
                    // the files from last to first. Each step has its own try, so one failure does
                    // not skip the rest. A failed rollback replaces the original error with one
                    // naming the backup folder; otherwise the original exception is rethrown.
                    bool rollbackFailed = false;
                    try { if (migration != null) migration.Restore(); } catch { rollbackFailed = true; }
                    try
                    {
                        // The rejected new add-on is moved into the backup folder rather than
                        // deleted.
                        if (movedNewAddon && Directory.Exists(addonRoot)) Directory.Move(addonRoot, Path.Combine(backup, "NorrimexControlPanel.failed"));
                        if (movedOldAddon && Directory.Exists(oldAddon)) Directory.Move(oldAddon, addonRoot);
                    }
                    catch { rollbackFailed = true; }
                    foreach (CopyEntry copy in Enumerable.Reverse(copies.AsEnumerable()))
                    {
                        try
                        {
                            // The new file is removed before the old one returns, because
                            // File.Move fails when the target already exists.
                            if (copy.NewMoved && File.Exists(copy.Target)) File.Delete(copy.Target);
                            if (copy.OldMoved && File.Exists(copy.Backup)) File.Move(copy.Backup, copy.Target);
                            if (File.Exists(copy.Staged)) File.Delete(copy.Staged);
                        }
                        catch { rollbackFailed = true; }
                    }
                    if (rollbackFailed) throw new IOException("The local update failed and rollback needs attention. Preserved files are in " + backup);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs a full Check first, then repeats the verification under the install lock while
        /// keeping every verified file open with FileShare.Read. Other opens for writing are
        /// refused until the handles close in finally, after the game process has been started.
        /// </summary>
        internal HubLaunchResult Launch(string folder, CancellationToken cancel, HubSavedLogin.Plan login = null)
        {
            HubCheckResult check = Check(folder, cancel);
            if (!check.CanLaunch) return new HubLaunchResult { Summary = check.Summary, Detail = check.Detail };
            string root = HubLibrary.ValidateFolder(folder, null), reason;
            using (InstallLock installLock = InstallLock.TryAcquire(root, out reason))
            {
                if (installLock == null) throw new IOException(reason);
                List<FileStream> locks = new List<FileStream>();
                try
                {
                    SourceSnapshot source = ValidateSource(cancel); HubRequiredCcp installed = HubRequiredCcp.Read(root, cancel, false, null);
                    if (!source.Ccp.Matches(installed)) throw new IOException("CCP changed after the check.");
                    if (HubControlPanelMigration.IsPending(root, cancel)) throw new IOException("The old CCP add-on or saved settings still need migration.");
                    // The two pinned files are checked the same way as in CheckCore, with the same
                    // allowance for a tweaked executable.
                    var governed = new[] { new { Path = "WoW.exe", Hash = expectedExe }, new { Path = "Data/patch-3.MPQ", Hash = expectedPatch } };
                    foreach (var item in governed)
                    {
                        FileStream stream = new FileStream(FileAt(root, item.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
                        locks.Add(stream);
                        using (SHA256 hash = SHA256.Create())
                        {
                            bool exact = string.Equals(Hashing.ToHex(hash.ComputeHash(stream)), item.Hash, StringComparison.OrdinalIgnoreCase);
                            if (!exact && string.Equals(item.Path, "WoW.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                List<string> tweakIds;
                                string tweakReason;
                                exact = HubExecutableTweaks.TryInspectLocalPreview(stream, expectedExe, out tweakIds, out tweakReason);
                            }
                            if (!exact) throw new IOException("A local Vanilla client file changed after the check: " + item.Path);
                        }
                    }
                    // Every file listed in the source add-on is hashed in the target's add-on
                    // folder, using the same manifest key as the relative path.
                    var entries = source.Ccp.Files;
                    foreach (KeyValuePair<string, string> entry in entries)
                    {
                        cancel.ThrowIfCancellationRequested();
                        FileStream stream = new FileStream(FileAt(root, "Interface/AddOns/NorrimexControlPanel/" + entry.Key), FileMode.Open, FileAccess.Read, FileShare.Read);
                        locks.Add(stream);
                        using (SHA256 hash = SHA256.Create()) { if (!string.Equals(Hashing.ToHex(hash.ComputeHash(stream)), entry.Value, StringComparison.OrdinalIgnoreCase)) throw new IOException("CCP changed after the check: " + entry.Key); }
                    }
                    cancel.ThrowIfCancellationRequested();
                    // These checks come last, just before the start, with every verified file
                    // still held open.
                    if (GameProcess.IsRunningFrom(root, out reason)) throw new IOException(reason ?? "This client is already running.");
                    if (!HubSavedLogin.ValidateForLaunch(login, root, null, typeof(HubLocalPreviewSource).Assembly.GetName().Version, out reason)) throw new IOException(reason);
                    string launched; Process process;
                    // Reaching this call without a Process object is treated as a failure, even if
                    // the start reported success.
                    if (!GameLaunch.TryStartPrepared(root, out reason, out launched, out process) || process == null) throw new IOException(reason ?? "Windows did not return a game process.");
                    return new HubLaunchResult { Started = true, Process = process, Summary = "World of Warcraft started from the local Vanilla preview.", Detail = launched };
                }
                finally { foreach (FileStream stream in locks) stream.Dispose(); }
            }
        }

        /// <summary>
        /// Canonical source root and control panel data from one ValidateSource call.
        /// </summary>
        private sealed class SourceSnapshot
        {
            internal readonly string Root; internal readonly HubRequiredCcp Ccp;
            internal SourceSnapshot(string root, HubRequiredCcp ccp) { Root = root; Ccp = ccp; }
        }

        /// <summary>
        /// One file replaced by Update: the source, the client target, the staged copy, where the
        /// old file is parked, and the pinned hash. OldMoved and NewMoved are set during the swap
        /// and read by rollback.
        /// </summary>
        private sealed class CopyEntry
        {
            internal readonly string Source, Target, Staged, Backup, Hash;
            internal bool OldMoved, NewMoved;
            internal CopyEntry(string source, string target, string staged, string backup, string hash) { Source = source; Target = target; Staged = staged; Backup = backup; Hash = hash; }
        }
    }
}
