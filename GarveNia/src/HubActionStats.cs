/*
 * Keeps a consent-gated, size-bounded ledger of launcher action rows and install or form "journey"
 * rows, saved as JSON under a Reports directory and handed out in small batches that a receiver
 * acknowledges by revision. The constructor restores the ledger only when the consent file's epoch
 * matches it and no withdrawal marker exists. Callers open a row with Begin, report stages and
 * progress, then close it with Finish or FinishWithCause. Each change raises the row's Revision
 * and saves it. Completed downloads on a confirmed connection leave install receipts and journeys,
 * which a later completed launch consumes. All state is guarded by one lock on sync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Linq;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
    /// <summary>Launcher-origin action receipts; website consent must match local withdrawal state.</summary>
    internal sealed class HubActionStats
    {
        /// <summary>
        /// Cap shared by action rows, install receipts, the per-session downloads map and
        /// activeDownloads; Begin returns null once rows reach it.
        /// </summary>
        private const int MaxRows = 256;
        /// <summary>
        /// Every public mutator checks this first: an epoch must exist (consent given) and storage
        /// must not have failed.
        /// </summary>
        internal bool Enabled { get { lock (sync) return epoch != null && !unavailable; } }
        /// <summary>
        /// Set when restore or a save fails, and for the duration of SetEnabled until it completes.
        /// </summary>
        internal bool Unavailable { get { lock (sync) return unavailable; } }
        /// <summary>
        /// Stage index i is bit i of Row.Flags: started=1, contact=2, download=4, verify=8,
        /// apply=16, process-started=32, so valid Flags lie in 1..63. ObserveCore accepts only
        /// indices 1 to 4; bit 32 is set only by a completed launch.
        /// </summary>
        private static readonly string[] Stages = { "started", "contact", "download", "verify", "apply", "process-started" };
        /// <summary>
        /// The two availability operations are ledgered separately, capped at 64 rows, and exported
        /// only to receivers that support onboarding.
        /// </summary>
        private static readonly string[] Operations = { "download", "repair", "launch", "visual-install", "visual-remove", "availability-open", "availability-retry" };
        /// <summary>
        /// "working" is the only open state; a row with any other outcome is removed by Prune once
        /// its last revision is acknowledged.
        /// </summary>
        private static readonly string[] Outcomes = { "working", "completed", "cancelled", "failed" };
        /// <summary>
        /// A cause is kept only on rows whose outcome is "failed"; unknown causes are dropped in
        /// FinishWithCause.
        /// </summary>
        private static readonly string[] Causes = { "access-denied", "disk-full", "file-busy", "io", "timeout", "dns", "tls", "network", "http-4xx", "http-5xx", "auth", "invalid-data", "invalid-selection", "not-ready" };
        /// <summary>
        /// An install step is accepted only on download rows whose last stage is apply.
        /// </summary>
        private static readonly string[] InstallSteps = { "prepare", "verify", "authorize", "register" };
        /// <summary>
        /// Computed once per process: the running image's SHA-256, a test-build flag and the
        /// package.json hash. The result is null only if hashing the image itself throws. Any
        /// manifest problem is swallowed by the inner catch, leaving tested false and package null,
        /// so rows still carry the image hash.
        /// </summary>
        private static readonly Lazy<Tuple<string, bool, string>> runningBuild = new Lazy<Tuple<string, bool, string>>(() =>
        {
            // Missing or malformed current-valid package metadata is treated as unknown, never dirty.
            try
            {
                string image = typeof(HubActionStats).Assembly.Location;
                string hash = Hashing.Sha256File(image);
                bool tested = false; string package = null;
                try
                {
                    // package.json must sit beside the running assembly; if it is missing,
                    // FileInfo.Length throws and the inner catch treats the package as unknown.
                    string metadata = Path.Combine(Path.GetDirectoryName(image), "package.json");
                    // Files over 256 KiB are skipped silently instead of failing.
                    if (new FileInfo(metadata).Length <= 262144)
                    {
                        // All manifest entries are resolved and checked relative to the image's
                        // directory.
                        string removable = Path.GetDirectoryName(image);
                        StartupTrail.Safe(metadata);
                        // The BOM is stripped only for parsing; the package hash on the later line
                        // is taken over the raw bytes read here.
                        byte[] metadataBytes = File.ReadAllBytes(metadata); JObject proof = JObject.Parse(Encoding.UTF8.GetString(metadataBytes).TrimStart('\uFEFF'));
                        // The manifest must be for this assembly version, list 1 to 256 files and
                        // list GarveNia.exe exactly once with the running image's hash.
                        if ((string)proof["kind"] == "full-hub-runtime" && (string)proof["version"] == typeof(HubActionStats).Assembly.GetName().Version.ToString() && proof["sourceClean"]?.Type == JTokenType.Boolean && proof["files"] is JArray files && files.Count > 0 && files.Count <= 256 && files.Count(f => (string)f["path"] == "GarveNia.exe" && (string)f["sha256"] == hash) == 1)
                        {
                            // Paths are de-duplicated case-insensitively, and snapshotBytes totals
                            // every listed file's real size.
                            HashSet<string> relativePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); long snapshotBytes = 0;
                            foreach (JToken item in files)
                            {
                                string relative = (string)item["path"]; string declared = (string)item["sha256"];
                                // Any malformed entry throws, which discards the whole manifest
                                // rather than skipping just that file.
                                if (!HubPackageRelease.IsPackagePath(relative) || !relativePaths.Add(relative) || !Hashing.IsWellFormedSha256(declared)) throw new InvalidDataException();
                                string path = Path.Combine(removable, relative); string blocked;
                                // WalkIsClean must succeed for the entry, and the declared size
                                // must be a JSON integer before it is compared.
                                if (!FileSystemGuard.WalkIsClean(removable, path, out blocked) || item["size"]?.Type != JTokenType.Integer) throw new InvalidDataException();
                                // The checked addition turns an overflowing total into an
                                // exception that takes the same discard path.
                                long size = new FileInfo(path).Length; snapshotBytes = checked(snapshotBytes + size);
                                // Because of short-circuiting, a size mismatch or a total over 256
                                // MiB (268435456) is caught before the file is hashed.
                                if (size != (long)item["size"] || snapshotBytes > 268435456L || Hashing.Sha256File(path) != declared) throw new InvalidDataException();
                            }
                            package = Hashing.Sha256Bytes(metadataBytes); tested = !(bool)proof["sourceClean"];
                        }
                    }
                } catch {}
                // tested is true only when the whole manifest verified and declared sourceClean as
                // false.
                return Tuple.Create(hash, tested, package);
            }
            catch { return null; }
        });

        /// <summary>
        /// Allowed keys for Seen, Cleared and Pending counters; Counters also limits a map to this
        /// many keys (seven).
        /// </summary>
        private static readonly string[] BlockReasons = { "verify", "profile", "running", "missing", "unavailable", "update", "status" };
        /// <summary>
        /// Values for a journey's Minute; RestoreJourneys assigns "lost" when a first process was
        /// recorded but no result arrived before restart.
        /// </summary>
        private static readonly string[] MinuteResults = { "early-error", "early-normal", "running", "lost" };
        /// <summary>
        /// 604,800,000 ms, the window during which an install journey can collect block reports and
        /// a first process.
        /// </summary>
        private static readonly long WeekMs = (long)TimeSpan.FromDays(7).TotalMilliseconds;

        /// <summary>
        /// One action row. Revision counts local changes and Ack is the highest revision the
        /// receiver confirmed, so the row is due while Revision &gt; Ack. The three nullable Wire
        /// flags are fixed on first preparation and decide which optional sections every later
        /// revision carries.
        /// </summary>
        private sealed class Row
        {
            public string Id, Session, Parent, Version, Expansion, Operation, Outcome, LastStage;
            public string BuildSha256, PackageSha256;
            public bool TestBuild;
            public bool? BuildWire, DetailWire, OnboardingWire;
            public string Cause, Motion, InstallStep, InstallRef;
            public int Band, Idle;
            public long Minute;
            public DateTimeOffset Start;
            public int Flags, Revision, Ack, Elapsed, Retries;
            /// <summary>
            /// Stages are rebuilt from Flags bits; for example Flags 11 (1+2+8) gives
            /// ["started","contact","verify"]. The day is the UTC date of Start.
            /// </summary>
            internal JObject Payload()
            {
                JObject row = new JObject { ["id"] = Id, ["session"] = Session, ["day"] = Day(Start),
                    ["version"] = Version, ["expansion"] = Expansion, ["operation"] = Operation,
                    ["revision"] = Revision, ["stages"] = new JArray(Stages.Where((s, i) => (Flags & (1 << i)) != 0)),
                    ["outcome"] = Outcome, ["elapsed_ms"] = Elapsed, ["retries"] = Retries };
                // The build section appears only when BuildWire was fixed to true and an image
                // hash exists.
                if (BuildWire == true && BuildSha256 != null) { JObject build = new JObject { ["sha256"] = BuildSha256, ["test"] = TestBuild };
                    if (PackageSha256 != null) build["package"] = PackageSha256;
                    row["build"] = build; }
                if (OnboardingWire == true && InstallRef != null) row["install_ref"] = InstallRef;
                if (OnboardingWire == true && InstallStep != null) row["install_step"] = InstallStep;
                if (DetailWire == true && Cause != null) row["cause"] = Cause;
                // Progress is reported only while the row is still working; finishing also clears
                // Motion.
                if (DetailWire == true && Motion != null && Outcome == "working")
                    row["progress"] = new JObject { ["band"] = Band, ["motion"] = Motion, ["idle"] = Idle, ["minute"] = Minute };
                if (LastStage != null) row["last_stage"] = LastStage;
                // The parent link goes only to non-onboarding wire rows; onboarding rows use
                // install_ref instead.
                if (Parent != null && !OnboardingWire.GetValueOrDefault()) row["parent"] = Parent;
                return row;
            }
        }
        /// <summary>
        /// Per-row progress tracker: Scope and Bytes identify which counter is sampled, Counter is
        /// its last value, Advance is when it last rose, Advanced records whether it rose within
        /// this sample, and Published throttles output.
        /// </summary>
        private sealed class Sample { public bool Bytes, Advanced; public string Scope; public long Counter; public DateTimeOffset Advance, Published; }
        /// <summary>
        /// A completed download for one client and expansion; Download is the download row id,
        /// which is also the id of its install journey.
        /// </summary>
        private sealed class InstallReceipt
        {
            public string Client, Expansion, Download;
            public DateTimeOffset Completed;
        }
        /// <summary>
        /// Persisted ledger shape; availability rows are stored apart so restore can cap them at 64
        /// before merging them into Rows.
        /// </summary>
        private sealed class Queue { public string Epoch, Connection; public List<Row> Rows, AvailabilityRows; public List<InstallReceipt> Installs; public List<JourneyRow> Journeys; }
        /// <summary>
        /// Block state for one group: repeating the Last reason is ignored, and Pending holds
        /// counts since the group was last cleared.
        /// </summary>
        private sealed class BlockEpisode { public string Last; public Dictionary<string, int> Pending = new Dictionary<string, int>(); }
        /// <summary>
        /// Kind "install" or "form". An install journey's Id is its download row id; At and First
        /// are Unix ms for creation and first process; Proof comes from the receiver's first
        /// acknowledgement. BlockDays buckets "seen-"/"cleared-" counters by UTC day.
        /// </summary>
        private sealed class JourneyRow
        {
            public string Id, Kind, Version, Expansion, Client, Form, Minute, Proof;
            public long At, First; public int Revision = 1, Ack;
            public Dictionary<string, int> Seen = new Dictionary<string, int>(), Cleared = new Dictionary<string, int>();
            public Dictionary<string, BlockEpisode> Groups = new Dictionary<string, BlockEpisode>();
            public SortedDictionary<string, Dictionary<string, int>> BlockDays = new SortedDictionary<string, Dictionary<string, int>>();
            public long LastBlock;
            /// <summary>
            /// A registration payload carries only the base fields with revision 1; DueJourneys
            /// uses it for install rows still without proof.
            /// </summary>
            internal JObject Payload(bool registration)
            {
                JObject row = new JObject { ["id"] = Id, ["kind"] = Kind, ["version"] = Version,
                    ["expansion"] = Expansion, ["at"] = At, ["revision"] = registration ? 1 : Revision };
                if (Kind == "form") row["form"] = Form;
                else if (!registration)
                {
                    row["proof"] = Proof; row["seen"] = JObject.FromObject(Seen); row["cleared"] = JObject.FromObject(Cleared);
                    if (LastBlock != 0) { row["block_days"] = JObject.FromObject(BlockDays); row["last_block"] = LastBlock; }
                    if (First != 0) row["first"] = First;
                    if (Minute != null) row["minute"] = Minute;
                }
                return row;
            }
        }
        private readonly string root;
        /// <summary>
        /// Holds the current epoch id, or "off" after withdrawal.
        /// </summary>
        private readonly string consent;
        /// <summary>
        /// Any content in this marker means withdrawn and overrides the consent file on restore.
        /// </summary>
        private readonly string withdrawn;
        private readonly string ledger;
        /// <summary>
        /// Injectable time source; every day boundary and age limit is computed from it.
        /// </summary>
        private readonly Func<DateTimeOffset> clock;
        private readonly string version;
        /// <summary>
        /// Consent id; null when disabled. The saved ledger must carry the same value to be
        /// restored.
        /// </summary>
        private string epoch;
        /// <summary>
        /// Per-day session id; Begin replaces it when the UTC date returns something different from
        /// sessionDay.
        /// </summary>
        private string session;
        private string sessionDay;
        /// <summary>
        /// SHA-256 identity binding; changing it wipes all rows, receipts and journeys.
        /// </summary>
        private string connection;
        /// <summary>
        /// Not persisted: it becomes true only after BindConnection in this process, so receipts,
        /// journeys and ChoiceEpoch wait for a fresh binding after each start.
        /// </summary>
        private bool connectionConfirmed;
        private bool unavailable;
        private List<Row> rows = new List<Row>();
        private List<JourneyRow> journeys = new List<JourneyRow>();
        /// <summary>
        /// Key "expansion|client" maps to a completed download row id from the current session;
        /// Begin uses it as a launch's Parent.
        /// </summary>
        private readonly Dictionary<string, string> downloads = new Dictionary<string, string>();
        private List<InstallReceipt> installs = new List<InstallReceipt>();
        /// <summary>
        /// Launch row id mapped to the receipt it may consume; while present, it keeps that receipt
        /// and journey from being pruned.
        /// </summary>
        private readonly Dictionary<string, string> launchingInstall = new Dictionary<string, string>();
        /// <summary>
        /// Download row id mapped to expansion, so FinishWithCause can still record an install
        /// after the row itself was pruned.
        /// </summary>
        private readonly Dictionary<string, string> activeDownloads = new Dictionary<string, string>();
        private readonly Dictionary<string, Sample> samples = new Dictionary<string, Sample>();
        private readonly object sync = new object();
        /// <summary>
        /// Restore order: a withdrawal marker wins, "off" discards the ledger, and otherwise the
        /// ledger must pass full validation. A missing consent file leaves the instance plainly
        /// disabled; any exception leaves epoch null and marks it unavailable.
        /// </summary>
        internal HubActionStats(string directory, string version, Func<DateTimeOffset> clock = null)
        {
            root = Path.Combine(directory, "Reports"); this.version = version;
            this.clock = clock ?? (() => DateTimeOffset.UtcNow);
            consent = Path.Combine(root, "action-stats-consent.txt");
            withdrawn = Path.Combine(root, "action-stats-withdrawn.txt");
            ledger = Path.Combine(root, "action-stats-queue.json");
            try
            {
                // Read returns null for a missing file and throws on one over 32 bytes, which also
                // ends in unavailable.
                if (Read(withdrawn, 32) != null) { DiscardLedger(); return; }
                string persistedConsent = Read(consent, 32);
                if (persistedConsent == null) return;
                if (persistedConsent == "off") { DiscardLedger(); return; }
                // A missing ledger deserializes from "" to null, so queue?.Epoch differs from the
                // consent and the check below throws, leaving consent without a ledger
                // unavailable.
                Queue queue = JsonConvert.DeserializeObject<Queue>(Read(ledger, 262144) ?? "");
                if (queue?.AvailabilityRows != null)
                {
                    // Availability rows are merged before general validation, so Valid, the
                    // 256-row cap and id uniqueness apply to them too.
                    if (queue.Rows == null || queue.AvailabilityRows.Count > 64 || queue.AvailabilityRows.Any(r => r == null || !Availability(r.Operation)))
                        throw new InvalidDataException();
                    queue.Rows.AddRange(queue.AvailabilityRows);
                }
                // The consent must be a canonical id equal to the ledger epoch, the binding well
                // formed, every row valid and every row id unique.
                if (!Id(persistedConsent) || queue?.Epoch != persistedConsent || queue.Rows == null || queue.Rows.Count > MaxRows ||
                    queue.Connection != null && !Hashing.IsWellFormedSha256(queue.Connection) || queue.Rows.Any(row => !Valid(row)) ||
                    queue.Rows.Select(row => row.Id).Distinct().Count() != queue.Rows.Count) throw new InvalidDataException();
                installs = queue.Installs ?? new List<InstallReceipt>();
                // Receipts require a stored connection and must be unique both per
                // expansion|client pair and per download id.
                if (installs.Count > MaxRows || installs.Any(i => !ValidReceipt(i)) ||
                    installs.Count != 0 && queue.Connection == null ||
                    installs.Select(i => i.Expansion + "|" + i.Client).Distinct().Count() != installs.Count ||
                    installs.Select(i => i.Download).Distinct().Count() != installs.Count) throw new InvalidDataException();
                epoch = persistedConsent; connection = queue.Connection;
                rows = queue.Rows;
                // Journeys are restored only after connection is set, because RestoreJourneys
                // drops them when there is none.
                bool changed = RestoreJourneys(queue.Journeys);
                if (Prune() || changed) Save();
            }
            catch { unavailable = true; }
        }
        /// <summary>
        /// The round-trip comparison accepts only the lowercase 32-hex "N" form; an uppercase id
        /// fails.
        /// </summary>
        private static bool Id(string s) { return Guid.TryParseExact(s, "N", out Guid parsed) && parsed.ToString("N") == s; }
        private static string NewId() { return Guid.NewGuid().ToString("N"); }
        /// <summary>
        /// UTC calendar date; all day buckets and session days use it.
        /// </summary>
        private static string Day(DateTimeOffset t) { return t.UtcDateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        private static bool Availability(string op) { return op == "availability-open" || op == "availability-retry"; }
        /// <summary>
        /// Cross-field invariants for restored rows. A cause needs "failed". Motion needs
        /// "working", a band in multiples of 10, a last stage with index 1 to 4, and Idle &gt; 0
        /// exactly when Motion is "unchanged". Bit 32 is set exactly for completed launches, and
        /// launch rows never carry bits 2, 4 or 16. For example, a completed launch with Flags 41
        /// (1+8+32) and LastStage "process-started" passes.
        /// </summary>
        private static bool Valid(Row r)
        {
            return r != null && Id(r.Id) && Id(r.Session) && r.Id != r.Session &&
                (r.BuildSha256 == null ? (r.BuildWire != true && !r.TestBuild) : Hashing.IsWellFormedSha256(r.BuildSha256)) &&
                (r.Cause == null || r.Outcome == "failed" && Causes.Contains(r.Cause)) &&
                (r.Motion == null || r.Outcome == "working" && (r.Motion == "sampled" || r.Motion == "advancing" || r.Motion == "unchanged") &&
                r.Band >= 0 && r.Band <= 100 && r.Band % 10 == 0 && r.Minute > 0 && r.Minute <= 100000000 && Array.IndexOf(Stages, r.LastStage) >= 1 && Array.IndexOf(Stages, r.LastStage) <= 4 && r.Motion == "unchanged" == r.Idle > 0 &&
                (r.Idle == 0 || r.Idle == 1 || r.Idle == 5 || r.Idle == 15 || r.Idle == 60)) &&
                (r.InstallRef == null || Id(r.InstallRef) && r.InstallRef != r.Id && r.InstallRef != r.Session && r.Operation == "launch" && r.Outcome == "completed") &&
                (r.InstallStep == null || r.Operation == "download" && r.LastStage == "apply" && InstallSteps.Contains(r.InstallStep)) &&
                (r.Parent == null || Id(r.Parent) && r.Parent != r.Id && r.Operation == "launch") &&
                (r.Expansion == "vanilla" || r.Expansion == "tbc") && Version.TryParse(r.Version, out _) &&
                (r.PackageSha256 == null || Hashing.IsWellFormedSha256(r.PackageSha256)) &&
                Operations.Contains(r.Operation) && Outcomes.Contains(r.Outcome) &&
                r.Revision >= 1 && r.Revision <= 4096 && r.Ack >= 0 && r.Ack <= r.Revision &&
                r.Retries >= 0 && r.Retries <= 999 && r.Elapsed >= 0 && r.Elapsed <= 86400000 &&
                r.Flags >= 1 && r.Flags <= 63 && (r.Flags & 1) != 0 &&
                (r.LastStage == null || Stages.Contains(r.LastStage) && (r.Flags & (1 << Array.IndexOf(Stages, r.LastStage))) != 0) &&
                ((r.Flags & 32) != 0) == (r.Operation == "launch" && r.Outcome == "completed") &&
                ((r.Flags & 32) == 0 || r.LastStage == null || r.LastStage == "process-started") &&
                (r.Operation != "launch" || (r.Flags & (2 | 4 | 16)) == 0);
        }
        /// <summary>
        /// A file that is a reparse point is refused before any read, write or delete.
        /// </summary>
        private void Guard(string file) { HubPublisher.GuardDirectory(root); if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException("Usage storage is unavailable."); }
        /// <summary>
        /// An oversize file throws instead of being truncated, so callers treat it as corrupt.
        /// </summary>
        private string Read(string path, int max) { Guard(path); if (HubLibrary.PathIsMissing(path)) return null; if (new FileInfo(path).Length > max) throw new InvalidDataException(); return File.ReadAllText(path); }
        /// <summary>
        /// Guard runs again after CreateDirectory because the directory may only now exist.
        /// </summary>
        private void Write(string path, string value) { Guard(path); Directory.CreateDirectory(root);
            Guard(path);
            AtomicFile.Write(path, Encoding.UTF8.GetBytes(value)); }
        private void DiscardLedger()
        {
            // Withdrawal is already durable through the marker and must not be
            // reversible by a transient cleanup failure before the next open.
            try { Guard(ledger); if (File.Exists(ledger)) File.Delete(ledger); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Availability rows are split out for the 64-row restore check. Journeys are dropped from
        /// the front, oldest first, until the JSON fits in 256 KiB or none remain; rows and
        /// receipts are never trimmed here.
        /// </summary>
        private void Save()
        {
            Queue persisted = new Queue { Epoch = epoch, Connection = connection,
                Rows = rows.Where(r => !Availability(r.Operation)).ToList(),
                AvailabilityRows = rows.Where(r => Availability(r.Operation)).ToList(),
                Installs = installs, Journeys = journeys };
            string value = JsonConvert.SerializeObject(persisted);
            // persisted.Journeys is the same list object, so each removal shows up in the next
            // serialization.
            while (Encoding.UTF8.GetByteCount(value) > 262144 && journeys.Count > 0)
            {
                journeys.RemoveAt(0);
                value = JsonConvert.SerializeObject(persisted);
            }
            Write(ledger, value);
        }
        /// <summary>
        /// A failure marks the instance unavailable, which turns Enabled false, so most callers
        /// return null or stop after a false result.
        /// </summary>
        private bool TrySave()
        {
            // Serialization and bounded compaction are reachable outside the
            // comparatively narrow file catch; memory remains authoritative.
            try { Save(); return true; } catch { unavailable = true; return false; }
        }
        /// <summary>
        /// Rows are removed if they started before today-6 or after today (UTC), or are finished
        /// and fully acknowledged. For example, with today the 10th, a row from the 4th stays and
        /// one from the 3rd goes. Receipts expire after seven days unless a working launch still
        /// holds them. Returns whether anything was removed.
        /// </summary>
        private bool Prune()
        {
            DateTime now = clock().UtcDateTime; DateTime today = now.Date;
            int pruned = rows.RemoveAll(r => r.Start.UtcDateTime.Date < today.AddDays(-6) || r.Start.UtcDateTime.Date > today || r.Ack == r.Revision && r.Outcome != "working");
            // Side maps keyed by row id are trimmed to the surviving rows.
            if (pruned > 0) foreach (string id in samples.Keys.Except(rows.Select(r => r.Id)).ToList()) samples.Remove(id);
            if (pruned > 0) foreach (string id in launchingInstall.Keys.Except(rows.Select(r => r.Id)).ToList()) launchingInstall.Remove(id);
            DateTimeOffset clockNow = clock(); bool changed = PruneJourneys(clockNow);
            // The single | makes the row and journey results combine without short-circuit; all
            // three prunes have already run before this line.
            return installs.RemoveAll(i => i.Completed > clockNow || clockNow - i.Completed >= TimeSpan.FromDays(7) && !launchingInstall.ContainsValue(i.Download)) > 0 || pruned > 0 | changed;
        }
        /// <summary>
        /// Clears only per-session state; persisted rows, receipts and journeys are left in place.
        /// </summary>
        private void Rotate()
        {
            session = null; sessionDay = null; downloads.Clear(); samples.Clear();
        }
        private static bool ValidReceipt(InstallReceipt receipt)
        {
            return receipt != null && Id(receipt.Client) && Id(receipt.Download) && (receipt.Expansion == "vanilla" || receipt.Expansion == "tbc") && receipt.Completed != default(DateTimeOffset);
        }
        /// <summary>
        /// Returns true at most once per Reports directory: only when no consent, marker or ledger
        /// exists, and the offered marker is created with CreateNew, which fails if it already
        /// exists.
        /// </summary>
        internal bool ClaimFirstOffer()
        {
            lock (sync)
            {
                if (unavailable || epoch != null) return false;
                try
                {
                    if (Read(withdrawn, 32) != null || Read(consent, 32) != null || Read(ledger, 262144) != null) return false;
                    string state = Path.Combine(root, "action-stats-offered.txt");
                    Guard(state); Directory.CreateDirectory(root); Guard(state);
                    using (FileStream stream = new FileStream(state, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    { stream.WriteByte(1); stream.Flush(true); }
                    return true;
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Enabling while already enabled does nothing. Any other call wipes all memory and holds
        /// unavailable true until the new state is durable.
        /// </summary>
        internal void SetEnabled(bool enable)
        {
            lock (sync)
            {
                // Not Enabled covers both never-enabled and unavailable, so enable also recovers
                // an unavailable instance.
                if (enable && Enabled) return; Rotate(); installs.Clear(); journeys.Clear(); launchingInstall.Clear();
                activeDownloads.Clear();
                connectionConfirmed = false;
                epoch = null; rows.Clear(); connection = null;
                unavailable = true;
                if (!enable)
                {
                    // Everything necessary for withdrawal is closed before any
                    // best-effort delete can change the result.
                    try { Write(consent, "off"); } catch {
                        // If the consent file cannot be written, the withdrawal marker records the
                        // choice instead; if both fail, the ledger is still discarded and the
                        // error is rethrown with the instance left unavailable.
                        try { Write(withdrawn, "off"); }
                        catch { DiscardLedger(); throw; }
                    }
                    DiscardLedger();
                    // Epoch stays null, so Enabled is false even though unavailable is cleared.
                    unavailable = false; return;
                }
                // Each consent gets a fresh epoch, so a later restore never reuses an older
                // ledger.
                epoch = NewId();
                try
                {
                    // The empty ledger is saved before the consent is written, so the consent
                    // never names a ledger that is missing, which restore would treat as corrupt.
                    Save(); Write(consent, epoch); Guard(withdrawn);
                    if (File.Exists(withdrawn)) File.Delete(withdrawn);
                    unavailable = false;
                }
                catch { epoch = null; throw; }
            }
        }
        /// <summary>
        /// A null or malformed binding clears confirmation and counts as no binding. The same
        /// binding keeps stored data, and any different one wipes it.
        /// </summary>
        internal void BindConnection(string binding)
        {
            lock (sync)
            {
                if (!Enabled) return;
                connectionConfirmed = binding != null && Hashing.IsWellFormedSha256(binding);
                if (!connectionConfirmed) binding = null;
                if (binding == connection) return;
                Rotate(); installs.Clear(); journeys.Clear(); launchingInstall.Clear(); activeDownloads.Clear(); rows.Clear(); connection = binding; TrySave(); // Never export usage across identities.
            }
        }
        /// <summary>
        /// Returns the new row id, or null when disabled, inputs are unknown, a cap is reached or
        /// the save fails.
        /// </summary>
        internal string Begin(string operation, string expansion, string clientId = null)
        {
            lock (sync)
            {
                if (!Enabled || !Operations.Contains(operation) || (expansion != "vanilla" && expansion != "tbc")) return null;
                DateTimeOffset clockNow = clock();
                string localDay = Day(clockNow);
                // The session id changes when the UTC date changes, which also clears the
                // same-session download links.
                if (sessionDay != localDay) { Rotate(); session = NewId(); sessionDay = localDay; }
                Prune();
                if (rows.Count >= MaxRows || Availability(operation) && rows.Count(existing => Availability(existing.Operation)) >= 64) return null;
                string installRef = null;
                // A launch inherits as Parent the download row that installed this client earlier
                // in the same session.
                if (operation == "launch" && clientId != null) downloads.TryGetValue(expansion + "|" + clientId, out installRef);
                Row row = new Row { Id = NewId(), Session = session, Parent = installRef, Version = version,
                    Expansion = expansion, Operation = operation, Outcome = "working",
                    LastStage = "started", Start = clockNow, Flags = 1, Revision = 1 };
                Tuple<string, bool, string> build = runningBuild.Value;
                row.BuildSha256 = build?.Item1; row.TestBuild = build?.Item2 ?? false; row.PackageSha256 = build?.Item3;
                // The receipt is only reserved here; FinishWithCause consumes it if the launch
                // completes.
                if (operation == "launch" && connectionConfirmed && Id(clientId))
                {
                    InstallReceipt receipt = installs.Find(i => i.Client == clientId && i.Expansion == expansion);
                    if (receipt != null) launchingInstall[row.Id] = receipt.Download;
                }
                rows.Add(row);
                if (!TrySave()) return null;
                // A refused telemetry row must never leave a fake successor link.
                if (connectionConfirmed && operation == "download" && activeDownloads.Count < MaxRows) activeDownloads[row.Id] = expansion;
                return row.Id;
            }
        }
        internal JObject PrepareDelivery(string id, bool supportsBuild) { return PrepareForReceiver(id, supportsBuild, false); }
        internal JObject PrepareForReceiver(string id, bool supportsBuild, bool supportsDetails) { return PrepareForOnboarding(id, supportsBuild, supportsDetails, false); }
        /// <summary>
        /// The first preparation fixes the wire flags so that all later revisions of the row stay
        /// within what that receiver accepted. A row already prepared with build or detail sections
        /// is withheld from receivers lacking them.
        /// </summary>
        internal JObject PrepareForOnboarding(string id, bool supportsBuild, bool supportsDetails, bool supportsOnboarding)
        {
            lock (sync)
            {
                // Only rows with an unacknowledged revision can be prepared.
                Row row = rows.FirstOrDefault(r => r.Id == id && r.Revision > r.Ack);
                if (!Enabled || row == null || row.BuildWire == true && !supportsBuild || row.DetailWire == true && !supportsDetails) return null;
                if (!supportsOnboarding && (Availability(row.Operation) || row.OnboardingWire == true)) return null;
                if (row.OnboardingWire == null)
                {
                    // OnboardingWire can be true only on the first preparation, while BuildWire is
                    // still null. For example, a download row prepared for a receiver supporting
                    // all three gets onboarding and detail on, and build on when an image hash
                    // exists.
                    row.OnboardingWire = row.BuildWire == null && supportsOnboarding && (Availability(row.Operation) ||
                        row.Operation == "download" || row.Operation == "launch");
                    if (!TrySave()) return null;
                }
                if (row.DetailWire == null)
                {
                    row.DetailWire = row.BuildWire == null && supportsDetails;
                    row.BuildWire = row.BuildWire ?? supportsBuild && row.BuildSha256 != null;
                    if (!TrySave()) return null;
                }
                return row.Payload();
            }
        }
        /// <summary>
        /// Pruning happens first; a failed save after pruning yields null, as does a row that is no
        /// longer working.
        /// </summary>
        private Row Working(string id)
        {
            if (!Enabled || id == null || Prune() && !TrySave()) return null;
            return rows.FirstOrDefault(r => r.Id == id && r.Outcome == "working");
        }
        /// <summary>
        /// Elapsed never decreases and is clamped to 0..86,400,000 ms; every change raises Revision
        /// and saves.
        /// </summary>
        private void Advance(Row r)
        {
            double elapsed = (clock() - r.Start).TotalMilliseconds;
            r.Elapsed = Math.Max(r.Elapsed, (int)Math.Max(0, Math.Min(86400000, elapsed)));
            r.Revision++; TrySave();
        }
        internal void Progress(string id, string stage, bool retry = false) { Observe(id, stage, null, null, retry); }
        /// <summary>
        /// Percent comes from bytes when BytesTotal &gt; 0, else from files. For example, 300 of
        /// 1200 bytes gives 25. Inconsistent counts give null, which skips sampling.
        /// </summary>
        internal void ObserveNative(string id, UpdateProgress update)
        {
            string phase = update.Phase ?? "", stage = HubOperationHistory.Stage(phase);
            // These phases, reported under "configure", are counted as the apply stage.
            if (stage == "configure" && (phase == "Assembling visuals" || phase == "Preparing visuals" ||
                phase == "Copying" || phase == "Backing up" || phase == "Clearing cache" || phase == "Removing retired file"))
                stage = "apply";
            bool byteScope = update.BytesTotal > 0;
            long total = byteScope ? update.BytesTotal : update.FilesTotal;
            long done = byteScope ? update.BytesDone : update.FilesDone;
            // The scope joins phase, current file and unit, so a change of file or unit restarts
            // the progress sample.
            ObserveCore(id, stage, total <= 0 || done < 0 || done > total ? (int?)null : (int)(100m * done / total), done, false,
                phase + "|" + update.CurrentFile + (byteScope ? "|bytes" : "|files"));
        }
        internal void Observe(string id, string stage, int? percent, long? bytes, bool retry = false) { ObserveCore(id, stage, percent, bytes, retry, null); }
        internal void ObserveInstall(string id, HubCopyProgress value)
        {
            ObserveCore(id, value.InstallStage, value.Percent, value.ObservedBytes, value.IsRangeRetry, value.CounterScope, value.InstallStep);
        }
        /// <summary>
        /// Stages must have index 1 to 4, launch rows accept only verify, and revisions stop at
        /// 4095. Repeated identical reports change nothing unless a progress sample publishes.
        /// </summary>
        private void ObserveCore(string id, string stage, int? percent, long? bytes, bool retry, string scope, string installStep = null)
        {
            lock (sync)
            {
                Row r = Working(id);
                int e = Array.IndexOf(Stages, stage);
                if (r == null || r.Revision >= 4095 || e < 1 || e >= 5 || r.Operation == "launch" && stage != "verify") return;
                if (installStep != null && (r.Operation != "download" || stage != "apply" || !InstallSteps.Contains(installStep))) return;
                // A stage or install-step change, or a counted retry, counts as a change and
                // resets the progress sample.
                bool changed = stage != r.LastStage || installStep != r.InstallStep || retry && r.Retries < 999; r.InstallStep = installStep;
                if (changed) { samples.Remove(id); r.Motion = null; }
                if (retry && r.Retries < 999) r.Retries++;
                r.LastStage = stage; r.Flags |= 1 << e;
                // Sampling runs unless the row was already prepared without details (DetailWire
                // false).
                if (r.DetailWire != false && percent >= 0 && percent <= 100 && (bytes == null || bytes >= 0))
                    changed |= SampleProgress(r, percent.Value, bytes, scope);
                if (changed) Advance(r);
            }
        }
        /// <summary>
        /// A new sample starts when none exists, or the scope, unit or direction changes; it keeps
        /// the last Published time so the five-minute throttle still holds. Worked case: last rise
        /// 7 minutes ago, last publish 6 minutes ago, 47 percent gives Motion "unchanged", Idle 5
        /// and Band 40.
        /// </summary>
        private bool SampleProgress(Row row, int percent, long? bytes, string scope)
        {
            DateTimeOffset now = clock();
            long counter = bytes ?? percent; Sample sample;
            if (!samples.TryGetValue(row.Id, out sample) || scope != sample.Scope || bytes.HasValue != sample.Bytes || counter < sample.Counter)
            {
                DateTimeOffset preservedPublication = sample == null ? DateTimeOffset.MinValue : sample.Published;
                sample = new Sample { Scope = scope, Bytes = bytes.HasValue, Advance = now, Counter = counter, Published = preservedPublication };
                samples[row.Id] = sample;
            }
            else if (counter > sample.Counter) { sample.Counter = counter; sample.Advance = now; sample.Advanced = true; }
            // While throttled, the counter is still updated but the row is not changed.
            if (now - sample.Published < TimeSpan.FromMinutes(5)) return false;
            double minutes = Math.Max(0, (now - sample.Advance).TotalMinutes);
            row.Motion = minutes >= 1 ? "unchanged" : sample.Advanced ? "advancing" : "sampled";
            row.Band = percent / 10 * 10;
            row.Idle = minutes >= 60 ? 60 : minutes >= 15 ? 15 : minutes >= 5 ? 5 : minutes >= 1 ? 1 : 0;
            // Minute is whole minutes since the Unix epoch.
            row.Minute = now.ToUnixTimeSeconds() / 60; sample.Published = now; return true;
        }
        internal void Finish(string id, string outcome, string installedClientId = null) { FinishWithCause(id, outcome, null, installedClientId); }
        /// <summary>
        /// Closes a working row, or records an install for a tracked download row that was already
        /// pruned. startedAt lets the caller date a launch for receipt matching. Non-terminal or
        /// unknown outcomes are ignored.
        /// </summary>
        internal void FinishWithCause(string id, string outcome, string cause, string installedClientId = null, DateTimeOffset? startedAt = null)
        {
            lock (sync)
            {
                Row r = Working(id);
                string activeExpansion = null;
                // The tracked entry is removed whatever the outcome, so it can yield at most one
                // install.
                if (id != null && activeDownloads.TryGetValue(id, out activeExpansion)) activeDownloads.Remove(id);
                if (r == null && Enabled && connectionConfirmed && activeExpansion != null && outcome == "completed" && Id(installedClientId))
                { RememberInstall(id, activeExpansion, installedClientId); TrySave(); }
                if (r == null || outcome == "working" || !Outcomes.Contains(outcome)) return;
                samples.Remove(id); r.Motion = null; r.Outcome = outcome; if (outcome == "failed" && Causes.Contains(cause)) r.Cause = cause;
                // A completed launch always ends on process-started, matching the bit-32 rule in
                // Valid.
                if (outcome == "completed" && r.Operation == "launch") { r.Flags |= 32; r.LastStage = "process-started"; }
                if (r.Operation == "download" && outcome == "completed" && Id(installedClientId))
                {
                    string key = r.Expansion + "|" + installedClientId;
                    // Link only confirmations from the current webview process.
                    if (r.Session == session && (downloads.Count < MaxRows || downloads.ContainsKey(key))) downloads[key] = id;
                    // Install receipts are daemon-owned and survive process replacement.
                    if (connectionConfirmed) RememberInstall(id, r.Expansion, installedClientId);
                }
                string install;
                // A receipt reserved by Begin is used at most once and only by a completed launch
                // dated within seven days after the install, for the same client when one is
                // given. The journey's first process is marked and both receipt and download link
                // are removed.
                if (launchingInstall.TryGetValue(r.Id, out install))
                {
                    launchingInstall.Remove(r.Id);
                    InstallReceipt receipt = installs.Find(i => i.Download == install && i.Expansion == r.Expansion);
                    DateTimeOffset observed = startedAt ?? clock();
                    // A receipt is one-shot; replayed launches must not inflate it.
                    if (connectionConfirmed && outcome == "completed" && receipt != null && observed >= receipt.Completed && observed - receipt.Completed < TimeSpan.FromDays(7) && (installedClientId == null || installedClientId == receipt.Client))
                    { r.InstallRef = receipt.Download; MarkFirstProcess(receipt.Download, observed.ToUnixTimeMilliseconds()); installs.Remove(receipt); downloads.Remove(receipt.Expansion + "|" + receipt.Client); }
                }
                Advance(r);
            }
        }
        /// <summary>
        /// Due assumes a receiver supporting every section. All variants return at most 8 payloads
        /// and do not fix wire flags, so rows still unprepared are sent without optional sections.
        /// </summary>
        internal List<JObject> Due() { return DueForOnboarding(true, true, true); }
        internal List<JObject> DueForReceiver(bool supportsBuild) { return DueForCapabilities(supportsBuild, false); }
        internal List<JObject> DueForCapabilities(bool supportsBuild, bool supportsDetails) { return DueForOnboarding(supportsBuild, supportsDetails, false); }
        internal List<JObject> DueForOnboarding(bool supportsBuild, bool supportsDetails, bool supportsOnboarding)
        {
            lock (sync)
            {
                if (!Enabled || Prune() && !TrySave()) return new List<JObject>();
                return rows.Where(r => r.Revision > r.Ack && (supportsOnboarding || !Availability(r.Operation) && r.OnboardingWire != true) && (r.BuildWire != true || supportsBuild) && (r.DetailWire != true || supportsDetails)).Take(8).Select(r => r.Payload()).ToList();
            }
        }
        /// <summary>
        /// Only a revision above Ack and not above Revision is accepted; stale or future
        /// acknowledgements are ignored.
        /// </summary>
        internal void Acknowledge(string id, int revision)
        {
            lock (sync)
            {
                if (!Enabled) return; Row r = rows.Find(item => item.Id == id);
                if (r == null || revision <= r.Ack || revision > r.Revision) return;
                r.Ack = revision; Prune(); TrySave();
            }
        }
        /// <summary>
        /// True for an install journey still bound to a client, with no first process, created
        /// within the last week and not dated in the future.
        /// </summary>
        private bool Eligible(JourneyRow row, long now)
        {
            return row.Kind == "install" && row.Client != null && row.First == 0 && row.At <= now && now - row.At < WeekMs;
        }
        internal bool IsBoundTo(string key) { lock (sync) return Enabled && connectionConfirmed && connection != null && connection == key; }
        /// <summary>
        /// The epoch is exposed only while consent is active and the connection was confirmed in
        /// this process.
        /// </summary>
        internal string ChoiceEpoch { get { lock (sync) return Enabled && connectionConfirmed ? epoch : null; } }
        internal bool HasRecentInstall(string expansion)
        {
            lock (sync) return Enabled && connectionConfirmed && journeys.Any(r => r.Expansion == expansion && Eligible(r, clock().ToUnixTimeMilliseconds()));
        }
        /// <summary>
        /// Keys must be block reasons and values 1..4096.
        /// </summary>
        private static bool Counters(Dictionary<string, int> counts)
        { return counts != null && counts.Count <= BlockReasons.Length && counts.All(p => BlockReasons.Contains(p.Key) && p.Value > 0 && p.Value <= 4096); }
        /// <summary>
        /// BlockDays must rebuild Seen and Cleared exactly. Day keys lie between the UTC days of At
        /// and LastBlock, with at most 8 days and 14 counters per day, and the last block's day
        /// present. Example: Seen {running:2} and Cleared {running:1} need totals seen-running 2
        /// and cleared-running 1, two keys in all.
        /// </summary>
        private static bool ValidBlockDays(JourneyRow row)
        {
            if (row.BlockDays == null || row.BlockDays.Count > 8) return false;
            // Without any block, there must be neither day buckets nor a LastBlock.
            if (row.Seen.Count == 0) return row.BlockDays.Count == 0 && row.LastBlock == 0;
            if (row.LastBlock < row.At || row.LastBlock - row.At >= WeekMs || row.LastBlock > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds() || row.First != 0 && row.LastBlock > row.First) return false;
            string start = Day(DateTimeOffset.FromUnixTimeMilliseconds(row.At)), end = Day(DateTimeOffset.FromUnixTimeMilliseconds(row.LastBlock));
            if (!row.BlockDays.ContainsKey(end)) return false;
            Dictionary<string, int> totals = new Dictionary<string, int>();
            foreach (KeyValuePair<string, Dictionary<string, int>> day in row.BlockDays)
            {
                DateTime parsed;
                if (!DateTime.TryParseExact(day.Key, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) || string.CompareOrdinal(day.Key, start) < 0 || string.CompareOrdinal(day.Key, end) > 0 || day.Value == null || day.Value.Count == 0 || day.Value.Count > 14) return false;
                foreach (KeyValuePair<string, int> pair in day.Value)
                { if (pair.Value < 1 || pair.Value > 4096) return false; totals[pair.Key] = Count(totals, pair.Key) + pair.Value; }
            }
            return totals.Count == row.Seen.Count + row.Cleared.Count && row.Seen.All(p => Count(totals, "seen-" + p.Key) == p.Value) && row.Cleared.All(p => Count(totals, "cleared-" + p.Key) == p.Value);
        }
        /// <summary>
        /// Form journeys carry only a form state. Install journeys before a first process may hold
        /// a client but no minute; afterwards the client is cleared, First lies within a week of At
        /// and Minute, if set, is a known result.
        /// </summary>
        private static bool ValidJourney(JourneyRow r)
        {
            Version parsedVersion;
            if (r == null || r.BlockDays == null || r.BlockDays.Count > 8 || !Id(r.Id) || !Version.TryParse(r.Version, out parsedVersion) || r.Expansion != "vanilla" && r.Expansion != "tbc" || r.At <= 0 || r.At > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds() || r.Revision < 1 || r.Revision > 8192 || r.Ack < 0 || r.Ack > r.Revision || !Counters(r.Seen) || !Counters(r.Cleared) || !ValidBlockDays(r) || r.Cleared.Any(p => { int seen; return !r.Seen.TryGetValue(p.Key, out seen) || p.Value > seen; }) || r.Groups == null || r.Groups.Count > 16 || r.Groups.Any(p => !Hashing.IsWellFormedSha256(p.Key) || p.Value == null || !BlockReasons.Contains(p.Value.Last) || !Counters(p.Value.Pending))) return false;
            if (r.Kind == "form") return r.Client == null && r.Proof == null && r.First == 0 && r.Minute == null && new[] { "ready", "closed", "install" }.Contains(r.Form) && r.Seen.Count == 0 && r.Cleared.Count == 0 && r.Groups.Count == 0;
            if (r.Kind == "install" && r.Form == null)
            {
                if (r.Proof == null || Hashing.IsWellFormedSha256(r.Proof))
                    return r.First == 0 ? (r.Client == null || Id(r.Client)) && r.Minute == null :
                        r.Client == null && r.First >= r.At && r.First - r.At < WeekMs && (r.Minute == null || MinuteResults.Contains(r.Minute));
            }
            return false;
        }
        /// <summary>
        /// One invalid or duplicate journey discards the whole list, and true makes the constructor
        /// save without them. The list is also discarded when no connection is stored.
        /// </summary>
        private bool RestoreJourneys(List<JourneyRow> saved)
        {
            if (saved == null) return false;
            if (connection == null || saved.Count > 96 || saved.Any(r => !ValidJourney(r)) || saved.Select(r => r.Id).Distinct().Count() != saved.Count) return true;
            journeys = saved;
            // A recorded first process with no minute result is marked "lost" and re-exported with
            // a new revision.
            bool changed = false; foreach (JourneyRow row in journeys.Where(r => r.First > 0 && r.Minute == null)) { row.Minute = "lost"; row.Revision++; changed = true; }
            return changed;
        }
        /// <summary>
        /// Removes future-dated journeys. Also removes forms older than six days, or settled and
        /// acknowledged; first-process journeys with an old First, or a reported and acknowledged
        /// minute; and unfinished installs over a week old, unless a launch holds them, once
        /// acknowledged or without a recent block (LastBlock 0 counts as old).
        /// </summary>
        private bool PruneJourneys(DateTimeOffset now)
        {
            DateTime today = now.UtcDateTime.Date;
            long since = new DateTimeOffset(today.AddDays(-6), TimeSpan.Zero).ToUnixTimeMilliseconds(), until = now.ToUnixTimeMilliseconds();
            return journeys.RemoveAll(r => r.At > until || (r.Kind == "form" ? r.At < since || r.Form != "ready" && r.Ack == r.Revision : r.First != 0 ? r.First < since || r.Minute != null && r.Ack == r.Revision : until - r.At >= WeekMs && !launchingInstall.ContainsValue(r.Id) && (r.Ack == r.Revision || r.LastBlock < since))) > 0;
        }
        /// <summary>
        /// Replaces any earlier receipt for the pair and evicts the oldest receipt at 256. Older
        /// acknowledged unfinished journeys are dropped and the rest detached from the client, so
        /// only the new journey, whose Id is the download id, collects block reports. It is added
        /// only below 96 journeys.
        /// </summary>
        private void RememberInstall(string id, string expansion, string client)
        {
            DateTimeOffset now = clock(); PruneJourneys(now); installs.RemoveAll(i => i.Expansion == expansion && i.Client == client);
            if (installs.Count >= MaxRows) installs.Remove(installs.OrderBy(i => i.Completed).First());
            installs.Add(new InstallReceipt { Client = client, Expansion = expansion, Download = id, Completed = now });
            journeys.RemoveAll(r => r.Client == client && r.Expansion == expansion && r.First == 0 && r.Ack == r.Revision);
            foreach (JourneyRow update in journeys.Where(r => r.Client == client && r.Expansion == expansion)) update.Client = null;
            if (journeys.Count < 96) journeys.Add(new JourneyRow { Id = id, Kind = "install", At = now.ToUnixTimeMilliseconds(), Version = version, Expansion = expansion, Client = client });
        }
        /// <summary>
        /// Records why a client's newest eligible install journey is blocked, per group. A repeat
        /// of the group's last reason is ignored, new groups stop at 16, and "ready" moves the
        /// pending counts to Cleared. Example: running, running, update, ready gives Seen and
        /// Cleared each {running:1, update:1}.
        /// </summary>
        internal void ObserveBlock(string client, string expansion, string group, string reason)
        {
            lock (sync)
            {
                if (!Enabled || !connectionConfirmed || !Id(client) || !Hashing.IsWellFormedSha256(group) || !BlockReasons.Contains(reason) && reason != "ready") return;
                DateTimeOffset instant = clock();
                JourneyRow row = journeys.Find(j => j.Client == client && j.Expansion == expansion && Eligible(j, instant.ToUnixTimeMilliseconds()));
                // Reports dated before the last block, or made while a launch holds the journey,
                // are ignored.
                if (row == null || row.Revision >= 4090 || instant.ToUnixTimeMilliseconds() < row.LastBlock || launchingInstall.ContainsValue(row.Id)) return;
                BlockEpisode episode; row.Groups.TryGetValue(group, out episode);
                if (reason == "ready")
                {
                    if (episode == null) return;
                    foreach (KeyValuePair<string, int> pending in episode.Pending) { row.Cleared[pending.Key] = Count(row.Cleared, pending.Key) + pending.Value; AddBlockDay(row, instant, "cleared-" + pending.Key, pending.Value); }
                    row.Groups.Remove(group);
                }
                else
                {
                    if (episode?.Last == reason || episode == null && row.Groups.Count >= 16) return;
                    if (episode == null) row.Groups[group] = episode = new BlockEpisode(); episode.Last = reason;
                    episode.Pending[reason] = Count(episode.Pending, reason) + 1; row.Seen[reason] = Count(row.Seen, reason) + 1; AddBlockDay(row, instant, "seen-" + reason, 1);
                }
                row.Revision++; TrySave();
            }
        }
        private static int Count(Dictionary<string, int> counts, string key) { int value; return counts.TryGetValue(key, out value) ? value : 0; }
        /// <summary>
        /// Counts go into the UTC day of the report, and LastBlock moves to that instant.
        /// </summary>
        private static void AddBlockDay(JourneyRow row, DateTimeOffset instant, string counter, int amount)
        {
            row.LastBlock = instant.ToUnixTimeMilliseconds(); string day = Day(instant); Dictionary<string, int> day_counts;
            if (!row.BlockDays.TryGetValue(day, out day_counts)) row.BlockDays[day] = day_counts = new Dictionary<string, int>(); day_counts[counter] = Count(day_counts, counter) + amount;
        }
        /// <summary>
        /// Setting First and clearing Client makes the journey ineligible, so later block reports
        /// no longer reach it.
        /// </summary>
        private void MarkFirstProcess(string install, long now)
        {
            JourneyRow row = journeys.Find(j => j.Id == install && Eligible(j, now)); if (row == null) return;
            row.First = now; row.Client = null; row.Groups.Clear(); row.Revision++;
        }
        /// <summary>
        /// Returns the install journey id for a launch row whose first process still awaits its
        /// minute result; otherwise null.
        /// </summary>
        internal string FirstProcessReceipt(string action)
        {
            lock (sync) { Row row = rows.Find(r => r.Id == action && r.InstallRef != null); return Enabled && connectionConfirmed && row != null && journeys.Any(j => j.Id == row.InstallRef && j.First > 0 && j.Minute == null) ? row.InstallRef : null; }
        }
        /// <summary>
        /// A minute result is recorded once; later calls find no journey with Minute still null.
        /// </summary>
        internal void FirstMinute(string id, string outcome)
        {
            lock (sync)
            {
                if (!Enabled || !connectionConfirmed || !MinuteResults.Contains(outcome)) return;
                JourneyRow row = journeys.Find(j => j.Id == id && j.First > 0 && j.Minute == null);
                if (row != null) { row.Minute = outcome; row.Revision++; TrySave(); }
            }
        }
        /// <summary>
        /// "ready" creates a form journey once per id, after freeing acknowledged ready forms,
        /// within 96 journeys and 64 forms. A ready form can then move once to "install" or
        /// "closed"; anything else is ignored.
        /// </summary>
        internal void FormOutcome(string id, string expansion, string outcome)
        {
            lock (sync)
            {
                if (!Enabled || !connectionConfirmed || !Id(id) || expansion != "vanilla" && expansion != "tbc") return;
                JourneyRow row = journeys.Find(j => j.Id == id && j.Kind == "form" && j.Expansion == expansion);
                if (outcome == "ready")
                {
                    if (row != null) return;
                    PruneJourneys(clock()); journeys.RemoveAll(j => j.Kind == "form" && j.Form == "ready" && j.Ack == j.Revision);
                    if (journeys.Count >= 96 || journeys.Count(j => j.Kind == "form") >= 64) return;
                    journeys.Add(new JourneyRow { Id = id, Kind = "form", At = clock().ToUnixTimeMilliseconds(), Version = version, Expansion = expansion, Form = "ready" });
                }
                else if (row != null && row.Form == "ready" && (outcome == "install" || outcome == "closed"))
                { row.Form = outcome; row.Revision++; }
                else return;
                TrySave();
            }
        }
        /// <summary>
        /// Up to 8 journeys with unacknowledged revisions; install rows still lacking proof are
        /// sent as registrations.
        /// </summary>
        internal List<JObject> DueJourneys()
        {
            lock (sync)
            {
                if (!Enabled || !connectionConfirmed || PruneJourneys(clock()) && !TrySave()) return new List<JObject>();
                return journeys.Where(r => r.Revision > r.Ack).Take(8).Select(r => r.Payload(r.Kind == "install" && r.Proof == null)).ToList();
            }
        }
        /// <summary>
        /// The first acknowledgement of an unproven install must carry a well-formed proof, which
        /// is stored. Ack only rises. After a registration it becomes 1, so a row with later
        /// revisions stays due and is next sent in full.
        /// </summary>
        internal void AcknowledgeJourney(JObject sent, string proof)
        {
            lock (sync)
            {
                if (!Enabled || !connectionConfirmed) return;
                JourneyRow row = journeys.Find(j => j.Id == (string)sent["id"]);
                if (row == null) return;
                if (row.Kind == "install" && row.Proof == null)
                { if (!Hashing.IsWellFormedSha256(proof)) return; row.Proof = proof; }
                row.Ack = Math.Max(row.Ack, (int)sent["revision"]); PruneJourneys(clock()); TrySave();
            }
        }
        /// <summary>
        /// An unproven install journey is deleted; any other refused journey is marked acknowledged
        /// at the sent revision so it is not resent.
        /// </summary>
        internal void RefuseJourney(JObject sent)
        {
            lock (sync)
            {
                if (!Enabled || !connectionConfirmed) return;
                string id = (string)sent["id"]; JourneyRow row = journeys.Find(j => j.Id == id); if (row == null) return;
                // A membership challenge is not durable consent.
                if (row.Kind == "install" && row.Proof == null) journeys.Remove(row);
                else row.Ack = Math.Max(row.Ack, (int)sent["revision"]);
                TrySave();
            }
        }
    }
}
