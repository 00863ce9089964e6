namespace Norrimex.Updater
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;

    /// <summary>
    /// SHA-256 as the release documents write it: 64 lowercase hex characters.
    /// Every hash compared against a signed document goes through here, so the
    /// text form is the same everywhere.
    /// </summary>
    public static class Hashing
    {
        private const int BufferBytes = 1024 * 1024;

        public static string Sha256Bytes(byte[] data)
        {
            if (data == null) { throw new ArgumentNullException("data"); }
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(data));
            }
        }

        /// <summary>
        /// FileShare.Read keeps writers out while the file is read, so the hash
        /// describes one version of the file.
        /// </summary>
        public static string Sha256File(string path)
        {
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                BufferBytes, FileOptions.SequentialScan))
            {
                return Sha256Stream(stream, CancellationToken.None, null);
            }
        }

        /// <summary>
        /// Hashes the whole stream: a seekable stream is read from its start,
        /// whatever position an earlier reader left it at.
        /// </summary>
        /// <param name="progress">Receives the bytes hashed so far.</param>
        public static string Sha256Stream(Stream stream, CancellationToken cancel,
            IProgress<long> progress = null)
        {
            if (stream == null) { throw new ArgumentNullException("stream"); }
            if (stream.CanSeek) { stream.Position = 0; }
            byte[] buffer = new byte[BufferBytes];
            long done = 0;
            using (SHA256 sha = SHA256.Create())
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked per block, so cancelling a large file stops within one block.
                    cancel.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    done += read;
                    if (progress != null) { progress.Report(done); }
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                return ToHex(sha.Hash);
            }
        }

        public static string ToHex(byte[] bytes)
        {
            if (bytes == null) { throw new ArgumentNullException("bytes"); }
            const string digits = "0123456789abcdef";
            char[] text = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                text[i * 2] = digits[bytes[i] >> 4];
                text[i * 2 + 1] = digits[bytes[i] & 0xf];
            }
            return new string(text);
        }

        /// <summary>
        /// Only the lowercase form is well formed, because hashes are compared
        /// ordinally and an uppercase copy would never match.
        /// </summary>
        public static bool IsWellFormedSha256(string value)
        {
            if (value == null || value.Length != 64) { return false; }
            foreach (char c in value)
            {
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Ordinal comparison that reads every character whatever the first
        /// difference, so timing does not tell how much of a hash matched.
        /// A null on either side never matches.
        /// </summary>
        public static bool ConstantTimeEquals(string a, string b)
        {
            if (a == null || b == null) { return false; }
            // Lengths are not secret: every hash here has the same length.
            if (a.Length != b.Length) { return false; }
            int difference = 0;
            for (int i = 0; i < a.Length; i++) { difference |= a[i] ^ b[i]; }
            return difference == 0;
        }

        /// <summary>
        /// The identity of the file at path as the release entry would compare
        /// it. A file whose length fits no hash the entry can accept (its own,
        /// a removal copy or a replacement copy) cannot match any of them, so it
        /// is not read: it gets a size identity that no well-formed hash equals.
        /// Without an entry the whole file is hashed.
        /// </summary>
        public static string ReleaseFileIdentity(string path, ValidatedFile expected)
        {
            if (string.IsNullOrEmpty(path)) { throw new ArgumentNullException("path"); }
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                BufferBytes, FileOptions.SequentialScan))
            {
                long length = stream.Length;
                if (expected != null && length != expected.Size
                    && !expected.RemovalCopies.Any(copy => copy.Size == length)
                    && (expected.ReplacementCopies == null
                        || !expected.ReplacementCopies.Any(copy => copy.Size == length)))
                {
                    return "size:" + length;
                }
                return Sha256Stream(stream, CancellationToken.None, null);
            }
        }
    }
}
