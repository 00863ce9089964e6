/*
 * Decides what happens to the three world graphics archives of a vanilla client. Apply rewrites a
 * release manifest so each archive becomes either a managed repair file or a managed removal,
 * depending on the user's selection. IdentifyInstalledSet recognizes the installed archives as a
 * whole set against the current and earlier releases, and it compares sizes before it hashes
 * anything. RetireWithdrawnSet removes archives an older release placed once the newer release
 * ships none, after moving verified copies into a backup. The replacement helpers refuse to
 * overwrite a different visual patch, park the existing file beside the staged one, and put it
 * back when the swap stops early.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

namespace Norrimex.Updater
{
    /// <summary>World-owned or another Norrimex visual patch requires a user decision.</summary>
    public sealed class VisualChoiceRequired : InvalidOperationException
    {
        /// <summary>
        /// Patch carries the patch value given to IdentifyInstalledSet, so the caller can tie the
        /// user's decision to it.
        /// </summary>
        internal VisualChoiceRequired(string message, string patch) : base(message) { Patch = patch; }
        public string Patch { get; }
    }

    public sealed class GraphicsArchive
    {
        /// <summary>Install-root–relative path.</summary>
        public string Path { get; set; }
        public GraphicsPayload File { get; set; }
        public List<GraphicsArchiveCopy> PreviousCopies { get; set; }
    }
    public sealed class GraphicsArchiveCopy { public string Sha256 { get; set; } public long Size { get; set; } }
    /// <summary>
    /// Instances are created only inside this assembly, and the hash and size can be set only
    /// inside the class.
    /// </summary>
    public sealed class ValidatedGraphicsCopy { internal ValidatedGraphicsCopy(string hash, long size) { Sha256 = hash; Size = size; } public string Sha256 { get; private set; } public long Size { get; private set; } }

    /// <summary>
    /// World graphics: three MPQ archives that are managed apart from the release files.
    /// </summary>
    public static class WorldGraphics
    {
        /// <summary>
        /// Order matters: Apply pairs each path with the LegacyCopies entry at the same position
        /// and with the archive at that position of a variant.
        /// </summary>
        internal static readonly string[] Paths = { @"Data/patch-4.MPQ", @"Data/patch-5.MPQ", @"Data/patch-6.MPQ" };
        public static IReadOnlyList<string> ArchivePaths { get; } = Array.AsReadOnly(Paths);
        // Verified visual archives before archives entered managed releases.
        internal static readonly ValidatedGraphicsCopy[] LegacyCopies = new ValidatedGraphicsCopy[] {
            new ValidatedGraphicsCopy("a915381854371b5f54b7e23640335425294d5cf6d022713e49d1efb2686b055e", 1609112727L),
            new ValidatedGraphicsCopy("08326db4b2b5812e1c01994857e74fadf69232fd5e26941daffd985f45cc178b", 1620678875L),
            new ValidatedGraphicsCopy("1286092cb5a7fe2fa788df6f8e632208453f5eb001443b3c4485a8a685b24656", 695206665L)
        };

        public const string MinimumVersion = "1.1.72.0";
        /// <summary>
        /// Matching ignores case, so "data/PATCH-4.mpq" counts as a world path.
        /// </summary>
        public static bool IsPath(string path) { return Paths.Contains(path, StringComparer.OrdinalIgnoreCase); }

        /// <summary>
        /// Returns true only for a vanilla release with no archive-bearing graphics variant while
        /// at least one of the three paths still exists on disk; a null release gives false.
        /// </summary>
        public static bool MayHaveWithdrawnSet(string root, ValidatedManifest current)
        {
            if (current?.Expansion == "vanilla" && (current.Graphics == null || !current.Graphics.Variants.Any(v => v.Archives.Count != 0)))
                return Paths.Any(path => File.Exists(Path.Combine(root, path)));
            return false;
        }

        // Authenticate the complete installed set. Sizes are compared before any
        // archive is hashed, so a set with mismatched sizes fails without reading it.
        internal static bool IdentifyInstalledSet(string root, ValidatedGraphicsVariant world, Lazy<ValidatedManifest[]> previous,
            bool preserve, CancellationToken cancel, Action<long> matchedWorld, string patch, Func<string, string> pinnedHash)
        {
            // Every opened stream stays open until the finally block, covering both the size
            // checks and the hashing.
            List<FileStream> slots = new List<FileStream>();
            try
            {
                foreach (ValidatedGraphicsArchive archive in world.Archives)
                {
                    string destination = Path.Combine(root, archive.Path), fault;
                    if (!FileSystemGuard.WalkIsClean(root, destination, out fault)) throw new IOException(fault);
                    // A missing member means the set is not installed, and false is returned
                    // before anything is hashed.
                    if (!File.Exists(destination)) return false;
                    slots.Add(File.OpenRead(destination));
                }
                // Maps each earlier generation to its first variant with archives, or to null. It
                // is built only on first use, and a repeated generation makes ToDictionary throw.
                var history = new Lazy<Dictionary<long, ValidatedGraphicsVariant>>(() => previous.Value
                    .ToDictionary(r => r.Generation, r => r.Graphics == null ? null : r.Graphics.Variants.FirstOrDefault(v => v.Archives.Count != 0)));
                // A candidate fits by size only with the same archive count and an equal length at
                // every position, for example three archives against three open streams.
                bool Size(ValidatedGraphicsVariant candidate) { return candidate != null && candidate.Archives.Count == slots.Count
                    && candidate.Archives.Select((a, i) => a.File.Size == slots[i].Length).All(matches => matches); }
                // True when every position is accepted by the current archive, by one of its
                // listed previous copies, or by the archive at that position in any earlier
                // release.
                bool Known(Func<ValidatedGraphicsPayload, int, bool> current, Func<ValidatedGraphicsCopy, int, bool> old)
                {
                    return world.Archives.Select((a, i) => current(a.File, i) || a.PreviousCopies.Any(copy => old(copy, i))
                        || history.Value.Values.Any(v => v != null && i < v.Archives.Count && current(v.Archives[i].File, i))).All(known => known);
                }
                // Returns false without hashing unless the sizes fit the current set, some earlier
                // set, or every archive one by one.
                if (!Size(world) && !history.Value.Values.Any(Size)
                    && !Known((a, i) => a.Size == slots[i].Length, (a, i) => a.Size == slots[i].Length)) return false;
                // When a pinned hash lookup is given, it replaces reading the stream and is keyed
                // by the stream's file name.
                string[] hashes = slots.Select(stream => pinnedHash == null ? Hashing.Sha256Stream(stream, cancel, null) : pinnedHash(stream.Name)).ToArray();
                bool MatchesHashes(ValidatedGraphicsVariant candidate) { return Size(candidate) && candidate.Archives.Select((a, i) => a.Path == world.Archives[i].Path && a.File.Sha256 == hashes[i]).All(match => match); }
                // Paths must also equal the current variant's paths at each position, so an
                // earlier set with the same hashes in another layout does not match.
                if (MatchesHashes(world)) return true;
                foreach (KeyValuePair<long, ValidatedGraphicsVariant> old in history.Value)
                    if (MatchesHashes(old.Value))
                    {
                        // Reports which earlier generation the installed set belongs to.
                        if (matchedWorld != null) matchedWorld(old.Key);
                        return true;
                    }
                // Each archive is known on its own, but together they form no single release's
                // set, for example one archive from the current release and two from an earlier
                // one. With preserve set, the user must choose.
                if (preserve && Known((a, i) => a.Sha256 == hashes[i] && a.Size == slots[i].Length, (a, i) => a.Sha256 == hashes[i] && a.Size == slots[i].Length))
                    throw new VisualChoiceRequired("Better world contains archives from different or unverified releases. Choose the visual setup to use before updating.", patch);
                return false;
            }
            finally { foreach (FileStream stream in slots) stream.Dispose(); }
        }

        /// <summary>
        /// Removes world archives installed by an older vanilla release once the current release
        /// carries no archives.
        /// </summary>
        internal static void RetireWithdrawnSet(string root, ValidatedManifest current, ValidatedManifest previous, CancellationToken cancel)
        {
            if (!MayHaveWithdrawnSet(root, current)) return;
            // Only a strictly older vanilla release that did ship archives can own a set to
            // retire.
            if (previous?.Expansion != "vanilla" || previous.Generation >= current.Generation || previous.Graphics == null
                || !previous.Graphics.Variants.Any(v => v.Archives.Count != 0)) return;
            var actions = new List<IntentAction>();
            // Verify every live member before backup work. Then retire them together
            // so no half-removed release-owned set is left behind.
            foreach (ValidatedFile entry in Apply(previous, null).ManagedRemovals.Where(file => IsPath(file.Path)))
            {
                cancel.ThrowIfCancellationRequested();
                // A path that the current release still manages is left to it.
                if (current.Files.Any(file => file.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase)))
                    continue;
                string destination = Path.Combine(root, entry.Path), fault;
                if (!FileSystemGuard.WalkIsClean(root, destination, out fault)) throw new IOException(fault);
                if (!File.Exists(destination)) continue;
                using (FileStream stream = File.OpenRead(destination))
                {
                    // A file whose size cannot match any allowed removal copy is kept without
                    // being hashed.
                    if (!entry.CanMatchRemovalSize(stream.Length)) continue;
                    string hash = Hashing.Sha256Stream(stream, cancel, null);
                    // Only a file whose hash and size equal an accepted removal copy is queued;
                    // anything else stays in place.
                    ValidatedFile removal = entry.ForRemovalHash(hash);
                    if (removal.Sha256 == hash && removal.Size == stream.Length)
                        actions.Add(new IntentAction { Path = entry.Path, Sha256 = hash, Size = stream.Length });
                }
            }
            if (actions.Count == 0) return;
            cancel.ThrowIfCancellationRequested();
            var vault = new BackupVault(root);
            // The newest backup for the previous generation is read only if its backup.json path
            // passes the guard walk; otherwise backup stays null.
            string prior = vault.NewestFor(previous.Generation);
            BackupSet backup = null;
            // The newest backup is reused only when it already holds an exact copy of every
            // file, or when the files it records were already moved into it.
            if (prior != null && FileSystemGuard.WalkIsClean(root, Path.Combine(vault.Root, prior, "backup.json"), out string receiptFault))
                backup = vault.Read(prior);
            // A record counts only when it marks the file as present, with the same path and hash.
            bool Recorded(IntentAction action)
            {
                return backup?.Records != null && backup.Records.Any(r => r != null && !r.WasAbsent && r.Path == action.Path && r.Sha256 == action.Sha256);
            }
            // Re-hashes the backup's copy instead of trusting the record alone.
            bool Copied(IntentAction action)
            {
                if (!Recorded(action)) return false;
                string source = Path.Combine(backup.Directory, action.Path), fault;
                if (!FileSystemGuard.WalkIsClean(root, source, out fault) || !File.Exists(source)) return false;
                using (FileStream stream = File.OpenRead(source))
                    return stream.Length == action.Size && Hashing.Sha256Stream(stream, cancel, null) == action.Sha256;
            }
            // A recorded file with no copy in the backup folder is handed to CompleteMove to
            // finish.
            bool Moved(IntentAction action)
            {
                return Recorded(action) && !File.Exists(Path.Combine(backup.Directory, action.Path));
            }
            // When every file already has a verified copy, nothing is moved and the game is not
            // checked. Because Copied fails without a backup, backup is set on every path that
            // reaches the loop below.
            if (!actions.All(Copied))
            {
                if (GameProcess.IsRunningFrom(root, out string gameFault)) throw new IOException(gameFault ?? "Close World of Warcraft first.");
                // An existing backup is finished in place only if every file is either copied or
                // recorded as moved; any other mix starts a new backup by move.
                if (backup != null && actions.All(action => Copied(action) || Moved(action)))
                    vault.CompleteMove(backup, actions.Where(Moved).ToList(), cancel);
                else backup = vault.CaptureByMove(actions, previous.Generation, DateTime.UtcNow, cancel);
            }
            foreach (IntentAction action in actions)
            {
                cancel.ThrowIfCancellationRequested();
                // Only files with a matching record in the backup are retired.
                if (backup.Records.Any(r => r.Path == action.Path && r.Sha256 == action.Sha256))
                    ManagedRemoval.Retire(root, backup.Directory, action, previous.Generation, false, true);
            }
        }

        /// <summary>
        /// Passes when the file has no replacement list, nothing is at the destination, or the
        /// existing hash is allowed; otherwise it throws naming the path.
        /// </summary>
        internal static void RequireReplaceable(ValidatedFile file, string current)
        {
            if (file.ReplacementCopies == null || current == null || AllowsReplacement(file, current)) return;
            throw new InvalidDataException(file.Path + " contains another visual patch. Move that file out of the client before installing Better world.");
        }

        static bool AllowsReplacement(ValidatedFile file, string hash)
        {
            // Accepts the target hash itself or any listed replacement copy.
            return Hashing.ConstantTimeEquals(hash, file.Sha256) || file.ReplacementCopies.Any(copy => Hashing.ConstantTimeEquals(hash, copy.Sha256));
        }

        internal static string ReplacementProblem(ValidatedFile file, string destination)
        {
            if (file?.ReplacementCopies == null) return null;
            // Any exception from hashing or checking becomes the returned message; null means the
            // file may be replaced.
            try { RequireReplaceable(file, File.Exists(destination) ? Hashing.Sha256File(destination) : null); return null; }
            catch (Exception error) { return error.Message; }
        }

        internal static string CheckPreserved(ValidatedFile file, string stage, string destination)
        {
            if (file?.ReplacementCopies == null || string.IsNullOrEmpty(stage)) return null;
            // The parked copy of the old destination sits beside the staged file under this
            // suffix.
            string preserved = stage + ".world-preserved";
            if (!File.Exists(preserved)) return null;
            if (AllowsReplacement(file, Hashing.Sha256File(preserved))) return null;
            // A parked file that is not accepted goes back to its original place when that place
            // is empty, and the install is refused.
            if (!File.Exists(destination)) File.Move(preserved, destination);
            return file.Path + " contains another visual patch. Preserved files must be moved out before installing Better world.";
        }

        internal static string ReplaceReviewed(ValidatedFile file, string stage, string destination, Func<string> gate)
        {
            // A file left parked by an earlier run is checked before the file now at the
            // destination.
            string problem = CheckPreserved(file, stage, destination) ?? ReplacementProblem(file, destination);
            if (problem != null) return problem;
            // When the destination already holds the target, nothing moves and the staged file
            // stays where it is.
            if (File.Exists(destination) && Hashing.ConstantTimeEquals(Hashing.Sha256File(destination), file.Sha256)) return null;
            string preserved = stage + ".world-preserved";
            // An accepted leftover parked file is renamed with a unique suffix, so this run's
            // parking move does not collide with it.
            if (File.Exists(preserved)) File.Move(preserved, preserved + "-" + Guid.NewGuid().ToString("N"));
            try
            {
                if (File.Exists(destination))
                {
                    // The gate is asked before each move; a non-null answer stops the swap and is
                    // returned.
                    string fault = gate == null ? null : gate();
                    if (fault != null) return fault;
                    File.Move(destination, preserved);
                    // Rechecks the parked bytes, since the destination could have changed between
                    // hashing and moving it.
                    problem = CheckPreserved(file, stage, destination);
                    if (problem != null) return problem;
                }
                string finalFault = gate == null ? null : gate();
                if (finalFault != null) return finalFault;
                // On success the old file stays parked beside the stage.
                File.Move(stage, destination);
                return null;
            }
            finally
            {
                // If the swap stopped before the staged file arrived, the parked file is put back,
                // provided the gate still allows it.
                if (File.Exists(preserved) && !File.Exists(destination) && (gate == null || gate() == null)) File.Move(preserved, destination);
            }
        }

        /// <summary>
        /// Rewrites a release's file and removal lists for the chosen visual selection; non-vanilla
        /// releases come back unchanged.
        /// </summary>
        internal static ValidatedManifest Apply(ValidatedManifest release, string selection)
        {
            // An empty selection and "original" both mean no components.
            if (string.IsNullOrEmpty(selection) || selection == "original") selection = null;
            // More than one archive-bearing variant makes SingleOrDefault throw.
            ValidatedGraphicsVariant world = release.Graphics == null ? null
                : release.Graphics.Variants.SingleOrDefault(v => v.Archives.Count != 0);
            if (release.Expansion != "vanilla") return release;
            var files = release.Files.ToList();
            var removals = release.ManagedRemovals.ToList();
            if (world == null)
            {
                // Without a world variant, each legacy path not already listed becomes a removal
                // of its legacy copy; for example, patch-5 uses LegacyCopies[1].
                for (int i = 0; i < Paths.Length; i++)
                    if (!files.Concat(removals).Any(f => f.Path.Equals(Paths[i], StringComparison.OrdinalIgnoreCase)))
                        removals.Add(new ValidatedFile(Paths[i], LegacyCopies[i].Sha256, LegacyCopies[i].Size, null, "remove", null, null, null, true, null));
                return release.ForGraphicsFiles(files, removals, selection);
            }
            // Archives are restored only when the selection's components include this variant's
            // id.
            bool restore = ModularGraphics.Components(selection).Contains(world.Id);
            if (files.Any(f => IsPath(f.Path))) throw new InvalidDataException("The world archive conflicts with a managed release path.");
            for (int i = 0; i < world.Archives.Count; i++)
            {
                ValidatedGraphicsArchive archive = world.Archives[i];
                if (removals.Any(f => f.Path.Equals(archive.Path, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("The world archive conflicts with a managed release path.");
                var retired = archive.PreviousCopies.ToList();
                // Adds the legacy copy at the same position to the retired copies unless it is the
                // target itself or is already listed.
                if (LegacyCopies[i].Sha256 != archive.File.Sha256 && !retired.Any(copy => copy.Sha256 == LegacyCopies[i].Sha256))
                    retired.Add(LegacyCopies[i]);
                // Restored archives are repair files with a download URL, and the rest are
                // removals without one; the retired copies are passed along in either form.
                var graphics = new ValidatedFile(archive.Path, archive.File.Sha256, archive.File.Size, restore ? archive.File.Url : null,
                    restore ? "repair" : "remove", null, null, restore ? null : retired, false, restore ? retired : null);
                if (restore) files.Add(graphics); else removals.Add(graphics);
            }
            return release.ForGraphicsFiles(files, removals, selection);
        }
    }
}
