/*
 * Validates a signed client package's zip archive and installs its files into a staging folder
 * owned by a recovery record, resuming an interrupted install where possible. The constructor
 * checks every entry against the package's path rules, file count and signed size, then indexes
 * entries plus generated text files by relative path. Extract writes each member, reusing any
 * prefix already on disk only after its recorded identity and hash and the archive's matching
 * bytes agree. Inspect walks the stage and rejects anything not recorded by the recovery attempt.
 * CheckComplete runs after Extract, and Clean verifies every staged file before deleting it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Norrimex.Updater;

namespace GarveNia {
    sealed class HubInstallArchive {
        /// <summary>
        /// Used after construction to re-test payload paths against the package's expansion and
        /// locale.
        /// </summary>
        readonly HubClientPackage package;
        /// <summary>
        /// Keys use the platform directory separator, matching the relative paths Walk produces,
        /// and compare case-insensitively, so two names differing only by case cannot both be
        /// installed.
        /// </summary>
        readonly Dictionary<string, Member> members = new Dictionary<string, Member>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts only archive entries; the generated text members added by AddText are not part of
        /// it.
        /// </summary>
        readonly long installedSize;
        /// <summary>
        /// One 1 MiB buffer is reused by every digest and copy on this instance, so its methods
        /// must not run at the same time.
        /// </summary>
        readonly byte[] buffer = new byte[1 << 20];

        internal HubInstallArchive(HubClientPackage package, ZipArchive archive) {
            this.package = package;
            installedSize = package.InstalledSize;
            // The check runs before any entry is read, so an extra or missing entry fails
            // immediately.
            if (archive.Entries.Count != package.FileCount) throw new InvalidDataException("The client archive file count is incorrect.");
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long bytes = 0;
            foreach (var entry in archive.Entries) {
                // An entry is rejected if it fails the package's path rule, repeats an earlier
                // name in any letter case, has the 0x400 bit set in its external attributes, or
                // has 0xA000 in the 0xF000 field of their upper 16 bits.
                if (!HubClientPackage.IsPayloadPath(entry.FullName, package.Expansion, package.Locale)
                    || !seen.Add(entry.FullName)
                    || (entry.ExternalAttributes & 0x400) != 0
                    || (entry.ExternalAttributes >> 16 & unchecked((int)0xF000u)) == 0xA000) throw new InvalidDataException("The client archive contains an unsupported or duplicate path.");
                // The sum is checked for overflow and compared on every entry, so an oversized
                // archive fails at the first entry that pushes it past the signed size.
                bytes = checked(bytes + entry.Length);
                if (bytes > installedSize) throw new InvalidDataException("The client archive exceeds its signed size.");
                members.Add(entry.FullName.Replace('/', Path.DirectorySeparatorChar),
                    new Member { Length = entry.Length, Open = entry.Open });
            }
            // The total must equal the signed size exactly, the main executable entry must exist,
            // and for "tbc" the set of entry names must equal the package's fixed path list, with
            // no extra or missing names.
            if (bytes != installedSize || !seen.Contains("WoW.exe")
                || (package.Expansion == "tbc" && !seen.SetEquals(HubClientPackage.TbcPaths(package.Locale))))
                throw new InvalidDataException("The client archive is incomplete.");
            bool tbc = package.Expansion == "tbc";
            // The generated members are added after the archive entries, and Dictionary.Add throws
            // if an archive entry already uses the same key.
            AddText("realmlist.wtf", tbc ? "set realmlist logon-tbc.realm.example\r\n" : "set realmlist logon.realm.example\r\n");
            if (tbc)
                AddText(@"WTF\Config.wtf", "SET locale \"" + package.Locale + "\"\r\n");
        }

        void AddText(string path, string value) {
            var data = Encoding.UTF8.GetBytes(value);
            // Each Open call returns a new read-only stream over the same bytes, so the member can
            // be read again during retry or Clean.
            members.Add(path, new Member { Length = data.Length, Open = () => new MemoryStream(data, false) });
        }

        /// <summary>
        /// Depth-first walk that reports a directory before entering it, with each path relative to
        /// root. Any reparse point stops the walk with an error instead of following the link.
        /// </summary>
        internal static void Walk(string root, string relative, Action<string> directory, Action<string> file, CancellationToken cancel) {
            cancel.ThrowIfCancellationRequested();
            foreach (string path in Directory.EnumerateFileSystemEntries(Path.Combine(root, relative))) {
                cancel.ThrowIfCancellationRequested();
                string child = Path.Combine(relative, Path.GetFileName(path));
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The interrupted install contains a linked path.");
                if ((attributes & FileAttributes.Directory) == 0) file(child);
                else {
                    directory(child);
                    Walk(root, child, directory, file, cancel);
                }
            }
        }

        /// <summary>
        /// Confirms that the recovery record holds this file and that the identity of the open
        /// handle matches the identity it recorded.
        /// </summary>
        static HubCopyRecovery.Entry Owned(HubCopyRecovery attempt, string path, FileStream input) {
            var entry = attempt.Known(HubCopyRecovery.FileKey(path));
            if (entry == null || entry.Identity != HubLibrary.CopyIdentity(input.SafeFileHandle, false))
                throw new IOException("The interrupted install contains an independent file.");
            return entry;
        }

        /// <summary>
        /// Checks that the stage still holds only the recorded directories and files, with
        /// unchanged hashes where a hash was recorded. When an archive is given, each file must
        /// also equal a prefix of its member. Returns the bytes in payload paths only; for example,
        /// files of 700 and 300 bytes on payload paths plus a generated realmlist give 1000.
        /// </summary>
        internal static long Inspect(HubCopyRecovery attempt, HubClientPackage package, HubInstallArchive archive,
            CancellationToken cancel) {
            attempt.CheckStage();
            int files = 0, directories = 0;
            long payload = 0;
            // Without an archive there is no instance buffer to borrow, so a new one is allocated.
            var buffer = archive == null ? new byte[1 << 20] : archive.buffer;
            Walk(attempt.Stage, "", relative => { if (!attempt.OwnsDirectory(relative)) throw new IOException("The interrupted install contains an independent directory."); directories++; }, relative => {
                using (var input = new FileStream(Path.Combine(attempt.Stage, relative), FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    var entry = Owned(attempt, relative, input);
                    string hash = Digest(input, input.Length, buffer, cancel);
                    if (entry.Hash != null && hash != entry.Hash) throw new IOException("An interrupted client file was edited.");
                    if (archive != null) archive.RequirePrefix(relative, input.Length, entry.Hash != null, hash, cancel);
                    // Walk paths use the platform separator, while the payload rule is applied to
                    // archive-style forward-slash names, so the separators are converted back
                    // first.
                    if (HubClientPackage.IsPayloadPath(relative.Replace('\\', '/'), package.Expansion, package.Locale))
                        payload = checked(payload + input.Length);
                    files++;
                }
            }, cancel);
            if (files != attempt.FileCount || directories != attempt.FolderCount || payload > package.InstalledSize)
                throw new IOException("The interrupted client inventory changed.");
            return payload;
        }

        /// <summary>
        /// A file with a recorded hash must match the member's full length. An unfinished file only
        /// needs to be no longer than the member, and its bytes must equal the member's first
        /// length bytes.
        /// </summary>
        void RequirePrefix(string relative, long length, bool complete, string digest, CancellationToken cancel) {
            Member member;
            if (!members.TryGetValue(relative, out member) || length > member.Length || (complete && length != member.Length))
                throw new IOException("The interrupted client file does not belong to this package.");
            using (var stream = member.Open()) if (Digest(stream, length, buffer, cancel) != digest)
                throw new IOException("The interrupted client file differs from the signed package.");
        }

        /// <summary>
        /// Reads exactly length bytes from the current position and hashes them, failing if the
        /// stream ends first. A length of 0 gives the hash of empty input. Reads are capped at the
        /// buffer size, so the cast to int cannot overflow.
        /// </summary>
        internal static string Digest(Stream stream, long length, byte[] buffer, CancellationToken cancel, Action<int> bytesRead = null) {
            using (var sha = SHA256.Create()) {
                while (length > 0) {
                    cancel.ThrowIfCancellationRequested();
                    int read = stream.Read(buffer, 0, (int)Math.Min(length, buffer.Length));
                    if (read == 0) throw new EndOfStreamException("A client file ended early.");
                    sha.TransformBlock(buffer, 0, read, buffer, 0);
                    length -= read;
                    if (bytesRead != null) bytesRead(read);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return Hashing.ToHex(sha.Hash);
            }
        }

        /// <summary>
        /// Recursion reaches the outermost folder first, so every ancestor is prepared before its
        /// child. GetDirectoryName of a top-level name returns an empty string, which ends the
        /// recursion.
        /// </summary>
        static void PrepareParent(HubCopyRecovery attempt, string relative) {
            if (String.IsNullOrEmpty(relative)) return;
            PrepareParent(attempt, Path.GetDirectoryName(relative));
            attempt.PrepareDirectory(relative);
        }

        /// <summary>
        /// The archive must stay open while this runs, because each member's Open reads from it.
        /// </summary>
        internal void Extract(HubCopyRecovery attempt, Action<HubCopyProgress> progress, CancellationToken cancel) {
            var watch = Stopwatch.StartNew();
            long installed = 0;
            bool reported = false;
            progress(new HubCopyProgress("Installing client files…", 0, "apply", false));
            foreach (var item in members) {
                cancel.ThrowIfCancellationRequested();
                string relative = item.Key; Member member = item.Value;
                PrepareParent(attempt, Path.GetDirectoryName(relative));
                string output = Path.Combine(attempt.Stage, relative);
                string key = HubCopyRecovery.FileKey(relative);
                var known = attempt.Known(key);
                using (var stream = member.Open())
                using (var file = new FileStream(output, known == null ? FileMode.Create : FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    using (var sha = SHA256.Create()) {
                        long written = 0;
                        if (known != null) {
                            Owned(attempt, relative, file);
                            // Reading the whole file leaves its position at the end, and hashing
                            // the member's first bytes leaves the archive stream at that same
                            // offset, ready for appending.
                            string prior = Digest(file, file.Length, buffer, cancel);
                            if (known.Hash != null ? (prior != known.Hash || file.Length != member.Length) : false)
                                throw new IOException("A completed client file changed during retry.");
                            written = file.Length;
                            if (written > member.Length || Digest(stream, written, buffer, cancel) != prior)
                                throw new IOException("An unfinished client file changed during retry.");
                            installed += written;
                            if (written == member.Length) {
                                // A file finished by an earlier run but never given a hash gets
                                // its hash recorded now.
                                if (known.Hash == null) attempt.Record(key, file, prior);
                                continue;
                            }
                            // The kept prefix is hashed again into the running digest, so the
                            // final hash covers the whole file.
                            file.Position = 0;
                            while (file.Position < written) {
                                cancel.ThrowIfCancellationRequested();
                                int read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, written - file.Position));
                                if (read == 0) throw new EndOfStreamException();
                                sha.TransformBlock(buffer, 0, read, buffer, 0);
                            }
                        } else attempt.Record(key, file, null);
                        int count;
                        while ((count = stream.Read(buffer, 0, buffer.Length)) != 0) {
                            cancel.ThrowIfCancellationRequested();
                            written = checked(written + count);
                            // A file can never grow past its member length, even if the source
                            // stream yields more bytes.
                            if (written > member.Length) throw new InvalidDataException("A client file exceeds its signed size.");
                            file.Write(buffer, 0, count);
                            sha.TransformBlock(buffer, 0, count, buffer, 0);
                            installed += count;
                            // The first chunk always reports progress, then at most one report
                            // every 150 ms. For example, 300 MB installed of 1200 MB gives 25
                            // percent.
                            if (!reported || watch.ElapsedMilliseconds >= 150) {
                                progress(new HubCopyProgress("Installing client files…", (int)Math.Min(100, installed * 100 / installedSize), "apply", false));
                                reported = true; watch.Restart();
                            }
                        }
                        if (written != member.Length) throw new EndOfStreamException("A client file is incomplete.");
                        // The data is flushed to disk before the final hash is recorded, so a
                        // recorded hash always refers to durable content.
                        file.Flush(true);
                        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                        attempt.Record(key, file, Hashing.ToHex(sha.Hash));
                    }
                }
            }
        }

        internal void CheckComplete(HubCopyRecovery attempt, CancellationToken cancel) {
            // Passes no archive, so contents are checked against recorded hashes only, and the
            // payload total must equal the signed size.
            if (attempt.FileCount != members.Count || Inspect(attempt, package, null, cancel) != installedSize)
                throw new IOException("The extracted client inventory changed before preparation.");
        }
        internal IEnumerable<string> RequiredPaths { get { return members.Keys; } }

        internal void Clean(HubCopyRecovery attempt, HubClientPackage package) {
            Inspect(attempt, package, this, CancellationToken.None);
            var directories = new List<string>(); var files = new List<string>();
            Walk(attempt.Stage, "", directories.Add, files.Add, CancellationToken.None);
            foreach (string relative in files)
                using (var file = HubCopyRecovery.OpenOwnedFile(Path.Combine(attempt.Stage, relative), true, FileShare.None)) {
                    var entry = Owned(attempt, relative, file);
                    RequirePrefix(relative, file.Length, entry.Hash != null, Digest(file, file.Length, buffer, CancellationToken.None), CancellationToken.None);
                    HubCopyRecovery.Remove(file);
                }
            // Longer paths are removed first, so each child directory goes before its parent.
            foreach (string relative in System.Linq.Enumerable.OrderByDescending(directories, path => path.Length)) attempt.RemoveDirectory(relative);
            attempt.RemoveDirectory(null);
            attempt.Forget();
        }

        sealed class Member {
            internal long Length;
            internal Func<Stream> Open;
        }
    }
}
