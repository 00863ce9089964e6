using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Norrimex.Updater
{
    /// <summary>
    /// The leftovers, already worked out, of a launcher update that was cut
    /// short: what has them, what each one means, and what is safe to do.
    ///
    /// It reads the small .norrimex-state records, compares the launcher on
    /// disk against the hashes they recorded, and may delete leftovers that
    /// belong to those records. Anything it cannot account for is left
    /// untouched.
    /// </summary>
    public sealed class PendingBootstrap
    {
        private readonly string _root;
        private readonly string _state;
        private readonly string _launcher;

        private PendingBootstrap(string installRoot, string stateDirectory, string launcherPath)
        {
            _root = installRoot;
            _state = stateDirectory;
            _launcher = launcherPath;
            Messages = new List<string>();
        }

        public PendingVerdict Verdict { get; private set; }
        public string Reason { get; private set; }
        public IList<string> Messages { get; private set; }

        /// <summary>
        /// The handoff of the attempt that is being handed back, or null
        /// when there is none.
        /// </summary>
        public LauncherHandoff Handoff { get; private set; }

        /// <summary>
        /// The phase record itself, or null when there is none. The caller
        /// needs the token and attempt count to keep writing the phase across
        /// the resume rather than starting the count again.
        /// </summary>
        public BootstrapState Record { get; private set; }

        private string PhasePath
        { get { return Path.Combine(_state, "bootstrap-phase.json"); } }
        private string HandoffPath
        { get { return Path.Combine(_state, "handoff.json"); } }
        private string StagedPath
        { get { return Path.Combine(_state, "GarveNia.new"); } }
        private string AckPath
        { get { return Path.Combine(_state, "started.ack"); } }

        public static PendingBootstrap Examine(string installRoot)
        {
            return Examine(installRoot, LauncherSelfUpdate.Running.Invoke());
        }

        public static PendingBootstrap Examine(string installRoot,
                                               string launcherPath)
        {
            if (string.IsNullOrEmpty(installRoot))
                throw new ArgumentNullException("installRoot");

            // The launcher path is resolved once here, and every hash comparison and hand-back
            // uses it.
            PendingBootstrap found = new PendingBootstrap(
                installRoot, LauncherSelfUpdate.StateDirectory(installRoot),
                LauncherFor(installRoot, launcherPath));
            found.Verdict = found.Look();
            return found;
        }

        private PendingVerdict Look()
        {
            // With no state directory there is nothing to read, so nothing is deleted.
            if (!Directory.Exists(_state)) return PendingVerdict.None;

            string problem;
            BootstrapState record;
            // An unreadable phase record is Damaged and nothing is removed. A successful read can
            // still yield a null record, which is handled below.
            if (!BootstrapState.TryRead(PhasePath, out record, out problem))
            {
                Reason = problem;
                return PendingVerdict.Damaged;
            }
            Record = record;
            // Handoff problems are fatal only while the record is in a non-terminal phase.
            // Otherwise the handoff is just residue.
            bool unfinished = record != null && !IsTerminal(record.Phase);

            LauncherHandoff handoff = null;
            if (File.Exists(HandoffPath))
            {
                handoff = LauncherHandoff.Peek(HandoffPath, out problem);
                if (handoff == null && unfinished)
                {
                    Reason = "the handoff for an unfinished launcher update could not be read: " + problem;
                    return PendingVerdict.Damaged;
                }
                if (handoff != null && unfinished
                    && !HandoffOrigin.Agrees(handoff, HandoffPath, _root, _launcher, out problem))
                {
                    Reason = "an unfinished launcher update does not belong to this installation: " + problem;
                    return PendingVerdict.Damaged;
                }
            }
            Handoff = handoff;

            if (record == null)
            {
                // With no record, everything including the phase files is removed. None is
                // returned when nothing was actually deleted.
                if (!RemoveResidue(true)) return PendingVerdict.None;
                Messages.Add("removed leftovers from a finished launcher update");
                return PendingVerdict.Tidied;
            }
            if (record.Phase == BootstrapPhase.Acknowledged)
            {
                // Tidied is reported whether or not any file was actually deleted.
                RemoveResidue(true);
                Messages.Add("tidied up after a launcher update that had already reported healthy");
                return PendingVerdict.Tidied;
            }
            if (record.Phase == BootstrapPhase.RolledBack)
            {
                // The launcher completed its own rollback but its clean-up was
                // interrupted. Confirm the old build is in place, then tidy up.
                if (!TargetIsPrevious(record, out problem))
                {
                    Reason = problem;
                    Messages.Add("a launcher update recorded as undone could not be confirmed, so nothing was changed");
                    return PendingVerdict.Unresolved;
                }
                // The phase record is kept, so the RolledBack record stays as the terminal marker.
                RemoveResidue(false);
                return PendingVerdict.RolledBack;
            }

            // Without a handoff there is nothing to compare and nothing to
            // vouch for, so only the clean interruption case is decided and
            // the rest is left untouched.
            if (handoff == null)
            {
                // Deciding this requires both Started and a launcher on disk that hashes to the
                // recorded previous build.
                if (record.Phase == BootstrapPhase.Starting
                    && TargetIsPrevious(record, out problem))
                {
                    // The record is retired before residue is removed. If that write fails,
                    // nothing is deleted.
                    if (!Retire(record, out problem))
                    {
                        Reason = problem;
                        return PendingVerdict.Unresolved;
                    }
                    RemoveResidue(false);
                    Messages.Add("a launcher update was cut off before it began");
                    return PendingVerdict.RolledBack;
                }
                Reason = record.Phase == BootstrapPhase.Starting
                    ? "a launcher update was cut off before it began and what it left cannot be confirmed: " + problem
                    : "an unfinished launcher update has lost the handoff that describes it";
                Messages.Add("an unfinished launcher update could not be confirmed, so nothing was changed");
                return PendingVerdict.Unresolved;
            }

            // Missing tokens are compared as empty strings.
            if (!Hashing.ConstantTimeEquals(record.Token ?? "", handoff.Token ?? ""))
            {
                // A started record whose handoff belongs to another attempt
                // is a crash before the new handoff was written.
                if (record.Phase == BootstrapPhase.Starting)
                {
                    if (!TargetIsPrevious(record, out problem))
                    {
                        Reason = problem;
                        Messages.Add("a launcher update was cut off and what it left cannot be confirmed");
                        return PendingVerdict.Unresolved;
                    }
                    // The launcher on disk is still the previous one, so
                    // there is nothing to undo.
                    if (!Retire(record, out problem))
                    {
                        Reason = problem;
                        return PendingVerdict.Unresolved;
                    }
                    RemoveResidue(false);
                    Messages.Add("a launcher update was cut off before it began");
                    return PendingVerdict.RolledBack;
                }
                Reason = "the launcher update record and its handoff belong to different attempts";
                return PendingVerdict.Damaged;
            }

            // After three counted hand-backs the attempt is not resumed again.
            if (record.Attempt >= LauncherSelfUpdate.MaxAttempts)
            {
                string onDisk = HashOrNull(TargetPath());
                // If the new build is on disk, it is left in place rather than undone without
                // confirmation.
                if (onDisk != null && Hashing.ConstantTimeEquals(onDisk, handoff.Sha256 ?? ""))
                {
                    Reason = "a new launcher was installed but never reported a healthy start after "
                             + record.Attempt + " attempts";
                    Messages.Add("an installed launcher update was never confirmed, so nothing was changed");
                    return PendingVerdict.Unresolved;
                }
                if (!TargetIsPrevious(record, out problem))
                {
                    Reason = problem;
                    Messages.Add("a launcher update ran out of attempts and what it left cannot be confirmed");
                    return PendingVerdict.Unresolved;
                }
                if (!Retire(record, out problem))
                {
                    Reason = problem;
                    return PendingVerdict.Unresolved;
                }
                RemoveResidue(false);
                Messages.Add("a launcher update was given up on after " + record.Attempt + " attempts");
                return PendingVerdict.RolledBack;
            }

            // The tokens agree, the phase is not terminal, and fewer than three attempts have been
            // counted.
            return PendingVerdict.Resume;
        }

        /// <summary>
        /// Starts the bootstrapper beside the launcher against the handoff
        /// the previous attempt left. On a refusal the attempt is left
        /// exactly as it was; on a success the attempt is counted.
        /// </summary>
        public bool HandBack(out string reason)
        {
            Process started;
            bool ok = HandBack(Process.GetCurrentProcess().Id, out started, out reason);
            // This overload owns the Process handle and disposes it. The internal overload hands
            // it to the caller.
            if (started != null) started.Dispose();
            return ok;
        }

        internal bool HandBack(int parentProcessId, out Process started, out string reason)
        {
            started = null;
            reason = null;
            if (Verdict != PendingVerdict.Resume)
            {
                reason = "there is no unfinished launcher update to hand back";
                return false;
            }

            string bootstrapper = HandoffOrigin.BootstrapBeside(_launcher);
            if (bootstrapper == null)
            {
                reason = "the running launcher could not identify itself, so the update cannot be resumed";
                return false;
            }
            // Checked again at hand-back, since the files may have changed after Examine.
            if (!HandoffOrigin.Agrees(Handoff, HandoffPath, _root, _launcher, out reason)) return false;
            if (!File.Exists(bootstrapper))
            {
                reason = "the bootstrapper is missing beside the launcher, so the update cannot be resumed";
                return false;
            }

            // The pre-increment count is kept so every failure path below can restore it.
            int attempt = Record.Attempt;
            try
            {
                // The incremented count is written to disk before anything starts. The in-memory
                // count changes only after that write succeeds.
                BootstrapState.Write(PhasePath, Record.Phase, Record.Token, Record.Sha256, Record.Attempt + 1, Record.PreviousSha256);
                Record.Attempt += 1;
                // The handoff is rewritten with this process's id before the bootstrapper starts.
                Handoff.ParentProcessId = parentProcessId;
                Handoff.Write(HandoffPath);
            }
            catch (Exception ex)
            {
                reason = "could not record the resumed launcher update: " + ex.Message;
                Uncount(attempt);
                return false;
            }

            try
            {
                started = Process.Start(LauncherSelfUpdate.PrepareStart.Invoke(bootstrapper, HandoffPath, Handoff.Token, _state));
                // Process.Start can return null without throwing when no new process is created.
                // That also counts as a failed start.
                if (started == null)
                {
                    reason = "could not start the bootstrapper";
                    Uncount(attempt);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                reason = "could not start the bootstrapper: " + ex.Message;
                Uncount(attempt);
                return false;
            }
        }

        // An attempt that never started does not consume the retry, so its
        // count is put back. Best effort.
        private void Uncount(int attempt)
        {
            // If this write fails, both the disk and Record keep the incremented count.
            try
            {
                BootstrapState.Write(PhasePath, Record.Phase, Record.Token, Record.Sha256, attempt, Record.PreviousSha256);
                Record.Attempt = attempt;
            }
            catch (Exception) { }
        }

        private static string LauncherFor(string installRoot, string running)
        {
            // Only a launcher that stands at the root being examined is used;
            // anything else falls back to the launcher in the install directory.
            if (!string.IsNullOrEmpty(running))
            {
                try
                {
                    // If GetFullPath throws, this falls back to the launcher in the install root.
                    string directory = Path.GetDirectoryName(Path.GetFullPath(running));
                    if (directory != null
                        && FileSystemGuard.SameDirectory(directory, installRoot))
                        return running;
                }
                catch (Exception) { }
            }
            return Path.Combine(installRoot, "GarveNia.exe");
        }

        private string TargetPath()
        {
            return _launcher;
        }

        // Provenance that needs no network: the launcher on disk is the one
        // the update recorded as being there before.
        private bool TargetIsPrevious(BootstrapState record, out string problem)
        {
            problem = null;
            // Without a recorded previous hash, it cannot be proven that nothing changed.
            if (string.IsNullOrEmpty(record.PreviousSha256))
            {
                problem = "the update record does not say which launcher was here before, so it cannot be shown that nothing changed";
                return false;
            }
            // A launcher that cannot be read is treated the same as a missing one.
            string onDisk = HashOrNull(TargetPath());
            if (onDisk == null)
            {
                problem = "there is no launcher at the expected path, so it cannot be shown that nothing changed";
                return false;
            }
            if (!Hashing.ConstantTimeEquals(onDisk, record.PreviousSha256))
            {
                problem = "the launcher on disk is neither the new build nor the one that was here before it";
                return false;
            }
            return true;
        }

        private static bool IsTerminal(BootstrapPhase phase)
        {
            return phase == BootstrapPhase.Acknowledged || phase == BootstrapPhase.RolledBack;
        }

        // A finished attempt stops reading as unfinished to every later launch
        // and to the next update, which is what looks for an unterminated one.
        private bool Retire(BootstrapState record, out string problem)
        {
            problem = null;
            try
            {
                // The file is written first, so Record never claims a phase the disk does not
                // hold.
                BootstrapState.Write(PhasePath, BootstrapPhase.RolledBack, record.Token, record.Sha256, record.Attempt, record.PreviousSha256);
                record.Phase = BootstrapPhase.RolledBack;
                return true;
            }
            catch (Exception ex)
            {
                problem = "the finished launcher update could not be closed off: " + ex.Message;
                return false;
            }
        }

        private bool RemoveResidue(bool includingRecord)
        {
            bool removed = false;
            // Only these deletions count toward the result. A leftover handoff .new file is
            // removed but not reported.
            foreach (string path in new[] { StagedPath, AckPath, HandoffPath })
                removed |= TryDelete(path);
            TryDelete(HandoffPath + ".new");
            if (includingRecord)
            {
                removed |= TryDelete(PhasePath);
                removed |= TryDelete(PhasePath + ".new");
                // Cleared so the properties never describe files that have just been deleted.
                Record = null;
                Handoff = null;
            }
            return removed;
        }

        private static bool TryDelete(string path)
        {
            try
            {
                // Returns false both when the file is absent and when deletion fails.
                if (!File.Exists(path)) return false;
                File.Delete(path);
                return true;
            }
            catch (Exception) { return false; }
        }

        private static string HashOrNull(string path)
        {
            // Read errors yield null, the same as a missing file.
            try { return File.Exists(path) ? Hashing.Sha256File(path) : null; }
            catch (Exception) { return null; }
        }
    }
}
