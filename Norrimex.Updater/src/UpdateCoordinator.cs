using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Norrimex.Updater
{
    /// <summary>
    /// The whole launch, with no user interface of its own: the folder is checked,
    /// earlier unfinished work is settled, and the signed release is fetched and
    /// applied under the install lock.
    /// </summary>
    public sealed class UpdateCoordinator
    {
        private readonly IManifestSource _client;
        private readonly IFileFetcher _fetcher;
        private readonly ReleaseOrigin.Set _origins;
        private readonly string _publicKeyXml;

        private readonly long _compiledMinimumGeneration;
        private readonly int _backupsKept;
        private readonly SharedPayloadCache _sharedPayloads;
        private readonly string _expansion;

        /// <summary>
        /// The origins and public key decide which signed releases and cached
        /// manifests are trusted for this client's folder.
        /// </summary>
        public UpdateCoordinator(IManifestSource client, IFileFetcher fetcher,
            ReleaseOrigin.Set origins, string publicKeyXml,
            long compiledMinimumGeneration, int backupsKept,
            SharedPayloadCache sharedPayloads = null,
            string expansion = "vanilla")
        {
            if (client == null) throw new ArgumentNullException("client");
            if (fetcher == null) throw new ArgumentNullException("fetcher");

            _client = client;
            _fetcher = fetcher;
            _origins = origins;
            _publicKeyXml = publicKeyXml;
            _compiledMinimumGeneration = compiledMinimumGeneration;
            _backupsKept = backupsKept;
            _sharedPayloads = sharedPayloads;
            _expansion = GameExpansion.Require(expansion);
        }

        /// <param name="installFolder">
        /// The client folder. Everything here re-checks what it is handed rather
        /// than believing it was checked before.
        /// </param>
        /// <param name="startedByBootstrapper">
        /// True when another copy of this launcher started this one. That copy may
        /// still be finishing the folder's pending launcher update, so this waits
        /// for it first: see WaitForBootstrapper.
        /// </param>
        public UpdateSession Run(string installFolder, string manifestUrl, string signatureUrl,
                                 IProgress<UpdateProgress> progress, CancellationToken cancel,
                                 bool startedByBootstrapper = false)
        {
            return RunCore(installFolder, manifestUrl, signatureUrl, progress, cancel,
                startedByBootstrapper, false, null, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version,
                keepInstalledGraphics: false);
        }

        /// <param name="graphicsProfile">
        /// The accepted graphics selection for this client. A non-null profile means
        /// the hub expects exactly one signed graphics object and launches only after
        /// that identity is present.
        /// </param>
        /// <param name="launcherVersion">
        /// The hub version that may be named by a graphics manifest. Taken from the
        /// assembly when absent, so production callers do not need a version literal.
        /// </param>
        public UpdateSession RunForHub(string installFolder, string manifestUrl, string signatureUrl,
                                       IProgress<UpdateProgress> progress, CancellationToken cancel,
                                       string graphicsProfile = null, Version launcherVersion = null)
        {
            return RunCore(
                installFolder,
                manifestUrl,
                signatureUrl,
                progress,
                cancel,
                false,
                true,
                graphicsProfile,
                launcherVersion != null
                    ? launcherVersion
                    : System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version,
                keepInstalledGraphics: false);
        }

        /// <summary>
        /// As the other hub run, but when <paramref name="keepInstalledGraphics"/> is
        /// set the graphics this folder already has are kept instead of the given
        /// profile.
        /// </summary>
        public UpdateSession RunForHub(string installFolder, string manifestUrl,
                                       string signatureUrl,
                                       IProgress<UpdateProgress> progress,
                                       CancellationToken cancel,
                                       string graphicsProfile,
                                       Version launcherVersion, bool keepInstalledGraphics)
        {
            return RunCore(installFolder, manifestUrl, signatureUrl,
                           progress, cancel,
                           false, true, graphicsProfile, launcherVersion,
                           keepInstalledGraphics);
        }

        private UpdateSession RunCore(string installFolder, string manifestUrl, string signatureUrl,
                                      IProgress<UpdateProgress> progress, CancellationToken cancel,
                                      bool startedByBootstrapper, bool hub, string graphicsProfile,
                                      Version launcherVersion,
                                      bool keepInstalledGraphics = false)
        {
            var details = new List<string>();
            string reason;

            // A first, unlocked resolution of the path, used to find the state folders and the
            // lock. Null covers a null or empty path or one GetFullPath rejects. The path is
            // resolved again once the lock is held.
            string root = SafeFullPath(installFolder);
            if (root == null)
            {
                return Blocked("That folder cannot be used.", details, null);
            }

            if (startedByBootstrapper)
            {
                // This happens before the lock is taken because the bootstrapper may still be
                // working on the folder. The wait ends on its own after at most 90 seconds or on
                // cancellation, and the run goes on either way.
                WaitForBootstrapper(root, cancel);
            }

            // Checking the folders the launcher owns, before anything of the install
            // is read, stops a junction already planted in them from sending work
            // outside the folder.
            if (StateFoldersAreContained(root, out reason) == false)
            {
                return Blocked("A folder the launcher owns is a link, so it is refused.",
                               details, reason);
            }

            // Only a run started by the bootstrapper keeps trying for the lock, for up to 5000 ms.
            // Any other run makes a single attempt.
            using (var heldLock = AcquireLock(root,
                startedByBootstrapper ? BootstrapHandbackWaitMs : 0, out reason))
            {
                // Blocked rather than NotAnInstall: there is no lock here to discard.
                if (heldLock == null)
                {
                    return Blocked("Another launcher is working on this folder.", details, reason);
                }

                // From here on, root is the canonical form, and every later step uses it.
                root = FileSystemGuard.CanonicalRoot(installFolder, out reason);
                if (root == null)
                {
                    return NotAnInstall(heldLock, "That folder cannot be used.", details, reason);
                }

                // Comparing the canonical root with a fresh resolution of the caller's path
                // catches a folder swapped after the first, unlocked resolution.
                if (FileSystemGuard.SameDirectory(root, SafeFullPath(installFolder)) == false)
                {
                    // The folder was replaced between the ordinary launch weighing it and this
                    // running under the lock. Nothing has been changed, so leave it alone and
                    // let the next launch judge what is actually there.
                    return NotAnInstall(heldLock,
                        "That folder moved while the launcher was starting.",
                        details, null);
                }

                // The scan runs under the lock against the canonical root. A folder refused here
                // has its lock discarded through NotAnInstall.
                InstallScanResult scan = InstallScan.Scan(root, _expansion);
                if (scan.LooksLikeSupportedClient == false)
                {
                    foreach (string problem in scan.Problems)
                    {
                        details.Add(problem);
                    }
                    return NotAnInstall(heldLock,
                        "That does not look like a " + GameExpansion.Label(_expansion) + " folder.",
                        details, null);
                }

                // This is checked again because the earlier check ran before the lock was held,
                // and a link could have been put in place since.
                if (StateFoldersAreContained(root, out reason) == false)
                {
                    return NotAnInstall(heldLock,
                        "A folder the launcher owns is a link, so it is refused.",
                        details, reason);
                }

                // The hub names the client's own launcher for the pending update to be weighed
                // against. The plain launcher lets Examine use its default.
                PendingBootstrap pending = hub
                    ? PendingBootstrap.Examine(root, System.IO.Path.Combine(root, "GarveNia.exe"))
                    : PendingBootstrap.Examine(root);
                foreach (string message in pending.Messages)
                {
                    details.Add(message);
                }
                // Damaged and Unresolved both block until a repair. Neither is guessed past.
                if (pending.Verdict == PendingVerdict.Damaged)
                {
                    return Blocked("The launcher's own update record is damaged. Run GarveNia.exe --repair to clear it.",
                        details, pending.Reason);
                }
                if (pending.Verdict == PendingVerdict.Unresolved)
                {
                    return Blocked("An unfinished launcher update could not be confirmed. Run GarveNia.exe --repair to clear it.",
                        details, pending.Reason);
                }
                // A resumable launcher update is settled before any game file is touched. The
                // plain launcher hands back and reports Restarting, while the hub refuses and
                // leaves it to the client's own launcher.
                if (pending.Verdict == PendingVerdict.Resume)
                {
                    if (hub)
                    {
                        return Blocked("This client has an unfinished legacy launcher update. Finish it with the launcher in that client folder first.",
                            details, null);
                    }

                    string restartFailure;
                    if (pending.HandBack(out restartFailure) == false)
                    {
                        return Blocked("An unfinished launcher update could not be resumed.", details, restartFailure);
                    }

                    return new UpdateSession(LaunchGate.Restarting,
                        "Finishing a launcher update. The launcher will restart on its own.",
                        details, null, null, root);
                }

                var highWater = new HighWaterMark(root, _compiledMinimumGeneration);
                HighWaterRecord accepted = highWater.Read();
                // A damaged record blocks before the cache is read, because the cache is looked up
                // by the record's generation and hash.
                if (accepted.State == HighWaterState.Damaged)
                {
                    return Blocked("This folder's update record is damaged and must be repaired before playing.",
                        details, accepted.Problem);
                }

                var cache = new AcceptedManifestCache(root, _origins, _publicKeyXml);
                // Earlier unfinished work is settled before the network is asked for anything. A
                // folder that is not launchable now is blocked even if a newer release exists.
                RecoveryResult committed = Resolve(root, accepted, cache, details, cancel);
                if (committed.Launchable == false)
                {
                    return Blocked(committed.Summary, details, null, null, committed);
                }

                ValidatedManifest previousRelease = null;
                // The Graphics helper fills this with the generations it drew on as visual
                // sources. Those are held back when the cache is pruned.
                var previousVisuals = new HashSet<long>();
                ManifestFetchResult fetched = _client.Fetch(manifestUrl, signatureUrl, cancel);
                if (fetched.Ok == false)
                {
                    foreach (string problem in fetched.Problems) details.Add(problem);

                    // Offline, a hub launch needs a verified accepted release. The plain launcher
                    // may still start from what is installed.
                    if (hub && accepted.State != HighWaterState.Valid)
                    {
                        return Blocked("A signed release is required before this client can launch.",
                                       details, "The update service is unavailable and this folder has no verified accepted release.",
                                       null, committed);
                    }

                    // With no fetched release, Graphics falls back to the accepted release read
                    // from the cache when installed graphics are kept.
                    graphicsProfile = Graphics(null);
                    // An offline start is allowed only when the whole accepted release is proved
                    // to be on disk.
                    if (InstallationIsWhole(root, accepted, cache, details, out reason, hub,
                            graphicsProfile, launcherVersion) == false)
                    {
                        return Blocked("Could not check for updates, and this folder still owes an update that cannot be finished offline.",
                                       details, reason, null, committed);
                    }

                    return new UpdateSession(LaunchGate.Ready,
                        "Could not check for updates. Starting with what is already installed.",
                        details, null, committed, root) { SelectedGraphics = graphicsProfile };
                }

                // This is checked before the generation is judged, so a release for another
                // expansion never reaches the high-water mark.
                if (fetched.Manifest.Expansion != _expansion)
                {
                    return Blocked("This update belongs to a different game expansion.",
                        details, null, null, committed);
                }

                GenerationVerdict check = highWater.Judge(
                    fetched.Manifest.Generation, fetched.Sha256, out reason);

                // Any other verdict goes on. Only Advances promotes the mark, and only Advances or
                // AlreadyAccepted write the cache.
                if (check == GenerationVerdict.Replay
                    || check == GenerationVerdict.Equivocation
                    || check == GenerationVerdict.Damaged)
                {
                    return Blocked("This update was refused.", details, reason, null, committed);
                }

                ValidatedManifest selectedRelease;
                try
                {
                    graphicsProfile = Graphics(fetched.Manifest);
                    // Earlier world downloads are reclaimed only on a vanilla hub run whose
                    // fetched release passes the policy and whose preparation writes are not
                    // already tracked in .norrimex. The reason set here is overwritten by the check
                    // on the selected release below.
                    if (hub
                        && _expansion == "vanilla"
                        && HubReleasePolicy.AllowsLaunch(fetched.Manifest, _expansion,
                            out reason)
                        && ClientPreparationWrites.Tracks(
                            System.IO.Path.Combine(root, ".norrimex")) == false)
                    {
                        // OlderAcceptedRelease is passed as a delegate, so the cached release is
                        // read only if reclaiming asks for it.
                        ClientWorldDownloads.ReclaimPrevious(
                            root, fetched.Manifest, graphicsProfile, launcherVersion,
                            cancel, OlderAcceptedRelease);
                    }
                    // Unlike the offline check in InstallationIsWhole, this call is given the
                    // fetcher, progress, cancellation and shared payloads.
                    selectedRelease = fetched.Manifest.WithGraphics(graphicsProfile, launcherVersion,
                        _fetcher, _sharedPayloads, true, cancel, progress,
                        System.IO.Path.Combine(root, "Data/patch-3.MPQ"));
                }
                catch (VisualSpaceException vex)
                {
                    // The exception's own message becomes the summary, and the exception is kept
                    // on the session for diagnostics.
                    var session = Blocked(vex.Message, details, null, null, committed);
                    session.DiagnosticError = vex;
                    return session;
                }
                catch (InvalidOperationException ex)
                {
                    return Blocked("The graphics selection cannot be applied.", details, ex.Message, null, committed);
                }

                // The policy is checked again on the release with graphics applied, since that is
                // what will be installed.
                if (hub && HubReleasePolicy.AllowsLaunch(selectedRelease, _expansion,
                        out reason) == false)
                {
                    return Blocked("This release cannot authorize launching the game.",
                        details, reason, null, committed);
                }


                // Withdrawn world graphics are retired only when this release advances on a valid
                // accepted one. The previous release is needed to know what was withdrawn, so
                // failing to verify it blocks before anything is accepted.
                if (hub && check == GenerationVerdict.Accept
                    && accepted.State == HighWaterState.Valid
                    && WorldGraphics.MayHaveWithdrawnSet(root, fetched.Manifest))
                {
                    ValidatedManifest previous = PreviousReleaseForClaims();
                    if (HubReleasePolicy.AllowsLaunch(previous, _expansion, out reason)
                        == false)
                    {
                        return Blocked(
                            "The previous signed release could not be verified to check this client's world archives.",
                            details, "The new release has not been accepted.", null, committed);
                    }

                    // Before promotion: accepting the new release has to imply that its
                    // graphics work has completed.
                    WorldGraphics.RetireWithdrawnSet(
                        root, fetched.Manifest, previous, cancel);
                }

                // No other verdict stores the fetched manifest in the cache.
                if (check == GenerationVerdict.Accept
                    || check == GenerationVerdict.AlreadyAccepted)
                {
                    // Before promotion: the cached copy still belongs to the accepted
                    // release, and a crash here must not be able to strand it.
                    if (cache.Store(fetched.RawBytes, fetched.RawSignature,
                            fetched.Manifest.Generation, fetched.Sha256, out reason) == false)
                    {
                        return Blocked("The update could not be recorded safely.", details, reason, null, committed);
                    }
                }

                if (selectedRelease.Graphics?.Modular != null
                    && selectedRelease.SelectedGraphicsId != null)
                {
                    // Persist the exact signed surface before promotion while the full
                    // validated release is still in hand, so a later offline session
                    // from this accepted generation does not have to infer the choice.
                    try
                    {
                        AcceptedGraphicsCatalogue.Store(
                            root, fetched.Manifest, _sharedPayloads, _fetcher, cancel);
                    }
                    catch (Exception ex) when (ex is System.IO.IOException
                        || ex is System.IO.InvalidDataException
                        || ex is UnauthorizedAccessException
                        || ex is GraphicsPreparationRequired)
                    {
                        // This blocks before promotion, so the mark still names the old release.
                        return Blocked(
                            "The signed visual catalogue could not be kept for offline play.",
                            details, ex.Message, null, committed);
                    }
                }

                try
                {
                    // Earlier releases that served as visual sources are recorded before the mark
                    // moves. A failure blocks while the old release is still the accepted one.
                    cache.KeepVisualSources(accepted.Release, fetched.Manifest.Generation,
                        previousVisuals);
                }
                catch (Exception ex)
                when (ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    return Blocked(
                        "The previous signed visual release could not be kept for retry.",
                        details, ex.Message, null, committed);
                }

                if (check == GenerationVerdict.Accept)
                {
                    // This is the promotion point: every block before it leaves the previous
                    // release accepted.
                    highWater.Accept(fetched.Manifest.Generation, fetched.Sha256,
                        DateTime.UtcNow);
                }

                if (check == GenerationVerdict.Accept
                    || check == GenerationVerdict.AlreadyAccepted)
                {
                    // Pruning happens after promotion, with the generations in previousVisuals
                    // held back.
                    cache.Forget(fetched.Manifest.Generation, previousVisuals);
                }

                if (fetched.Manifest.Launcher != null)
                {
                    if (hub)
                    {
                        // The hub never replaces a per-client launcher. It only checks that the
                        // installed one already has the signed hash and that no link lies on its
                        // path.
                        string installed = System.IO.Path.Combine(root, "GarveNia.exe");

                        if (FileSystemGuard.WalkIsClean(root, installed, out reason) == false
                            || InstalledLauncherIs(root, fetched.Manifest.Launcher.Sha256) == false)
                        {
                            return Blocked("This client needs its legacy launcher update before the hub can update its game files.",
                                details, reason ?? "The signed release still includes a per-client launcher. It is not installed at the expected version; the hub will not replace itself or execute a legacy bootstrap.",
                                null, committed);
                        }
                    }
                    else
                    {
                        // The self-update is handed the lock this run holds rather than taking its
                        // own.
                        var selfResult = LauncherSelfUpdate.Run(root, heldLock,
                            fetched.Manifest.Launcher, fetched.Manifest.Generation,
                            _fetcher, cancel);
                        foreach (string message in selfResult.Details) details.Add(message);

                        // MustExit returns before anything is planned, so the game files are left
                        // to the restarted launcher.
                        if (selfResult.MustExit)
                        {
                            return new UpdateSession(LaunchGate.Restarting,
                                selfResult.Summary, details, null, committed, root);
                        }

                        if (selfResult.Outcome == SelfUpdateOutcome.Declined)
                        {
                            return Blocked(selfResult.Summary, details, null, null, committed);
                        }
                    }
                }

                UpdatePlan plan;
                try
                {
                    // HashOnDisk throws when a link lies on a path, and RequireReplaceable or the
                    // checked byte total can throw too. All of these land in the catch below and
                    // block before anything is written.
                    plan = UpdatePlanner.Plan(selectedRelease, relative =>
                        HashOnDisk(root, relative, selectedRelease.Files.FirstOrDefault(file =>
                            file.Path.Equals(relative, StringComparison.OrdinalIgnoreCase))));
                }
                catch (Exception ex)
                {
                    return Blocked("Could not read the game folder.", details, ex.Message, null, committed);
                }

                var transaction = new UpdateTransaction(heldLock, root, _fetcher,
                    new BackupVault(root), _backupsKept, fetched.Sha256,
                    _sharedPayloads);
                UpdateResult update = transaction.Apply(plan, progress, cancel);
                foreach (string message in update.Messages) details.Add(message);

                if (update.Launchable)
                {
                    try
                    {
                        // A failed mark does not block, since the files are already in place.
                        // Without a current mark, a later offline check walks the files instead.
                        new InstalledMark(root).Write(
                            fetched.Manifest.Generation, fetched.Sha256, DateTime.UtcNow);
                    }
                    catch (Exception ex)
                    {
                        details.Add("could not record that the update finished: " + ex.Message);
                    }

                    // Only after the update has fully applied: the mark above has just
                    // made the old release redundant as a source of visual files.
                    try
                    {
                        // A second prune, this time holding nothing back, runs only if earlier
                        // visual sources had been kept.
                        if (previousVisuals.Count != 0)
                        {
                            cache.Forget(fetched.Manifest.Generation, null);
                        }

                        cache.ForgetVisualSources();
                    }
                    catch (Exception ex)
                    {
                        details.Add(
                            "could not clear the previous visual release references: "
                                + ex.Message);
                    }
                }

                // The session is Ready only when the transaction reports the folder launchable,
                // and it carries the transaction's own summary.
                return new UpdateSession(
                    update.Launchable ? LaunchGate.Ready : LaunchGate.Blocked,
                    update.Summary, details, update, committed, root)
                {
                    SelectedGraphics = graphicsProfile
                };

                // The release this folder accepted, read once from the cache and
                // remembered, or null when there is none.
                ValidatedManifest PreviousReleaseForClaims()
                {
                    // A null read leaves previousRelease null, so the next call reads the cache
                    // again.
                    if (accepted.State == HighWaterState.Valid && previousRelease == null)
                    {
                        string why;
                        previousRelease = cache.Read(
                            accepted.Release.Generation, accepted.Release.ManifestSha256, out why);
                    }
                    return previousRelease;
                }

                // The release this folder accepted, but only while the fetched release
                // is newer than it; otherwise null.
                ValidatedManifest OlderAcceptedRelease()
                {
                    // The result is also null when the accepted generation is equal to or newer
                    // than the fetched one.
                    if (accepted.State != HighWaterState.Valid
                        || accepted.Release.Generation >= fetched.Manifest.Generation)
                    {
                        return null;
                    }

                    string why;
                    return cache.Read(
                        accepted.Release.Generation, accepted.Release.ManifestSha256, out why);
                }

                // The surface this run is authorized to show: normally the caller's
                // choice, but when the installed graphics are to be kept, the one this
                // folder already has.
                string Graphics(ValidatedManifest current)
                {
                    // Non-vanilla clients always use the caller's profile, even when installed
                    // graphics are to be kept.
                    if (keepInstalledGraphics == false || _expansion != "vanilla")
                    {
                        return graphicsProfile;
                    }

                    if (current == null)
                    {
                        current = PreviousReleaseForClaims();
                    }
                    string refusal;
                    // A release that cannot authorize launching yields no selection.
                    if (HubReleasePolicy.AllowsLaunch(current, _expansion, out refusal) == false)
                    {
                        return null;
                    }
                    var kept = ModularGraphics.IdentifyAcrossReleases(
                        current,
                        () => cache.PreviousForGraphics(accepted.Release, current.Generation),
                        root, _sharedPayloads, launcherVersion,
                        cancel, progress,
                        true,
                        null,
                        generation => previousVisuals.Add(generation),
                        null);

                    // The "original" identity is reported as null, the same as having no
                    // selection.
                    return kept == "original" ? null : kept;
                }
            }
        }

        /// <summary>
        /// Choose what has to be done about whatever an earlier update left behind,
        /// given the release this folder has accepted.
        /// </summary>
        private RecoveryResult Resolve(string root, HighWaterRecord accepted, AcceptedManifestCache cache,
                                       IList<string> details, CancellationToken cancel)
        {
            // With nothing accepted, recovery runs with generation 0, no hash and no manifest.
            long generation = accepted.State == HighWaterState.Valid ? accepted.Release.Generation : 0;
            string hash = accepted.State == HighWaterState.Valid ? accepted.Release.ManifestSha256 : null;
            string reason;
            ValidatedManifest manifest = accepted.State == HighWaterState.Valid
                ? cache.Read(generation, hash, out reason)
                : null;

            // An accepted release for another expansion blocks outright, without recovery or a
            // backup being tried.
            if (manifest != null && manifest.Expansion != _expansion)
            {
                return new RecoveryResult(
                    RecoveryOutcome.Blocked,
                    "This client's accepted release belongs to a different game expansion.",
                    new List<string>(), new List<string>());
            }

            // The first pass gets no fetcher, so it can only use what is already on disk or
            // cached.
            RecoveryResult offline = UpdateRecovery.Run(root, hash, generation, manifest, null, cancel, _sharedPayloads);
            if (offline.Outcome == RecoveryOutcome.Blocked)
            {
                // A block that forbids backup restore is final.
                if (offline.AllowBackupRestore == false)
                {
                    return offline;
                }

                return Rescue(root, offline, hash, generation, manifest, details, cancel);
            }

            // Anything other than NeedsDownload has been settled by the offline pass.
            if (offline.Outcome != RecoveryOutcome.NeedsDownload)
            {
                return offline;
            }

            // Without the accepted release nothing can be downloaded, so only a
            // verified backup can still finish the update.
            if (manifest == null)
            {
                var blocked = new RecoveryResult(
                    RecoveryOutcome.Blocked,
                    "An update needs finishing and the files it needs are no longer available.",
                    offline.StillNeeded, offline.Messages);

                return Rescue(root, blocked, hash, generation, manifest, details, cancel);
            }

            // The offline pass could not finish alone; run it again, this time
            // allowed to download what is still missing.
            RecoveryResult online = UpdateRecovery.Run(
                root, hash, generation, manifest, _fetcher, cancel, _sharedPayloads);
            if (online.Outcome == RecoveryOutcome.Blocked)
            {
                if (online.AllowBackupRestore == false)
                {
                    return online;
                }

                return Rescue(root, online, hash, generation, manifest, details, cancel);
            }

            return online;
        }

        /// <summary>
        /// Put a verified backup back, then redo the offline finishing pass. When
        /// the backup cannot be used, or the folder is still not launchable
        /// afterwards, <paramref name="stuck"/> is returned exactly as it was.
        /// </summary>
        private RecoveryResult Rescue(string root, RecoveryResult stuck, string hash, long generation,
                                      ValidatedManifest cached, IList<string> details, CancellationToken cancel)
        {
            BackupRescue.Result rescued;

            try {
                // The backup tree is checked before anything is restored from it. A failing check
                // lands in the catch below, and the stuck result stands.
                string backups = System.IO.Path.Combine(root, "Norrimex Backups");
                if (System.IO.Directory.Exists(backups)) {
                    ClientPreparationWrites.CheckTree(backups);
                }
                rescued = BackupRescue.PutBack(root, cancel);
            }
            catch (OperationCanceledException) {
                // Cancellation is rethrown so that it ends the run instead of being reported as an
                // unusable backup.
                throw;
            }
            catch (Exception ex) {
                details.Add("the backup could not be used: " + ex.Message);
                return stuck;
            }

            foreach (string message in rescued.Messages) details.Add(message);
            if (rescued.Rescued == false)
            {
                return stuck;
            }

            details.Add(rescued.Summary);

            // Finishing is redone offline only. A restored folder that would still need downloads
            // counts as stuck.
            RecoveryResult redone = UpdateRecovery.Run(root, hash, generation, cached, null, cancel, _sharedPayloads);
            if (redone.Launchable)
            {
                return redone;
            }

            foreach (string message in redone.Messages) details.Add(message);
            // The original result is returned so the caller sees the first reason, with the redo's
            // messages added to details.
            return stuck;
        }

        /// <summary>
        /// <para>True when the whole of the release this folder accepted at
        /// <paramref name="accepted"/> is actually installed.</para>
        /// <para>Outside the hub a current installed mark answers at once. Otherwise
        /// the files are walked, and when they prove whole the mark is written so the
        /// walk is not repeated on every later launch.</para>
        /// </summary>
        private bool InstallationIsWhole(string root, HighWaterRecord accepted, AcceptedManifestCache cache,
                                         IList<string> details, out string owed,
                                         bool hub = false, string graphicsProfile = null,
                                         Version launcherVersion = null)
        {
            owed = null;
            if (accepted.State != HighWaterState.Valid)
            {
                // Nothing has been accepted here, so there is nothing to be certain of.
                return true;
            }
            long generation = accepted.Release.Generation;
            string hash = accepted.Release.ManifestSha256;
            // Only a hub run refuses an accepted release below the compiled minimum.
            if (hub && generation < _compiledMinimumGeneration)
            {
                owed = "the accepted release is older than the minimum supported by this hub build";
                return false;
            }

            string reason;
            ValidatedManifest accepted_release = cache.Read(generation, hash, out reason);
            if (accepted_release == null)
            {
                owed = "this folder accepted an update that cannot be checked against offline: " + reason;
                return false;
            }

            try
            {
                // Graphics are applied here with no fetcher, progress or cancellation.
                accepted_release = accepted_release.WithGraphics(
                    graphicsProfile, launcherVersion, null, _sharedPayloads, false,
                    default(CancellationToken), null, Path.Combine(root, "Data/patch-3.MPQ"));
            }
            catch (InvalidOperationException ex)
            {
                owed = ex.Message;
                return false;
            }
            if (hub && HubReleasePolicy.AllowsLaunch(accepted_release, _expansion,
                    out reason) == false)
            {
                owed = reason;
                return false;
            }

            // A release that names a launcher counts as whole only while that exact launcher is
            // installed, for the hub and outside it alike.
            if (accepted_release.Launcher != null)
            {
                string installed = Path.Combine(root, "GarveNia.exe");
                if (FileSystemGuard.WalkIsClean(root, installed, out reason) == false
                    || InstalledLauncherIs(root, accepted_release.Launcher.Sha256) == false)
                {
                    owed = "the launcher this folder accepted is not the one installed here";
                    return false;
                }
            }

            var mark = new InstalledMark(root);
            // The hub ignores the mark and always walks the files.
            if (hub == false && mark.Satisfies(generation, hash))
            {
                return true;
            }

            UpdatePlan plan;
            try
            {
                plan = UpdatePlanner.Plan(accepted_release, relative =>
                    HashOnDisk(root, relative, accepted_release.Files.FirstOrDefault(file =>
                        file.Path.Equals(relative, System.StringComparison.OrdinalIgnoreCase))));
            }
            catch (Exception ex)
            {
                owed = "the game folder could not be checked: " + ex.Message;
                return false;
            }

            if (plan.IsEmpty == false)
            {
                owed = plan.FetchCount + " file(s) of the update this folder accepted are not installed";
                return false;
            }

            // Let the next steady launch skip the walk. Failure is not an error: the
            // walk simply runs again.
            try
            {
                mark.Write(generation, hash, DateTime.UtcNow);
            }
            catch (Exception)
            {
            }

            details.Add("checked every file of the release this folder had accepted");
            return true;
        }

        /// <summary>
        /// Whether the launcher installed in the client folder has the given SHA-256.
        /// </summary>
        private static bool InstalledLauncherIs(string root, string sha256)
        {
            // Any failure to find, read or hash the file counts as not installed.
            try
            {
                string installed = Path.Combine(root, "GarveNia.exe");
                if (File.Exists(installed) == false)
                {
                    return false;
                }

                return Hashing.ConstantTimeEquals(Hashing.Sha256File(installed), sha256 ?? "");
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The bootstrapper wait allows StayInMs plus MaximumHandbackMs, 60000 + 30000 = 90000 ms
        /// in all.
        /// </summary>
        private const int StayInMs = 60000;
        private const int MaximumHandbackMs = 30000;
        private const int BootstrapHandbackWaitMs = 5000;

        /// <summary>
        /// Waits until the bootstrapper has finished with this folder's pending
        /// launcher update, shown by its phase file being gone, or until a bounded
        /// grace has passed or the launch is cancelled.
        /// </summary>
        private static void WaitForBootstrapper(string root, CancellationToken cancel)
        {
            string state = LauncherSelfUpdate.StateDirectory(root);
            string bootstrapPhase = Path.Combine(state, "bootstrap-phase.json");

            int deadline = Environment.TickCount + StayInMs + MaximumHandbackMs;
            while (Environment.TickCount < deadline && cancel.IsCancellationRequested == false)
            {
                try
                {
                    // The phase file being gone means the bootstrapper is done. If its existence
                    // cannot be checked, waiting stops as well.
                    if (File.Exists(bootstrapPhase) == false)
                    {
                        break;
                    }
                }
                catch (Exception)
                {
                    break;
                }

                // Polling every 200 ms gives about 450 checks at most before the deadline.
                Thread.Sleep(200);
            }
        }

        private static InstallLock AcquireLock(string root, int patienceMs, out string reason)
        {
            // Another launcher takes this lock for a moment at a time, so failing at
            // once when a launch starts just behind one of those would refuse the
            // second instance just as the first is about to let go. Waiting briefly
            // turns that into an ordinary queue rather than a manual relaunch.
            int deadline = Environment.TickCount + patienceMs;
            while (true)
            {
                // At least one attempt is always made, even with zero patience. With 5000 ms and
                // 100 ms sleeps, that is roughly 50 tries.
                InstallLock attempt = InstallLock.TryAcquire(root, out reason);
                if (attempt != null)
                {
                    return attempt;
                }

                if (Environment.TickCount >= deadline)
                {
                    return null;
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Whether the folders this launcher creates for its own state are real
        /// folders. Were one a junction or link, every check on its contents would
        /// run against what it points at, so such a folder is refused.
        /// </summary>
        private static bool StateFoldersAreContained(string root, out string reason)
        {
            string stateFolder = InstallLock.DirectoryFor(root);
            // Stops at the first folder that is a link or could not be checked.
            foreach (string candidate in new[]
            {
                stateFolder,
                Path.Combine(stateFolder, "transactions"),
                LauncherSelfUpdate.StateDirectory(root),
                Path.Combine(root, "Norrimex Backups"),
            })
            {
                if (FileSystemGuard.IsReparsePoint(candidate, out reason))
                {
                    reason = "'" + candidate + "' is a junction or a link";
                    return false;
                }

                // A reason without a reparse point means the check itself failed, and that is
                // refused too.
                if (reason != null)
                {
                    return false;
                }
            }

            reason = null;
            return true;
        }

        private static string SafeFullPath(string folder)
        {
            try
            {
                return string.IsNullOrEmpty(folder) ? null : Path.GetFullPath(folder);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The release identity of what is there *now*, or null if nothing is.
        /// Reads the file as it is at this moment and refuses anything that resolves
        /// outside the folder.
        /// </summary>
        /// <param name="expected">
        /// The release entry speaking for this path, when there is one.
        /// </param>
        internal static string HashOnDisk(string root, string relative,
                                          ValidatedFile expected = null)
        {
            string path, reason;
            // A path that does not resolve inside root reads as absent, so the planner plans a
            // fetch for it.
            if (SafePath.TryResolve(root, relative, out path, out reason) == false)
            {
                return null;
            }

            // A junction or symbolic link anywhere on the way makes this path resolve
            // somewhere else. That is an error, not an absence: a missing file would
            // be repaired, through the link.
            if (FileSystemGuard.WalkIsClean(root, path, out reason) == false)
            {
                throw new IOException(reason ?? "a folder in the game directory could not be checked");
            }

            if (File.Exists(path) == false)
            {
                return null;
            }

            return Hashing.ReleaseFileIdentity(path, expected);
        }

        /// <summary>
        /// Refuse a folder that did not prove to be an install, discarding the lock
        /// taken for it if nothing was established under it.
        /// </summary>
        private static UpdateSession NotAnInstall(InstallLock held, string summary, IList<string> details,
                                                  string reason)
        {
            held.DiscardIfNothingWasEstablished();
            return Blocked(summary, details, reason);
        }

        private static UpdateSession Blocked(string summary, IList<string> details, string reason,
                                             UpdateResult update = null,
                                             RecoveryResult recovery = null)
        {
            if (string.IsNullOrEmpty(reason) == false)
            {
                details.Add(reason);
            }

            // A blocked session never carries a root.
            return new UpdateSession(LaunchGate.Blocked, summary, details, update, recovery, null);
        }
    }
}
