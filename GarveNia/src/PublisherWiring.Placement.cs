/*
 * Chooses default publisher folders by searching the filesystem for one workspace and then
 * pointing each release slot at its usual subfolder. DefaultRoots supplies starting folders, and
 * Bases widens them to their ancestors. FillEmpty sets a workspace only when exactly one candidate
 * qualifies, then fills the launcher, executable, patch, addons and graphics folders under that
 * workspace's release folder. SelectWorkspace clears the derived folders so FillEmpty rebuilds
 * them for a chosen workspace, and Same lets callers tell whether filling changed anything.
 * Filesystem and path errors count as "not valid" and are not thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    internal static class HubPublisherFolders
    {
        /// <summary>
        /// The sequence is lazy, so no drive is probed until the caller iterates it. The app base
        /// and current directories always come first; if GetDrives throws IOException, the sequence
        /// ends after those two.
        /// </summary>
        internal static IEnumerable<string> DefaultRoots()
        {
            yield return AppDomain.CurrentDomain.BaseDirectory;
            yield return Environment.CurrentDirectory;
            DriveInfo[] drives;
            try { drives = DriveInfo.GetDrives(); } catch (IOException) { yield break; }
            foreach (DriveInfo drive in drives)
            {
                string root = null;
                // A drive that throws while its type or readiness is read is skipped, because root
                // stays null; the loop goes on to the next drive.
                try { if (drive.DriveType == DriveType.Fixed && drive.IsReady) root = drive.RootDirectory.FullName; }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { }
                if (root != null) yield return root;
            }
        }
        /// <summary>
        /// Assigns only to the result of saved.Copy(). The workspace is chosen only while it is
        /// blank, and a folder is replaced only when it is blank or outside the release area.
        /// </summary>
        internal static HubPublisherSettings FillEmpty(HubPublisherSettings saved, IEnumerable<string> roots)
        {
            HubPublisherSettings settings = saved.Copy();
            // Materialised once, so the directory guards and ancestor walks run a single time
            // before Unique probes the candidates.
            string[] bases = Bases(roots).ToArray();
            // Each base and its nested launcher path are candidates. Unique returns null for zero
            // or for two or more matches, so a workspace found under two drives leaves the blank
            // value in place.
            if (string.IsNullOrWhiteSpace(settings.Workspace))
                settings.Workspace = Unique(bases.SelectMany(p => new[] { p,
                    Path.Combine(p, "Vanilla", "Code", "nexus-launcher") }), Workspace) ?? settings.Workspace;
            // Stops with every folder untouched if the workspace is missing, fails the directory
            // checks, or HubPublisher.IsConfigured rejects the settings.
            if (!Valid(settings.Workspace, () => HubPublisher.IsConfigured(settings))) return settings;
            string release = Path.Combine(settings.Workspace, "release");
            foreach (string game in new[] { "vanilla", "tbc" })
                foreach (string kind in new[] { "launcher", "exe", "patch", "addons" })
                {
                    // For tbc, the executable, patch and addons folders go under release/tbc,
                    // while the launcher is shared. For example, tbc + patch gives
                    // <workspace>/release/tbc/patch, and tbc + launcher gives
                    // <workspace>/release/launcher, the same slot vanilla fills.
                    string folder = Path.Combine(game == "tbc" && kind != "launcher"
                        ? Path.Combine(release, "tbc") : release, kind);
                    string current = settings.Folder(kind, game);
                    // A folder that does not exist is stored as "" rather than as a path, so the
                    // settings never point at a missing directory.
                    if (string.IsNullOrWhiteSpace(current) || !InsideRelease(settings, current))
                        settings.SetFolder(kind, Valid(folder, () => true) ? folder : "", game);
                }
            string graphics = Path.Combine(release, "graphics");
            // Becomes "" when published graphics are in use or when release/graphics has no
            // bundle.json that is a plain file.
            if (string.IsNullOrWhiteSpace(settings.GraphicsBundle) || !InsideRelease(settings, settings.GraphicsBundle))
                settings.GraphicsBundle = !settings.GraphicsUsePublished
                    && Valid(graphics, () => PlainFile(Path.Combine(graphics, "bundle.json"))) ? graphics : "";
            return settings;
        }
        /// <summary>
        /// SourceClient, TbcSourceClient and GraphicsUsePublished are kept. Because the workspace
        /// is no longer blank, FillEmpty skips the search and only validates this workspace before
        /// filling the cleared folders.
        /// </summary>
        internal static HubPublisherSettings SelectWorkspace(HubPublisherSettings saved, string workspace)
        {
            HubPublisherSettings settings = saved.Copy();
            settings.Workspace = workspace;
            settings.LauncherFolder = settings.ExecutableFolder = settings.PatchFolder =
                settings.AddonsFolder = settings.GraphicsBundle = "";
            settings.TbcExecutableFolder = settings.TbcPatchFolder = settings.TbcAddonsFolder = "";
            return FillEmpty(settings, new[] { workspace });
        }
        /// <summary>
        /// Compares twelve fields with ordinal, case-sensitive string equality, so paths that
        /// differ only in letter case count as different; any setting not listed is ignored.
        /// </summary>
        internal static bool Same(HubPublisherSettings first, HubPublisherSettings second)
        {
            return first.Workspace == second.Workspace && first.SourceClient == second.SourceClient
                && first.TbcSourceClient == second.TbcSourceClient && first.GraphicsBundle == second.GraphicsBundle
                && first.GraphicsUsePublished == second.GraphicsUsePublished
                && first.LauncherFolder == second.LauncherFolder && first.ExecutableFolder == second.ExecutableFolder
                && first.PatchFolder == second.PatchFolder && first.AddonsFolder == second.AddonsFolder
                && first.TbcExecutableFolder == second.TbcExecutableFolder
                && first.TbcPatchFolder == second.TbcPatchFolder && first.TbcAddonsFolder == second.TbcAddonsFolder;
        }
        /// <summary>
        /// Adds each root and up to seven ancestors, eight levels in all, deduplicated without
        /// regard to case. For example, C:\a\b yields C:\a\b, C:\a and C:\. A root that fails
        /// GuardDirectory or cannot be normalised is skipped, and the others are still used.
        /// </summary>
        private static IEnumerable<string> Bases(IEnumerable<string> roots)
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots.Where(p => !string.IsNullOrWhiteSpace(p)))
                try
                {
                    HubPublisher.GuardDirectory(root);
                    string folder = Path.GetFullPath(root);
                    for (int levels = 0; folder != null && levels < 8; levels++, folder = Path.GetDirectoryName(folder))
                        result.Add(folder);
                }
                catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                    || error is ArgumentException || error is NotSupportedException) { }
            return result;
        }
        private static string Unique(IEnumerable<string> candidates, Func<string, bool> valid)
        {
            // Take(2) is enough to tell one match from several, and it stops probing further
            // folders once two have matched.
            string[] matches = candidates.Distinct(StringComparer.OrdinalIgnoreCase).Where(valid).Take(2).ToArray();
            return matches.Length == 1 ? matches[0] : null;
        }
        private static bool Workspace(string folder)
        {
            // Both marker files must exist as plain files, not reparse points, inside a folder
            // that passes Valid.
            return Valid(folder, () => PlainFile(Path.Combine(folder, "Norrimex.sln"))
                && PlainFile(Path.Combine(folder, "tools", "publisher-console.ps1")));
        }
        private static bool InsideRelease(HubPublisherSettings settings, string folder)
        {
            try { return HubPublisher.IsStagingFolder(settings, folder); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                || error is ArgumentException || error is NotSupportedException) { return false; }
        }
        private static bool PlainFile(string path)
        {
            return File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
        /// <summary>
        /// GuardDirectory, the existence test and the caller's check all run inside the try, so one
        /// of the four caught exception types from any of them yields false.
        /// </summary>
        private static bool Valid(string folder, Func<bool> check)
        {
            try { HubPublisher.GuardDirectory(folder); return Directory.Exists(folder) && check(); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException
                || error is ArgumentException || error is NotSupportedException) { return false; }
        }
    }
}
