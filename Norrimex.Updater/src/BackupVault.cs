using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

using Newtonsoft.Json;

namespace Norrimex.Updater
{
    // ------------------------------------------------------------------
    // Backup and rollback.
    //
    // Nothing here decides what an update changes — that is the updater core,
    // whose intent still governs. This is the half that makes a generation
    // something that can be put back.
    //
    // Every restore follows the same order, and it is the reason a restore
    // cannot turn one bad state into a worse one:
    //
    //   1. refuse unless the game is closed,
    //   2. put every file back — each one beside its destination first, so a
    //      crash mid-restore leaves the old file, never a half-written one,
    //   3. confirm the result, and say how much was done either way.
    //
    // A file whose bytes are already the backup's is left untouched, so a
    // restore that is interrupted can be run again and finishes what it began.
    // A record of a file that was absent before the backup — something an
    // update added — is removed, because taking that back is exactly what the
    // backup is there for.
    // ------------------------------------------------------------------

    /// <summary>One file as it was before an update touched it.</summary>
    /// <remarks>
    /// Kept separate from <see cref="IntentAction"/> on purpose: the backup of
    /// a generation must still read correctly after the live intent has been
    /// overwritten by the next update.
    /// </remarks>
    public sealed class BackupRecord
    {
        /// <summary>Relative path under the client folder.</summary>
        public string Path { get; set; }
        /// <summary>Hash of what was there. Empty when <see cref="WasAbsent"/>.</summary>
        public string Sha256 { get; set; }
        /// <summary>True when the update <i>created</i> this path; restoring removes it.</summary>
        public bool WasAbsent { get; set; }
    }

    /// <summary>One generation: a manifest and a copy of every file it will change.</summary>
    public sealed class BackupSet
    {
        /// <summary>
        /// The generation's folder name under Root: a four-digit number, an underscore, then the
        /// capture time.
        /// </summary>
        public string Id { get; set; }
        /// <summary>ISO-8601 UTC.</summary>
        public string CreatedUtc { get; set; }
        /// <summary>The release generation this was taken in front of.</summary>
        public long Generation { get; set; }
        /// <summary>
        /// The only thing Restore and Covers consult. A set whose list is null is treated as no
        /// backup at all.
        /// </summary>
        public List<BackupRecord> Records { get; set; }

        /// <summary>
        /// Not written to the index. Read sets it from the folder where the index was found.
        /// </summary>
        [JsonIgnore] public string Directory { get; set; }
    }

    public enum RestoreOutcome
    {
        /// <summary>Everything put back and verified.</summary>
        Restored,
        /// <summary>Nothing differed — the files were already as in the backup.</summary>
        NothingToDo,
        /// <summary>A file could not be put back; what remains is named.</summary>
        Incomplete,
        /// <summary>Restoring was not attempted — wrong preconditions.</summary>
        Refused
    }

    /// <summary>What a restore did, for the user and for the test suite.</summary>
    public sealed class RestoreResult
    {
        /// <summary>
        /// Messages is never null afterwards.
        /// </summary>
        internal RestoreResult(RestoreOutcome outcome, string summary, IList<string> messages)
        {
            Outcome = outcome;
            Summary = summary;
            Messages = messages ?? new List<string>();
        }

        public RestoreOutcome Outcome { get; private set; }
        public string Summary { get; private set; }
        public IList<string> Messages { get; private set; }

        /// <summary>
        /// Counts for one restore: files copied back, files removed because the update added them,
        /// and files that already matched.
        /// </summary>
        public int PutBack { get; internal set; }
        public int Removed { get; internal set; }
        public int AlreadyRight { get; internal set; }

        /// <summary>True when the files now match the backup.</summary>
        public bool Ok { get { return Outcome == RestoreOutcome.Restored || Outcome == RestoreOutcome.NothingToDo; } }
    }

