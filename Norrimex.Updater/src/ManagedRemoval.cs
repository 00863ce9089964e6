/*
 * Moves a managed file out of the game folder into a holding directory under a random ".retired"
 * name, after checking that its path is on the approved list. IsManagedPath decides which paths
 * qualify. Retire checks that path again, confirms the file on disk has the expected size and
 * SHA-256, and refuses while the game runs. It then optionally backs the file up, moves it, and
 * hashes the moved copy.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Norrimex.Updater {
internal static class ManagedRemoval {
    internal const string Policy = "remove";
    internal const string MinimumVersion = "1.1.56.0";

    /// <summary>
    /// Accepts world graphics paths and files inside the control panel add-on folder, except that
    /// folder's .toc file and MCP.lua, which are never eligible.
    /// </summary>
    internal static bool IsManagedPath(string path) {
        string reason;
        return SafePath.IsAcceptableRelativePath(path, out reason)
            && (WorldGraphics.IsPath(path)
                || (path.StartsWith("Interface/AddOns/NorrimexControlPanel/", StringComparison.OrdinalIgnoreCase)
                    && !path.Equals("Interface/AddOns/NorrimexControlPanel/NorrimexControlPanel.toc", StringComparison.OrdinalIgnoreCase)
                    && !path.Equals("Interface/AddOns/NorrimexControlPanel/MCP.lua", StringComparison.OrdinalIgnoreCase)));
    }

    internal static bool Retire(string root, string directory, IntentAction action, long generation,
        bool captureBackup = true, bool discardVerifiedClaim = false) {
        string target, reason;
        if (!IsManagedPath(action.Path) || !SafePath.TryResolve(root, action.Path, out target, out reason))
            throw new IOException("An unapproved managed removal was refused.");
        if (!FileSystemGuard.WalkIsClean(root, target, out reason)
            || !FileSystemGuard.WalkIsClean(root, directory, out reason))
            throw new IOException(reason);
        // A file that is already gone counts as retired, while a file whose size or hash differs
        // returns false and is left in place.
        if (!File.Exists(target)) return true;
        using (var original = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
        using (var sha = SHA256.Create()) {
            if (original.Length != action.Size
                || !Hashing.ConstantTimeEquals(Hashing.ToHex(sha.ComputeHash(original)), action.Sha256))
                return false;
            if (GameProcess.IsRunningFrom(root, out reason))
                throw new IOException(reason ?? "Close World of Warcraft first.");
            if (captureBackup)
                new BackupVault(root).Capture(new[] { action.Path }, generation, DateTime.UtcNow);
            // The walk and game checks run again after the backup because either may change while
            // the backup is being taken.
            if (!FileSystemGuard.WalkIsClean(root, target, out reason) || GameProcess.IsRunningFrom(root, out reason))
                throw new IOException(reason ?? "The game folder changed while removing a managed file.");
            string retired = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".retired");
            File.Move(target, retired);
            // Hashing the moved copy catches a file replaced between the first hash and the move;
            // the move is undone only if nothing has since taken the original path.
            if (new FileInfo(retired).Length != action.Size || Hashing.Sha256File(retired) != action.Sha256) {
                if (!File.Exists(target)) File.Move(retired, target);
                throw new IOException("The managed file changed while it was being retired.");
            }
            // Without discardVerifiedClaim the retired copy stays in the directory for the caller.
            if (discardVerifiedClaim) File.Delete(retired);
            return true;
        }
    }
}
}
