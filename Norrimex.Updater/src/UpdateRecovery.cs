/*
 * Finishes or clears interrupted update transactions kept under the install lock's "transactions"
 * folder. Run reads each transaction's record and removes folders that are unreadable without a
 * commit marker, already completed, or never committed. It blocks when a committed record cannot
 * be tied to the accepted manifest hash, generation or signed shape. RollForward then guards each
 * target, retires removed files, skips targets that already match, re-stages damaged copies
 * through Refetch and replaces the rest. Confirm rechecks every action and clears the game cache
 * when the patch changed. Outcomes from several transactions are ranked by Severity, and the worst
 * one is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Norrimex.Updater
{
    // Finishes or tidies up an update that was interrupted, before anything new runs.
    //
    // Every action that reached Committing is replayed from its staged copy. A staged copy is used
    // only if it still matches its recorded size and hash. If a record can be read but the copy it
    // points at is gone or damaged and this session says where the file may be downloaded from, the
    // file is downloaded again and checked again.
    public static class UpdateRecovery
    {
        /// <summary>
        /// Passes generation 0 to the main overload. Its generation comparison only runs when
        /// acceptedGeneration is above zero, so this overload never blocks on a generation
        /// mismatch.
        /// </summary>
        public static RecoveryResult Run(string installRoot, string acceptedManifestSha256, ValidatedManifest accepted, IFileFetcher fetcher, CancellationToken cancel)
        {
            return Run(installRoot, acceptedManifestSha256, 0, accepted, fetcher, cancel);
        }

        /// <summary>
        /// A record-level mismatch returns Blocked at once and leaves later transaction folders
        /// untouched. Roll-forward results that are not Completed are only collected, and the worst
        /// of them is returned after the loop.
        /// </summary>
        public static RecoveryResult Run(
            string installRoot,
            string acceptedManifestSha256,
            long acceptedGeneration,
            ValidatedManifest accepted,
            IFileFetcher fetcher,
            CancellationToken cancel,
            SharedPayloadCache sharedPayloads = null)
        {
            // An empty string is rejected with the same exception as null.
            if (string.IsNullOrEmpty(installRoot)) throw new ArgumentNullException("installRoot");
            List<string> messages = new List<string>();
            string transactions = Path.Combine(InstallLock.DirectoryFor(installRoot), "transactions");
            if (!Directory.Exists(transactions)) {
                // With no transactions folder there is nothing interrupted, so the messages list
                // is returned empty.
                return new RecoveryResult(RecoveryOutcome.NothingToDo, "Nothing to repair.", null, messages, true);
            }
            string[] pending;
            try {
                // The tree check runs before listing. Any failure in either call, including an
                // exception from the listing itself, becomes a Blocked result instead of
                // propagating to the caller.
                ClientPreparationWrites.CheckTree(transactions);
                pending = Directory.GetDirectories(transactions);
            }
            catch (Exception error) {
                messages.Add(error.Message);
                return new RecoveryResult(RecoveryOutcome.Blocked, "Could not check for an interrupted update.", null, messages, !ClientPreparationWrites.Tracks(transactions));
            }
            RecoveryResult outcome = null;
            bool completedAny = false;
            foreach (string directory in pending) {
                // A null result means the record could not be read. It is then judged only by
                // whether the commit-started marker file exists in the folder.
                TransactionIntent intent = TransactionIntent.ReadPublished(directory);
                if (intent == null) {
                    // No readable record. Without a commit marker this leftover never started
                    // installing anything, so it is removed.
                    if (File.Exists(Path.Combine(directory, "commit-started"))) {
                        // With the marker present, some files may already have been replaced under
                        // an unknown record. Recovery stops for every remaining transaction rather
                        // than guessing.
                        messages.Add("an interrupted update left an unreadable record in " + Path.GetFileName(directory));
                        return new RecoveryResult(RecoveryOutcome.Blocked, "An interrupted update cannot be repaired automatically. Your files are in the backup folder.", null, messages, true);
                    }
                    messages.Add("removed unfinished download folder " + Path.GetFileName(directory));
                    Discard(directory);
                    continue;
                }
                // A record marked complete only needs its folder cleared. Confirm already ran for
                // it, or it was marked complete at the point reached after a successful
                // RollForward.
                if (intent.Completed) {
                    messages.Add("removed a finished update's leftovers");
                    Discard(directory);
                    continue;
                }
                // Without a commit start, no target was touched, so dropping the staged copies
                // loses nothing installed.
                if (!intent.CommitStarted) {
                    messages.Add("removed staged files from an update that never started installing");
                    Discard(directory);
                    continue;
                }
                // Any committed transaction is blocked when no accepted hash is given or the
                // record has none. The hashes are compared in constant time. The generation must
                // also match, but only when a positive generation was supplied; for example,
                // accepted 7 against a record of 6 blocks.
                if (string.IsNullOrEmpty(acceptedManifestSha256)
                        || string.IsNullOrEmpty(intent.ManifestSha256)
                        || !Hashing.ConstantTimeEquals(acceptedManifestSha256, intent.ManifestSha256)
                        || (acceptedGeneration > 0 && intent.Generation != acceptedGeneration)) {
                    messages.Add("an interrupted update refers to a release this folder no longer accepts");
                    return new RecoveryResult(
                        RecoveryOutcome.Blocked,
                        "An interrupted update could not be matched to the current version.",
                        null,
                        messages,
                        true);
                }
                // Even with matching hashes, the signed shape check below needs the manifest
                // itself, so a missing manifest blocks.
                if (accepted == null) {
                    messages.Add("the accepted release is not available to check the update record against");
                    return new RecoveryResult(
                        RecoveryOutcome.Blocked,
                        "An update needs finishing, and the release it belongs to could not be confirmed.",
                        null,
                        messages,
                        true);
                }
                string shapeProblem;
                // The check receives the install's patch archive path and the shared cache. On
                // failure it sets shapeProblem, which becomes the only detail added for this case.
                if (!intent.MatchesSignedManifest(
                        accepted,
                        out shapeProblem,
                        sharedPayloads,
                        Path.Combine(installRoot, "Data/patch-3.MPQ"))) {
                    messages.Add(shapeProblem);
                    return new RecoveryResult(RecoveryOutcome.Blocked, "An interrupted update does not match the release this folder accepted.", null, messages, true);
                }
                // The accepted manifest is used as-is unless it carries Graphics data and the
                // record includes the patch archive. In that case ForRecordedPatch builds the set
                // from the recorded patch hash, size and graphics profile, so the roll-forward
                // checks against the patch the interrupted attempt chose.
                ValidatedManifest recoverySet = accepted;
                IntentAction patchAction = intent.Actions.FirstOrDefault(
                    a => a.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
                if (accepted.Graphics != null && patchAction != null) {
                    recoverySet = accepted.ForRecordedPatch(
                        patchAction.Sha256,
                        patchAction.Size,
                        intent.GraphicsProfile,
                        sharedPayloads,
                        Path.Combine(installRoot, "Data/patch-3.MPQ"));
                }
                // MarkComplete runs before Discard. Discard swallows its own failures, so if
                // removal fails, the next run reads a completed record and simply tidies up.
                RecoveryResult step = RollForward(installRoot, intent, recoverySet, fetcher, messages, cancel, sharedPayloads);
                if (step.Outcome == RecoveryOutcome.Completed) {
                    intent.MarkComplete();
                    Discard(directory);
                    completedAny = true;
                    continue;
                }
                // Ties keep the earlier result. For example, NeedsDownload (2) is replaced by a
                // later Blocked (3), but a Blocked result is never replaced by a later
                // NeedsDownload.
                if (outcome == null || Severity(step) > Severity(outcome)) {
                    outcome = step;
                }
            }
            // An unfinished transaction wins over any that completed. Because the messages list is
            // shared, the returned result still carries the notes from the completed ones.
            if (outcome != null) return outcome;
            if (completedAny) {
                return new RecoveryResult(RecoveryOutcome.Completed, "Finished an interrupted update. Ready to play.", null, messages, true);
            }
            // The summary reports tidying only when some folder produced a message, which includes
            // discarded leftovers.
            return new RecoveryResult(RecoveryOutcome.NothingToDo, messages.Count > 0 ? "Tidied up after an interrupted update." : "Nothing to repair.", null, messages, true);
        }

        /// <summary>
        /// Brings every action of one committed transaction to its recorded state. It returns
        /// Blocked on the first unsafe or failed step. Actions whose staged copy cannot be rebuilt
        /// are collected, so one NeedsDownload result lists all of them. Confirm runs only when
        /// nothing is still needed.
        /// </summary>
        private static RecoveryResult RollForward(
            string installRoot,
            TransactionIntent intent,
            ValidatedManifest accepted,
            IFileFetcher fetcher,
            IList<string> messages,
            CancellationToken cancel,
            SharedPayloadCache sharedPayloads)
        {
            string problem;
            // The game must not be running from this folder before any file is touched; the same
            // check is repeated during each replace.
            if (GameProcess.IsRunningFrom(installRoot, out problem)) {
                messages.Add(problem);
                return new RecoveryResult(RecoveryOutcome.Blocked, "An update needs finishing. Close World of Warcraft and start the launcher again.", null, messages, true);
            }
            List<string> needed = new List<string>();
            // The counter starts at -1 and is incremented first in each pass, so it equals the
            // action's position in intent.Actions (0 for the first action). That position is what
            // AllocateRecoveryStage receives.
            int missingStageIndex = -1;
            foreach (IntentAction action in intent.Actions) {
                missingStageIndex++;
                cancel.ThrowIfCancellationRequested();
                string target;
                // Both the path resolution and the link walk must succeed before any action,
                // including removal, is carried out on a target.
                if (!SafePath.TryResolve(installRoot, action.Path, out target, out problem)) {
                    messages.Add(action.Path + ": " + problem);
                    return new RecoveryResult(RecoveryOutcome.Blocked, "An interrupted update named a file that cannot be written.", null, messages, true);
                }
                if (!FileSystemGuard.WalkIsClean(installRoot, target, out problem)) {
                    messages.Add(action.Path + ": " + problem);
                    return new RecoveryResult(RecoveryOutcome.Blocked, "A folder in the game directory is a link, so the repair stopped.", null, messages, true);
                }
                // The lookup is case-insensitive on path. It is null for actions whose path the
                // accepted set does not list, and the later checks treat that as an ordinary file.
                ValidatedFile accepted_file = accepted.Files.FirstOrDefault(
                    f => f.Path.Equals(action.Path, StringComparison.OrdinalIgnoreCase));
                // Files with replacement copies are checked against the world graphics rules
                // first. The staged copy is passed only when the action has one. A non-null string
                // from either call blocks. These results carry a fresh message array instead of
                // the shared list and pass false as the final flag.
                if (accepted_file != null && accepted_file.ReplacementCopies != null) {
                    try {
                        string preserved = WorldGraphics.CheckPreserved(
                            accepted_file,
                            TransactionIntent.HasStage(action) ? intent.StagePath(action) : null,
                            target) ?? WorldGraphics.ReplacementProblem(accepted_file, target);
                        if (preserved != null) {
                            return new RecoveryResult(
                                RecoveryOutcome.Blocked,
                                "A world archive belongs to another visual patch.",
                                null,
                                new[] { preserved },
                                false);
                        }
                    }
                    catch (Exception error) {
                        return new RecoveryResult(RecoveryOutcome.Blocked, "A world archive could not be checked during repair.", null, new[] { error.Message }, false);
                    }
                }

                // A removal is finished by Retire, so none of the replace logic below applies. A
                // false return means local edits were kept, which is noted but is not a failure.
                if (action.Policy == "remove") {
                    try {
                        if (!ManagedRemoval.Retire(installRoot, intent.Directory, action, intent.Generation, true)) {
                            messages.Add(action.Path + ": local changes were preserved.");
                        }
                        continue;
                    }
                    catch (Exception error) {
                        messages.Add(error.Message);
                        return new RecoveryResult(RecoveryOutcome.Blocked, "Could not retire a formerly managed control panel file.", null, messages, true);
                    }
                }

                // The interrupted attempt may already have finished this one.
                if (File.Exists(target)) {
                    // The identity is computed with the accepted entry for this path, which may be
                    // null. A match means the interrupted attempt already installed this file.
                    string targetHash;
                    try {
                        targetHash = Hashing.ReleaseFileIdentity(
                            target,
                            accepted.Files.FirstOrDefault(f => f.Path.Equals(action.Path, StringComparison.OrdinalIgnoreCase)));
                    }
                    catch (Exception error) {
                        messages.Add(action.Path + ": " + error.Message);
                        return new RecoveryResult(RecoveryOutcome.Blocked, "A file could not be checked during repair.", null, messages, true);
                    }
                    if (Hashing.ConstantTimeEquals(targetHash, action.Sha256)) continue;
                    // For "once" files, any existing content is left alone, even when it differs
                    // from the recorded hash.
                    if (action.Policy == "once") continue;
                }

                // An action recorded without a stage gets one allocated here, so StagePath below
                // always has a name to use.
                if (!TransactionIntent.HasStage(action)) {
                    action.Stage = intent.AllocateRecoveryStage(missingStageIndex);
                }
                string stage = intent.StagePath(action);
                // A missing or damaged copy is downloaded again only when some source exists: a
                // fetcher, the shared cache, or replacement copies for this file. Otherwise, or
                // when Refetch fails, the path is listed as needed and the loop moves on to the
                // next action.
                if (!StageIsGood(stage, action)) {
                    if (accepted == null ||
                            (fetcher == null
                            && sharedPayloads == null
                            && (accepted_file == null || accepted_file.ReplacementCopies == null)) ||
                            !Refetch(installRoot, intent, action, accepted, fetcher, messages, cancel, sharedPayloads)) {
                        needed.Add(action.Path);
                        continue;
                    }
                }

                string movedTarget = target;
                bool gameStarted = false;
                // Replace calls this callback to recheck safety while it works. Setting
                // gameStarted lets the Gated branch tell a started game apart from a folder that
                // turned into a link.
                Func<string> stillSafe = () => {
                    string reason;
                    if (GameProcess.IsRunningFrom(installRoot, out reason)) {
                        gameStarted = true;
                        return reason ?? "the game is running";
                    }
                    if (!FileSystemGuard.WalkIsClean(installRoot, movedTarget, out reason)) {
                        return reason ?? "a folder in the game directory is a link";
                    }
                    return null;
                };
                string coreProblem;
                // The once flag and the expected hash are passed along with the accepted entry.
                // Replace reports Gated when the callback refuses and Failed for other errors,
                // with the detail in coreProblem.
                UpdateTransaction.ReplaceOutcome replaced = UpdateTransaction.Replace(
                    stage,
                    target,
                    action.Policy == "once",
                    action.Sha256,
                    cancel,
                    stillSafe,
                    out coreProblem,
                    accepted_file);
                if (replaced == UpdateTransaction.ReplaceOutcome.Gated) {
                    messages.Add(action.Path + ": " + coreProblem);
                    return new RecoveryResult(
                        RecoveryOutcome.Blocked,
                        gameStarted
                            ? "The game was started while an update was being repaired. Close it and start the launcher again."
                            : "A folder in the game directory changed while an update was being repaired.",
                        null,
                        messages,
                        accepted_file == null || accepted_file.ReplacementCopies == null);
                }
                if (replaced == UpdateTransaction.ReplaceOutcome.Failed) {
                    messages.Add(action.Path + ": " + coreProblem);
                    return new RecoveryResult(
                        RecoveryOutcome.Blocked,
                        "Could not finish installing " + action.Path + ".",
                        null,
                        messages,
                        accepted_file == null || accepted_file.ReplacementCopies == null);
                }
            }

            // Confirm is skipped while files are missing, because it would fail on them anyway;
            // the caller receives the list of paths to download again.
            if (needed.Count > 0) {
                return new RecoveryResult(
                    RecoveryOutcome.NeedsDownload,
                    "An update needs finishing and some files must be downloaded again.",
                    needed,
                    messages,
                    true);
            }
            return Confirm(installRoot, intent, accepted, messages);
        }

        // Every managed file must be present and match the accepted release once more before the
        // update counts as finished.
        private static RecoveryResult Confirm(string installRoot, TransactionIntent intent, ValidatedManifest accepted, IList<string> messages)
        {
            // Removed and "once" actions may be absent, and a present "once" file is never hashed.
            // A retired file counts as still installed only when its plain SHA-256 equals the
            // recorded hash, so a locally changed copy passes. Every other action must match its
            // release identity exactly.
            foreach (IntentAction action in intent.Actions) {
                string target;
                string problem;
                if (!SafePath.TryResolve(installRoot, action.Path, out target, out problem)) {
                    return new RecoveryResult(RecoveryOutcome.Blocked, "A file in the repair had an unusable name.", null, messages, true);
                }
                if (!File.Exists(target)) {
                    if (action.Policy == "once" || action.Policy == "remove") continue;
                    messages.Add(action.Path + " is still missing");
                    return new RecoveryResult(RecoveryOutcome.Blocked, "The repair did not complete.", null, messages, true);
                }
                if (action.Policy == "once") continue;
                if (action.Policy == "remove") {
                    // This uses a plain file hash and ordinary string equality, not the release
                    // identity used for installed files.
                    if (Hashing.Sha256File(target) == action.Sha256) {
                        return new RecoveryResult(RecoveryOutcome.Blocked, "A retired managed file is still installed.", null, messages, true);
                    }
                    continue;
                }
                string hash;
                try {
                    hash = Hashing.ReleaseFileIdentity(
                        target,
                        accepted.Files.FirstOrDefault(f => f.Path.Equals(action.Path, StringComparison.OrdinalIgnoreCase)));
                }
                catch (Exception error) {
                    messages.Add(action.Path + ": " + error.Message);
                    return new RecoveryResult(RecoveryOutcome.Blocked, "A file could not be checked after repair.", null, messages, true);
                }
                if (!Hashing.ConstantTimeEquals(hash, action.Sha256)) {
                    messages.Add(action.Path + " does not match after repair");
                    return new RecoveryResult(RecoveryOutcome.Blocked, "The repair did not complete.", null, messages, true);
                }
            }
            // A cache failure blocks completion. The transaction then stays unfinished and is
            // retried on the next run.
            if (GameCache.PatchChanged(intent.Actions)) {
                try {
                    GameCache.ClearAfterPatch(installRoot);
                }
                catch (Exception error) {
                    messages.Add(error.Message);
                    return new RecoveryResult(
                        RecoveryOutcome.Blocked,
                        "The patch's WDB cache could not be cleared. Close the game and try Update again.",
                        null,
                        messages,
                        true);
                }
            }
            return new RecoveryResult(RecoveryOutcome.Completed, "Finished an interrupted update. Ready to play.", null, messages, true);
        }

        /// <summary>
        /// Size is compared before hashing, so a file of the wrong length is rejected without being
        /// read. Any I/O error counts as a bad copy, which sends the action on to Refetch.
        /// </summary>
        private static bool StageIsGood(string stage, IntentAction action)
        {
            if (!File.Exists(stage)) return false;
            try {
                if (new FileInfo(stage).Length != action.Size) return false;
                return Hashing.ConstantTimeEquals(Hashing.Sha256File(stage), action.Sha256);
            }
            catch (Exception) {
                return false;
            }
        }

        // Downloads one payload again into the stage directory. The copy is verified exactly like a
        // fresh download: into a partial file first, hashed and sized, then moved into place.
        private static bool Refetch(string root, TransactionIntent intent, IntentAction action, ValidatedManifest accepted, IFileFetcher fetcher, IList<string> messages, CancellationToken cancel, SharedPayloadCache sharedPayloads)
        {
            // The accepted entry must agree with the record on both hash and size. If it
            // disagrees, or no entry exists, nothing is downloaded and the action is listed as
            // needed.
            ValidatedFile payload = null;
            foreach (ValidatedFile candidate in accepted.Files) {
                if (string.Equals(candidate.Path, action.Path, StringComparison.OrdinalIgnoreCase)) {
                    if (!Hashing.ConstantTimeEquals(candidate.Sha256, action.Sha256) || candidate.Size != action.Size) return false;
                    payload = candidate;
                    break;
                }
            }
            if (payload == null) return false;
            // The partial file sits in the transaction folder next to the stage it will replace,
            // named after the stage with ".part" appended.
            string part = Path.Combine(intent.Directory, action.Stage + ".part");
            string stage = intent.StagePath(action);
            bool claimedWorld = false;
            try {
                // A leftover partial file is always removed. An old stage is removed up front only
                // for replacement-copy payloads; other stages are removed just before the move.
                if (File.Exists(part)) ClientPreparationWrites.RemoveFile(part);
                if (payload.ReplacementCopies != null && File.Exists(stage)) ClientPreparationWrites.RemoveFile(stage);
                // A world archive that can be staged from what is already saved locally needs no
                // partial-file check, because TryStage verifies the stage itself.
                if (ClientWorldDownloads.TryStage(root, payload, stage, cancel)) {
                    return true;
                }
                // A copy placed into the partial file by the shared cache skips downloading but
                // still goes through the size and hash checks below.
                if (sharedPayloads == null || !sharedPayloads.TryStage(
                        action.Sha256,
                        action.Size,
                        part,
                        cancel)) {
                    if (fetcher == null) {
                        return false;
                    }
                    // A direct world download is offered only for replacement-copy payloads with a
                    // resumable fetcher and a partial file that is not already tracked. It saves
                    // the archive through Prepare, stages it with TryStage, and sets claimedWorld.
                    Action directWorld = null;
                    if (payload.ReplacementCopies != null
                            && ClientWorldDownloads.CanResume(fetcher)
                            && !ClientPreparationWrites.Tracks(part)) {
                        directWorld = delegate {
                            ClientWorldDownloads.Prepare(
                                root,
                                payload,
                                (IResumableFileFetcher)fetcher,
                                null,
                                cancel,
                                sharedPayloads);
                            if (!ClientWorldDownloads.TryStage(root, payload, stage, cancel)) {
                                throw new InvalidDataException("Could not verify the saved Better world archive.");
                            }
                            claimedWorld = true;
                        };
                    }
                    Action fetchNormally = delegate {
                        // The direct world action is handed to Fetch as well; a null value means
                        // it is not offered.
                        GraphicsComposer.Fetch(payload, fetcher, sharedPayloads, part, null, cancel, directWorld);
                    };
                    // A world download that already has retained bytes resumes directly. Plain
                    // payloads with no composition and no world path go through the shared cache.
                    // Everything else is fetched normally.
                    if (directWorld != null
                            && ClientWorldDownloads.Retained(
                                root,
                                payload.Path,
                                payload.Sha256,
                                payload.Size) > 0L) {
                        directWorld();
                    }
                    else if (sharedPayloads != null
                            && payload.Composition == null
                            && !WorldGraphics.IsPath(payload.Path)) {
                        sharedPayloads.StageOrFetch(action.Sha256, action.Size, part, fetchNormally, cancel);
                    }
                    else {
                        fetchNormally();
                    }
                    // When the direct world path staged the file, the stage was already verified,
                    // so the partial file is not checked.
                    if (claimedWorld) return true;
                }
                // Length is compared before the hash, so a wrong-length download is rejected
                // without being hashed.
                if (new FileInfo(part).Length != action.Size) return false;
                if (!Hashing.ConstantTimeEquals(Hashing.Sha256File(part), action.Sha256)) return false;
                // Any old stage is removed first, because File.Move without an overwrite option
                // throws when the destination exists.
                if (File.Exists(stage)) ClientPreparationWrites.RemoveFile(stage);
                File.Move(part, stage);
                ClientPreparationWrites.Wrote(stage, action.Sha256);
                if (sharedPayloads != null) {
                    // The verified stage is registered in the shared cache under its hash and
                    // size.
                    sharedPayloads.Remember(action.Sha256, action.Size, stage, cancel);
                }
                return true;
            }
            catch (OperationCanceledException) {
                // A stop request cancels recovery rather than blaming the local files or network.
                throw;
            }
            catch (Exception error) {
                // Other errors become a message and a false return. The caller then lists the path
                // as needing a download instead of stopping the whole recovery.
                messages.Add(action.Path + ": " + error.Message);
                return false;
            }
        }

        /// <summary>
        /// Ranks outcomes for Run's merge: Blocked 3, NeedsDownload 2, Completed 1, anything else
        /// 0.
        /// </summary>
        private static int Severity(RecoveryResult result)
        {
            switch (result.Outcome) {
                case RecoveryOutcome.Blocked: return 3;
                case RecoveryOutcome.NeedsDownload: return 2;
                case RecoveryOutcome.Completed: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// Deletes a transaction folder only after it passes the link checks. The folder is skipped
        /// when it is a reparse point or when the check returns a reason. The walk is then checked
        /// from the folder's parent.
        /// </summary>
        private static void Discard(string directory)
        {
            try {
                if (!Directory.Exists(directory)) return;
                string reason;
                if (FileSystemGuard.IsReparsePoint(directory, out reason) || reason != null) return;
                string root = Path.GetDirectoryName(directory);
                if (root == null) return;
                if (!FileSystemGuard.WalkIsClean(root, directory, out reason)) return;
                ClientPreparationWrites.RemoveTree(directory);
            }
            catch (Exception) {
                // Leftover staging directories are harmless and are tidied up next time.
            }
        }
    }
}
