/*
 * Keeps local counters of install and update attempts and their outcomes, in a JSON ledger under
 * the Reports folder. The ledger is tied to a random epoch that is also written as the consent
 * receipt. The constructor loads the ledger and marks the store unavailable on any inconsistency.
 * Begin counts an attempt, Finish records its single outcome, Due picks rows for sending and
 * Acknowledge records what was sent. Every operation takes the lock, works on copies from Recent,
 * and replaces rows only after the ledger write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia;

// Retains at most one counter row for each day, version, expansion and
// operation. The pseudonymous epoch is purged with the consent choice.
internal sealed class HubReliability
{
    /// <summary>
    /// Recent keeps today plus the 29 preceding UTC days.
    /// </summary>
    private const int Window = 30;
    private const int MaxRows = 2048;
    private const int MaxCount = 1_000_000;
    internal sealed class Bucket
    {
        public string Id = null!;
        public string Day = null!;
        public string Version = null!;
        public string Expansion = null!;
        public string Operation = null!;
        public int Attempts;
        public int Completed;
        public int Failed;
        public int Cancelled;
        public int Acknowledged;
        /// <summary>
        /// Each Begin or Finish raises this sum by one, so a row whose Revision exceeds
        /// Acknowledged has changed since it was last sent.
        /// </summary>
        internal int Revision => Attempts + Completed + Failed + Cancelled;

        /// <summary>
        /// Acknowledged is left out, so only the counts themselves are sent.
        /// </summary>
        internal JObject Payload() => new()
        {
            ["id"] = Id, ["day"] = Day, ["version"] = Version, ["expansion"] = Expansion,
            ["operation"] = Operation, ["attempts"] = Attempts, ["completed"] = Completed,
            ["failed"] = Failed, ["cancelled"] = Cancelled,
        };

        /// <summary>
        /// All fields are strings or ints, so a shallow clone is enough to edit a copy without
        /// touching the committed rows.
        /// </summary>
        internal Bucket Copy() => (Bucket)MemberwiseClone();
    }

    private sealed class Store
    {
        public string Epoch = null!;
        public List<Bucket> Rows = null!;
    }

    // Identifies one started operation and its row so that only its first
    // outcome is counted.
    internal sealed class Attempt
    {
        /// <summary>
        /// Compared with the current epoch in Finish, so an attempt started before consent was
        /// withdrawn and granted again is never counted.
        /// </summary>
        internal string? Epoch;
        internal string? Row;
    }

    private readonly string root;
    private readonly string choice;
    private readonly string withdrawn;
    private readonly string ledger;
    private readonly string version;
    private readonly Func<DateTimeOffset> now;
    private readonly object sync = new();
    private string? epoch;
    private bool unavailable;
    /// <summary>
    /// True while rows holds outcome counts that could not be saved; Due retries the save.
    /// </summary>
    private bool dirty;
    private List<Bucket> rows = new();

    internal bool Enabled { get { lock (sync) return epoch is not null && !unavailable; } }
    internal bool Unavailable { get { lock (sync) return unavailable; } }

    internal HubReliability(string directory, string version, Func<DateTimeOffset>? now = null)
    {
        this.version = version;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        root = Path.Combine(directory, "Reports");
        withdrawn = Path.Combine(root, "reliability-withdrawn.txt");
        choice = Path.Combine(root, "reliability-consent.txt");
        ledger = Path.Combine(root, "reliability-counts.json");
        try
        {
            // A withdrawal marker overrides any consent receipt still on disk.
            Guard(withdrawn);
            if (File.Exists(withdrawn))
            {
                TryClearLedger();
                return;
            }
            string? receipt = Read(choice, 32);
            if (receipt is null || receipt == "off")
            {
                // Disabled restarts remove any stale ledger while remaining
                // locally usable.
                TryClearLedger();
                return;
            }
            // The receipt must be a canonical 32-character lowercase GUID, the same form written
            // by SetEnabled.
            if (!Receipt(receipt))
                throw new InvalidDataException();
            string? text = Read(ledger, 1024 * 1024);
            if (text is null)
                throw new InvalidDataException();
            Store? store = JsonConvert.DeserializeObject<Store>(text);
            // Requires the same epoch, at most 2048 rows, valid rows, unique ids, and at most one
            // row per day, version, expansion and operation.
            if (store is null || store.Epoch != receipt || store.Rows is null
                || store.Rows.Count > MaxRows || store.Rows.Any(row => !Valid(row))
                || store.Rows.Select(row => row.Id).Distinct().Count() != store.Rows.Count
                || store.Rows.GroupBy(b => new { b.Day, b.Version, b.Expansion, b.Operation })
                    .Any(g => g.Count() > 1))
            {
                throw new InvalidDataException();
            }
            epoch = receipt;
            rows = Recent(store.Rows);
        }
        catch
        {
            // A failure leaves epoch null, so Enabled stays false until SetEnabled(true) creates a
            // new epoch.
            unavailable = true;
        }
    }

    internal void SetEnabled(bool enabled)
    {
        lock (sync)
        {
            // Memory is cleared before any write. If "off" cannot be stored, the withdrawal marker
            // is tried. If both fail, the ledger is removed, the error is rethrown and the store
            // stays unavailable.
            if (!enabled)
            {
                epoch = null;
                rows.Clear();
                unavailable = true;
                dirty = false;
                try { Write(choice, "off"); }
                catch
                {
                    try { Write(withdrawn, "off"); }
                    catch { TryClearLedger(); throw; }
                }
                unavailable = false;
                TryClearLedger();
                return;
            }
            if (Enabled)
                return;
            // The empty ledger is written before the receipt, because the constructor rejects a
            // receipt that has no ledger with a matching epoch.
            string next = Guid.NewGuid().ToString("N");
            Save(next, new List<Bucket>());
            Write(choice, next);
            Guard(withdrawn);
            if (File.Exists(withdrawn))
                File.Delete(withdrawn);
            epoch = next;
            rows.Clear();
            unavailable = dirty = false;
        }
    }

    internal Attempt? Begin(string operation, string expansion)
    {
        lock (sync)
        {
            // Other operations or expansions get null and are not counted.
            if (!Enabled || operation is not ("install" or "update") || expansion is not ("vanilla" or "tbc"))
                return null;
            string day = Day(now());
            var next = Recent(rows);
            Bucket bucket = next.FirstOrDefault(b => b.Day == day && b.Version == version
                && b.Expansion == expansion && b.Operation == operation)!;
            if (bucket is null)
            {
                // A full ledger starts no new row, but existing rows can still be incremented.
                if (next.Count >= MaxRows)
                    return null;
                bucket = new Bucket { Id = Guid.NewGuid().ToString("N"), Day = day,
                    Version = version, Expansion = expansion, Operation = operation };
                next.Add(bucket);
            }
            if (bucket.Attempts >= MaxCount)
                return null;
            bucket.Attempts++;
            // If the save fails, the increment is discarded along with the copy and no Attempt is
            // returned.
            return TrySave(next) ? new Attempt { Epoch = epoch, Row = bucket.Id } : null;
        }
    }

    internal void Finish(Attempt? attempt, string outcome)
    {
        if (attempt is null) return;
        lock (sync)
        {
            if (!Enabled || attempt.Epoch != epoch || attempt.Row is null)
                return;
            var next = Recent(rows);
            Bucket bucket = next.FirstOrDefault(b => b.Id == attempt.Row)!;
            // Clearing Row makes a second Finish on the same Attempt do nothing, even when the
            // outcome string is unrecognised.
            attempt.Row = null;
            if (bucket is null)
                return;
            switch (outcome)
            {
                case "completed": bucket.Completed++; break;
                case "failed": bucket.Failed++; break;
                case "cancelled": bucket.Cancelled++; break;
                default: return;
            }
            // Unlike Begin, a failed save keeps the outcome in memory and sets dirty so a later
            // save can persist it.
            if (!TrySave(next))
            {
                rows = next;
                dirty = true;
            }
        }
    }

    internal List<Bucket> Due(Func<Bucket, bool>? eligible = null)
    {
        lock (sync)
        {
            if (!Enabled)
                return new();
            var next = Recent(rows);
            // Unsaved outcomes, or rows that have aged out, are written before selection; if that
            // write fails nothing is due.
            if ((dirty || next.Count != rows.Count) && !TrySave(next))
                return new();
            string today = Day(now());
            // Only rows from completed days are returned, at most eight and oldest first. For
            // example, 3 attempts and 2 completions with nothing acknowledged gives Revision 5,
            // which is greater than 0, so the row is due.
            return next.Where(b => string.CompareOrdinal(b.Day, today) < 0 && b.Revision > b.Acknowledged
                    && (eligible is null || eligible(b)))
                .OrderBy(b => b.Day, StringComparer.Ordinal).Take(8).ToList();
        }
    }

    internal void Acknowledge(Bucket sent)
    {
        lock (sync)
        {
            if (!Enabled)
                return;
            var next = Recent(rows);
            Bucket bucket = next.FirstOrDefault(b => b.Id == sent.Id)!;
            // A stale or impossible revision is ignored. After an acknowledgement of 5, a later
            // outcome raises Revision to 6 and makes the row due again.
            if (bucket is null || sent.Revision <= bucket.Acknowledged || sent.Revision > bucket.Revision)
                return;
            bucket.Acknowledged = sent.Revision;
            // If the save fails, rows stays unchanged, so the acknowledgement is lost and the row
            // will be offered again.
            TrySave(next);
        }
    }

    private List<Bucket> Recent(IEnumerable<Bucket> values)
    {
        // The cutoff is today minus 29 days, compared as "yyyy-MM-dd" strings, which sort in date
        // order.
        string cutoff = Day(now().AddDays(-(Window - 1)));
        return values.Where(b => string.CompareOrdinal(b.Day, cutoff) >= 0).Select(b => b.Copy()).ToList();
    }

    private static string Day(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd",
        CultureInfo.InvariantCulture);

    /// <summary>
    /// Round-tripping rejects uppercase, hyphens or braces that TryParseExact alone would not.
    /// </summary>
    private static bool Receipt(string value) => Guid.TryParseExact(value, "N", out Guid parsed)
        && parsed.ToString("N") == value;

    /// <summary>
    /// The sum is taken as long so that large outcome counts cannot wrap before being compared with
    /// Attempts.
    /// </summary>
    private static bool Valid(Bucket? b) => b is not null && Receipt(b.Id)
        && DateTime.TryParseExact(b.Day, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _) && Version.TryParse(b.Version, out _)
        && b.Expansion is "vanilla" or "tbc" && b.Operation is "install" or "update"
        && b.Attempts is >= 1 and <= MaxCount && b.Completed >= 0 && b.Failed >= 0
        && b.Cancelled >= 0 && (long)b.Completed + b.Failed + b.Cancelled <= b.Attempts
        && b.Acknowledged >= 0 && b.Acknowledged <= b.Revision;

    private bool TrySave(List<Bucket> next)
    {
        // rows and dirty change only after the write succeeds.
        try { Save(epoch!, next); rows = next; dirty = false; return true; }
        catch { return false; }
    }

    private void Save(string key, List<Bucket> values)
        => Write(ledger, JsonConvert.SerializeObject(new Store { Epoch = key, Rows = values }));

    private void Guard(string path)
    {
        HubPublisher.GuardDirectory(root);
        // A file that is a reparse point, such as a symbolic link, is refused rather than
        // followed.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Diagnostics storage is unavailable.");
    }

    private string? Read(string path, int limit)
    {
        Guard(path);
        if (!File.Exists(path)) return null;
        // Oversized files are rejected before they are read into memory.
        if (new FileInfo(path).Length > limit) throw new InvalidDataException();
        return File.ReadAllText(path);
    }

    private void Write(string path, string value)
    {
        // The check runs again after the directory is created, in case the state changed between
        // the two steps.
        Guard(path);
        Directory.CreateDirectory(root);
        Guard(path);
        AtomicFile.Write(path, System.Text.Encoding.UTF8.GetBytes(value));
    }

    private void TryClearLedger()
    {
        // User-profile diagnostics may be unavailable.
        try { Guard(ledger); if (File.Exists(ledger)) File.Delete(ledger); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
