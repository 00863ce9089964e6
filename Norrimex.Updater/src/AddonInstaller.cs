/*
 * Installs catalogue add-ons into the game's add-on folder and removes them, always under the
 * install lock and only while the game is not running from that root. An install settles any
 * earlier half-finished replacement and walks the folder tree to check it. It refuses folders the
 * launcher did not make or whose files no longer match their receipt, and skips the work when the
 * recorded version and hash already match. Otherwise it stages the package in a per-attempt work
 * folder (from the shared cache or a verified download), extracts it with path and size limits,
 * writes the install record, rechecks, and swaps the staged folder in. Folders that are mid-change
 * carry a marker plus a random tag, so IsInTransit can recognise them for scanning, recovery and
 * SweepResidue.
 */
namespace Norrimex.Updater
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Threading;

    /// <summary>
    /// Installs and removes add-ons inside the Interface\AddOns folder.
    /// </summary>
    public static class AddonInstaller
    {
        /// <summary>Temporary work folder, left next to the launcher's own files.</summary>
        public const string WorkFolder = "addon-work";

        /// <summary>
        /// How a folder that is mid-change is named. The launcher never shows
        /// these, never adopts them, and sweeps them away once it is safe.
        /// </summary>
        private const string BeingReplaced = ".replacing-";
        /// <summary>
        /// Both markers are followed by TagLength lowercase hex characters cut from a GUID, which
        /// is exactly the shape IsInTransit accepts.
        /// </summary>
        private const string BeingRemoved = ".removing-";
        /// <summary>Length of the random suffix on those folder names.</summary>
        private const int TagLength = 8;

        /// <summary>An archive must not expand past this much.</summary>
        public const long MaxExpandedBytes = 512L * 1024 * 1024;

        /// <summary>An archive must not hold more files than this.</summary>
        public const int MaxEntries = 20000;

        /// <summary>
        /// Whether <paramref name="folderName"/> is one of the launcher's own
        /// mid-change folders, and the folder it stands for if so. Gives that
        /// folder's true name, so the two stay paired however the tag is made.
        /// </summary>
        internal static bool IsInTransit(string folderName, out string original)
        {
            // Cleared first so every false return leaves original null.
            original = null;
            if (string.IsNullOrEmpty(folderName)) { return false; }

            // The first marker that yields a well-formed tag decides the answer, so a name can
            // only be read one way.
            foreach (string marker in new[] { BeingReplaced, BeingRemoved })
            {
                // LastIndexOf splits at the final marker. A result of 0 or -1 is skipped: a marker
                // at the very start would leave an empty original name, and -1 means the marker is
                // absent.
                int at = folderName.LastIndexOf(marker, StringComparison.Ordinal);
                if (at <= 0) { continue; }

                string tag = folderName.Substring(at + marker.Length);
                // The tag must be exactly TagLength characters. For example
                // "Foo.replacing-1a2b3c4d" gives tag "1a2b3c4d" and original "Foo", while
                // "Foo.replacing-1a2b" is not in transit.
                if (tag.Length != TagLength) { continue; }

                bool isTag = true;
                foreach (char c in tag)
                {
                    // Only 0-9 and lowercase a-f pass, matching what Guid.ToString("N") produces,
                    // so a tag with uppercase letters is treated as an ordinary folder.
                    if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) { isTag = false; break; }
                }
                if (!isTag) { continue; }

                // The original keeps everything before the marker, including any earlier marker
                // text inside the folder name.
                original = folderName.Substring(0, at);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refused results come from checks that stop before anything is changed, such as the game
        /// running, an unsafe tree or a hand-installed folder. Fail is used once a download,
        /// unpack, move or unexpected exception has gone wrong.
        /// </summary>
        private static AddonResult Refuse(string summary, string detail)
        {
            return new AddonResult(AddonOutcome.Refused, summary, detail);
        }

        private static AddonResult Fail(string summary, string detail)
        {
            return new AddonResult(AddonOutcome.Failed, summary, detail);
        }

        /// <param name="installRoot">The retail install folder.</param>
        /// <param name="entry">The add-on to install, from the catalogue.</param>
        /// <param name="fetcher">Downloads the package.</param>
        /// <param name="bytes">Receives the running byte count.</param>
        /// <param name="cancel">Lets the player stop.</param>
        public static AddonResult Install(string installRoot, CatalogueEntry entry, IFileFetcher fetcher,
            IProgress<long> bytes, CancellationToken cancel, SharedPayloadCache cache = null)
        {
            // installRoot is not checked here, because an empty root makes FolderFor return null
            // and the call becomes a refusal.
            if (entry == null) { throw new ArgumentNullException("entry"); }
            if (fetcher == null) { throw new ArgumentNullException("fetcher"); }

            // FolderFor is the only path builder used, returning null for an empty root or a name
            // that is not a plain folder name.
            string destination = AddonLibrary.FolderFor(installRoot, entry.Folder);
            if (destination == null)
            {
                return Refuse("That addon cannot be installed.", "the folder name is not usable");
            }

            string why;
            // The lock is held for the whole of InstallHeld and released by the using block, even
            // when cancellation or an exception escapes. A null lock means another holder, with
            // the reason in why.
            using (InstallLock busy = InstallLock.TryAcquire(installRoot, out why))
            {
                if (busy == null)
                {
                    return Refuse("The launcher is busy with this folder. Try again in a moment.", why);
                }
                return InstallHeld(installRoot, entry, fetcher, bytes, cancel, destination, cache);
            }
        }

        private static AddonResult InstallHeld(string installRoot, CatalogueEntry entry, IFileFetcher fetcher,
            IProgress<long> bytes, CancellationToken cancel, string destination, SharedPayloadCache cache)
        {
            string why;

            // The game may be using these files; changing them under it recreates the corruption.
            if (GameProcess.IsRunningFrom(installRoot, out why))
            {
                return Refuse("Close World of Warcraft first, then try again.", why);
            }

            // A leftover ".replacing-" copy for this folder is settled before anything else. If
            // that cannot finish, the install is refused so the older files are never buried under
            // a second swap.
            if (!FinishPendingReplacement(installRoot, destination))
            {
                return Refuse("The previous add-on is still waiting to be restored.", "Recovery could not finish at " + destination + ". Your previous files have been kept.");
            }

            // SafeFolder checks the path walk and, when the folder exists, every file and folder
            // beneath it.
            if (!SafeFolder(installRoot, destination, out why)) { return Refuse("This add-on folder cannot be changed safely.", why); }

            // Cancellation is only checked at fixed points. The OperationCanceledException is
            // rethrown below instead of becoming a Failed result.
            cancel.ThrowIfCancellationRequested();

            // Never overwrite an add-on the player installed by hand.
            if (Directory.Exists(destination) && !AddonLibrary.IsManaged(destination))
            {
                return Refuse("You already have an addon in that folder.",
                    "'" + entry.Folder + "' was not installed by the launcher, so it was left alone");
            }

            // When the entry asks for runtime files only, or a receipt already exists, the
            // folder's current files must match that receipt. Any mismatch refuses with the
            // receipt's reason as both summary and detail.
            if (Directory.Exists(destination) && (entry.RuntimeFilesOnly || AddonFileReceipt.Exists(destination))
                && !AddonFileReceipt.Matches(destination, out why))
            { return Refuse(why, why); }

            // Already on the version in the list. Downloading it again changes nothing.
            if (Directory.Exists(destination)
                && string.Equals(AddonLibrary.InstalledVersion(destination), entry.Version, StringComparison.Ordinal)
                && !string.IsNullOrEmpty(entry.Version)
                && Hashing.ConstantTimeEquals(AddonLibrary.InstalledSha256(destination), entry.Sha256))
            {
                // Reached only when the folder exists, the recorded version equals the catalogue
                // version exactly and is not empty, and the recorded package hash equals the
                // catalogue hash.
                return new AddonResult(AddonOutcome.AlreadyCurrent,
                    entry.Name + " is already up to date.", null);
            }

            // Each attempt gets its own GUID-named work folder beside the lock's directory. The
            // finally block discards it whatever happens, and SweepHeld clears any left by a
            // crash.
            string work = Path.Combine(InstallLock.DirectoryFor(installRoot), WorkFolder,
                Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(work);
                string archive = Path.Combine(work, "download.zip");
                string staged = Path.Combine(work, "staged");

                // A cached archive matching the hash and size is used when the cache can stage it.
                // Otherwise the package is downloaded and verified, and it is remembered only
                // after Download has returned null, which means the size and hash passed.
                if (cache == null || !cache.TryStage(entry.Sha256, entry.Size, archive, cancel, bytes))
                {
                    AddonResult failed = Download(entry, archive, fetcher, bytes, cancel);
                    if (failed != null) { return failed; }
                    if (cache != null) { cache.Remember(entry.Sha256, entry.Size, archive, cancel); }
                }

                // Extraction goes into the staged folder, never into AddOns, so a refused archive
                // leaves the installed add-on untouched.
                if (!Extract(archive, staged, entry, cancel, out why))
                {
                    return Fail("That addon could not be unpacked.", why);
                }
                // Writing the record and receipt into the staged folder means the folder arriving
                // in AddOns already marks itself as managed.
                AddonLibrary.WriteRecord(staged, entry);

                // One last look before touching the game's own files.
                if (GameProcess.IsRunningFrom(installRoot, out why))
                {
                    return Refuse("Close World of Warcraft first, then try again.", why);
                }
                cancel.ThrowIfCancellationRequested();

                // The same checks are repeated because the download and unpack can take long
                // enough for the folder to change underneath. Skipping them would let the swap
                // replace a folder the player has since taken over or edited.
                if (!SafeFolder(installRoot, destination, out why)) { return Refuse("This add-on folder cannot be changed safely.", why); }
                if (Directory.Exists(destination) && !AddonLibrary.IsManaged(destination))
                {
                    return Refuse("You already have an addon in that folder.",
                        "'" + entry.Folder + "' was not installed by the launcher, so it was left alone");
                }
                if (Directory.Exists(destination) && (entry.RuntimeFilesOnly || AddonFileReceipt.Exists(destination))
                    && !AddonFileReceipt.Matches(destination, out why))
                { return Refuse(why, why); }

                // Swap is the first step that touches AddOns itself.
                return Swap(installRoot, staged, destination, entry);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the player using a control, so it must not
                // be dressed up as an error or a programming fault.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception becomes a Failed result carrying its message, while
                // cancellation still reaches the caller.
                return Fail("That addon could not be installed.", e.Message);
            }
            finally
            {
                // Discard swallows errors, so cleanup cannot hide the result above.
                Discard(work);
            }
        }

        private static AddonResult Download(CatalogueEntry entry, string archive,
            IFileFetcher fetcher, IProgress<long> bytes, CancellationToken cancel)
        {
            try
            {
                // The expected size goes to the fetcher, but the bytes on disk are still checked
                // below whatever the fetcher did.
                fetcher.Fetch(entry.Url, archive, entry.Size, bytes, cancel);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                return Fail("That addon could not be downloaded.", e.Message);
            }

            string digest;
            try
            {
                // The size is compared first because it is cheap, and a wrong length never gets
                // hashed. The catch covers both reading the length and hashing.
                if (new FileInfo(archive).Length != entry.Size)
                {
                    return Fail("That addon did not arrive as expected, so nothing was installed.",
                        "the download size did not match the addon list");
                }
                digest = Hashing.Sha256File(archive);
            }
            catch (Exception e)
            {
                return Fail("That addon could not be checked.", e.Message);
            }

            // The hash is the only thing tying these bytes to the catalogue.
            if (!Hashing.ConstantTimeEquals(digest, entry.Sha256))
            {
                return Fail("That addon did not arrive as expected, so nothing was installed.",
                    "the download did not match the hash in the addon list");
            }
            // Null is the success signal, and the caller stops on any non-null result.
            return null;
        }

        /// <summary>
        /// Extracts the package into a staging folder, refusing anything that
        /// would write outside it.
        /// </summary>
        private static bool Extract(string archive, string staged, CatalogueEntry entry,
            CancellationToken cancel, out string reason)
        {
            reason = null;
            // Extracted paths are compared against this full path. The version with a trailing
            // separator stops a sibling such as "staged2" from passing a plain prefix test.
            string root = Path.GetFullPath(staged);
            Directory.CreateDirectory(root);

            string withSeparator = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(archive))
                {
                    // Zip files published from a folder often keep that
                    // folder as the first part of every name.
                    string common = CommonPrefix(zip);

                    // The entry count is checked before anything is written.
                    if (zip.Entries.Count > MaxEntries)
                    {
                        reason = "the archive contains " + zip.Entries.Count + " files, which is more than an addon should";
                        return false;
                    }

                    // total adds each entry's declared uncompressed size, including entries that
                    // are later skipped. So 512 MiB, which is 536,870,912 bytes, caps the whole
                    // archive, not just what is kept.
                    long total = 0;
                    foreach (ZipArchiveEntry item in zip.Entries)
                    {
                        cancel.ThrowIfCancellationRequested();

                        // Backslashes are normalised so the prefix, segment and subdirectory
                        // checks all see one separator.
                        string name = item.FullName.Replace('\\', '/');
                        // With a shared top folder, "Foo-main/Foo.toc" becomes "Foo.toc", and the
                        // "Foo-main/" entry itself becomes empty and is skipped just below.
                        if (common != null && name.StartsWith(common, StringComparison.Ordinal))
                        {
                            name = name.Substring(common.Length);
                        }

                        total += item.Length;
                        if (total > MaxExpandedBytes)
                        {
                            reason = "the archive expands to more than an addon should, so it was not unpacked";
                            return false;
                        }

                        if (name.Length == 0) { continue; }

                        // Rooted names, names with a colon such as drive letters, and any "." or
                        // ".." segment are rejected outright, before the full-path check further
                        // down.
                        if (name.StartsWith("/", StringComparison.Ordinal)
                            || name.Contains(":")
                            || Array.Exists(name.Split('/'), part => part == "." || part == ".."))
                        {
                            reason = "the archive tried to write outside the addon folder or use an unsafe path";
                            return false;
                        }

                        // A repository archive carries other files and tools
                        // beside the ones the game itself loads. Only the
                        // part marked as the game file is installed.
                        if (entry.ArchiveSubdirectory != null)
                        {
                            // A top-level licence is skipped when the game subdirectory has its
                            // own copy under the same name, because both would land on the same
                            // target and the second extraction would fail. Otherwise it is kept at
                            // the root.
                            bool licence = name == "LICENSE" || name == "LICENSE.txt" || name == "COPYING";
                            if (licence && entry.ArchiveSubdirectory.Length > 0
                                && zip.GetEntry(common + entry.ArchiveSubdirectory + name) != null)
                            {
                                continue;
                            }

                            // Everything outside the subdirectory is skipped, and the prefix is
                            // cut from what remains. For example, subdirectory "Foo/" turns
                            // "Foo/Foo.lua" into "Foo.lua".
                            if (!licence && !name.StartsWith(entry.ArchiveSubdirectory, StringComparison.Ordinal))
                            {
                                continue;
                            }
                            if (!licence) { name = name.Substring(entry.ArchiveSubdirectory.Length); }
                        }

                        // The subdirectory's own entry becomes empty after the cut and is dropped
                        // here.
                        if (name.Length == 0) { continue; }
                        if (entry.RuntimeFilesOnly)
                        {
                            // Only the first segment is tested, so a whole hidden folder or a
                            // docs, scripts, tests or tools tree is left out, along with a
                            // top-level AGENTS.md.
                            string top = name.Split('/')[0];
                            if (top.StartsWith(".", StringComparison.Ordinal) || top == "docs"
                                || top == "scripts" || top == "tests" || top == "tools" || top == "AGENTS.md")
                            {
                                continue;
                            }
                        }

                        name = name.Replace('/', Path.DirectorySeparatorChar);
                        // The resolved full path must still lie inside the staging root. The
                        // comparison ignores case, as Windows paths do.
                        string target = Path.GetFullPath(Path.Combine(root, name));
                        if (!target.StartsWith(withSeparator, StringComparison.OrdinalIgnoreCase))
                        {
                            reason = "the archive tried to write outside the addon folder";
                            return false;
                        }

                        // Folder entries are those ending in a separator, or of zero length with
                        // an empty Name (the part after the last slash). They only create the
                        // folder.
                        if (name.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) || (item.Length == 0 && string.IsNullOrEmpty(item.Name)))
                        {
                            Directory.CreateDirectory(target);
                            continue;
                        }

                        string parent = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(parent)) { Directory.CreateDirectory(parent); }
                        // overwrite is false, so two entries resolving to one file throw. The
                        // catch below turns that into a reason.
                        item.ExtractToFile(target, false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                reason = e.Message;
                return false;
            }

            // After stripping, the manifest named after the catalogue folder must sit at the root,
            // for example staged\Foo.toc for folder "Foo".
            if (!File.Exists(Path.Combine(root, entry.Folder + ".toc")))
            {
                reason = "the archive does not contain " + entry.Folder + ".toc";
                return false;
            }

            if (entry.RuntimeFilesOnly)
            {
                string[] lines = File.ReadAllLines(Path.Combine(root, entry.Folder + ".toc"));
                // Runtime-only packages must also carry a manifest line that trims to exactly "##
                // Interface: 11200".
                if (!Array.Exists(lines, line => line.Trim() == "## Interface: 11200"))
                {
                    reason = "this package does not declare Vanilla compatibility";
                    return false;
                }
            }

            return true;
        }

        private static bool SafeFolder(string installRoot, string folder, out string reason)
        {
            // The path leading to the folder is checked first. A folder that does not exist yet
            // has nothing beneath it to check.
            if (!FileSystemGuard.WalkIsClean(installRoot, folder, out reason)) { return false; }
            if (!Directory.Exists(folder)) { return true; }
            try
            {
                // The stack walks the tree depth first without recursion, checking each entry
                // before descending into it. The first failing entry's reason is returned, and
                // listing errors become false with their message.
                Stack<string> folders = new Stack<string>();
                folders.Push(folder);
                while (folders.Count > 0)
                {
                    foreach (string child in Directory.GetFileSystemEntries(folders.Pop()))
                    {
                        if (!FileSystemGuard.WalkIsClean(installRoot, child, out reason)) { return false; }
                        if (Directory.Exists(child)) { folders.Push(child); }
                    }
                }
                return true;
            }
            catch (Exception e) { reason = e.Message; return false; }
        }

        private static string CommonPrefix(ZipArchive zip)
        {
            // Returns the first segment plus "/" only when every entry shares it. For "A/x" and
            // "A/y/z" that is "A/". "A/x" with "B/y" gives null, as does any entry with no slash
            // or a leading slash, and an empty archive also gives null.
            string prefix = null;
            foreach (ZipArchiveEntry item in zip.Entries)
            {
                string name = item.FullName.Replace('\\', '/');
                int cut = name.IndexOf('/');
                if (cut <= 0) { return null; }

                string head = name.Substring(0, cut + 1);
                if (prefix == null) { prefix = head; continue; }
                if (!string.Equals(prefix, head, StringComparison.Ordinal)) { return null; }
            }
            return prefix;
        }

        /// <summary>
        /// Moves the finished folder into place, keeping the old one aside
        /// until the new one is really there.
        /// </summary>
        private static AddonResult Swap(string installRoot, string staged, string destination, CatalogueEntry entry)
        {
            // The parent is created so a first install into a missing AddOns folder can still be
            // moved into place.
            string parent = Path.GetDirectoryName(destination);
            if (!string.IsNullOrEmpty(parent)) { Directory.CreateDirectory(parent); }

            string replaced = null;
            if (Directory.Exists(destination))
            {
                // Tagged at random, so a name left behind by an earlier attempt
                // cannot block this one. The new folder's record names the
                // folder it replaces, so recovery can tell the two apart.
                replaced = destination + BeingReplaced + Guid.NewGuid().ToString("N").Substring(0, TagLength);
                // The "replaces=" line ties the new folder to this exact aside copy.
                // RecoverReplacement deletes an aside only when the folder at home names it, so an
                // unrelated copy is never discarded.
                File.AppendAllText(Path.Combine(staged, "installed-by-norrimex.txt"),
                    "replaces=" + Path.GetFileName(replaced) + "\n");
                // If the old folder cannot be moved, only the staged copy exists apart from it,
                // and that is discarded with the work folder.
                try { Directory.Move(destination, replaced); }
                catch (Exception e) { return Fail("That addon could not be replaced.", "the existing folder could not be moved: " + e.Message); }
            }

            // The antivirus or a file indexer can hold a freshly written
            // file for a moment. Retrying once or twice is far cheaper than
            // asking the player to re-run a launcher that already finished.
            if (!MoveWithRetries(staged, destination))
            {
                // On failure the old copy is moved back. If that fails too, the tagged copy stays.
                // Since home is then empty, a later FinishPendingReplacement or sweep moves it
                // back through RecoverReplacement.
                if (replaced != null && !MoveWithRetries(replaced, destination))
                {
                    return Fail("That addon could not be replaced, and the launcher could not put your old copy back. The launcher will retry when its folder is free.",
                        "'" + Path.GetFileName(replaced) + "' is holding the previous copy");
                }
                return Fail("That addon could not be installed.", "the new files could not be moved into place");
            }

            // The old copy is deleted only once the new folder is in place. A failed delete leaves
            // a tagged folder that the sweep recognises by the record's "replaces=" line.
            if (replaced != null) { Discard(replaced); }

            return new AddonResult(AddonOutcome.Installed, entry.Name + " is installed.", null);
        }

        /// <summary>Moves a directory, retrying while something briefly holds it.</summary>
        private static bool MoveWithRetries(string from, string to)
        {
            // Six attempts with sleeps of 20, 40, 80, 160 and 320 ms between them, about 620 ms at
            // most. wait doubles while under 400, so it would reach 640 only after the last
            // attempt.
            const int attempts = 6;
            int wait = 20;
            for (int tries = 0; tries < attempts; tries++)
            {
                if (tries > 0)
                {
                    Thread.Sleep(wait);
                    if (wait < 400) { wait *= 2; }
                }
                try
                {
                    Directory.Move(from, to);
                    return true;
                }
                catch (Exception) { /* try again */ }
            }
            return false;
        }

        /// <param name="installRoot">The retail install folder.</param>
        /// <param name="folder">The add-on folder to remove.</param>
        public static AddonResult Remove(string installRoot, string folder)
        {
            // Uses the same FolderFor check as Install, so removal cannot name a path outside
            // AddOns.
            string destination = AddonLibrary.FolderFor(installRoot, folder);
            if (destination == null)
            {
                return Refuse("That addon cannot be removed.", "the folder name is not usable");
            }

            string why;
            // Holds the same lock as Install, so an install and a removal of one root never
            // overlap.
            using (InstallLock busy = InstallLock.TryAcquire(installRoot, out why))
            {
                if (busy == null)
                {
                    return Refuse("The launcher is busy with this folder. Try again in a moment.", why);
                }
                return RemoveHeld(installRoot, folder, destination);
            }
        }

        private static AddonResult RemoveHeld(string installRoot, string folder, string destination)
        {
            string why;
            if (GameProcess.IsRunningFrom(installRoot, out why))
            {
                return Refuse("Close World of Warcraft first, then try again.", why);
            }

            // Removal refuses when the game is running, the tree fails the walk check, or a
            // pending replacement cannot be settled. A pending one is settled first, so the folder
            // removed is the settled one.
            if (!SafeFolder(installRoot, destination, out why)) { return Refuse("This add-on folder cannot be changed safely.", why); }
            if (!FinishPendingReplacement(installRoot, destination))
            {
                return Refuse("The previous add-on is still waiting to be restored.", "Recovery could not finish at " + destination + ". Your previous files have been kept.");
            }
            // A folder that is already gone counts as removed, so asking twice is harmless.
            if (!Directory.Exists(destination))
            {
                return new AddonResult(AddonOutcome.Removed, "That addon is not installed.", null);
            }

            // Never delete another add-on's folder. An imperfect receipt is
            // investigated as tampering instead of being guessed at.
            if (!AddonLibrary.IsManaged(destination))
            {
                return Refuse("That addon was not installed by the launcher.",
                    "'" + folder + "' is yours, so the launcher will not delete it");
            }
            // The receipt is checked only when one exists. Folders without a receipt are judged by
            // the install record alone.
            if (AddonFileReceipt.Exists(destination) && !AddonFileReceipt.Matches(destination, out why))
            { return Refuse(why, why); }

            // Rename first, then delete: if something is holding the folder
            // the player's add-on simply stays where it is.
            string aside = destination + BeingRemoved + Guid.NewGuid().ToString("N").Substring(0, TagLength);
            // If the rename fails, the add-on is left exactly where it was and nothing has been
            // deleted.
            try { Directory.Move(destination, aside); }
            catch (Exception e)
            {
                return Fail("That addon could not be removed.", e.Message);
            }

            // A partial delete still reports Removed. The ".removing-" leftover is hidden from
            // scanning and deleted by a later sweep.
            Discard(aside);

            return new AddonResult(AddonOutcome.Removed, folder + " was removed.", null);
        }

        /// <summary>Deletes a folder, ignoring the case where it is already gone.</summary>
        private static void Discard(string directory)
        {
            // Errors are swallowed, so callers that must know the outcome check Directory.Exists
            // afterwards, as RecoverReplacement does.
            if (string.IsNullOrEmpty(directory)) { return; }
            try { if (Directory.Exists(directory)) { Directory.Delete(directory, true); } }
            catch (Exception) { }
        }

        /// <summary>
        /// Clears out anything an install left half done, provided nothing is
        /// holding the game's folder. Safe to call whenever the launcher
        /// starts, or when the game has just been closed.
        /// </summary>
        public static void SweepResidue(string installRoot)
        {
            string why;
            using (InstallLock busy = InstallLock.TryAcquire(installRoot, out why))
            {
                // A busy lock or a running game simply skips the sweep, so leftovers wait for a
                // later call.
                if (busy == null) { return; }
                if (GameProcess.IsRunningFrom(installRoot, out why)) { return; }
                SweepHeld(installRoot);
            }
        }

        private static bool FinishPendingReplacement(string root, string home)
        {
            // No parent folder means nothing can be pending.
            string parent = Path.GetDirectoryName(home);
            if (!Directory.Exists(parent)) { return true; }
            try
            {
                // The wildcard search is broad, so IsInTransit and a case-insensitive name
                // comparison confirm each match. The first recovery that fails stops the loop and
                // returns false.
                foreach (string aside in Directory.GetDirectories(parent, Path.GetFileName(home) + BeingReplaced + "*"))
                {
                    string original;
                    if (IsInTransit(Path.GetFileName(aside), out original)
                        && string.Equals(original, Path.GetFileName(home), StringComparison.OrdinalIgnoreCase))
                    {
                        if (!RecoverReplacement(root, aside, home)) { return false; }
                    }
                }
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static bool RecoverReplacement(string root, string aside, string home)
        {
            string reason;
            // Both trees must pass the walk check. When home is missing, the aside copy is moved
            // back, unless a file sits at that path.
            if (!SafeFolder(root, aside, out reason) || !SafeFolder(root, home, out reason)) { return false; }
            if (!Directory.Exists(home)) { return !File.Exists(home) && MoveWithRetries(aside, home); }

            string record = Path.Combine(home, AddonLibrary.RecordName);
            try
            {
                // The record must exist and be at most 4096 bytes before it is read.
                if (!File.Exists(record) || new FileInfo(record).Length > 4096) { return false; }
                string[] claims = Array.FindAll(File.ReadAllLines(record), line => line.StartsWith("replaces=", StringComparison.Ordinal));
                // The aside is deleted only when the record has exactly one "replaces=" line
                // naming it and home's files match their receipt. Anything else keeps the aside
                // and returns false.
                if (claims.Length != 1 || claims[0] != "replaces=" + Path.GetFileName(aside)
                    || !AddonFileReceipt.Matches(home, out reason))
                { return false; }
                Discard(aside);
                // Success means the aside is really gone, since Discard hides its own errors.
                return !Directory.Exists(aside);
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        private static void SweepHeld(string installRoot)
        {
            // Half-unpacked archives from an interrupted install.
            try
            {
                // Every subfolder of the work folder is from an interrupted attempt, because a
                // running install holds the lock this sweep also holds.
                string work = Path.Combine(InstallLock.DirectoryFor(installRoot), WorkFolder);
                string reason;
                if (!SafeFolder(installRoot, work, out reason)) { return; }
                if (Directory.Exists(work))
                {
                    foreach (string folder in Directory.GetDirectories(work)) { Discard(folder); }
                }
            }
            catch (Exception) { /* best effort */ }

            // Folders set aside while an add-on was being replaced or
            // removed are cleared up here.
            try
            {
                // A null or missing add-on folder ends the sweep, and each step after it is best
                // effort.
                string parent = AddonLibrary.PathFor(installRoot);
                if (parent == null || !Directory.Exists(parent)) { return; }

                string reason;
                if (!FileSystemGuard.WalkIsClean(installRoot, parent, out reason)) { return; }
                foreach (string directory in Directory.GetDirectories(parent))
                {
                    string original;
                    // Only the launcher's own tagged folders are considered here. Every other
                    // add-on folder is skipped.
                    if (!IsInTransit(Path.GetFileName(directory), out original)) { continue; }

                    string home = Path.Combine(parent, original);
                    // Replaced copies go through the same recovery as before an install. A false
                    // result is ignored, so the copy stays for a later attempt.
                    if (Path.GetFileName(directory).StartsWith(original + BeingReplaced, StringComparison.Ordinal))
                    { RecoverReplacement(installRoot, directory, home); continue; }
                    // A removal leftover is deleted only when its own tree and the path to its
                    // home both pass the walk check.
                    if (!SafeFolder(installRoot, directory, out reason)
                        || !FileSystemGuard.WalkIsClean(installRoot, home, out reason)) { continue; }

                    // The player asked for this add-on to go, so the aside
                    // copy is deleted and never moved back into place.
                    Discard(directory);
                }
            }
            catch (Exception) { /* best effort */ }
        }
    }
}
