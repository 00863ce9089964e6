/*
 * Wraps a native MPQ library through P/Invoke. Each instance owns one open archive handle and runs
 * every call against it. The first constructor in the process finds the library, checks its
 * location walk and SHA-256, and loads it under a lock; later constructors skip straight to
 * opening their archive. Members are read with size caps, and Names cross-checks the listfile
 * against the archive's own file table. Writing uses the sector size and a matching compression
 * method, so StoredBytes can predict what Put will store. Every failed native call surfaces as an
 * IOException through Require.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Norrimex.Updater
{
    internal sealed class NativeMpq : IDisposable
    {
        private const string Library = "Norrimex.StormLib.dll";
        /// <summary>
        /// Compared with plain string equality against Hashing.Sha256File's result, so a match also
        /// depends on both having the same letter case.
        /// </summary>
        private const string LibraryHash = "3a8931532ef859cab446a83d782f4003fc1a9691d295a70a648ffd235e3d4db8";
        private static readonly object LibraryLock = new object();
        /// <summary>
        /// Static and non-zero once loaded, so every later constructor skips the check and the
        /// load.
        /// </summary>
        private static IntPtr loaded = IntPtr.Zero;
        /// <summary>
        /// Owned by this instance; Dispose zeroes it so a second Dispose does nothing.
        /// </summary>
        private IntPtr archive;
        /// <summary>
        /// 128 MiB (134,217,728 bytes), the cap that both Read and Put enforce; it fits in both int
        /// and uint.
        /// </summary>
        internal const int MaximumMember = 128 * 1024 * 1024;

        /// <summary>
        /// Marshalled by position, so the field order and sizes here must match the native
        /// structure exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct FindData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Name;
            public IntPtr Plain;
            public uint HashIndex;
            public uint BlockIndex;
            public uint Size;
            public uint Flags;
            public uint CompressedSize;
            public uint TimeLow;
            public uint TimeHigh;
            /// <summary>
            /// Names rejects any non-internal entry whose locale is not zero.
            /// </summary>
            public uint Locale;
        }

        /// <summary>
        /// Used only by StoredBytes to measure compressed sizes, not to write.
        /// </summary>
        [DllImport(Library, EntryPoint = "SCompCompress", ExactSpelling = true)]
        private static extern bool SCompCompress([Out] byte[] output, ref int used, byte[] input,
            int length, uint method, int type, int level);
        /// <summary>
        /// Loading the checked file by full path first means the DllImports below, which name the
        /// library only by file name, bind to the module already in the process.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string path, IntPtr reserved, uint flags);
        [DllImport(Library, EntryPoint = "SFileOpenArchive", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SFileOpenArchive(string path, uint priority, uint flags, out IntPtr handle);
        [DllImport(Library, EntryPoint = "SFileCloseArchive", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileCloseArchive(IntPtr handle);
        [DllImport(Library, EntryPoint = "SFileOpenFileEx", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool SFileOpenFileEx(IntPtr archive, string name, uint scope, out IntPtr handle);
        [DllImport(Library, EntryPoint = "SFileCloseFile", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileCloseFile(IntPtr handle);
        [DllImport(Library, EntryPoint = "SFileGetFileSize", ExactSpelling = true, SetLastError = true)]
        private static extern uint SFileGetFileSize(IntPtr handle, out uint high);
        [DllImport(Library, EntryPoint = "SFileReadFile", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileReadFile(IntPtr handle, byte[] data, uint size, out uint count, IntPtr overlapped);
        [DllImport(Library, EntryPoint = "SFileCreateFile", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool SFileCreateFile(IntPtr archive, string name, ulong time, uint size, uint locale, uint flags, out IntPtr handle);
        [DllImport(Library, EntryPoint = "SFileWriteFile", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileWriteFile(IntPtr handle, byte[] data, uint size, uint compression);
        [DllImport(Library, EntryPoint = "SFileFinishFile", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileFinishFile(IntPtr handle);
        [DllImport(Library, EntryPoint = "SFileGetMaxFileCount", ExactSpelling = true, SetLastError = true)]
        private static extern uint SFileGetMaxFileCount(IntPtr archive);
        [DllImport(Library, EntryPoint = "SFileSetMaxFileCount", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileSetMaxFileCount(IntPtr archive, uint count);
        [DllImport(Library, EntryPoint = "SFileGetFileInfo", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileGetFileInfo(IntPtr archive, uint type, out uint result, uint size, out uint required);
        [DllImport(Library, EntryPoint = "SFileFindFirstFile", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern IntPtr SFileFindFirstFile(IntPtr archive, string mask, out FindData data, [MarshalAs(UnmanagedType.LPWStr)] string list);
        [DllImport(Library, EntryPoint = "SFileFindNextFile", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileFindNextFile(IntPtr find, out FindData data);
        [DllImport(Library, EntryPoint = "SFileFindClose", ExactSpelling = true, SetLastError = true)]
        private static extern bool SFileFindClose(IntPtr find);

        internal NativeMpq(string path, bool writable = false)
        {
            lock (LibraryLock)
            {
                if (loaded == IntPtr.Zero)
                {
                    string candidate = Path.Combine(Path.GetDirectoryName(typeof(NativeMpq).Assembly.Location), Library);
                    if (!File.Exists(candidate)) candidate = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Library);
                    string problem;
                    // The walk check and the hash must both pass before any native code loads; on
                    // failure loaded stays zero, so the next constructor tries again.
                    if (!FileSystemGuard.WalkIsClean(Path.GetPathRoot(candidate), candidate, out problem)
                        || Hashing.Sha256File(candidate) != LibraryHash)
                        throw new IOException("The archive library does not match the launcher package.");
                    // The flag value is fixed; the path is the one just verified.
                    loaded = LoadLibraryEx(candidate, IntPtr.Zero, 0x00000900);
                    if (loaded == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            // Runs outside the lock. The open flag is zero for a writable archive and a nonzero
            // value otherwise.
            Require(SFileOpenArchive(path, 0, writable ? 0U : 0x100U, out archive), "open staged archive");
        }

        internal byte[] Read(string name)
        {
            IntPtr file;
            Require(SFileOpenFileEx(archive, name, 0, out file), "open " + name);
            try
            {
                uint high;
                uint size = SFileGetFileSize(file, out high);
                // A nonzero high word means the size passed 4 GiB; together with the 128 MiB cap,
                // this keeps the array allocation bounded.
                if (high != 0 || size > MaximumMember) throw new InvalidDataException("An archive member exceeds its limit.");
                byte[] data = new byte[size];
                // A zero-length member returns an empty array without calling the native read.
                if (size > 0)
                {
                    uint count;
                    Require(SFileReadFile(file, data, size, out count, IntPtr.Zero), "read " + name);
                    // For example, a 1000-byte member that yields 900 bytes throws here rather
                    // than returning padded data.
                    if (count != size) throw new EndOfStreamException("A staged archive member is truncated.");
                }
                return data;
            }
            finally { Require(SFileCloseFile(file), "close archive member"); }
        }

        internal Dictionary<string, string> Names()
        {
            // Case-insensitive keys, so "a.blp" and "A.BLP" count as the same member.
            Dictionary<string, string> names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A strict UTF-8 decoder throws on invalid bytes. A leading BOM is trimmed, and CR/LF
            // splitting drops blank lines.
            foreach (string raw in new UTF8Encoding(false, true).GetString(Read("(listfile)")).TrimStart('\uFEFF').Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Entries whose names begin with "(" are skipped here and treated as internal in
                // the table walk below.
                if (raw.StartsWith("(", StringComparison.Ordinal)) continue;
                ModularGraphics.MemberName(raw);
                if (names.ContainsKey(raw)) throw new InvalidDataException("The archive has ambiguous member names.");
                names.Add(raw, raw);
            }
            if (names.Count > ModularGraphics.MaximumMembers) throw new InvalidDataException("The archive has too many members.");

            // The listfile is metadata, not the archive. Trusting it alone
            // would allow an omitted or an extra member, so enumerate the
            // MPQ's own file table and prove that both sets match.
            uint count, countSize;
            // Reads the native file count as a 4-byte value. The +8 headroom over the member limit
            // leaves room for internal "(" entries.
            Require(SFileGetFileInfo(archive, 36, out count, 4, out countSize), "measure archive inventory");
            if (count < 1 || count > ModularGraphics.MaximumMembers + 8 || countSize != 4)
                throw new InvalidDataException("The archive inventory is outside its bounds.");
            FindData found;
            IntPtr find = SFileFindFirstFile(archive, "*", out found, null);
            // Both a zero handle and -1 count as failure.
            Require(find != IntPtr.Zero && find != new IntPtr(-1), "enumerate staged archive");
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Runs exactly count times and fetches the next entry only when more remain. For
                // count 3, that is one FindFirst and two FindNext calls.
                for (uint i = 0; i < count; i++)
                {
                    bool internalName = found.Name.StartsWith("(", StringComparison.Ordinal);
                    // A visible entry must have locale 0, appear in the listfile and not repeat;
                    // seen.Add returns false on a repeat.
                    if (!internalName && (found.Locale != 0 || !names.ContainsKey(found.Name) || !seen.Add(found.Name)))
                        throw new InvalidDataException("The archive contains an unlisted or localized member.");
                    if (i + 1 < count) Require(SFileFindNextFile(find, out found), "enumerate next member");
                }
            }
            finally { Require(SFileFindClose(find), "close archive inventory"); }
            // Since seen holds only listed names, equal counts prove that every listed name was
            // found in the table.
            if (seen.Count != names.Count)
                throw new InvalidDataException("The archive list does not cover its members.");
            return names;
        }

        /// <summary>
        /// Grows the table to the smallest doubling of 4 that reaches members + 8; for 100 members
        /// that gives 4, 8, …, 128. It never shrinks the table, and a negative count leaves the
        /// ceiling at 4.
        /// </summary>
        internal void Reserve(int members)
        {
            uint ceiling = 4;
            while (ceiling < members + 8) ceiling *= 2;
            if (ceiling > SFileGetMaxFileCount(archive))
                Require(SFileSetMaxFileCount(archive, ceiling), "reserve member table");
        }

        internal int WriteSectorSize()
        {
            uint size, actual;
            Require(SFileGetFileInfo(archive, 35, out size, 4, out actual), "measure archive sector size");
            // Requires a power of two from 512 bytes to 16 MiB. For example, 4096 & 4095 is 0 and
            // passes, while 3000 fails.
            if (actual != 4 || size < 512 || size > 16 * 1024 * 1024 || (size & (size - 1)) != 0)
                throw new InvalidDataException("Unsupported visual archive sector size.");
            return (int)size;
        }

        /// <summary>
        /// Predicts stored size by compressing each sector-sized slice on its own and summing the
        /// results. For example, 10000 bytes with 4096-byte sectors gives slices of 4096, 4096 and
        /// 1808.
        /// </summary>
        internal static long StoredBytes(byte[] data, int sectorSize, CancellationToken cancel)
        {
            if (data.Length == 0) return 0;
            // Reused for every slice; only the first length bytes count for the last, shorter one.
            byte[] part = new byte[Math.Min(data.Length, sectorSize)];
            byte[] output = new byte[part.Length + 256];
            long total = 0;
            for (int offset = 0; offset < data.Length; offset += sectorSize)
            {
                cancel.ThrowIfCancellationRequested();
                int length = Math.Min(sectorSize, data.Length - offset);
                Buffer.BlockCopy(data, offset, part, 0, length);
                // Passed in as the capacity the output may use and returned as the compressed
                // size, so a result above length is rejected.
                int used = length;
                // Method value 2 is the same compression argument Put gives SFileWriteFile, so the
                // estimate follows what Put stores.
                if (!SCompCompress(output, ref used, part, length, 2, 0, -1) || used < 0 || used > length)
                    throw new IOException("Cannot measure visual archive compression.");
                total += used;
            }
            return total;
        }

        internal void Put(string name, byte[] data)
        {
            ModularGraphics.MemberName(name);
            if (data.Length > MaximumMember) throw new InvalidDataException("A visual member exceeds its size limit.");
            IntPtr file;
            // Writes locale 0, which is what Names later requires of every visible member.
            Require(SFileCreateFile(archive, name, 0, (uint)data.Length, 0, 0x80000200, out file), "create " + name);
            // FinishFile runs in the finally even when the write fails.
            try { Require(SFileWriteFile(file, data, (uint)data.Length, 2), "write " + name); }
            finally { Require(SFileFinishFile(file), "finish " + name); }
        }

        public void Dispose()
        {
            if (archive != IntPtr.Zero)
            {
                // The field is cleared before closing, so a throw from close still leaves the
                // instance disposed.
                IntPtr opened = archive;
                archive = IntPtr.Zero;
                Require(SFileCloseArchive(opened), "close staged archive");
            }
        }
        private static void Require(bool success, string operation)
        {
            // Every import that Require checks sets SetLastError, so the inner Win32Exception
            // reports the call that failed.
            if (!success) throw new IOException("Cannot " + operation + ".", new Win32Exception(Marshal.GetLastWin32Error()));
        }
    }
}
