using System;
using System.Collections.Generic;
using System.IO;

namespace Norrimex.Updater
{
    /// <summary>
    /// Where the bootstrap that owns this update lives, and whether the process
    /// trying to own it should.
    /// </summary>
    public static class HandoffOrigin
    {
        /// <summary>
        /// The installed bootstrap, always in `componentPath`'s own directory.
        /// </summary>
        public static string BootstrapBeside(string componentPath)
        {
            // An empty path yields null rather than throwing.
            if (string.IsNullOrEmpty(componentPath)) return null;
            try
            {
                string directory = Path.GetDirectoryName(Path.GetFullPath(componentPath));
                // A path that has no parent, such as a drive root, yields null.
                return string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, "NorrimexBootstrap.exe");
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Whether this running program is the launcher installed in the
        /// folder it would update.
        /// </summary>
        public static bool IsInstalledLauncher(string componentPath, string installRoot, out string reason)
        {
            reason = null;
            if (string.IsNullOrEmpty(componentPath))
            {
                reason = "the running launcher could not identify itself";
                return false;
            }
            // CanonicalRoot sets reason itself when it fails.
            string root = FileSystemGuard.CanonicalRoot(installRoot, out reason);
            if (root == null) return false;
            // Only the exact GarveNia.exe directly in the install root qualifies.
            if (!SamePath(componentPath, Path.Combine(root, "GarveNia.exe")))
            {
                reason = "this launcher is not the one installed in the folder it would update, so it speaks for nothing here";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether a handoff file describes the process that found it: the
        /// install folder, the running program's folder and every path the
        /// handoff names must agree with where the launcher keeps them.
        /// </summary>
        public static bool Agrees(LauncherHandoff handoff, string handoffPath, string installRoot, string componentPath, out string reason)
        {
            reason = null;
            if (handoff == null) { reason = "there is no handoff to check"; return false; }
            if (string.IsNullOrEmpty(componentPath)) { reason = "the running program could not identify itself"; return false; }

            string root = FileSystemGuard.CanonicalRoot(installRoot, out reason);
            if (root == null) return false;
            string named = FileSystemGuard.CanonicalRoot(handoff.InstallRoot, out reason);
            // This message replaces the one CanonicalRoot gave for the handoff's folder.
            if (named == null) { reason = "the handoff names an install folder that cannot be used"; return false; }
            if (!FileSystemGuard.SameDirectory(named, root)) { reason = "the handoff belongs to a different installation"; return false; }

            string folder;
            try { folder = Path.GetDirectoryName(Path.GetFullPath(componentPath)); }
            catch (Exception) { reason = "the running program's own path cannot be used"; return false; }
            // The program must sit directly in the install root, not in a subfolder of it.
            if (folder == null || !FileSystemGuard.SameDirectory(folder, root))
            { reason = "the running program is not in the installation it is updating"; return false; }

            // Every path the handoff offers must be exactly where the launcher
            // itself keeps it, not somewhere the handoff chose.
            string state = LauncherSelfUpdate.StateDirectory(root);
            // The target is built from folder, which equals root after the check above. The
            // handoff file itself must also be the one in the state folder.
            var expected = new[]
            {
                new { Name = "target", Given = handoff.TargetPath, Want = Path.Combine(folder, "GarveNia.exe") },
                new { Name = "staged", Given = handoff.StagedPath, Want = Path.Combine(state, "GarveNia.new") },
                new { Name = "backup", Given = handoff.BackupPath, Want = Path.Combine(state, "previous", "GarveNia.exe") },
                new { Name = "ack", Given = handoff.AckPath, Want = Path.Combine(state, "started.ack") },
                new { Name = "phase", Given = handoff.PhasePath, Want = Path.Combine(state, "bootstrap-phase.json") },
                new { Name = "handoff", Given = handoffPath, Want = Path.Combine(state, "handoff.json") }
            };
            foreach (var check in expected)
                if (!SamePath(check.Given, check.Want))
                { reason = "the handoff's " + check.Name + " path is not where the launcher keeps it"; return false; }

            // Neither the state folder nor its backup folder may be a junction
            // or a symbolic link, and a failed probe is refused as well.
            foreach (string probe in new[] { state, Path.Combine(state, "previous") })
            {
                bool junction = FileSystemGuard.IsReparsePoint(probe, out reason);
                // A probe that reports a reason is treated as a refusal, even if it did not find a
                // reparse point.
                if (reason != null) { reason = "the launcher state folder is a junction or a link, so it is refused"; return false; }
                if (junction) { reason = "the launcher state folder is a junction or a link, so it is refused"; return false; }
            }
            // On success the reason is always null, whatever earlier probes left in it.
            reason = null;
            return true;
        }

        /// <summary>
        /// Whether two paths name the same file, comparing their nearest
        /// existing ancestor directories and the remaining path below them.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            try
            {
                if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
                string fullA = Path.GetFullPath(a);
                string fullB = Path.GetFullPath(b);
                string firstTail, secondTail;
                // The file name itself always goes into the tail, so paths that do not exist yet
                // can still be compared. For example, "C:\G\state\a.new" with state missing gives
                // the ancestor "C:\G" and the tail "state\a.new".
                string firstRoot = ExistingAncestor(fullA, out firstTail);
                string secondRoot = ExistingAncestor(fullB, out secondTail);
                if (firstRoot == null || secondRoot == null) return false;
                if (!FileSystemGuard.SameDirectory(firstRoot, secondRoot)) return false;
                // The tails are compared ignoring case, and any ".." was already resolved by
                // GetFullPath.
                return string.Equals(firstTail, secondTail, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Returns null when no ancestor exists, for example on a missing drive. SamePath then
        /// answers false.
        /// </summary>
        private static string ExistingAncestor(string full, out string tail)
        {
            tail = null;
            var parts = new List<string>();
            string current = full;
            while (true)
            {
                string parent = Path.GetDirectoryName(current);
                // At a root, GetDirectoryName gives null or a string that is not shorter, which
                // ends the walk.
                if (string.IsNullOrEmpty(parent) || parent.Length >= current.Length) return null;
                parts.Insert(0, Path.GetFileName(current));
                if (Directory.Exists(parent))
                {
                    tail = string.Join(Path.DirectorySeparatorChar.ToString(), parts.ToArray());
                    return parent;
                }
                current = parent;
            }
        }
    }
}