    /// <summary>
    /// The update generations kept under an install, and putting one back.
    /// </summary>
    public sealed class BackupVault
    {
        /// <summary>How many generations are kept when nothing else is asked for.</summary>
        public const int DefaultKeep = 5;

        /// <summary>Where the fallbacks are kept, inside the client folder.</summary>
        public const string FolderName = "Norrimex Backups";
        public const string IndexName = "backup.json";

        private readonly string _installRoot;

        public BackupVault(string installRoot)
        {
            // An empty path throws too, as ArgumentNullException.
            if (string.IsNullOrEmpty(installRoot)) throw new ArgumentNullException("installRoot");
            // Made absolute so Root and the containment walks compare like with like, however the
            // caller spelled the path.
            _installRoot = Path.GetFullPath(installRoot);
        }

        /// <summary>The folder holding the backups of this client folder.</summary>
        public string Root { get { return Path.Combine(_installRoot, FolderName); } }


        private void RequireContainedRoot()
        {
            string reason;
            // A non-null reason without a reparse point means the check could not decide, and that
            // is refused as well.
            if (FileSystemGuard.IsReparsePoint(Root, out reason))
                throw new IOException("the backup folder is a junction or a link, so it is refused");
            if (reason != null)
                throw new IOException(reason);
            // The path from the install root down to Root must then pass the same walk check used
            // for every file below it.
            if (!FileSystemGuard.WalkIsClean(_installRoot, Root, out reason))
                throw new IOException(reason ?? "the backup folder could not be checked");
        }

        public IList<string> Existing()
        {
            if (!Directory.Exists(Root)) return new List<string>();
            // A missing or unreadable folder lists as empty rather than failing.
            try
            {
                // Only names of four digits and an underscore are listed. Ordinal order of these
                // zero-padded ids is also age order, which Prune and NewestFor rely on.
                return Directory.GetDirectories(Root)
                    .Select(Path.GetFileName)
                    .Where(IsBackupId)
                    .Select(name => name)
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToList();
            }
            catch (IOException) { return new List<string>(); }
        }

        /// <summary>The next free generation id for a UTC time.</summary>
        public string NextId(DateTime utcNow)
        {
            // Numbers never restart: folders 0002 and 0007 give 0008, even after 0001 was pruned.
            // A name whose first four characters do not parse is passed over.
            int highest = 0;
            foreach (string name in Existing())
            {
                int n;
                if (int.TryParse(name.Substring(0, 4), NumberStyles.None, CultureInfo.InvariantCulture, out n))
                    highest = Math.Max(highest, n);
            }
            // The time is kept only to the minute. Two captures in the same minute still differ by
            // their number prefix.
            return string.Format(CultureInfo.InvariantCulture, "{0:D4}_{1:yyyy-MM-dd_HHmm}", highest + 1, utcNow);
        }

