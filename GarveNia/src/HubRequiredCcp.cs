using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// The Norrimex Control Panel add-on of one folder as file hashes, so a client can be compared
    /// with the local reference and given its exact files.
    /// </summary>
    internal sealed class HubRequiredCcp
    {
        private const string TocName = "NorrimexControlPanel.toc";
        private const string EntryName = "MCP.lua";
        // The add-on is a few dozen files; a folder far beyond that is not the add-on.
        private const int MaximumFiles = 4096;

        private readonly SortedDictionary<string, string> files;

        private HubRequiredCcp(SortedDictionary<string, string> files, string version)
        {
            this.files = files;
            Version = version;
        }

        /// <summary>
        /// Paths relative to the add-on folder with '/' separators, each with its SHA-256.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, string>> Files { get { return files; } }

        /// <summary>
        /// The toc's "## Version:" line, or the start of the content digest when it has none.
        /// </summary>
        internal string Version { get; }

        /// <summary>
        /// Null when the folder has no add-on. A reference copy must hold the toc and entry file; a
        /// client's incomplete copy is returned as found, so it reads as outdated. Progress is
        /// files done of files found.
        /// </summary>
        internal static HubRequiredCcp Read(string root, CancellationToken cancel, bool reference, Action<int, int> progress)
        {
            string folder = Resolve(root, HubReleasePolicy.CcpFolder);
            if (File.Exists(folder)) throw new IOException("A file blocks the Norrimex Control Panel folder.");
            if (!Directory.Exists(folder)) return null;
            var found = new List<string>();
            var pending = new Stack<string>();
            pending.Push(folder);
            while (pending.Count != 0)
            {
                cancel.ThrowIfCancellationRequested();
                string current = pending.Pop();
                string reason;
                if (!FileSystemGuard.WalkIsClean(root, current, out reason)) throw new IOException(reason);
                foreach (string child in Directory.GetDirectories(current)) pending.Push(child);
                found.AddRange(Directory.GetFiles(current));
                if (found.Count > MaximumFiles) throw new IOException("The Norrimex Control Panel folder holds too many files to check.");
            }
            var hashes = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            int done = 0;
            progress?.Invoke(0, found.Count);
            foreach (string file in found)
            {
                cancel.ThrowIfCancellationRequested();
                string reason;
                if (!FileSystemGuard.WalkIsClean(root, file, out reason)) throw new IOException(reason);
                string relative = file.Substring(folder.Length).TrimStart(Path.DirectorySeparatorChar)
                    .Replace(Path.DirectorySeparatorChar, '/');
                hashes[relative] = Hashing.Sha256File(file);
                progress?.Invoke(++done, found.Count);
            }
            if (reference && (!hashes.ContainsKey(TocName) || !hashes.ContainsKey(EntryName)))
                throw new IOException("The local Vanilla reference has an incomplete Norrimex Control Panel.");
            return new HubRequiredCcp(hashes, ReadVersion(Path.Combine(folder, TocName)) ?? "build " + Digest(hashes).Substring(0, 12));
        }

        /// <summary>
        /// The same files with the same content; path case is ignored as Windows ignores it.
        /// </summary>
        internal bool Matches(HubRequiredCcp other)
        {
            if (other == null || other.files.Count != files.Count) return false;
            foreach (KeyValuePair<string, string> entry in files)
            {
                string hash;
                if (!other.files.TryGetValue(entry.Key, out hash) || !string.Equals(hash, entry.Value, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Copies these files from sourceRoot's add-on into a new staged folder. Each copy must hash
        /// to what was read, so a source changed since Read is refused.
        /// </summary>
        internal void CopyFrom(string sourceRoot, string staged, CancellationToken cancel)
        {
            string folder = Resolve(sourceRoot, HubReleasePolicy.CcpFolder);
            if (Directory.Exists(staged) || File.Exists(staged)) throw new IOException("The staged Norrimex Control Panel folder already exists.");
            Directory.CreateDirectory(staged);
            foreach (KeyValuePair<string, string> entry in files)
            {
                cancel.ThrowIfCancellationRequested();
                string source = Resolve(sourceRoot, HubReleasePolicy.CcpFolder + "/" + entry.Key);
                string target = Path.Combine(staged, entry.Key.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target);
                if (!string.Equals(Hashing.Sha256File(target), entry.Value, StringComparison.OrdinalIgnoreCase))
                    throw new IOException("The local Vanilla source changed while it was being copied.");
                // A read-only flag from the source would block a later rollback delete.
                File.SetAttributes(target, File.GetAttributes(target) & ~FileAttributes.ReadOnly);
            }
        }

        private static string Resolve(string root, string relative)
        {
            string path, reason;
            if (!SafePath.TryResolve(root, relative, out path, out reason) || !FileSystemGuard.WalkIsClean(root, path, out reason))
                throw new IOException(reason ?? "The Norrimex Control Panel path is linked or outside its folder.");
            return path;
        }

        private static string ReadVersion(string toc)
        {
            if (!File.Exists(toc)) return null;
            string version = null;
            foreach (string raw in File.ReadAllLines(toc))
            {
                string line = raw.Trim();
                if (!line.StartsWith("##", StringComparison.Ordinal)) continue;
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                // A later Version line wins, as the game reads it.
                if (string.Equals(line.Substring(2, colon - 2).Trim(), "Version", StringComparison.OrdinalIgnoreCase)
                    && line.Substring(colon + 1).Trim().Length != 0)
                    version = line.Substring(colon + 1).Trim();
            }
            return version;
        }

        private static string Digest(SortedDictionary<string, string> hashes)
        {
            return Hashing.Sha256Bytes(System.Text.Encoding.UTF8.GetBytes(
                string.Join("\n", hashes.Select(entry => entry.Key.ToLowerInvariant() + " " + entry.Value.ToLowerInvariant()))));
        }
    }
}
