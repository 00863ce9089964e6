/*
 * Decides whether the game client may be using an install folder, and holds file handles while
 * settings are copied into it. IsRunningFrom first asks the Probe delegate. By default Probe lists
 * processes under each known client name and checks whether a process's main module lies under the
 * folder. If some matching process cannot be placed, write opens on the client files decide
 * instead. SettingsCopyFiles scans and verifies the layout while holding handles, then passes
 * itself into the same check so files it holds exclusively are not mistaken for files in use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Norrimex.Updater
{
    public static class GameProcess
    {
        /// <summary>
        /// Result of one probe. Running means a process was found under the folder or the check
        /// could not be done. Unidentified means some matching process could not be located, so the
        /// file fallback must decide.
        /// </summary>
        internal struct ProbeAnswer
        {
            public bool Running;
            public bool Unidentified;
            public string Reason;

            public static ProbeAnswer No()
            {
                return new ProbeAnswer();
            }

            public static ProbeAnswer Yes(string reason)
            {
                return new ProbeAnswer { Running = true, Reason = reason };
            }
        }

        /// <summary>
        /// ClientFiles derives one .exe from each name here, so adding a name also adds its
        /// executable to the in-use and copy checks.
        /// </summary>
        static readonly string[] Names = { "WoW", "WoW - Copy", "VanillaFixes", "WoWFoV", "SuperWoW" };

        static readonly string[] ClientFiles = Names.Select(name => name + ".exe").Concat(new[] { "Data/patch-3.MPQ" }).ToArray();

        /// <summary>
        /// Every IsRunningFrom overload goes through this field, so reassigning it within the
        /// assembly replaces the process check but keeps the file fallback.
        /// </summary>
        internal static Func<string, ProbeAnswer> Probe = Enumerate;

        public static bool IsRunningFrom(string installRoot)
        {
            string reason;
            return IsRunningFrom(installRoot, out reason);
        }

        public static bool IsRunningFrom(string installRoot, out string reason)
        {
            return IsRunningFrom(installRoot, out reason, null, null);
        }

        /// <summary>
        /// executable and patch are writable streams the caller already holds, so the write-open
        /// test skips the files they point at.
        /// </summary>
        internal static bool IsRunningFrom(string installRoot, out string reason, FileStream executable, FileStream patch)
        {
            return IsRunningFrom(installRoot, out reason, executable, patch, null);
        }

        private static bool IsRunningFrom(
            string installRoot,
            out string reason,
            FileStream executable,
            FileStream patch,
            SettingsCopyFiles copy)
        {
            // The file fallback runs only when the probe found nothing but could not place some
            // process. It overwrites reason, so a false result leaves reason null.
            var answer = Probe(installRoot);
            reason = answer.Reason;
            return answer.Running ||
                answer.Unidentified && ClientFilesMayBeInUse(installRoot, out reason, executable, patch, copy);
        }

        static ProbeAnswer Enumerate(string installRoot)
        {
            string reason;
            bool unidentified;
            bool running = EnumerateCore(installRoot, out reason, out unidentified);
            return new ProbeAnswer { Running = running, Reason = reason, Unidentified = unidentified };
        }

        static bool EnumerateCore(string installRoot, out string reason, out bool unidentified)
        {
            unidentified = false;
            reason = null;
            // Each input that cannot be checked answers true, with a reason, rather than letting
            // an update proceed.
            if (string.IsNullOrEmpty(installRoot))
            {
                reason = "install root is not set";
                return true;
            }

            string root;
            try
            {
                root = Path.GetFullPath(installRoot).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (Exception ex)
            {
                reason = "the game folder could not be resolved: " + ex.Message;
                return true;
            }

            foreach (string name in Names)
            {
                Process[] processes;
                try
                {
                    processes = Process.GetProcessesByName(name);
                }
                catch (Exception ex)
                {
                    reason = "the running programs could not be listed: " + ex.Message;
                    return true;
                }

                foreach (Process process in processes)
                {
                    try
                    {
                        // Reading MainModule can throw, for example when access is denied. Such a
                        // process, or one with no module file, is marked unidentified rather than
                        // running.
                        ProcessModule module = process.MainModule;
                        string file = module != null ? module.FileName : null;
                        if (file != null && IsUnder(root, file))
                        {
                            reason = "the game is running from this folder";
                            return true;
                        }

                        if (file == null)
                        {
                            unidentified = true;
                        }
                    }
                    catch (Exception)
                    {
                        unidentified = true;
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            return false;
        }

        internal static bool ClientFilesMayBeInUse(string root, out string reason)
        {
            return ClientFilesMayBeInUse(root, out reason, null, null);
        }

        /// <summary>
        /// Opens each client file for write with full sharing, which fails while another handle
        /// denies write sharing. A missing file or folder counts as not in use, and any other
        /// failure reports in use.
        /// </summary>
        private static bool ClientFilesMayBeInUse(string root, out string reason, FileStream executable, FileStream patch, SettingsCopyFiles copy = null)
        {
            reason = null;
            foreach (string relative in ClientFiles)
            {
                string path = Path.Combine(root, relative);
                try
                {
                    // Opening a file the caller already holds writable would collide with the
                    // caller's own handle, so those paths are skipped.
                    if (IsPinned(executable, path) || IsPinned(patch, path)) continue;
                    using (new FileStream(
                        path,
                        FileMode.Open,
                        FileAccess.Write,
                        FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                    }
                }
                catch (FileNotFoundException)
                {
                }
                catch (DirectoryNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    // A sharing violation on a file that the settings copy holds writable comes
                    // from its own exclusive handle, so the loop moves on.
                    if (IsSharingViolation(ex) && copy != null && copy.OwnsExclusiveFile(path)) continue;
                    reason = "a game process could not be identified and " + relative +
                        " could not be opened for an update: " + ex.Message;
                    return true;
                }
            }
            return false;
        }

        static bool IsPinned(FileStream pin, string path)
        {
            // Matches by name only, comparing FileStream.Name with the resolved path and ignoring
            // case. A read-only stream never matches.
            return pin != null && pin.CanWrite &&
                string.Equals(pin.Name, Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase);
        }

        static bool IsSharingViolation(Exception ex)
        {
            return ex is IOException && (ex.HResult & 0xFFFF) == 32;
        }

        /// <summary>
        /// True only for a path strictly inside root. For example, "C:\G\WoW.exe" under "C:\G"
        /// passes because the next character is a separator. "C:\G2\WoW.exe" fails on '2', and root
        /// itself fails the length test.
        /// </summary>
        internal static bool IsUnder(string root, string candidate)
        {
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(candidate)) return false;

            string full;
            try
            {
                full = Path.GetFullPath(candidate);
            }
            catch (Exception)
            {
                return false;
            }

            root = root.TrimEnd(Path.DirectorySeparatorChar);
            if (full.Length <= root.Length) return false;
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
            return full[root.Length] == Path.DirectorySeparatorChar;
        }

        /// <summary>The handles held for the stateful settings copy. It owns exclusive
        /// client handles while keeping only the verified executable in a shared handle.</summary>
        public sealed class SettingsCopyFiles : IDisposable
        {
            readonly string root;
            readonly System.Collections.Generic.List<FileStream> files = new System.Collections.Generic.List<FileStream>();
            SettingsCopyFiles(string root) { this.root = root; }

            /// <summary>
            /// Either returns a fully verified holder or closes every handle opened so far before
            /// the exception propagates.
            /// </summary>
            public static SettingsCopyFiles Hold(
                string root,
                string expansion,
                System.Threading.CancellationToken cancel)
            {
                var result = new SettingsCopyFiles(root);
                try
                {
                    result.HoldLayout(expansion, cancel);
                    return result;
                }
                catch
                {
                    result.Dispose();
                    throw;
                }
            }

            void HoldLayout(string expansion, System.Threading.CancellationToken cancel)
            {
                // Read handles are taken after this scan and the folder is scanned again, so a
                // client swapped between scan and open is caught. For tbc, the locale must also
                // match.
                var first = InstallScan.Scan(root, expansion);
                foreach (var relative in InstallScan.RequiredLayoutFiles(first))
                {
                    string path = Path.Combine(root, relative);
                    CheckPath(path);
                    files.Add(File.OpenRead(path));
                }

                var second = InstallScan.Scan(root, expansion);
                if (!second.LooksLikeSupportedClient ||
                    expansion == "tbc" && second.Locale != first.Locale)
                {
                    throw new IOException("The destination installation changed while preparing the copy. Check it and retry.");
                }

                string executablePath = Path.Combine(root, "WoW.exe");
                // Single throws unless exactly one held handle is WoW.exe. Its hash is kept so the
                // reopened file can be proven to have the same content.
                var executable = files.Single(file => file.Name.Equals(executablePath, StringComparison.OrdinalIgnoreCase));
                string executableHash = Hashing.Sha256Stream(executable, cancel);
                // The executable and each single file that refers to a client file are reopened
                // writable. Their read handles are closed first, because an open with
                // FileShare.None fails while this object still holds them.
                var writable = files.Where(file => ReferenceEquals(file, executable) ||
                    FileSystemGuard.IsSingleFile(file) &&
                    ClientFiles.Any(relative => FileSystemGuard.IsSameFile(file, Path.Combine(root, relative)))).ToArray();
                var paths = writable.Select(file => file.Name).ToArray();
                foreach (var file in writable)
                {
                    files.Remove(file);
                    file.Dispose();
                }
                // Each path is checked again after opening, so a link swapped in during the open
                // is still rejected.
                foreach (string path in paths)
                {
                    cancel.ThrowIfCancellationRequested();
                    CheckPath(path);
                    // A writable handle opened earlier in this loop that refers to the same file
                    // means two paths name one file. That is skipped for archives but rejected
                    // when the earlier path is the executable.
                    var existing = files.FirstOrDefault(file => file.CanWrite && FileSystemGuard.IsSameFile(file, path));
                    if (existing != null)
                    {
                        if (existing.Name.Equals(executablePath, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("The destination archive now points to the executable. Check it and retry.");
                        continue;
                    }
                    var opened = OpenForCopy(path);
                    files.Add(opened);
                    CheckPath(path);
                    // The executable must hash to the value taken while it was held read-only, and
                    // any other reopened file must still read as an archive.
                    bool valid = path.Equals(executablePath, StringComparison.OrdinalIgnoreCase)
                        ? Hashing.Sha256Stream(opened, cancel) == executableHash
                        : InstallScan.IsArchive(opened);
                    if (!valid)
                        throw new IOException("A destination game file changed while preparing the copy. Check it and retry.");
                }
            }

            void CheckPath(string path)
            {
                string reason;
                if (!FileSystemGuard.WalkIsClean(root, path, out reason)) throw new IOException(reason);
            }

            static FileStream OpenForCopy(string path)
            {
                try
                {
                    return File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException || IsSharingViolation(ex))
                {
                    // The later current-instance uncertainty check decides whether the
                    // protected client file may be overwritten. Verification itself
                    // still proceeds without granting a writable share mode.
                    return File.OpenRead(path);
                }
            }

            /// <summary>
            /// Counts only writable handles, so a read-only fallback from OpenForCopy never excuses
            /// a sharing violation.
            /// </summary>
            internal bool OwnsExclusiveFile(string path)
            {
                return files.Any(file => file.CanWrite &&
                    (GameProcess.IsPinned(file, path) || FileSystemGuard.IsSameFile(file, path)));
            }

            /// <summary>
            /// Uses any held handle to the patch, by name or by file identity, or opens one.
            /// Position is reset because the stream may already have been read, and the full
            /// SHA-256 is compared in constant time.
            /// </summary>
            public void HoldVerifiedPatch(string expected, CancellationToken cancel)
            {
                string path = Path.Combine(root, "Data/patch-3.MPQ");
                CheckPath(path);
                var target = files.FirstOrDefault(file =>
                    string.Equals(file.Name, path, StringComparison.OrdinalIgnoreCase) || FileSystemGuard.IsSameFile(file, path));
                if (target == null)
                {
                    target = OpenForCopy(path);
                    files.Add(target);
                }
                target.Position = 0;
                if (!Hashing.ConstantTimeEquals(Hashing.Sha256Stream(target, cancel), expected))
                    throw new IOException("The destination patch changed after its visual options were checked. Check it again.");
            }

            public bool IsRunning(out string reason)
            {
                // Passes this object as the copy, so files it holds exclusively do not make the
                // fallback report the game as running.
                return GameProcess.IsRunningFrom(root, out reason, null, null, this);
            }

            public void Dispose()
            {
                foreach (var file in files) file.Dispose();
            }
        }
    }
}
