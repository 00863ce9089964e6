/*
 * Reads and changes a one-digit character texture scale file inside a game install, using a
 * write-ahead recovery record so that an interrupted change can be finished or undone. Inspect
 * reports the next-start factor and which actions are currently possible. Every write goes through
 * Mutate, which resolves checked paths, takes or verifies the install writer lock, pins the
 * approved executable (and optionally a hashed patch archive), and refuses to proceed while the
 * game runs from that folder. Apply first saves a Receipt to pending.json; Complete then writes
 * the setting, copies the receipt to last-change.json, and deletes pending.json last. Between
 * steps the code re-reads files and compares exact bytes, throwing rather than overwriting
 * anything that differs.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Norrimex.Updater
{
    public static class CharacterSkinSettings
    {
        /// <summary>
        /// Public relative location of the setting under the install root; Paths swaps the '/'
        /// separators for the platform separator before combining.
        /// </summary>
        public const string RelativePath = "Norrimex/AddonData/CharacterSkinScale.txt";

        private const string StateFolder = "character-skins";
        /// <summary>
        /// Upper bound for the setting file when read, and for every snapshot decoded from a
        /// receipt, so no receipt can record a larger file.
        /// </summary>
        private const int MaximumSettingBytes = 8;
        /// <summary>
        /// Upper bound for pending.json and last-change.json when they are read as snapshots.
        /// </summary>
        private const int MaximumReceiptBytes = 2048;

        /// <summary>
        /// Optional callback that Visit invokes with a stage name at fixed points of a write:
        /// intent-saved, before-setting-write, setting-written and backup-saved. When it is null,
        /// no callback is made.
        /// </summary>
        internal static Action<string> Checkpoint;

        /// <summary>
        /// Failures inside the body do not propagate. An unapproved executable, an unusable path or
        /// an invalid recovery record all land in the catch, which clears the three capability
        /// flags and reports the exception message; InspectionComplete then stays false.
        /// </summary>
        public static CharacterSkinSettingStatus Inspect(string installRoot)
        {
            var status = new CharacterSkinSettingStatus();
            try
            {
                var paths = Resolve(installRoot);
                status.Running = GameProcess.IsRunningFrom(paths.Root);
                int defaultFactor;
                // The stream is disposed at once. Opening it serves as the approval check, because
                // it throws for an unrecognised executable, and it yields the client's default
                // factor (4 or 1).
                using (OpenApprovedExecutable(paths, out defaultFactor, FileAccess.Read))
                {
                    status.Supported = true;
                    status.NextStartFactor = defaultFactor;
                }
                var before = ReadSnapshot(paths, paths.Setting, MaximumSettingBytes);
                status.SettingExists = !before.Absent;
                var valid = TryParseFactor(before.Bytes, out var factor);
                status.SettingValid = before.Absent || valid;
                // A missing or invalid file falls back to the default. For example, a file holding
                // "3" fails TryParseFactor, so with a default of 1 the next-start factor reported
                // is 1.
                status.NextStartFactor = before.Absent ? defaultFactor : ParseFactorOrDefault(before.Bytes, defaultFactor);
                var pendingSnapshot = ReadSnapshot(paths, paths.Pending, MaximumReceiptBytes);
                status.RecoveryPending = !pendingSnapshot.Absent;
                // The result is discarded. Parsing runs only so that a corrupt pending record
                // throws into the catch and disables every action.
                if (!pendingSnapshot.Absent) Receipt.Parse(pendingSnapshot.Bytes);
                var last = ReadReceipt(paths, paths.Last);
                status.CanRecover = status.RecoveryPending && !status.Running;
                // Rollback is offered only when the last receipt is a set and the setting bytes
                // still equal what that set wrote. After a rollback, the last receipt's operation
                // is "rollback", so rollback is not offered again.
                status.CanRollback = !status.Running
                    && !status.RecoveryPending
                    && last != null
                    && last.Operation == "set"
                    && Same(before, last.After);
                status.CanApply = !status.Running && !status.RecoveryPending && !ReadOnlyFiles.IsReadOnly(paths.Setting);
                // Messages take precedence in this order: pending recovery, a running game, an
                // invalid saved value, and finally the normal description.
                status.Message = status.RecoveryPending ? "A previous character-resolution change needs recovery before another choice."
                    : status.Running ? "World of Warcraft is running. The saved choice is for the next start; the current factor is unknown."
                    : !status.SettingValid ? "The saved setting is invalid; the client will use " + defaultFactor + "x. Select a factor to replace it safely."
                    : "Uses " + status.NextStartFactor + "x character textures on the next start. Higher-detail assets are required for sharper textures.";
                // A read-only setting file overrides whichever message was chosen above; CanApply
                // is already false in that case.
                if (ReadOnlyFiles.IsReadOnly(paths.Setting)) status.Message = "The character-resolution setting is read only, so it was left alone.";
                status.InspectionComplete = true;
            }
            catch (Exception exception)
            {
                status.CanRecover = status.CanRollback = status.CanApply = false;
                status.Message = exception.Message;
            }
            return status;
        }

        /// <summary>
        /// Takes its own install lock inside Mutate; the write itself follows Set.
        /// </summary>
        public static bool TrySet(string installRoot, int factor, out CharacterSkinSettingStatus status, out string reason)
        {
            return Set(installRoot, factor, null, out status, out reason);
        }

        /// <summary>
        /// For callers that already hold the install lock. A null lock is refused before Mutate
        /// runs, so the only thing that happens is an Inspect.
        /// </summary>
        public static bool TrySetWhileLocked(string installRoot, int factor, InstallLock held, out CharacterSkinSettingStatus status, out string reason)
        {
            if (held == null)
            {
                status = Inspect(installRoot);
                reason = "The client writer lock is required.";
                return false;
            }
            return Set(installRoot, factor, held, out status, out reason);
        }

        /// <summary>
        /// The standard choice is factor 1. The caller's patch hash makes Mutate pin and verify the
        /// patch archive for the whole write, and it is stored in the receipt. Receipt.Parse
        /// accepts such a hash on a set receipt only if the value written is '1'.
        /// </summary>
        public static bool TrySetStandard(string installRoot, string verifiedPatchSha256, out CharacterSkinSettingStatus status, out string reason)
        {
            if (!Hashing.IsWellFormedSha256(verifiedPatchSha256))
            {
                status = Inspect(installRoot);
                reason = "Check this client's installed visuals before removing Higher resolution textures.";
                return false;
            }
            return Set(installRoot, 1, null, out status, out reason, verifiedPatchSha256);
        }

        private static bool Set(
            string installRoot,
            int factor,
            InstallLock held,
            out CharacterSkinSettingStatus status,
            out string reason,
            string verifiedPatchSha256 = null)
        {
            if (!ValidFactor(factor))
            {
                status = Inspect(installRoot);
                reason = "Character resolution must be 1x, 2x or 4x.";
                return false;
            }
            return Mutate(installRoot, (paths, defaultFactor) =>
            {
                // Any pending receipt blocks a new choice; an unreadable one throws from
                // ReadReceipt with its own message.
                if (ReadReceipt(paths, paths.Pending) != null)
                    throw new IOException("Recover the previous character-resolution change before choosing another factor.");
                var before = ReadSnapshot(paths, paths.Setting, MaximumSettingBytes);
                // The call succeeds without writing when the effective factor already matches. For
                // example, with default 4 and no file, choosing 4 returns at once; a file holding
                // "2\n" with factor 2 also returns without writing.
                if ((before.Absent && factor == defaultFactor)
                    || (!before.Absent && TryParseFactor(before.Bytes, out var current) && current == factor))
                {
                    return;
                }
                if (ReadOnlyFiles.IsReadOnly(paths.Setting))
                    throw new IOException("The character-resolution setting is read only, so it was left alone.");
                // The after-value is a single ASCII digit with no newline (factor 2 becomes byte
                // '2'), which is the only shape Receipt.Parse accepts for a set.
                var after = new Snapshot(false, new[] { (byte)('0' + factor) });
                Apply(paths, new Receipt("set", before, after, verifiedPatchSha256));
            }, out status, out reason, existingLock: held, verifiedPatchSha256: verifiedPatchSha256);
        }

        public static bool TryRecover(string installRoot, out CharacterSkinSettingStatus status, out string reason)
        {
            return Recover(installRoot, null, out status, out reason);
        }

        public static bool TryRecoverWhileLocked(string installRoot, InstallLock held, out CharacterSkinSettingStatus status, out string reason)
        {
            if (held == null)
            {
                status = Inspect(installRoot);
                reason = "The client writer lock is required.";
                return false;
            }
            return Recover(installRoot, held, out status, out reason);
        }

        /// <summary>
        /// Resolves a pending change toward 4x instead of finishing a lower factor. If the pending
        /// target is already 4, the recorded change is completed. If the current setting is already
        /// effectively 4, the record is removed after rechecks. Otherwise a new set-to-4 receipt
        /// replaces it.
        /// </summary>
        internal static bool RecoverForModels(string installRoot, InstallLock held, out string reason)
        {
            if (held == null)
            {
                reason = "The client writer lock is required.";
                return false;
            }
            return Mutate(installRoot, (paths, defaultFactor) =>
            {
                var pending = ReadReceipt(paths, paths.Pending);
                if (pending == null) return;
                var target = pending.After;
                var desiredFactor = target.Absent ? defaultFactor : ParseFactorOrDefault(target.Bytes, defaultFactor);
                // The target comes from the pending After snapshot, so an absent or unparsable
                // target falls back to the client default.
                if (desiredFactor == 4)
                {
                    Complete(paths, pending);
                    return;
                }
                var current = ReadSnapshot(paths, paths.Setting, MaximumSettingBytes);
                // Only the two states the pending receipt describes are accepted; anything else is
                // left on disk untouched.
                if (!Same(current, pending.Before) && !Same(current, pending.After))
                    throw new IOException("The character-resolution setting changed outside this operation.");
                RequireExactReceipt(paths, paths.Pending, pending.Serialize());
                // This case needs no write. For example, with default 4 and no setting file, the
                // effective factor is already 4, so after the lock, process and receipt rechecks
                // only pending.json is deleted.
                if ((current.Absent && defaultFactor == 4)
                    || (TryParseFactor(current.Bytes, out var currentFactor) && currentFactor == 4))
                {
                    RequirePaths(paths);
                    RefuseRunning(paths);
                    RequireExactReceipt(paths, paths.Pending, pending.Serialize());
                    if (!Same(current, ReadSnapshot(paths, paths.Setting, MaximumSettingBytes)))
                        throw new IOException("The character-resolution setting changed during recovery.");
                    File.Delete(paths.Pending);
                    return;
                }
                // Current becomes Before, and the old pending receipt is passed as superseded, so
                // Apply requires it byte-for-byte before overwriting it.
                Apply(paths, new Receipt(
                    "set",
                    current,
                    new Snapshot(false, new[] { (byte)'4' })), pending);
            }, out _, out reason, held);
        }

        /// <summary>
        /// With rollback false, this finishes a pending change; with it true, it undoes the last
        /// set. Both paths require the model-free patch check when the resulting factor is below 4.
        /// </summary>
        public static bool TryRestoreForContent(
            string installRoot,
            bool rollback,
            string modelFreePatch,
            out CharacterSkinSettingStatus status,
            out string reason)
        {
            if (!rollback)
                return Recover(installRoot, null, out status, out reason, requireModelCheck: true, modelFreePatch: modelFreePatch);
            return Rollback(installRoot, true, modelFreePatch, out status, out reason);
        }

        /// <summary>
        /// Finishes the pending receipt exactly as recorded, through Complete. When there is no
        /// pending record it succeeds without writing.
        /// </summary>
        private static bool Recover(
            string installRoot,
            InstallLock held,
            out CharacterSkinSettingStatus status,
            out string reason,
            bool requireModelCheck = false,
            string modelFreePatch = null)
        {
            return Mutate(installRoot, (paths, defaultFactor) =>
            {
                var pending = ReadReceipt(paths, paths.Pending);
                if (pending == null) return;
                // Removing the model artifacts is a separate write. A stale set-1
                // claim therefore waits for the exact patch check before it can
                // change on disk or even be removed.
                var exact = RequiredRestorePatch(pending.After, defaultFactor,
                    requireModelCheck, modelFreePatch, pending.VerifiedPatchSha256);
                // The patch pin stays open until the lambda ends, and RefuseRunning inside
                // Complete passes it to GameProcess. Mutate pins no patch here, because no hash is
                // given to it.
                using var pin = paths.PatchPin = exact == null ? null : OpenVerifiedPatch(paths, exact);
                Complete(paths, pending);
            }, out status, out reason, existingLock: held);
        }

        public static bool TryRollbackLast(string installRoot, out CharacterSkinSettingStatus status, out string reason)
        {
            return Rollback(installRoot, false, null, out status, out reason);
        }

        /// <summary>
        /// Decides which patch hash must be pinned while restoring target, or null for none. With
        /// no model check or a target of 4, the recorded hash is used as is. Otherwise the caller's
        /// hash must be well formed and equal to any recorded one. For example, recorded A with
        /// caller B throws; recorded null with caller B returns B.
        /// </summary>
        private static string RequiredRestorePatch(
            Snapshot target,
            int defaultFactor,
            bool requireModelCheck,
            string modelFreePatch,
            string recorded)
        {
            var factor = target.Absent ? defaultFactor : ParseFactorOrDefault(target.Bytes, defaultFactor);
            if (!requireModelCheck || factor == 4) return recorded;
            if (!Hashing.IsWellFormedSha256(modelFreePatch)
                || (recorded != null && modelFreePatch != recorded))
                throw new IOException("Check and finish removing Better character models before restoring a lower texture setting.");
            return modelFreePatch;
        }

        /// <summary>
        /// Undoes the last set by applying a rollback receipt whose After is the set's Before, so
        /// the file returns to its earlier bytes or is deleted if it was absent.
        /// </summary>
        private static bool Rollback(
            string installRoot,
            bool requireModelCheck,
            string modelFreePatch,
            out CharacterSkinSettingStatus status,
            out string reason)
        {
            return Mutate(installRoot, (paths, defaultFactor) =>
            {
                if (ReadReceipt(paths, paths.Pending) != null)
                    throw new IOException("Recover the interrupted character-resolution change before restoring its backup.");
                var last = ReadReceipt(paths, paths.Last);
                if (last == null)
                    throw new IOException("There is no previous character-resolution setting to restore.");
                var current = ReadSnapshot(paths, paths.Setting, MaximumSettingBytes);
                // This is already restored: either the setting equals the set's Before, or a
                // completed rollback left it at its After. Both return success without writing.
                if (Same(current, last.Before) || (last.Operation == "rollback" && Same(current, last.After)))
                    return;
                // Only a set receipt can be undone, and only while the setting still holds exactly
                // what that set wrote.
                if (last.Operation != "set" || !Same(current, last.After))
                    throw new IOException("The character-resolution setting changed after this backup; it was not overwritten.");
                // Passing null as recorded means that without a model check no patch is pinned,
                // and with one the caller's hash is required unless the restored factor is 4.
                var exact = RequiredRestorePatch(last.Before, defaultFactor, requireModelCheck, modelFreePatch, null);
                using var pin = paths.PatchPin = exact == null ? null : OpenVerifiedPatch(paths, exact);
                // Complete stores this rollback receipt as the new last-change.json, so a second
                // rollback finds its target state and returns at the check above.
                Apply(paths, new Receipt("rollback", current, last.Before, exact));
            }, out status, out reason);
        }

        /// <summary>
        /// Shared frame for every write. It resolves paths, checks the process, holds the lock and
        /// pins the executable, then runs action with the client default factor. Any exception
        /// becomes reason, and status is always a fresh Inspect taken after the lock is released.
        /// The return value is true only when reason stayed null.
        /// </summary>
        private static bool Mutate(
            string installRoot,
            Action<Paths, int> action,
            out CharacterSkinSettingStatus status,
            out string reason,
            InstallLock existingLock = null,
            string verifiedPatchSha256 = null)
        {
            reason = null;
            try
            {
                var paths = Resolve(installRoot);
                RefuseRunning(paths);
                // When no lock is supplied and no update.lock file exists yet, the executable is
                // approved before TryAcquire runs, so an unrecognised client fails with that
                // message first.
                if (existingLock == null
                    && !File.Exists(Path.Combine(InstallLock.DirectoryFor(paths.Root), "update.lock")))
                {
                    OpenApprovedExecutable(paths, out _, FileAccess.Read).Dispose();
                }
                // A using over null is allowed. Only a lock acquired here is disposed; a supplied
                // lock is left for its owner.
                using (var ownedLock = existingLock == null
                    ? InstallLock.TryAcquire(paths.Root, out reason)
                    : null)
                {
                    var held = existingLock ?? ownedLock;
                    if (held == null) throw new IOException(reason);
                    var exact = Path.Combine(InstallLock.DirectoryFor(paths.Root), "update.lock");
                    // The lock must still be held and must resolve to the exact update.lock under
                    // the lock directory; the full paths are compared case-insensitively.
                    if (!held.IsHeld
                        || !string.Equals(Path.GetFullPath(held.Path), exact, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("The exact client writer lock must remain held.");
                    }
                    paths.Writer = held;
                    // Pins the executable for writing for the rest of the action, and takes the
                    // default factor from this same open stream.
                    using var pin = paths.ExecutablePin = OpenApprovedExecutable(paths, out var defaultFactor, FileAccess.ReadWrite);
                    using var patchPin = paths.PatchPin = verifiedPatchSha256 == null
                        ? null : OpenVerifiedPatch(paths, verifiedPatchSha256);
                    // Checked again now that the pins exist, so GameProcess receives them.
                    RefuseRunning(paths);
                    action(paths, defaultFactor);
                }
            }
            catch (Exception exception)
            {
                reason = exception.Message;
            }
            status = Inspect(installRoot);
            return reason == null;
        }

        /// <summary>
        /// Write-ahead step. It verifies the setting still equals receipt.Before, requires
        /// pending.json to be either absent or exactly the superseded receipt, writes and re-reads
        /// the new receipt there, then hands off to Complete.
        /// </summary>
        private static void Apply(Paths paths, Receipt receipt, Receipt superseded = null)
        {
            RequirePaths(paths);
            RefuseRunning(paths);
            if (ReadOnlyFiles.IsReadOnly(paths.Setting))
                throw new IOException("The character-resolution setting is read only, so it was left alone.");
            if (!Same(ReadSnapshot(paths, paths.Setting, MaximumSettingBytes), receipt.Before))
                throw new IOException("The character-resolution setting changed during preparation; it was left alone.");
            var bytes = receipt.Serialize();
            if (superseded != null)
            {
                RequireExactReceipt(paths, paths.Pending, superseded.Serialize());
            }
            else if (!ReadSnapshot(paths, paths.Pending, MaximumReceiptBytes).Absent)
            {
                throw new IOException("Another character-resolution change arrived during preparation.");
            }
            // The intent is on disk and verified before the setting changes, so an interruption
            // after this point leaves a record for Recover.
            AtomicFile.Write(paths.Pending, bytes);
            RequireExactReceipt(paths, paths.Pending, bytes);
            Visit("intent-saved");
            Complete(paths, receipt);
        }

        /// <summary>
        /// Can be repeated after an interruption at any stage. The pending file must equal this
        /// receipt, and the setting may already equal After, in which case the write is skipped and
        /// only the backup and cleanup steps run.
        /// </summary>
        private static void Complete(Paths paths, Receipt receipt)
        {
            RequirePaths(paths);
            RequireExactReceipt(paths, paths.Pending, receipt.Serialize());
            var current = ReadSnapshot(paths, paths.Setting, MaximumSettingBytes);
            if (!Same(current, receipt.After))
            {
                // A setting that matches neither side of the receipt is neither overwritten nor
                // cleaned up.
                if (!Same(current, receipt.Before))
                    throw new IOException("The character-resolution setting differs from both recovery identities; it was not overwritten.");
                Visit("before-setting-write");
                // Holding pending.json with FileShare.Read keeps others from writing or deleting
                // it while the setting changes.
                using (new FileStream(paths.Pending, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    RequireExactReceipt(paths, paths.Pending, receipt.Serialize());
                    RefuseRunning(paths);
                    RequirePaths(paths);
                    if (!Same(ReadSnapshot(paths, paths.Setting, MaximumSettingBytes), receipt.Before))
                        throw new IOException("The character-resolution setting changed before replacement; it was left alone.");
                    // An absent After, as in a rollback to a file that did not exist, deletes the
                    // setting instead of writing it.
                    if (receipt.After.Absent)
                    {
                        if (ReadOnlyFiles.IsReadOnly(paths.Setting))
                            throw new IOException("The character-resolution setting is read only.");
                        File.Delete(paths.Setting);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(paths.Setting));
                        RequirePaths(paths);
                        RefuseRunning(paths);
                        AtomicFile.Write(paths.Setting, receipt.After.Bytes);
                    }
                }
                Visit("setting-written");
            }
            // If readback fails, pending.json is left in place so recovery can try again.
            if (!Same(ReadSnapshot(paths, paths.Setting, MaximumSettingBytes), receipt.After))
                throw new IOException("The saved character-resolution setting failed readback; its recovery record was retained.");
            RefuseRunning(paths);
            RequirePaths(paths);
            var backup = receipt.Serialize();
            RequireExactReceipt(paths, paths.Pending, backup);
            // last-change.json is replaced by this receipt; Inspect and Rollback read it.
            AtomicFile.Write(paths.Last, backup);
            RequireExactReceipt(paths, paths.Last, backup);
            Visit("backup-saved");
            RequirePaths(paths);
            // last-change.json is held read-shared while the final checks run and pending.json is
            // deleted.
            using (new FileStream(paths.Last, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                RequireExactReceipt(paths, paths.Last, backup);
                RequireExactReceipt(paths, paths.Pending, backup);
                if (!Same(ReadSnapshot(paths, paths.Setting, MaximumSettingBytes), receipt.After))
                    throw new IOException("The character-resolution setting changed before recovery completed; it was left alone.");
                RefuseRunning(paths);
                // Deleting the pending record is the final step, so Recover can find it until the
                // change has fully landed.
                File.Delete(paths.Pending);
            }
        }

        /// <summary>
        /// Accepts one of '1', '2' or '4' followed only by spaces, tabs or line breaks, up to 8
        /// bytes. For example, "4\r\n" gives 4, while "24", "3" and an empty array give false with
        /// factor set to 1.
        /// </summary>
        internal static bool TryParseFactor(byte[] bytes, out int factor)
        {
            factor = 1;
            if (bytes == null || bytes.Length == 0 || bytes.Length > MaximumSettingBytes
                || (bytes[0] != (byte)'1' && bytes[0] != (byte)'2' && bytes[0] != (byte)'4')) return false;
            for (var index = 1; index < bytes.Length; index++)
                if (bytes[index] != (byte)' ' && bytes[index] != (byte)'\t'
                    && bytes[index] != (byte)'\r' && bytes[index] != (byte)'\n') return false;
            // Converts the ASCII digit to its value, e.g. '4' (52) minus '0' (48) is 4.
            factor = bytes[0] - (byte)'0';
            return true;
        }

        private static int ParseFactorOrDefault(byte[] bytes, int defaultFactor)
        {
            return TryParseFactor(bytes, out var factor) ? factor : defaultFactor;
        }

        private static bool ValidFactor(int factor) => factor == 1 || factor == 2 || factor == 4;

        /// <summary>
        /// Reports a write stage to Checkpoint when it is set.
        /// </summary>
        private static void Visit(string stage)
        {
            Checkpoint?.Invoke(stage);
        }

        /// <summary>
        /// Fails when a required writer lock has been lost, or when the game runs from this root,
        /// checked against whichever pins are currently open.
        /// </summary>
        private static void RefuseRunning(Paths paths)
        {
            if (paths.Writer != null && !paths.Writer.IsHeld)
                throw new IOException("The exact client writer lock must remain held.");
            if (GameProcess.IsRunningFrom(paths.Root, out var message, paths.ExecutablePin, paths.PatchPin))
                throw new IOException("Close World of Warcraft before changing character resolution. " + (message ?? string.Empty));
        }

        /// <summary>
        /// Canonicalises the root and builds Paths. The ANSI encoder below throws on a character
        /// the code page cannot represent, and callers' catch blocks turn that into the failure
        /// reason. The executable path must encode to under 230 bytes and the setting path to under
        /// 260.
        /// </summary>
        private static Paths Resolve(string installRoot)
        {
            var canonical = FileSystemGuard.CanonicalRoot(installRoot, out var problem);
            if (canonical == null) throw new IOException("The game folder cannot be used: " + problem);
            var paths = new Paths(canonical);
            // The client converts these paths through the system ANSI code page;
            // refuse any unsupported character rather than truncating a path.
            var ansi = Encoding.GetEncoding(
                Encoding.Default.CodePage,
                EncoderFallback.ExceptionFallback,
                DecoderFallback.ExceptionFallback);
            if (ansi.GetByteCount(paths.Executable) >= 230 || ansi.GetByteCount(paths.Setting) >= 260)
                throw new IOException("The game folder path is too long for this client's native character setting.");
            RequirePaths(paths);
            return paths;
        }

        /// <summary>
        /// Each path, including the lock file, must pass FileSystemGuard.WalkIsClean from the root,
        /// or an IOException is thrown.
        /// </summary>
        private static void RequirePaths(Paths paths)
        {
            foreach (var candidate in new[] {
                paths.Executable,
                paths.Setting,
                paths.Pending,
                paths.Last,
                Path.Combine(InstallLock.DirectoryFor(paths.Root), "update.lock")
            })
            {
                if (!FileSystemGuard.WalkIsClean(paths.Root, candidate, out var walkProblem))
                    throw new IOException(walkProblem ?? "A character-resolution path is unsafe.");
            }
        }

        // A reader cannot create a write pin while game or updater owns the
        // file. Verified, unlaunched game files remain usable; ownership and
        // the running-process guard below are the concurrency protections.
        private static FileStream OpenMutationPin(string path)
        {
            try { return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); }
            catch (UnauthorizedAccessException) { return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None); }
        }

        /// <summary>
        /// Opens the patch archive as a pin and hashes its whole content through that same stream.
        /// The stream is returned still open so it keeps the pin, and it is disposed if the hash
        /// differs or hashing fails.
        /// </summary>
        private static FileStream OpenVerifiedPatch(Paths paths, string sha256)
        {
            var patch = Path.Combine(paths.Root, "Data/patch-3.MPQ");
            if (!FileSystemGuard.WalkIsClean(paths.Root, patch, out var problem)) throw new IOException(problem);
            var stream = OpenMutationPin(patch);
            try
            {
                using (var sha = SHA256.Create())
                {
                    if (!Hashing.ConstantTimeEquals(Hashing.ToHex(sha.ComputeHash(stream)), sha256))
                        throw new IOException("The installed visuals changed. Check this client again.");
                }
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Accepts the executable only if HubExecutableTweaks recognises it under one of four
        /// listed hashes. The first hash sets the default factor to 4 and the other three leave it
        /// at 1. On rejection the detail from the last check is appended to the message and the
        /// stream is disposed.
        /// </summary>
        private static FileStream OpenApprovedExecutable(
            Paths paths,
            out int defaultFactor,
            FileAccess access = FileAccess.Read)
        {
            defaultFactor = 1;
            var stream = access == FileAccess.Read
                ? File.OpenRead(paths.Executable)
                : OpenMutationPin(paths.Executable);
            try
            {
                string detail;
                if (HubExecutableTweaks.TryInspectLocalPreview(stream,
                        "b2de19c21dcf5d5f1c28d301309890546dca523476b603fe13bcd917e82b7337",
                        out _, out detail))
                {
                    defaultFactor = 4;
                    return stream;
                }
                if (HubExecutableTweaks.TryInspectLocalPreview(stream,
                        "b13e1783d22ad79b88460570793af0275605151b47fdd6ab477206c9d1eea869",
                        out _, out detail)
                    || HubExecutableTweaks.TryInspectLocalPreview(stream,
                        "a531ceea2b1cc152e8c5a8cd36105c5f889b3b2a04cb297a5c69ba63a48be45d",
                        out _, out detail)
                    || HubExecutableTweaks.TryInspectLocalPreview(stream,
                        "24ce9cd701932a6b9bdcba80890d37bff43f9e5fccb1ce87603a8359007d7d71",
                        out _, out detail))
                {
                    return stream;
                }
                throw new IOException("Character resolution requires the reviewed Norrimex client extensions. " + detail);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns the file's exact bytes, or an Absent snapshot with empty bytes when the file or
        /// its folder is missing. The path walk, the single-file identity and the size bound are
        /// checked before any byte is read.
        /// </summary>
        private static Snapshot ReadSnapshot(Paths paths, string path, int bound)
        {
            if (!FileSystemGuard.WalkIsClean(paths.Root, path, out var problem)) throw new IOException(problem);
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (!FileSystemGuard.IsSingleFile(stream))
                        throw new IOException("A character-resolution file is linked or cannot be safely identified.");
                    // The size is checked before allocating, so an oversized file throws without
                    // being read.
                    if (stream.Length > bound)
                        throw new IOException("The character-resolution file exceeds its safe size limit and was left alone.");
                    var bytes = new byte[(int)stream.Length];
                    // One Read may return fewer bytes; an undersized settings
                    // buffer would otherwise look unchanged across rollback.
                    var offset = 0;
                    while (offset < bytes.Length)
                    {
                        var read = stream.Read(bytes, offset, bytes.Length - offset);
                        if (read == 0) throw new IOException("The character-resolution file changed while reading.");
                        offset += read;
                    }
                    return new Snapshot(false, bytes);
                }
            }
            catch (FileNotFoundException) { return new Snapshot(true, new byte[0]); }
            catch (DirectoryNotFoundException) { return new Snapshot(true, new byte[0]); }
        }

        /// <summary>
        /// Absent and an existing empty file compare as different, because both the flag and the
        /// bytes must match.
        /// </summary>
        private static bool Same(Snapshot first, Snapshot second)
        {
            return first.Absent == second.Absent && first.Bytes.SequenceEqual(second.Bytes);
        }

        /// <summary>
        /// Returns null only when the file is missing; a file that exists but is malformed throws
        /// from Receipt.Parse.
        /// </summary>
        private static Receipt ReadReceipt(Paths paths, string path)
        {
            var snapshot = ReadSnapshot(paths, path, MaximumReceiptBytes);
            return snapshot.Absent ? null : Receipt.Parse(snapshot.Bytes);
        }

        // Neither recovery record is removed unless it is the exact one that
        // started this step; an observed replacement may hold authoritative
        // recovery information and is never deleted as garbage.
        private static void RequireExactReceipt(Paths paths, string path, byte[] expected)
        {
            var snapshot = ReadSnapshot(paths, path, MaximumReceiptBytes);
            if (snapshot.Absent || !snapshot.Bytes.SequenceEqual(expected))
                throw new IOException("The character-resolution recovery record changed; it was preserved for inspection.");
        }

        /// <summary>
        /// Per-call locations and handles. The paths are fixed by the root, while Writer and the
        /// two pins are set by Mutate, Recover and Rollback and read by RefuseRunning.
        /// </summary>
        private sealed class Paths
        {
            internal readonly string Root;
            internal readonly string Executable;
            internal readonly string Setting;
            internal readonly string Pending;
            internal readonly string Last;
            internal InstallLock Writer;
            internal FileStream ExecutablePin;
            internal FileStream PatchPin;
            internal Paths(string root)
            {
                Root = root;
                Executable = Path.Combine(root, "WoW.exe");
                Setting = Path.Combine(root, RelativePath.Replace('/', Path.DirectorySeparatorChar));
                var state = Path.Combine(InstallLock.DirectoryFor(root), StateFolder);
                // Both recovery records live in the character-skins folder under the install lock
                // directory.
                Pending = Path.Combine(state, "pending.json");
                Last = Path.Combine(state, "last-change.json");
            }
        }

        /// <summary>
        /// A file's content at one moment; Absent true always comes with empty Bytes.
        /// </summary>
        private sealed class Snapshot
        {
            internal readonly bool Absent;
            internal readonly byte[] Bytes;
            internal Snapshot(bool absent, byte[] bytes)
            {
                Absent = absent;
                Bytes = bytes;
            }
        }

        /// <summary>
        /// One recorded change: its operation, the setting before and after, and an optional patch
        /// hash that had to be verified.
        /// </summary>
        private sealed class Receipt
        {
            internal readonly string Operation;
            internal readonly Snapshot Before;
            internal readonly Snapshot After;
            internal readonly string VerifiedPatchSha256;

            internal Receipt(string operation, Snapshot before, Snapshot after,
                string verifiedPatchSha256 = null)
            {
                Operation = operation;
                Before = before;
                After = after;
                VerifiedPatchSha256 = verifiedPatchSha256;
            }

            /// <summary>
            /// Recovery compares these bytes with files on disk, so a parsed receipt must serialize
            /// back to the same bytes. The key order and the compact, BOM-free UTF-8 output must
            /// therefore stay fixed.
            /// </summary>
            internal byte[] Serialize()
            {
                var value = new JObject
                {
                    ["schema"] = 1,
                    ["kind"] = "norrimex-character-skin-setting",
                    ["operation"] = Operation,
                    ["beforeAbsent"] = Before.Absent,
                    ["before"] = Convert.ToBase64String(Before.Bytes),
                    ["beforeSha256"] = Hashing.Sha256Bytes(Before.Bytes),
                    ["afterAbsent"] = After.Absent,
                    ["after"] = Convert.ToBase64String(After.Bytes),
                    ["afterSha256"] = Hashing.Sha256Bytes(After.Bytes)
                };
                if (VerifiedPatchSha256 != null) value["verifiedPatchSha256"] = VerifiedPatchSha256;
                return new UTF8Encoding(false).GetBytes(value.ToString(Formatting.None));
            }

            /// <summary>
            /// Strict reader. It rejects invalid UTF-8, duplicate keys, extra or missing keys, a
            /// wrong schema or kind, and an unknown operation. Every failure is wrapped in one
            /// IOException whose message says no setting was changed.
            /// </summary>
            internal static Receipt Parse(byte[] bytes)
            {
                try
                {
                    var value = JObject.Parse(new UTF8Encoding(false, true).GetString(bytes), new JsonLoadSettings
                    {
                        DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
                    });
                    var keys = new[] { "schema", "kind", "operation", "beforeAbsent", "before", "beforeSha256", "afterAbsent", "after", "afterSha256" };
                    var optional = value["verifiedPatchSha256"];
                    if (optional != null
                        && (optional.Type != JTokenType.String || !Hashing.IsWellFormedSha256((string)optional)))
                        throw new InvalidDataException();
                    // Exactly the nine fixed keys plus the optional hash when present, so a tenth
                    // unknown key is rejected.
                    if (value.Properties().Count() != keys.Length + (optional == null ? 0 : 1)
                        || keys.Any(key => value[key] == null)
                        || value["schema"].Type != JTokenType.Integer || (long)value["schema"] != 1
                        || value["kind"].Type != JTokenType.String || (string)value["kind"] != "norrimex-character-skin-setting"
                        || value["operation"].Type != JTokenType.String
                        || ((string)value["operation"] != "set" && (string)value["operation"] != "rollback"))
                        throw new InvalidDataException();
                    var before = ParseSnapshot(value, "before");
                    var after = ParseSnapshot(value, "after");
                    var operation = (string)value["operation"];
                    // A set must write exactly one valid digit and never delete the file; a
                    // rollback may restore any recorded snapshot, including an absent one.
                    if (operation == "set"
                        && (after.Absent || after.Bytes.Length != 1
                            || !CharacterSkinSettings.TryParseFactor(after.Bytes, out _)))
                        throw new InvalidDataException();
                    // A patch hash on a set receipt is allowed only for a write of factor 1.
                    if (optional != null && operation == "set" && after.Bytes[0] != (byte)'1')
                        throw new InvalidDataException();
                    return new Receipt(operation, before, after, (string)optional);
                }
                catch (Exception exception)
                {
                    throw new IOException("The character-resolution recovery record is invalid; no setting was changed.", exception);
                }
            }

            /// <summary>
            /// Decodes one side of the receipt and rechecks it. Twelve Base64 characters cover the
            /// 8-byte maximum (8 bytes pad to 12 characters). Absent requires empty bytes, and the
            /// stored hash must match the decoded bytes.
            /// </summary>
            private static Snapshot ParseSnapshot(JObject value, string prefix)
            {
                if (value[prefix + "Absent"].Type != JTokenType.Boolean
                    || value[prefix].Type != JTokenType.String
                    || value[prefix + "Sha256"].Type != JTokenType.String
                    || ((string)value[prefix]).Length > 12)
                    throw new InvalidDataException();
                var bytes = Convert.FromBase64String((string)value[prefix]);
                var absent = (bool)value[prefix + "Absent"];
                if (bytes.Length > MaximumSettingBytes || (absent && bytes.Length != 0)
                    || (string)value[prefix + "Sha256"] != Hashing.Sha256Bytes(bytes))
                    throw new InvalidDataException();
                return new Snapshot(absent, bytes);
            }
        }
    }
}
