using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Norrimex.Updater
{
    /// <summary>
    /// Puts a client back the way it was after an update that was removed from
    /// the release list while the install was still mid-update.
    /// </summary>
    /// <remarks>
    /// <para>
    /// An update leaves, under <c>AppData\Local\NorrimexClient\transactions</c>,
    /// a record naming everything it intended to change and a backup of what was
    /// there before. If that update disappears from the list before it finishes,
    /// the app can reach nothing to undo it, and every run reports a missing
    /// intent and refuses to play, for ever. This is the way back.
    /// </para>
    /// <para>
    /// The record is what decides: only files the interrupted update was allowed
    /// to change are touched, each only if it is still the exact file the update
    /// wrote, and game folders are never deleted. The update in progress is
    /// recognised by belonging to the install being repaired, not by being the
    /// newest update.
    /// </para>
    /// </remarks>
    public static class BackupRescue
    {
        public sealed class Result
        {
            /// <summary>
            /// Messages is never null afterwards, so callers can list it without a check.
            /// </summary>
            internal Result(bool rescued, string summary, IList<string> messages)
            {
                Rescued = rescued;
                Summary = summary;
                Messages = messages ?? new List<string>();
            }

            public bool Rescued { get; private set; }
            public string Summary { get; private set; }
            public IList<string> Messages { get; private set; }
        }

        /// <summary>
        /// Restore every backup left by an update whose intent is still here.
        /// </summary>
        public static Result PutBack(string installRoot, CancellationToken cancel)
        {
            List<string> log = new List<string>();
            if (string.IsNullOrEmpty(installRoot))
                return new Result(false, "No folder to repair.", log);

            // The records sit under this install's own lock folder, so only updates begun on this
            // installRoot are found here.
            string transactions = Path.Combine(InstallLock.DirectoryFor(installRoot), "transactions");
            string[] records;
            try
            {
                if (!Directory.Exists(transactions))
                    return new Result(false, "There is no interrupted update to undo.", log);
                records = Directory.GetDirectories(transactions);
            }
            catch (Exception ex)
            {
                log.Add(ex.Message);
                return new Result(false, "The update records could not be read.", log);
            }

            string blocker;
            // Checked before anything is counted or cleared, so a refusal for a running game
            // leaves every record and marker as it was.
            if (GameProcess.IsRunningFrom(installRoot, out blocker))
            {
                log.Add(blocker);
                return new Result(false, "Close World of Warcraft first, then try again.", log);
            }

            BackupVault vault = new BackupVault(installRoot);

            // Two unfinished updates can only mean somebody has messed with this
            // by hand, and undoing them in the wrong order is the way to make
            // that worse. Refuse, and say what is there.
            List<string> open = new List<string>();
            foreach (string record in records)
            {
                // Only records whose intent reads back count as open. An unreadable one is
                // reported in the loop below and never undone.
                if (TransactionIntent.ReadPublished(record) != null)
                    open.Add(record);
            }
            if (open.Count > 1)
            {
                log.Add("there are " + open.Count + " interrupted updates in this folder, and undoing them in " +
                        "the wrong order would make it worse");
                return new Result(false, "This folder needs somebody to look at it.", log);
            }

            // With at most one readable intent past the check above, this loop rescues no more
            // than one update.
            int rescued = 0;
            foreach (string record in records)
            {
                cancel.ThrowIfCancellationRequested();
                TransactionIntent intent = TransactionIntent.ReadPublished(record);
                if (intent == null)
                {
                    log.Add("an update record in " + Path.GetFileName(record) +
                            " cannot be read, so what it changed is unknown and was left alone");
                    continue;
                }

                // Existing lists ids in ascending order, so this is the highest-numbered
                // generation taken for this release.
                string name = vault.NewestFor(intent.Generation);
                if (name == null)
                {
                    // The record without its backup is the bad state this
                    // detects one tool away. Touch nothing.
                    log.Add("there is no complete backup of what this folder held before update " +
                            intent.Generation);
                    continue;
                }

                BackupSet set = vault.Read(name);
                string uncovered;
                if (!Covers(set, intent, out uncovered))
                {
                    log.Add("the backup of update " + intent.Generation + " does not cover " + uncovered +
                            ", so that update cannot be undone from it");
                    continue;
                }

                // This refusal comes before the markers are cleared, so a world archive update
                // leaves the client exactly as it found it.
                if (set.Records.Any(entry => entry != null && WorldGraphics.IsPath(entry.Path)))
                {
                    log.Add("the world archive update must be finished from its verified release; its backup " +
                            "cannot authorize removing another visual patch");
                    continue;
                }

                // The client markers still say the client is the version this
                // update turned into, and a game driven from there would play a
                // client nobody can repair. That must go before any file does.
                try { new InstalledMark(installRoot).Clear(); }
                catch (Exception ex)
                {
                    log.Add("the record of what is installed could not be cleared: " + ex.Message);
                    return new Result(false, "Your game files were not touched.", log);
                }

                // On failure the record stays and the markers stay cleared. Running this again
                // resumes, because files already matching the backup are skipped.
                RestoreResult r = vault.Restore(name, cancel);
                foreach (string m in r.Messages)
                    log.Add(m);
                if (!r.Ok)
                    return new Result(false, r.Summary, log);

                // The record is removed only after a successful restore. A record that will not go
                // is reported, but still counts as rescued because the files are already back.
                try { ClientPreparationWrites.RemoveTree(record); }
                catch (Exception ex) { log.Add("the update record could not be removed: " + ex.Message); }
                rescued++;
            }

            // Also reached when every record was skipped above; each skip left a message saying
            // why.
            if (rescued == 0)
                return new Result(false, "There was nothing that could be safely undone.", log);
            return new Result(true, "Your game files were put back to how they were before that update.", log);
        }

        /// <summary>
        /// Whether the backup holds a copy of every file the update was
        /// allowed to change — the precondition that makes restoring it safe.
        /// </summary>
        /// <remarks>
        /// Only files the update intended to change are restored, and the
        /// backup was taken of exactly that set. A backup that does not cover
        /// one of them is partial, and restoring from it would put that file
        /// back as something that never existed.
        /// </remarks>
        private static bool Covers(BackupSet set, TransactionIntent intent, out string uncovered)
        {
            uncovered = null;
            if (set == null || set.Records == null)
            {
                uncovered = "anything at all";
                return false;
            }
            HashSet<string> held = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (BackupRecord record in set.Records)
            {
                if (record != null && !string.IsNullOrEmpty(record.Path))
                    held.Add(record.Path);
            }
            foreach (IntentAction action in intent.Actions)
            {
                // Only Fetch actions need a copy, and other kinds are not checked. Paths compare
                // without regard to case, so "Data\x.bin" matches "data\X.BIN".
                if (action == null || action.Kind != PlannedActionKind.Fetch) continue;
                if (!held.Contains(action.Path))
                {
                    uncovered = action.Path;
                    return false;
                }
            }
            return true;
        }
    }
}
