namespace Norrimex.Updater
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Writes a file so that a half-finished write can never be left behind.
    /// The bytes go to a temporary file first, and the old file is only swapped
    /// out if that worked.
    /// </summary>
    public static class AtomicFile
    {
        /// <summary>
        /// Replace an existing target, and return only once the move has reached the disk.
        /// </summary>
        private const int MoveFileReplaceExisting = 0x1;
        private const int MoveFileWriteThrough = 0x8;
        /// <summary>Attempts at the swap. Past these it is almost certainly a
        /// live writer, which retrying only makes worse.</summary>
        private const int Attempts = 8;

        /// <summary>
        /// SetLastError lets GetLastWin32Error report why a failed swap failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool MoveFileExW(string existingFileName, string newFileName, int flags);

        /// <summary>Writes the bytes, replacing any existing file at that path.</summary>
        /// <param name="path">The destination path. Its folder is created if missing.</param>
        /// <param name="bytes">The content to write.</param>
        public static void Write(string path, byte[] bytes)
        {
            Write(path, bytes, null);
        }

        /// <summary>
        /// Writes the bytes, replacing any existing file at that path. The
        /// action runs immediately before the replacement, still under that
        /// file's write guard, so a change made to the file since the caller
        /// read it stops the write instead of being silently lost.
        /// </summary>
        /// <param name="path">The destination path. Its folder is created if missing.</param>
        /// <param name="bytes">The content to write.</param>
        /// <param name="beforeReplace">Runs just before the new content is swapped in.</param>
        public static void Write(string path, byte[] bytes, Action beforeReplace)
        {
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            if (bytes == null) { throw new ArgumentNullException("bytes"); }

            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) { ClientPreparationWrites.EnsureDirectory(folder); }

            // A read-only file is treated as the player's word. MoveFileEx
            // clears the attribute in order to replace the file, so the
            // read-only check has to come first.
            if (IsReadOnly(path))
            {
                throw new IOException("the file is set to read only, so it was left as it was");
            }

            // The temporary file sits beside the target, so the swap is a rename within one
            // folder.
            string temporary = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".new";

            try
            {
                // CreateNew throws if the name already exists, so another writer's temporary file
                // is never reused. Write-through and Flush(true) put the bytes on disk before the
                // swap.
                using (FileStream output = new FileStream(temporary, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                {
                    output.Write(bytes, 0, bytes.Length);
                    output.Flush(true);
                }

                ClientPreparationWrites.BeforeWrite(path);

                // The caller's change check has the last word, right before
                // the swap itself.
                Swap(temporary, path, beforeReplace);
                ClientPreparationWrites.WroteBytes(path, bytes);
            }
            catch (Exception)
            {
                // Never leave the half-written file behind.
                try { File.Delete(temporary); } catch (Exception) { /* best effort */ }
                // After a successful swap the temporary file no longer exists, and File.Delete on
                // a missing file does not throw.
                throw;
            }
        }

        /// <summary>True when a file is set read only.</summary>
        /// <param name="path">The file to check.</param>
        private static bool IsReadOnly(string path)
        {
            try
            {
                if (!File.Exists(path)) { return false; }
                // If the attributes cannot be read, the file is treated as not read-only.
                return (File.GetAttributes(path) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sleeps of 5, 10, 20, 40, 80, 160 and 320 ms between eight tries, about 635 ms in all.
        /// Only the last error code is reported.
        /// </summary>
        private static void Swap(string temporary, string path, Action beforeReplace)
        {
            int delay = 5;
            int lastError = 0;
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(delay);
                    if (delay < 200) { delay *= 2; }
                }

                // Runs before every attempt, so it must be safe to repeat. If it throws, the loop
                // ends and Write deletes the temporary file.
                if (beforeReplace != null) { beforeReplace(); }
                if (MoveFileExW(temporary, path, MoveFileReplaceExisting | MoveFileWriteThrough))
                {
                    return;
                }

                lastError = Marshal.GetLastWin32Error();
            }

            throw new IOException("the file is in use by another program, so it was left as it was: "
                + new Win32Exception(lastError).Message);
        }
    }
}
