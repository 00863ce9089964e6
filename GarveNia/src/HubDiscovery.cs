/*
 * Searches local drives for installed game client folders in two stages. When no starting folders
 * are given, a quick first pass collects candidate roots from well-known profile folders, drive
 * roots and matching top-level drive folders. ScanCore then walks the roots breadth-first through
 * a queue of folders tagged with their depth, sharing one seen set. Folder-count, result-count and
 * time budgets bound the walk, and a client is recognised by its executable plus an install scan.
 * Starting folders are refused when they, or any ancestor, are a reparse point or a launcher work
 * folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using Norrimex.Updater;

namespace GarveNia
{
    public static class HubDiscovery
    {
        /// <summary>
        /// Case-insensitive folder names that are never queued as children. A folder with one of
        /// these names is also skipped when dequeued, and that includes a starting folder.
        /// </summary>
        static readonly HashSet<string> IgnoredNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {"Windows", "System Volume Information", "$RECYCLE.BIN", "Recovery", "$Windows.~BT", "$Windows.~WS",
         "ProgramData", "AppData", ".git", ".svn", ".vs", "node_modules"};

        public static IList<string> GetCommonRoots()
        {
            return GetCommonRoots(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), DriveInfo.GetDrives(),
                CancellationToken.None, new DiscoveryOptions(), Stopwatch.StartNew(), new DiscoveryResult());
        }
        /// <summary>
        /// When called from ScanCore, this shares that scan's clock and result, so time spent here
        /// counts against MaxDuration and a reached limit shows on the result.
        /// </summary>
        static IList<string> GetCommonRoots(string profile, IEnumerable<DriveInfo> drives, CancellationToken token,
            DiscoveryOptions options, Stopwatch clock, DiscoveryResult result)
        {
            var roots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int examined = 0;
            // Stops on cancellation without marking anything. Once time runs out or MaxDirectories
            // entries have been examined, it also sets LimitReached. With the default of 20000,
            // the 20001st call returns true.
            bool Stop()
            {
                if (token.IsCancellationRequested) return true;
                if (clock.Elapsed < options.MaxDuration && examined++ < options.MaxDirectories) return false;
                result.LimitReached = true;
                return true;
            }
            // The profile is used only when its path has no reparse point and no work folder; a
            // blank profile goes straight to the drives.
            if (!token.IsCancellationRequested && !string.IsNullOrWhiteSpace(profile) && CleanAncestors(profile))
            {
                foreach (string name in new[] {"Downloads", "Desktop", "Documents", "Games"})
                    AddExisting(roots, Path.Combine(profile, name));
                try
                {
                    // Top-level only: a recursive scan of the whole profile wanders into
                    // game caches and synced folders and spends the budget before reaching
                    // the Desktop.
                    foreach (string folder in Directory.EnumerateDirectories(profile, "Norrimex *"))
                    {
                        if (Stop()) break;
                        // Only top-level profile folders whose names match the launcher's default
                        // download folder naming are added.
                        if (HubClientDownloadIntent.IsDefaultFolderName(Path.GetFileName(folder))) AddExisting(roots, folder);
                    }
                }
                catch (Exception e) when (IsFilesystemFailure(e)) { }
            }
            // Typical client collections sit near a drive root, not arbitrarily deep. Only
            // direct children are examined so an unrelated large drive cannot exhaust the
            // time and depth budget before a plausible install location is visited.
            foreach (DriveInfo drive in drives)
            {
                if (Stop()) break;
                try
                {
                    // Only fixed, ready drives are considered. Reading drive properties can throw,
                    // and the filter below swallows that so one bad drive does not end the pass.
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    string rootPath = drive.RootDirectory.FullName;
                    // A drive root that itself holds the client executable becomes a starting
                    // folder.
                    if (File.Exists(Path.Combine(rootPath, "WoW.exe"))) AddExisting(roots, rootPath);
                    foreach (string name in new[] {"Games", "Clients", "WoW", "World of Warcraft", "Vanilla",
                        "The Burning Crusade", "Storage"}) AddExisting(roots, Path.Combine(rootPath, name));
                    foreach (string program in new[] {"Program Files", "Program Files (x86)"})
                    {
                        AddExisting(roots, Path.Combine(rootPath, program, "World of Warcraft"));
                        AddExisting(roots, Path.Combine(rootPath, program, "WoW"));
                    }
                    // Each enumerated child counts against the Stop budget. Any child whose name
                    // contains one of the listed fragments, ignoring case, is added.
                    foreach (string folder in Directory.EnumerateDirectories(rootPath))
                    {
                        if (Stop()) break;
                        string name = Path.GetFileName(folder);
                        if (name.IndexOf("warcraft", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("vanilla", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            name.IndexOf("wow", StringComparison.OrdinalIgnoreCase) >= 0) AddExisting(roots, folder);
                    }
                }
                catch (Exception e) when (IsFilesystemFailure(e)) { }
            }
            // Sorting makes the list independent of drive order and of hash set enumeration order.
            return roots.OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();
        }
        public static DiscoveryResult Scan(IEnumerable<string> roots, CancellationToken token,
            Action<DiscoveryProgress> progress = null, DiscoveryOptions options = null)
        {
            if (roots == null) throw new ArgumentNullException("roots");
            return ScanCore(roots, token, progress, options, null, null);
        }
        // Production profile and drive snapshots are inputs, so tests cannot read the
        // developer machine or rely on timing.
        internal static DiscoveryResult ScanCommon(CancellationToken token, Action<DiscoveryProgress> progress = null,
            DiscoveryOptions options = null, string profile = null, IEnumerable<DriveInfo> drives = null)
        {
            return ScanCore(null, token, progress, options, profile ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                drives ?? DriveInfo.GetDrives());
        }
        static DiscoveryResult ScanCore(IEnumerable<string> roots, CancellationToken token, Action<DiscoveryProgress> progress,
            DiscoveryOptions options, string profile, IEnumerable<DriveInfo> drives)
        {
            options = options ?? new DiscoveryOptions();
            // Limits outside these ranges throw before any filesystem work. A MaxDepth of 0 is
            // allowed and examines only the starting folders themselves.
            if (options.MaxDirectories < 1 || options.MaxDirectories > 100000 ||
                options.MaxResults < 1 || options.MaxResults > 5000 || options.MaxDepth < 0 || options.MaxDepth > 32 ||
                options.MaxDuration <= TimeSpan.Zero || options.MaxDuration > TimeSpan.FromMinutes(2))
                throw new ArgumentOutOfRangeException("options", "Choose bounded discovery limits.");
            var found = new List<DiscoveredClient>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keyed by canonical path, so a client reached under two different paths is reported
            // once.
            var reportedClients = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pending = new Queue<PendingFolder>();
            var clock = Stopwatch.StartNew();
            TimeSpan lastReport = TimeSpan.Zero;
            var result = new DiscoveryResult {CurrentFolder = "", Status = "Searching for clients..."};
            // Sends a snapshot copy of the counters and the found list. Unforced calls within 200
            // ms of the previous report are dropped; forced calls always go through when a
            // callback exists.
            Action<bool> notify = force =>
            {
                if (progress == null || (!force && clock.Elapsed - lastReport < TimeSpan.FromMilliseconds(200))) return;
                lastReport = clock.Elapsed;
                progress(new DiscoveryProgress
                {
                    Clients = found.ToArray(), DirectoriesScanned = result.DirectoriesScanned,
                    SkippedDirectories = result.SkippedDirectories, CurrentFolder = result.CurrentFolder,
                    Status = result.Status, LimitReached = result.LimitReached, Cancelled = result.Cancelled
                });
            };
            // Budgets stop a large drive from turning "find the folder I
            // still have" into an indefinite wait.
            Func<bool> Stop = () =>
            {
                // This check counts no folders. The folder and result budgets are checked
                // separately in the main loop.
                if (token.IsCancellationRequested) { result.Cancelled = true; return true; }
                if (clock.Elapsed >= options.MaxDuration) { result.LimitReached = true; return true; }
                return false;
            };
            // Gathering the common roots uses the same clock and result, so it can already set
            // LimitReached or use up the time budget.
            roots = roots ?? GetCommonRoots(profile, drives, token, options, clock, result);
            foreach (string start in roots)
            {
                if (Stop()) break;
                // Stops adding roots once the queue alone has reached the folder budget.
                if (pending.Count >= options.MaxDirectories) { result.LimitReached = true; break; }
                try
                {
                    if (string.IsNullOrWhiteSpace(start)) continue;
                    string fullStart = Path.GetFullPath(start);
                    // A starting folder that is not on a fixed or removable drive, or that lies
                    // under a reparse point or work folder, counts as skipped and marks the root
                    // unavailable.
                    if (!IsLocal(fullStart) || !CleanAncestors(fullStart)) { result.SkipDirectory(true); continue; }
                    // Trailing separators are trimmed for the seen key, so C:\Games\ and C:\Games
                    // are queued only once.
                    if (seen.Add(fullStart.TrimEnd(Path.DirectorySeparatorChar))) pending.Enqueue(new PendingFolder(fullStart, 0));
                }
                catch (Exception e) when (IsFilesystemFailure(e)) { result.SkipDirectory(true); }
            }
            notify(true);
            // Breadth-first order means shallower folders are examined before deeper ones, so
            // exhausting a budget cuts off the deepest levels first.
            while (pending.Count > 0 && !Stop())
            {
                // DirectoriesScanned counts dequeued folders, including ones that are later
                // skipped. Reaching MaxResults ends the search even with folders still queued.
                if (result.DirectoriesScanned >= options.MaxDirectories || found.Count >= options.MaxResults)
                { result.LimitReached = true; break; }
                PendingFolder cursor = pending.Dequeue();
                result.CurrentFolder = cursor.Path;
                result.DirectoriesScanned++;
                try
                {
                    FileAttributes attributes = File.GetAttributes(cursor.Path);
                    // Skips ignored names, reparse points and non-directories, and also system
                    // folders unless the folder is a drive root. A skip at depth 0 marks the root
                    // unavailable.
                    if (IgnoredNames.Contains(Path.GetFileName(cursor.Path.TrimEnd(Path.DirectorySeparatorChar))) ||
                        (attributes & (Path.GetDirectoryName(cursor.Path) == null ? FileAttributes.ReparsePoint
                            : FileAttributes.System | FileAttributes.ReparsePoint)) != 0 ||
                        (attributes & FileAttributes.Directory) == 0) { result.SkipDirectory(cursor.Depth == 0); continue; }
                    // A folder is a candidate only if it holds the executable and none of the
                    // listed client paths fails CleanCandidate. The expansion must be detected
                    // before the full scan runs.
                    if (File.Exists(Path.Combine(cursor.Path, "WoW.exe")) && CleanCandidate(cursor.Path))
                    {
                        string expansion = InstallScan.DetectExpansion(cursor.Path);
                        InstallScanResult scan = expansion == null ? null : InstallScan.Scan(cursor.Path, expansion);
                        if (scan != null && scan.LooksLikeSupportedClient)
                        {
                            string identity;
                            string canonical = FileSystemGuard.CanonicalRoot(cursor.Path, out identity);
                            if (canonical != null && reportedClients.Add(canonical))
                            {
                                found.Add(new DiscoveredClient {Name = new DirectoryInfo(canonical).Name,
                                    Folder = canonical, Layout = scan.Layout, Expansion = expansion});
                                notify(true);
                            }
                            // A recognised client is never descended into, even when
                            // canonicalisation fails or the client was already reported.
                            continue;
                        }
                    }
                    // Folders at MaxDepth are still checked for a client above, but their children
                    // are not queued. Having any subfolder then marks the search as limited. With
                    // MaxDepth 8, a root is depth 0 and folders down to depth 8 are examined.
                    if (cursor.Depth >= options.MaxDepth)
                    {
                        if (Directory.EnumerateDirectories(cursor.Path).Any()) result.LimitReached = true;
                        continue;
                    }
                    foreach (string child in Directory.EnumerateDirectories(cursor.Path))
                    {
                        if (Stop()) break;
                        string childName = Path.GetFileName(child);
                        // Work folders and ignored names are counted as skipped without touching
                        // the root-unavailable flag.
                        if (IgnoredNames.Contains(childName) || HubClientWorkFolder.IsName(childName)) { result.SkippedDirectories++; continue; }
                        // The seen set holds every path ever queued, roots included, so this caps
                        // the total number of distinct folders ever queued at MaxDirectories.
                        if (seen.Count >= options.MaxDirectories) { result.LimitReached = true; break; }
                        if (seen.Add(child.TrimEnd(Path.DirectorySeparatorChar))) pending.Enqueue(new PendingFolder(child, cursor.Depth + 1));
                    }
                }
                catch (Exception e) when (IsFilesystemFailure(e)) { result.SkipDirectory(cursor.Depth == 0); }
                notify(false);
            }
            // Cancellation is read again at the end, so a request that arrived after the last Stop
            // check is still reported.
            result.Cancelled = token.IsCancellationRequested;
            result.Clients = found.ToArray();
            // Cancellation takes priority over a reached limit, and a reached limit over an
            // unavailable root.
            result.Status = result.Cancelled ? "Search cancelled."
                : result.LimitReached ? "Search limit reached. Choose a more specific folder to find more clients."
                : result.RootUnavailable ? "A search folder was unavailable. Choose another search folder to try again."
                : "Search complete.";
            notify(true);
            return result;
        }
        /// <summary>
        /// Rejects a candidate if the executable, the data folder or any listed archive is a
        /// reparse point, or if the guard reports a non-null identity for one of them.
        /// </summary>
        static bool CleanCandidate(string root)
        {
            foreach (string path in new[] {"WoW.exe", "Data", @"Data\base.MPQ", @"Data\dbc.MPQ", @"Data\interface.MPQ",
                @"Data\model.MPQ", @"Data\patch.MPQ", @"Data\patch-2.MPQ"})
            { string identity; if (FileSystemGuard.IsReparsePoint(Path.Combine(root, path), out identity) || identity != null) return false; }
            return true;
        }
        internal static void RequireFinishedFolder(string canonical)
        {
            // Neither an ordinary copy nor a partial download is a client the player
            // "already has", whatever its name happens to be.
            if (!CleanAncestors(canonical))
                throw new InvalidOperationException("Choose a finished client folder outside the launcher's temporary copy or download.");
        }
        // A reparse point anywhere above the selection can send the installer
        // somewhere else.
        internal static bool CleanAncestors(string path)
        {
            // Walks from the path up to its root through GetDirectoryName, which returns null at
            // the root and ends the loop. A level fails if its name is a work folder, if it is a
            // reparse point, or if the guard reports an identity for it.
            for (string cursor = path; !string.IsNullOrEmpty(cursor); cursor = Path.GetDirectoryName(cursor))
            {
                if (HubClientWorkFolder.IsName(Path.GetFileName(cursor.TrimEnd(Path.DirectorySeparatorChar)))) return false;
                string ancestorIdentity; if (FileSystemGuard.IsReparsePoint(cursor, out ancestorIdentity) || ancestorIdentity != null) return false;
            }
            return true;
        }
        static bool IsLocal(string path)
        {
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            // Network and optical media can be unavailable or stall for long periods.
            DriveType type = new DriveInfo(Path.GetPathRoot(path)).DriveType;
            // Removable drives are accepted for explicit roots, although the common-roots pass
            // looks only at fixed drives.
            return type == DriveType.Fixed || type == DriveType.Removable;
        }
        static void AddExisting(ISet<string> roots, string path)
        {
            // Stores the full path, so inputs that differ only in separators or relative form
            // collapse into one entry in the case-insensitive set.
            if (Directory.Exists(path) && CleanAncestors(path)) roots.Add(Path.GetFullPath(path));
        }
        /// <summary>
        /// Failures of these types skip the current folder or drive; any other exception propagates
        /// out of the search.
        /// </summary>
        static bool IsFilesystemFailure(Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException ||
                exception is SecurityException || exception is ArgumentException ||
                exception is NotSupportedException || exception is Win32Exception;
        }
        /// <summary>
        /// A queued folder together with its distance from its starting folder, which is 0 for a
        /// root.
        /// </summary>
        sealed class PendingFolder
        {
            public readonly string Path; public readonly int Depth;
            public PendingFolder(string path, int depth) { Path = path; Depth = depth; }
        }
    }
}