        /// <summary>
        /// Copy every file an update is about to change out of the client
        /// folder into a new generation, and write the record of it.
        /// </summary>
        /// <remarks>
        /// Called <b>before</b> the update changing those files starts, which is
        /// the whole point: a backup taken after the first write describes the
        /// mixed state it was meant to protect. The record is written last and
        /// after a successful copy, so a generation with no index is one that
        /// never finished — and <see cref="Prune"/> removes it rather than
        /// keeping half a backup and calling it one.
        /// </remarks>
        public BackupSet Capture(IEnumerable<string> relativePaths, long generation, DateTime utcNow)
        {
            if (relativePaths == null) throw new ArgumentNullException("relativePaths");

            // The number is taken before the folder exists. A capture that fails removes its
            // folder, so the same number can be handed out again.
            string id = NextId(utcNow);
            string directory = Path.Combine(Root, id);
            BackupSet set = new BackupSet
            {
                Id = id,
                Directory = directory,
                CreatedUtc = utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Generation = generation,
                Records = new List<BackupRecord>()
            };

            try
            {
                // Containment is checked before the first folder is made, so nothing is created
                // through a link.
                RequireContainedRoot();
                ClientPreparationWrites.EnsureDirectory(directory);
                string reason;
                if (!FileSystemGuard.WalkIsClean(_installRoot, directory, out reason))
                    throw new IOException(reason ?? "the backup folder could not be checked");
                foreach (string relative in relativePaths)
                {
                    string source, outcome;
                    // Resolved before the existence check, so a path that leaves the client folder
                    // is refused even when no file is there.
                    if (!SafePath.TryResolve(_installRoot, relative, out source, out outcome))
                        throw new InvalidOperationException("cannot back up '" + relative + "': " + outcome);

                    if (!File.Exists(source))
                    {
                        // A file the game did not have is undone by being
                        // removed, not restored to an empty record.
                        set.Records.Add(new BackupRecord { Path = relative, WasAbsent = true });
                        continue;
                    }

                    // A game still running would copy a file it is about to
                    // rewrite, and the backup would be of a half-written file.
                    ClientPreparationWrites.BeforeWrite(source);

                    // Hashed before copying so the copy can be compared with it; a mismatch throws
                    // and the whole generation is removed.
                    string hash = Hashing.Sha256File(source);

                    string target, rejected;
                    if (!SafePath.TryResolve(directory, relative, out target, out rejected))
                        throw new InvalidOperationException("cannot place backup for '" + relative + "'");
                    if (!FileSystemGuard.WalkIsClean(_installRoot, source, out reason))
                        throw new IOException(reason ?? "a game folder could not be checked");

                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) ClientPreparationWrites.EnsureDirectory(parent);
                    if (!FileSystemGuard.WalkIsClean(directory, target, out reason))
                        throw new IOException(reason ?? "the backup folder could not be checked");
                    ClientPreparationWrites.BeforeWrite(target);
                    // A path given twice is copied twice and recorded twice. Otherwise the fresh
                    // generation folder holds nothing at target.
                    File.Copy(source, target, overwrite: true);

                    string copied = Hashing.Sha256File(target);
                    if (!Hashing.ConstantTimeEquals(hash, copied))
                        throw new IOException("backup copy of '" + relative + "' does not match the original");
                    ClientPreparationWrites.Wrote(target, hash);

                    // Equal to the source's hash after the comparison above.
                    set.Records.Add(new BackupRecord { Path = relative, Sha256 = copied });
                }

                string indexPath = Path.Combine(directory, IndexName);
                // UTF-8 without a byte-order mark.
                byte[] json = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(set, Formatting.Indented));
                // Written under a temporary name, flushed to disk, then renamed, so the index
                // exists whole or not at all. A folder left without it is one Read treats as
                // unfinished.
                string partial = indexPath + ".new";
                ClientPreparationWrites.BeforeWrite(partial);
                using (FileStream stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(json, 0, json.Length);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(partial, indexPath);
                ClientPreparationWrites.WroteBytes(indexPath, json);
                return set;
            }
            catch (Exception)
            {
                // A generation without its record is unrestorable and would be
                // listed as if it were one.
                TryDelete(directory);
                throw;
            }
        }


