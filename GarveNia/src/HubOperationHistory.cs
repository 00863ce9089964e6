/*
 * Keeps a small, bounded diagnostic log of launcher operations in Reports/operations.json under
 * the given directory, and renders it as fixed-format text rows. The constructor loads and
 * validates the previous file. Begin opens a record and returns its id, Progress, InstallProgress
 * and GameExit update it, and Finish closes it with an outcome and failure code; Failure and
 * TrackClientInstallAsync wrap that Begin/Finish pairing. Mutations run under the sync lock and
 * are written through Save, which revalidates every record before writing. If the old file cannot
 * be read, the instance stays unreadable and never writes.
 */
using Norrimex.Updater;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarveNia {
    // Diagnostic failure codes are fixed categories, never raw exception text.
    internal sealed class HubOperationHistory {
        /// <summary>
        /// Only these fixed sentences are ever assigned, so exported diagnostics carry no exception
        /// text.
        /// </summary>
        internal string Status { get; private set; } = "Diagnostic history available.";
        private readonly string file;
        private readonly object sync = new object();
        private readonly Func<DateTimeOffset> now;
        private readonly List<Record> records = new List<Record>();
        /// <summary>
        /// Time of the last successful write; UpdateProgress compares against it to throttle saves
        /// to about one per second.
        /// </summary>
        private DateTimeOffset savedAt;
        /// <summary>
        /// Set once by a failed load; Save and Begin then do nothing, which leaves the old file on
        /// disk untouched.
        /// </summary>
        private bool unreadable;
        /// <summary>
        /// Together with Stages, Outcomes and Codes, these are the only words SafeRows accepts in
        /// rendered rows; Outcomes and Codes also sanitize what Finish stores.
        /// </summary>
        private static readonly string[] Actions = { "startup", "check", "update", "launch",
            "addon", "content", "copy", "accounts", "publisher", "report", "idle", "client-install" };
        private static readonly string[] Stages = { "start", "contact", "verify", "download",
            "apply", "configure", "restart", "interface", "finish" };
        private static readonly string[] Outcomes = { "working", "completed", "needs-update",
            "blocked", "failed", "cancelled", "interrupted" };
        private static readonly string[] Codes = { "none", "cancelled", "access-denied", "disk-full",
            "file-busy", "io", "timeout", "dns", "tls", "network", "http-4xx", "http-5xx", "auth",
            "invalid-data", "invalid-selection", "unexpected", "not-ready",
            "update-failed", "launch-failed", "webview", "javascript" };
        /// <summary>
        /// Matches a lowercase SHA-256 hex digest or the literal placeholder used when a hash is
        /// absent.
        /// </summary>
        private static readonly string HashPattern = "(?:[a-f0-9]{64}|unknown)";
        /// <summary>
        /// The clock parameter lets the time source be replaced; it defaults to UTC now.
        /// </summary>
        internal HubOperationHistory(string directory, Func<DateTimeOffset> clock = null) {
            now = clock ?? (() => DateTimeOffset.UtcNow);
            file = Path.Combine(Path.GetFullPath(directory), "Reports", "operations.json");
            try {
                HubPublisher.GuardDirectory(Path.GetDirectoryName(file));
                if (File.Exists(file)) {
                    // A reparse point or a file over 512 KiB is refused before reading, and the
                    // catch below turns that into the unreadable state.
                    if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0
                        || new FileInfo(file).Length > 512 * 1024)
                        throw new IOException();
                    var loaded = JsonConvert.DeserializeObject<List<Record>>(File.ReadAllText(file));
                    // A null document or more than 32 records is rejected, matching the cap Begin
                    // enforces. One bad record in the loop below makes the whole history
                    // unreadable rather than partly loaded.
                    if (loaded == null || loaded.Count > 32) throw new IOException();
                    foreach (var value in loaded) Validate(value);
                    // Records last updated more than seven days before now are dropped.
                    records.AddRange(loaded.Where(value => value.Updated >= now().AddDays(-7)));
                    // A record still marked working belongs to an earlier run that ended
                    // mid-operation, so it is closed as interrupted.
                    foreach (var value in records.Where(value => value.Outcome == "working")) {
                        value.Outcome = "interrupted"; value.Updated = now();
                    }
                }
                // Rewrites the file so the trimmed and interrupted state is what is on disk.
                Save();
            } catch {
                unreadable = true;
                Status = "The previous diagnostic history was preserved but could not be read.";
            }
        }
        /// <summary>
        /// Returns the new record id, or null when the history is unreadable; callers pass that id
        /// to Progress and Finish.
        /// </summary>
        internal string Begin(string action, string expansion, int client = 0) {
            lock (sync) {
                if (unreadable) return null;
                // An expansion outside vanilla, tbc and wrath is stored as none.
                action = HubReports.Category(action);
                expansion = new[] { "vanilla", "tbc", "wrath" }.Contains(expansion) ?
                    expansion : "none";
                // Attempt counting follows the most recent record for the same action, expansion
                // and client. For example, if it ended failed with attempt 2, the new record gets
                // attempt 3; if it completed, the count restarts at 1. The count stops at 999.
                var previous = records.LastOrDefault(item =>
                    item.Action == action && item.Expansion == expansion && item.Client == client);
                var record = new Record {
                    Id = Guid.NewGuid().ToString("N"), Action = action, Expansion = expansion,
                    Client = Math.Max(0, Math.Min(client, 5000)),
                    Attempt = previous != null && previous.Outcome != "completed" ?
                        Math.Min(999, previous.Attempt + 1) : 1,
                    // Updated is read last, so it is never before ProgressAt as Validate requires.
                    Stage = "start", Outcome = "working", Code = "none", Started = now(),
                    ProgressAt = now(), Updated = now()
                };
                records.Add(record);
                // Keeps at most 32 records by dropping the oldest.
                if (records.Count > 32) records.RemoveAt(0);
                SaveSafely();
                return record.Id;
            }
        }
        internal void Progress(string id, string phase, int? percent) {
            // A call with neither a phase nor a percent carries nothing to record and is ignored.
            if (string.IsNullOrWhiteSpace(phase) && !percent.HasValue) return;
            UpdateProgress(id, Stage(phase), percent, false);
        }
        /// <summary>
        /// Only updates that carry an install stage are recorded; the stage string is stored as
        /// given.
        /// </summary>
        internal void InstallProgress(string id, HubCopyProgress value) {
            if (value.InstallStage != null)
                UpdateProgress(id, value.InstallStage, value.Percent, value.IsRangeRetry);
        }
        private void UpdateProgress(string id, string stage, int? percent, bool rangeRetry) {
            lock (sync) {
                // Only a still-working record is updated, so late progress after Finish is
                // dropped.
                var current = records.LastOrDefault(item =>
                    item.Id == id && item.Outcome == "working");
                if (current == null) return;
                bool changed = current.Stage != stage;
                bool observed = changed || percent != current.Progress;
                // ProgressAt moves only when the stage or percent actually changes, so the
                // rendered idle value measures time since the last visible progress.
                if (observed) current.ProgressAt = now();
                if (rangeRetry) current.RangeRetries = Math.Min(999, current.RangeRetries + 1);
                current.Stage = stage;
                // Percent is clamped to 0–100. A null percent clears the value, so a later row
                // shows progress=none.
                current.Progress = percent == null ? (int?)null :
                    Math.Max(0, Math.Min(100, percent.Value));
                current.Updated = now();
                // Client installs are saved on every stage change or range retry. Other updates
                // are saved only when something changed and at least one second has passed since
                // the last save. For example, a change from 40 to 41 half a second after a save
                // stays in memory until a later update.
                if ((current.Action == "client-install" && (changed || rangeRetry)) ||
                    (observed && now() - savedAt >= TimeSpan.FromSeconds(1))) SaveSafely();
            }
        }
        /// <summary>
        /// Finds the record by id regardless of outcome, so finishing twice overwrites the first
        /// result.
        /// </summary>
        internal void Finish(string id, string outcome, string code = "none",
            long? generation = null, string manifest = null, IEnumerable<HubFileIdentity> files = null,
            HubClient client = null) {
            lock (sync) {
                var current = records.LastOrDefault(item => item.Id == id);
                if (current == null) return;
                // An outcome outside the known list is stored as failed, and an unknown code as
                // unexpected.
                current.Outcome = Outcomes.Contains(outcome) ? outcome : "failed";
                current.Code = Codes.Contains(code) ? code : "unexpected";
                if (current.Outcome == "completed") current.Stage = "finish";
                current.Updated = now();
                // Generation is kept only in the range 1 to int.MaxValue; a null generation also
                // yields null.
                current.Generation = generation > 0 && generation <= int.MaxValue ? generation : null;
                current.Manifest = Hashing.IsWellFormedSha256(manifest) ? manifest : null;
                // At most four file identities are kept, the same limit Validate enforces.
                current.Files = new List<HubFileIdentity>(
                    (files ?? Enumerable.Empty<HubFileIdentity>()).Take(4));
                if (client != null) {
                    // Desired and applied client settings are reduced to digests. Auto-login
                    // counts as applied only when it is available; otherwise it hashes as empty.
                    current.Desired = Choices(client.OptionalTweaks, client.GraphicsProfile,
                        client.AutoLogin);
                    current.Applied = Choices(client.AppliedTweaks,
                        client.AppliedGraphicsProfile, client.AutoLoginAvailable ?
                            (bool?)client.AutoLoginEnabled : null);
                }
                SaveSafely();
            }
        }
        /// <summary>
        /// Attaches the game's exit details to a launch record. Monitor locks are reentrant, so the
        /// nested Begin and Finish calls below run inside this lock.
        /// </summary>
        internal void GameExit(string id, string expansion, HubGameExit exit) {
            lock (sync) {
                if (unreadable) return;
                var current = records.LastOrDefault(record => record.Id == id &&
                    (record.Action == "launch" || record.Action == "profile-launch"));
                // When no matching launch record exists, for example after it was trimmed, a
                // completed launch record is created to carry the exit.
                if (current == null) {
                    string recovered = Begin("launch", expansion);
                    Finish(recovered, "completed");
                    current = records.Last(record => record.Id == recovered);
                }
                current.GameExit = exit;
                SaveSafely();
            }
        }
        /// <summary>
        /// Records an operation that failed before it could be tracked: it opens and immediately
        /// finishes one record. Cancellation is stored as cancelled; anything else as failed, with
        /// the code from FailureCode unless one is given.
        /// </summary>
        internal string Failure(string action, string expansion, Exception error, string code = null) {
            var id = Begin(action, expansion);
            Finish(id, error is OperationCanceledException ? "cancelled" : "failed",
                code ?? FailureCode(error));
            return id;
        }
        internal async Task<string> TrackClientInstallAsync(string expansion,
            Func<Action<HubCopyProgress>, Task<string>> install, CancellationToken shutdown,
            Action<Exception, string> fault) {
            // Runs the install while feeding its progress into one client-install record.
            var id = Begin("client-install", expansion);
            try {
                var path = await install(value => InstallProgress(id, value));
                Finish(id, "completed");
                return path;
            } catch (Exception error) {
                var code = FailureCode(error);
                // A cancellation caused by the shutdown token is recorded as interrupted; any
                // other cancellation as cancelled. The fault callback runs only for real failures,
                // and the exception is rethrown in every case.
                if (code == "cancelled")
                    Finish(id, shutdown.IsCancellationRequested
                        ? "interrupted" : "cancelled", code);
                else {
                    Finish(id, "failed", code);
                    fault?.Invoke(error, code);
                }
                throw;
            }
        }
        internal bool HasFailure(string action) {
            lock (sync) return records.Any(record =>
                record.Action == action && record.Outcome == "failed");
        }
        internal List<string> For(string id) {
            lock (sync) return records.Where(r => r.Id == id).SelectMany(Render)
                .Take(24).ToList();
        }
        /// <summary>
        /// Renders the last few operations. For example, with 10 records and the default 3, it
        /// skips 7. The output is capped at 24 rows and must pass SafeRows, or InvalidDataException
        /// is thrown.
        /// </summary>
        internal List<string> Tail(int operations = 3) {
            lock (sync) {
                var rows = records.Skip(Math.Max(0, records.Count - operations))
                    .SelectMany(Render).Take(24).ToList();
                if (!SafeRows(rows)) throw new InvalidDataException("Invalid diagnostic history.");
                return rows;
            }
        }
        /// <summary>
        /// Appends a Game exit row after the rendered rows of each record that has exit details,
        /// then ends the text with the current Status.
        /// </summary>
        internal string Export(string diagnostics) {
            lock (sync) return diagnostics + "\r\n" + string.Join("\r\n",
                records.SelectMany(record => record.GameExit == null ? Render(record) :
                    Render(record).Append("Game exit " + record.Id + " elapsed_ms="
                        + record.GameExit.ElapsedMs + " status=" + record.GameExit.HexCode))) + "\r\n" + Status;
        }
        /// <summary>
        /// Maps an exception to one of the fixed codes, and the order of checks decides ties. Win32
        /// codes 39 and 112 mean disk full, 5 means access denied, and 32 or 33 mean file busy. The
        /// IOException HRESULTs 0x80070027 and 0x80070070 wrap codes 39 and 112.
        /// </summary>
        internal static string FailureCode(Exception error) {
            if (error is VisualSpaceException) return "disk-full";
            var http = error as UpdateHttpException;
            if (http != null) return http.StatusCode >= 500 ? "http-5xx" :
                http.StatusCode >= 400 ? "http-4xx" : "network";
            var native = error as Win32Exception;
            if (native != null) return native.NativeErrorCode == 39 ||
                native.NativeErrorCode == 112 ? "disk-full" :
                native.NativeErrorCode == 5 ? "access-denied" :
                native.NativeErrorCode == 32 || native.NativeErrorCode == 33 ? "file-busy" : "io";
            if (error is HubProfileSignInFailure) return "auth";
            if (error is IOException && (error.HResult == unchecked((int)0x80070027) ||
                error.HResult == unchecked((int)0x80070070))) return "disk-full";
            if (error is IOException && error.HResult == unchecked((int)0x80070005))
                return "access-denied";
            // An IOException with an inner exception is classified by that inner exception before
            // the generic IOException fallback below.
            if (error is IOException && error.InnerException != null) return FailureCode(error.InnerException);
            if (error is OperationCanceledException) return "cancelled";
            if (error is HubBusyException) return "not-ready";
            var accounts = error as HubAccountsException;
            // Account errors with status 401 or 403 map to auth, status 500 and above to http-5xx,
            // and anything else to http-4xx.
            if (accounts != null) return accounts.StatusCode == 401 || accounts.StatusCode == 403 ?
                "auth" : accounts.StatusCode >= 500 ? "http-5xx" : "http-4xx";
            if (error is UnauthorizedAccessException) return "access-denied";
            if (error is InvalidDataException) return "invalid-data";
            if (error is ArgumentException) return "invalid-selection";
            if (error is TimeoutException) return "timeout";
            var web = error as WebException;
            if (web != null) return web.Status == WebExceptionStatus.Timeout ? "timeout" :
                web.Status == WebExceptionStatus.NameResolutionFailure ? "dns" :
                web.Status == WebExceptionStatus.TrustFailure ||
                    web.Status == WebExceptionStatus.SecureChannelFailure ? "tls" : "network";
            if (error is HttpRequestException) return "network";
            if (error is IOException) {
                // The low 16 bits of the HRESULT hold the Win32 code. For example, 0x80070020
                // gives 32, which maps to file-busy.
                int win32 = error.HResult & 0xffff;
                return win32 == 112 || win32 == 39 ? "disk-full" :
                    win32 == 32 || win32 == 33 ? "file-busy" : "io";
            }
            return "unexpected";
        }
        /// <summary>
        /// Builds text like "a,b|high|True" with the tweaks sorted ordinally, so their order does
        /// not change the digest. A null login adds nothing after the last bar. SafeRows later
        /// expects the digest as 64 lowercase hex characters.
        /// </summary>
        private static string Choices(IEnumerable<string> tweaks, string graphics, bool? login) {
            var values = string.Join(",", (tweaks ?? Enumerable.Empty<string>())
                .OrderBy(value => value, StringComparer.Ordinal)) + "|" + graphics + "|"
                + login;
            return Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(values));
        }
        /// <summary>
        /// Maps a free-text phase to a stage by its leading word, using a case-sensitive match. For
        /// example, "Verifying files" gives verify, while null, empty or unmatched text falls to
        /// configure.
        /// </summary>
        internal static string Stage(string value) {
            value = value ?? "";
            if (value.StartsWith("Verifying", StringComparison.Ordinal)
                || value.StartsWith("Checking", StringComparison.Ordinal)) return "verify";
            if (value.StartsWith("Contact", StringComparison.Ordinal)) return "contact";
            if (value.StartsWith("Download", StringComparison.Ordinal)
                || value.StartsWith("Fetching", StringComparison.Ordinal)) return "download";
            if (value.StartsWith("Install", StringComparison.Ordinal)
                || value.StartsWith("Apply", StringComparison.Ordinal)
                || value.StartsWith("Replacing", StringComparison.Ordinal)) return "apply";
            if (value.StartsWith("Restart", StringComparison.Ordinal)) return "restart";
            return "configure";
        }
        private static long Milliseconds(DateTimeOffset end, DateTimeOffset start) {
            // The result is clamped to 0–999999999 ms so it fits the nine-digit fields that
            // SafeRows allows.
            return (long)Math.Max(0, Math.Min(999999999, (end - start).TotalMilliseconds));
        }
        private static IEnumerable<string> Render(Record record) {
            // A working record measures elapsed and idle against the current UTC time rather than
            // its last update.
            var end = record.Outcome == "working" ? DateTimeOffset.UtcNow : record.Updated;
            yield return "Operation " + record.Id + " " + record.Action + " "
                + record.Expansion + " client=" + record.Client + " attempt=" + record.Attempt
                + " stage=" + record.Stage + " outcome=" + record.Outcome + " code=" + record.Code
                + " elapsed=" + Milliseconds(end, record.Started) + " idle="
                + Milliseconds(end, record.ProgressAt) + " progress="
                + (record.Progress == null ? "none" : record.Progress.Value
                    .ToString(CultureInfo.InvariantCulture))
                + " generation=" + (record.Generation == null ? "none"
                    : record.Generation.Value.ToString(CultureInfo.InvariantCulture))
                + " release=" + (record.Manifest ?? "unknown")
                + (record.Action == "client-install"
                    ? " retries=" + record.RangeRetries
                        .ToString(CultureInfo.InvariantCulture) : "");
            foreach (var file in record.Files)
                yield return "File " + record.Id + " " + file.File + " expected="
                    + file.Expected + " observed=" + (file.Observed ?? "unknown") + " size="
                    + file.Size + " canonical=" + (file.Canonical ? "yes" : "no");
            if (record.Desired != null)
                yield return "Choices " + record.Id + " desired=" + record.Desired
                    + " applied=" + record.Applied;
        }
        /// <summary>
        /// Accepts at most 24 rows, each no longer than 512 characters and fully matching one
        /// anchored pattern: an Operation, File or Choices row. A retries suffix is required
        /// exactly when the row contains " client-install ".
        /// </summary>
        internal static bool SafeRows(IReadOnlyList<string> rows) {
            if (rows == null || rows.Count > 24) return false;
            const string hex = "[a-f0-9]{32}";
            string operation = "Operation " + hex + " (?:" + string.Join("|",
                Actions.Concat(HubReports.DetailedActions)) + ") (?:vanilla|tbc|wrath|none) client=[0-9]{1,4}"
                + " attempt=[0-9]{1,3} stage=(?:" + string.Join("|", Stages) + ") outcome=(?:"
                + string.Join("|", Outcomes) + ") code=(?:" + string.Join("|", Codes) + ")"
                + " elapsed=[0-9]{1,9} idle=[0-9]{1,9} progress=(?:none|[0-9]{1,3})"
                + " generation=(?:none|[0-9]{1,10}) release=" + HashPattern;
            string file = "File " + hex + " (?:executable|patch|ccp-toc|ccp-entry) expected="
                + "[a-f0-9]{64} observed=" + HashPattern + " size=[0-9]{1,12} canonical=(?:yes|no)";
            string choices = "Choices " + hex + " desired=[a-f0-9]{64} applied=[a-f0-9]{64}";
            return rows.All(row => row != null && row.Length <= 512
                && Regex.IsMatch(row, "\\A(?:" + operation
                    + (row.Contains(" client-install ") ? " retries=[0-9]{1,3}" : "")
                    + "|" + file + "|" + choices + ")\\z"));
        }
        /// <summary>
        /// Enforces the invariants the file must keep: game exits only on launch records with a
        /// non-negative elapsed time, no more than four files, client in 0–5000, and attempt in
        /// 1–999. It also requires Started to be set and ordered so that Started ≤ ProgressAt ≤
        /// Updated. Every rendered row must also pass SafeRows, and any breach throws
        /// InvalidDataException.
        /// </summary>
        private static void Validate(Record record) {
            if (record == null || (record.GameExit != null && (
                    (record.Action != "launch" && record.Action != "profile-launch")
                    || record.GameExit.ElapsedMs < 0)) || record.Files == null
                || record.Files.Count > 4 || record.Client < 0 || record.Client > 5000
                || record.Attempt < 1 || record.Attempt > 999 || record.Started == default(DateTimeOffset)
                || record.Updated < record.Started || record.ProgressAt < record.Started
                || record.ProgressAt > record.Updated || !SafeRows(Render(record).ToList()))
                throw new InvalidDataException();
        }
        /// <summary>
        /// A failed save only changes Status, so the operation being tracked is never interrupted
        /// by history errors.
        /// </summary>
        private void SaveSafely() { try { Save(); } catch {
            Status = "Diagnostic history is temporarily unavailable; normal launcher use is unaffected.";
        } }
        private void Save() {
            if (unreadable) return;
            // Every record is revalidated before any bytes are written, so one invalid record
            // blocks the whole save.
            foreach (var value in records) Validate(value);
            HubPublisher.GuardDirectory(Path.GetDirectoryName(file));
            // The directory check runs both before and after creating the folder.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            HubPublisher.GuardDirectory(Path.GetDirectoryName(file));
            if (File.Exists(file) && (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new IOException();
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(records));
            // The output is held to the same 512 KiB limit the constructor applies when loading.
            if (bytes.Length > 512 * 1024) throw new IOException();
            AtomicFile.Write(file, bytes);
            savedAt = now();
        }
        /// <summary>
        /// Serialized by Newtonsoft.Json through its public fields. GameExit is left out of the
        /// JSON when null.
        /// </summary>
        private sealed class Record {
            public string Id, Action, Expansion, Stage, Outcome, Code, Manifest;
            public int Client, Attempt, RangeRetries;
            public DateTimeOffset Started, Updated, ProgressAt;
            public int? Progress;
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public HubGameExit GameExit;
            public long? Generation;
            public string Desired, Applied;
            public List<HubFileIdentity> Files = new List<HubFileIdentity>();
        }
    }
}
