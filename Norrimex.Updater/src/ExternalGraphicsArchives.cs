/*
 * Detects one specific archive in the client's Data folder by its SHA-256 hash and size, and moves
 * it to a backup path inside the client folder once a verified managed patch supplies the user's
 * visual choices. Inspect classifies the folder from three things: the active file, the backup,
 * and a small JSON intent record. RetireKnownEpoch writes the record as prepared, moves the file
 * while holding it open, and then rewrites the record as retired. Recovery and restore move the
 * backup back and mark the record restored. Lock, closed-client and link checks are repeated right
 * before each move and record write.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Norrimex.Updater
{
    /// <summary>
    /// Result of an inspection or migration step. PreservedPath is filled for the recovery,
    /// preserved and orphaned-backup results.
    /// </summary>
    public sealed class ExternalGraphicsArchiveStatus
    {
        internal ExternalGraphicsArchiveStatus(ExternalGraphicsArchiveState state,
            string message, string backup = null)
        {
            State = state;
            Message = message;
            PreservedPath = backup;
        }
        public ExternalGraphicsArchiveState State { get; private set; }
        public string Message { get; private set; }
        public string PreservedPath { get; private set; }
        public bool CanMigrate { get { return State == ExternalGraphicsArchiveState.KnownEpoch; } }
    }

    /// <summary>
    /// Detects and safely retires a SHA-pinned Epoch Water archive.
    /// The archive is never deleted automatically; it is preserved for inspection or manual recovery.
    /// </summary>
    public sealed class ExternalGraphicsArchives
    {
        public const string EpochSha256 = "30a969c185cc082a0eb158a7901de889af815426c1e5baec373649688b3151aa";
        public const long EpochSize = 20411526;
        public const string ActiveRelativePath = "Data/patch-W.mpq";
        public const string PreservedRelativePath = ".norrimex/external-graphics/epoch-water/patch-W.mpq.disabled";
        public const string IntentRelativePath = ".norrimex/external-graphics/epoch-water/intent.json";
        private const string Kind = "norrimex-external-graphics-migration";
        private readonly string knownHash;
        private readonly long knownSize;
        /// <summary>
        /// Optional hook that receives a checkpoint name at fixed points in RetireKnownEpoch. When
        /// it is null, At does nothing.
        /// </summary>
        internal Action<string> Checkpoint;

        public ExternalGraphicsArchives() : this(EpochSha256, EpochSize) { }
        /// <summary>
        /// Rejects a malformed hash or a size of zero or less, so every later comparison is made
        /// against a well-formed identity.
        /// </summary>
        internal ExternalGraphicsArchives(string hash, long size)
        {
            if (!Hashing.IsWellFormedSha256(hash) || size <= 0)
                throw new ArgumentException("Invalid reviewed archive identity.");
            knownHash = hash;
            knownSize = size;
        }

        /// <summary>
        /// The order of checks matters. A prepared record wins over everything, so an interrupted
        /// move reports RecoveryRequired even if the active file is back. An active file is then
        /// classified by size and hash alone. Only when no active file exists does a retired record
        /// count, and the backup must still match. A backup without a retired record gives
        /// Unavailable, and a folder with no files at all gives None.
        /// </summary>
        public ExternalGraphicsArchiveStatus Inspect(string installRoot)
        {
            try
            {
                string root = CheckedRoot(installRoot);
                string active = CheckedPath(root, ActiveRelativePath);
                string intentPath = CheckedPath(root, IntentRelativePath);
                string preserved = CheckedPath(root, PreservedRelativePath);
                var intent = ReadIntent(intentPath);
                if (intent != null && intent.State == "prepared")
                    return Status(ExternalGraphicsArchiveState.RecoveryRequired,
                        "An interrupted Epoch Water migration needs recovery before changing visual options.", preserved);
                if (File.Exists(active))
                {
                    if (!Matches(active, knownHash, knownSize))
                        return Status(ExternalGraphicsArchiveState.Unknown,
                            "An unrecognized patch-W.mpq is present. It may override water, lava and slime choices; it has been left unchanged.");
                    return Status(ExternalGraphicsArchiveState.KnownEpoch,
                        "An older Epoch Water archive also supplies water, lava and slime. Move it to a preserved backup to let the launcher manage those choices.");
                }
                if (intent != null && intent.State == "retired")
                {
                    RequireIdentity(preserved, knownHash, knownSize, "The preserved Epoch Water archive is missing or changed.");
                    return Status(ExternalGraphicsArchiveState.Preserved,
                        "The original Epoch Water archive is preserved. Water, lava and slime now follow your launcher choices.", preserved);
                }
                if (File.Exists(preserved))
                    return Status(ExternalGraphicsArchiveState.Unavailable,
                        "An Epoch Water backup has no completed migration record. Its files have been left unchanged.", preserved);
                return Status(ExternalGraphicsArchiveState.None, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException ||
                                       ex is JsonException || ex is InvalidOperationException)
            {
                // Expected failures, including a malformed record from ReadIntent or a changed
                // backup, become an Unavailable status instead of propagating.
                return Status(ExternalGraphicsArchiveState.Unavailable,
                    "External visual archives could not be checked: " + ex.Message);
            }
        }

        /// <summary>
        /// Convenience overload that pins the client files for one retirement and releases them
        /// afterwards.
        /// </summary>
        public ExternalGraphicsArchiveStatus RetireKnownEpoch(string installRoot, InstallLock heldLock,
            ValidatedManifest resolvedRelease, string selection)
        {
            string root = CheckedRoot(installRoot);
            RequireLock(root, heldLock);
            using (MigrationFiles executor = HoldMigrationFiles(root))
                return RetireKnownEpoch(root, heldLock, resolvedRelease, selection, executor);
        }

        public ExternalGraphicsArchiveStatus RetireKnownEpoch(string installRoot, InstallLock heldLock,
            ValidatedManifest resolvedRelease, string selection, MigrationFiles pins)
        {
            string root = CheckedRoot(installRoot);
            RequireLock(root, heldLock);
            if (pins == null || !pins.IsFor(root))
                throw new IOException("The client files must remain held during migration.");
            RequireClosedGame(root, pins);
            // A null selection normalizes to "original", so the release must then select
            // "original" as well.
            string key = NormalSelection(selection);
            if (resolvedRelease == null || resolvedRelease.Expansion != "vanilla" ||
                resolvedRelease.Generation <= 0 || NormalSelection(resolvedRelease.SelectedGraphicsId) != key)
                throw new IOException("The verified managed patch does not belong to these visual choices.");
            // The path match ignores case. If the release lists the path more than once,
            // SingleOrDefault throws InvalidOperationException, which propagates to the caller.
            ValidatedFile managed = resolvedRelease.Files.SingleOrDefault(f =>
                f.Path.Equals("Data/patch-3.MPQ", StringComparison.OrdinalIgnoreCase));
            if (managed == null || managed.Policy != "repair" || !Hashing.IsWellFormedSha256(managed.Sha256) || managed.Size <= 0)
                throw new IOException("A verified managed patch is required before migrating Epoch Water.");
            FileStream exclusivePatch = pins.Patch;
            // The managed patch is hashed through its pinned handle, so the file that was checked
            // is the file that stays held.
            RequireStreamIdentity(exclusivePatch, managed.Sha256, managed.Size,
                "The installed managed patch changed; install your chosen visual options first.");
            // Retiring twice is harmless: an already preserved archive returns that status without
            // touching any files. Any state other than a matching archive throws with Inspect's
            // message.
            var current = Inspect(root);
            if (current.State == ExternalGraphicsArchiveState.Preserved) return current;
            if (current.State != ExternalGraphicsArchiveState.KnownEpoch)
                throw new IOException(current.Message ?? "There is no reviewed Epoch Water archive to migrate.");

            string active = CheckedPath(root, ActiveRelativePath);
            string preserved = CheckedPath(root, PreservedRelativePath);
            string intentPath = CheckedPath(root, IntentRelativePath);
            // The move is refused instead of forced when the file is read-only or a backup already
            // exists, because File.Move will not replace an existing destination.
            if (ReadOnlyFiles.IsReadOnly(active))
                throw new IOException("patch-W.mpq is marked read only and was left unchanged.");
            if (File.Exists(preserved))
                throw new IOException("An earlier Epoch Water backup already exists and was left unchanged.");

            // Hold the active file for the whole move. A patch must either remain untouched or
            // be proven to be the retired file; another process cannot slip in partway through.
            using (var heldArchive = new FileStream(active, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete))
            {
                // FileShare.Delete lets this process rename the file with File.Move while this
                // handle stays open. Leaving out Write sharing keeps other writers out.
                RequireStreamIdentity(heldArchive, knownHash, knownSize, "patch-W.mpq changed and was left unchanged.");
                // The record ties the move to the archive identity, the managed patch identity,
                // the release generation and the normalized selection. It starts as prepared, so
                // Inspect reports RecoveryRequired if the process stops before completion.
                var record = new MigrationIntent
                {
                    Schema = 1, Kind = Kind, ArchiveSha256 = knownHash, ArchiveSize = knownSize,
                    ManagedPatchSha256 = managed.Sha256, ManagedPatchSize = managed.Size,
                    Generation = resolvedRelease.Generation, Selection = key, State = "prepared"
                };
                Directory.CreateDirectory(Path.GetDirectoryName(intentPath));
                // Close the path-resolution window immediately before publishing the durable
                // migration record. A symlink swap makes RequireClosedGame/Checked* throw here
                // (before any state is recorded); the pinned handles above still let recovery
                // move the held original back even if it is swapped afterwards.
                CheckedPath(root, IntentRelativePath);
                CheckedPath(root, PreservedRelativePath);
                // The record is published before any file moves. This write sits outside the try,
                // so if it throws, no rollback runs and nothing has moved.
                WriteIntent(root, record);
                bool moved = false;
                try
                {
                    // Between checkpoints, the lock, closed client, link checks and active file
                    // identity are verified again, so a change at any checkpoint aborts before the
                    // move.
                    At("intent-published");
                    RequireLock(root, heldLock);
                    RequireClosedGame(root, pins);
                    CheckedPath(root, ActiveRelativePath);
                    CheckedPath(root, PreservedRelativePath);
                    RequireIdentity(active, knownHash, knownSize, "patch-W.mpq changed and was left unchanged.");
                    At("before-move");
                    RequireClosedGame(root, pins);
                    CheckedPath(root, ActiveRelativePath);
                    CheckedPath(root, PreservedRelativePath);
                    RequireIdentity(active, knownHash, knownSize, "patch-W.mpq changed and was left unchanged.");
                    // If the backup path appeared since the earlier check, File.Move throws and
                    // moved stays false.
                    File.Move(active, preserved);
                    moved = true;
                    At("archive-moved");
                    // The original is held open, so Windows cannot alias a different object here.
                    // It remains recoverable at the prepared active path until this exact handle is verified.
                    RequireIdentity(preserved, knownHash, knownSize, "The external archive changed while it was being preserved.");
                    // The managed patch is re-hashed from its pinned handle, so a change to it
                    // during the move also triggers the rollback below.
                    RequireStreamIdentity(exclusivePatch, managed.Sha256, managed.Size, "The managed patch changed during migration.");
                    RequireClosedGame(root, pins);
                    // The record becomes retired only after both identities are confirmed, and
                    // only that state lets Inspect report Preserved.
                    record.State = "retired";
                    WriteIntent(root, record);
                    At("migration-complete");
                    return Status(ExternalGraphicsArchiveState.Preserved,
                        "The original Epoch Water archive is preserved. Water, lava and slime now follow your launcher choices.", preserved);
                }
                catch
                {
                    // Rollback is best effort: its own errors are swallowed so the original
                    // exception is rethrown. After a move, RestorePrepared runs with requireKnown
                    // false and skips hashing the backup. Before a move, the record is only marked
                    // restored, so Inspect no longer demands recovery.
                    if (moved)
                    {
                        try { RestorePrepared(root, heldLock, record, false, pins); }
                        catch { }
                    }
                    else
                    {
                        try { record.State = "restored"; WriteIntent(root, record); }
                        catch { }
                    }
                    throw;
                }
            }
        }

        /// <summary>
        /// Acts only on a prepared record. Any other state, or no record at all, just returns a
        /// fresh inspection. The closed-client check runs without pinned handles.
        /// </summary>
        public ExternalGraphicsArchiveStatus RecoverInterruptedMigration(string installRoot, InstallLock heldLock)
        {
            string root = CheckedRoot(installRoot);
            RequireLock(root, heldLock);
            var intent = ReadIntent(CheckedPath(root, IntentRelativePath));
            if (intent == null || intent.State != "prepared") return Inspect(root);
            RequireClosedGame(root);
            RestorePrepared(root, heldLock, intent, true);
            return Inspect(root);
        }

        /// <summary>Explicitly and idempotently restores the original archive from a known retired migration.</summary>
        public ExternalGraphicsArchiveStatus RestoreKnownEpoch(string installRoot, InstallLock heldLock)
        {
            // A restored record returns at once. Prepared and retired records go through
            // RestorePrepared, which requires the backup's hash to match.
            string root = CheckedRoot(installRoot);
            RequireLock(root, heldLock);
            RequireClosedGame(root);
            var intent = ReadIntent(CheckedPath(root, IntentRelativePath));
            if (intent == null) throw new IOException("There is no recorded Epoch Water migration to restore.");
            if (intent.State == "restored") return Inspect(root);
            RestorePrepared(root, heldLock, intent, true);
            return Inspect(root);
        }

        /// <summary>
        /// Moves the backup back to the active path and marks the record restored. If the active
        /// file already exists, this only records restored when that file matches and no backup
        /// remains; any other combination throws without overwriting either file.
        /// </summary>
        private void RestorePrepared(string root, InstallLock heldLock, MigrationIntent record, bool requireKnown,
            MigrationFiles pins = null)
        {
            RequireLock(root, heldLock);
            RequireClosedGame(root, pins);
            string active = CheckedPath(root, ActiveRelativePath);
            string preserved = CheckedPath(root, PreservedRelativePath);
            if (File.Exists(active))
            {
                if (!Matches(active, knownHash, knownSize) || File.Exists(preserved))
                    throw new IOException("patch-W.mpq is already present. Nothing was overwritten; the preserved original remains available.");
                record.State = "restored"; WriteIntent(root, record); return;
            }
            if (!File.Exists(preserved))
                throw new IOException("The original Epoch Water archive is unavailable; no files were replaced.");
            if (requireKnown) RequireIdentity(preserved, knownHash, knownSize, "The preserved archive changed and was left unchanged.");
            // The closed-client and path checks are repeated after hashing and immediately before
            // File.Move.
            RequireClosedGame(root, pins);
            CheckedPath(root, ActiveRelativePath);
            CheckedPath(root, PreservedRelativePath);
            File.Move(preserved, active);
            record.State = "restored";
            WriteIntent(root, record);
        }

        /// <summary>
        /// Returns null only when no record file exists. A record that is present but malformed
        /// throws IOException, which Inspect turns into Unavailable.
        /// </summary>
        private MigrationIntent ReadIntent(string path)
        {
            if (!File.Exists(path)) return null;
            long length = new FileInfo(path).Length;
            // Sizes below 2 bytes or above 4096 bytes are rejected before reading; 2 bytes is the
            // shortest JSON object, {}.
            if (length < 2L || length > 4096L) throw new IOException("The external graphics migration record is invalid.");
            JObject root;
            // The decoder throws on invalid UTF-8 instead of substituting characters.
            using (var text = new StringReader(File.ReadAllText(path, new UTF8Encoding(false, true))))
            using (var reader = new JsonTextReader(text)
            {
                MaxDepth = 4
            })
            {
                // Duplicate keys are an error instead of the last one winning. Reading once more
                // after the object catches any content after its closing brace.
                root = JObject.Load(reader, new JsonLoadSettings
                {
                    DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                });
                if (reader.Read())
                    throw new IOException("The migration record contains trailing data.");
            }
            string[] names = { "Schema", "Kind", "ArchiveSha256", "ArchiveSize", "ManagedPatchSha256",
                               "ManagedPatchSize", "Generation", "Selection", "State" };
            // Exactly the nine expected names must appear, compared case-sensitively, and
            // duplicates were already rejected. So every name is present, and root[name] in the
            // type loops below is never null.
            if (root.Properties().Count() != names.Length ||
                root.Properties().Any(property => !names.Contains(property.Name)))
                throw new IOException("The migration record contains unrecognized fields.");
            foreach (string number in new[] { "Schema", "ArchiveSize", "ManagedPatchSize", "Generation" })
                if (root[number].Type != JTokenType.Integer)
                    throw new IOException("The migration record has an invalid number.");
            foreach (string text in names.Except(new[] { "Schema", "ArchiveSize", "ManagedPatchSize", "Generation" }))
                if (root[text].Type != JTokenType.String)
                    throw new IOException("The migration record has an invalid value.");
            // The record must carry this instance's archive identity, a well-formed patch hash,
            // positive sizes and generation, one of the three states, and a selection already in
            // normalized form.
            var record = root.ToObject<MigrationIntent>();
            string[] states = { "prepared", "retired", "restored" };
            if (record.Schema != 1 || record.Kind != Kind || record.ArchiveSha256 != knownHash ||
                record.ArchiveSize != knownSize || !Hashing.IsWellFormedSha256(record.ManagedPatchSha256) ||
                record.ManagedPatchSize <= 0 || record.Generation <= 0 || !states.Contains(record.State) ||
                NormalSelection(record.Selection) != record.Selection)
                throw new IOException("The migration record does not belong to the reviewed Epoch Water archive.");
            return record;
        }

        private void WriteIntent(string root, MigrationIntent record)
        {
            // JsonConvert writes MigrationIntent's property names as declared, which are exactly
            // the names ReadIntent accepts. Encoding.UTF8.GetBytes adds no byte order mark.
            AtomicFile.Write(CheckedPath(root, IntentRelativePath), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(record)));
        }
        private void At(string name) { if (Checkpoint != null) Checkpoint(name); }
        private static ExternalGraphicsArchiveStatus Status(ExternalGraphicsArchiveState state,
            string message, string path = null) { return new ExternalGraphicsArchiveStatus(state, message, path); }
        /// <summary>
        /// Joins the components that ModularGraphics.Components returns with hyphens. A null
        /// selection becomes "original" before splitting, and an empty join also falls back to
        /// "original".
        /// </summary>
        private static string NormalSelection(string selection)
        {
            string key = string.Join("-", ModularGraphics.Components(selection ?? "original"));
            return key.Length == 0 ? "original" : key;
        }
        /// <summary>
        /// The canonical root must equal the configured path, fully qualified with trailing
        /// separators trimmed and compared ignoring case, and it must pass the link walk. For
        /// example, C:\Game\ is compared as C:\Game.
        /// </summary>
        private static string CheckedRoot(string installRoot)
        {
            string why;
            string full = FileSystemGuard.CanonicalRoot(installRoot, out why);
            if (full == null) throw new IOException(why ?? "The client folder could not be checked.");
            string configured = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
            if (!full.Equals(configured, StringComparison.OrdinalIgnoreCase) || !FileSystemGuard.WalkIsClean(full, full, out why))
                throw new IOException(why ?? "The client folder changed or is a link.");
            return full;
        }
        /// <summary>
        /// The intent and backup paths are fixed constants combined directly, while other paths go
        /// through SafePath.TryResolve. Either way, every path must then pass the link walk from
        /// root.
        /// </summary>
        private static string CheckedPath(string root, string relative)
        {
            string path;
            string why;
            if (relative == IntentRelativePath || relative == PreservedRelativePath)
                path = Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar));
            else if (!SafePath.TryResolve(root, relative, out path, out why))
                throw new IOException(why ?? "An external graphics path is outside the client.");
            if (!FileSystemGuard.WalkIsClean(root, path, out why)) throw new IOException(why ?? "An external graphics path is a link or outside the client.");
            return path;
        }
        /// <summary>
        /// The lock must be held and must be update.lock in InstallLock.DirectoryFor(root),
        /// compared by full path ignoring case.
        /// </summary>
        private static void RequireLock(string root, InstallLock heldLock)
        {
            string expected = Path.Combine(InstallLock.DirectoryFor(root), "update.lock");
            if (heldLock == null || !heldLock.IsHeld || !Path.GetFullPath(heldLock.Path).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The client update lock must be held throughout external graphics migration.");
        }
        /// <summary>
        /// When pinned handles are present, they are passed to the running-client check along with
        /// the root.
        /// </summary>
        private static void RequireClosedGame(string root, MigrationFiles pins = null)
        {
            string why;
            if (GameProcess.IsRunningFrom(root, out why, pins?.Executable, pins?.Patch))
                throw new IOException(why ?? "Close this game client before changing external visual archives.");
        }
        /// <summary>
        /// For callers that pin files themselves and pass them to the five-argument
        /// RetireKnownEpoch. The caller must dispose the returned object.
        /// </summary>
        public static MigrationFiles HoldMigrationFiles(string installRoot)
        {
            string root = CheckedRoot(installRoot);
            RequireClosedGame(root);
            return new MigrationFiles(root);
        }
        /// <summary>
        /// Opens with read sharing only, so a file that another process has open for writing fails
        /// with IOException instead of being hashed mid-write.
        /// </summary>
        private static bool Matches(string path, string hash, long size)
        {
            if (!File.Exists(path)) return false;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                return StreamMatches(stream, hash, size);
        }
        /// <summary>
        /// Length is compared first, so a wrong-size file is rejected without hashing. Resetting
        /// the position means a reused pinned handle is always hashed from its start.
        /// </summary>
        private static bool StreamMatches(FileStream stream, string hash, long size)
        {
            if (stream.Length != size) return false;
            stream.Position = 0;
            using (var sha = SHA256.Create())
                return Hashing.ConstantTimeEquals(Hashing.ToHex(sha.ComputeHash(stream)), hash);
        }
        private static void RequireStreamIdentity(FileStream stream, string hash, long size, string reason)
        {
            if (!StreamMatches(stream, hash, size)) throw new IOException(reason);
        }
        private static void RequireIdentity(string path, string hash, long size, string reason)
        {
            if (!Matches(path, hash, size)) throw new IOException(reason);
        }

        /// <summary>Pins the executable and permanent managed patch before a retirement check.</summary>
        public sealed class MigrationFiles : IDisposable
        {
            internal FileStream Executable;
            internal FileStream Patch;
            private readonly string root;

            internal MigrationFiles(string root)
            {
                this.root = root;
                try
                {
                    // A missing executable is tolerated and leaves Executable null. Any other
                    // failure, including a missing patch, disposes whatever was opened and
                    // rethrows.
                    try { Executable = OpenPin(CheckedPath(root, "WoW.exe")); }
                    catch (FileNotFoundException) { }
                    Patch = OpenPin(CheckedPath(root, "Data/patch-3.MPQ"));
                    RequireClosedGame(root, this);
                }
                catch { Dispose(); throw; }
            }

            /// <summary>
            /// Tries read-write access first and falls back to read-only access if that is refused.
            /// In both cases, other processes may only read.
            /// </summary>
            private static FileStream OpenPin(string path)
            {
                try { return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }

            /// <summary>
            /// A disposed pin set fails this check because Dispose sets Patch to null.
            /// </summary>
            internal bool IsFor(string folder)
            {
                return Patch != null && Patch.CanRead &&
                    string.Equals(root, folder, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Compares against FileStream.Name, the full path the stream was opened with, ignoring
            /// case.
            /// </summary>
            public bool Holds(string path)
            {
                return string.Equals(Patch?.Name, path, StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(Executable?.Name, path, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Can be called more than once, because the fields are set to null after disposal.
            /// </summary>
            public void Dispose()
            {
                if (Executable != null) Executable.Dispose();
                if (Patch != null) Patch.Dispose();
                Executable = Patch = null;
            }
        }

        /// <summary>
        /// The property names and types must stay in step with the names array and integer fields
        /// in ReadIntent, or every written record will be rejected on read.
        /// </summary>
        private sealed class MigrationIntent
        {
            public int Schema { get; set; }
            public string Kind { get; set; }
            public string ArchiveSha256 { get; set; }
            public long ArchiveSize { get; set; }
            public string ManagedPatchSha256 { get; set; }
            public long ManagedPatchSize { get; set; }
            public long Generation { get; set; }
            public string Selection { get; set; }
            public string State { get; set; }
        }
    }
}
