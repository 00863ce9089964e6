/*
 * Installs a downloaded, hash-checked client package into a new folder, and resumes an interrupted
 * attempt when its work folder still checks out. InstallAsync checks free space, unpacks the
 * archive into the recovery stage, runs the caller's preparation and authorization, and seals a
 * digest of the prepared stage. It then moves the stage to the destination, hashes it again there
 * and registers it. ChooseArchiveRoot decides whether the archive is kept in the cache or beside
 * the destination, based on drive identity, bytes already saved and free space. RequireSpace,
 * VerifyDownload and RefuseAncestors are guards that throw or return false on a shortfall, a hash
 * mismatch or a linked folder.
 */
using System;
using System.Globalization;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Updater = Norrimex.Updater;

namespace GarveNia
{
    internal static class HubClientInstaller
    {
        /// <summary>
        /// Extra headroom of 1 GiB required on the destination drive on top of the installed size.
        /// It applies to both space checks in InstallAsync and to the beside-archive fit test.
        /// </summary>
        internal const long UpdateReserve = 1073741824;
        internal const string ArchiveFolderName = ".norrimex-client-archive";
        /// <summary>
        /// Slack of 64 MiB added to both free-space tests in ChooseArchiveRoot.
        /// </summary>
        private const long ArchiveMargin = 67108864;

        /// <summary>
        /// Treats nothing as saved beside the destination. On one drive this always yields the
        /// cache, because savedCache is clamped to zero or more. On separate drives it yields the
        /// cache unless only the beside location has room.
        /// </summary>
        internal static string ArchiveRoot(string cache, string destination, HubClientPackage package,
            long saved, Func<string, long> available = null)
        {
            return ChooseArchiveRoot(cache, destination, package, saved, 0, available);
        }

