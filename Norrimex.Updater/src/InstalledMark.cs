/*
 * Records which signed client generation and manifest hash occupy an install root, in
 * installed.json under the directory InstallLock.DirectoryFor gives. Satisfies answers false for
 * anything it cannot read or match, Write replaces the file through a .new sibling, and Clear
 * removes both files.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>
    /// Durable evidence that one exact signed client generation occupied the
    /// install directory and passed verification.
    /// </summary>
    public sealed class InstalledRelease
    {
        public long Generation { get; set; }
        public string ManifestSha256 { get; set; }
        public string InstalledUtc { get; set; }
    }

    public sealed class InstalledMark
    {
        public const string FileName = "installed.json";

        private readonly string _path;

        public InstalledMark(string installRoot)
        {
            if (string.IsNullOrEmpty(installRoot))
                throw new ArgumentNullException("installRoot");
            _path = Path.Combine(InstallLock.DirectoryFor(installRoot), FileName);
        }

        /// <summary>True when the exact signed release is already present.</summary>
        public bool Satisfies(long generation, string manifestSha256)
        {
            // Bad arguments, a missing file and an unparsable file all answer false, so the caller
            // treats the release as not installed instead of failing.
            if (generation <= 0 || !Hashing.IsWellFormedSha256(manifestSha256)) return false;
            if (!File.Exists(_path)) return false;
            InstalledRelease r; string reason;
            if (!StrictJson.TryParseFile(_path, 8192, 4, out r, out reason)) return false;
            // The stored hash is checked for form as well as equality, and compared in constant
            // time.
            return r.Generation == generation &&
                Hashing.IsWellFormedSha256(r.ManifestSha256) &&
                Hashing.ConstantTimeEquals(r.ManifestSha256, manifestSha256);
        }

        public void Clear()
        {
            // Also removes a .new file left behind by an interrupted Write.
            if (File.Exists(_path)) Norrimex.Updater.ClientPreparationWrites.RemoveFile(_path);
            string newFile = _path + ".new";
            if (File.Exists(newFile)) Norrimex.Updater.ClientPreparationWrites.RemoveFile(newFile);
        }

        /// <summary>
        /// Write the mark atomically. A generation of zero or a non-hex hash is
        /// refused so a partial or unsigned identity can never be recorded.
        /// </summary>
        public void Write(long generation, string manifestSha256, DateTime utcNow)
        {
            if (generation <= 0) throw new ArgumentOutOfRangeException("generation");
            if (!Hashing.IsWellFormedSha256(manifestSha256))
                throw new ArgumentException("manifest hash is not well formed", "manifestSha256");
            var r = new InstalledRelease
            {
                Generation = generation,
                ManifestSha256 = manifestSha256,
                InstalledUtc = utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
            };
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Norrimex.Updater.ClientPreparationWrites.EnsureDirectory(dir);
            string text = JsonConvert.SerializeObject(r, Formatting.Indented);
            string newFile = _path + ".new";
            Norrimex.Updater.ClientPreparationWrites.BeforeWrite(newFile);
            Norrimex.Updater.ClientPreparationWrites.BeforeWrite(_path);
            // Flush(true) pushes the bytes to disk before the swap below, so the rename follows a
            // durable write.
            using (var fs = new FileStream(newFile, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs)) { sw.Write(text); sw.Flush(); fs.Flush(true); }
            // File.Replace needs an existing target, so the first write uses a move instead.
            if (File.Exists(_path)) File.Replace(newFile, _path, null); else File.Move(newFile, _path);
            Norrimex.Updater.ClientPreparationWrites.WroteText(_path, text);
        }
    }
}