        /// <summary>
        /// Move every file an update is about to change out of the client folder
        /// and into a new backup generation, and write the record of it.
        /// </summary>
        /// <remarks>
        /// A file the game holds open cannot be deleted or overwritten, while a
        /// backup that only <i>copies</i> leaves the old bytes where the new file
        /// must go. Moving the file is what makes the replace possible at all,
        /// and putting the old file back is a move straight back. Nothing here
        /// decides what is allowed to change; a file being moved is never taken
        /// as license to write one.
        /// </remarks>
        internal BackupSet CaptureByMove(IEnumerable<IntentAction> files, long generation, DateTime utcNow, CancellationToken cancel)
        {
            if (files == null) throw new ArgumentNullException("files");
            // Materialised once so the record, the routes and the moves share one order: routes[i]
            // belongs to move[i].
            List<IntentAction> move = files.ToList();
            string id = NextId(utcNow);
            string directory = Path.Combine(Root, id);
            BackupSet set = new BackupSet
            {
                Id = id,
                Directory = directory,
                CreatedUtc = utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Generation = generation,
                Records = move.Select(file => new BackupRecord { Path = file.Path, Sha256 = file.Sha256 }).ToList()
            };

            // What has already been set aside, so a failure part-way can put
            // every completed move back and the client is left as it was.
            List<KeyValuePair<string, string>> done = new List<KeyValuePair<string, string>>();

            try
            {
                RequireContainedRoot();
                ClientPreparationWrites.EnsureDirectory(directory);
                string reason;
                if (!FileSystemGuard.WalkIsClean(_installRoot, directory, out reason))
                    throw new IOException(reason ?? "the backup folder could not be checked");

                // Resolve both ends before the first move, so a path that will
                // not resolve fails before anything has been touched.
                List<KeyValuePair<string, string>> routes = new List<KeyValuePair<string, string>>();
                foreach (IntentAction file in move)
                {
                    string source, target, outcome;
                    if (!SafePath.TryResolve(_installRoot, file.Path, out source, out outcome))
                        throw new InvalidOperationException("cannot back up '" + file.Path + "': " + outcome);
                    if (!SafePath.TryResolve(directory, file.Path, out target, out outcome))
                        throw new InvalidOperationException("cannot place backup for '" + file.Path + "'");
                    routes.Add(new KeyValuePair<string, string>(source, target));
                }

                // The record is written BEFORE anything moves, with each hash
                // taken from the intent: every listed file is about to be in
                // the backup, so the record describes the generation as it will
                // be once this completes. Written last, a crash between the
                // moves and the record would leave the only copies of the moved
                // files with no record of where they belong.
                string indexPath = Path.Combine(directory, IndexName);
                byte[] json = new UTF8Encoding(false).GetBytes(JsonConvert.SerializeObject(set, Formatting.Indented));
                // The same temporary name, flush and rename as Capture, so the record is whole
                // before the first file leaves its place.
                string partial = indexPath + ".new";
                ClientPreparationWrites.BeforeWrite(partial);
                using (FileStream stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.Write(json, 0, json.Length);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(partial, indexPath);
                ClientPreparationWrites.WroteBytes(indexPath, json);

                for (int i = 0; i < move.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    IntentAction file = move[i];
                    string source = routes[i].Key, target = routes[i].Value;

                    // A file that vanished since the intent was written stops the capture before
                    // it is moved, and the moves already made are undone below.
                    if (!FileSystemGuard.WalkIsClean(_installRoot, source, out reason) || !File.Exists(source))
                        throw new IOException(reason ?? "'" + file.Path + "' changed before it was set aside");
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) ClientPreparationWrites.EnsureDirectory(parent);
                    if (!FileSystemGuard.WalkIsClean(directory, target, out reason))
                        throw new IOException(reason ?? "the backup folder could not be checked");

                    ClientPreparationWrites.BeforeWrite(target);
                    // File.Move fails if something is already at target, so a copy already in the
                    // backup is never overwritten.
                    File.Move(source, target);
                    ClientPreparationWrites.MovedFrom(source);
                    // Recorded before the check below, so a file that fails its check is still
                    // moved back by the rollback.
                    done.Add(new KeyValuePair<string, string>(target, source));

                    // The copy must be what was taken, else the generation cannot
                    // be put back and the client has only changed by missing a
                    // file.
                    if (new FileInfo(target).Length != file.Size ||
                        !Hashing.ConstantTimeEquals(Hashing.Sha256File(target), file.Sha256))
                        throw new IOException("'" + file.Path + "' changed while it was set aside");
                    ClientPreparationWrites.Wrote(target, file.Sha256);
                }

                return set;
            }
            catch (Exception)
            {
                bool clean = true;
                // Undone newest first. A file goes back only if its original place is still empty;
                // otherwise the moved copy stays in the backup.
                foreach (KeyValuePair<string, string> moved in done.AsEnumerable().Reverse())
                {
                    try
                    {
                        if (!File.Exists(moved.Value)) File.Move(moved.Key, moved.Value);
                        else clean = false;
                    }
                    catch (Exception) { clean = false; }
                }
                // The index and folder are removed only when every move went back. A kept
                // generation still has the index saying where each moved copy belongs.
                if (clean)
                {
                    try
                    {
                        string unfinished = Path.Combine(directory, IndexName);
                        if (File.Exists(unfinished)) ClientPreparationWrites.RemoveFile(unfinished);
                    }
                    catch (Exception) { }
                    TryDelete(directory);
                }
                throw;
            }
        }