        internal static string ChooseArchiveRoot(string cache, string destination, HubClientPackage package,
            long savedCache, long savedBeside, Func<string, long> available = null)
        {
            // By default this reads the free bytes of the drive holding the path; callers can
            // inject a probe instead.
            available = available ?? delegate(string path)
            {
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))).AvailableFreeSpace;
            };
            string beside = BesideArchiveRoot(destination);
            // Negative saved counts are clamped so they never inflate the space a location appears
            // to need.
            savedCache = Math.Max(0, savedCache);
            savedBeside = Math.Max(0, savedBeside);
            // The trailing separator is trimmed so a path such as D:\Games\Client\ and one without
            // the slash compare and probe the same.
            var location = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar);
            // When both paths share a drive, free space cannot tell them apart, so only saved
            // progress decides; a tie favours the cache.
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(cache)),
                Path.GetPathRoot(location), StringComparison.OrdinalIgnoreCase))
            {
                return savedBeside <= savedCache ? cache : beside;
            }
            // The cache drive must hold the rest of the archive plus margin. Example: Size 10 GiB
            // with 4 GiB saved needs 6 GiB + 64 MiB free.
            var roomy = available(cache) >= package.Size - savedCache + ArchiveMargin;
            // The destination drive must hold the rest of the archive and the installed client
            // together, plus the update reserve and margin.
            var fits = available(location) >= package.Size - savedBeside
                + package.InstalledSize + UpdateReserve + ArchiveMargin;
            // The order of preference is: beside, if it has more progress and fits; then the
            // cache, if roomy; then beside, if it fits. Otherwise the location with more saved
            // bytes is kept and the later space checks report the shortfall.
            if (savedBeside > savedCache && fits) return beside;
            if (roomy) return cache;
            if (fits) return beside;
            return savedBeside <= savedCache ? cache : beside;
        }

        /// <summary>
        /// Gives a sibling of the destination. Example: C:\Games\Client\ gives
        /// C:\Games\.norrimex-client-archive. Trimming the separator makes GetDirectoryName return
        /// the parent rather than the folder itself.
        /// </summary>
        internal static string BesideArchiveRoot(string destination)
        {
            return Path.Combine(Path.GetDirectoryName(
                Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar)), ArchiveFolderName);
        }

        /// <summary>
        /// Adapts a download that yields a file path. The path is opened through
        /// HubVerifiedClientArchive.TryOpen against the package, and a null result becomes
        /// InvalidDataException, so the main overload only ever receives a verified archive.
        /// </summary>
        internal static Task<string> InstallAsync(HubClientPackage package, Func<long, Task<string>> download,
            string requested, IEnumerable<HubClient> clients, Func<string, CancellationToken, Task> prepare,
            Func<CancellationToken, Task> authorize, Action<HubCopyProgress> progress,
            CancellationToken cancel, string recoveryDirectory, string origin,
            Func<long> availableSpace = null, Action<string, Action> register = null, string name = null)
        {
            return InstallAsync(package,
                async delegate(long reserve)
                {
                    var archive = HubVerifiedClientArchive.TryOpen(await download(reserve).ConfigureAwait(false),
                        package, "Verifying before installation…", progress, cancel,
                        HubVerifiedClientArchive.Source.ReadOnly);
                    return archive ?? throw new InvalidDataException(
                        "The downloaded client did not pass verification. Download it again.");
                },
                requested, clients, prepare, authorize, progress, cancel, recoveryDirectory, origin,
                availableSpace, register, name);
        }

        internal static async Task<string> InstallAsync(HubClientPackage package,
            Func<long, Task<HubVerifiedClientArchive>> download, string requested,
            IEnumerable<HubClient> clients, Func<string, CancellationToken, Task> prepare,
            Func<CancellationToken, Task> authorize, Action<HubCopyProgress> progress,
            CancellationToken cancel, string recoveryDirectory, string origin,
            Func<long> availableSpace = null, Action<string, Action> register = null, string name = null)
        {
            // Stops before anything on disk is touched.
            cancel.ThrowIfCancellationRequested();
            // The clients are materialized once, so the destination is computed and later
            // recomputed against the same list.
            var registered = clients.ToList();
            // The destination depends on the requested name and the registered clients; it is
            // compared again just before the stage is moved.
            var destination = HubClientDuplicator.Destination(requested, registered);
            var free = availableSpace ?? delegate
            {
                return new DriveInfo(Path.GetPathRoot(destination)).AvailableFreeSpace;
            };
            // The recovery journal for this destination lives under recoveryDirectory and is
            // disposed on every exit path.
            using (var attempt = new HubCopyRecovery(recoveryDirectory, destination, package, origin))
            {
                attempt.PlaceName = name;
                // A non-null priorDigest means an already prepared stage can skip extraction.
                // Saved counts bytes already on disk and lowers the space required.
                string priorDigest = null;
                bool resume = false;
                long saved = 0;
                try
                {
                    // A previous stage is reused only if its journal loads, it overlaps no
                    // registered client folder and no game process runs from it; otherwise
                    // installation starts fresh.
                    if (attempt.Load() && !registered.Any(c => HubClientDuplicator.Overlaps(attempt.Stage, c.Folder))
                        && !Updater.GameProcess.IsRunningFrom(attempt.Stage))
                    {
                        progress(new HubCopyProgress("Checking the interrupted installation…",
                            null, "verify", false));
                        // Extraction had not finished. Inspect runs without the archive (null) to
                        // estimate the bytes already present, and resume is set tentatively.
                        if (!attempt.BaseVerified)
                        {
                            saved = HubInstallArchive.Inspect(attempt, package, null, cancel);
                            resume = true;
                        }
                        else
                        {
                            // A fully extracted stage is reused only if its digest matches the
                            // sealed prepared digest or, when nothing was sealed yet, the journal.
                            using (var prepared = new HubPreparedInstall(attempt.Stage, cancel))
                            {
                                if (attempt.PreparedDigest != null
                                    ? prepared.Digest == attempt.PreparedDigest
                                    : prepared.MatchesJournal(attempt))
                                {
                                    priorDigest = prepared.Digest;
                                    // The whole installed size counts as saved, so the reserve
                                    // shrinks to the update reserve alone.
                                    saved = package.InstalledSize;
                                    resume = true;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                }
                // I/O and access errors while probing the old stage are swallowed, which leaves a
                // fresh install. Example: InstalledSize 20 GiB with 5 GiB saved requires 15 GiB +
                // 1 GiB free before the download.
                var reserve = package.InstalledSize - saved + UpdateReserve;
                RequireSpace(destination, reserve, free());
                using (var archive = await download(reserve).ConfigureAwait(false))
                {
                    cancel.ThrowIfCancellationRequested();
                    using (var zip = archive.OpenZip(package))
                    {
                    var files = new HubInstallArchive(package, zip);
                    // Without a sealed digest, saved is reset and recomputed against the real
                    // archive, because the earlier Inspect ran without it.
                    saved = priorDigest == null ? 0 : package.InstalledSize;
                    if (resume && priorDigest == null)
                    {
                        try
                        {
                            // Checking the stage against the actual archive entries; any I/O
                            // failure drops the resume and the stage is started over.
                            saved = HubInstallArchive.Inspect(attempt, package, files, cancel);
                        }
                        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                        {
                            resume = false;
                        }
                    }
                    // Space is checked again with the refined saved figure before any extraction.
                    RequireSpace(destination, package.InstalledSize - saved + UpdateReserve, free());
                    // Start is only called when not resuming, so resumed progress is kept.
                    if (!resume) attempt.Start();
                    HubPreparedInstall prepared = null;
                    bool moved = false;
                    try
                    {
                        // The stage stays pinned through extraction, preparation and
                        // authorization; the pin is released before the stage is moved.
                        using (attempt.PinDestination(attempt.Stage))
                        {
                            if (resume) progress(new HubCopyProgress(
                                "Resuming the verified client installation…", null,
                                "apply", false));
                            // A fresh or partial stage is extracted and checked complete. An
                            // already prepared one is only re-hashed to confirm it is unchanged
                            // since the probe.
                            if (priorDigest == null)
                            {
                                files.Extract(attempt, progress, cancel);
                                files.CheckComplete(attempt, cancel);
                            }
                            else
                            {
                                using (var verified = new HubPreparedInstall(attempt.Stage, cancel))
                                {
                                    if (verified.Digest != priorDigest)
                                        throw new IOException("The interrupted client changed before preparation.");
                                }
                            }
                            HubLibrary.ValidateFolder(attempt.Stage, package.Expansion);
                            progress(new HubCopyProgress("Preparing required Norrimex files…",
                                null, "apply", false,
                                "prepare"));
                            // Preparation is journaled before the zip and archive are disposed.
                            // The caller's prepare step then runs with them closed; the enclosing
                            // using blocks dispose them again on exit.
                            attempt.BeginPreparation();
                            zip.Dispose();
                            archive.Dispose();
                            // Writes made by prepare are routed through ClientPreparationWrites
                            // with a journal-backed record, which RequireOwned checks afterwards.
                            var writes = new HubPreparedInstall.Writes(attempt);
                            using (new Norrimex.Updater.ClientPreparationWrites(attempt.Stage, writes))
                                await prepare(attempt.Stage, cancel).ConfigureAwait(false);
                            progress(new HubCopyProgress("Verifying prepared client files…",
                                null, "apply", false, "verify"));
                            HubLibrary.ValidateFolder(attempt.Stage, package.Expansion);
                            using (var snapshot = new HubPreparedInstall(attempt.Stage, cancel))
                            {
                                // The snapshot must own the required archive paths and be
                                // unchanged. Its digest is then sealed in the journal, so a later
                                // run can resume without extracting again.
                                snapshot.RequireOwned(attempt, files.RequiredPaths);
                                snapshot.RequireUnchanged(cancel);
                                attempt.SealPrepared(snapshot.Digest);
                                prepared = snapshot;
                                progress(new HubCopyProgress("Confirming download access…", null,
                                    "apply", false,
                                    "authorize"));
                                // Authorization happens after sealing. The second RequireUnchanged
                                // catches changes made while awaiting it.
                                await authorize(cancel).ConfigureAwait(false);
                                cancel.ThrowIfCancellationRequested();
                                progress(new HubCopyProgress("Verifying the final client folder…",
                                    null, "apply", false,
                                    "verify"));
                                snapshot.RequireUnchanged(cancel);
                            }
                            // Recomputing from the same inputs must give the same folder.
                            // Otherwise the chosen destination no longer resolves as before and
                            // the install stops.
                            if (!string.Equals(destination,
                                HubClientDuplicator.Destination(requested, registered),
                                StringComparison.OrdinalIgnoreCase))
                                throw new IOException("The installation folder changed. Choose it again.");
                            attempt.CheckStage();
                        }
                        cancel.ThrowIfCancellationRequested();
                        // Destination, display name (the given name or the folder name), expansion
                        // and hash are recorded before the move.
                        attempt.MarkFinishing(destination,
                            string.IsNullOrWhiteSpace(name) ? Path.GetFileName(destination) : name,
                            package.Expansion, null, package.Sha256);
                        // After the move, the moved flag switches error handling: nothing is
                        // cleaned up, and the message points the user at the folder.
                        Directory.Move(attempt.Stage, destination);
                        moved = true;
                        long verifiedBytes = 0;
                        int previousPercent = -1;
                        // Adds up the hashed bytes and reports a percent capped at 99, only when
                        // it changes. Example: TotalBytes 2000 and 1990 verified gives 99; a
                        // second 99 is skipped. A zero total or an overshoot reports nothing.
                        Action<int> reportVerified = delegate(int count)
                        {
                            verifiedBytes += count;
                            if (prepared.TotalBytes <= 0 || verifiedBytes > prepared.TotalBytes)
                                return;
                            var percent = Math.Min(99, (int)(100 * verifiedBytes / prepared.TotalBytes));
                            if (previousPercent == percent)
                                return;
                            previousPercent = percent;
                            progress(new HubCopyProgress("Verifying the final client folder…",
                                percent, "apply", false,
                                "verify") { ObservedBytes = verifiedBytes });
                        };
                        using (attempt.PinDestination(destination))
                        using (var installed = new HubPreparedInstall(destination, cancel, reportVerified))
                        {
                            // The moved folder must hash to exactly the sealed digest.
                            if (installed.Digest != prepared.Digest)
                                throw new IOException("The completed client changed before registration.");
                            // The same check is handed to register, so the caller can re-verify
                            // before committing.
                            Action verify = delegate
                            {
                                cancel.ThrowIfCancellationRequested();
                                installed.RequireUnchanged(cancel);
                            };
                            verify();
                            progress(new HubCopyProgress("Verifying the final client folder…",
                                100, "apply", false, "verify")
                                { ObservedBytes = verifiedBytes });
                            progress(new HubCopyProgress("Registering the verified client…", null,
                                "apply", false, "register"));
                            register?.Invoke(destination, verify);
                            // The journal entry is dropped only after registration returns.
                            attempt.ForgetFinished(destination);
                        }
                    }
                    catch (Exception ex) when (moved)
                    {
                        throw new IOException("The completed client folder is at " + destination +
                            ". Use Add client to select and verify that folder. " +
                            ex.GetBaseException().Message, ex);
                    }
                    catch
                    {
                        // Failure before the move: an unverified stage is cleaned through the
                        // archive. A verified one is retired only if it still matches the journal.
                        // Cleanup I/O errors are swallowed and the original exception is rethrown.
                        try
                        {
                            if (!attempt.BaseVerified)
                                files.Clean(attempt, package);
                            else
                            {
                                var exact = new HubPreparedInstall(attempt.Stage, CancellationToken.None);
                                using (exact)
                                {
                                    if (!exact.MatchesJournal(attempt))
                                        throw new IOException("The client work folder has independent changes.");
                                }
                                exact.Retire(attempt, CancellationToken.None);
                            }
                        }
                        catch (Exception cleanup) when (cleanup is IOException || cleanup is UnauthorizedAccessException)
                        {
                        }
                        throw;
                    }
                    attempt.Forget();
                    }
                }
                progress(new HubCopyProgress("Client installed.", 100,
                    "apply", false, "register"));
                return destination;
            }
        }

        /// <summary>
        /// Scales the shortfall by 1024 up to GB and rounds up to two decimals, so it never
        /// understates. Example: 1025 missing gives 1.0009… KB, shown as "1.01 KB". A single byte
        /// reads "1 byte".
        /// </summary>
        internal static void RequireSpace(string path, long required, long available)
        {
            if (available >= required) return;
            var missing = required - available;
            string[] units = { "bytes", "KB", "MB", "GB" };
            int unit = 0;
            decimal amount = missing;
            while (amount >= 1024 && unit < units.Length - 1)
            {
                amount /= 1024;
                unit++;
            }
            var formatted = (Math.Ceiling(amount * 100) / 100)
                .ToString("0.##", CultureInfo.InvariantCulture);
            var label = missing == 1 ? "byte" : units[unit];
            throw new IOException("There is not enough free space on " + Path.GetPathRoot(path) +
                ". Free another " + formatted + " " + label + " to continue.", unchecked((int)0x80070070));
        }

        /// <summary>
        /// If the install lock cannot be taken, this returns false with the reason from TryAcquire;
        /// otherwise the defaults are applied under the lock and it is then released.
        /// </summary>
        internal static bool FinishVanillaScaling(string folder, out string reason)
        {
            using (var workspace = Updater.InstallLock.TryAcquire(folder, out reason))
            {
                return workspace != null && Updater.VanillaGraphicsDefaults.TryApply(folder, workspace, out reason);
            }
        }

        /// <summary>
        /// A size mismatch returns false before any hashing. The stream is then hashed with SHA-256
        /// in 1 MiB blocks. Mismatches return false and cancellation throws; 100% is reported only
        /// on success.
        /// </summary>
        internal static bool VerifyDownload(Stream input, HubClientPackage package, string phase,
            Action<HubCopyProgress> progress, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            if (input.Length != package.Size)
                return false;
            var clock = Stopwatch.StartNew();
            progress(new HubCopyProgress(phase, 0, "verify", false));
            int lastReport = 0;
            using (var digest = SHA256.Create())
            {
                var buffer = new byte[1 << 20];
                long total = 0;
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    digest.TransformBlock(buffer, 0, count, buffer, 0);
                    total += count;
                    // Capped at 99 and reported only when higher and at least 150 ms after the
                    // last report. Example: 150 of 200 MiB gives 75.
                    var report = (int)Math.Min(99, total * 100 / package.Size);
                    if (report > lastReport && clock.ElapsedMilliseconds >= 150)
                    {
                        progress(new HubCopyProgress(phase, report, "verify", false));
                        lastReport = report;
                        clock.Restart();
                    }
                }
                cancel.ThrowIfCancellationRequested();
                digest.TransformFinalBlock(new byte[0], 0, 0);
                // The byte total also catches a stream not read from its start, even when Length
                // matched. Hex digests are compared in constant time.
                if (total != package.Size || !Updater.Hashing.ConstantTimeEquals(package.Sha256, Updater.Hashing.ToHex(digest.Hash)))
                    return false;
            }
            progress(new HubCopyProgress(phase, 100, "verify", false));
            return true;
        }

        /// <summary>
        /// Walks from the full path up to the root, where GetDirectoryName returns null. A reparse
        /// point, or any status the probe reports, throws.
        /// </summary>
        internal static void RefuseAncestors(string path)
        {
            for (var cursor = Path.GetFullPath(path); !string.IsNullOrEmpty(cursor);
                cursor = Path.GetDirectoryName(cursor))
            {
                string status;
                if (Updater.FileSystemGuard.IsReparsePoint(cursor, out status) || status != null)
                    throw new IOException(status ?? "Linked download folders cannot be used.");
            }
        }
    }
}
