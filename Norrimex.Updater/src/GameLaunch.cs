/*
 * Starts the game executable from a folder checked earlier, after confirming that the folder still
 * resolves to the same path and that the route to WoW.exe holds no links. The public overloads all
 * lead to TryStartCore; they differ in whether the preference step runs and whether the started
 * Process is handed back or disposed.
 */
namespace Norrimex.Updater {
  using System;
  using System.Diagnostics;
  using System.IO;

  public static class GameLaunch {
    public const string GameExe = "WoW.exe";

    public static bool TryStart(string verifiedRoot, out string reason) {
      string note;
      return TryStart(verifiedRoot, out reason, out note);
    }

    // `note` carries why the client's preferences were not prepared. Whether the game started is the return
    // value alone.
    public static bool TryStart(string verifiedRoot, out string reason, out string note) {
      Process ignored;
      bool started = TryStart(verifiedRoot, out reason, out note, out ignored);
      // This overload hands back no process, so its handle is released here; the game itself keeps
      // running.
      if (ignored != null) ignored.Dispose();
      return started;
    }

    public static bool TryStart(string verifiedRoot, out string reason, out string note, out Process process) {
      return TryStartCore(verifiedRoot, true, out reason, out note, out process);
    }

    public static bool TryStartPrepared(string verifiedRoot, out string reason, out string note, out Process process) {
      return TryStartCore(verifiedRoot, false, out reason, out note, out process);
    }

    static bool TryStartCore(string verifiedRoot, bool applyPreferences, out string reason, out string note, out Process process) {
      reason = null; note = null; process = null;
      if (string.IsNullOrEmpty(verifiedRoot)) { reason = "no folder has been verified, so there is nothing to start"; return false; }

      // The folder is re-resolved immediately before the start; if it no longer resolves to the verified text,
      // the launch stops here with a reason.
      string root = FileSystemGuard.CanonicalRoot(verifiedRoot, out reason);
      if (root == null) return false;
      // Compared ignoring case and trailing separators, so C:\Games\WoW\ matches c:\games\wow; a
      // folder that has since become a link resolves to its target and fails.
      if (!string.Equals(root.TrimEnd(Path.DirectorySeparatorChar), verifiedRoot.TrimEnd(Path.DirectorySeparatorChar),
                         StringComparison.OrdinalIgnoreCase)) {
        reason = "this folder is no longer the one the launcher checked, so nothing was started";
        return false;
      }

      // Require the complete route to the game executable to remain ordinary filesystem objects.
      string exe;
      if (!SafePath.TryResolve(root, GameExe, out exe, out reason)) return false;
      if (!FileSystemGuard.WalkIsClean(root, exe, out reason)) {
        reason = reason ?? "a folder in the game directory is a link";
        return false;
      }
      if (!File.Exists(exe)) { reason = "there is no WoW.exe in this folder any more"; return false; }

      string attention;
      // A failed preference step only fills note; the launch still goes ahead.
      if (applyPreferences && !GamePreferences.ApplyBeforeLaunch(root, out attention)) note = attention;

      // The working directory is the install root, and with UseShellExecute off the executable is
      // run directly.
      var start = new ProcessStartInfo {
        FileName = exe,
        UseShellExecute = false,
        WorkingDirectory = root
      };
      try {
        process = Starter(start);
      } catch (Exception exception) {
        reason = "the game could not be started: " + exception.Message;
        return false;
      }
      return true;
    }

    /// <summary>
    /// Every start goes through this replaceable delegate, which defaults to Process.Start.
    /// </summary>
    internal static Func<ProcessStartInfo, Process> Starter = Process.Start;
  }
}
