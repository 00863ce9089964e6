/*
 * Checks game client folders against a signed release manifest, updates them and starts the game
 * from them. CheckAsync, UpdateAsync and LaunchAsync first forward a client of another expansion
 * to that expansion's own instance, then a desktop preview client to its preview instance, and
 * only then take the _work gate and run on the thread pool. Inspections run through
 * InspectForOperation into InspectCore, which reads accepted.json, fetches or reuses a release,
 * resolves the graphics profile, hashes each listed file and builds a HubCheckResult. ApplyCheck
 * copies that result onto the HubClient and raises StatusChanged. An update batch, opened with
 * BeginUpdateBatch or BeginReadBatch, lets the operations inside it share one cached manifest and
 * one payload cache through _batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Norrimex.Updater;

namespace GarveNia
{
    // Checks, updates and launches game clients against their signed release.
    public sealed class HubLaunchService
    {
        /// <summary>
        /// RSA public key in the .NET XML key format. The default constructor and the
        /// parameterless-argument HoldVerifiedFiles overload pass it as publicKeyXml to
        /// AcceptedManifestCache and UpdateCoordinator together with the release origins.
        /// </summary>
        private const string ReleasePublicKeyXml = "<RSAKeyValue><Modulus>oRRZQoPaHluGnN1Wz1LCKC7uQp/cK9MxkLOuDorWGxZ/dWoFoANL1Kh1IrubXWs7dWwY/LYzpFK/1athMxv+RRLu18OhiUGyrmEjlPFbr56UtdH0oKxXWDmvhMr3tvSFHMDYYabI4zrQ4T1NHfJbOVGubjD8y1lH9sacBfUnhLmBmElRst9QYqYnbjBveu+83/5cujQAqmnuvWwqb5e/K0ASFrNfid3dDurcGHEzhmrRBMjFkSJc3uuqp/MkP+SyaWhsbxYYj53p5Ux/wzO2JydypcIy0b0ME1lT2hs0BVlZG2gNw+BKbz5lbDfUXafEc0GvFbxrdoIab2Tq7uIl6Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// Factory called once for each operation that needs a manifest source. A batch wraps one
        /// result in a CachedManifestSource, so operations inside that batch stop calling the
        /// factory.
        /// </summary>
        private readonly Func<IManifestSource> _source;
        /// <summary>
        /// Factory called for each download estimate, graphics preview and update, so every such
        /// operation gets its own fetcher.
        /// </summary>
        private readonly Func<IFileFetcher> _fetcher;
        /// <summary>
        /// Release origins, passed unchanged to AcceptedManifestCache, UpdateCoordinator and
        /// OpenVerifiedFiles.
        /// </summary>
        private readonly ReleaseOrigin.Set _origins;
        private readonly string _publicKey;
        /// <summary>
        /// Lowest release generation this instance accepts. InspectCore rejects any release below
        /// it, and OpenVerifiedFiles rejects any accepted.json record below it.
        /// </summary>
        private readonly long _minimumGeneration;
        /// <summary>
        /// Shared payload cache directory. It may be null, in which case CreatePayloadCache goes
        /// straight to the default SharedPayloadCache constructor.
        /// </summary>
        private readonly string _payloadCacheDirectory;
        /// <summary>
        /// Expansion served by this instance, already normalised by GameExpansion.Require. Clients
        /// of any other expansion are forwarded through ForExpansion.
        /// </summary>
        private readonly string _expansion;
        /// <summary>
        /// One-slot gate that serialises checks, updates, launches, graphics previews and archive
        /// reconciliation on this instance. FetchReleaseMetadataAsync only tries it with a zero
        /// timeout and gives up if it is taken.
        /// </summary>
        private readonly SemaphoreSlim _work = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Batch currently open, or null. BeginBatch sets it. UpdateBatch.Dispose clears it only
        /// when that batch is still the one stored. It is read from thread-pool work without taking
        /// the gate.
        /// </summary>
        private volatile UpdateBatch _batch;
        /// <summary>
        /// Fixed local development source, or the first value the loader returned. When a loader
        /// exists, ResolveLocalPreview asks the loader again instead of reading this field.
        /// </summary>
        private volatile HubLocalPreviewSource _localPreview;
        /// <summary>
        /// Optional loader that ResolveLocalPreview calls on every operation, so a source
        /// configured or removed later is picked up without rebuilding the service.
        /// </summary>
        private readonly Func<HubLocalPreviewSource> _localPreviewLoader;
        /// <summary>
        /// Per-expansion child services, created on first use and kept for the lifetime of this
        /// instance. The dictionary object itself is the lock.
        /// </summary>
        private readonly Dictionary<string, HubLaunchService> expansionServices = new Dictionary<string, HubLaunchService>();
        /// <summary>
        /// Desktop preview configuration. DesktopService uses it to create the preview instance and
        /// to check that a client is bound to it.
        /// </summary>
        private HubDesktopPreview _desktopPreview;
        /// <summary>
        /// Lock that guards _desktopPreviewService for both DesktopService and
        /// LastDiagnosticRelease.
        /// </summary>
        private readonly object _desktopPreviewGate = new object();
        /// <summary>
        /// The desktop preview instance created first. Every later preview operation is routed to
        /// this same instance.
        /// </summary>
        private HubLaunchService _desktopPreviewService;
        /// <summary>
        /// Last release generation that ApplyCheck recorded for this expansion. It is written with
        /// Interlocked.Exchange and read with Interlocked.Read. Zero means nothing has been
        /// recorded yet.
        /// </summary>
        private long diagnosticGeneration;

        // One hub may control clients of several expansions. Each expansion keeps its own service.
        internal HubLaunchService ForExpansion(string expansion)
        {
            // Require validates and normalises the name, so the comparison below runs on the
            // canonical form. A differently spelled name therefore cannot create a second child.
            expansion = GameExpansion.Require(expansion);
            if (expansion == _expansion)
            {
                // Returning this instance ends the forwarding in CheckAsync, UpdateAsync and
                // LaunchAsync. Those methods only forward when the expansions differ.
                return this;
            }

            // The dictionary is the lock, so two concurrent requests for one new expansion cannot
            // both build and register a child.
            lock (expansionServices)
            {
                HubLaunchService service;
                if (!expansionServices.TryGetValue(expansion, out service))
                {
                    // The child shares the source, fetcher, origins, key and cache directory. Its
                    // minimum generation is TbcMinimumGeneration for "tbc" and MinimumGeneration
                    // for any other expansion. It is built with neither a local preview nor a
                    // desktop preview configuration.
                    service = new HubLaunchService(
                        _source,
                        _fetcher,
                        _origins,
                        _publicKey,
                        expansion == "tbc" ? ReleaseChannel.TbcMinimumGeneration : ReleaseChannel.MinimumGeneration,
                        _payloadCacheDirectory,
                        expansion);
                    // Forwards the child's status events to this instance's subscribers.
                    // StatusChanged is read when the child raises the event, so handlers added to
                    // the parent later still receive the child's reports.
                    service.StatusChanged += client => { if (StatusChanged != null) StatusChanged(client); };
                    expansionServices.Add(expansion, service);
                }
                return service;
            }
        }

        /// <summary>
        /// When set, this instance acts as a desktop preview service. DesktopService then accepts
        /// only a desktop preview client whose validated folder equals this root.
        /// </summary>
        internal string DesktopPreviewRoot { get; set; }

        internal string DesktopPreviewIdentity
        {
            // Identity of the configured desktop preview, or null when none is configured.
            get { return _desktopPreview == null ? null : _desktopPreview.Identity; }
        }

        /// <summary>
        /// Stores the preview configuration without creating a service. The preview instance is
        /// created by the first DesktopService call for a desktop preview client.
        /// </summary>
        internal void ConfigureDesktopPreview(HubDesktopPreview preview)
        {
            _desktopPreview = preview;
        }

        /// <summary>
        /// True when either a loader or a fixed local source exists. This holds even when the
        /// loader currently returns null, and callers then report LocalPreviewUnavailable instead
        /// of contacting the release service.
        /// </summary>
        internal bool UsesLocalPreview { get { return _localPreviewLoader != null || _localPreview != null; } }
        /// <summary>
        /// Raised by Set, ApplyCheck and any ReportVerification call that is not skipped. Each
        /// raise catches and discards exceptions thrown by handlers.
        /// </summary>
        public event Action<HubClient> StatusChanged;

        // Last release a check fetched successfully.
        internal ManifestFetchResult LastCheckedRelease { get; private set; }

        // Whether the client uses a preview source, and the last release generation seen for it.
        internal ValueTuple<bool, long?> LastDiagnosticRelease(HubClient client)
        {
            // Routes to the instance for the client's expansion first, because each instance
            // records only its own expansion's generation.
            HubLaunchService service = ForExpansion(client.Expansion);
            // A desktop preview client reports the generation recorded by the preview instance,
            // not by the regular instance.
            if (client.DesktopPreview)
            {
                // Reads the preview instance under its gate. The local variable is replaced, so a
                // null result is handled by the check that follows.
                lock (service._desktopPreviewGate) service = service._desktopPreviewService;
                // Without a preview instance, or with one bound to a different folder (compared
                // case-insensitively), the answer is "preview, generation unknown".
                if (service == null || !string.Equals(
                    service.DesktopPreviewRoot, client.Folder, StringComparison.OrdinalIgnoreCase))
                    return new ValueTuple<bool, long?>(true, null);
            }
            // A value of 0 means ApplyCheck never recorded a generation for this expansion, and it
            // is turned into a null generation below.
            long generation = Interlocked.Read(ref service.diagnosticGeneration);
            // The first item is true for a desktop preview client or a local-preview instance. The
            // second item is null when no generation has been recorded.
            return new ValueTuple<bool, long?>(
                client.DesktopPreview || service.UsesLocalPreview,
                generation > 0 ? generation : (long?)null);
        }

        /// <summary>
        /// Decides which instance handles the client. Null means this instance handles it. A
        /// non-null value is the preview instance the caller forwards to. An IOException means the
        /// client cannot be served here.
        /// </summary>
        private HubLaunchService DesktopService(HubClient client)
        {
            // This instance is a preview service, so it accepts only the preview client whose
            // validated folder matches its root, compared case-insensitively.
            if (DesktopPreviewRoot != null)
            {
                if (!client.DesktopPreview || !string.Equals(
                    HubLibrary.ValidateFolder(client.Folder, client.Expansion), DesktopPreviewRoot,
                    StringComparison.OrdinalIgnoreCase))
                    throw new IOException("This preview release can only update its separate desktop preview client.");
                // The preview configuration also checks that the client is the one it was bound
                // to, and it throws if not.
                _desktopPreview.AssertBoundClient(client);
                // Null tells the caller to go on with this instance, which already is the preview
                // service.
                return null;
            }
            // A regular client on a regular instance needs no routing.
            if (!client.DesktopPreview)
                return null;
            // A preview client with no preview configuration cannot be served. Callers turn this
            // IOException into DesktopUnavailable.
            if (_desktopPreview == null)
                throw new IOException("Desktop preview settings are unavailable in this launcher environment. Regular clients keep using the online release.");
            // CreateService runs on every call, but only the first result is stored. Later calls
            // return that stored instance, so its status forwarding is wired exactly once.
            HubLaunchService service = _desktopPreview.CreateService(client, _payloadCacheDirectory);
            lock (_desktopPreviewGate)
            {
                if (_desktopPreviewService == null)
                {
                    _desktopPreviewService = service;
                    // Forwards preview status events to this instance's subscribers. The delegate
                    // is copied to a local before it is invoked.
                    _desktopPreviewService.StatusChanged += item => { var on = StatusChanged; if (on != null) on(item); };
                }
                // Returned under the gate, so concurrent callers all receive the same stored
                // instance.
                return _desktopPreviewService;
            }
        }

        /// <summary>
        /// Reports a desktop preview routing failure. The result has neither CanLaunch nor
        /// UpdateAvailable, so ApplyCheck marks the client "blocked", or "missing" when its folder
        /// is gone.
        /// </summary>
        private HubCheckResult DesktopUnavailable(HubClient client, Exception error)
        {
            var result = new HubCheckResult
            {
                Summary = "The desktop preview is unavailable.",
                Detail = error.Message,
                UpdateAvailable = false
            };
            // Publishes through ApplyCheck, so the client and any StatusChanged subscribers see
            // the failure straight away.
            return ApplyCheck(client, result);
        }

        /// <summary>
        /// Result for a folder that is no longer present. ApplyCheck maps FolderUnavailable to the
        /// "missing" state.
        /// </summary>
        private HubCheckResult MissingFolder(HubClient client, Exception error)
        {
            return ApplyCheck(client, new HubCheckResult
            {
                FolderUnavailable = true,
                Summary = "The client folder is unavailable. Reconnect its drive, then choose Check again.",
                DiagnosticError = error
            });
        }

        /// <summary>
        /// Turns an unexpected exception into a result. A vanished folder is reported as missing.
        /// Any other error clears the graphics state and marks the client "error".
        /// </summary>
        private HubCheckResult CheckFailed(HubClient client, Exception error, string summary)
        {
            // Checks the folder first, because a disconnected drive usually shows up as an I/O
            // error and deserves the reconnect message rather than a generic failure.
            if (!Directory.Exists(client.Folder))
                return MissingFolder(client, error);
            // These six fields describe graphics from an earlier successful check. They are
            // cleared so the client no longer carries them after a failure.
            client.GraphicsVerified = false;
            client.AppliedGraphicsProfile = null;
            client.Graphics = null;
            client.GraphicsManifest = null;
            client.GraphicsReleaseHash = null;
            client.WithdrawnGraphicsProfile = null;
            // Set with ready false marks the client "error" with UpdateAvailable true, resets
            // requirements and tweak information, and raises StatusChanged.
            Set(client, "error", error.Message, false);
            // The returned result does not go through ApplyCheck, because Set has already updated
            // and published the client.
            return new HubCheckResult
            {
                Summary = summary,
                Detail = error.Message,
                DiagnosticError = error
            };
        }

        // Fetches the release metadata unless another operation currently holds the work gate.
        internal async Task<ManifestFetchResult> FetchReleaseMetadataAsync(
            CancellationToken cancel)
        {
            // WaitAsync(0) returns false at once when another operation holds the gate. A
            // local-preview instance also returns null, so a null result means "nothing fetched"
            // in either case.
            if (UsesLocalPreview || !await _work.WaitAsync(0, cancel).ConfigureAwait(false))
                // Decline an overlapping pass rather than issuing a duplicate request.
                return null;
            try
            {
                // Runs the blocking fetch on the thread pool with a fresh source from the factory.
                // It does not use the batch source and does not update LastCheckedRelease.
                return await Task.Run(
                    () => _source().Fetch(ReleaseChannel.ManifestFor(_expansion),
                        ReleaseChannel.SignatureFor(_expansion), cancel), cancel)
                    .ConfigureAwait(false);
            }
            finally
            {
                // Only reached after the gate was acquired, because the try starts after the
                // successful WaitAsync.
                _work.Release();
            }
        }

        /// <summary>
        /// Production wiring: the channel's source, fetcher, origins, embedded key and vanilla
        /// minimum generation. The payload cache directory comes from HubStorage when none is
        /// given.
        /// </summary>
        public HubLaunchService(string payloadCacheDirectory = null)
            : this(ReleaseChannel.CreateManifestSource,
                ReleaseChannel.CreateFetcher,
                ReleaseChannel.Origins,
                ReleasePublicKeyXml,
                ReleaseChannel.MinimumGeneration,
                payloadCacheDirectory ?? new HubStorage().PayloadCacheDirectory)
        {
        }

        // Uses a local development source instead of the signed release.
        internal HubLaunchService(HubLocalPreviewSource localPreview) : this()
        {
            // The chained this() has already built a vanilla service. The fixed local source then
            // replaces every signed-release path in check, update and launch.
            _localPreview = localPreview;
        }

        internal HubLaunchService(Func<HubLocalPreviewSource> localPreviewLoader) : this()
        {
            // The loader is required and is called once here to fill _localPreview.
            // ResolveLocalPreview calls it again for each operation.
            _localPreviewLoader = localPreviewLoader ?? throw new ArgumentNullException(nameof(localPreviewLoader));
            _localPreview = localPreviewLoader();
        }

        private HubLocalPreviewSource ResolveLocalPreview()
        {
            // When a loader exists it is asked on every call, so a source that becomes unavailable
            // makes the next operation report LocalPreviewUnavailable.
            return _localPreviewLoader == null ? _localPreview : _localPreviewLoader();
        }

        /// <summary>
        /// Full constructor used by tests, by ForExpansion and by the desktop preview factory. Only
        /// the expansion is validated here.
        /// </summary>
        internal HubLaunchService(Func<IManifestSource> source, Func<IFileFetcher> fetcher,
            ReleaseOrigin.Set origins, string publicKey, long minimumGeneration,
            string payloadCacheDirectory = null, string expansion = "vanilla")
        {
            _source = source;
            _fetcher = fetcher;
            _origins = origins;
            _publicKey = publicKey;
            _minimumGeneration = minimumGeneration;
            _payloadCacheDirectory = payloadCacheDirectory;
            // Throws for an unknown expansion, so no instance can exist for an unsupported
            // expansion.
            _expansion = GameExpansion.Require(expansion);
        }

        /// <summary>
        /// Returns a cache to be disposed by the caller, or null. Callers treat null as running
        /// without a shared cache.
        /// </summary>
        private SharedPayloadCache CreatePayloadCache()
        {
            if (_payloadCacheDirectory != null)
            {
                // The configured directory gets a 16 GiB limit. 16L keeps the product,
                // 17,179,869,184 bytes, in long arithmetic because it does not fit an int. I/O and
                // access errors fall through to the default cache.
                try { return new SharedPayloadCache(_payloadCacheDirectory, 16L * 1024 * 1024 * 1024); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // Falls back to the default cache location. If that fails too, null means the
            // operation continues without a cache.
            try { return new SharedPayloadCache(); }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        // Registers the verified files of a checked client in the shared payload cache so other
        // clients can reuse them.
        internal Task SeedSetupPayloadsAsync(HubClient client, HubCheckResult checkedClient, CancellationToken cancel)
        {
            // A desktop preview is refused here before any work is queued.
            if (client.DesktopPreview)
                // Payload seeding supplies bytes for regular clients; a preview must not serve as their source.
                throw new InvalidOperationException("A desktop preview cannot supply game files to regular clients.");
            return Task.Run(() =>
            {
                // Uses the strict validation, which also confirms the registered root, because
                // this code opens and records files under it.
                string root = HubLibrary.ValidateFolder(client.Folder, client.Expansion);
                string reason;
                // TryAcquire returns null with a reason when another operation holds the install
                // lock for this client.
                using (InstallLock slot = InstallLock.TryAcquire(root, out reason))
                {
                    if (slot == null) throw new IOException(reason);
                    // The game must not be running from this folder while its files are held and
                    // recorded.
                    if (GameProcess.IsRunningFrom(root, out reason)) throw new IOException(reason);
                    // Re-verifies and holds the files of exactly the checked generation and
                    // manifest hash. If accepted.json changed since the check, OpenVerifiedFiles
                    // throws. The files stay open until every path is recorded.
                    using (HoldVerifiedFiles(root, cancel, _origins, _publicKey, _minimumGeneration,
                        checkedClient.Generation, checkedClient.ManifestSha256, checkedClient.TargetGraphicsProfile,
                        _expansion, null))
                    {
                        using (SharedPayloadCache cache = CreatePayloadCache())
                        {
                            // Release metadata is authenticated rather than inferred from current files.
                            ValidatedManifest accepted = new AcceptedManifestCache(
                                    root, _origins, _publicKey).Read(checkedClient.Generation, checkedClient.ManifestSha256, out reason);
                            if (accepted == null) throw new IOException(reason);
                            // Resolves the checked graphics profile into its concrete file list,
                            // without a cache, so the seeded files match what was just held and
                            // verified.
                            ValidatedManifest seedRelease = accepted.WithGraphics(checkedClient.TargetGraphicsProfile,
                                GetType().Assembly.GetName().Version, null, null, false, cancel, null,
                                Path.Combine(root, "Data/patch-3.MPQ"));
                            // Each file is registered by its signed hash and size together with
                            // its absolute path. Manifest paths use '/', which is converted to the
                            // platform separator.
                            foreach (var file in seedRelease.Files)
                            {
                                cancel.ThrowIfCancellationRequested();
                                string path = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
                                // With no cache available the loop still runs and the task
                                // completes without registering anything.
                                if (cache != null) cache.Remember(file.Sha256, file.Size, path, cancel);
                            }
                        }
                    }
                }
            }, cancel);
        }

        // Copies visual and setup choices into a target client once its installed visual state is verified.
        internal async Task CopyVisualChoicesAsync(HubLibrary library, HubClient source, HubClient target,
            bool executable, CancellationToken cancel)
        {
            // The copy runs in three stages: hold the target's visual files, check the target
            // while recording its patch hash, then copy under the install lock. The FileLease
            // spans all three stages.
            string root = target.Folder;
            var missing = new List<string>();
            // Holds accepted.json and every world archive of the target open from the start until
            // the copy ends. File.OpenRead shares for reading only, so other writers are blocked
            // meanwhile.
            using (var files = new FileLease())
            {
                // Opening runs on the thread pool because it can block on file I/O. Folder
                // validation inside it throws if the registered root no longer resolves.
                await Task.Run(() =>
                {
                    HubLibrary.ValidateFolder(root, target.Expansion);
                    // accepted.json under .norrimex plus every path listed by
                    // WorldGraphics.ArchivePaths, each relative to the target root.
                    foreach (string item in new[] { Path.Combine(".norrimex", "accepted.json") }
                        .Concat(WorldGraphics.ArchivePaths))
                    {
                        string path = Path.Combine(root, item);
                        string reason;
                        // Refuses any path whose walk from the root is not clean, before the file
                        // is opened.
                        if (!FileSystemGuard.WalkIsClean(root, path, out reason)) throw new IOException(reason);
                        // A missing file is recorded rather than failing. It is later reserved
                        // with a placeholder so nothing can create it during the copy.
                        try { files.Streams.Add(File.OpenRead(path)); }
                        catch (FileNotFoundException) { missing.Add(path); }
                        catch (DirectoryNotFoundException) { missing.Add(path); }
                    }
                }, cancel);
                // Copy only a state the target's signed release still accepts.
                string patchHash = null;
                // Runs the full check on the target. The callback captures the patch hash that
                // InspectCore computed while it held the patch file open.
                HubCheckResult inspected = await CheckAsync(target, cancel,
                    observed => { patchHash = observed; });
                // Copying needs a verified installed visual state with a release hash, no pending
                // visual choice, and a captured patch hash. Otherwise the check's summary and
                // error are passed on in the exception.
                if (!inspected.GraphicsVerified || inspected.GraphicsReleaseHash == null ||
                    inspected.RequiresVisualChoice || patchHash == null)
                    throw new IOException("The installed visual options in " + target.Name + " could not be verified. " +
                        inspected.Summary, inspected.DiagnosticError);
                // The copy stage runs on the thread pool under the install lock. The folder is
                // validated again first, because the check ran in between.
                await Task.Run(() =>
                {
                    // Validation throws if the folder no longer resolves to the registered root.
                    HubLibrary.ValidateFolder(root, target.Expansion);
                    string blocked;
                    using (var slot = InstallLock.TryAcquire(root, out blocked))
                    {
                        if (slot == null) throw new IOException(blocked);
                        // The placeholders lease is disposed before the install lock, because the
                        // using statements unwind in reverse order.
                        using (var placeholders = new FileLease())
                        using (GameProcess.SettingsCopyFiles destination = GameProcess.SettingsCopyFiles.Hold(
                            root, target.Expansion, cancel))
                        {
                            // Holds the target's patch against the hash captured during the check.
                            // A patch that was replaced after the check is not accepted.
                            destination.HoldVerifiedPatch(patchHash, cancel);
                            // Each previously missing file is created empty with CreateNew and
                            // FileShare.None and deleted on close. CreateNew fails if the file
                            // appeared since the first stage, and the open handle stops others
                            // creating it until the lease ends.
                            foreach (string path in missing)
                            {
                                string reason;
                                if (!FileSystemGuard.WalkIsClean(root, path, out reason))
                                    throw new IOException(reason);
                                try
                                {
                                    placeholders.Streams.Add(new FileStream(path, FileMode.CreateNew,
                                        FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose));
                                }
                                catch (IOException cause)
                                {
                                    // Wraps the failure with a message asking for a new check,
                                    // keeping the original I/O error as the inner exception.
                                    throw new IOException("The destination's visual files changed or are in use. Check it again.", cause);
                                }
                            }
                            // Copies the setup choices with the verified applied profile, or
                            // "original" when none is applied. The callback throws on cancellation
                            // or when the destination game is running.
                            library.CopySetupChoices(source, target, executable, true,
                                inspected.AppliedGraphicsProfile ?? "original", () =>
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    string running;
                                    if (destination.IsRunning(out running)) throw new IOException(running);
                                });
                        }
                    }
                }, cancel);
            }
        }

        // Restores, recovers or retires the external visual archives of a verified signed Vanilla client.
        internal async Task<string> ReconcileExternalGraphicsAsync(HubClient client, string command, CancellationToken cancel)
        {
            // Only a signed vanilla client qualifies. Desktop preview clients and local-preview
            // instances are refused before the gate is taken.
            if (client == null || client.Expansion != "vanilla" || client.DesktopPreview || UsesLocalPreview)
                throw new InvalidOperationException("External visual archives require a verified signed Vanilla client.");
            // Waits for the gate, so reconciliation never overlaps a check, update or launch on
            // this instance.
            await _work.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
            // All file work runs on the thread pool. The awaited string is the message from the
            // chosen transaction.
            return await Task.Run(() =>
            {
                // Strict validation, because this code may move or retire archives under the root.
                string root = HubLibrary.ValidateFolder(client.Folder, client.Expansion);
                string reason;
                // The install lock is passed into each transaction as its slot.
                using (var slot = InstallLock.TryAcquire(root, out reason))
                {
                    if (slot == null) throw new IOException(reason);
                    if (GameProcess.IsRunningFrom(root, out reason))
                        throw new IOException(reason);
                    // A new transaction object is created for each request. The command string
                    // selects restore, recover or retire.
                    ExternalGraphicsArchives transaction = new ExternalGraphicsArchives();
                    // Restore and recover run without the launch checks below, so they are
                    // available for a client that cannot currently launch.
                    if (command == "externalGraphicsRestore")
                        return transaction.RestoreKnownEpoch(root, slot).Message;
                    if (command == "externalGraphicsRecover")
                        return transaction.RecoverInterruptedMigration(root, slot).Message;
                    // Any unrecognised command throws before any file is touched.
                    if (command != "externalGraphicsRetire")
                        throw new InvalidOperationException("Choose an external graphics action.");
                    // Retiring requires a launchable client with no pending configuration, because
                    // it relies on the verified visual state.
                    if (!client.CanLaunch || client.ConfigurationPending)
                        throw new IOException("Apply and check your visual choices first.");
                    // Opens the accepted release for migration: no expected generation (0), the
                    // client's editing profile, and the held-files flag set, so the folder is
                    // validated for reading only. The lease exposes the resolved release and the
                    // held migration files.
                    using (SharedPayloadCache cache = CreatePayloadCache())
                    using (FileLease files = OpenVerifiedFiles(
                        root, cancel, _origins, _publicKey, _minimumGeneration, 0, null,
                        client.GraphicsEditProfile, _expansion, cache, null, true, true))
                    {
                        // Retiring receives the verified release and the held migration files, and
                        // both remain open until the using block ends.
                        return transaction.RetireKnownEpoch(root, slot, files.Release,
                            client.GraphicsEditProfile, files.Migration).Message;
                    }
                }
            }, cancel).ConfigureAwait(false);
            }
            finally { _work.Release(); }
        }

        // Estimates the download needed for a Vanilla model or world option.
        internal Task<VisualDownloadEstimate> EstimateGraphicsDownloadAsync(
            HubClient client, string option, CancellationToken cancel)
        {
            // Only the two vanilla preview options are accepted. Any other option or expansion
            // throws before any work starts.
            if (client.Expansion != "vanilla" || (option != "scenery" && option != "characters"))
                throw new InvalidOperationException("Choose a Vanilla model or world preview.");
            // Translates the option into the client's target graphics profile and estimates that
            // selection.
            return EstimateGraphicsSelectionAsync(client, HubContentOptions.GraphicsProfile(client, option, true), cancel);
        }

        internal Task<VisualDownloadEstimate> EstimateGraphicsSelectionAsync(
            HubClient client, string target, CancellationToken cancel)
        {
            // A preview client is estimated by the preview instance. Misrouting throws out of this
            // method instead of being turned into a result.
            HubLaunchService routed = DesktopService(client);
            // Forwards the call to the preview instance, which then handles this client itself.
            if (routed != null) return routed.EstimateGraphicsSelectionAsync(client, target, cancel);
            // Client fields are captured on the calling thread before the work moves to the thread
            // pool.
            ValidatedManifest release = client.GraphicsManifest;
            // The installed profile counts only when verified. A verified client with no applied
            // profile counts as "original", and an unverified one as unknown (null).
            string installed = client.GraphicsVerified ? client.AppliedGraphicsProfile ?? "original" : null;
            string folder = client.Folder;
            List<HubFileIdentity> identities = client.DiagnosticFiles;
            // Uses the patch identity recorded by the last check's DiagnosticFiles, if any, so the
            // estimate can reuse the observed patch hash and size.
            HubFileIdentity patch = identities == null ? null : identities.FirstOrDefault(
                f => f.File == "patch");
            // Runs without the _work gate, with a fresh fetcher. A missing patch identity passes a
            // null hash and a size of 0.
            return Task.Run(() => ModularGraphics.EstimateDownload(
                release, target, installed, folder, _payloadCacheDirectory,
                _fetcher(), cancel, patch == null ? null : patch.Observed,
                patch == null ? 0 : patch.Size), cancel);
        }

        // Loads a comparison preview for a graphics option of the client's signed release.
        internal async Task<HubGraphicsComparison> GraphicsPreviewAsync(
            HubClient client, string profile, CancellationToken cancel)
        {
            // Preview clients are served by their preview instance. Routing errors propagate.
            HubLaunchService routed = DesktopService(client);
            // Forwards the call to the preview instance, which then handles this client itself.
            if (routed != null) return await routed.GraphicsPreviewAsync(client, profile, cancel).ConfigureAwait(false);
            // Only a variant listed in the graphics of the client's last checked signed release
            // can be previewed. Anything else throws.
            ValidatedGraphicsVariant variant = client.Graphics == null ? null :
                client.Graphics.Variants.FirstOrDefault(v => v.Id == profile);
            if (variant == null)
                throw new InvalidOperationException("Choose a graphics option from this client's signed release.");
            // Takes the gate so the preview download does not overlap an update of the same
            // instance.
            await _work.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
                return await Task.Run(() =>
                {
                    // The payload cache lives only for this preview load and is disposed
                    // afterwards.
                    using (SharedPayloadCache cache = CreatePayloadCache())
                        return HubGraphicsPreview.Load(variant, _fetcher(), cache, cancel);
                }, cancel).ConfigureAwait(false);
            }
            finally { _work.Release(); }
        }

        // Makes every operation performed inside one user action use the same signed snapshot.
        internal IDisposable BeginUpdateBatch()
        {
            // Update batches also create a shared payload cache.
            return BeginBatch(true);
        }

        internal IDisposable BeginReadBatch()
        {
            // Read batches share only the cached manifest.
            return BeginBatch(false);
        }

        /// <summary>
        /// Returns null for a local-preview instance. Otherwise it returns the batch, whose
        /// disposal ends it.
        /// </summary>
        private IDisposable BeginBatch(bool downloads)
        {
            // Local-preview instances have no signed manifest to share, so callers get null, which
            // a using statement accepts.
            if (UsesLocalPreview) return null;
            // Only one batch can be open per instance. A second call before disposal throws.
            if (_batch != null) throw new InvalidOperationException("An update group is already active.");
            // The first successful fetch inside the batch is served to every later fetch for the
            // same URLs, so all operations in one user action see one release.
            CachedManifestSource manifest = new CachedManifestSource(_source());
            // Only update batches create a payload cache. The batch owns it and disposes it.
            SharedPayloadCache cache = downloads ? CreatePayloadCache() : null;
            _batch = new UpdateBatch(this, manifest, cache);
            // Returning the batch itself means disposing it clears _batch and releases the cache.
            return _batch;
        }

        public Task<HubCheckResult> CheckAsync(HubClient client, CancellationToken cancel)
        {
            // Public entry without a patch-hash callback.
            return CheckAsync(client, cancel, null);
        }

        /// <summary>
        /// Shared by the public check and by CopyVisualChoicesAsync, which passes a callback that
        /// receives the installed patch's hash.
        /// </summary>
        private async Task<HubCheckResult> CheckAsync(
            HubClient client, CancellationToken cancel, Action<string> copyPatchIdentity)
        {
            // A null client throws ArgumentNullException before any routing.
            if (client == null) throw new ArgumentNullException("client");
            // Forwards to the instance for the client's expansion. That instance's own gate
            // serialises the work.
            if (GameExpansion.Require(client.Expansion) != _expansion)
                return await ForExpansion(client.Expansion).CheckAsync(client, cancel, copyPatchIdentity).ConfigureAwait(false);
            try
            {
                // A preview client is checked by its preview instance. If routing fails, the
                // client is marked as preview-unavailable instead of throwing.
                HubLaunchService desktop = DesktopService(client);
                if (desktop != null)
                    return await desktop.CheckAsync(client, cancel).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException || error is InvalidOperationException)
            {
                return DesktopUnavailable(client, error);
            }

            // Waits for exclusive use of this instance before touching the folder.
            await _work.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
            return await Task.Run(() =>
            {
                // Set marks the client "checking", resets requirements and tweak data, and
                // publishes, so watchers see the check begin at once.
                Set(client, "checking", "Checking for available updates…");
                try
                {
                    // Read-only validation is enough to inspect. The stricter validation is only
                    // needed when a setup copy is pending.
                    string root = HubLibrary.ValidateFolderForReading(client.Folder, client.Expansion);
                    // Strict validation throws if the folder no longer matches the registered
                    // root, which keeps recovery from running elsewhere.
                    if (HubSetupTransfer.HasPending(root))
                        // A pending setup copy needs the exact registered root before it can be recovered.
                        HubLibrary.ValidateFolder(client.Folder, client.Expansion);
                    // Recover returns a note about any recovered setup copy, or null. The note is
                    // appended to the final result.
                    string transferNote = HubSetupTransfer.Recover(root);
                    HubLocalPreviewSource preview = ResolveLocalPreview();
                    HubCheckResult result;
                    // A local development source replaces the signed check and reports through the
                    // same verification progress.
                    if (preview != null)
                        result = preview.Check(client.Folder, cancel, client.OptionalTweaks,
                            (percent, phase) => ReportVerification(client, percent, phase));
                    else if (_localPreviewLoader != null)
                        result = LocalPreviewUnavailable();
                    else
                    {
                        // A batch's payload cache is reused. Otherwise a private cache is made
                        // only for vanilla when the cache directory exists, and it is disposed
                        // when this inspection ends.
                        SharedPayloadCache batched = _batch?.Payloads;
                        // Identifies installed visuals only for vanilla, and only when a patch
                        // hash is requested or no graphics baseline is pending. The catalogue is
                        // retained, the installed graphics setting is honoured, and visual-only
                        // successors may be held back.
                        using (SharedPayloadCache cache = batched == null && _expansion == "vanilla" &&
                            Directory.Exists(_payloadCacheDirectory) ? CreatePayloadCache() : null)
                            result = InspectForOperation(client.Folder, new RecordingManifestSource(
                                    _batch == null ? _source() : _batch.Manifest,
                                    fetched => LastCheckedRelease = fetched),
                                _origins, _publicKey, _minimumGeneration, cancel, client.OptionalTweaks, (percent, phase) => ReportVerification(client, percent, phase), client.GraphicsProfile, client.AutoLogin, _expansion, batched ?? cache,
                                (copyPatchIdentity != null || client.PendingGraphicsBaseline == null) &&
                                    _expansion == "vanilla", null, true,
                                client.KeepInstalledGraphics, copyPatchIdentity, true);
                    }
                    // A local source cannot serve graphics options, so a selected profile
                    // overrides whatever the local check returned.
                    if (preview != null && client.GraphicsProfile != null)
                        result = LocalGraphicsUnavailable();
                    // Publishes the result and appends any recovery note. acknowledge true marks
                    // the recovery notice as shown once it has been published.
                    return WithRecoveryNote(client, ApplyCheck(client, result), transferNote, true);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the client "unchecked" and rethrows, so the caller sees
                    // the cancellation.
                    Set(client, "unchecked", "The check was cancelled.");
                    throw;
                }
                catch (Exception error)
                {
                    // Any other failure becomes a result through CheckFailed, so CheckAsync
                    // returns instead of throwing.
                    return CheckFailed(client, error, "The client could not be checked.");
                }
            }, cancel).ConfigureAwait(false);
            }
            finally { _work.Release(); }
        }

        /// <summary>
        /// Static entry that leaves out the world-file retention, catalogue, keep-installed and
        /// visual-successor options. Update uses it for re-inspections against the cached release.
        /// </summary>
        internal static HubCheckResult Inspect(string folder, IManifestSource source,
            ReleaseOrigin.Set origins, string publicKeyXml, long minimumGeneration,
            CancellationToken cancel, IEnumerable<string> desiredTweaks = null,
            Action<int?, string> progress = null, string graphicsProfile = null,
            bool? desiredAutoLogin = null, string expansion = "vanilla",
            SharedPayloadCache graphicsCache = null, bool identifyInstalledVisuals = false)
        {
            return InspectForOperation(folder, source, origins, publicKeyXml, minimumGeneration, cancel,
                desiredTweaks, progress, graphicsProfile, desiredAutoLogin, expansion, graphicsCache,
                identifyInstalledVisuals, null, false);
        }

        /// <summary>
        /// Wraps InspectCore with graphics bookkeeping and vanilla login, baseline and
        /// character-model checks. It then copies the findings in GraphicsCheck onto the result.
        /// </summary>
        private static HubCheckResult InspectForOperation(string folder, IManifestSource source,
            ReleaseOrigin.Set origins, string publicKeyXml, long minimumGeneration,
            CancellationToken cancel, IEnumerable<string> desiredTweaks, Action<int?, string> progress,
            string graphicsProfile, bool? desiredAutoLogin, string expansion,
            SharedPayloadCache graphicsCache, bool identifyInstalledVisuals,
            WorldLaunchFiles worldFiles = null, bool retainCatalogue = false,
            bool keepInstalled = false, Action<string> copyPatchIdentity = null,
            bool playVisualUpdate = false)
        {
            // keepInstalled can run two inspection passes. The caching wrapper makes the second
            // pass reuse the first pass's successful fetch, so both compare against one release.
            if (keepInstalled)
                // Both inspection passes below must see the same fetched release.
                source = new CachedManifestSource(source);
            // Collects the graphics findings that InspectCore records while it checks files.
            var selection = new GraphicsCheck();
            var identities = new List<HubFileIdentity>();
            // Runs one InspectCore pass. A VisualChoiceRequired exception is turned into a
            // configuration result that still records what the exception reported about the
            // installed patch.
            HubCheckResult ReadSelection(bool identify, bool preserve, WorldArchiveHashes worldHashes)
            {
                try
                {
                    return InspectCore(folder, source, origins, publicKeyXml, minimumGeneration, cancel,
                        desiredTweaks, progress, graphicsProfile, selection, GameExpansion.Require(expansion), graphicsCache,
                        identities, identify, worldFiles, retainCatalogue, preserve, copyPatchIdentity, worldHashes,
                        playVisualUpdate);
                }
                catch (VisualChoiceRequired choice)
                {
                    // A non-null Patch means the installed patch was identified. The "original"
                    // profile is stored as no applied profile.
                    selection.Verified = choice.Patch != null;
                    selection.AppliedProfile = choice.Patch == "original" ? null : choice.Patch;
                    selection.Pending = true;
                    return new HubCheckResult
                    {
                        Summary = choice.Message,
                        ConfigurationError = choice.Message,
                        ConfigurationErrorKind = "graphics",
                        RequiresVisualChoice = true
                    };
                }
            }
            HubCheckResult result;
            // One hash store serves both passes, so each world archive is hashed at most once.
            // Disposing it closes the archives it holds open.
            using (WorldArchiveHashes worldHashes = new WorldArchiveHashes(cancel))
            {
                // The first pass identifies installed visuals when asked or when keepInstalled is
                // set, and in the keepInstalled case it records the installed profile as the one
                // to preserve.
                result = ReadSelection(identifyInstalledVisuals || keepInstalled, keepInstalled, worldHashes);
                // When an installed profile was preserved, a second pass checks the folder against
                // that profile with fresh graphics state and a new identity list. The user's
                // selection is replaced by what is actually installed.
                if (keepInstalled && selection.PreservedProfile != null)
                {
                    graphicsProfile = selection.PreservedProfile;
                    selection = new GraphicsCheck();
                    identities.Clear();
                    result = ReadSelection(true, false, worldHashes);
                }
            }
            // Reports the profile actually checked, which is the preserved one when the second
            // pass ran.
            result.TargetGraphicsProfile = graphicsProfile;
            result.DiagnosticFiles = identities;
            // A held-back visual-only successor takes precedence over the checked release for the
            // graphics offered and for the hash reported.
            ValidatedManifest graphicsRelease = selection.Latest ?? selection.Release;
            result.GraphicsManifest = graphicsRelease;
            // The release hash and withdrawn profile come from the same manifest as
            // GraphicsManifest, whichever of the two that is.
            result.GraphicsReleaseHash = selection.Latest == null ? selection.ReleaseHash : selection.LatestHash;
            result.WithdrawnGraphicsProfile = selection.Latest == null ?
                selection.WithdrawnProfile : selection.LatestWithdrawn;
            result.Graphics = graphicsRelease == null ? null : graphicsRelease.Graphics;
            result.GraphicsOnline = selection.Online;
            result.AppliedGraphicsProfile = selection.AppliedProfile;
            result.GraphicsVerified = selection.Verified;
            // The observed patch hash is reported only when the installed visuals were verified.
            result.VerifiedPatchSha256 = selection.Verified ? selection.ObservedHash : null;
            result.GraphicsPending = selection.Pending;
            // OR keeps any pending flags InspectCore already set, such as unapplied tweaks.
            result.ConfigurationPending |= selection.Pending;
            // Login checks apply only to a launchable vanilla client.
            if (result.CanLaunch && GameExpansion.Require(expansion) == "vanilla")
            {
                // Whether this release's profile login supports a login-mode choice for this
                // launcher's version.
                result.AutoLoginAvailable = ProfileLoginReview.SupportsLoginMode(
                    result.ProfileLogin, typeof(HubLaunchService).Assembly.GetName().Version);
                bool autoLoginEnabled;
                // If the client's login preference cannot be read, the feature is marked
                // unavailable. The result stays launchable, and a desired change is left pending.
                if (!HubClientLoginMode.TryRead(folder, out autoLoginEnabled))
                {
                    result.AutoLoginAvailable = false;
                    result.AutoLoginReason = "The client's login preference could not be read. Its saved settings were left alone.";
                    // Pending only when the user asked for a specific mode.
                    result.AutoLoginPending = desiredAutoLogin.HasValue;
                    result.ConfigurationPending |= result.AutoLoginPending;
                }
                else
                {
                    result.AutoLoginEnabled = autoLoginEnabled;
                    // Pending when the desired mode differs from the one saved. For example,
                    // desired true with saved false is pending.
                    result.AutoLoginPending = desiredAutoLogin.HasValue && desiredAutoLogin.Value != autoLoginEnabled;
                    result.ConfigurationPending |= result.AutoLoginPending;
                    // A client set to manual login on a release that cannot support the choice is
                    // blocked, and no update is offered.
                    if (!autoLoginEnabled && !result.AutoLoginAvailable)
                    {
                        result.CanLaunch = false;
                        result.UpdateAvailable = false;
                        result.Summary = "This release cannot honor the client's manual-login preference. A compatible Norrimex login-screen update is required.";
                    }
                }
                // An empty reason signals an available feature. The block above leaves its reason
                // unchanged.
                if (result.AutoLoginAvailable) result.AutoLoginReason = "";
            }
            if (result.CanLaunch && GameExpansion.Require(expansion) == "vanilla")
            {
                // Checks whether the initial vanilla rendering defaults are still to be applied.
                // Pending defaults make an update available without blocking launch.
                VanillaGraphicsDefaultStatus graphicsDefault = VanillaGraphicsDefaults.Inspect(result.VerifiedRoot);
                result.BaselinePending = graphicsDefault.Pending;
                result.ConfigurationPending |= graphicsDefault.Pending;
                result.UpdateAvailable |= graphicsDefault.Pending;
                // Appends with a space. A null Detail concatenates as empty, leaving a leading
                // space.
                if (graphicsDefault.Pending) result.Detail += " " + graphicsDefault.Detail;
            }
            string modelReason;
            // Character models with no 4× rendering setup block launch but offer an update. Only a
            // client that is still launchable is checked.
            if (result.CanLaunch && GameExpansion.Require(expansion) == "vanilla" &&
                !CharacterModelSupport.IsReady(result.VerifiedRoot, graphicsProfile, out modelReason))
            {
                result.CanLaunch = false;
                result.CharacterModelsPending = true;
                result.ConfigurationPending = true;
                result.UpdateAvailable = true;
                result.ConfigurationError = modelReason;
                result.ConfigurationErrorKind = "graphics";
                result.Summary = "The character models need their required 4× rendering setup.";
                result.Detail += " " + modelReason;
            }
            // The same instance InspectCore returned, with all the flags above merged into it.
            return result;
        }

        /// <summary>
        /// The core comparison of a folder against a signed release. Each early return produces a
        /// result instead of throwing, except for cancellation, I/O errors and graphics exceptions
        /// that are not caught here.
        /// </summary>
        private static HubCheckResult InspectCore(string folder, IManifestSource source,
            ReleaseOrigin.Set origins, string publicKeyXml, long minimumGeneration,
            CancellationToken cancel, IEnumerable<string> desiredTweaks, Action<int?, string> progress,
            string graphicsProfile, GraphicsCheck graphics, string expansion,
            SharedPayloadCache graphicsCache, List<HubFileIdentity> identities,
            bool identifyInstalledVisuals, WorldLaunchFiles worldFiles, bool retainCatalogue,
            bool keepInstalled, Action<string> copyPatchIdentity, WorldArchiveHashes worldHashes,
            bool playVisualUpdate)
        {
            // Stops before any file is opened when the operation was already cancelled.
            cancel.ThrowIfCancellationRequested();
            ReportCheckProgress(progress, null, "Checking client folder…");
            // Read-only validation. Throws if the folder does not resolve to a client of this
            // expansion.
            string root = HubLibrary.ValidateFolderForReading(folder, expansion);
            // An interrupted setup copy yields a result with neither launch nor update, because
            // only a new check can recover it.
            if (HubSetupTransfer.HasPending(root))
                return new HubCheckResult
                {
                    Summary = "This client has an interrupted setup copy.",
                    Detail = "Use Check again to restore its add-ons and preferences."
                };
            string reason;
            // A running client is reported as such, with no update offered.
            if (GameProcess.IsRunningFrom(root, out reason))
                return new HubCheckResult
                {
                    IsRunning = true,
                    UpdateAvailable = false,
                    Summary = "This client is already running.",
                    Detail = reason
                };

            // The client's lock directory holds update.lock, accepted.json and the transaction
            // folders.
            string lockDirectory = InstallLock.DirectoryFor(root);
            string updateLock = Path.Combine(lockDirectory, "update.lock");

            // Hold the patch while its identity is reported, and the update lock while the client is inspected.
            using (FileStream copyPatch = copyPatchIdentity == null ? null
                : File.OpenRead(Path.Combine(root, "Data/patch-3.MPQ")))
            using (FileStream copyLock = File.Exists(updateLock) ? new FileStream(
                updateLock, FileMode.Open, FileAccess.Read, FileShare.None) : null)
            {
                // The patch hash is reported before any check that might return early.
                if (copyPatch != null)
                    copyPatchIdentity(Hashing.Sha256Stream(copyPatch, cancel, null));
                string transactions = Path.Combine(lockDirectory, "transactions");
                // Leftover transaction folders or a legacy bootstrap record mean maintenance is
                // unfinished, so only Update is offered.
                if ((Directory.Exists(transactions) && Directory.GetDirectories(transactions).Length != 0) ||
                    File.Exists(Path.Combine(LauncherSelfUpdate.StateDirectory(root), "bootstrap-phase.json")))
                    return NeedsUpdate(
                        "This client has unfinished maintenance.",
                        "Use Update to resolve its game update; a pending legacy launcher update must finish in that client folder.");
                // accepted.json records the generation and manifest hash this client last
                // accepted.
                string acceptedPath = Path.Combine(lockDirectory, "accepted.json");
                AcceptedRelease accepted = null;
                if (File.Exists(acceptedPath))
                {
                    // The record must parse within the strict 8 KiB size limit and have a positive
                    // generation and a well-formed SHA-256. Anything else asks for repair.
                    if (!StrictJson.TryParseFile(acceptedPath, 8L * 1024, 4, out accepted, out reason) ||
                        accepted.Generation <= 0 || !Hashing.IsWellFormedSha256(accepted.ManifestSha256))
                        return new HubCheckResult
                        {
                            Summary = "This client's update record needs repair.",
                            Detail = reason
                        };
                }
                else if (File.Exists(acceptedPath + ".new"))
                {
                    return NeedsUpdate(
                        "This client has an interrupted update record.",
                        "Use Update to check and recover its files.");
                }

                ReportCheckProgress(progress, null, "Contacting update service…");
                // Fetches the manifest and signature for this expansion. A null Manifest in the
                // result means no usable release came back.
                ManifestFetchResult fetched = source.Fetch(
                    ReleaseChannel.ManifestFor(expansion), ReleaseChannel.SignatureFor(expansion), cancel);
                ValidatedManifest release = fetched.Manifest;
                bool releaseUnavailable = release == null;
                // Online is recorded before any fallback, so offline checks report graphics as
                // offline.
                graphics.Online = !releaseUnavailable;
                if (releaseUnavailable)
                {
                    // Offline with no accepted record leaves nothing to compare, so every
                    // requirement is marked unavailable and no update is offered.
                    if (accepted == null)
                    {
                        List<HubRequirement> unknown = HubRequirement.Unknown();
                        foreach (HubRequirement requirement in unknown)
                        {
                            requirement.Status = "unavailable";
                            requirement.Detail = "The signed release could not be loaded, so this file was not compared.";
                        }
                        return new HubCheckResult
                        {
                            UpdateAvailable = false,
                            Summary = "The signed release is unavailable; client files were not checked.",
                            Detail = string.Join("; ", fetched.Problems),
                            Requirements = unknown
                        };
                    }

                    // Offline with an accepted record falls back to the signed manifest cached in
                    // the client for exactly that generation and hash.
                    release = new AcceptedManifestCache(
                            root, origins, publicKeyXml).Read(
                        accepted.Generation, accepted.ManifestSha256, out reason);
                    if (release == null)
                        return new HubCheckResult
                        {
                            Summary = "The cached signed release could not be verified.",
                            Detail = reason
                        };
                }

                ValidatedManifest mainModelSuccessor = null;
                // When online for vanilla, a newer release is compared with the cached accepted
                // release. If only visuals changed, files are checked against the accepted release
                // and the newer one is kept as a successor. For example, accepted 40 and fetched
                // 41 with visual-only changes: checked against 40, successor 41.
                if (playVisualUpdate && !releaseUnavailable && accepted != null &&
                    expansion == "vanilla" && release.Generation > accepted.Generation &&
                    accepted.Generation >= minimumGeneration)
                {
                    ValidatedManifest mirroredAccepted = new AcceptedManifestCache(
                        root, origins, publicKeyXml).Read(
                        accepted.Generation, accepted.ManifestSha256, out reason);
                    if (mirroredAccepted != null && VisualRelease.OnlyVisualsChanged(mirroredAccepted, release))
                    {
                        mainModelSuccessor = release;
                        release = mirroredAccepted;
                    }
                }
                // True when the release being checked is the client's accepted one, from the
                // offline cache or held back. The fetched hash then describes a different manifest
                // and is not compared with the record.
                bool releaseCurrent = releaseUnavailable || mainModelSuccessor != null;

                // Refuses rollback. For example, accepted 41 and fetched 40 returns "older
                // release" even when 40 is above the minimum generation.
                if (release.Generation < minimumGeneration || (accepted != null &&
                    release.Generation < accepted.Generation))
                {
                    return new HubCheckResult { Summary = "The update service returned an older release that cannot be used." };
                }
                // The same generation with a different hash than the record means two releases
                // claim one generation, and the client stays blocked.
                if (!releaseCurrent && accepted != null &&
                    release.Generation == accepted.Generation &&
                    !Hashing.ConstantTimeEquals(fetched.Sha256, accepted.ManifestSha256))
                {
                    return new HubCheckResult { Summary = "The update service returned conflicting releases. This client remains blocked." };
                }
                // A signed manifest for another expansion is refused even when its signature is
                // valid.
                if (release.Expansion != expansion)
                    return new HubCheckResult
                    {
                        UpdateAvailable = false,
                        Summary = "This signed release belongs to a different game expansion."
                    };

                // Requirements start as "unknown" and are filled in while the files are checked.
                var requirements = HubRequirement.Unknown();
                graphics.Release = release;
                Version launcherVersion = typeof(HubLaunchService).Assembly.GetName().Version;
                // Graphics information is offered only for vanilla when the release permits launch
                // and this launcher meets both minimum versions. A non-null ReleaseHash later
                // decides which graphics failures are turned into results.
                if (expansion == "vanilla" &&
                    HubReleasePolicy.AllowsLaunch(release, expansion, out reason) &&
                    (release.MinimumLauncherVersion == null || launcherVersion >= release.MinimumLauncherVersion) &&
                    (release.Graphics == null || launcherVersion >= release.Graphics.MinimumLauncherVersion))
                {
                    // Uses the accepted hash when the release came from the client's cache. Both
                    // such paths require a non-null accepted record.
                    graphics.ReleaseHash = releaseCurrent ? accepted.ManifestSha256 : fetched.Sha256;
                    // A selected profile on a fetched release without graphics is recorded as
                    // withdrawn.
                    if (!releaseCurrent && release.Graphics == null && graphicsProfile != null)
                        graphics.WithdrawnProfile = graphicsProfile;
                }
                // The successor is offered only when it permits launch and its graphics accept
                // this launcher's version. Otherwise it is flagged as needing a newer launcher.
                if (mainModelSuccessor != null)
                {
                    string visualReason;
                    if (HubReleasePolicy.AllowsLaunch(mainModelSuccessor, expansion, out visualReason) &&
                        (mainModelSuccessor.Graphics == null ||
                        launcherVersion >= mainModelSuccessor.Graphics.MinimumLauncherVersion))
                    {
                        graphics.Latest = mainModelSuccessor;
                        graphics.LatestHash = fetched.Sha256;
                        if (mainModelSuccessor.Graphics == null && graphicsProfile != null)
                            graphics.LatestWithdrawn = graphicsProfile;
                    }
                    else
                    {
                        graphics.LatestNeedsLauncher = true;
                    }
                }
                // Adapts update progress to percent and text. For example, a fraction of 0.456
                // reports 46, and a file name is appended after " · ".
                InlineProgress visualProgress = progress == null ? null : new InlineProgress(update =>
                {
                    LauncherStatus.View view = LauncherStatus.Working(update);
                    progress((int)Math.Round(view.Progress.Fraction * 100), view.Text +
                        (String.IsNullOrEmpty(view.Progress.File) ? "" : " · " + view.Progress.File));
                });
                // The first graphics variant that has world archives. Its archive count is
                // compared below with the number of world slots checked.
                ValidatedGraphicsVariant worldVariant = graphics.Release.Graphics == null ? null :
                    graphics.Release.Graphics.Variants.FirstOrDefault(v => v.Archives.Count != 0);
                // These two counters are filled by both file loops. allWorldSlotsCurrent is passed
                // on only when every world slot of the variant was counted.
                int checkedWorldSlots = 0;
                bool allWorldSlotsCurrent = true;
                // Identifies which visual set is installed, searching older accepted releases as
                // well. It runs only when identification was requested and there is reason to
                // doubt the current state.
                Action recordInstalled = () =>
                {
                    if (!identifyInstalledVisuals)
                        return;
                    // An older accepted release may still describe the installed visual files.
                    bool retainedPrior = accepted != null && accepted.Generation < release.Generation;
                    // A retained world set counts when an older release exists and either a
                    // withdrawn set may be present or every archive of the world variant is on
                    // disk.
                    bool retainedWorld = retainedPrior &&
                        (WorldGraphics.MayHaveWithdrawnSet(root, graphics.Release) ||
                        (worldVariant != null && worldVariant.Archives.All(a =>
                        File.Exists(Path.Combine(root, a.Path)))));
                    // Skips identification when nothing is pending, no older release matters or
                    // the state is already verified, and no world set was retained.
                    if (!graphics.Pending && (!retainedPrior || graphics.Verified) && !retainedWorld)
                        return;
                    // Looks up the previous release lazily and reads world archive hashes from the
                    // shared store. The world-current flag is null until every world slot of the
                    // variant has been checked.
                    string identified = ModularGraphics.IdentifyAcrossReleases(graphics.Release,
                        () => new AcceptedManifestCache(root, origins, publicKeyXml)
                            .PreviousForGraphics(accepted, graphics.Release.Generation),
                        root, graphicsCache, launcherVersion, cancel, visualProgress,
                        keepInstalled, worldVariant == null || checkedWorldSlots != worldVariant.Archives.Count
                            ? (bool?)null : allWorldSlotsCurrent, null,
                        path => worldHashes.Read(path));
                    // Null means nothing could be identified, and the graphics state stays as the
                    // file loop left it.
                    if (identified == null)
                        return;
                    // The "original" profile is stored as no applied profile.
                    graphics.AppliedProfile = identified == "original" ? null : identified;
                    // With keepInstalled, the identified profile becomes the one
                    // InspectForOperation checks against in its second pass.
                    if (keepInstalled)
                        graphics.PreservedProfile = graphics.AppliedProfile;
                    graphics.Verified = true;
                };
                try
                {
                // Resolve the selected graphics profile into the release's file list.
                release = release.WithGraphics(graphicsProfile, launcherVersion, null, graphicsCache, false, cancel, visualProgress, Path.Combine(root, "Data/patch-3.MPQ"));
                }
                catch (GraphicsPreparationRequired)
                {
                    // The saved visual setup needs preparing again. The installed visuals are
                    // still identified, and a repair is offered.
                    graphics.Pending = true;
                    recordInstalled();
                    HubCheckResult prepare = NeedsUpdate("The saved visual setup needs to be prepared again.",
                        "Use Repair to restore the required patch and prepare your saved visual options. Your choices are kept; verified downloads are reused.", requirements);
                    prepare.RepairAvailable = true;
                    return prepare;
                }
                catch (VisualSpaceException cause)
                {
                    // Not enough disk space for visuals. The result carries the exception for
                    // diagnostics and reports graphics as pending.
                    graphics.Pending = true;
                    HubCheckResult prepare = NeedsUpdate(cause.Message,
                        "Free up space on the indicated drive and retry the visual update.", requirements);
                    prepare.DiagnosticError = cause;
                    return prepare;
                }
                catch (VisualOptionsWithdrawn cause) when
                    (graphics.ReleaseHash != null && release.Graphics?.Modular != null)
                {
                    graphics.Pending = true;
                    recordInstalled();
                    // Without the service, withdrawn options cannot be compared with newer
                    // offerings.
                    if (!graphics.Online)
                        return new HubCheckResult
                        {
                            Summary = "Your visual choices need the update service.",
                            Detail = "Check again when the launcher is online."
                        };
                    // Compares against the held-back successor when there is one, since it may
                    // still offer the options.
                    ValidatedGraphicsRelease view = (mainModelSuccessor ?? release).Graphics;
                    // When every withdrawn option is offered by the successor, Update installs
                    // them.
                    if (mainModelSuccessor != null && view != null && cause.Options.All(id =>
                        view.Variants.Any(v => v.Id == id)))
                        return NeedsUpdate("Your visual choices need an update.",
                            "Update installs the visual options you picked.", requirements);
                    // Hidden options, or no graphics at all, mean this launcher might not see the
                    // option, so a launcher update is suggested instead.
                    if (view == null || view.HiddenOptions != 0)
                        return new HubCheckResult
                        {
                            Summary = "A visual option you use is not offered to this launcher.",
                            Detail = "Update the launcher to see the newest visual options."
                        };
                    // Picks singular or plural wording from the number of withdrawn options.
                    bool single = cause.Options.Count == 1;
                    HubCheckResult result = NeedsUpdate(
                        single ? "A visual option you use is no longer offered."
                            : "Some visual options you use are no longer offered.",
                        "Update removes " + (single ? "it" : "them") + " and keeps your other visual choices.",
                        requirements);
                    // Marks the result as withdrawn, which makes Update return the check result at
                    // once without updating.
                    result.GraphicsWithdrawn = true;
                    return result;
                }
                catch (InvalidOperationException cause)
                {
                    // Other graphics resolution errors block the client with their own message.
                    // Graphics are recorded as pending only when they were offered.
                    if (graphics.ReleaseHash != null)
                    {
                        graphics.Pending = true;
                        recordInstalled();
                    }
                    return new HubCheckResult { Summary = cause.Message };
                }
                // The resolved patch and profile are stored before the file loop, because Observe
                // compares each hashed patch against them.
                graphics.ResolvedPatch = release.Files.FirstOrDefault(file =>
                    file.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
                graphics.ResolvedProfile = release.SelectedGraphicsId;
                // The resolved release must authorise every required file before anything is
                // hashed.
                if (!HubReleasePolicy.AllowsLaunch(release, expansion, out reason))
                    return new HubCheckResult
                    {
                        Summary = "This release does not authorize all required client files.",
                        Detail = reason,
                        Requirements = requirements
                    };

                // applied collects the paths of files that are out of date. The tweak variables
                // are filled when WoW.exe is inspected.
                var applied = new List<string>();
                var presentTweaks = new List<string>();
                var supported = new List<string>();
                bool tweaksAvailable = false;
                string tweakReason = "Update the required executable before changing its options.";
                // Running total of signed bytes already checked, used to scale the progress
                // percentage.
                long checkedFileBytes = 0;
                bool splitSceneryComplete = false;
                // World archive streams are kept open for launch only when the caller passed
                // WorldLaunchFiles, update.lock was held, the expansion is vanilla, and the
                // release's scenery variant has exactly 3 archives.
                if (worldFiles != null && copyLock != null && expansion == "vanilla")
                {
                    ValidatedGraphicsRelease graphicsRelease = release.Graphics;
                    splitSceneryComplete = graphicsRelease != null && graphicsRelease.Variants.Any(
                        v => v.Id == "scenery" && v.Archives.Count == 3);
                }
                // Checks each signed file in manifest order. Any early return from here on leaves
                // the remaining files unchecked.
                foreach (ValidatedFile entry in release.Files)
                {
                    // Cancellation is checked before each file is opened.
                    cancel.ThrowIfCancellationRequested();
                    // Control panel files share one label. Every other file shows its file name.
                    string phase = "Verifying " + (entry.Path.StartsWith(
                        "Interface/AddOns/NorrimexControlPanel/", StringComparison.OrdinalIgnoreCase)
                        ? "Norrimex Control Panel" : Path.GetFileName(entry.Path));
                    // For example, with 1000 total bytes, 400 done and 100 read, progress is 50.
                    // It is capped at 99, and Max(1, …) avoids dividing by zero for an empty
                    // release.
                    long before = checkedFileBytes;
                    Action<long> reportFile = read => ReportCheckProgress(
                        progress, (int)Math.Min(99, 100d * (before + read) /
                        Math.Max(1L, release.TotalBytes)), phase);
                    // Reports the start of each file before it is opened.
                    reportFile(0);
                    string path;
                    // The path must resolve inside the root and have a clean walk. Otherwise the
                    // check stops with a location error.
                    if (!SafePath.TryResolve(root, entry.Path, out path, out reason) ||
                        !FileSystemGuard.WalkIsClean(root, path, out reason))
                        return new HubCheckResult
                        {
                            Summary = "A client file is outside its expected location.",
                            Detail = reason
                        };
                    // A missing file stays not current and is counted as missing below.
                    bool exists = File.Exists(path);
                    bool current = false;
                    // Four files carry a diagnostic identity. Every other file gets null and is
                    // left out of identities.
                    string requirementId =
                        entry.Path.Equals("WoW.exe", StringComparison.OrdinalIgnoreCase) ? "executable" :
                        entry.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase) ? "patch" :
                        entry.Path.Equals("Interface/AddOns/NorrimexControlPanel/NorrimexControlPanel.toc",
                            StringComparison.OrdinalIgnoreCase) ? "ccp-toc" :
                        entry.Path.Equals("Interface/AddOns/NorrimexControlPanel/MCP.lua",
                            StringComparison.OrdinalIgnoreCase) ? "ccp-entry" : null;
                    // Stays null unless the file's size matched and its hash was computed.
                    string observedHash = null;
                    long fileSize = 0;
                    if (exists)
                    {
                        // FileShare.Read lets other readers in but blocks writers while the file
                        // is checked.
                        FileStream stream = new FileStream(path, FileMode.Open,
                            FileAccess.Read, FileShare.Read);
                        try
                        {
                            fileSize = stream.Length;
                            // WoW.exe is inspected for optional tweaks. An executable with
                            // accepted tweaks counts as current below even though its bytes
                            // differ.
                            if (String.Equals(entry.Path, "WoW.exe", StringComparison.OrdinalIgnoreCase))
                            {
                                tweaksAvailable = HubExecutableTweaks.TryInspect(stream, entry,
                                    out presentTweaks, out tweakReason);
                                supported = HubExecutableTweaks.SupportedOptions(entry);
                            }
                            Action<string> observe = null;
                            // Observe the patch hash only when its size matches a known patch of this release.
                            if (entry.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase) &&
                                (entry.Size == stream.Length ||
                                graphics.Release.Files.Any(file => file.Path.Equals(
                                        "Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase) &&
                                        file.Size == stream.Length) ||
                                (graphics.Release.Graphics != null && graphics.Release.Graphics.Modular == null &&
                                graphics.Release.Graphics.Variants.Any(variant => variant.File.Size == stream.Length))))
                                observe = hash => graphics.Observe(hash, stream.Length);
                            // Keeps the patch observer, so the identity recorder below can chain
                            // to it.
                            Action<string> observePatch = observe;
                            // Identity files record their hash only when their size equals the
                            // signed size, and each hash is still passed on to the patch observer.
                            if (requirementId != null && stream.Length == entry.Size)
                                observe = hash =>
                                {
                                    observedHash = hash;
                                    if (observePatch != null)
                                        observePatch(hash);
                                };
                            // A file is current when its policy is "once" (existing is enough),
                            // when a world archive's size and shared hash match, when other files
                            // match their signed bytes, or when WoW.exe carries accepted tweaks.
                            current = entry.Policy == "once" ||
                                (WorldGraphics.IsPath(entry.Path) ?
                                    stream.Length == entry.Size &&
                                    worldHashes.Read(path, reportFile) == entry.Sha256 :
                                    MatchesSignedBytes(stream, entry, cancel, reportFile, observe)) ||
                                (String.Equals(entry.Path, "WoW.exe", StringComparison.OrdinalIgnoreCase) && tweaksAvailable);
                            // A current world archive is handed to the launch files still open.
                            // Clearing the local stops the finally block from closing it.
                            if (current && splitSceneryComplete && entry.Policy == "repair" &&
                                WorldGraphics.IsPath(entry.Path))
                            {
                                worldFiles.Keep(path, entry, stream);
                                stream = null;
                            }
                        }
                        finally
                        {
                            if (stream != null) stream.Dispose();
                        }
                    }
                    // A patch stored under a non-canonical file name is treated as out of date, so
                    // Update renames it.
                    if (entry.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase) &&
                        !HubPatchFilename.IsCanonical(root, expansion))
                        current = false;
                    // Every world slot is counted, and a single outdated slot makes the whole set
                    // not current.
                    if (WorldGraphics.IsPath(entry.Path)) { ++checkedWorldSlots; allWorldSlotsCurrent &= current; }
                    // Records the expected and observed identity, the size and whether the patch
                    // file name is canonical. The other three files always count as canonical.
                    if (requirementId != null)
                        identities.Add(new HubFileIdentity
                        {
                            File = requirementId,
                            Expected = entry.Sha256,
                            Observed = observedHash,
                            Size = fileSize,
                            Canonical = requirementId != "patch" ||
                                HubPatchFilename.IsCanonical(root, expansion)
                        });
                    // Advances by the signed size, not the actual size, so the progress totals
                    // match release.TotalBytes.
                    checkedFileBytes += entry.Size;
                    // Reports the file as fully read, even when it was missing or hashing was
                    // skipped.
                    reportFile(entry.Size);

                    // Updates each requirement this entry belongs to, either the aggregate control
                    // panel requirement or the one matching this file path.
                    foreach (HubRequirement requirement in requirements)
                    {
                        // The control panel requirement combines its files: missing overrides
                        // outdated, outdated overrides ready, and ready is set only from unknown.
                        if (requirement.Id == "ccp" && entry.Path.StartsWith(
                            "Interface/AddOns/NorrimexControlPanel/", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!exists) requirement.Status = "missing";
                            else if (!current && requirement.Status != "missing") requirement.Status = "outdated";
                            else if (requirement.Status == "unknown") requirement.Status = "ready";
                            // The detail always follows the combined status.
                            requirement.Detail = requirement.Status == "ready" ? "Matches the signed release."
                                : requirement.Status == "missing" ? "A required control panel file is missing."
                                : "Use Update to repair Norrimex Control Panel.";
                        }
                        else if (String.Equals(requirement.Path, entry.Path, StringComparison.OrdinalIgnoreCase))
                        {
                            // A single-file requirement takes this file's status directly.
                            requirement.Status = !exists ? "missing" : current ? "ready" : "outdated";
                            requirement.Detail = !exists ? "This required file is missing."
                                : current ? "Matches the signed release." : "Use Update to install the required version.";
                        }
                    }

                    // Out-of-date files are counted for the update message. A changed patch or
                    // world archive also marks graphics as pending.
                    if (!current)
                    {
                        applied.Add(entry.Path);
                        if (graphics.Release.Graphics != null && entry.Path.Equals(
                            "Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase))
                            graphics.Pending = true;
                        if (WorldGraphics.IsPath(entry.Path))
                        {
                            graphics.Pending = true;
                            // If the visuals had been verified, an outdated world archive removes
                            // the scenery component from the applied profile. The rest are joined
                            // with "-", and an empty set leaves no applied profile.
                            if (graphics.Verified)
                            {
                                string[] components = ModularGraphics.Components(graphics.AppliedProfile)
                                    .Where(id => id != "scenery").ToArray();
                                graphics.AppliedProfile = components.Length == 0 ? null : string.Join("-", components);
                            }
                        }
                    }
                }

                // Obsolete files listed by the release that must be removed. Finding one present
                // means an update is needed.
                foreach (ValidatedFile entry in release.ManagedRemovals)
                {
                    cancel.ThrowIfCancellationRequested();
                    string path;
                    if (!SafePath.TryResolve(root, entry.Path, out path, out reason) ||
                        !FileSystemGuard.WalkIsClean(root, path, out reason))
                        return new HubCheckResult
                        {
                            Summary = "A managed control panel file could not be checked.",
                            Detail = reason
                        };
                    // current records a match of the entry's own signed identity, and match also
                    // accepts one of its removal copies. A match means the obsolete file is still
                    // present and must be retired.
                    bool current = false;
                    bool match = false;
                    // Hashing is skipped unless the file exists and its size could match one of
                    // the removal's identities.
                    if (File.Exists(path) && entry.CanMatchRemovalSize(new FileInfo(path).Length))
                        using (FileStream stream = new FileStream(
                            path, FileMode.Open, FileAccess.Read, FileShare.Read))
                            match = WorldGraphics.IsPath(entry.Path) ?
                                entry.MatchesRemoval(worldHashes.Read(path), stream.Length, out current) :
                                entry.MatchesRemoval(stream, cancel, out current);
                    // A world removal slot counts as current when it holds the current world
                    // archive, as a world file does in the loop above.
                    if (WorldGraphics.IsPath(entry.Path))
                    {
                        ++checkedWorldSlots;
                        allWorldSlotsCurrent &= current;
                    }
                    // No match means the obsolete file is not present, and there is nothing to do.
                    if (!match) continue;
                    // A matched removal counts as an out-of-date file in the update message.
                    applied.Add(entry.Path);
                    if (WorldGraphics.IsPath(entry.Path))
                        graphics.Pending = true;
                    else
                    {
                        // A non-world removal belongs to the control panel, so its requirement
                        // becomes outdated.
                        HubRequirement ccp = requirements.First(item => item.Id == "ccp");
                        ccp.Status = "outdated";
                        ccp.Detail = "Use Update to retire an obsolete managed control panel file.";
                    }
                }

                // Identification runs after both loops, so the world slot counts are complete.
                recordInstalled();

                // A release with a per-client launcher requires GarveNia.exe in the root to match
                // its signed hash.
                if (release.Launcher != null)
                {
                    string launcherPath = Path.Combine(root, "GarveNia.exe");
                    bool launcherCurrent = FileSystemGuard.WalkIsClean(root, launcherPath, out reason) &&
                        File.Exists(launcherPath) && Hashing.ConstantTimeEquals(
                        Hashing.Sha256File(launcherPath), release.Launcher.Sha256);
                    if (!launcherCurrent)
                        return WithTweaks(
                            NeedsUpdate(
                            "This client requires its legacy launcher update.",
                            "The signed release still includes a per-client launcher. The hub will not replace itself or run the legacy bootstrap.",
                            requirements),
                            presentTweaks, supported, tweaksAvailable, tweakReason, desiredTweaks);
                }

                // For example, 1 out-of-date file reads "1 client file needs an update." and 3
                // read "3 client files need an update."
                if (applied.Count != 0)
                    return WithTweaks(
                        NeedsUpdate(
                        applied.Count + " client file" + (applied.Count == 1 ? " needs" : "s need") + " an update.",
                        "Nothing was changed. Use Update to install the signed release.",
                        requirements),
                        presentTweaks, supported, tweaksAvailable, tweakReason, desiredTweaks);

                // The files match, but launch also needs the record to name this release, by
                // matching hash unless the release came from the client's cache, and update.lock
                // to exist.
                bool recorded = accepted != null && accepted.Generation == release.Generation &&
                    (releaseCurrent || Hashing.ConstantTimeEquals(fetched.Sha256, accepted.ManifestSha256)) &&
                    File.Exists(updateLock);
                if (!recorded)
                    return WithTweaks(
                        NeedsUpdate(
                        "Use Update once to prepare this client.",
                        "The matching files must be recorded as an accepted signed release before Launch is available.",
                        requirements),
                        presentTweaks, supported, tweaksAvailable, tweakReason, desiredTweaks);

                // The cached signed manifest for the record must still verify, or the release must
                // be recorded again.
                if (new AcceptedManifestCache(root, origins, publicKeyXml).Read(accepted.Generation, accepted.ManifestSha256, out reason) == null)
                    return WithTweaks(NeedsUpdate("The accepted release needs to be recorded again.", reason, requirements),
                        presentTweaks, supported, tweaksAvailable, tweakReason, desiredTweaks);

                // A pending rename of the old control panel add-on blocks launch until Update
                // migrates it.
                if (HubControlPanelMigration.IsPending(root, cancel))
                {
                    HubRequirement ccp = requirements.First(item => item.Id == "ccp");
                    ccp.Status = "outdated";
                    ccp.Detail = "Update to migrate the old CCP add-on and saved settings.";
                    return WithTweaks(NeedsUpdate(
                        "The old control panel needs migration.",
                        "Use Update to keep your settings and finish the add-on rename.",
                        requirements), presentTweaks, supported, tweaksAvailable, tweakReason, desiredTweaks);
                }

                // For a modular graphics selection fetched online, the accepted graphics catalogue
                // is remembered when the caller asked for it.
                if (retainCatalogue && !releaseUnavailable && release.Graphics != null &&
                    release.Graphics.Modular != null && release.SelectedGraphicsId != null)
                {
                    try
                    {
                        AcceptedGraphicsCatalogue.RememberCached(
                            root, graphics.Release, graphicsCache, cancel);
                    }
                    catch (Exception cause) when (cause is IOException || cause is InvalidDataException ||
                        cause is UnauthorizedAccessException || cause is GraphicsPreparationRequired)
                    {
                        // Remembering the catalogue is best effort; the check result stands.
                    }
                }
                ReportCheckProgress(progress, 100, "Client files verified.");
                // Ready result. Generation and hash come from the accepted record, which the
                // recorded check above guarantees is present.
                HubCheckResult ready = new HubCheckResult
                {
                    CanLaunch = true,
                    UpdateAvailable = false,
                    VerifiedRoot = root,
                    Requirements = requirements,
                    Generation = accepted.Generation,
                    ManifestSha256 = accepted.ManifestSha256,
                    ProfileLogin = release.ProfileLogin,
                    Summary = releaseUnavailable ? "The installed signed release is complete. The update service is unavailable." : "This client matches the signed release."
                };
                // A held-back visual-only successor turns the ready result into a visual update
                // notice.
                if (mainModelSuccessor != null)
                    VisualUpdateNotice(ready, graphics, graphicsProfile, mainModelSuccessor);
                // The tweak merge can still mark configuration as pending and offer an update.
                return WithTweaks(ready, presentTweaks, supported, tweaksAvailable, tweakReason, desiredTweaks);
            }
        }

        // Presents a pending visual-only successor as a visual update rather than a required update.
        private static void VisualUpdateNotice(HubCheckResult result, GraphicsCheck graphics,
            string profile, ValidatedManifest latest)
        {
            // Checked in order: launcher too old, then a profile already withdrawn, then options
            // missing from the successor. Each earlier case leaves the result launchable without
            // offering an update.
            if (graphics.LatestNeedsLauncher)
            {
                result.Summary = "New visual options need a newer launcher.";
                result.Detail = "Play uses your current visual options. Update the launcher to get the new ones.";
                return;
            }
            if (graphics.LatestWithdrawn != null)
            {
                result.Summary = "Your visual options are no longer offered.";
                result.Detail = "Play keeps them until you choose Restore Original in Content.";
                return;
            }
            // An unparseable profile leaves selected null, which counts as nothing withdrawn.
            string[] selected = null;
            try { selected = ModularGraphics.Components(profile); }
            catch (InvalidOperationException) { }
            // A selected component absent from a modular successor counts as withdrawn.
            bool withdrawn = selected != null && latest.Graphics?.Modular != null && selected.Any(
                id => !latest.Graphics.Variants.Any(variant => variant.Id == id));
            // Withdrawn options combined with hidden options may only be invisible to this
            // launcher, so a launcher update is suggested.
            if (withdrawn && latest.Graphics.HiddenOptions != 0)
            {
                result.Summary = "New visual options need a newer launcher.";
                result.Detail = "Play uses your current visual options. Update the launcher to get the newest ones.";
                return;
            }
            // CanLaunch stays true, so ApplyCheck reports a visual update rather than a required
            // one.
            result.UpdateAvailable = true;
            result.VisualUpdateAvailable = true;
            result.Summary = "A visual update is available.";
            result.Detail = withdrawn
                ? "Play uses your current visual options. Update removes the ones no longer offered and keeps the others."
                : "Play uses your current visual options. Update applies the latest visual changes.";
        }

        // Identifies the accepted release of a client by its generation and manifest hash.
        internal static string AcceptedReleaseIdentity(string folder)
        {
            // Returns a "generation:hash" string, for example 42 followed by a colon and the
            // manifest hash, or null when the record is missing or does not parse.
            try
            {
                string acceptedPath = Path.Combine(
                    InstallLock.DirectoryFor(folder), "accepted.json");
                AcceptedRelease accepted;
                string unusedReason;
                // Parses with the same 8 KiB limit as the check, but ignores the failure reason.
                return File.Exists(acceptedPath) &&
                    StrictJson.TryParseFile(acceptedPath, 8L * 1024, 4, out accepted, out unusedReason)
                        ? accepted.Generation + ":" + accepted.ManifestSha256 : null;
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException ||
                error is ArgumentException)
            {
                // The ordinary signed check still reports the client's fault.
                return null;
            }
        }

        /// <summary>
        /// Result with an update offered and the given requirements. Without them, every
        /// requirement is unknown.
        /// </summary>
        private static HubCheckResult NeedsUpdate(string summary, string detail, List<HubRequirement> requirements = null)
        {
            return new HubCheckResult
            {
                UpdateAvailable = true,
                Summary = summary,
                Detail = detail,
                Requirements = requirements ?? HubRequirement.Unknown()
            };
        }

        /// <summary>
        /// Used when a loader exists but currently returns no source. Every requirement is marked
        /// unavailable and nothing is offered.
        /// </summary>
        private static HubCheckResult LocalPreviewUnavailable()
        {
            List<HubRequirement> requirements = HubRequirement.Unknown();
            foreach (HubRequirement requirement in requirements)
            {
                requirement.Status = "unavailable";
                requirement.Detail = "The local Vanilla source is not configured, so this file was not compared.";
            }
            return new HubCheckResult
            {
                UpdateAvailable = false,
                Summary = "The local Vanilla source is not configured; client files were not checked.",
                Detail = "Check client-source.json in Launcher settings.",
                Requirements = requirements
            };
        }

        /// <summary>
        /// Neither launch nor update is set, so ApplyCheck marks the client "blocked" until
        /// Original visuals are selected.
        /// </summary>
        private static HubCheckResult LocalGraphicsUnavailable()
        {
            return new HubCheckResult
            {
                Summary = "Graphics options require a signed release. Select Original visuals for this development source."
            };
        }

        /// <summary>
        /// Merges executable tweak state into a result. ConfigurationPending is overwritten here,
        /// and InspectForOperation ORs later flags onto it.
        /// </summary>
        private static HubCheckResult WithTweaks(HubCheckResult result, List<string> applied,
            List<string> supported, bool available, string reason, IEnumerable<string> desired)
        {
            // Null lists become empty lists.
            result.AppliedTweaks = applied ?? new List<string>();
            result.SupportedTweaks = supported ?? new List<string>();
            result.TweaksAvailable = available;
            result.TweakReason = available ? "Optional changes keep the required executable verified."
                : reason;
            // Pending when a selection exists, tweaks are available, and the validated selection
            // differs from the applied set. For example, desired {a} against applied {} is
            // pending.
            result.ConfigurationPending = desired != null && available &&
                !new HashSet<string>(HubExecutableTweaks.ValidateSelection(desired, result.SupportedTweaks),
                    StringComparer.Ordinal).SetEquals(result.AppliedTweaks);
            // A pending tweak change also offers an update.
            result.UpdateAvailable = result.UpdateAvailable || result.ConfigurationPending;
            return result;
        }

        /// <summary>
        /// Matches only when both the size and the hash match the signed entry.
        /// </summary>
        private static bool MatchesSignedBytes(Stream stream, ValidatedFile entry,
            CancellationToken cancel = default, Action<long> progress = null,
            Action<string> observedHash = null)
        {
            // A size mismatch skips hashing unless a caller wants the observed hash.
            if (stream.Length != entry.Size && observedHash == null)
                return false;
            // The file is hashed even when the size differs, so the observer can identify another
            // known patch.
            string observed = VerificationHash(stream, cancel, progress);
            if (observedHash != null)
                observedHash(observed);
            // The size is checked again here, because a caller-requested hash may have been
            // computed for a wrong size.
            return stream.Length == entry.Size && Hashing.ConstantTimeEquals(observed, entry.Sha256);
        }

        private static string VerificationHash(Stream stream, CancellationToken cancel,
            Action<long> progress)
        {
            // Rewinds first, because the stream may have been read earlier, for example by the
            // tweak inspection of WoW.exe.
            stream.Position = 0;
            using (SHA256 hash = SHA256.Create())
            {
                // Reads in 64 KiB blocks. Progress receives the cumulative number of bytes read,
                // not the block size.
                byte[] buffer = new byte[64 * 1024];
                long read = 0;
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    hash.TransformBlock(buffer, 0, count, buffer, 0);
                    read += count;
                    if (progress != null) progress(read);
                }
                cancel.ThrowIfCancellationRequested();
                // An empty final block completes the hash after the streaming loop.
                hash.TransformFinalBlock(buffer, 0, 0);
                return Hashing.ToHex(hash.Hash);
            }
        }

        private static void ReportCheckProgress(Action<int?, string> progress, int? percent, string phase)
        {
            // A progress reporter that throws must not fail the check, so its exceptions are
            // discarded.
            try { if (progress != null) progress(percent, phase); }
            catch { }
        }

        // Brings a newly copied client to the signed target and accepts that release.
        internal async Task PrepareDownloadedClientAsync(HubClient client, CancellationToken cancel, Action<HubCopyProgress> progress = null)
        {
            // Runs a full update on the expansion's instance, then confirms the release is still
            // current with a fresh fetch.
            HubLaunchService service = ForExpansion(client.Expansion);
            // Converts the client's native progress into copy progress. For example, 250 of 1000
            // bytes gives 25. Other clients and inconsistent byte counts are ignored.
            Action<HubClient> observe = changed =>
            {
                if (progress == null || !ReferenceEquals(changed, client))
                    return;
                UpdateProgress value = changed.NativeProgress;
                if (value == null || value.BytesTotal <= 0 || value.BytesDone < 0 ||
                    value.BytesDone > value.BytesTotal)
                    return;
                string file = Path.GetFileName(value.CurrentFile ?? "");
                // The phase decides between the download and prepare wording.
                string text = HubOperationHistory.Stage(value.Phase ?? "") == "download"
                    ? "Downloading required files" : "Preparing required files";
                progress(new HubCopyProgress(text + (file.Length == 0 ? "…" : " · " + file),
                    (int)(100m * value.BytesDone / value.BytesTotal),
                    "apply", false, "prepare") { ObservedBytes = value.BytesDone,
                    CounterScope = value.Phase + "|" + value.CurrentFile });
            };
            // The handler is attached only for the duration of the update, and the finally block
            // removes it.
            if (progress != null) service.StatusChanged += observe;
            HubCheckResult result;
            try { result = await service.UpdateAsync(client, cancel).ConfigureAwait(false); }
            finally { if (progress != null) service.StatusChanged -= observe; }
            // The client must be launchable and, for vanilla, its rendering baseline must be
            // applied. Otherwise the failure is raised with its detail.
            if (!result.CanLaunch || (client.Expansion == "vanilla" && result.BaselinePending))
                throw new IOException(result.Detail ?? result.Summary ?? "The required client files could not be prepared.", result.DiagnosticError);
            progress?.Invoke(new HubCopyProgress("Verifying the signed Norrimex release…", null, "apply", false, "verify"));
            // A fresh source from the factory is used, not a batch, so the check is against what
            // the service serves now.
            ManifestFetchResult confirmationResult = await Task.Run(() => service._source().Fetch(
                ReleaseChannel.ManifestFor(client.Expansion), ReleaseChannel.SignatureFor(client.Expansion), cancel),
                cancel).ConfigureAwait(false);
            // Missing result, another expansion, another generation or another hash all fail the
            // installation.
            ValidatedManifest confirmation = confirmationResult == null ? null : confirmationResult.Manifest;
            // Fetch can return an unavailability result without throwing; treat it as unconfirmed.
            if (confirmation == null || confirmation.Expansion != client.Expansion ||
                confirmation.Generation != result.Generation ||
                !Hashing.ConstantTimeEquals(confirmationResult.Sha256, result.ManifestSha256))
                throw new IOException("The current signed release could not be confirmed. Retry the installation.");
        }

        public async Task<HubCheckResult> UpdateAsync(HubClient client, CancellationToken cancel)
        {
            // A null client throws ArgumentNullException before any routing.
            if (client == null) throw new ArgumentNullException("client");
            // Forwards to the instance for the client's expansion.
            if (GameExpansion.Require(client.Expansion) != _expansion)
                return await ForExpansion(client.Expansion).UpdateAsync(client, cancel).ConfigureAwait(false);
            try
            {
                // A preview client is updated by its preview instance. Routing failures are
                // reported as preview-unavailable.
                HubLaunchService desktop = DesktopService(client);
                if (desktop != null)
                    return await desktop.UpdateAsync(client, cancel).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException || error is InvalidOperationException)
            {
                return DesktopUnavailable(client, error);
            }

            // Waits for exclusive use of this instance.
            await _work.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
            // Exceptions other than cancellation inside the work are caught by the outer handlers
            // and reported through CheckFailed.
            return await Task.Run(() =>
            {
                string root = HubLibrary.ValidateFolderForReading(client.Folder, client.Expansion);
                // A pending setup copy needs the registered root to be confirmed before recovery.
                if (HubSetupTransfer.HasPending(root))
                    HubLibrary.ValidateFolder(client.Folder, client.Expansion);
                // Recovers any interrupted setup copy. The returned note is added to the update's
                // result.
                string transferNote = HubSetupTransfer.Recover(root);
                HubLocalPreviewSource preview = ResolveLocalPreview();
                // Local sources cannot apply graphics options.
                if (preview != null && client.GraphicsProfile != null)
                {
                    HubCheckResult graphics = LocalGraphicsUnavailable();
                    return ApplyCheck(client, graphics);
                }
                // A local source replaces the signed update entirely.
                if (preview != null) return UpdateLocal(client, preview, cancel);
                if (_localPreviewLoader != null)
                {
                    HubCheckResult unavailable = LocalPreviewUnavailable();
                    return ApplyCheck(client, unavailable);
                }
                // acknowledge false: an update reports the recovery note but does not mark it as
                // shown.
                return WithRecoveryNote(client, Update(client, cancel), transferNote, false);
            }, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
            {
                // Cancellation passes through. Any other failure becomes a result.
                return CheckFailed(client, error, "The client could not be updated.");
            }
            finally { _work.Release(); }
        }

        // Applies the local development source and reports the resulting state.
        private HubCheckResult UpdateLocal(HubClient client, HubLocalPreviewSource preview, CancellationToken cancel)
        {
            // Marks the client as checking and publishes before the local update starts.
            Set(client, "checking", "Checking the local Vanilla reference…");
            try
            {
                // Applies the local reference with the selected optional tweaks, then publishes
                // the result.
                HubCheckResult result = preview.Update(client.Folder, cancel, client.OptionalTweaks);
                return ApplyCheck(client, result);
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the client "unchecked" and rethrows.
                Set(client, "unchecked", "The local update was cancelled.");
                throw;
            }
            catch (Exception error)
            {
                // If the required files are still valid, keep the client launchable and report only
                // the optional change that could not be completed.
                HubCheckResult check = preview.Check(client.Folder, cancel, client.OptionalTweaks, null);
                // The required files are still valid, so the client stays launchable and reports
                // the optional failure as a configuration error.
                if (check.CanLaunch)
                {
                    check.Summary = "Required files are ready, but optional settings could not be applied.";
                    check.Detail = error.Message;
                    check.ConfigurationError = error.Message;
                    return ApplyCheck(client, check);
                }
                // The required files are not valid either, so the client is blocked with the error
                // message.
                HubCheckResult result = new HubCheckResult
                {
                    UpdateAvailable = false,
                    Summary = "The local Vanilla files could not be applied.",
                    Detail = error.Message
                };
                return ApplyCheck(client, result);
            }
        }

        public Task<HubLaunchResult> LaunchAsync(HubClient client, CancellationToken cancel)
        {
            // Public entry with no saved sign-in plan.
            return LaunchAsync(client, cancel, null);
        }

        internal async Task<HubLaunchResult> LaunchAsync(HubClient client, CancellationToken cancel, HubSavedLogin.Plan login)
        {
            // A null client throws ArgumentNullException before any routing.
            if (client == null) throw new ArgumentNullException("client");
            // Forwards to the instance for the client's expansion.
            if (GameExpansion.Require(client.Expansion) != _expansion)
                return await ForExpansion(client.Expansion).LaunchAsync(client, cancel, login).ConfigureAwait(false);
            // A saved sign-in plan belongs to one expansion.
            if (login != null && login.Expansion != _expansion)
                return new HubLaunchResult { Summary = "A saved sign-in cannot cross expansions." };
            // A preview client is launched by its preview instance.
            try
            {
                HubLaunchService desktop = DesktopService(client);
                if (desktop != null)
                    return await desktop.LaunchAsync(client, cancel, login).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException || error is InvalidOperationException)
            {
                // Publishes the preview-unavailable state on the client, then returns a launch
                // result that failed to start.
                DesktopUnavailable(client, error);
                return new HubLaunchResult { Summary = "The desktop preview cannot launch.", Detail = error.Message };
            }

            // Waits for exclusive use, so no check or update on this instance runs during launch.
            await _work.WaitAsync(cancel).ConfigureAwait(false);
            try
            {
            return await Task.Run(() =>
            {
                HubCheckResult checkedClient = null;
                try
                {
                    // Launch refuses a pending setup copy instead of recovering it.
                    string validatedRoot = HubLibrary.ValidateFolderForReading(client.Folder, client.Expansion);
                    if (HubSetupTransfer.HasPending(validatedRoot))
                        throw new IOException("This client has an interrupted setup copy. Check it again before launching.");
                    // Resolved once per launch, so the decision below uses one consistent source.
                    HubLocalPreviewSource preview = ResolveLocalPreview();

                    // A local source verifies and launches on its own terms.
                    if (preview != null)
                    {
                        // Graphics options are refused for local sources.
                        if (client.GraphicsProfile != null)
                        {
                            HubCheckResult graphics = LocalGraphicsUnavailable();
                            ApplyCheck(client, graphics);
                            return new HubLaunchResult { Summary = graphics.Summary };
                        }
                        Set(client, "checking", "Verifying the local Vanilla files…");
                        HubLaunchResult localLaunch = preview.Launch(client.Folder, cancel, login);
                        // After a failed local start the client is re-checked without tweaks or
                        // progress, so its state reflects the folder.
                        if (localLaunch.Started)
                            Set(client, "running", localLaunch.Detail ?? "World of Warcraft is running.");
                        else
                            ApplyCheck(client, preview.Check(client.Folder, cancel, null, null));
                        return localLaunch;
                    }
                    // A loader with no current source blocks launch.
                    if (_localPreviewLoader != null)
                    {
                        HubCheckResult unavailable = LocalPreviewUnavailable();
                        ApplyCheck(client, unavailable);
                        return new HubLaunchResult
                        {
                            Summary = unavailable.Summary,
                            Detail = unavailable.Detail
                        };
                    }

                    // Marks the client as checking and publishes before verification.
                    Set(client, "checking", "Verifying the prepared client…");
                    // Holds verified world archives from the inspection through the launch, so
                    // OpenVerifiedFiles does not need to verify them again.
                    using (var worldFiles = new WorldLaunchFiles())
                    {
                        // A private cache is used only when no batch exists, for vanilla, and when
                        // the cache directory exists.
                        using (SharedPayloadCache cache = _batch == null && _expansion == "vanilla" &&
                            Directory.Exists(_payloadCacheDirectory) ? CreatePayloadCache() : null)
                        {
                            SharedPayloadCache payloadCache = _batch == null ? cache : _batch.Payloads;
                            // Full inspection with world files retained, no progress reporting,
                            // visual-only successors held back, and the installed graphics setting
                            // honoured.
                            HubCheckResult result = InspectForOperation(client.Folder,
                                new RecordingManifestSource(_batch == null ? _source() : _batch.Manifest,
                                fetched => LastCheckedRelease = fetched),
                                _origins, _publicKey, _minimumGeneration, cancel, client.OptionalTweaks,
                                null, client.GraphicsProfile, client.AutoLogin, _expansion, payloadCache,
                                false, worldFiles, false, client.KeepInstalledGraphics, null, true);
                            // Publishes the result. A result that cannot launch is returned as a
                            // launch failure with the same text.
                            result = ApplyCheck(client, result);
                            if (!result.CanLaunch)
                                return new HubLaunchResult
                                {
                                    Summary = result.Summary,
                                    Detail = result.Detail,
                                    DiagnosticError = result.DiagnosticError
                                };

                            // Stored so a later sign-in failure can be reported against this
                            // checked state.
                            checkedClient = result;

                            cancel.ThrowIfCancellationRequested();
                            // The folder must still resolve for play to the exact root that was
                            // verified.
                            string root = HubLibrary.ValidateFolderForPlay(
                                client.Folder, client.Expansion);
                            if (!String.Equals(root, result.VerifiedRoot,
                                StringComparison.OrdinalIgnoreCase))
                                throw new IOException("The folder changed after it was checked.");
                            // Opening update.lock with FileShare.None throws if it is missing or
                            // held elsewhere. Holding it keeps other operations from opening the
                            // lock until the game has started.
                            string lockPath = Path.Combine(InstallLock.DirectoryFor(root), "update.lock");
                            string reason;
                            // Prevent updates while the signed snapshot is verified and the game starts.
                            using (FileStream slot = new FileStream(lockPath, FileMode.Open,
                                FileAccess.Read, FileShare.None))
                            {
                                // Checked under the lock, so a game started between the check and
                                // now is caught.
                                if (GameProcess.IsRunningFrom(root, out reason))
                                    throw new IOException(reason ?? "This client is already running.");

                                // A tbc launch without a sign-in plan restores the saved login
                                // state first.
                                if (_expansion == "tbc" && login == null)
                                    HubTbcSavedLogin.Recover(root);
                                // Holds every signed file open and verified against the checked
                                // generation and hash. Archives already held by worldFiles are
                                // skipped.
                                FileLease files = OpenVerifiedFiles(root, cancel, _origins,
                                    _publicKey, _minimumGeneration, result.Generation,
                                    result.ManifestSha256, result.TargetGraphicsProfile,
                                    _expansion, payloadCache, worldFiles, false, true);
                                try
                                {
                                    cancel.ThrowIfCancellationRequested();
                                    // Authorisation is checked before the sign-in is applied and
                                    // again just before start, and either failure stops the
                                    // launch.
                                    if (login != null && login.StillAuthorized != null &&
                                        login.StillAuthorized() == false)
                                        throw new HubProfileSignInFailure("Profile authorization changed. Try again.");
                                    // A tbc plan must be applied to the client before start.
                                    if (login?.Expansion == "tbc" && !HubSavedLogin.Apply(login, out reason))
                                        throw new HubProfileSignInFailure(reason);
                                    // For tbc, the authentication target record is held for the
                                    // rest of the launch. Otherwise the using statement receives
                                    // null and holds nothing.
                                    IDisposable targetRecord = login?.Expansion == "tbc" ?
                                        HubTbcSavedLogin.HoldTarget(root, login.AuthTarget) : null;
                                    using (targetRecord)
                                    {
                                        // The sign-in plan must be valid for this root, the
                                        // release's profile login and this launcher's version.
                                        if (!HubSavedLogin.ValidateForLaunch(login, root,
                                            result.ProfileLogin, GetType().Assembly.GetName().Version, out reason))
                                            throw new HubProfileSignInFailure(reason);

                                        // Character model readiness is checked again just before
                                        // start, against the profile that was checked.
                                        if (_expansion == "vanilla" &&
                                            !CharacterModelSupport.IsReady(root, result.TargetGraphicsProfile, out reason))
                                            throw new IOException(reason);

                                        cancel.ThrowIfCancellationRequested();
                                        if (login?.StillAuthorized != null &&
                                            login.StillAuthorized() == false)
                                            throw new HubProfileSignInFailure("Profile authorization changed. Try again.");
                                        Process process;
                                        string detail;
                                        // A false return or a null process fails the launch with
                                        // the given reason.
                                        if (!GameLaunch.TryStartPrepared(root, out reason, out detail,
                                            out process) || process == null)
                                            throw new IOException(reason ?? "Windows did not return a game process.");
                                        // Binds the sign-in handoff to the started process.
                                        if (login?.Handoff != null) login.Handoff.Bind(process);
                                        // Marks the client as running and publishes.
                                        Set(client, "running", detail ?? "World of Warcraft is running. Sign in inside the game.");
                                        return new HubLaunchResult
                                        {
                                            Started = true,
                                            Process = process,
                                            Summary = "World of Warcraft started.",
                                            Detail = detail
                                        };
                                    }
                                }
                                finally
                                {
                                    // File leases are released once the process has started. The
                                    // lock is released when the surrounding using block ends.
                                    if (files != null) files.Dispose();
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation marks the client as unchecked and rethrows.
                    Set(client, "unchecked", "Launch cancelled.");
                    throw;
                }
                catch (HubProfileSignInFailure signInError) when (checkedClient != null && Directory.Exists(client.Folder))
                {
                    // A sign-in failure is reported against the checked client state.
                    checkedClient.Detail = "The profile sign-in stopped: " + signInError.Message;
                    // Only when a check completed and the folder still exists is the sign-in
                    // failure published against the checked state.
                    ApplyCheck(client, checkedClient);
                    return new HubLaunchResult
                    {
                        Summary = "The profile sign-in could not be prepared.",
                        Detail = signInError.Message,
                        DiagnosticError = signInError
                    };
                }
                catch (Exception error)
                {
                    // A vanished folder is reported as missing. Any other error blocks the client
                    // with its message.
                    if (!Directory.Exists(client.Folder))
                        return new HubLaunchResult { Summary = MissingFolder(client, error).Summary, DiagnosticError = error };
                    Set(client, "blocked", error.Message);
                    return new HubLaunchResult
                    {
                        Summary = "The client could not be started.",
                        Detail = error.Message,
                        DiagnosticError = error
                    };
                }
            }, cancel).ConfigureAwait(false);
            }
            finally { _work.Release(); }
        }

        private HubCheckResult Update(HubClient client, CancellationToken cancel)
        {
            // Marks the client as checking and publishes before any work.
            Set(client, "checking", "Checking the signed release and client files…");
            // These flags record whether an optional step or the model step had started. The catch
            // block uses them to choose its report.
            bool releaseApplied = false;
            string phase = null;
            bool modelApplied = false;
            HubCheckResult knownCurrent = null;
            // Starts as the user's selection, then follows the profile each inspection and the
            // update actually resolved.
            string graphicsReportProfile = client.GraphicsProfile;
            try
            {
                // The batch is read once, so one update uses one batch throughout.
                UpdateBatch batch = _batch;
                // Without a batch, a caching wrapper makes every fetch in this update reuse one
                // release. A batch supplies its own cached source.
                IManifestSource releaseSource = new RecordingManifestSource(
                    batch == null ? new CachedManifestSource(_source()) : batch.Manifest,
                    fetched => LastCheckedRelease = fetched);
                cancel.ThrowIfCancellationRequested();
                // The tweak selection is validated once. Null means no tweak preference.
                var desired = client.OptionalTweaks == null ? null :
                    HubExecutableTweaks.ValidateSelection(client.OptionalTweaks);
                // Strict validation, then a comparison with trailing separators removed and case
                // ignored. A folder that now resolves elsewhere is refused.
                string root = HubLibrary.ValidateFolder(client.Folder, client.Expansion);
                if (!String.Equals(root.TrimEnd(Path.DirectorySeparatorChar), client.Folder.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("This client folder no longer identifies the directory that was registered.");
                string message;
                // A running client is reported instead of being updated.
                if (GameProcess.IsRunningFrom(root, out message))
                {
                    Set(client, "running", message ?? "This client is already running.");
                    return new HubCheckResult
                    {
                        IsRunning = true,
                        UpdateAvailable = false,
                        Summary = "This client is already running.",
                        Detail = message
                    };
                }

                // Inspects the client against the release already fetched for this operation.
                HubCheckResult InspectFetchedRelease()
                {
                    using (SharedPayloadCache cache = batch == null &&
                        Directory.Exists(_payloadCacheDirectory) ? CreatePayloadCache() : null)
                        return InspectForOperation(root, releaseSource,
                            _origins, _publicKey, _minimumGeneration, cancel, desired,
                            (percent, fileName) => ReportVerification(
                            client, percent, fileName), client.GraphicsProfile, client.AutoLogin, _expansion, batch?.Payloads ?? cache,
                            false, null, false, client.KeepInstalledGraphics, null, true);
                }

                // The first inspection holds no successor back, so a visual-only release counts as
                // an update to install.
                using (SharedPayloadCache batchedCache = batch == null && _expansion == "vanilla" &&
                    Directory.Exists(_payloadCacheDirectory) ? CreatePayloadCache() : null)
                knownCurrent = InspectForOperation(root, releaseSource, _origins, _publicKey,
                    _minimumGeneration, cancel, desired,
                        (percent, fileName) => ReportVerification(client, percent, fileName),
                        client.GraphicsProfile, client.AutoLogin, _expansion, batch?.Payloads ?? batchedCache,
                        false, null, false, client.KeepInstalledGraphics, null, false);
                // Follows the profile the inspection resolved, including one preserved from the
                // installed state.
                graphicsReportProfile = knownCurrent.TargetGraphicsProfile;
                // A folder that disappeared during inspection is reported as missing.
                if (!Directory.Exists(root))
                    return MissingFolder(client, knownCurrent.DiagnosticError);
                // Withdrawn visual options are reported as they are and not installed.
                if (knownCurrent.GraphicsWithdrawn)
                    return ApplyCheck(client, knownCurrent);
                bool releaseCachedFromBackground = false;
                // A release fetched by an earlier check may still make the client playable.
                if (!knownCurrent.IsRunning && !knownCurrent.CanLaunch && !knownCurrent.UpdateAvailable &&
                    _expansion == "vanilla" && (LastCheckedRelease?.Ok ?? false))
                {
                    HubCheckResult refreshed = InspectFetchedRelease();
                    if (refreshed.CanLaunch)
                    {
                        knownCurrent = refreshed;
                        releaseCachedFromBackground = true;
                        graphicsReportProfile = knownCurrent.TargetGraphicsProfile;
                    }
                }
                // A running client, or one that can launch with nothing pending, needs no work.
                if (knownCurrent.IsRunning ||
                    (knownCurrent.CanLaunch && !knownCurrent.ConfigurationPending))
                    return ApplyCheck(client, knownCurrent);
                // A blocked client with no update to offer is reported as it is.
                if (!knownCurrent.CanLaunch && !knownCurrent.UpdateAvailable)
                    return ApplyCheck(client, knownCurrent);

                // A required update is needed when the client cannot launch for a reason other
                // than character models alone.
                bool requiredUpdate = !knownCurrent.CanLaunch &&
                    !knownCurrent.CharacterModelsPending;
                string optionalStatus = "";
                if (requiredUpdate)
                {
                    // A private payload cache is used only without a batch.
                    using (SharedPayloadCache cache = batch == null ? CreatePayloadCache() : null)
                {
                    // Records the last download error, so a blocked session can report it.
                    ObservedFetcher observedFetcher = new ObservedFetcher(_fetcher());
                    // The coordinator uses the same release source as the inspection, so it
                    // installs the same release the inspection compared against.
                    var coordinator = new UpdateCoordinator(releaseSource, observedFetcher,
                        _origins, _publicKey, _minimumGeneration, ReleaseChannel.BackupsKept, batch == null ? cache : batch.Payloads,
                        _expansion);
                    // Converts coordinator progress into "updating" client states with percent and
                    // file name.
                    var updateProgress = new InlineProgress(update =>
                    {
                        LauncherStatus.View view = LauncherStatus.Working(update);
                        Set(client, "updating", view.Text, false,
                            (int)Math.Round(view.Progress.Fraction * 100), view.Text +
                            (String.IsNullOrEmpty(view.Progress.File) ? "" : " · " + view.Progress.File), update);
                    });
                    // Runs the hub update for this expansion toward the resolved profile,
                    // honouring the installed graphics setting.
                    UpdateSession session = coordinator.RunForHub(
                        root, ReleaseChannel.ManifestFor(_expansion), ReleaseChannel.SignatureFor(_expansion), updateProgress,
                        cancel, graphicsReportProfile, GetType().Assembly.GetName().Version,
                        client.KeepInstalledGraphics);
                    // On success, the session's selected graphics becomes the profile for the rest
                    // of the update.
                    if (session.CanPlay)
                        graphicsReportProfile = session.SelectedGraphics;
                    optionalStatus = String.Join("; ", session.Details);
                    // A session that cannot play is reported as needing an update, with graphics
                    // information carried over from the inspection and the session or download
                    // error attached.
                    if (!session.CanPlay)
                    {
                        HubCheckResult blocked = NeedsUpdate(session.Summary, optionalStatus);
                        blocked.GraphicsManifest = knownCurrent.GraphicsManifest;
                        blocked.Graphics = knownCurrent.Graphics;
                        blocked.GraphicsReleaseHash = knownCurrent.GraphicsReleaseHash;
                        blocked.GraphicsOnline = knownCurrent.GraphicsOnline;
                        blocked.GraphicsPending = knownCurrent.GraphicsPending || client.PendingGraphicsBaseline != null;
                        blocked.ConfigurationPending |= blocked.GraphicsPending;
                        blocked.DiagnosticError = session.DiagnosticError ?? observedFetcher.Error;
                        return ApplyCheck(client, blocked);
                    }
                    // Publishes the finishing phase at 98 percent.
                    Set(client, "updating", "Finishing Norrimex Control Panel setup…",
                        false, 98, "Finishing Norrimex Control Panel setup…");
                    string mutationReason;
                    // The control panel migration and the patch file name repair run under the
                    // install lock, with the game closed.
                    using (InstallLock migrationSlot = InstallLock.TryAcquire(root, out mutationReason))
                    {
                        if (migrationSlot == null) throw new IOException(mutationReason);
                        if (GameProcess.IsRunningFrom(root, out mutationReason))
                            throw new IOException(mutationReason ?? "Close the game before migrating CCP.");
                        HubControlPanelMigration.Apply(root, cancel);
                        HubPatchFilename.Repair(root, _expansion, migrationSlot);
                    }
                    // Re-inspects against only the release cached in the client, because the
                    // session has just recorded it.
                    knownCurrent = Inspect(
                        root, new CachedReleaseOnly(), _origins, _publicKey,
                        _minimumGeneration, cancel, desired,
                        (percent, fileName) => ReportVerification(
                        client, percent, fileName), graphicsReportProfile, client.AutoLogin, _expansion, null, false);
                    // Stops when the client is still blocked for a reason other than character
                    // models.
                    if (!knownCurrent.CanLaunch && !knownCurrent.CharacterModelsPending)
                        return ApplyCheck(client, knownCurrent);
                }
                }

                // Optional changes run under the install lock, with the game closed.
                using (InstallLock updateSlot = InstallLock.TryAcquire(root, out message))
                {
                    if (updateSlot == null) throw new IOException(message);
                    if (GameProcess.IsRunningFrom(root, out message)) throw new IOException(message ?? "This client is already running.");

                        // Confirm the accepted release's files before any optional change.
                        using (HoldVerifiedFiles(root, cancel, _origins, _publicKey,
                            _minimumGeneration, knownCurrent.Generation,
                            knownCurrent.ManifestSha256, graphicsReportProfile, _expansion))
                        {}

                        // The executable tweaks change only when they are available and the
                        // validated selection differs from the applied set.
                        if (desired != null && knownCurrent.TweaksAvailable && !new HashSet<string>(
                            knownCurrent.AppliedTweaks, StringComparer.Ordinal).SetEquals(
                            HubExecutableTweaks.ValidateSelection(desired, knownCurrent.SupportedTweaks)))
                        {
                            releaseApplied = true;
                            phase = "executable";
                            // The executable entry comes from the accepted release's cached signed
                            // manifest.
                            ValidatedManifest selectedRelease = new AcceptedManifestCache(root, _origins, _publicKey)
                                .Read(knownCurrent.Generation, knownCurrent.ManifestSha256, out message);
                            if (selectedRelease == null) throw new IOException(message);
                            ValidatedFile executable = selectedRelease.Files.First(
                                entry => String.Equals(entry.Path, "WoW.exe", StringComparison.OrdinalIgnoreCase));
                            string alternateNote;
                            // Applies the tweaks. A note about an alternate executable is added to
                            // the status when one is given.
                            if (HubOptionalUpdate.Apply(root, updateSlot, executable, knownCurrent.Generation,
                                desired, cancel, out alternateNote))
                                optionalStatus += " Optional executable settings applied.";
                            if (!String.IsNullOrWhiteSpace(alternateNote))
                                optionalStatus = optionalStatus + " " + alternateNote;
                        }
                        // The login mode is written only when it differs from the user's choice.
                        if (client.AutoLogin != null && knownCurrent.AutoLoginPending)
                        {
                            releaseApplied = true;
                            phase = "login";
                            HubClientLoginMode.Apply(root, client.AutoLogin.Value,
                                knownCurrent.ProfileLogin, GetType().Assembly.GetName().Version);
                            optionalStatus += " Login preference applied.";
                        }
                        // A selected character model profile gets its 4× rendering setup.
                        // modelApplied makes a failure report as a model failure.
                        if (_expansion == "vanilla" && CharacterModelSupport.IsSelected(graphicsReportProfile))
                        {
                            modelApplied = true;
                            phase = "graphics";
                            CharacterModelSupport.Prepare(root, graphicsReportProfile, updateSlot);
                            optionalStatus += " Character skin and armour rendering prepared at 4×.";
                        }
                        // After a required update, or while a baseline is pending, the rendering
                        // defaults are applied. A failure is reported as an optional settings
                        // failure rather than a model failure.
                        if (_expansion == "vanilla" && (requiredUpdate || knownCurrent.BaselinePending))
                        {
                            releaseApplied = true;
                            modelApplied = false;
                            phase = "graphics";
                            string initialGraphics;
                            if (!VanillaGraphicsDefaults.TryApply(root, updateSlot,
                                out initialGraphics, client.DeferDpiUntilMove))
                                optionalStatus += " " + initialGraphics;
                            else
                                optionalStatus += " Initial rendering, borderless window and Application DPI setup applied.";
                        }
                    }

                    // Final inspection: against the fetched release when it came from an earlier
                    // check, otherwise against the cached release. After a required update,
                    // progress shows 99.
                    HubCheckResult result = releaseCachedFromBackground
                        ? InspectFetchedRelease()
                        : Inspect(root, new CachedReleaseOnly(), _origins, _publicKey,
                            _minimumGeneration, cancel, desired,
                            (percent, fileName) => ReportVerification(
                            client, percent, fileName, requiredUpdate ? 99 : (int?)null),
                            graphicsReportProfile, client.AutoLogin, _expansion, null, false);
                    // Inspections against the fetched release keep their own summary.
                    if (result.CanLaunch && !releaseCachedFromBackground) result.Summary = "This client is up to date and ready to launch.";
                    if (!String.IsNullOrWhiteSpace(optionalStatus))
                        result.Detail = releaseCachedFromBackground ? (result.Detail + " " + optionalStatus.Trim()).Trim() : optionalStatus;
                    return ApplyCheck(client, result);
            }
            catch (OperationCanceledException)
            {
                Set(client, "unchecked", "The check was cancelled.");
                throw;
            }
            catch (Exception error)
            {
                // An optional step failed after the release was recorded; report it against that release.
                if (releaseApplied || modelApplied)
                {
                    try
                    {
                        // Re-inspects against the cached release so the optional failure is
                        // reported with the client's real state.
                        HubCheckResult saved = Inspect(client.Folder, new CachedReleaseOnly(),
                            _origins, _publicKey, _minimumGeneration, cancel, client.OptionalTweaks,
                            null, graphicsReportProfile, client.AutoLogin, _expansion, null, false);
                        // The summary depends on the step that failed and on whether the client
                        // can still launch.
                        saved.Summary = modelApplied
                            ? "The character models' required rendering setup could not be applied."
                            : saved.CanLaunch ? "The client is ready, but optional settings could not be applied."
                            : "Optional settings could not be applied.";
                        saved.Detail = error.Message;
                        saved.ConfigurationError = error.Message;
                        saved.ConfigurationErrorKind = phase;
                        return ApplyCheck(client, saved);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation inside the fallback is passed on.
                        throw;
                    }
                    catch
                    {
                        // Fall through to the ordinary failure below.
                    }
                }
                // A pending graphics baseline that has known graphics is reported as an unfinished
                // visual update, keeping the graphics information.
                if (client.PendingGraphicsBaseline != null)
                {
                    if (knownCurrent?.Graphics != null && knownCurrent.GraphicsReleaseHash != null)
                        return ApplyCheck(client, new HubCheckResult
                        {
                            Summary = "The visual update could not finish.",
                            Detail = error.Message,
                            DiagnosticError = error,
                            UpdateAvailable = true,
                            GraphicsPending = true,
                            ConfigurationPending = true,
                            GraphicsManifest = knownCurrent.GraphicsManifest,
                            Graphics = knownCurrent.Graphics,
                            GraphicsReleaseHash = knownCurrent.GraphicsReleaseHash,
                            GraphicsOnline = knownCurrent.GraphicsOnline
                        });
                }
                // Otherwise the failure goes through CheckFailed.
                return CheckFailed(client, error, "The client could not be checked.");
            }
        }

        // Holds the accepted release's files open and verified.
        internal static IDisposable HoldVerifiedFiles(string root, CancellationToken cancel)
        {
            // Uses the embedded key and the vanilla minimum, with expected generation 0, which
            // accepts whatever release the client currently records.
            return HoldVerifiedFiles(root, cancel, ReleaseChannel.Origins, ReleasePublicKeyXml,
                ReleaseChannel.MinimumGeneration, 0, null);
        }

        internal static IDisposable HoldVerifiedFiles(string root, CancellationToken cancel, ReleaseOrigin.Set origins,
            string publicKeyXml, long minimumGeneration, long expectedGeneration = 0,
            string expectedManifestSha256 = null, string graphicsProfile = null,
            string expansion = "vanilla", SharedPayloadCache graphicsCache = null)
        {
            // Returns the lease as IDisposable. Disposing it closes every held file.
            return OpenVerifiedFiles(root, cancel, origins, publicKeyXml, minimumGeneration,
                expectedGeneration, expectedManifestSha256, graphicsProfile, expansion, graphicsCache, null);
        }

        /// <summary>
        /// Opens and verifies every signed file of the accepted release and holds it open. Writers
        /// are blocked until the lease is disposed.
        /// </summary>
        private static FileLease OpenVerifiedFiles(string root, CancellationToken cancel, ReleaseOrigin.Set origins,
            string publicKeyXml, long minimumGeneration, long expectedGeneration, string expectedManifestSha256,
            string graphicsProfile, string expansion, SharedPayloadCache graphicsCache,
            WorldLaunchFiles worldFiles = null, bool forMigration = false, bool heldFilesChecked = false)
        {
            try
            {
                // Folders already checked by the caller need only read validation. Others get
                // strict validation.
                if (heldFilesChecked) HubLibrary.ValidateFolderForReading(root, expansion);
                else HubLibrary.ValidateFolder(root, expansion);
            }
            catch (InvalidOperationException error) { throw new IOException(error.Message, error); }
            var files = new FileLease();
            try
            {
                // A pending setup copy, unfinished transactions or a legacy bootstrap record each
                // refuse the lease.
                if (HubSetupTransfer.HasPending(root))
                    throw new IOException("This client has an interrupted setup copy. Check it again before launching.");
                string lockDirectory = InstallLock.DirectoryFor(root);
                string transactions = Path.Combine(lockDirectory, "transactions");
                if (Directory.Exists(transactions) && Directory.GetDirectories(transactions).Length != 0)
                    throw new IOException("The client has an unfinished update. Check it again before launching.");
                if (File.Exists(Path.Combine(LauncherSelfUpdate.StateDirectory(root), "bootstrap-phase.json")))
                    throw new IOException("The client still has a legacy launcher update record. Finish its maintenance before launching.");
                string reason;
                AcceptedRelease accepted;
                // The record must parse within 8 KiB and have a generation that is positive and at
                // least the minimum, plus a well-formed hash.
                if (!StrictJson.TryParseFile(Path.Combine(lockDirectory, "accepted.json"), 8L * 1024, 4, out accepted, out reason) ||
                    accepted.Generation < minimumGeneration || accepted.Generation <= 0 ||
                    !Hashing.IsWellFormedSha256(accepted.ManifestSha256))
                    throw new IOException("This client has no current signed release record.");
                // Refuse a release that changed after the check.
                if (expectedGeneration != 0 && (expectedGeneration != accepted.Generation ||
                    !Hashing.ConstantTimeEquals(expectedManifestSha256, accepted.ManifestSha256)))
                    throw new IOException("This client's accepted release changed after the check. Check it again before launching.");
                // Reads and verifies the cached signed manifest of the recorded release.
                ValidatedManifest release = new AcceptedManifestCache(
                    root, origins, publicKeyXml).Read(accepted.Generation, accepted.ManifestSha256,
                    out reason);
                if (release == null)
                    throw new IOException("The signed release could not be verified: " + reason);
                // Resolves the graphics profile into files, using the given cache.
                release = release.WithGraphics(graphicsProfile, typeof(HubLaunchService).Assembly.GetName().Version, null, graphicsCache, false, cancel,
                    null, Path.Combine(root, "Data/patch-3.MPQ"));
                // The resolved release must authorise every required file.
                if (!HubReleasePolicy.AllowsLaunch(release, expansion, out reason))
                    throw new IOException(reason);
                // A non-canonical patch file name or a pending control panel migration refuses the
                // lease.
                if (!HubPatchFilename.IsCanonical(root, expansion))
                    throw new IOException("Use Update to repair the required patch-3.MPQ filename before launching.");
                if (HubControlPanelMigration.IsPending(root, cancel))
                    throw new IOException("The old CCP add-on or saved settings still need migration.");
                // For migration, the lease also carries the resolved release and the held
                // migration files for the transaction.
                if (forMigration)
                {
                    // Hold the migration files so no other writer changes them during the transaction.
                    files.Migration = ExternalGraphicsArchives.HoldMigrationFiles(root);
                    files.Release = release;
                }
                foreach (ValidatedFile entry in release.Files)
                {
                    cancel.ThrowIfCancellationRequested();
                    string path;
                    if (!SafePath.TryResolve(root, entry.Path, out path, out reason) ||
                        !FileSystemGuard.WalkIsClean(root, path, out reason))
                        throw new IOException(reason ?? "A signed client file is no longer in its expected folder.");
                    // Archives already held by the launch files, with the same signed size and
                    // hash, are not reopened.
                    if (worldFiles != null && worldFiles.Covers(path, entry))
                        continue;
                    // Files held for migration also allow writing, so the migration transaction
                    // can change them. All other files allow reading only.
                    FileShare share = FileShare.Read | (files.Migration != null &&
                        files.Migration.Holds(path) ? FileShare.Write : FileShare.None);
                    FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, share);
                    // The stream is added to the lease before verification, so a failure disposes
                    // it with the rest.
                    files.Streams.Add(stream);
                    // Files with the "once" policy are only held. Every other file must match its
                    // signed bytes, apart from WoW.exe with accepted tweaks.
                    if (entry.Policy != "once")
                    {
                        List<string> tweaks;
                        string tweakReason;
                        bool optionalTweak = String.Equals(entry.Path, "WoW.exe",
                            StringComparison.OrdinalIgnoreCase) &&
                            HubExecutableTweaks.TryInspect(stream, entry, out tweaks, out tweakReason);
                        if (!optionalTweak && !MatchesSignedBytes(stream, entry, cancel))
                            throw new IOException("A client file changed after the check: " + entry.Path);
                    }
                }
                // Hold the legacy per-client launcher and confirm its hash.
                if (release.Launcher != null)
                {
                    string launcherPath = Path.Combine(root, "GarveNia.exe");
                    if (!FileSystemGuard.WalkIsClean(root, launcherPath, out reason))
                        throw new IOException(reason);
                    FileStream stream = new FileStream(
                        launcherPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    files.Streams.Add(stream);
                    // The stream was just opened and hashes from its start.
                    using (SHA256 hash = SHA256.Create())
                        if (!Hashing.ConstantTimeEquals(Hashing.ToHex(hash.ComputeHash(stream)),
                            release.Launcher.Sha256))
                            throw new IOException("The legacy launcher member of this release changed after the check.");
                }
                return files;
            }
            catch
            {
                // On any failure, every stream opened so far is closed before the exception is
                // rethrown.
                files.Dispose();
                throw;
            }
        }

        private void Set(HubClient client, string state, string detail, bool ready = false, int? percent = null, string phase = null, UpdateProgress observation = null)
        {
            // Replaces the native progress, usually with null.
            client.NativeProgress = observation;
            client.State = state;
            client.Detail = detail;
            client.CanLaunch = ready;
            client.RepairAvailable = false;
            client.VisualUpdateAvailable = false;
            client.VerificationProgress = percent;
            client.VerificationPhase = phase ?? "";
            // Any state that is neither ready nor running offers an update. This includes
            // "checking" and "error".
            client.UpdateAvailable = !ready && state != "running";
            // Leaving a ready or running state clears the requirements and tweak data until the
            // next check fills them.
            if (!ready && state != "running")
            {
                client.Requirements = HubRequirement.Unknown();
                client.AppliedTweaks = new List<string>();
                client.SupportedTweaks = new List<string>();
                client.TweaksAvailable = false;
                client.ConfigurationPending = false;
                client.TweakReason = "Check the executable to see its supported options.";
            }
            // The delegate is copied before it is invoked. Handler exceptions are discarded.
            var on = StatusChanged;
            if (on != null) { try { on(client); } catch { } }
        }

        // Appends a recovery note to the result and publishes it. Missing-folder results are left alone.
        private HubCheckResult WithRecoveryNote(HubClient client, HubCheckResult result, string note, bool acknowledge)
        {
            // Without a note, a result or a present folder, the result is returned unchanged and
            // not published again.
            if (note == null || result == null || result.FolderUnavailable) return result;
            // Appends the note after a space, or uses it alone when there is no detail.
            result.Detail = String.IsNullOrWhiteSpace(result.Detail) ? note : result.Detail + " " + note;
            // Publishes again with the note. ApplyCheck can still turn the result into a
            // missing-folder result.
            result = ApplyCheck(client, result);
            // Acknowledgement happens only after the result was published for a present folder.
            if (!acknowledge || result.FolderUnavailable) return result;
            // Acknowledgement failures are ignored, and the notice stays unacknowledged.
            try { HubSetupTransfer.AcknowledgeNotice(HubLibrary.ValidateFolder(client.Folder, client.Expansion)); }
            catch (Exception error) when (error is IOException || error is InvalidOperationException ||
                error is UnauthorizedAccessException) { }
            return result;
        }

        private HubCheckResult ApplyCheck(HubClient client, HubCheckResult result)
        {
            // A folder that disappeared after inspection replaces the result with a missing-folder
            // result. Running clients are excepted.
            if (!result.FolderUnavailable && !result.IsRunning && !Directory.Exists(client.Folder))
                result = new HubCheckResult
                {
                    FolderUnavailable = true,
                    Summary = "The client folder is unavailable. Reconnect its drive, then choose Check again.",
                    DiagnosticError = result.DiagnosticError
                };
            // The state is chosen in order: missing, running, ready, update, blocked.
            client.State = result.FolderUnavailable ? "missing" : result.IsRunning ? "running" : result.CanLaunch ? "ready" : result.UpdateAvailable ? "update" : "blocked";
            client.NativeProgress = null;
            client.VerificationProgress = null;
            client.VerificationPhase = "";
            // The summary plus detail, separated by a space when there is a detail.
            client.Detail = result.Summary + (String.IsNullOrWhiteSpace(result.Detail) ? "" : " " + result.Detail);
            client.CanLaunch = result.CanLaunch;
            // The profile login is kept only for a launchable client.
            client.ProfileLogin = result.CanLaunch ? result.ProfileLogin : null;
            // Records the accepted generation for a launchable result, otherwise the graphics
            // manifest's generation, but only when that manifest belongs to this expansion.
            if (result.GraphicsManifest != null && result.GraphicsManifest.Expansion == _expansion)
                Interlocked.Exchange(ref diagnosticGeneration, result.CanLaunch && result.Generation > 0 ?
                    result.Generation : result.GraphicsManifest.Generation);
            client.GraphicsManifest = result.GraphicsManifest;
            client.GraphicsReleaseHash = result.GraphicsReleaseHash;
            client.WithdrawnGraphicsProfile = result.WithdrawnGraphicsProfile;
            client.Graphics = result.Graphics;
            client.AppliedGraphicsProfile = result.AppliedGraphicsProfile;
            client.GraphicsVerified = result.GraphicsVerified;
            client.GraphicsPending = result.GraphicsPending;
            client.BaselinePending = result.BaselinePending;
            client.AutoLoginEnabled = result.AutoLoginEnabled;
            client.AutoLoginAvailable = result.AutoLoginAvailable;
            client.AutoLoginPending = result.AutoLoginPending;
            client.AutoLoginReason = result.AutoLoginReason;
            // A running client never offers an update.
            client.UpdateAvailable = result.UpdateAvailable && !result.IsRunning;
            // Repair is offered only for an update on a client that cannot launch.
            client.RepairAvailable = client.UpdateAvailable && !result.CanLaunch && result.RepairAvailable;
            // A visual update is offered only on a client that can launch.
            client.VisualUpdateAvailable = client.UpdateAvailable && result.CanLaunch && result.VisualUpdateAvailable;
            client.GraphicsOnline = result.GraphicsOnline;
            // The played release is recorded only for a launchable client, otherwise 0 and null.
            client.PlayedGeneration = result.CanLaunch ? result.Generation : 0;
            client.PlayedManifestSha256 = result.CanLaunch ? result.ManifestSha256 : null;
            client.Requirements = result.Requirements;
            client.DiagnosticFiles = result.DiagnosticFiles;
            client.AppliedTweaks = result.AppliedTweaks;
            client.SupportedTweaks = result.SupportedTweaks ?? new List<string>();
            client.ConfigurationPending = result.ConfigurationPending;
            client.TweaksAvailable = result.TweaksAvailable;
            client.TweakReason = result.TweakReason;
            // A new error replaces the old one. With no new error, the old one is cleared unless
            // configuration is still pending.
            if (result.ConfigurationError != null)
            {
                client.ConfigurationError = result.ConfigurationError;
                client.ConfigurationErrorKind = result.ConfigurationErrorKind;
            }
            else if (!result.ConfigurationPending)
                client.ConfigurationError = "";
            var on = StatusChanged;
            if (on != null) { try { on(client); } catch { } }
            return result;
        }

        // Skips a report identical to the one already published.
        private void ReportVerification(HubClient client, int? percent, string phase, int? display = null)
        {
            // Clamps to 0 through 100. For example, 130 becomes 100 and -5 becomes 0.
            if (percent != null) percent = Math.Max(0, Math.Min(100, percent.Value));
            // Skips the update when the display percent, phase and native progress all match, so
            // repeated reports do not flood subscribers.
            if (client.VerificationProgress == (display ?? percent) &&
                client.VerificationPhase == phase &&
                (client.NativeProgress == null ? percent == null :
                client.NativeProgress.FilesDone == percent))
                return;
            // A percent is shown as native progress out of 100. A null percent clears it.
            client.NativeProgress = percent == null ? null : new UpdateProgress
            {
                Phase = phase,
                FilesDone = percent.Value,
                FilesTotal = 100
            };
            // A separate display value, such as 99 after a required update, overrides the shown
            // percent.
            client.VerificationProgress = display ?? percent;
            client.VerificationPhase = phase;
            var on = StatusChanged;
            if (on != null) { try { on(client); } catch { } }
        }

        // Serves one successful manifest fetch to every later request for the same URLs.
        private sealed class CachedManifestSource : IManifestSource
        {
            /// <summary>
            /// The wrapped source, which is called again only when no matching successful result is
            /// stored.
            /// </summary>
            private readonly IManifestSource _source;
            private ManifestFetchResult _release;
            private string _manifestUrl;
            private string _signatureUrl;
            internal CachedManifestSource(IManifestSource source) { _source = source; }

            public ManifestFetchResult Fetch(string manifestUrl, string signatureUrl, CancellationToken cancel)
            {
                cancel.ThrowIfCancellationRequested();
                // The stored result is served only for the same URL pair, compared ordinally.
                if (_release != null && String.Equals(manifestUrl, _manifestUrl, StringComparison.Ordinal) &&
                    String.Equals(signatureUrl, _signatureUrl, StringComparison.Ordinal))
                    return _release;
                ManifestFetchResult result = _source.Fetch(manifestUrl, signatureUrl, cancel);
                // Only successful results are stored. Failures are retried on the next call.
                if (result != null && result.Ok)
                {
                    _manifestUrl = manifestUrl;
                    _signatureUrl = signatureUrl;
                    _release = result;
                }
                return result;
            }
        }

        // Records every successfully fetched release.
        private sealed class RecordingManifestSource : IManifestSource
        {
            private readonly IManifestSource source;
            private readonly Action<ManifestFetchResult> record;
            internal RecordingManifestSource(IManifestSource source, Action<ManifestFetchResult> record)
            { this.source = source; this.record = record; }

            public ManifestFetchResult Fetch(string manifestUrl, string signatureUrl, CancellationToken cancel)
            {
                ManifestFetchResult result = source.Fetch(manifestUrl, signatureUrl, cancel);
                // Failures and null results are not recorded.
                if (result != null && result.Ok) record(result);
                return result;
            }
        }

        private sealed class UpdateBatch : IDisposable
        {
            private readonly HubLaunchService _owner;
            internal readonly IManifestSource Manifest;
            internal readonly SharedPayloadCache Payloads;

            internal UpdateBatch(HubLaunchService owner, IManifestSource manifest,
                SharedPayloadCache payloads)
            {
                _owner = owner;
                Manifest = manifest;
                Payloads = payloads;
            }

            public void Dispose()
            {
                // A batch that was already replaced does not clear the current one or dispose its
                // cache again.
                if (!ReferenceEquals(_owner._batch, this)) return;
                _owner._batch = null;
                // The batch owns its payload cache and disposes it.
                if (Payloads != null) Payloads.Dispose();
            }
        }

        private sealed class GraphicsCheck
        {
            /// <summary>
            /// The release being checked, which sets the graphics and the legacy patch variants.
            /// </summary>
            internal ValidatedManifest Release;
            /// <summary>
            /// Resolved patch entry and profile, set after WithGraphics and compared by Observe.
            /// </summary>
            internal ValidatedFile ResolvedPatch;
            internal string ResolvedProfile;
            /// <summary>
            /// Installed profile identified during a keepInstalled pass. It becomes the target of
            /// the second pass.
            /// </summary>
            internal string PreservedProfile;
            internal string ReleaseHash;
            internal string WithdrawnProfile;
            /// <summary>
            /// Held-back visual-only successor, with its hash and any profile it withdrew.
            /// </summary>
            internal ValidatedManifest Latest;
            internal string LatestHash;
            internal string LatestWithdrawn;
            internal bool Online;
            /// <summary>
            /// Set when any visual file is out of date or graphics need preparing.
            /// </summary>
            internal bool Pending;
            internal bool Verified;
            /// <summary>
            /// Profile identified as installed. Null means "original" or unknown.
            /// </summary>
            internal string AppliedProfile;
            /// <summary>
            /// Last patch hash seen, reported only when Verified is true.
            /// </summary>
            internal string ObservedHash;
            internal bool LatestNeedsLauncher;

            // Identifies the installed patch from a hash already computed by the file check.
            internal void Observe(string hash, long size)
            {
                // Matches the observed patch in order: first the resolved patch (applies the
                // resolved profile), then the release's own patch (verified, profile unchanged),
                // then a legacy variant.
                ObservedHash = hash;
                if (ResolvedPatch != null && ResolvedPatch.Size == size &&
                    Hashing.ConstantTimeEquals(ResolvedPatch.Sha256, hash))
                {
                    Verified = true;
                    AppliedProfile = ResolvedProfile;
                    return;
                }
                // The release's patch entry without graphics applied.
                ValidatedFile originalPatch = Release.Files.First(file =>
                    file.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
                if (originalPatch.Size == size && Hashing.ConstantTimeEquals(originalPatch.Sha256, hash))
                {
                    Verified = true;
                    return;
                }
                // Only legacy, non-modular variants are matched by their patch file here.
                if (Release.Graphics == null || Release.Graphics.Modular != null) return;
                // The first legacy variant whose patch file matches both size and hash.
                ValidatedGraphicsVariant variant = Release.Graphics.Variants.FirstOrDefault(
                    item => item.File.Size == size && Hashing.ConstantTimeEquals(item.File.Sha256, hash));
                if (variant != null)
                {
                    Verified = true;
                    AppliedProfile = variant.Id;
                }
            }
        }

        // Remembers the last fetch error; the fetch itself still owns verification.
        private sealed class ObservedFetcher : IResumableFileFetcher
        {
            private readonly IFileFetcher inner;
            internal Exception Error { get; private set; }
            internal ObservedFetcher(IFileFetcher inner) { this.inner = inner; }
            public bool SupportsResume
            {
                // Resumable only when the wrapped fetcher is resumable and reports that it
                // supports resume.
                get { IResumableFileFetcher state = inner as IResumableFileFetcher; return state != null && state.SupportsResume; }
            }
            public void FetchRemaining(string url, FileStream partial, long size, string expectedHash,
                IProgress<long> progress, CancellationToken cancel)
            {
                // The error is recorded before it is rethrown, so the caller still sees the
                // failure.
                try { ((IResumableFileFetcher)inner).FetchRemaining(url, partial, size, expectedHash, progress, cancel); }
                catch (Exception error) { Error = error; throw; }
            }
            public void Fetch(string url, string destination, long size, IProgress<long> progress,
                CancellationToken cancel)
            {
                try { inner.Fetch(url, destination, size, progress, cancel); }
                catch (Exception error) { Error = error; throw; }
            }
        }

        // Reports no online release, so checks fall back to the client's cached accepted release.
        private sealed class CachedReleaseOnly : IManifestSource
        {
            public ManifestFetchResult Fetch(string manifestUrl, string signatureUrl, CancellationToken cancel)
            {
                cancel.ThrowIfCancellationRequested();
                // A result with no manifest and no problems, which makes InspectCore fall back to
                // the client's cached accepted release.
                return new ManifestFetchResult(null, null, new List<string>(), null, null);
            }
        }

        // Hashes each world archive once per inspection and keeps it open until disposed.
        private sealed class WorldArchiveHashes : IDisposable
        {
            private readonly CancellationToken cancel;
            private readonly Dictionary<string, Tuple<FileStream, string>> pinned =
                new Dictionary<string, Tuple<FileStream, string>>(StringComparer.OrdinalIgnoreCase);
            internal WorldArchiveHashes(CancellationToken cancel) { this.cancel = cancel; }

            internal string Read(string path, Action<long> progress = null)
            {
                // Paths are normalised so that different spellings of one archive share a single
                // entry. The comparison ignores case.
                path = Path.GetFullPath(path);
                Tuple<FileStream, string> cached;
                // A repeat read returns the stored hash without reading the file again.
                if (pinned.TryGetValue(path, out cached))
                    return cached.Item2;
                // The stream stays open after hashing, and File.OpenRead blocks writers, so the
                // archive cannot change while its hash is in use.
                FileStream stream = File.OpenRead(path);
                try
                {
                    string hash = HubLaunchService.VerificationHash(stream, cancel, progress);
                    // A stream is added only after a successful hash. A failure disposes it and
                    // rethrows.
                    pinned.Add(path, Tuple.Create(stream, hash));
                    return hash;
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }

            public void Dispose()
            {
                // Closes every held archive.
                foreach (Tuple<FileStream, string> item in pinned.Values)
                    item.Item1.Dispose();
            }
        }

        // Keeps verified world archives open through a launch so they need not be verified again.
        private sealed class WorldLaunchFiles : IDisposable
        {
            /// <summary>
            /// Keeping a path a second time closes the earlier stream before storing the new one.
            /// </summary>
            internal void Keep(string path, ValidatedFile entry, FileStream stream)
            {
                Tuple<ValidatedFile, FileStream> existing;
                if (files.TryGetValue(path, out existing)) existing.Item2.Dispose();
                files[path] = Tuple.Create(entry, stream);
            }
            internal bool Covers(string path, ValidatedFile entry)
            {
                Tuple<ValidatedFile, FileStream> held;
                // Covers a world archive only when its held stream is still readable and its
                // stored entry has the same signed size and hash.
                return WorldGraphics.IsPath(entry.Path) && files.TryGetValue(path, out held) && held.Item2.CanRead &&
                    held.Item1.Size == entry.Size && Hashing.ConstantTimeEquals(held.Item1.Sha256, entry.Sha256);
            }
            public void Dispose()
            {
                // Closes every archive kept for the launch.
                foreach (Tuple<ValidatedFile, FileStream> held in files.Values)
                    held.Item2.Dispose();
            }

            private readonly Dictionary<string, Tuple<ValidatedFile, FileStream>> files =
                new Dictionary<string, Tuple<ValidatedFile, FileStream>>(StringComparer.OrdinalIgnoreCase);
        }

        private sealed class FileLease : IDisposable
        {
            /// <summary>
            /// Streams held open by the lease, closed in the order they were added.
            /// </summary>
            internal readonly List<FileStream> Streams = new List<FileStream>();
            /// <summary>
            /// Migration files and the resolved release are set only for migration leases.
            /// </summary>
            internal ExternalGraphicsArchives.MigrationFiles Migration;
            internal ValidatedManifest Release;
            public void Dispose()
            {
                // Closes the streams, then the migration files.
                foreach (FileStream stream in Streams) stream.Dispose();
                if (Migration != null) Migration.Dispose();
            }
        }

        private sealed class InlineProgress : IProgress<UpdateProgress>
        {
            private readonly Action<UpdateProgress> _report;
            internal InlineProgress(Action<UpdateProgress> report) { _report = report; }
            /// <summary>
            /// Calls the action synchronously on the reporting thread, unlike Progress&lt;T&gt;,
            /// which posts through the captured synchronisation context.
            /// </summary>
            public void Report(UpdateProgress value) { _report(value); }
        }
    }
}
