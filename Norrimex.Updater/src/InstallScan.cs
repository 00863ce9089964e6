/*
 * Decides whether a folder holds a supported game client by reading file headers rather than
 * trusting file names. Scan checks WoW.exe's PE headers and version resource, then checks each
 * required archive's MPQ header geometry under Data, then picks a locale. It collects readable
 * problems into an InstallScanResult, and the result succeeds only when no problem was recorded.
 * DetectExpansion runs the same executable check once for Vanilla and once for TBC.
 * RequiredLayoutFiles turns a successful result into install-relative paths, and the only shared
 * state is the read-only name lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Norrimex.Updater
{
    /// <summary>
    /// Pure inspection of a folder the user points us at. No registry access, environment-derived
    /// default paths, input, or networking, so it can be exercised against a temporary tree. Reads
    /// the Windows image headers of WoW.exe and the MPQ archive headers without loading or running
    /// either.
    /// </summary>
    public static class InstallScan
    {
        // base, dbc, interface, model, and both public patch levels are required.
        private static readonly string[] RequiredArchives =
            { "base.MPQ", "dbc.MPQ", "interface.MPQ", "model.MPQ", "patch.MPQ", "patch-2.MPQ" };

        // TBC names the executable the same way Vanilla does.
        private static readonly string[] TbcArchives = { "common.MPQ", "expansion.MPQ", "patch.MPQ", "patch-2.MPQ" };

        /// <summary>
        /// Order matters here, because FindLocale and the TBC locale search both take the first
        /// match in this list, so an earlier entry wins when a folder holds several locales.
        /// </summary>
        private static readonly string[] KnownLocales =
            { "enUS", "enGB", "deDE", "frFR", "esES", "koKR", "zhCN", "zhTW", "ruRU" };

        /// <summary>
        /// Checks the folder as Vanilla with no required locale.
        /// </summary>
        public static InstallScanResult Scan(string folder)
        {
            return Scan(folder, "vanilla");
        }

        /// <summary>
        /// Identifies the client a folder holds, whichever one it is, so a user who offers WoW.exe
        /// gets an answer without having to name the client they already own. Null means the file is
        /// neither, or cannot be read.
        /// </summary>
        public static string DetectExpansion(string folder)
        {
            string problem;
            string path = Path.Combine(folder, "WoW.exe");
            // Vanilla is tried before TBC, and each check's problem text is discarded because only
            // the kind matters here; a file that fails the header checks fails both and gives
            // null.
            if (IsVanillaExecutable(path, out problem)) return "vanilla";
            if (IsTbcExecutable(path, out problem)) return "tbc";
            return null;
        }

        public static InstallScanResult Scan(string folder, string expansion)
        {
            return Scan(folder, expansion, null);
        }

        public static InstallScanResult Scan(string folder, string expansion, string requiredLocale)
        {
            // The value returned by GameExpansion.Require, not the argument, is what is compared
            // to "tbc" below and stored in the result.
            expansion = GameExpansion.Require(expansion);
            List<string> problems = new List<string>();
            // A missing folder returns at once with a single problem and no locale, whereas the
            // later checks keep going and collect every problem they find.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
            {
                return new InstallScanResult(false, null, new[] { "that folder does not exist" }, expansion);
            }

            string executable = Path.Combine(folder, "WoW.exe");
            // An executable problem is recorded but does not stop the scan, so one result can
            // report a bad WoW.exe and missing archives together.
            if (!File.Exists(executable)) problems.Add("no WoW.exe here");
            else
            {
                string exeProblem;
                if (!IsGameExecutable(executable, expansion, out exeProblem)) problems.Add(exeProblem);
            }

            string data = Path.Combine(folder, "Data");
            // Without Data neither archives nor locale can be checked, so the scan returns here
            // with any executable problem it has already collected.
            if (!Directory.Exists(data))
            {
                problems.Add("no Data folder here");
                return new InstallScanResult(false, null, problems, expansion);
            }

            // A file of the right name is not enough. Open each candidate read-only and check its
            // MPQ header/table geometry before trusting it.
            string[] required = expansion == "tbc" ? TbcArchives : RequiredArchives;
            List<string> missing = new List<string>();
            foreach (string archive in required)
            {
                if (!IsArchive(Path.Combine(data, archive))) missing.Add(archive);
            }
            if (missing.Count > 0) problems.Add("Data is missing or has invalid game files: " + string.Join(", ", missing.ToArray()));

            // For Vanilla this is only reported; a null locale means the flat layout and adds no
            // problem.
            string locale = FindLocale(data);

            if (expansion == "tbc")
            {
                // TBC's locale must be complete: every locale archive has to be present and valid,
                // and when a locale is required only that one is accepted.
                locale = Array.Find(KnownLocales, delegate(string candidate)
                {
                    // For example, with requiredLocale "deDE" only deDE is tested, and if any of
                    // its five archives fails the header check the scan fails even when enUS is
                    // complete.
                    return (requiredLocale == null || candidate == requiredLocale) && TbcLocaleIsComplete(data, candidate);
                });
                if (locale == null)
                    problems.Add("Data needs a complete TBC locale (base, locale, expansion-locale and both locale patches).");
            }

            return new InstallScanResult(problems.Count == 0, locale, problems, expansion);
        }

        private static bool IsVanillaExecutable(string path, out string problem)
        {
            return IsGameExecutable(path, "vanilla", out problem);
        }

        private static bool IsTbcExecutable(string path, out string problem)
        {
            return IsGameExecutable(path, "tbc", out problem);
        }

        private static bool IsGameExecutable(string path, string expansion, out string problem)
        {
            // The message starts out generic and names the expansion only after every header check
            // has passed, so the text shows which stage rejected the file.
            problem = "WoW.exe is not a valid Windows game executable";
            try
            {
                using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader reader = new BinaryReader(file))
                {
                    // The DOS header needs at least 64 bytes and the MZ magic, and offset 60 holds
                    // the position of the PE header.
                    if (file.Length < 64 || reader.ReadUInt16() != 0x5A4D) return false;
                    file.Position = 60;
                    uint peOffset = reader.ReadUInt32();
                    // The PE header must come after the DOS header and within the first MiB, and
                    // it must leave room for its signature and the 20-byte file header.
                    if (peOffset < 64 || peOffset > 1048576 || peOffset + 24L > file.Length) return false;
                    file.Position = peOffset;
                    // This requires the PE signature followed by the 32-bit x86 machine type.
                    if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x014C) return false;
                    ushort sections = reader.ReadUInt16(); file.Position = peOffset + 20;
                    ushort optionalSize = reader.ReadUInt16(), characteristics = reader.ReadUInt16();
                    // The executable-image flag is required and the DLL flag is refused, and the
                    // optional header must be at least the 224 bytes of a PE32 header.
                    if (sections == 0 || sections > 96 || optionalSize < 0xE0 || optionalSize > 4096
                        || (characteristics & 0x2) == 0 || (characteristics & 0x2000) != 0) return false;
                    long sectionTable = peOffset + 24 + optionalSize;
                    // The section table follows the optional header at 40 bytes per entry and must
                    // fit in the file, and the next value read, the optional header's magic, must
                    // be PE32.
                    if (sectionTable + sections * 40L > file.Length || reader.ReadUInt16() != 0x010B) return false;
                    file.Position = peOffset + 24 + 16; uint entryPoint = reader.ReadUInt32();
                    file.Position = peOffset + 24 + 56; uint sizeOfImage = reader.ReadUInt32();
                    uint sizeOfHeaders = reader.ReadUInt32();
                    // For example, with peOffset 128, optionalSize 224 and 4 sections the table
                    // ends at 128+24+224+160 = 536, so a SizeOfHeaders of 512 is rejected and 1024
                    // passes if the file is that long.
                    if (sizeOfHeaders < sectionTable + sections * 40L || sizeOfHeaders > file.Length
                        || sizeOfImage < sizeOfHeaders) return false;
                    List<Tuple<uint, uint>> ranges = new List<Tuple<uint, uint>>();
                    bool codeInRange = false;
                    for (int i = 0; i < sections; i++)
                    {
                        // Skips the 8-byte section name to reach the sizes and offsets, and the
                        // later 12-byte skip lands on the section's flags.
                        file.Position = sectionTable + i * 40L + 8L;
                        uint virtualSize = reader.ReadUInt32(), virtualAddress = reader.ReadUInt32();
                        uint rawSize = reader.ReadUInt32(), rawPointer = reader.ReadUInt32();
                        file.Position += 12; uint flags = reader.ReadUInt32();
                        // These are widened to ulong so a huge address plus size cannot wrap
                        // around and slip past the SizeOfImage check.
                        if ((ulong)virtualAddress + Math.Max(virtualSize, rawSize) > sizeOfImage) return false;
                        // A section with no file data gets no file-range check and can never be
                        // the one holding the entry point.
                        if (rawSize == 0) continue;
                        if (rawPointer < sizeOfHeaders || rawPointer + (ulong)rawSize > (ulong)file.Length) return false;
                        foreach (Tuple<uint, uint> existing in ranges)
                        {
                            // File ranges are half-open, so two ranges overlap when each starts
                            // before the other ends, and any overlap between sections rejects the
                            // file.
                            if (rawPointer < existing.Item1 + (ulong)existing.Item2 && existing.Item1 < rawPointer + (ulong)rawSize) return false;
                        }
                        ranges.Add(Tuple.Create(rawPointer, rawSize));
                        // The entry point must fall inside a section flagged executable, measured
                        // by raw size from its virtual address, and one such section is enough.
                        if ((flags & 0x20000000) != 0 && entryPoint >= virtualAddress && entryPoint < virtualAddress + (ulong)rawSize) codeInRange = true;
                    }
                    if (!codeInRange) return false;
                }

                // The version resource is read only after the stream is closed and every header
                // check has passed.
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(path);
                problem = "WoW.exe is not a " + GameExpansion.Label(expansion) + " executable";
                // Vanilla accepts any 1.12.1 build; TBC must be exactly 2.4.3.8606.
                return (expansion == "tbc"
                        ? version.FileMajorPart == 2 && version.FileMinorPart == 4 && version.FileBuildPart == 3 && version.FilePrivatePart == 8606
                        : version.FileMajorPart == 1 && version.FileMinorPart == 12 && version.FileBuildPart == 1)
                    && string.Equals(version.ProductName, "World of Warcraft", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(version.OriginalFilename, "WoW.exe", StringComparison.OrdinalIgnoreCase);
            }
            catch (IOException)
            {
                // Read failures, including EndOfStreamException from a short file, count as not an
                // executable instead of reaching the caller.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        private static bool IsArchive(string path)
        {
            try
            {
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // A missing, locked or unreadable file counts as not an archive, which Scan
                    // then lists as missing or invalid.
                    return IsArchive(stream);
                }
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        // Requires the MPQ signature and table offsets that stay inside the file. A truncated
        // archive that still carries its signature is rejected.
        internal static bool IsArchive(FileStream stream)
        {
            // Rewinds in case the stream was read before, and leaves the reader open so the
            // caller's using block still owns the stream.
            stream.Position = 0;
            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (stream.Length < 32 || reader.ReadUInt32() != 0x1A51504D) return false;
                uint headerSize = reader.ReadUInt32(); uint archiveSize32 = reader.ReadUInt32();
                ushort version = reader.ReadUInt16(), sectorShift = reader.ReadUInt16();
                ulong hashOffset = reader.ReadUInt32(), blockOffset = reader.ReadUInt32();
                uint hashCount = reader.ReadUInt32(), blockCount = reader.ReadUInt32();
                // Only format versions 0 and 1 are accepted, with header sizes of 32 and 44. The
                // hash count must be a power of two: 4096 & 4095 is 0 and passes, while 3000 &
                // 2999 is not 0 and fails.
                if (version > 1 || headerSize != (version == 0 ? 32u : 44u)
                    || stream.Length < headerSize || sectorShift > 16 || hashCount == 0
                    || (hashCount & (hashCount - 1)) != 0 || blockCount == 0
                    || hashCount > 16777216 || blockCount > 16777216) return false;
                // Version 1 ignores the 32-bit archive size field and uses the whole stream length
                // instead.
                ulong archiveSize = version == 0 ? archiveSize32 : (ulong)stream.Length;
                if (archiveSize < headerSize || archiveSize > (ulong)stream.Length) return false;
                ulong hiBlockTableOffset = 0;
                if (version == 1)
                {
                    // The extended header adds a 64-bit offset, read into hiBlockTableOffset, and
                    // then the high words of both table offsets. A zero offset is accepted as absent.
                    // Otherwise it must differ from both table offsets and leave room for two
                    // bytes per block.
                    hiBlockTableOffset = reader.ReadUInt64();
                    hashOffset |= (ulong)reader.ReadUInt16() << 32;
                    blockOffset |= (ulong)reader.ReadUInt16() << 32;
                    // On this version 1 path each table is only required to start inside the
                    // archive, using a length of 1; the table lengths are not checked.
                    if (!ArchiveRange(hashOffset, 1, headerSize, archiveSize) ||
                        !ArchiveRange(blockOffset, 1, headerSize, archiveSize) ||
                        hashOffset == blockOffset) return false;
                    return hiBlockTableOffset == 0 || (hiBlockTableOffset != hashOffset && hiBlockTableOffset != blockOffset
                        && ArchiveRange(hiBlockTableOffset, blockCount * 2UL, headerSize, archiveSize));
                }
                // Hash and block entries are 16 bytes each, and the sizes are computed in ulong so
                // counts up to 16777216 cannot overflow; the two tables must not overlap either.
                ulong hashLength = hashCount * 16UL, blockLength = blockCount * 16UL;
                if (!ArchiveRange(hashOffset, hashLength, headerSize, archiveSize)
                    || !ArchiveRange(blockOffset, blockLength, headerSize, archiveSize)
                    || (hashOffset < blockOffset + blockLength && blockOffset < hashOffset + hashLength)) return false;
                return true;
            }
        }

        private static bool ArchiveRange(ulong offset, ulong length, uint headerSize, ulong archiveSize)
        {
            // offset <= archiveSize is tested first, so the subtraction cannot wrap. For example,
            // with header 32, archive 1000, offset 900 and 8 hash entries (128 bytes), 128 > 100
            // and the range is rejected.
            return offset >= headerSize && offset <= archiveSize && length <= archiveSize - offset;
        }

        private static string FindLocale(string dataFolder)
        {
            // The first pass prefers a locale folder that holds its locale archive, checked for
            // existence only and not validated.
            foreach (string candidate in KnownLocales)
            {
                string folder = Path.Combine(dataFolder, candidate);
                if (!IsRealDirectory(folder)) continue;
                if (!File.Exists(Path.Combine(folder, "locale-" + candidate + ".MPQ"))) continue;

                return candidate;
            }

            // A locale folder without its locale archive is still worth naming.
            foreach (string candidate in KnownLocales)
            {
                // The fallback names the first real locale folder even without its archive, and if
                // there is no locale folder at all the result is null.
                if (IsRealDirectory(Path.Combine(dataFolder, candidate))) return candidate;
            }

            return null;
        }

        /// <summary>
        /// The install-relative files a supported client of the scanned kind must have.
        /// </summary>
        public static IEnumerable<string> RequiredLayoutFiles(InstallScanResult scan)
        {
            // Because this method is an iterator, the exception is thrown when enumeration starts,
            // not when the method is called.
            if (!scan.LooksLikeSupportedClient) throw new InvalidOperationException(string.Join("; ", scan.Problems));
            yield return "WoW.exe";
            string[] required = scan.Expansion == "tbc" ? TbcArchives : RequiredArchives;
            // Paths are relative to the install root and use forward slashes, starting with
            // WoW.exe.
            foreach (string archive in required) yield return "Data/" + archive;
            if (scan.Expansion == "tbc")
            {
                // TBC adds five locale archives under Data/<locale>/, taken from the same list
                // that the completeness check validated.
                foreach (string archive in TbcLocaleArchives(scan.Locale))
                    yield return "Data/" + scan.Locale + "/" + archive;
            }
        }

        private static string[] TbcLocaleArchives(string locale)
        {
            return new[]
            {
                "base-" + locale + ".MPQ",
                "locale-" + locale + ".MPQ",
                "expansion-locale-" + locale + ".MPQ",
                "patch-" + locale + ".MPQ",
                "patch-" + locale + "-2.MPQ"
            };
        }

        /// <summary>
        /// Each archive must pass the MPQ header check, not just exist, and the first failure ends
        /// the check.
        /// </summary>
        private static bool TbcLocaleIsComplete(string data, string locale)
        {
            string folder = Path.Combine(data, locale);
            if (!IsRealDirectory(folder)) return false;
            foreach (string archive in TbcLocaleArchives(locale))
            {
                if (!IsArchive(Path.Combine(folder, archive))) return false;
            }
            return true;
        }

        private static bool IsRealDirectory(string path)
        {
            if (!Directory.Exists(path)) return false;
            // Junctions and symbolic links are refused, so a locale folder that points somewhere
            // else is not counted.
            return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0;
        }
    }

    public sealed class InstallScanResult
    {
        /// <summary>
        /// The flag is stored as LooksLikeSupportedClient for either expansion, and
        /// LooksLikeVanilla adds the expansion test on top of it.
        /// </summary>
        public InstallScanResult(bool looksLikeVanilla, string locale, IList<string> problems, string expansion = "vanilla")
        {
            Expansion = GameExpansion.Require(expansion);
            LooksLikeSupportedClient = looksLikeVanilla;
            Locale = locale;
            Problems = problems;
        }

        /// <summary>Which client the folder was checked against, so a caller can ask about the other one.</summary>
        public string Expansion { get; private set; }

        public bool LooksLikeSupportedClient { get; private set; }

        public bool LooksLikeVanilla { get { return LooksLikeSupportedClient && Expansion == "vanilla"; } }

        public string Locale { get; private set; }

        public string Layout
        {
            get
            {
                // A failed TBC scan can have a null Locale, which concatenates as empty text.
                if (Expansion == "tbc") return "TBC archives with " + Locale + " locale";
                // Both Vanilla shapes are supported: flat archives (no Locale) or archives with a
                // known locale folder.
                return Locale == null ? "Flat Vanilla archives" : "Vanilla archives with locale folder";
            }
        }

        public IList<string> Problems { get; private set; }
    }
}
