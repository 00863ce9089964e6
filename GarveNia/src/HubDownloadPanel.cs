/*
 * Holds the exceptions and progress record used while downloading a client, and the rules for
 * naming and validating the folder a new client goes into. HubCopyProgress carries one progress
 * snapshot and exposes it under two sets of property names. HubClientDownloadIntent proposes the
 * first free default folder name under a parent directory, recognises such names, and checks that
 * a download request still matches the selected expansion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// Still catchable as InvalidOperationException by handlers that do not know this type.
    /// </summary>
    sealed class HubBusyException : InvalidOperationException
    {
        internal HubBusyException(string message) : base(message) { }
    }
    // A copy canceled before the client was attached: the downloaded files are
    // complete and still on disk, unusable until ordinary registration adds them.
    sealed class HubCopyKeptException : OperationCanceledException
    {
        /// <summary>
        /// The message carries the kept folder path, and Folder exposes it for the handler.
        /// </summary>
        internal HubCopyKeptException(string folder, CancellationToken cancel)
            : base("Copy canceled before registration. The files are at " + folder + ". " +
                   "Use Add client to connect this folder.", cancel)
        {
            Folder = folder;
        }
        internal string Folder { get; }
    }
    // The live copy phase for the panel.
    sealed record HubCopyProgress
    {
        internal HubCopyProgress(string phase, int? percent, string installStage = null,
            bool isRangeRetry = false, string installStep = null)
        {
            Phase = phase;
            Percent = percent;
            InstallStage = installStage;
            IsRangeRetry = isRangeRetry;
            InstallStep = installStep;
        }
        internal string Phase { get; set; }
        internal int? Percent { get; private set; }
        internal string InstallStage { get; }
        internal bool IsRangeRetry { get; }
        internal string InstallStep { get; }
        internal string CounterScope { get; set; }
        internal long? ObservedBytes { get; set; }
        // The install and setup-copy handlers read the same progress under their own names.
        internal string Step => InstallStage;
        internal bool Retrying => IsRangeRetry;
        internal string Text => Phase;
        internal int? PercentComplete => Percent;
        internal int Completed { get; set; }
        internal int Total { get; set; }
        internal int CurrentItem { get; set; }
    }
    static class HubClientDownloadIntent
    {
        /// <summary>
        /// Highest suffix both tried and accepted, so names run up to "Norrimex Vanilla 5001".
        /// </summary>
        private const int LastCopy = 5001;
        private static string DefaultName(string expansion)
        {
            // Any value other than "tbc" gets the Vanilla name; SuggestedFolder first passes its
            // value through GameExpansion.Require.
            return expansion == "tbc" ? "Norrimex TBC" : "Norrimex Vanilla";
        }
        internal static string SuggestedFolder(string parent, string expansion,
                                               IEnumerable<HubClient> clients)
        {
            string name = DefaultName(GameExpansion.Require(expansion));
            string root = FileSystemGuard.CanonicalRoot(parent, out var reason);
            // An unresolvable parent or one failing the ancestor check yields an empty suggestion,
            // as every refusal in this method does.
            if (root == null || !HubDiscovery.CleanAncestors(parent))
                return "";
            // The trailing separator makes prefix tests match whole segments, so C:\Games\A is not
            // taken as a parent of C:\Games\AB.
            string ancestorPrefix = root + Path.DirectorySeparatorChar;
            if (!HubDiscovery.CleanAncestors(ancestorPrefix))
                return "";
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var client in clients)
            {
                string prefix = Path.GetFullPath(client.Folder).TrimEnd(Path.DirectorySeparatorChar) +
                                Path.DirectorySeparatorChar;
                // A parent inside, or equal to, a registered client folder gets no suggestion.
                if (ancestorPrefix.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return "";
                // For a client below the parent, its first segment under the parent is marked
                // taken: parent C:\Games and client C:\Games\Norrimex Vanilla\Sub mark "Norrimex
                // Vanilla".
                if (prefix.StartsWith(ancestorPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    int next = prefix.IndexOf(Path.DirectorySeparatorChar, ancestorPrefix.Length);
                    owned.Add(prefix.Substring(ancestorPrefix.Length, next - ancestorPrefix.Length));
                }
            }
            // Names already taken by clients are skipped without touching the disk.
            for (int n = 1; n <= LastCopy; n++)
            {
                // The first candidate has no number, then "Norrimex Vanilla 2", "Norrimex Vanilla
                // 3", and so on.
                string candidate = n == 1 ? name : name + " " +
                    n.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (owned.Contains(candidate))
                    continue;
                string folder = Path.Combine(ancestorPrefix, candidate);
                try
                {
                    // Only a path HubLibrary reports as missing is returned; an IO or access error
                    // on any candidate ends the search with an empty suggestion rather than trying
                    // further names.
                    if (HubLibrary.PathIsMissing(folder))
                        return folder;
                }
                catch (IOException)
                {
                    return "";
                }
                catch (UnauthorizedAccessException)
                {
                    return "";
                }
            }
            return "";
        }
        internal static bool IsDefaultFolderName(string name)
        {
            foreach (var expansion in new[] { "vanilla", "tbc" })
            {
                string baseName = DefaultName(expansion);
                // The bare base name, in any letter case, is a default name.
                if (name.Equals(baseName, StringComparison.OrdinalIgnoreCase)) return true;
                if (!name.StartsWith(baseName + " ", StringComparison.OrdinalIgnoreCase))
                    continue;
                string number = name.Substring(baseName.Length + 1);
                int parsed;
                // NumberStyles.None rejects signs and whitespace, and the range starts at 2
                // because the first copy carries no number.
                if (!int.TryParse(number, System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out parsed) ||
                    parsed < 2 || parsed > LastCopy)
                    continue;
                // Suffixes are canonical: "02" must not alias the "2" copy.
                if (number == parsed.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    return true;
            }
            return false;
        }
        internal static string Require(string requested, string selected)
        {
            // The request must name an expansion and equal the current selection exactly, using an
            // ordinal, case-sensitive comparison.
            if (string.IsNullOrEmpty(requested) || requested != selected)
                throw new InvalidOperationException(
                    "The download belongs to a different expansion. Open Download again.");
            // Only "vanilla" and "tbc" pass, matching the two names DefaultName can produce.
            if (requested != "vanilla" && requested != "tbc")
                throw new InvalidOperationException(
                    "Client downloading is not available for this expansion yet.");
            return requested;
        }
    }
}
