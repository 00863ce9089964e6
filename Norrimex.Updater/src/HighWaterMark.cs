using System;
using System.IO;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    /// <summary>
    /// The highest signed release generation accepted for one client folder. A release
    /// older than it is a replay, and a second release claiming the same generation with
    /// other bytes is equivocation; both are refused.
    /// </summary>
    public sealed class HighWaterMark
    {
        public const string FileName = "accepted.json";

        private readonly string _path;
        private readonly long _compiledMinimumGeneration;

        public HighWaterMark(string installRoot, long compiledMinimumGeneration)
        {
            if (string.IsNullOrEmpty(installRoot))
                throw new ArgumentNullException("installRoot");
            // Lives in the same workflow directory that InstallLock uses.
            _path = Path.Combine(InstallLock.DirectoryFor(installRoot), FileName);
            _compiledMinimumGeneration = compiledMinimumGeneration;
        }

        /// <summary>
        /// Absent when no record exists. A record that is present but does not parse, or holds
        /// an impossible generation or hash, is Damaged rather than Absent, so a broken record
        /// can never reopen the door to older releases.
        /// </summary>
        public HighWaterRecord Read()
        {
            // A lone ".new" is an interrupted first write: nothing was accepted yet, and the
            // next Accept overwrites it.
            if (!File.Exists(_path)) return new HighWaterRecord(HighWaterState.Absent, null, null);
            AcceptedRelease release;
            string reason;
            if (!StrictJson.TryParseFile(_path, 8L * 1024, 4, out release, out reason))
                return new HighWaterRecord(HighWaterState.Damaged, null, "the accepted release record cannot be read: " + reason);
            if (release.Generation <= 0 || !Hashing.IsWellFormedSha256(release.ManifestSha256))
                return new HighWaterRecord(HighWaterState.Damaged, null, "the accepted release record has no usable release identity");
            return new HighWaterRecord(HighWaterState.Valid, release, null);
        }

        /// <summary>
        /// Weighs a fetched release against the mark without changing it. Only Accept means
        /// the release is newer than anything accepted here.
        /// </summary>
        public GenerationVerdict Judge(long generation, string manifestSha256, out string reason)
        {
            reason = null;
            HighWaterRecord record = Read();
            if (record.State == HighWaterState.Damaged)
            {
                reason = record.Problem;
                return GenerationVerdict.Damaged;
            }
            // The compiled floor holds even for a folder that has accepted nothing yet.
            if (generation < _compiledMinimumGeneration)
            {
                reason = "the release (generation " + generation + ") is older than this launcher accepts (generation " + _compiledMinimumGeneration + ")";
                return GenerationVerdict.Replay;
            }
            if (record.State == HighWaterState.Absent) return GenerationVerdict.Accept;

            AcceptedRelease accepted = record.Release;
            if (generation > accepted.Generation) return GenerationVerdict.Accept;
            if (generation < accepted.Generation)
            {
                reason = "the release (generation " + generation + ") is older than the one this folder already accepted (generation " + accepted.Generation + ")";
                return GenerationVerdict.Replay;
            }
            if (Hashing.ConstantTimeEquals(accepted.ManifestSha256, manifestSha256 ?? ""))
                return GenerationVerdict.AlreadyAccepted;
            reason = "two different releases claim generation " + generation;
            return GenerationVerdict.Equivocation;
        }

        /// <summary>
        /// Moves the mark to the given release, atomically. A generation of zero or a non-hex
        /// hash is refused so a partial or unsigned identity can never be recorded.
        /// </summary>
        public void Accept(long generation, string manifestSha256, DateTime utcNow)
        {
            if (generation <= 0) throw new ArgumentOutOfRangeException("generation");
            if (!Hashing.IsWellFormedSha256(manifestSha256))
                throw new ArgumentException("manifest hash is not well formed", "manifestSha256");
            var record = new AcceptedRelease
            {
                Generation = generation,
                ManifestSha256 = manifestSha256,
                AcceptedUtc = utcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)
            };
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) ClientPreparationWrites.EnsureDirectory(dir);
            string text = JsonConvert.SerializeObject(record, Formatting.Indented);
            string newFile = _path + ".new";
            ClientPreparationWrites.BeforeWrite(newFile);
            ClientPreparationWrites.BeforeWrite(_path);
            // Flush(true) puts the text on disk before the swap. Readers then see either the
            // old record or the new one, never a partial file.
            using (var fs = new FileStream(newFile, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var sw = new StreamWriter(fs)) { sw.Write(text); sw.Flush(); fs.Flush(true); }
            if (File.Exists(_path)) File.Replace(newFile, _path, null); else File.Move(newFile, _path);
            ClientPreparationWrites.WroteText(_path, text);
        }
    }
}
