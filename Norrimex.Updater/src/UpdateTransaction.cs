using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Norrimex.Updater
{
    /// <summary>
    /// One applied update: plan, prepare, commit and verify, in order.
    /// </summary>
    /// <remarks>
    /// Everything is staged into a uniquely named directory next to the game
    /// BEFORE the intent is written. Once the intent exists the updater is the
    /// only thing allowed to write into that directory or touch the files it
    /// lists, so nothing that is still recoverable can be destroyed by a crash.
    /// </remarks>
    public sealed class UpdateTransaction
    {
        internal enum ReplaceOutcome { Replaced, DestinationAppeared, Failed, Gated }

        /// <summary>
        /// Directory under the version folder that holds transaction intents and
        /// staging. Never listed by the manifest, so it is invisible to diffing.
        /// </summary>
        public const string TransactionsFolder = "transactions";

        /// <summary>
        /// 256 × 1024 × 1024 = 268,435,456 bytes, always added to the space estimate. The L suffix
        /// keeps the arithmetic in long.
        /// </summary>
        public const long RecoveryMarginBytes = 256L * 1024 * 1024;
        /// <summary>
        /// Four attempts means at most three sleeps between them.
        /// </summary>
        public const int ReplaceAttempts = 4;

        private readonly InstallLock _lock;
        private readonly string _installRoot;
        private readonly IFileFetcher _fetcher;
        private readonly BackupVault _vault;
        private readonly int _backupsKept;
        private readonly string _manifestSha256;
        private readonly SharedPayloadCache _sharedPayloads;
        /// <summary>
        /// Set only by CheckSpace, and only after the install volume has been shown to hold the
        /// update. Until then, staging never writes new payloads into the shared cache.
        /// </summary>
        private bool _allowCacheWrites;
        /// <summary>
        /// Paths whose bytes ClientWorldDownloads.Prepare staged straight into the game folder
        /// instead of a .part file. Stage and Commit both branch on membership.
        /// </summary>
        private readonly HashSet<string> _clientWorldStages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _messages = new List<string>();
        private readonly Dictionary<string, PlannedActionKind> _perPath = new Dictionary<string, PlannedActionKind>(StringComparer.OrdinalIgnoreCase);

        public UpdateTransaction(InstallLock heldLock, string installRoot, IFileFetcher fetcher,
                                 BackupVault vault, int backupsKept, string manifestSha256,
                                 SharedPayloadCache sharedPayloads = null)
        {
            if (heldLock == null) throw new ArgumentNullException(nameof(heldLock));
            // The transaction never takes the lock itself; the caller must already hold it. Apply
            // checks again because the lock can be lost between construction and use.
            if (!heldLock.IsHeld) throw new InvalidOperationException("the install lock is not held any more");
            if (string.IsNullOrEmpty(installRoot)) throw new ArgumentNullException(nameof(installRoot));
            if (fetcher == null) throw new ArgumentNullException(nameof(fetcher));
            _lock = heldLock;
            _installRoot = installRoot;
            _fetcher = fetcher;
            _vault = vault;
            // Zero or a negative count falls back to keeping 5 backups.
            _backupsKept = backupsKept < 1 ? 5 : backupsKept;
            _manifestSha256 = manifestSha256;
            _sharedPayloads = sharedPayloads;
        }

        public UpdateResult Apply(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken cancel)
        {
            if (plan == null) throw new ArgumentNullException(nameof(plan));
            // Cleared on every run so paths staged directly by an earlier Apply are not treated as
            // direct stages now.
            _clientWorldStages.Clear();
            if (!_lock.IsHeld)
                throw new InvalidOperationException("the install lock was released before the update ran");

            // Filled before the empty check, so LeftAlone entries in the plan count in
            // HasOverrides even when there is nothing to write. A later action for the same path
            // overwrites an earlier one.
            foreach (var action in plan.Actions) _perPath[action.File.Path] = action.Kind;

            // ---------------------------------------------------------- plan
            if (plan.IsEmpty)
                return Result(HasOverrides() ? UpdateOutcome.AppliedWithLocalOverrides : UpdateOutcome.NoChange,
                              "Everything is up to date.");

            // The "N" format gives 32 hex digits with no hyphens. This folder name becomes the
            // TransactionId, and a new one per run keeps staging from different runs apart.
            var directory = Path.Combine(InstallLock.DirectoryFor(_installRoot), TransactionsFolder, Guid.NewGuid().ToString("N"));

            TransactionIntent published = null;
            UpdateResult prepareResult;
            try
            {
                // A non-null result is a refusal raised before any game file changed, so the
                // staging folder can simply be deleted.
                prepareResult = Prepare(plan, directory, progress, cancel, out published);
                if (prepareResult != null) { Cleanup(directory); return prepareResult; }
            }
            catch (OperationCanceledException)
            {
                Cleanup(directory);
                return Result(UpdateOutcome.Cancelled, "Update cancelled. Nothing was changed.");
            }
            catch (Exception ex)
            {
                Cleanup(directory);
                return Refuse("The update could not be prepared.", ex.Message, ex);
            }

            // A failure here is an interruption, not a refusal, and the staging directory is
            // deliberately not cleaned. The published intent and the staged files still describe
            // work that has to be finished.
            try { return Commit(published, plan, progress, cancel); }
            catch (Exception ex) { return Interrupt("The update stopped part way and will be finished next time.", ex.Message, ex); }
        }

        // ------------------------------------------------------------ prepare

        private UpdateResult Prepare(UpdatePlan plan, string directory, IProgress<UpdateProgress> progress,
                                     CancellationToken cancel, out TransactionIntent published)
        {
            published = null;

            if (GameProcess.IsRunningFrom(_installRoot, out var running))
                return Refuse("Close World of Warcraft first, then try again.", running);

            // Only a VisualSpaceException means a measured shortage. Any other error, including an
            // overflow, means the space could not be measured.
            if (!CheckSpace(plan, cancel, out var spaceReason, out var spaceError))
                return Refuse(spaceError is VisualSpaceException
                                  ? "Not enough free disk space for this update."
                                  : "Free disk space could not be verified.",
                              spaceReason, spaceError);

            // The staging folder is included because its paths also have to fit within the Windows
            // limit.
            var longest = PathBudget.FirstPathTooLong(_installRoot, plan, directory);
            if (longest != null)
                return Refuse("The game is installed somewhere too deep for this update. Moving it to a shorter folder will fix it.",
                              "'" + longest + "' would be longer than Windows allows under this folder");

            var readOnly = ReadOnlyFiles.Describe(ReadOnlyFiles.Blocking(_installRoot, plan));
            if (readOnly != null)
                return Refuse("Some game files are set to read only, so the update cannot replace them.", readOnly);

            // Created only after every refusal that needs no disk writes has passed.
            ClientPreparationWrites.EnsureDirectory(directory);
            var intent = BuildIntent(plan, directory);

            var staged = Stage(intent, plan, progress, cancel);
            if (staged != null) return staged;

            // Staging is the slow part, so it is the most likely window for the
            // game to have just been started. Nothing has touched the game yet.
            if (GameProcess.IsRunningFrom(_installRoot, out running))
                return Refuse("Close World of Warcraft first, then try again.", running);

            if (_vault != null)
            {
                Report(progress, "Backing up", null, 0, plan.FetchCount, 0, plan.BytesToFetch);
                // Refusing before any intent or file change keeps interruption
                // recovery unchanged.
                var worldProblem = WorldReplacementProblem(plan);
                if (worldProblem != null)
                    return Refuse("A world archive belongs to another visual patch.", worldProblem);
                // The backup is taken before the intent exists, so a crash before Publish leaves
                // the game exactly as it was.
                _vault.Capture(plan.PathsTheUpdateWillWrite(), plan.Generation, DateTime.UtcNow);
            }

            intent.Publish();
            // Re-read rather than trust the value in memory, so defaults or
            // parsing changes cannot silently reinterpret this install.
            published = TransactionIntent.ReadPublished(directory);
            if (published == null)
                return Refuse("The update record could not be written.", "intent did not read back");

            return null;
        }

        private TransactionIntent BuildIntent(UpdatePlan plan, string directory)
        {
            var intent = new TransactionIntent
            {
                GraphicsProfile = plan.GraphicsProfile,
                TransactionId = Path.GetFileName(directory),
                Generation = plan.Generation,
                ManifestSha256 = _manifestSha256,
                CreatedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
                Directory = directory,
                Actions = new List<IntentAction>()
            };

            // Stage names exist only for fetched actions: 0000, 0001 and so on in plan order. D4
            // pads to four digits, so the 10,001st fetch gets five. Other kinds keep a null stage.
            int next = 0;
            foreach (var action in plan.Actions)
            {
                intent.Actions.Add(new IntentAction
                {
                    Path = action.File.Path,
                    Sha256 = action.File.Sha256,
                    Size = action.File.Size,
                    Policy = action.File.Policy,
                    Kind = action.Kind,
                    Stage = action.Kind == PlannedActionKind.Fetch ? string.Format("{0:D4}", next++) : null,
                    DestinationWasAbsent = action.DestinationWasAbsent
                });
            }
            return intent;
        }

        /// <summary>
        /// Downloads every changed file into its own staging file, then checks
        /// each one against the hash the lister reviewed. Returns a refusal, or
        /// null when every byte is staged and verified.
        /// </summary>
        private UpdateResult Stage(TransactionIntent intent, UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken cancel)
        {
            // These counters cover fetched actions only, matching FetchCount and BytesToFetch.
            long bytesDone = 0;
            int which = 0;

            foreach (var action in intent.Actions)
            {
                if (action.Kind != PlannedActionKind.Fetch) continue;
                cancel.ThrowIfCancellationRequested();

                // Bytes land in the .part file first. Only after size and hash pass is it moved to
                // the stage path, so a stage file that exists has always passed both checks.
                var part = Path.Combine(intent.Directory, action.Stage + ".part");
                var stage = intent.StagePath(action);
                var file = FileFor(plan, action.Path);
                if (file == null)
                    return Refuse("The update list changed while it was being applied.", "no url for " + action.Path);

                try
                {
                    // Removed first so the size and hash measured below reflect only this attempt.
                    if (File.Exists(part)) ClientPreparationWrites.RemoveFile(part);

                    var cached = _sharedPayloads != null && _sharedPayloads.HasCandidate(action.Sha256, action.Size);
                    var localPreparation = file.GeneratedPath != null;
                    Report(progress, cached || localPreparation ? "Copying" : "Downloading", action.Path, which, plan.FetchCount, bytesDone, plan.BytesToFetch);

                    // Resumable covers world archives only, and only when the fetcher can resume
                    // and the .part file is not tracked by ClientPreparationWrites.
                    var resumable = file.ReplacementCopies != null
                                    && ClientWorldDownloads.CanResume(_fetcher)
                                    && !ClientPreparationWrites.Tracks(part);
                    var gameArchiveInUse = resumable
                        && ClientWorldDownloads.Retained(_installRoot, file.Path, file.Sha256, file.Size) > 0;
                    // Order matters. When the archive is already in use in the game folder, the
                    // shared cache is skipped entirely. Otherwise a successful cache copy ends the
                    // work for this file. Only a missing or failed cache copy falls through to
                    // fetching. When cached is true, _sharedPayloads is known to be non-null.
                    if (gameArchiveInUse || !cached || !_sharedPayloads.TryStage(
                        action.Sha256, action.Size, part, cancel,
                        new DownloadProgress(written => Report(progress, "Copying", action.Path, which, plan.FetchCount, bytesDone + written, plan.BytesToFetch), action.Size)))
                    {
                        if (cached && !localPreparation)
                            Report(progress, "Downloading", action.Path, which, plan.FetchCount, bytesDone, plan.BytesToFetch);
                        var transferProgress = new DownloadProgress(written =>
                            Report(
                                progress,
                                localPreparation ? "Copying" : file.Composition == null ? "Downloading" : "Preparing visuals",
                                action.Path,
                                which,
                                plan.FetchCount,
                                bytesDone + written,
                                plan.BytesToFetch),
                            action.Size);
                        // The cache can be written only when CheckSpace proved it had room.
                        var writableCache = _allowCacheWrites ? _sharedPayloads : null;
                        Action directWorld = null;
                        if (resumable)
                        {
                            directWorld = () =>
                            {
                                ClientWorldDownloads.Prepare(_installRoot, file, (IResumableFileFetcher)_fetcher, transferProgress, cancel, _sharedPayloads);
                                _clientWorldStages.Add(file.Path);
                            };
                        }
                        var writeInput = (Action)(() => GraphicsComposer.Fetch(file, _fetcher, writableCache, part, transferProgress, cancel, directWorld));
                        // Composed files and world graphics paths bypass StageOrFetch and are
                        // fetched straight into the .part file.
                        if (gameArchiveInUse)
                            directWorld();
                        else if (writableCache != null && file.Composition == null && !WorldGraphics.IsPath(file.Path))
                            _sharedPayloads.StageOrFetch(action.Sha256, action.Size, part, writeInput, cancel, transferProgress);
                        else
                            writeInput();
                    }
                    else
                        Report(progress, "Copying", action.Path, which, plan.FetchCount, bytesDone + action.Size, plan.BytesToFetch);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { return Refuse("Could not download " + action.Path + ".", ex.Message, ex); }

                // Archives prepared directly in the game folder have no .part file, so the size
                // and hash checks below are skipped. Commit re-stages them with
                // ClientWorldDownloads.TryStage and interrupts if that does not succeed.
                if (_clientWorldStages.Contains(action.Path)) { bytesDone += action.Size; which++; continue; }

                long size;
                string hash;
                try
                {
                    size = new FileInfo(part).Length;
                    hash = Hashing.Sha256File(part);
                }
                catch (Exception ex) { return Refuse("Could not read the downloaded " + action.Path + ".", ex.Message, ex); }

                if (size != action.Size)
                    return Refuse("The download of " + action.Path + " was the wrong size.",
                                  string.Format("expected {0} bytes, got {1}", action.Size, size));
                // Size is checked first because it is cheap. The hash is compared in constant
                // time.
                if (!Hashing.ConstantTimeEquals(hash, action.Sha256))
                    return Refuse("The download of " + action.Path + " did not match its checksum.", "hash mismatch");

                try
                {
                    // File.Move throws when the target exists, so a stale stage file is removed
                    // first.
                    if (File.Exists(stage)) ClientPreparationWrites.RemoveFile(stage);
                    File.Move(part, stage);
                    ClientPreparationWrites.Wrote(stage, action.Sha256);
                    // Composed outputs are never offered to the shared cache.
                    if (_allowCacheWrites && _sharedPayloads != null && file.Composition == null)
                        _sharedPayloads.Remember(action.Sha256, action.Size, stage, cancel);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { return Refuse("Could not finish downloading " + action.Path + ".", ex.Message, ex); }

                bytesDone += action.Size;
                which++;
            }
            return null;
        }

        // ------------------------------------------------------------- commit

        private UpdateResult Commit(TransactionIntent intent, UpdatePlan plan,
                                    IProgress<UpdateProgress> progress, CancellationToken cancel)
        {
            // Cancellation is still honoured up to this moment, and no changed
            // file is touched yet. From here on the update runs to the end.
            cancel.ThrowIfCancellationRequested();
            // From here on every wait uses CancellationToken.None. Replace's
            // ThrowIfCancellationRequested can no longer fire, so a commit cannot stop between two
            // files because of cancellation.
            cancel = CancellationToken.None;

            Report(progress, "Applying", null, 0, plan.FetchCount, 0, plan.BytesToFetch);
            // Checked again because backup and publish took time. The intent is already published,
            // so this interrupts rather than refuses.
            var worldProblem = WorldReplacementProblem(plan);
            if (worldProblem != null)
                return Interrupt("A world archive belongs to another visual patch.", worldProblem);
            // Recorded before the first file is removed or replaced.
            intent.MarkCommitStarted();

            int written = 0;
            foreach (var action in intent.Actions)
            {
                if (action.Kind == PlannedActionKind.Remove)
                {
                    Report(progress, "Removing retired file", action.Path, written, plan.WriteCount, 0, 0);
                    // Retire returns false when it kept a locally changed file. That path is then
                    // recorded as LeftAlone, which makes the final outcome Tampered. The stored
                    // backup is kept only when there is no vault.
                    if (!ManagedRemoval.Retire(
                            _installRoot,
                            intent.Directory,
                            action,
                            intent.Generation,
                            captureBackup: _vault == null))
                    {
                        _perPath[action.Path] = PlannedActionKind.LeftAlone;
                        _messages.Add(action.Path + ": local changes were preserved.");
                    }
                    written++;
                    continue;
                }

                // LeftAlone and any other kind are not written.
                if (action.Kind != PlannedActionKind.Fetch) continue;

                Report(progress, "Installing", action.Path, written, plan.WriteCount, 0, 0);

                // Just before the destination changes, RE-walk the chain — no caching
                // across the whole transaction — so a junction or hard link swapped in
                // during staging or backup cannot redirect the replacement. The same walk
                // is passed INTO the copy and INTO every remove and retry, so the final
                // check and the write cannot be separated by a gap this code controls.
                string destination, problem;
                if (!SafePath.TryResolve(_installRoot, action.Path, out destination, out problem))
                    return Interrupt("A file in the update had an unusable name.", problem);
                if (!FileSystemGuard.WalkIsClean(_installRoot, destination, out problem))
                    return Interrupt("A folder in the game directory is a link, so it was not written.", problem);

                // A user-owned file inside an otherwise managed folder. The first
                // install keeps whatever it put there; an update never replaces it.
                if (action.Policy == "once" && File.Exists(destination))
                {
                    _perPath[action.Path] = PlannedActionKind.LeftAlone;
                    written++;
                    continue;
                }
                string stage = intent.StagePath(action);
                // A directly prepared archive has to be staged again here before the stage file
                // can exist.
                if (_clientWorldStages.Contains(action.Path) &&
                    !ClientWorldDownloads.TryStage(_installRoot, FileFor(plan, action.Path), stage, cancel))
                    return Interrupt("The saved Better world download needs to be verified again.", action.Path);
                if (!File.Exists(stage))
                    return Interrupt("Part of the update went missing before it was installed.", "stage absent for " + action.Path);

                var target = destination;
                var gameStarted = false;
                // Runs immediately before every replacement attempt. gameStarted lets the caller
                // tell a started game apart from a changed folder.
                Func<string> before = () =>
                {
                    string detail;
                    if (GameProcess.IsRunningFrom(_installRoot, out detail)) { gameStarted = true; return detail ?? "the game is running"; }
                    return FileSystemGuard.WalkIsClean(_installRoot, target, out detail) ? null : (detail ?? "a folder in the game directory is a link");
                };
                string failure;
                // Only once files must be absent. For all others an existing destination is
                // swapped.
                var outcome = Replace(stage, destination, action.Policy == "once", action.Sha256, cancel, before, out failure,
                                      FileFor(plan, action.Path));
                if (outcome == ReplaceOutcome.Gated)
                    return Interrupt(gameStarted ? "The game was started while the update was running." : "A folder in the game directory changed while the update was running.", failure);
                if (outcome == ReplaceOutcome.DestinationAppeared)
                {
                    // A user-owned file that appeared while this update was
                    // running. The recorded final outcome is the truth, as it
                    // is for an `once` file that was already user-owned.
                    _perPath[action.Path] = PlannedActionKind.LeftAlone;
                    written++;
                    continue;
                }
                if (outcome != ReplaceOutcome.Replaced)
                    return Interrupt("Could not install " + action.Path + ".", failure);

                written++;
            }

            return Verify(intent, plan, progress);
        }

        // ------------------------------------------------------------- verify

        /// <summary>Checks the whole tree against the manifest before declaring success.</summary>
        private UpdateResult Verify(TransactionIntent intent, UpdatePlan plan, IProgress<UpdateProgress> progress)
        {
            Report(progress, "Checking", null, intent.Actions.Count, intent.Actions.Count, 0, 0);

            foreach (var action in intent.Actions)
            {
                string destination, problem;
                if (!SafePath.TryResolve(_installRoot, action.Path, out destination, out problem))
                    return Interrupt("A file in the update had an unusable name.", problem);

                var exists = File.Exists(destination);
                if (action.Policy == "remove")
                {
                    if (!exists) continue;
                    // A retired file that is still present but has different content was changed
                    // locally, so it is kept and recorded as LeftAlone. One that still matches
                    // means the removal did not happen.
                    if (Hashing.Sha256File(destination) != action.Sha256)
                    {
                        _perPath[action.Path] = PlannedActionKind.LeftAlone;
                        continue;
                    }
                    return Interrupt("A retired managed file is still installed: " + action.Path + ".", "removal not completed");
                }

                if (action.Policy == "once")
                {
                    // Its presence is the user's to keep or remove. We only confirm
                    // it was there to write when we got here.
                    if (!exists)
                    {
                        // A once file that was planned to be left alone existed when planning ran.
                        // Its absence now means it was deleted during the run, not that it failed
                        // to arrive.
                        if (action.Kind == PlannedActionKind.LeftAlone)
                            return Interrupt("A file was removed while the update ran: " + action.Path + ".", "once path deleted during the transaction");
                        return Interrupt("A file did not arrive: " + action.Path + ".", "missing after commit");
                    }
                    continue;
                }

                if (!exists)
                    return Interrupt("A file did not arrive: " + action.Path + ".", "missing after commit");

                string hash;
                try
                {
                    // Verifying the release identity, on the basis the lister
                    // just reviewed, avoids a whole-file scan of large archives.
                    hash = Hashing.ReleaseFileIdentity(
                        destination,
                        plan.Actions.First(item => item.File.Path.Equals(action.Path, StringComparison.OrdinalIgnoreCase)).File);
                }
                catch (Exception ex) { return Interrupt("Could not check " + action.Path + ".", ex.Message, ex); }

                if (!Hashing.ConstantTimeEquals(hash, action.Sha256))
                    return Interrupt("A file did not install correctly: " + action.Path + ".", "hash mismatch after commit");
            }

            // Clear the WDB cache only after the whole transaction has been
            // verified, and before the generation is advertised as current.
            if (GameCache.PatchChanged(intent.Actions))
            {
                Report(progress, "Clearing cache", "WDB", plan.FetchCount, plan.FetchCount, 0, 0);
                try { GameCache.ClearAfterPatch(_installRoot); }
                catch (Exception ex)
                {
                    return Interrupt("The patch is installed, but its WDB cache could not be cleared. Close the game and try Update again.",
                                     ex.Message, ex);
                }
            }

            // The install is complete: the generation recorded in the local
            // updater state now faithfully describes what is on disk.
            intent.MarkComplete();

            // Computed after commit and verify, which may both have added LeftAlone entries.
            var outcome = HasOverrides() ? UpdateOutcome.AppliedWithLocalOverrides : UpdateOutcome.Applied;

            // Housekeeping after a successful install must NEVER turn it into a
            // failure. Whatever cannot be removed now is picked up on the next run.
            try
            {
                // Runs only after MarkComplete, so a failed cleanup cannot undo a completed
                // install.
                Cleanup(intent.Directory);
                if (_vault != null)
                    _vault.Prune(_backupsKept);
            }
            catch (Exception ex)
            {
                _messages.Add("cleanup: " + ex.Message);
            }

            return Result(outcome, "Update installed. Ready to play.");
        }

        // ------------------------------------------------------------ helpers


        /// <summary>
        /// The disk the update will write.
        ///
        /// The backup is counted here, never subtracted later, so the update
        /// does not find that the disk is full halfway through.
        /// </summary>
        internal static long SpaceNeeded(UpdatePlan plan, BackupVault vault,
            string root = null, IFileFetcher fetcher = null)
        {
            // "add before subtract": these sizes come from the manifest, and a
            // file sized long.MaxValue would make a plain sum wrap negative. A
            // sum that does not fit is not an answerable question, so it
            // refuses before anything is fetched.
            long needed = checked(plan.BytesToFetch + RecoveryMarginBytes);
            if (vault != null)
                needed = checked(needed + vault.EstimateBytes(plan.PathsTheUpdateWillWrite()));
            foreach (var planned in plan.Actions)
            {
                // For example, a 100 MB source and a 10 MB delta add 220 MB on top of the output
                // bytes already counted in BytesToFetch.
                if (planned.Kind == PlannedActionKind.Fetch && planned.File.Composition != null)
                    // Source and patch coexist, then the output coexists with
                    // the source until it is persisted.
                    needed = checked(needed + 2L * (planned.File.Composition.Source.Size + planned.File.Composition.Delta.Size));
                // World archives that can be resumed are already on disk.
                else if (planned.Kind == PlannedActionKind.Fetch && planned.File.ReplacementCopies != null &&
                         root != null && !ClientPreparationWrites.Tracks(Path.Combine(root, ".norrimex")) &&
                         ClientWorldDownloads.CanResume(fetcher))
                    needed = checked(needed - ClientWorldDownloads.Retained(root, planned.File.Path, planned.File.Sha256, planned.File.Size));
            }
            return needed;
        }


        private bool CheckSpace(UpdatePlan plan, CancellationToken cancel, out string reason, out Exception error)
        {
            reason = null; error = null;
            try
            {
                long needed = SpaceNeeded(plan, _vault, _installRoot, _fetcher);

                // The cache measures the install volume only when visual bytes
                // will be written. An install that will not touch the visual
                // tree must not be refused merely because that unrelated
                // volume is full.
                var directVisuals = _sharedPayloads != null && plan.Actions.Any(action =>
                    action.Kind == PlannedActionKind.Fetch && (action.File.GeneratedPath != null || WorldGraphics.IsPath(action.File.Path)));
                // Visual bytes go through the cache's own measurement of the install volume. Any
                // other install reads the volume directly.
                var installVolume = directVisuals
                    ? _sharedPayloads.MeasureSpace(_installRoot)
                    : VisualVolume.Read(_installRoot);
                if (installVolume.Free < needed)
                {
                    // For example, 300,000,000 bytes needed is shown as 287 MB: needed is rounded
                    // up and free space rounded down, so the message never understates the
                    // shortfall.
                    reason = string.Format("{0} needs about {1:N0} MB free, {2:N0} MB available",
                        installVolume.Name, Math.Ceiling(needed / 1048576.0), Math.Floor(installVolume.Free / 1048576.0));
                    error = new VisualSpaceException(installVolume, "the update and its backup", needed);
                    return false;
                }
                // This is the final capacity proof before staging. The cache
                // only takes new payloads when its volume can hold them after
                // the update itself is subtracted.
                _allowCacheWrites = true;
                if (directVisuals)
                {
                    var cacheVolume = _sharedPayloads.MeasureSpace(_sharedPayloads.DirectoryPath);
                    // When the cache shares a volume with the install, the update's own need is
                    // taken off first. For example, 10 GB free and 3 GB needed leaves 7 GB for the
                    // cache.
                    var effectiveFree = cacheVolume.Free - (cacheVolume.SameAs(installVolume) ? needed : 0);
                    // If the remaining space covers every fetched byte, cache writes stay allowed
                    // without asking the cache about each payload.
                    if (effectiveFree < plan.BytesToFetch)
                    {
                        // Each distinct payload is counted once.
                        var distinctFetches = plan.Actions
                            .Where(action => action.Kind == PlannedActionKind.Fetch)
                            .Select(action => action.File)
                            .GroupBy(file => file.Sha256)
                            .Select(group => group.First());
                        // The sum of extra bytes the cache would take, with each hash counted
                        // once. Enumerable.Sum over long is checked, so an overflow lands in the
                        // OverflowException handler.
                        _allowCacheWrites = distinctFetches.Sum(file =>
                            _sharedPayloads.AdditionalVisualBytes(
                                new ValidatedGraphicsPayload(file.Sha256, file.Size, file.Url),
                                WorldGraphics.IsPath(file.Path) ? _fetcher : null,
                                cancel))
                            <= effectiveFree;
                    }
                }
                return true;
            }
            catch (System.OverflowException ex) { error = ex; reason = "the update size overflows"; return false; }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { error = ex; reason = "could not measure free space: " + ex.Message; return false; }
        }

        /// <summary>
        /// The first action matching case-insensitively wins. Returns null when the path is not in
        /// the plan.
        /// </summary>
        private static ValidatedFile FileFor(UpdatePlan plan, string path)
        {
            foreach (var action in plan.Actions)
                if (string.Equals(action.File.Path, path, StringComparison.OrdinalIgnoreCase)) return action.File;
            return null;
        }

        private bool HasOverrides()
        {
            foreach (var kind in _perPath.Values)
                if (kind == PlannedActionKind.LeftAlone) return true;
            return false;
        }

        /// <summary>
        /// Exceptions from the progress handler are swallowed so a failing display cannot abort an
        /// update.
        /// </summary>
        private static void Report(IProgress<UpdateProgress> progress, string phase, string file,
                                   int done, int total, long bytesDone, long bytesTotal)
        {
            if (progress == null) return;
            try
            {
                progress.Report(new UpdateProgress
                {
                    Phase = phase,
                    CurrentFile = file,
                    FilesDone = done,
                    FilesTotal = total,
                    BytesDone = bytesDone,
                    BytesTotal = bytesTotal
                });
            }
            catch (Exception) { }
        }

        internal static ReplaceOutcome Replace(string stage, string destination, bool mustBeAbsent,
                                               string expectedSha256, CancellationToken cancel,
                                               Func<string> beforeEachAttempt, out string failure,
                                               ValidatedFile reviewedFile = null)
        {
            failure = null;

            // Replacement is the narrow unsafe window. Everything
            // that every retry makes must hold is RE-CHECKED immediately
            // before each attempt, not left to whatever else happens to run:
            // the game may have been started during a sleep, a directory
            // junction may have been swapped in, someone may have deleted the
            // file. A destination that has become a link is never deleted or
            // written through.
            string Gate()
            {
                return beforeEachAttempt == null ? null : beforeEachAttempt();
            }

            // Waits between attempts are 100, 200 and 400 ms, at most 700 ms in all across the
            // four attempts.
            int delay = 100;
            for (int attempt = 0; attempt < ReplaceAttempts; attempt++)
            {
                if (attempt > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    System.Threading.Thread.Sleep(delay);
                    delay *= 2;
                }

                var blocked = Gate();
                if (blocked != null)
                {
                    failure = blocked;
                    return ReplaceOutcome.Gated;
                }

                try
                {
                    var parent = System.IO.Path.GetDirectoryName(destination);
                    if (!string.IsNullOrEmpty(parent))
                        ClientPreparationWrites.EnsureDirectory(parent);
                    ClientPreparationWrites.BeforeWrite(destination);

                    // World archives with replacement copies are handed to WorldGraphics in a
                    // single pass with no retry here. It receives the same gate. Any failure it
                    // reports comes back as Gated, never Failed, so Commit interrupts instead of
                    // reporting a plain install error.
                    if (reviewedFile != null && reviewedFile.ReplacementCopies != null)
                    {
                        failure = WorldGraphics.ReplaceReviewed(reviewedFile, stage, destination, beforeEachAttempt);
                        if (failure == null)
                        {
                            ClientPreparationWrites.MovedFrom(stage);
                            ClientPreparationWrites.Wrote(destination, expectedSha256);
                        }
                        return failure == null ? ReplaceOutcome.Replaced : ReplaceOutcome.Gated;
                    }

                    if (System.IO.File.Exists(destination))
                    {
                        // An earlier attempt can land and only then throw -
                        // say the file is locked even though replacing the
                        // contents worked. That exception must not become the
                        // final cause.
                        if (attempt > 0 && !System.IO.File.Exists(stage) &&
                            HashMatches(destination, expectedSha256))
                        {
                            return ReplaceOutcome.Replaced;
                        }

                        if (mustBeAbsent) return ReplaceOutcome.DestinationAppeared;
                        // File.Replace gives an atomic swap with rollback on
                        // Windows.
                        System.IO.File.Replace(stage, destination, null);
                    }
                    else
                    {
                        // If the destination appears between the Exists check and this Move, the
                        // IOException leads to a retry, and the next attempt sees the file as
                        // existing.
                        System.IO.File.Move(stage, destination);
                    }

                    ClientPreparationWrites.MovedFrom(stage);
                    ClientPreparationWrites.Wrote(destination, expectedSha256);
                    return ReplaceOutcome.Replaced;
                }
                catch (System.IO.IOException ex)
                {
                    failure = ex.Message;
                }
                catch (UnauthorizedAccessException ex)
                {
                    // An access error on a read-only file gets a specific message, then is retried
                    // like an IO error.
                    failure = ReadOnlyFiles.IsReadOnly(destination)
                        ? "'" + destination + "' is marked read only, so it cannot be replaced"
                        : ex.Message;
                }
                catch (Exception ex)
                {
                    failure = ex.Message;
                    // Errors other than IO or access errors are not retried.
                    return ReplaceOutcome.Failed;  // not worth retrying
                }
            }
            return ReplaceOutcome.Failed;
        }

        private string WorldReplacementProblem(UpdatePlan plan)
        {
            foreach (var action in plan.Actions.Where(action => action.Kind == PlannedActionKind.Fetch && action.File.ReplacementCopies != null))
            {
                string destination, problem;
                if (!SafePath.TryResolve(_installRoot, action.File.Path, out destination, out problem) ||
                    !FileSystemGuard.WalkIsClean(_installRoot, destination, out problem))
                    return problem;
                var archiveProblem = WorldGraphics.ReplacementProblem(action.File, destination);
                if (archiveProblem != null) return archiveProblem;
            }
            return null;
        }

        /// <summary>
        /// True only when the expected hash is well formed and the file's
        /// content matches it.
        /// </summary>
        private static bool HashMatches(string path, string expectedSha256)
        {
            // A malformed expected hash never matches, so a retry cannot claim success on it.
            if (!Hashing.IsWellFormedSha256(expectedSha256)) return false;
            try { return Hashing.ConstantTimeEquals(Hashing.Sha256File(path), expectedSha256); }
            catch (Exception) { return false; }
        }

        private static void Cleanup(string directory)
        {
            // Only the transaction folder is removed, never anything in the game tree.
            try { if (System.IO.Directory.Exists(directory)) ClientPreparationWrites.RemoveTree(directory); }
            catch (Exception) { }  // left behind is recovered next run, never fatal
        }

        private UpdateResult Refuse(string summary, string detail, Exception cause = null)
        {
            // Details accumulate in one list shared by every result this transaction produces.
            if (!string.IsNullOrEmpty(detail)) _messages.Add(detail);
            var result = Result(UpdateOutcome.Refused, summary);
            result.DiagnosticError = cause;
            return result;
        }

        private UpdateResult Interrupt(string summary, string detail, Exception cause = null)
        {
            if (!string.IsNullOrEmpty(detail)) _messages.Add(detail);
            var result = Result(UpdateOutcome.Interrupted, summary);
            result.DiagnosticError = cause;
            return result;
        }

        private UpdateResult Result(UpdateOutcome outcome, string summary)
            => new UpdateResult(outcome, summary, _messages, _perPath);

        private sealed class DownloadProgress : IProgress<long>
        {
            private readonly Action<long> report;
            private readonly long size;
            private long previous;
            private long displayed;
            private long lastReportMilliseconds;
            private readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
            internal DownloadProgress(Action<long> report, long size) { this.report = report; this.size = size; }
            public void Report(long written)
            {
                // The value is clamped to [0, size], and values that do not increase are ignored.
                written = Math.Max(0, Math.Min(size, written));
                if (written <= previous) return;
                previous = written;
                var elapsed = clock.ElapsedMilliseconds;
                // A report is sent when the file is finished, when at least 1% of the size has
                // been written since the last report, or when 100 ms have passed. For 500,000,000
                // bytes the step is 5,000,000 bytes; below 100 bytes it is 1.
                if (written < size && written - displayed < Math.Max(1, size / 100) && elapsed - lastReportMilliseconds < 100)
                    return;
                displayed = written;
                lastReportMilliseconds = elapsed;
                report(written);
            }
        }
    }
}
