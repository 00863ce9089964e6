using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Norrimex.Updater
{
    public static class PathBudget
    {
        /// <summary>
        /// The longest absolute path the launcher lets the CLR's file APIs
        /// operate on.
        /// </summary>
        public const int Limit = 258;

        /// <summary>The longest directory a path may have beneath it.</summary>
        public const int DirectoryLimit = 246;

        /// <summary>What the game may put at its own root.</summary>
        public const int RootReserve = 130;

        /// <summary>The longest backup identifier the vault check allows for.</summary>
        private const string LongestId = "0001_2026-09-08_1420";

        /// <summary>
        /// The room a backed-up copy of an entry needs beyond its own
        /// root-relative path inside the vault.
        /// </summary>
        private static readonly int VaultOverhead =
            "Norrimex Backups".Length + 1 + LongestId.Length + 1;  // 38

        /// <summary>Whether an absolute path fits under the CLR's limit.</summary>
        public static bool Fits(string fullPath)
        {
            // An empty path never fits.
            if (string.IsNullOrEmpty(fullPath)) return false;

            if (fullPath.Length > Limit) return false;

            // ...and its directory must stay within DirectoryLimit, which
            // also bounds every file created directly inside one.
            string directory = Path.GetDirectoryName(fullPath);
            // A path with no directory part, such as a bare root, is judged on total length alone.
            return string.IsNullOrEmpty(directory) || directory.Length <= DirectoryLimit;
        }

        /// <summary>
        /// A single message for a root too deep to carry the vault at all,
        /// or null when long file names have room to work.
        /// </summary>
        public static string RootHasRoom(string root)
        {
            if (string.IsNullOrEmpty(root)) return null;
            // A trailing separator is trimmed, so the root is measured the same with or without
            // it.
            string name = root.TrimEnd(Path.DirectorySeparatorChar);
            // 130 for the game and 38 for the vault leave 90 characters of the 258 limit for the
            // root name.
            return name.Length + RootReserve + VaultOverhead <= Limit
                ? null
                : "this folder's name is very long, which leaves little "
                  + "room for the game's own files; if the update fails on a "
                  + "file name, moving the game somewhere shorter will fix it";
        }

        /// <summary>
        /// The first path, longest first, that the plan or its transaction
        /// markers would make too long to operate on, or null.
        /// </summary>
        public static string FirstPathTooLong(string installRoot,
                                              UpdatePlan plan,
                                              string transactionDirectory)
        {
            if (plan == null || string.IsNullOrEmpty(installRoot)) return null;

            // Paths are checked longest first, so the one returned is the worst offender.
            foreach (string relative in Longest(plan))
            {
                string staged = Path.Combine(installRoot, relative);
                if (!Fits(staged)) return relative;

                // The vault copy adds 38 characters, so any staged path over 220 characters is
                // refused here.
                if (staged.Length + VaultOverhead > Limit
                    || !Fits(Path.Combine(installRoot, "Norrimex Backups",
                                          LongestId, relative)))
                    return relative;
            }

            if (!string.IsNullOrEmpty(transactionDirectory))
            {
                // Only the marker names are checked. A marker that is too long is returned as a
                // full path, while plan entries are returned as relative paths.
                foreach (string marker in new[] { "intent.json.pending",
                                                  "r0000.ready" })
                {
                    string candidate = Path.Combine(transactionDirectory, marker);
                    if (!Fits(candidate)) return candidate;
                }
            }

            return null;
        }

        private static IEnumerable<string> Longest(UpdatePlan plan)
        {
            return plan.PathsTheUpdateWillWrite()
                       .OrderByDescending(p => p == null ? 0 : p.Length)
                       .ThenBy(p => p, StringComparer.Ordinal);
        }
    }
}
