using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>What the sequence amounted to, and how to hand over if it was more than a status.</summary>
    public sealed class SelfUpdateResult
    {
        internal SelfUpdateResult(SelfUpdateOutcome outcome, string summary, IList<string> details)
        {
            Outcome = outcome;
            Summary = summary;
            // Details is never null.
            Details = details ?? new List<string>();
        }

        public SelfUpdateOutcome Outcome { get; private set; }

        public string Summary { get; private set; }

        public IList<string> Details { get; private set; }

        /// <summary>True when the caller must stop using the running binary entirely.</summary>
        public bool MustExit { get { return Outcome == SelfUpdateOutcome.HandedOff; } }
    }

    /// <summary>
    /// Replaces the launcher with the build the release offers, starting from the one that is
    /// already running.
    ///
    /// A launcher cannot overwrite its own executable while it is executing, so this downloads the
    /// new binary into the state folder, checks its size and checksum, writes a handoff and a phase
    /// record, and starts the bootstrapper, which replaces the launcher once this process has
    /// exited and can put the previous one back.
    ///
    /// Any failure before the handoff leaves the current launcher untouched and the phase record
    /// as it was. A release that has rolled back <see cref="MaxAttempts"/> times is not tried again
    /// until a different one is published.
    /// </summary>
    public static class LauncherSelfUpdate
    {
        /// <summary>Where the launcher's own bootstrap state lives, as a folder inside the install's
        /// lock directory.</summary>
        public const string StateFolder = "launcher";

        public const string LockName = "launcher.lock";

        public const string BackupName = "previous";

        /// <summary>The fixed names of the bootstrapper and the launcher executable, respectively.</summary>
        public const string BootstrapExe = "NorrimexBootstrap.exe";
        public const string LauncherExe = "GarveNia.exe";

        /// <summary>Staging and acknowledgement both live inside <see cref="StateFolder"/>.</summary>
        public const string StagedName = "GarveNia.new";

        public const string AckName = "started.ack";

        /// <summary>Which step of the handoff the bootstrapper last completed. One file rather than
        /// one per phase, because what a bootstrapper needs to know is how far the single exchange it
        /// was handed actually got.</summary>
        public const string PhaseName = "bootstrap-phase.json";

        /// <summary>
        /// Counted per release checksum. The fourth try at a release that rolled back three times
        /// is declined.
        /// </summary>
        public const int MaxAttempts = 3;

        /// <summary>The currently running launcher image, held as a delegate so it can be
        /// substituted.</summary>
        internal static Func<string> Running = CurrentExecutablePath;

        /// <summary>How the bootstrapper is started, held as a delegate so it can be substituted.</summary>
        internal static Func<string, string, string, string, ProcessStartInfo> PrepareStart = DefaultStart;

        public static string RunningPath()
        {
            return Running();
        }

        /// <summary>
        /// UseShellExecute must be false for EnvironmentVariables to apply. The token goes there,
        /// leaving only the quoted handoff path on the command line.
        /// </summary>
        private static ProcessStartInfo DefaultStart(string bootstrap, string handoffPath, string token, string workingDirectory)
        {
            return new ProcessStartInfo
            {
                FileName = bootstrap,
                Arguments = Quote(handoffPath),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workingDirectory,
                EnvironmentVariables = { [LauncherHandoff.TokenVariable] = token }
            };
        }

        public static string StateDirectory(string installRoot)
        {
            return Path.Combine(InstallLock.DirectoryFor(installRoot), StateFolder);
        }

        /// <summary>
        /// Attempts to replace the launcher. Safe to call even when there is nothing to do.
        ///
        /// The install lock must already be held, and the release must have been validated by the
        /// caller. The caller still owns turning a <see cref="SelfUpdateOutcome.HandedOff"/> into its
        /// own exit.
        /// </summary>
        public static SelfUpdateResult Run(string installRoot, InstallLock heldLock, ValidatedLauncher release,
            long generation, IFileFetcher fetcher, CancellationToken cancel)
        {
            List<string> details = new List<string>();

            // Checked first, before anything is read or hashed.
            if (heldLock == null || !heldLock.IsHeld)
            {
                return Decline(details, "the install lock is not held, so the launcher will not replace itself");
            }
            // A missing release is not a failure, so it gets its own summary instead of Decline's.
            if (release == null) return new SelfUpdateResult(SelfUpdateOutcome.Declined, "No launcher update offered.", details);

            string running = Running();
            if (running == null)
            {
                return Decline(details, "the running launcher could not identify itself");
            }

            // Only the installed launcher is replaced; a copy elsewhere is refused.
            string refusal;
            if (!HandoffOrigin.IsInstalledLauncher(running, installRoot, out refusal))
            {
                return Decline(details, refusal);
            }

            string runningSha256;
            try
            {
                runningSha256 = Hashing.Sha256File(running);
            }
            catch (Exception failure)
            {
                return Decline(details, "could not hash the running launcher: " + failure.Message);
            }
            // Checked before the phase record is read, so an up-to-date launcher never looks at
            // recovery state.
            if (Hashing.ConstantTimeEquals(runningSha256, release.Sha256))
            {
                return new SelfUpdateResult(SelfUpdateOutcome.AlreadyCurrent, "The launcher is up to date.", details);
            }

            string stateDirectory = StateDirectory(installRoot);
            string stateNote;
            // Any note from the check also counts as a refusal, not only a positive link answer.
            if (FileSystemGuard.IsReparsePoint(stateDirectory, out stateNote) || stateNote != null)
            {
                return Decline(details, "the launcher state folder is a link, so it is refused");
            }
            string phasePath = Path.Combine(stateDirectory, PhaseName);
            BootstrapState previousRecord;
            string previousProblem;
            // A missing record is fine. Only a record that exists but cannot be read blocks the
            // update.
            if (!BootstrapState.TryRead(phasePath, out previousRecord, out previousProblem))
                return Decline(details, "the launcher's own update record is damaged: " + previousProblem);
            int attempt = 1;
            if (previousRecord != null)
            {
                // Only RolledBack and Acknowledged mark a finished exchange. Any other phase means
                // a handoff is still open.
                if (previousRecord.Phase != BootstrapPhase.RolledBack && previousRecord.Phase != BootstrapPhase.Acknowledged)
                {
                    return Decline(details, "a launcher update is still in progress and must be finished first");
                }
                // The attempt count continues only when the same release rolled back. A record of
                // Attempt 3 gives attempt 4, which exceeds MaxAttempts.
                if (previousRecord.Phase == BootstrapPhase.RolledBack &&
                    Hashing.ConstantTimeEquals(previousRecord.Sha256 ?? "", release.Sha256))
                {
                    attempt = previousRecord.Attempt + 1;
                    if (attempt > MaxAttempts)
                    {
                        return Decline(details, string.Format(
                            "launcher {0} could not be installed after {1} attempts, so it will not be tried again until a different one is published",
                            release.Version, previousRecord.Attempt));
                    }
                }
                // A different release is a new attempt rather than a continuation.
            }
            
            try
            {
                // Created only after every read-only check has passed.
                Directory.CreateDirectory(stateDirectory);
            }
            catch (Exception failure)
            {
                return Decline(details, failure.Message);
            }

            string staged = Path.Combine(stateDirectory, StagedName);
            string backup = Path.Combine(stateDirectory, BackupName, LauncherExe);
            string ackPath = Path.Combine(stateDirectory, AckName);

            string bootstrap = HandoffOrigin.BootstrapBeside(running);
            if (bootstrap == null || !File.Exists(bootstrap))
            {
                return Decline(details, "the bootstrapper is missing, so the launcher cannot replace itself");
            }

            string downloaded;
            long downloadedSize;
            try
            {
                // Leftovers from an earlier exchange are cleared first, so the staged file and
                // acknowledgement that follow are this run's.
                if (File.Exists(staged)) File.Delete(staged);
                if (File.Exists(ackPath)) File.Delete(ackPath);
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                fetcher.Fetch(release.Url, staged, release.Size, null, cancel);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller instead of becoming a Declined result.
                throw;
            }
            catch (Exception failure)
            {
                return Decline(details, "could not download the new launcher: " + failure.Message);
            }

            try
            {
                // Size and checksum are checked again on the file as written, whatever the fetcher
                // verified.
                downloadedSize = new FileInfo(staged).Length;
                downloaded = Hashing.Sha256File(staged);
            }
            catch (Exception failure)
            {
                return Decline(details, "could not check the new launcher: " + failure.Message);
            }
            if (downloadedSize != release.Size)
            {
                return Decline(details, "the new launcher was the wrong size");
            }
            if (!Hashing.ConstantTimeEquals(downloaded, release.Sha256))
            {
                return Decline(details, "the new launcher did not match its checksum");
            }

            LauncherHandoff handoff = new LauncherHandoff
            {
                Token = LauncherHandoff.NewToken(),
                ParentProcessId = Process.GetCurrentProcess().Id,
                TargetPath = running,
                StagedPath = staged,
                BackupPath = backup,
                AckPath = ackPath,
                Sha256 = release.Sha256,
                Size = release.Size,
                Version = release.Version,
                Generation = generation,
                // Where its phase record lives, so the bootstrapper does not have to derive it.
                InstallRoot = installRoot,
                PhasePath = phasePath
            };

            // Checked once more just before anything is written.
            string handoffPath = Path.Combine(stateDirectory, LauncherHandoff.FileName);
            if (!HandoffOrigin.Agrees(handoff, handoffPath, installRoot, running, out refusal))
                return Decline(details, refusal);

            string publishFailure;
            // The previous checksum is the running launcher's, recorded with the new phase.
            if (!Publish(handoff, handoffPath, bootstrap, release.Sha256, attempt, runningSha256,
                stateDirectory, out publishFailure))
            {
                // Nothing has been replaced: the handoff is removed, the staged file lives in the
                // state folder and is cleared on the next run, and the phase record is back exactly
                // as it was (Publish restores it, deletes a record that did not exist, and clears
                // the orphan scratch file) rather than advanced to a phase no process acted on.
                return Decline(details, publishFailure);
            }

            details.Add("handing over to the bootstrapper for version " + release.Version +
                        (attempt > 1 ? " (attempt " + attempt + ")" : ""));
            return new SelfUpdateResult(SelfUpdateOutcome.HandedOff, "Updating the launcher. It will restart on its own.", details);
        }

        /// <summary>
        /// Called once, early, by a process that was started through a launcher handoff. Until this
        /// runs, the bootstrapper treats the handoff as unfinished and will put the previous
        /// launcher back, which is exactly right for a process that dies before it has said it is
        /// running. Best-effort: a write failure is ignored.
        /// </summary>
        public static void Acknowledge(string ackPath, string token)
        {
            try
            {
                // Recreated: this can be the first thing a handed-off launcher does.
                string folder = Path.GetDirectoryName(ackPath);
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                // Flushed to disk so the acknowledgement survives a crash right after it.
                using (FileStream stream = new FileStream(ackPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter message = new StreamWriter(stream))
                {
                    message.Write(token);
                    // The writer is flushed first so the token reaches the FileStream before the
                    // disk flush.
                    message.Flush();
                    stream.Flush(true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Takes the install lock, for callers that enter the updater through a path other than a
        /// handoff.
        /// </summary>
        public static InstallLock AcquireInstallLock(string installRoot, out string reason)
        {
            return InstallLock.TryAcquire(installRoot, out reason);
        }

        /// <summary>
        /// The running process's own executable, resolved from the process rather than trusted from
        /// anything argv carries. Null when the path cannot be found, in which case the self-update
        /// declines and runs nothing.
        /// </summary>
        public static string CurrentExecutablePath()
        {
            // MainModule can throw, for example when access is denied. Any failure gives null.
            try
            {
                using (Process process = Process.GetCurrentProcess())
                    return process.MainModule == null ? null : process.MainModule.FileName;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether some process other than <paramref name="excludeProcessId"/> is running this exact
        /// executable. A check that cannot complete at all answers true, so the image is never
        /// replaced under a live process.
        /// </summary>
        public static bool IsRunningFrom(string exePath, int excludeProcessId)
        {
            // Fails closed: any step that cannot complete answers true.
            string target;
            try { target = Path.GetFullPath(exePath); }
            catch (Exception) { return true; }
            Process[] candidates;
            // Matches by process name without extension. The full path comparison below decides.
            try { candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(target)); }
            catch (Exception) { return true; }
            string directory = Path.GetDirectoryName(target);
            string fileName = Path.GetFileName(target);
            foreach (Process candidate in candidates)
            {
                try
                {
                    // The caller's own process and processes that already exited are ignored.
                    if (candidate.Id == excludeProcessId || candidate.HasExited) continue;
                    string path;
                    try { path = candidate.MainModule == null ? null : candidate.MainModule.FileName; }
                    catch (Exception) { return true; }
                    if (path == null) return true;
                    // Same file name, ignoring case, in the same directory counts as running from
                    // this image.
                    if (string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase) &&
                        FileSystemGuard.SameDirectory(Path.GetDirectoryName(path), directory))
                        return true;
                }
                catch (Exception) { return true; }
                finally { candidate.Dispose(); }
            }
            return false;
        }

        internal static bool StartBootstrap(string bootstrap, string handoffPath, string token, string workingDirectory, out string reason)
        {
            reason = null;
            try
            {
                // Through the prepared start, so file name, arguments, working directory and
                // environment all come from one place.
                using (Process started = Process.Start(PrepareStart(bootstrap, handoffPath, token, workingDirectory)))
                {
                    // Disposing the returned Process releases only the handle. The bootstrapper
                    // keeps running.
                    if (started == null)
                    {
                        reason = "could not start the bootstrapper";
                        return false;
                    }
                }
                return true;
            }
            catch (Exception start)
            {
                reason = "could not start the bootstrapper: " + start.Message;
                return false;
            }
        }

        /// <summary>
        /// Embedded quotes are backslash-escaped. For example, C:\a b\handoff.json becomes "C:\a
        /// b\handoff.json".
        /// </summary>
        internal static string Quote(string value) { return "\"" + value.Replace("\"", "\\\"") + "\""; }

        /// <summary>
        /// Records the reason and returns the single summary every not-applied outcome of
        /// <see cref="Run"/> carries.
        /// </summary>
        private static SelfUpdateResult Decline(IList<string> details, string reason)
        {
            // Empty reasons are dropped so Details holds only real causes.
            if (!string.IsNullOrEmpty(reason)) details.Add(reason);
            return new SelfUpdateResult(SelfUpdateOutcome.Declined, "The launcher could not update itself, so it carried on as it is.", details);
        }

        /// <summary>
        /// Writes the handoff and the phase record and starts the bootstrapper on them. A write or
        /// start failure puts the prior state back (Retract), so no refusal leaves an actionable
        /// record behind.
        /// </summary>
        internal static bool Publish(LauncherHandoff handoff, string handoffPath, string bootstrap,
            string releaseSha256, int attempt, string previousSha256, string workingDirectory,
            out string reason)
        {
            reason = null;
            // Restorable rather than assumed absent: an earlier record must survive a failed publish.
            byte[] prior = null;
            // The prior record is copied before anything is written. If it cannot be read, nothing
            // is written at all.
            if (File.Exists(handoff.PhasePath))
            {
                try { prior = File.ReadAllBytes(handoff.PhasePath); }
                catch (Exception readFailure) { reason = "could not take a copy of the last attempt's record: " + readFailure.Message; return false; }
            }
            try
            {
                handoff.Write(handoffPath);
                // Written after the handoff, so a Starting record never exists without its
                // handoff.
                BootstrapState.Write(handoff.PhasePath, BootstrapPhase.Starting, handoff.Token, releaseSha256, attempt, previousSha256);
            }
            catch (Exception writeFailure)
            {
                Retract(handoff.PhasePath, handoffPath, prior);
                reason = "could not record the launcher update: " + writeFailure.Message;
                return false;
            }
            // StartBootstrap fills reason itself.
            if (!StartBootstrap(bootstrap, handoffPath, handoff.Token, workingDirectory, out reason))
            {
                Retract(handoff.PhasePath, handoffPath, prior);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Puts back whatever recovery state existed before this publish, or removes the record for
        /// a first update, so a record without a started bootstrapper does not exist. The orphan
        /// scratch file a failed record write can leave is cleared here too.
        /// </summary>
        private static void Retract(string phasePath, string handoffPath, byte[] prior)
        {
            // The handoff goes first, so a bootstrapper started later cannot act on it.
            TryDelete(handoffPath);
            bool restored = false;
            // If the restore fails or there was no prior record, the record is deleted rather than
            // left at Starting.
            if (prior != null) try { BootstrapState.WriteRaw(phasePath, prior); restored = true; } catch (Exception) { }
            if (!restored) TryDelete(phasePath);
            // WriteRaw can leave its scratch file behind, and TryRead would otherwise recover it
            // as a live record.
            TryDelete(phasePath + ".new");
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }
    }
}