        /// <summary>
        /// Move the files named into a generation whose record already lists
        /// them, completing the move that began in <see cref="CaptureByMove"/>.
        /// </summary>
        /// <remarks>
        /// Each file must be in the record with the same hash; the record is
        /// what says what belongs where. A failure part-way puts every
        /// completed move back.
        /// </remarks>
        internal void CompleteMove(BackupSet set, IEnumerable<IntentAction> files, CancellationToken cancel)
        {
            if (set == null) throw new ArgumentNullException("set");
            if (files == null) throw new ArgumentNullException("files");

            List<KeyValuePair<string, string>> done = new List<KeyValuePair<string, string>>();
            try
            {
                RequireContainedRoot();
                string reason;
                if (!FileSystemGuard.WalkIsClean(_installRoot, set.Directory, out reason))
                    throw new IOException(reason ?? "the backup folder could not be checked");
                foreach (IntentAction file in files)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Path and hash must both match, with exact case, and never an absent record,
                    // so only a file the record already expects is moved.
                    if (set.Records == null || !set.Records.Any(r => r != null && !r.WasAbsent && r.Path == file.Path && r.Sha256 == file.Sha256))
                        throw new IOException("'" + file.Path + "' is not part of this backup");

                    string source, target, outcome;
                    if (!SafePath.TryResolve(_installRoot, file.Path, out source, out outcome))
                        throw new InvalidOperationException("cannot back up '" + file.Path + "': " + outcome);
                    if (!SafePath.TryResolve(set.Directory, file.Path, out target, out outcome))
                        throw new InvalidOperationException("cannot place backup for '" + file.Path + "'");
                    // An existing copy at target refuses the move, so no file is set aside twice
                    // or over an earlier copy.
                    if (!FileSystemGuard.WalkIsClean(_installRoot, source, out reason) || !File.Exists(source) || File.Exists(target))
                        throw new IOException(reason ?? "'" + file.Path + "' cannot be set aside into its backup");
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) ClientPreparationWrites.EnsureDirectory(parent);
                    if (!FileSystemGuard.WalkIsClean(set.Directory, target, out reason))
                        throw new IOException(reason ?? "the backup folder could not be checked");
                    ClientPreparationWrites.BeforeWrite(target);
                    File.Move(source, target);
                    ClientPreparationWrites.MovedFrom(source);
                    done.Add(new KeyValuePair<string, string>(target, source));
                    if (new FileInfo(target).Length != file.Size ||
                        !Hashing.ConstantTimeEquals(Hashing.Sha256File(target), file.Sha256))
                        throw new IOException("'" + file.Path + "' changed while it was set aside");
                    ClientPreparationWrites.Wrote(target, file.Sha256);
                }
            }
            catch (Exception)
            {
                // Unlike CaptureByMove, the generation and its record stay whatever the rollback
                // manages. A file that cannot go back remains in the backup, named by the record.
                foreach (KeyValuePair<string, string> moved in done.AsEnumerable().Reverse())
                {
                    try { if (!File.Exists(moved.Value)) File.Move(moved.Key, moved.Value); }
                    catch (Exception) { }
                }
                throw;
            }
        }

        /// <summary>Keep the newest <paramref name="keep"/> generations, removing the rest.</summary>
        public void Prune(int keep)
        {
            if (keep < 1) throw new ArgumentOutOfRangeException("keep", "keep at least one generation");
            // Throws before anything is removed if Root is a link or fails its walk.
            RequireContainedRoot();

            // A generation with no record is one that never finished and is not
            // a fallback: removing it lets the finished ones reach the window
            // they are meant to hold.
            List<string> finished = new List<string>();
            // Read gives null both for a missing index and for one that does not parse, so both
            // kinds of folder are removed here.
            foreach (string id in Existing())
            {
                if (Read(id) != null) finished.Add(id);
                else Remove(id);
            }
            // Ids ascend, so the oldest go first. With seven finished and keep 5, surplus is 2 and
            // the two lowest-numbered go. Fewer than keep gives a negative surplus and removes
            // nothing.
            int surplus = finished.Count - keep;
            for (int i = 0; i < surplus; i++) Remove(finished[i]);
        }

        private void Remove(string id)
        {
            string directory = Path.Combine(Root, id);
            string reason;
            // A folder that is a link, or that cannot be checked, is left where it is without a
            // message, and Prune carries on.
            if (FileSystemGuard.IsReparsePoint(directory, out reason) || reason != null)
                return;
            if (!FileSystemGuard.WalkIsClean(Root, directory, out reason))
                return;
            TryDelete(directory);
        }

        public BackupSet Read(string id)
        {
            string path = Path.Combine(Root, id, IndexName);
            if (!File.Exists(path)) return null;
            try
            {
                BackupSet set;
                string reason;
                // Any failure to read or parse returns null, the same as no index, so callers see
                // an unreadable generation as unfinished.
                if (!StrictJson.TryParseFile(path, 4 << 20, 8, out set, out reason))
                    return null;
                set.Directory = Path.Combine(Root, id);
                return set;
            }
            catch (Exception) { return null; }
        }

        /// <summary>The newest generation taken in front of a release, if any.</summary>
        public string NewestFor(long generation)
        {
            string best = null;
            foreach (string id in Existing())
            {
                BackupSet set = Read(id);
                // Ids ascend, so a later match replaces an earlier one and the highest number
                // wins. Null when nothing matches.
                if (set != null && set.Generation == generation) best = id;
            }
            return best;
        }

        /// <summary>Put a generation back.</summary>
        public RestoreResult Restore(string id, CancellationToken cancel)
        {
            List<string> messages = new List<string>();
            if (string.IsNullOrEmpty(id))
                return new RestoreResult(RestoreOutcome.Refused, "No backup was named.", messages);

            BackupSet set;
            try
            {
                // Refused outright if the backup folder is a link or fails its walk; no game file
                // is looked at.
                RequireContainedRoot();
                set = Read(id);
            }
            catch (Exception ex)
            {
                messages.Add(ex.Message);
                return new RestoreResult(RestoreOutcome.Refused, "The backup folder could not be used.", messages);
            }
            // A generation without a readable index, or with no record list, is not restored at
            // all.
            if (set == null || set.Records == null)
                return new RestoreResult(RestoreOutcome.Refused, "There is no complete backup by that name.", messages);

            // Precondition 1: the game must be closed. Restoring a guarded
            // file while the client holds it open is the same failure as
            // writing one.
            string blocker;
            if (GameProcess.IsRunningFrom(_installRoot, out blocker))
            {
                messages.Add(blocker);
                return new RestoreResult(RestoreOutcome.Refused, "Close World of Warcraft first, then try again.", messages);
            }

            RestoreResult result = new RestoreResult(RestoreOutcome.Restored,
                "Your game files were put back to how they were before that update.", messages);

            // Checked again before each write: a game launched after the check
            // above must stop the restore before a file it uses is put back.
            Func<string> stillClosed = () =>
            {
                string started;
                // Null means still closed. Otherwise it is the reason, with a default message when
                // none was given.
                return GameProcess.IsRunningFrom(_installRoot, out started)
                    ? (started ?? "the game was opened while files were being put back")
                    : null;
            };

            foreach (BackupRecord record in set.Records)
            {
                cancel.ThrowIfCancellationRequested();

                // Stops at the first bad record. Earlier records may already be restored, and the
                // result says Incomplete.
                if (record == null || string.IsNullOrEmpty(record.Path))
                    return Stop(messages, "the backup index has a record with no file name");

                string target, reason;
                if (!SafePath.TryResolve(_installRoot, record.Path, out target, out reason))
                    return Stop(messages, record.Path + ": " + reason);
                if (!FileSystemGuard.WalkIsClean(_installRoot, target, out reason))
                    return Stop(messages, record.Path + ": " + (reason ?? "the path could not be checked"));

                if (record.WasAbsent)
                {
                    // Already gone counts as already right, which lets an interrupted restore be
                    // run again.
                    if (!File.Exists(target))
                    {
                        result.AlreadyRight++;
                        continue;
                    }
                    string launched = stillClosed();
                    if (launched != null)
                        return Stop(messages, launched);
                    // Only the file itself is removed; the folder it sits in
                    // is left alone.
                    try { ClientPreparationWrites.RemoveFile(target); }
                    catch (Exception ex) { return Stop(messages, record.Path + ": " + ex.Message); }
                    messages.Add("removed " + record.Path + ", which that update had added");
                    result.Removed++;
                    continue;
                }

                if (string.IsNullOrEmpty(record.Sha256))
                    return Stop(messages, record.Path + ": the backup index does not say what was copied");

                // A matching target is left alone. A target that cannot be read hashes as null and
                // is treated as different.
                if (File.Exists(target) && HashOrNull(target) == record.Sha256)
                {
                    result.AlreadyRight++;
                    continue;
                }

                string copy, copyRejected;
                // Resolved inside this generation's own folder, not Root.
                if (!SafePath.TryResolve(Path.Combine(Root, id), record.Path, out copy, out copyRejected))
                    return Stop(messages, record.Path + ": the copy has an unusable name");
                if (!File.Exists(copy))
                    return Stop(messages, record.Path + ": the copy is missing from the backup");
                if (!FileSystemGuard.WalkIsClean(Path.Combine(Root, id), copy, out reason))
                    return Stop(messages, record.Path + ": " + (reason ?? "the copy could not be checked"));

                // The same staging and atomic replace an update uses, so a
                // restore cannot be the thing that makes a crash unreadable.
                string staged = target + ".restoring";
                try
                {
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) ClientPreparationWrites.EnsureDirectory(parent);
                    // A staged file left by an earlier interrupted restore is removed first.
                    if (File.Exists(staged)) ClientPreparationWrites.RemoveFile(staged);
                    ClientPreparationWrites.BeforeWrite(copy);
                    File.Copy(copy, staged, overwrite: true);
                    ClientPreparationWrites.Wrote(staged, record.Sha256);
                }
                catch (Exception ex)
                {
                    return Stop(messages, record.Path + ": " + ex.Message);
                }

                // The staged file is checked against the index before it can replace anything; a
                // mismatch leaves the target untouched.
                if (HashOrNull(staged) != record.Sha256)
                {
                    TryDeleteFile(staged);
                    return Stop(messages, record.Path + ": the copy in the backup is not what the index says it is");
                }

                string failed;
                // The same game check is passed along to the replace itself.
                if (UpdateTransaction.Replace(staged, target, false, record.Sha256, cancel, stillClosed, out failed) != UpdateTransaction.ReplaceOutcome.Replaced)
                {
                    TryDeleteFile(staged);
                    return Stop(messages, record.Path + ": " + (failed ?? "the file could not be put back"));
                }
                // Counted only when the replace reports success.
                result.PutBack++;
            }

            // Verify the whole set now, not file-by-file as it was written: a
            // later record must not be reported as restored while an earlier
            // one is unreadable.
            foreach (BackupRecord record in set.Records)
            {
                // The first loop returned on any null record, so every record here can be
                // dereferenced.
                string target, reason;
                if (!SafePath.TryResolve(_installRoot, record.Path, out target, out reason))
                    return Stop(messages, record.Path + ": " + reason);
                if (record.WasAbsent)
                {
                    if (File.Exists(target))
                        return Stop(messages, record.Path + " is still there and should not be");
                    continue;
                }
                // A file that cannot be read now hashes as null and fails here.
                if (HashOrNull(target) != record.Sha256)
                    return Stop(messages, record.Path + " is not what it was before the update");
            }

            // Only AlreadyRight is carried over; PutBack and Removed are both zero at this point.
            if (result.PutBack == 0 && result.Removed == 0)
                return new RestoreResult(RestoreOutcome.NothingToDo,
                    "Your game files were already how they were before that update.", messages)
                { AlreadyRight = result.AlreadyRight };

            // For example: "put back 3 file(s), removed 1, left 2 already correct".
            messages.Add("put back " + result.PutBack + " file(s), removed " + result.Removed +
                         ", left " + result.AlreadyRight + " already correct");
            return result;
        }

        /// <summary>
        /// Every early stop shares this summary, and the specific reason is the last message.
        /// </summary>
        private static RestoreResult Stop(IList<string> messages, string reason)
        {
            messages.Add(reason);
            return new RestoreResult(RestoreOutcome.Incomplete,
                "Your game files could not all be put back, so nothing may be played yet.", messages);
        }

        /// <summary>
        /// Null both for an absent file and for one that cannot be read. Either way it differs from
        /// a non-empty index hash.
        /// </summary>
        private static string HashOrNull(string path)
        {
            try { return File.Exists(path) ? Hashing.Sha256File(path) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Errors are ignored, since this runs only while an earlier failure is already being
        /// reported.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try { if (File.Exists(path)) ClientPreparationWrites.RemoveFile(path); }
            catch (Exception) { }
        }

        /// <summary>
        /// An honest estimate of how many bytes a generation would take.
        /// </summary>
        /// <remarks>
        /// Computed from the current file sizes before a single copy is made.
        /// A file that cannot be examined fails the estimate rather than being
        /// counted as zero and agreed to on a number the app does not have.
        /// </remarks>
        public long EstimateBytes(IEnumerable<string> relativePaths)
        {
            long total = 0;
            foreach (string relative in relativePaths)
            {
                string path, reason;
                if (!SafePath.TryResolve(_installRoot, relative, out path, out reason))
                    throw new IOException("cannot measure the size of " + relative + ": " + reason);
                // An absent file adds nothing, because capturing it makes no copy.
                if (!File.Exists(path)) continue;
                // checked turns an overflow into an exception instead of wrapping to a negative
                // total.
                try { total = checked(total + new FileInfo(path).Length); }
                catch (OverflowException) { throw new IOException("the backup size overflows"); }
                catch (Exception ex) { throw new IOException("cannot measure the size of " + relative + ": " + ex.Message); }
            }
            return total;
        }

        internal static bool IsBackupId(string name)
        {
            // Exactly four digits, then an underscore: "0012_x" passes, while "12_x" and "0012-x"
            // do not. char.IsDigit also accepts non-ASCII digits, and NextId skips any such name
            // when counting.
            if (string.IsNullOrEmpty(name) || name.Length < 5) return false;
            for (int i = 0; i < 4; i++)
                if (!char.IsDigit(name[i])) return false;
            return name[4] == '_';
        }

        private static void TryDelete(string directory)
        {
            // Errors are ignored. A folder left behind without its index is removed again by
            // Prune.
            try { if (Directory.Exists(directory)) ClientPreparationWrites.RemoveTree(directory); }
            catch (Exception) { }
        }
    }
}
