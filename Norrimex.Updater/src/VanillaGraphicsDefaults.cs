/*
 * Applies a one-time set of rendering settings to the client's settings file and a high-DPI
 * compatibility flag to its executable. TryApply records the expected before and after hashes in
 * pending.json. Complete then checks that each target still matches one of those hashes, backs up
 * the original settings, writes, reads back, and finally promotes the record to applied.json, so
 * an interrupted run resumes rather than starting over. Each write is preceded by EnsureClosed.
 * VisualInstallSpace compares byte estimates with VisualVolume free-space readings and throws
 * VisualSpaceException when they fall short.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;
using Newtonsoft.Json;
#pragma warning disable CA1416

namespace Norrimex.Updater {
/// <summary>
/// Result of Inspect: exactly one of Applied or Pending is set, and Detail holds the text shown to
/// the user.
/// </summary>
public sealed class VanillaGraphicsDefaultStatus {
    public bool Applied { get; internal set; }
    public bool Pending { get; internal set; }
    public string Detail { get; internal set; }
}

public static class VanillaGraphicsDefaults {
    internal interface ICompatibilityLayers {
        string Read(string executable);
        void Write(string executable, string value);
    }
    /// <summary>
    /// Replaceable access to the per-executable compatibility flags; by default it reads and writes
    /// the current user's registry.
    /// </summary>
    internal static ICompatibilityLayers Compatibility = new WindowsLayers();
    /// <summary>
    /// Optional hook, called when not null with "before-config", "after-config" and "after-dpi" as
    /// Complete passes each stage.
    /// </summary>
    internal static Action<string> Checkpoint;
    /// <summary>
    /// Folder under the install-lock directory that holds pending.json, applied.json and the
    /// settings backup.
    /// </summary>
    internal const string StateFolder = "graphics-baseline-v1";
    /// <summary>
    /// Keys merged into the settings file. Changing any value changes the merged bytes, so saved
    /// intents hashed with the old values fail Complete's compatibility check, apart from the
    /// M2UsePixelShaders fallback there.
    /// </summary>
    internal static readonly IDictionary<string, string> Settings = new Dictionary<string, string> {
        {"gxApi", "d3d9"}, {"M2UseShaders", "1"}, {"M2UsePixelShaders", "0"},
        {"M2UseThreaded", "1"}, {"gxColorBits", "24"}, {"gxDepthBits", "24"},
        {"M2Faster", "3"}, {"gxWindow", "1"}, {"gxMaximize", "1"}, {"checkAddonVersion", "0"}
    };
    const int MaximumConfigBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Reads the state records without writing. A pending record wins, then an applied record made
    /// for a different executable path, then a plain applied record. With neither record, setup is
    /// still to do.
    /// </summary>
    public static VanillaGraphicsDefaultStatus Inspect(string root) {
        try {
            Paths paths = Resolve(root);
            Intent pending = ReadIntent(paths.Pending);
            Intent applied = ReadIntent(paths.Applied);
            if (pending != null) return new VanillaGraphicsDefaultStatus {
                Pending = true, Detail = "Finish the interrupted rendering and DPI setup with Update."
            };
            if (NeedsFinalPath(applied, paths.Exe)) return new VanillaGraphicsDefaultStatus {
                Pending = true,
                Detail = "Update will finish Windows DPI scaling for this game folder."
            };
            if (applied != null) return new VanillaGraphicsDefaultStatus {
                Applied = true, Detail = "Initial rendering and Application DPI setup applied. Later preferences are kept."
            };
            return new VanillaGraphicsDefaultStatus {
                Pending = true,
                Detail = "Update will prepare D3D9 rendering, borderless window mode and Application DPI scaling. No game downloads are needed for these settings."
            };
        } catch (Exception ex) when (Expected(ex)) {
            return new VanillaGraphicsDefaultStatus { Pending = true, Detail = "Rendering setup could not be checked: " + ex.Message };
        }
    }

    /// <summary>
    /// True when setup finished for an executable path other than the current one. The flags are
    /// stored per full executable path, so a moved folder needs them written again.
    /// </summary>
    static bool NeedsFinalPath(Intent applied, string executable) {
        return applied != null && applied.PreparedExecutable != null &&
            !string.Equals(applied.PreparedExecutable, executable, StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryApply(string root, InstallLock held, out string reason) {
        return TryApply(root, held, out reason, false);
    }

    /// <summary>
    /// Returns false with a reason when an expected exception occurs. deferDpi leaves the registry
    /// untouched, and the DPI flag is written later through ApplyMovedDpi.
    /// </summary>
    public static bool TryApply(
        string root, InstallLock held, out string reason, bool deferDpi) {
        reason = null;
        try {
            Paths paths = Resolve(root);
            // The caller must hold the lock whose file is update.lock in this client's lock
            // directory; any other lock, or a released one, is refused.
            if (held == null || !held.IsHeld || !string.Equals(
                held.Path, Path.Combine(InstallLock.DirectoryFor(paths.Root), "update.lock"),
                StringComparison.OrdinalIgnoreCase)) throw new IOException("Rendering setup requires this client's update lock.");
            EnsureClosed(paths);
            Intent pending = ReadIntent(paths.Pending);
            Intent applied = ReadIntent(paths.Applied);
            // Already applied: nothing is rewritten except the DPI flag for a moved executable.
            if (pending == null && applied != null) {
                if (NeedsFinalPath(applied, paths.Exe)) ApplyMovedDpi(paths, applied);
                return true;
            }
            if (pending == null) {
                ClientPreparationWrites.BeforeWrite(paths.Config);
                byte[] before = ReadFile(paths.Config, MaximumConfigBytes);
                byte[] repaired = GameConfig.MergeBytes(before, Settings);
                // When DPI is deferred, LayersBefore is null, so LayersAfter becomes exactly
                // "HIGHDPIAWARE", the same value ReadIntent demands of such a record.
                string layers = deferDpi ? null : Compatibility.Read(paths.Exe);
                pending = new Intent {
                    Schema = 1,
                    ConfigAbsent = before == null,
                    ConfigBefore = Hash(before),
                    ConfigAfter = Hash(repaired),
                    LayersBefore = layers, LayersAfter = ApplicationDpi(layers),
                    PreparedExecutable = paths.Exe, DeferDpi = deferDpi
                };
                // The intent is saved before anything is changed, so a crash after this point is
                // resumed by the next call through Complete.
                ClientPreparationWrites.EnsureDirectory(paths.State);
                EnsureClosed(paths);
                AtomicFile.Write(paths.Pending, System.Text.Encoding.UTF8.GetBytes(
                    JsonConvert.SerializeObject(pending)));
            }
            Complete(paths, pending);
            // True only for a resumed pending record prepared under another executable path; a
            // fresh intent stores the current path.
            if (NeedsFinalPath(pending, paths.Exe)) ApplyMovedDpi(paths, pending);
            return true;
        } catch (Exception ex) when (Expected(ex)) {
            reason = "Rendering setup was not completed: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Idempotent: each target is written only while it still has its "before" hash, and one that
    /// already has its "after" hash is left as is. Because of this, re-running after an
    /// interruption at any stage finishes the same work.
    /// </summary>
    static void Complete(Paths paths, Intent intent) {
        EnsureClosed(paths);
        byte[] current = ReadFile(paths.Config, MaximumConfigBytes);
        string currentHash = Hash(current);
        // Any third state means someone else edited the file, and it is left unmodified.
        if (currentHash != intent.ConfigBefore && currentHash != intent.ConfigAfter)
            throw new IOException("The settings file changed after setup began; it was left alone.");
        string layers = intent.DeferDpi ? null : Compatibility.Read(paths.Exe);
        if (!intent.DeferDpi && layers != intent.LayersBefore && layers != intent.LayersAfter)
            throw new IOException("The Windows compatibility flags changed after setup began; they were left alone.");
        byte[] before = null;
        // A missing original (ConfigAbsent) needs no backup, and the merge then starts from null.
        if (!intent.ConfigAbsent) {
            before = ReadFile(paths.Backup, MaximumConfigBytes);
            if (before == null) {
                // The backup may only be created from the current file while that file is still
                // the original.
                if (currentHash != intent.ConfigBefore) throw new IOException("The original settings backup is missing.");
                before = current;
                EnsureClosed(paths);
                // CreateNew fails if a backup already exists, so an earlier copy of the original
                // is never overwritten.
                using (var backup = new FileStream(
                    paths.Backup, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    backup.Write(before, 0, before.Length);
                    backup.Flush(true);
                }
                ClientPreparationWrites.WroteBytes(paths.Backup, before);
            }
            if (Hash(before) != intent.ConfigBefore) throw new IOException("The original settings backup failed its identity check.");
        }
        // The expected result is rebuilt from the verified backup, not taken on trust from the
        // record. For example, a backup with hash H1 merged with Settings must hash to
        // ConfigAfter.
        byte[] repaired = GameConfig.MergeBytes(before, Settings);
        if (Hash(repaired) != intent.ConfigAfter) {
            // Accepts intents whose saved result was computed with M2UsePixelShaders set to 1.
            var legacy = new Dictionary<string, string>(Settings);
            legacy["M2UsePixelShaders"] = "1";
            repaired = GameConfig.MergeBytes(before, legacy);
            if (Hash(repaired) != intent.ConfigAfter) throw new IOException("The saved rendering intent is not compatible with this setup version.");
        }
        if (Checkpoint != null) Checkpoint("before-config");
        EnsureClosed(paths);
        current = ReadFile(paths.Config, MaximumConfigBytes);
        // The file is read again after the checkpoint, because it may have changed since the first
        // read.
        if (Hash(current) != intent.ConfigAfter) {
            if (Hash(current) != intent.ConfigBefore) throw new IOException("The settings file changed before replacement; it was left alone.");
            ClientPreparationWrites.EnsureDirectory(Path.GetDirectoryName(paths.Config));
            EnsureClosed(paths);
            AtomicFile.Write(paths.Config, repaired);
        }
        // The write is only trusted after the file on disk hashes to ConfigAfter.
        if (Hash(ReadFile(paths.Config, MaximumConfigBytes)) != intent.ConfigAfter) throw new IOException("Rendering settings did not pass readback.");
        if (Checkpoint != null) Checkpoint("after-config");
        EnsureClosed(paths);
        if (!intent.DeferDpi) {
            layers = Compatibility.Read(paths.Exe);
            if (layers != intent.LayersAfter) {
                if (layers != intent.LayersBefore) throw new IOException("The Windows compatibility flags changed before replacement.");
                Compatibility.Write(paths.Exe, intent.LayersAfter);
            }
            if (Compatibility.Read(paths.Exe) != intent.LayersAfter) throw new IOException("Application DPI scaling did not pass readback.");
        }
        if (Checkpoint != null) Checkpoint("after-dpi");
        EnsureClosed(paths);
        // applied.json is written before pending.json is removed. If the run stops between the
        // two, the pending record still wins, and Complete re-runs without changing anything.
        AtomicFile.Write(paths.Applied, System.Text.Encoding.UTF8.GetBytes(
            JsonConvert.SerializeObject(intent)));
        ClientPreparationWrites.RemoveFile(paths.Pending);
    }

    /// <summary>
    /// Adds HIGHDPIAWARE at the new executable path unless the flags there already contain one of
    /// the three DPI override tokens. It then saves the record with the new path and DeferDpi
    /// cleared.
    /// </summary>
    static void ApplyMovedDpi(Paths paths, Intent applied) {
        EnsureClosed(paths);
        string current = Compatibility.Read(paths.Exe);
        string[] overrides = {"HIGHDPIAWARE", "DPIUNAWARE", "GDIDPISCALING"};
        // Example: "~ DPIUNAWARE" is kept unchanged, while "~ RUNASADMIN" becomes "~ RUNASADMIN
        // HIGHDPIAWARE".
        string repaired = (current ?? "").Split(new[]{' ', '\t'})
            .Any(flag => overrides.Contains(flag, StringComparer.OrdinalIgnoreCase)) ? current : ApplicationDpi(current);
        if (current != repaired) {
            EnsureClosed(paths);
            // Re-reads just before writing, so that a change made in the meantime aborts the
            // write.
            if (Compatibility.Read(paths.Exe) != current) throw new IOException("Windows scaling changed during setup. Retry the check.");
            Compatibility.Write(paths.Exe, repaired);
        }
        if (Compatibility.Read(paths.Exe) != repaired) throw new IOException("Windows scaling at the installed game path failed readback.");
        applied.PreparedExecutable = paths.Exe;
        applied.DeferDpi = false;
        AtomicFile.Write(paths.Applied, System.Text.Encoding.UTF8.GetBytes(
            JsonConvert.SerializeObject(applied)));
    }

    /// <summary>
    /// Drops every DPI override token, case-insensitively, and appends HIGHDPIAWARE. Example: "~
    /// dpiunaware RUNASADMIN" gives "~ RUNASADMIN HIGHDPIAWARE", and null gives "HIGHDPIAWARE".
    /// Input longer than 8192 characters is rejected.
    /// </summary>
    internal static string ApplicationDpi(string flags) {
        if (flags != null && flags.Length > 8192)
            throw new IOException("The game's compatibility flags exceed the supported size.");
        var result = new System.Collections.Generic.List<string>();
        foreach (string token in (flags ?? "").Split(new[]{' ', '\t'},
            StringSplitOptions.RemoveEmptyEntries)) {
            if (!new[]{"HIGHDPIAWARE", "DPIUNAWARE", "GDIDPISCALING"}
                .Contains(token, StringComparer.OrdinalIgnoreCase)) result.Add(token);
        }
        result.Add("HIGHDPIAWARE");
        return string.Join(" ", result);
    }

    /// <summary>
    /// Stores flags as string values under the current user's AppCompatFlags\Layers key, named by
    /// the full executable path.
    /// </summary>
    sealed class WindowsLayers : ICompatibilityLayers {
        const string Key = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";
        public string Read(string executable) {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key, false)) {
                // Environment references are kept unexpanded so that the text compares and
                // round-trips exactly. A missing key or value reads as null.
                object value = key == null ? null : key.GetValue(executable, null,
                    RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (value != null && !(value is string))
                    throw new IOException("The game's Windows compatibility setting is not text.");
                return (string)value;
            }
        }
        public void Write(string executable, string value) {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key))
                key.SetValue(executable, value, RegistryValueKind.String);
        }
    }

    /// <summary>
    /// Serialized form of pending.json and applied.json: the hashes are hex SHA-256 of the settings
    /// file, and ConfigBefore is null when the file did not exist.
    /// </summary>
    sealed class Intent {
        public int Schema { get; set; }
        public bool ConfigAbsent { get; set; }
        public string ConfigBefore { get; set; }
        public string ConfigAfter { get; set; }
        public string LayersBefore { get; set; }
        public string LayersAfter { get; set; }
        public string PreparedExecutable { get; set; }
        public bool DeferDpi { get; set; }
    }

    sealed class Paths {
        internal string Root, Exe, Config, State, Pending, Applied, Backup;
    }

    /// <summary>
    /// Rejects a root whose canonical form differs from its full path, which means it is
    /// redirected. It then checks the walk to every file this class touches.
    /// </summary>
    static Paths Resolve(string root) {
        string reason;
        string actual = FileSystemGuard.CanonicalRoot(root, out reason);
        if (actual == null || !string.Equals(actual, Path.GetFullPath(root).TrimEnd(
            Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new IOException(reason ?? "The client folder is redirected.");
        var result = new Paths {
            Root = actual,
            Exe = Path.Combine(actual, "WoW.exe"),
            Config = Path.Combine(actual, @"WTF\Config.wtf"),
            State = Path.Combine(InstallLock.DirectoryFor(actual), StateFolder)
        };
        result.Pending = Path.Combine(result.State, "pending.json");
        result.Applied = Path.Combine(result.State, "applied.json");
        result.Backup = Path.Combine(result.State, "Config.before.wtf");
        foreach (string path in new[] {result.Exe, result.Config, result.Pending, result.Applied, result.Backup}) {
            if (!FileSystemGuard.WalkIsClean(result.Root, path, out reason)) throw new IOException(reason);
        }
        return result;
    }

    /// <summary>
    /// Called before each write, so a folder that was redirected, or a game started from it, during
    /// setup stops the work.
    /// </summary>
    static void EnsureClosed(Paths paths) {
        Resolve(paths.Root);
        if (GameProcess.IsRunningFrom(paths.Root, out string reason))
            throw new IOException(reason ?? "Close WoW before changing rendering settings.");
    }

    /// <summary>
    /// A missing record reads as null. A record that is present but malformed throws, and is never
    /// silently ignored. It must have schema 1, a null ConfigBefore exactly when ConfigAbsent is
    /// set, well-formed hashes, and LayersAfter equal to ApplicationDpi(LayersBefore).
    /// </summary>
    static Intent ReadIntent(string path) {
        if (ReadFile(path, 16 * 1024) == null) return null;
        Intent parsed;
        string reason;
        if (!StrictJson.TryParseFile<Intent>(path, 16 * 1024L, 4, out parsed, out reason) ||
            parsed == null || parsed.Schema != 1 || (parsed.ConfigAbsent ?
            parsed.ConfigBefore != null : !Hashing.IsWellFormedSha256(parsed.ConfigBefore)) ||
            !Hashing.IsWellFormedSha256(parsed.ConfigAfter) ||
            parsed.LayersAfter == null || ApplicationDpi(parsed.LayersBefore) != parsed.LayersAfter)
            throw new IOException("The rendering setup record needs repair.");
        return parsed;
    }

    /// <summary>
    /// Returns null when the file or its directory does not exist. The size is checked before and
    /// after copying, because the file can grow while it is read.
    /// </summary>
    static byte[] ReadFile(string path, int maximum) {
        try {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                if (input.Length > maximum) throw new IOException("A rendering setup file exceeds its supported size.");
                using (var buffer = new MemoryStream()) {
                    input.CopyTo(buffer);
                    if (buffer.Length > maximum) throw new IOException("A rendering setup file grew while reading.");
                    return buffer.ToArray();
                }
            }
        } catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// Null in gives null out, so an absent file compares equal only to a null ConfigBefore.
    /// </summary>
    static string Hash(byte[] data) {
        return data == null ? null : Hashing.Sha256Bytes(data);
    }

    /// <summary>
    /// Exceptions of these kinds become a failure result; any other kind propagates to the caller.
    /// </summary>
    static bool Expected(Exception ex) {
        return ex is IOException || ex is UnauthorizedAccessException ||
            ex is System.Security.SecurityException || ex is ArgumentException;
    }
}
}
namespace Norrimex.Updater {

/// <summary>
/// Snapshot of one volume's free space, taken when Read runs and not refreshed afterwards.
/// </summary>
sealed class VisualVolume {
    internal readonly string Name, Identity;
    internal readonly long Free;
    internal VisualVolume(string name, string identity, long free) {
        Name = name; Identity = identity; Free = free;
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool GetVolumeNameForVolumeMountPoint(
        string root, System.Text.StringBuilder name, int length);

    internal static VisualVolume Read(string directory) {
        string reason;
        string actual = FileSystemGuard.CanonicalRoot(directory, out reason);
        if (actual == null) throw new System.IO.IOException(reason);
        var drive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(
            actual + System.IO.Path.DirectorySeparatorChar));
        var guid = new System.Text.StringBuilder(64);
        // Uses the volume's GUID name when the system returns one, and otherwise the drive root.
        // Two paths then count as one volume when their identities match.
        string identity = GetVolumeNameForVolumeMountPoint(
            drive.Name, guid, guid.Capacity) ? guid.ToString() : drive.Name;
        return new VisualVolume(drive.Name, identity, drive.AvailableFreeSpace);
    }

    /// <summary>
    /// A null other, such as a client volume that was never measured, is never the same volume.
    /// </summary>
    internal bool SameAs(VisualVolume other) {
        return other != null && string.Equals(Identity, other.Identity,
            System.StringComparison.OrdinalIgnoreCase);
    }
}

public sealed class VisualSpaceException : System.InvalidOperationException {
    const double MiB = 1024d * 1024d;

    /// <summary>
    /// Needed space rounds up and free space rounds down. For example, 1.5 MiB needed reads "2 MB"
    /// and 3.9 MiB free reads "3 MB".
    /// </summary>
    internal VisualSpaceException(VisualVolume volume, string purpose, long needed) : base(
        string.Format("Not enough free space on {0} for {1}. About {2:N0} MB needed, {3:N0} MB available.",
        volume.Name, purpose, System.Math.Ceiling(needed / MiB),
        System.Math.Floor(volume.Free / MiB))) { }
}

static class VisualInstallSpace {
    /// <summary>
    /// Example with unique names "a.txt", "b" and "c", 1024 changed bytes and 1 changed file: there
    /// are 16 buckets, giving 4096 + 256 + 528 + 13 + 16 = 4909 bytes. Duplicate names that differ
    /// only in case count once.
    /// </summary>
    internal static long ArchiveOverhead(
        System.Collections.Generic.IEnumerable<string> names, long changedBytes, int changedCount) {
        string[] unique = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Distinct(names,
            System.StringComparer.OrdinalIgnoreCase));
        int buckets = 4;
        while (buckets < unique.Length + 8) buckets *= 2;
        return checked(4096L + buckets * 16L + (unique.Length + 8L) * 48L +
            System.Linq.Enumerable.Sum(unique, name => checked((long)name.Length + 2)) +
            4L * (changedBytes / 512L + 2L * changedCount));
    }

    /// <summary>
    /// Checks the cache volume, and the game volume when the installed patch sits at
    /// Data/patch-3.MPQ under the game root. It returns at the first estimate that fits and throws
    /// VisualSpaceException otherwise.
    /// </summary>
    internal static void BeforeComposition(SharedPayloadCache cache, ValidatedManifest manifest,
        string selection, string installedPatch, long outputEstimate,
        System.Collections.Generic.IEnumerable<ValidatedGraphicsPayload> sources, IFileFetcher fetcher,
        System.Threading.CancellationToken cancel, long? clientPatchBytes = null) {
        var cacheVolume = cache.MeasureSpace(cache.DirectoryPath);
        // Payloads sharing a SHA-256 are counted once, using the first of each group.
        ValidatedGraphicsPayload[] unique = System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Select(System.Linq.Enumerable.GroupBy(sources,
                payload => payload.Sha256),
                group => System.Linq.Enumerable.First(group)));
        long cacheBytes = checked(outputEstimate +
            System.Linq.Enumerable.Sum(unique, payload => payload.Size));
        long clientExtraBytes = 0; VisualVolume clientVolume = null;
        // Without an explicit patch size, the output estimate stands in for the staged patch. An
        // explicit zero still triggers the client check.
        long stagedPatch = clientPatchBytes ?? outputEstimate;
        if (installedPatch != null && (stagedPatch > 0 || clientPatchBytes.HasValue)) {
            string gameRoot = System.IO.Directory.GetParent(System.IO.Path.GetFullPath(
                installedPatch))?.Parent?.FullName;
            if (gameRoot != null && string.Equals(System.IO.Path.GetFullPath(System.IO.Path.Combine(gameRoot,
                 "Data/patch-3.MPQ")), System.IO.Path.GetFullPath(installedPatch),
                 System.StringComparison.OrdinalIgnoreCase)) {
                clientVolume = cache.MeasureSpace(gameRoot);
                ValidatedManifest release = WorldGraphics.Apply(manifest, selection);
                ValidatedFile baseline = System.Linq.Enumerable.Single(release.Files, f =>
                    f.Path.Equals("Data/patch-3.MPQ", System.StringComparison.OrdinalIgnoreCase));
                var vault = new BackupVault(gameRoot);
                // The worst case allows 256 MiB of slack, the release minus the baseline patch,
                // the staged patch, and the vault's estimate for every file written or removed.
                long worstBackup = checked(256L * 1024 * 1024 + release.TotalBytes - baseline.Size +
                    stagedPatch + vault.EstimateBytes(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Concat(release.Files, release.ManagedRemovals),
                    file => file.Path)));
                // When the worst case fits on both volumes, adding it twice if they are the same
                // volume, the detailed plan is skipped.
                if (clientVolume.Free >= worstBackup && cacheVolume.Free >= cacheBytes +
                    (cacheVolume.SameAs(clientVolume) ? worstBackup : 0))
                    return;
                try {
                    // The patch file is reported as unchanged (the baseline hash) only when no
                    // patch is staged; otherwise a null hash marks it as changing.
                    UpdatePlan plan = UpdatePlanner.Plan(release, path =>
                        !path.Equals("Data/patch-3.MPQ", System.StringComparison.OrdinalIgnoreCase) ?
                            UpdateCoordinator.HashOnDisk(gameRoot, path,
                                System.Linq.Enumerable.FirstOrDefault(release.Files,
                                    f => f.Path.Equals(path, System.StringComparison.OrdinalIgnoreCase))) :
                            stagedPatch == 0 ? baseline.Sha256 : null);
                    long changed = stagedPatch > 0 ? stagedPatch - baseline.Size : 0;
                    // An empty plan needs no extra game-volume space. Otherwise the transaction's
                    // estimate is increased by the staged patch's growth over the baseline.
                    clientExtraBytes = plan.IsEmpty ? 0 : checked(
                        UpdateTransaction.SpaceNeeded(plan, vault, gameRoot, fetcher) + changed);
                } catch (System.Exception ex) when (ex is System.IO.InvalidDataException ||
                    ex is System.IO.IOException || ex is System.UnauthorizedAccessException) {
                    throw new System.InvalidOperationException(
                        "Could not check the game files for the visual install. " + ex.Message, ex);
                }
                if (clientVolume.Free < clientExtraBytes)
                    throw new VisualSpaceException(clientVolume, "the game update and backup", clientExtraBytes);
            }
        }
        // Game-update space is charged to the cache only when both sit on one volume.
        bool sameVolume = cacheVolume.SameAs(clientVolume);
        long cacheNeeded = checked(outputEstimate + (sameVolume ? clientExtraBytes : 0));
        long encodedNeeded = checked(cacheNeeded + System.Linq.Enumerable.Sum(
            unique, payload => payload.Size));
        // The full payload sizes are tried first; the per-payload figures from the cache are
        // computed only when those do not fit.
        if (encodedNeeded <= cacheVolume.Free) return;
        long additional = checked(cacheNeeded + System.Linq.Enumerable.Sum(unique,
                payload => cache.AdditionalVisualBytes(payload, fetcher, cancel)));
        if (additional > cacheVolume.Free)
            throw new VisualSpaceException(cacheVolume,
                sameVolume ? "the visual download, game update and backup" : "the visual download and assembly",
                additional);
    }

    /// <summary>
    /// Tracks the space left while an archive is written. available starts at 0, so the first
    /// BeforeWrite measures the volume, keeping archiveOverhead in reserve.
    /// </summary>
    internal sealed class AssemblyBudget {
        readonly SharedPayloadCache cache;
        readonly long archiveOverhead;
        long available;
        internal AssemblyBudget(SharedPayloadCache cache, long overhead) {
            this.cache = cache; archiveOverhead = overhead;
        }
        /// <summary>
        /// The volume is measured again only when the running balance runs short. If the raw size
        /// does not fit, the optional encodedBytes size is tried before throwing.
        /// </summary>
        internal void BeforeWrite(long bytes, System.Func<long> encodedBytes = null) {
            if (available < bytes) {
                var cacheVolume = cache.MeasureSpace(cache.DirectoryPath);
                available = cacheVolume.Free - archiveOverhead;
                if (available < bytes && encodedBytes != null) bytes = encodedBytes();
                if (available < bytes) throw new VisualSpaceException(cacheVolume,
                    "visual archive assembly", checked(bytes + archiveOverhead));
            }
            available -= bytes;
        }
    }
}

/// <summary>
/// Carries the withdrawn option names as a read-only copy taken at construction.
/// </summary>
public sealed class VisualOptionsWithdrawn : System.InvalidOperationException {
    public VisualOptionsWithdrawn(System.Collections.Generic.IEnumerable<string> options) : base(
        "The selected visual option is not available in this release.") {
        Options = new System.Collections.ObjectModel.ReadOnlyCollection<string>(
            System.Linq.Enumerable.ToList(options));
    }
    public System.Collections.Generic.IReadOnlyList<string> Options {
        get; private set;
    }
}
}
