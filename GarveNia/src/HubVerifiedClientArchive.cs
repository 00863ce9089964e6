using System;
using System.IO;
using System.IO.Compression;
using System.Threading;

namespace GarveNia
{
    /// <summary>
    /// A client download whose bytes hashed to the signed package. The file stays open with write
    /// sharing refused from the check until Dispose, so what is installed is what was verified.
    /// </summary>
    internal sealed class HubVerifiedClientArchive : IDisposable
    {
        /// <summary>
        /// Where the file comes from decides what a failed check does to it.
        /// </summary>
        internal enum Source
        {
            /// <summary>A finished .part: a failure discards it so the retry downloads afresh.</summary>
            Partial,
            /// <summary>A saved .zip: a failure keeps it for one RecheckComplete.</summary>
            Complete,
            /// <summary>A saved .zip checked again: a second failure discards it.</summary>
            RecheckComplete,
            /// <summary>A file handed to the installer: it is only read, never moved or removed.</summary>
            ReadOnly
        }

        private readonly HubClientPackage package;
        private FileStream stream;

        private HubVerifiedClientArchive(string path, HubClientPackage package, FileStream stream)
        {
            Path = path;
            this.package = package;
            this.stream = stream;
        }

        /// <summary>
        /// The file's current name; Promote changes it.
        /// </summary>
        internal string Path { get; private set; }

        /// <summary>
        /// Returns null when the file does not match the package. Cancellation throws and leaves the
        /// file as it is.
        /// </summary>
        internal static HubVerifiedClientArchive TryOpen(string path, HubClientPackage package, string phase,
            Action<HubCopyProgress> progress, CancellationToken cancel, Source source)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (package == null) throw new ArgumentNullException("package");
            // Delete sharing lets Promote rename the held file; a read-only hand-off needs none.
            FileShare share = source == Source.ReadOnly ? FileShare.Read : FileShare.Read | FileShare.Delete;
            var opened = new FileStream(path, FileMode.Open, FileAccess.Read, share);
            bool verified = false;
            try
            {
                verified = HubClientInstaller.VerifyDownload(opened, package, phase, progress, cancel);
            }
            finally
            {
                if (!verified) opened.Dispose();
            }
            if (verified) return new HubVerifiedClientArchive(path, package, opened);
            // A first failure of a saved archive may be a passing read fault, so it is only
            // discarded when the recheck fails too.
            if (source == Source.Partial || source == Source.RecheckComplete) File.Delete(path);
            return null;
        }

        /// <summary>
        /// Renames the held file, replacing an older file of that name, and keeps holding it.
        /// </summary>
        internal void Promote(string destination)
        {
            if (stream == null) throw new ObjectDisposedException("HubVerifiedClientArchive");
            if (string.Equals(System.IO.Path.GetFullPath(destination), System.IO.Path.GetFullPath(Path),
                StringComparison.OrdinalIgnoreCase)) return;
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(Path, destination);
            Path = destination;
        }

        /// <summary>
        /// Reads the verified bytes through the held handle. Disposing the zip leaves the handle
        /// open.
        /// </summary>
        internal ZipArchive OpenZip(HubClientPackage expected)
        {
            if (stream == null) throw new ObjectDisposedException("HubVerifiedClientArchive");
            // The bytes were checked against one package only.
            if (expected == null || !string.Equals(expected.Sha256, package.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The client archive was verified for another package.");
            stream.Position = 0;
            return new ZipArchive(stream, ZipArchiveMode.Read, true);
        }

        public void Dispose()
        {
            // The installer closes the archive early, before its using block ends.
            if (stream == null) return;
            stream.Dispose();
            stream = null;
        }
    }
}
