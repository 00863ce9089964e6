/*
 * Decides whether a plan repairs a top-level patch archive, and deletes the client's WDB cache
 * folder, plus its Cache folder on a TBC install. ClearFolder resolves the folder under the
 * install root, walks it depth-first into lists of files and folders, deletes the files, and then
 * deletes the folders deepest first. Check runs before the walk, on every entry, and again before
 * each deletion, so a game started part-way through or a link appearing anywhere stops the clear
 * with an IOException.
 */
namespace Norrimex.Updater {
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;

  public static class GameCache {
    // True when the plan repairs a top-level Data/patch-*.MPQ archive.
    internal static bool PatchChanged(IEnumerable<IntentAction> actions) {
      // Example: Data/patch-2.MPQ matches, but Data/enUS/patch-enUS-2.MPQ fails because a slash
      // follows the Data/ prefix. The path match ignores case, while Kind and Policy must match
      // exactly.
      return actions.Any(action => action.Kind == PlannedActionKind.Fetch
        && action.Policy == "repair"
        && action.Path.StartsWith("Data/patch-", StringComparison.OrdinalIgnoreCase)
        && action.Path.EndsWith(".MPQ", StringComparison.OrdinalIgnoreCase)
        && action.Path.IndexOf('/', "Data/".Length) < 0);
    }

    public static void ClearWdb(string installRoot) {
      ClearFolder(installRoot, "WDB");
    }

    // Run after a patch: WDB is always cleared, and the Cache folder as well on a TBC client.
    public static void ClearAfterPatch(string installRoot) {
      ClearWdb(installRoot);
      if (InstallScan.DetectExpansion(installRoot) == GameExpansion.Tbc) ClearFolder(installRoot, "Cache");
    }

    // A missing folder is success: a first launch has no WDB yet, and a fresh install needs none of the rest.
    static void ClearFolder(string installRoot, string cacheName) {
      string path, reason;
      string root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
      if (!SafePath.TryResolve(root, cacheName, out path, out reason)) {
        throw new IOException(reason);
      }
      Check(root, path);
      if (!Directory.Exists(path)) {
        // A file sitting at the cache's path is an error rather than a success, since it cannot be
        // cleared as a folder.
        if (File.Exists(path)) throw new IOException("A file blocks the client's " + cacheName + " cache folder.");
        return;
      }
      if (ClientPreparationWrites.Tracks(path)) {
        throw new IOException("A game cache appeared in the new installation. Its contents were preserved.");
      }

      var files = new List<string>();
      var folders = new List<string>();
      var pending = new Stack<string>();
      pending.Push(path);
      while (pending.Count > 0) {
        var folder = pending.Pop();
        Check(root, folder);
        folders.Add(folder);
        foreach (var entry in Directory.GetFileSystemEntries(folder)) {
          Check(root, entry);
          // Subfolders go onto the stack and are visited later, so each parent is added to folders
          // before its children.
          if ((File.GetAttributes(entry) & FileAttributes.Directory) != 0) pending.Push(entry);
          else files.Add(entry);
        }
      }
      foreach (var file in files) {
        Check(root, file);
        RemoveReadOnly(file);
        File.Delete(file);
      }
      // Runs in reverse, so each folder is deleted after every folder found beneath it;
      // Directory.Delete fails on a folder that is not empty.
      for (int i = folders.Count - 1; i >= 0; i--) {
        Check(root, folders[i]);
        RemoveReadOnly(folders[i]);
        Directory.Delete(folders[i]);
      }
    }

    static void Check(string root, string path) {
      string reason;
      if (GameProcess.IsRunningFrom(root, out reason)) throw new IOException(reason ?? "Close this client's game window before clearing WDB.");
      if (!FileSystemGuard.WalkIsClean(root, path, out reason)) {
        throw new IOException(reason ?? "The client's WDB cache contains a junction or a link.");
      }
    }

    /// <summary>
    /// Clears only the read-only bit and keeps the other attributes, since File.Delete refuses a
    /// read-only file.
    /// </summary>
    static void RemoveReadOnly(string path) {
      var attributes = File.GetAttributes(path);
      if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
    }
  }
}
