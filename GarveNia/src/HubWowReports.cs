using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>
    /// Game crash logs, which the client writes to its Errors folder, queued as wow-crash
    /// reports. Only the error number, exception code, build and fault address are taken from a
    /// log; its user, computer and path lines never leave the machine.
    /// </summary>
    internal static class HubWowReports
    {
        private static readonly Regex ErrorNumber = new Regex(@"ERROR #([0-9]{1,5})", RegexOptions.CultureInvariant);
        private static readonly Regex ExceptionCode = new Regex(@"Exception:\s*(0x[0-9A-Fa-f]{8})", RegexOptions.CultureInvariant);
        private static readonly Regex ErrorCode = new Regex(@"ERROR #[0-9]{1,5} \((0x[0-9A-Fa-f]{8})\)", RegexOptions.CultureInvariant);
        private static readonly Regex Build = new Regex(@"\(build ([0-9]{1,6})\)", RegexOptions.CultureInvariant);
        private static readonly Regex Address = new Regex(@" at ([0-9A-Fa-f]{4}:[0-9A-Fa-f]{8})", RegexOptions.CultureInvariant);

        internal sealed class Scanner
        {
            private readonly int maximumBytes;
            private readonly object sync = new object();
            /// <summary>
            /// Per client folder, the size and write time each new log had at the last poll. A log
            /// is read only once it is unchanged since then, so one the game is still writing is
            /// never reported half written.
            /// </summary>
            private readonly Dictionary<string, Dictionary<string, Tuple<long, long>>> observed =
                new Dictionary<string, Dictionary<string, Tuple<long, long>>>(StringComparer.OrdinalIgnoreCase);

            internal Scanner(int maximumBytes)
            {
                this.maximumBytes = maximumBytes;
            }

            /// <summary>
            /// Forgets every observation, so logs are looked at afresh under a new consent period.
            /// </summary>
            internal void Reset()
            {
                lock (sync) observed.Clear();
            }

            /// <summary>
            /// Keeps observations only for the folders still being scanned.
            /// </summary>
            internal void Retain(IEnumerable<string> folders)
            {
                var keep = new HashSet<string>(folders, StringComparer.OrdinalIgnoreCase);
                lock (sync)
                    foreach (string folder in observed.Keys.Where(folder => !keep.Contains(folder)).ToList())
                        observed.Remove(folder);
            }

            internal async Task CollectAsync(HubReports reports, string folder, string expansion, long? generation,
                string diagnostics, CancellationToken cancel)
            {
                if (folder == null || !reports.Enabled || !reports.CanScanCrashFolder(folder)) return;
                // Logs are read only for the consent period they were written in.
                DateTimeOffset since = reports.Since;
                string errors = Path.Combine(folder, "Errors");
                string reason;
                if (!Directory.Exists(errors) || !FileSystemGuard.WalkIsClean(folder, errors, out reason)) return;
                long position = Math.Max(reports.ScanPosition(folder, since), since.UtcTicks);
                var logs = new DirectoryInfo(errors).GetFiles("*.txt")
                    .Where(log => log.LastWriteTimeUtc.Ticks > position)
                    .OrderBy(log => log.LastWriteTimeUtc.Ticks).ToList();
                Dictionary<string, Tuple<long, long>> previous;
                var current = logs.ToDictionary(log => log.FullName, log => Tuple.Create(log.Length, log.LastWriteTimeUtc.Ticks),
                    StringComparer.OrdinalIgnoreCase);
                lock (sync)
                {
                    if (!observed.TryGetValue(folder, out previous)) previous = new Dictionary<string, Tuple<long, long>>();
                    observed[folder] = current;
                }
                foreach (FileInfo log in logs)
                {
                    cancel.ThrowIfCancellationRequested();
                    Tuple<long, long> before;
                    // Logs are handled oldest first, so the position can only move past settled
                    // ones; a changing log stops the pass until the next poll.
                    if (!previous.TryGetValue(log.FullName, out before) || !before.Equals(current[log.FullName])) return;
                    if (!FileSystemGuard.WalkIsClean(folder, log.FullName, out reason)) return;
                    byte[] head = await ReadHeadAsync(log.FullName, cancel).ConfigureAwait(false);
                    // The stamp names this exact log, so the same crash is never queued twice.
                    string stamp = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(log.FullName.ToUpperInvariant() + "\n" +
                        log.LastWriteTimeUtc.Ticks + "\n" + log.Length + "\n").Concat(head).ToArray());
                    HubReport report = reports.Create("wow-crash", expansion, generation, "launch", diagnostics);
                    Describe(report.Error, Encoding.UTF8.GetString(head));
                    // A refusal other than an earlier receipt (a full queue, a consent change)
                    // leaves the position, so the log is tried again later.
                    if (!reports.Enqueue(report, false, stamp, since, folder) && !reports.Seen(stamp)) return;
                    reports.ScanPosition(folder, since, log.LastWriteTimeUtc.Ticks);
                }
            }

            private async Task<byte[]> ReadHeadAsync(string path, CancellationToken cancel)
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, true))
                {
                    var buffer = new byte[(int)Math.Min(maximumBytes, stream.Length)];
                    int filled = 0;
                    while (filled < buffer.Length)
                    {
                        int read = await stream.ReadAsync(buffer, filled, buffer.Length - filled, cancel).ConfigureAwait(false);
                        if (read == 0) break;
                        filled += read;
                    }
                    return filled == buffer.Length ? buffer : buffer.Take(filled).ToArray();
                }
            }
        }

        private static void Describe(HubReportError error, string text)
        {
            Match number = ErrorNumber.Match(text);
            error.Type = number.Success ? "Game.error-" + number.Groups[1].Value : "Game.crash";
            Match code = ExceptionCode.Match(text);
            if (!code.Success) code = ErrorCode.Match(text);
            error.Code = code.Success ? code.Groups[1].Value.Substring(0, 2) + code.Groups[1].Value.Substring(2).ToUpperInvariant() : "";
            Match build = Build.Match(text);
            error.Build = build.Success ? build.Groups[1].Value : "";
            Match address = Address.Match(text);
            if (address.Success) error.Frames.Add("WoW.exe:" + address.Groups[1].Value.ToUpperInvariant());
        }
    }
}
